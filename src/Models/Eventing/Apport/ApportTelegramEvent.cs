/*
 * Event carrying a telegram type and numeric telegram id, both set by the constructor and still
 * settable afterwards.
 */
using System.Text.Json.Serialization;

namespace LanriNia.Models.Eventing.Apport
{
    public class ApportTelegramEvent
    {
        public ApportTelegramEvent(ApportTelegramType telegramType, int telegramId)
        {
            TelegramType = telegramType;
            TelegramID = telegramId;
        }

        public ApportTelegramType TelegramType { get; set; }

        public int TelegramID { get; set; }
    }
}
