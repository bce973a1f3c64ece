/*
 * Publishing contract whose type parameters bind each event to its input type.
 */
namespace LanriNia.Eventing;

using LanriNia.Models.Eventing;
using System.Threading.Tasks;


public interface IEventPublisher
{
    Task PublishAsync<EventType, InputType> (EventType eventParam) where EventType : TelegramEvent<InputType>;
}
