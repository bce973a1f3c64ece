/*
 * Event naming an asset by its GUID string, empty by default, and the kind of change made to it.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LanriNia.Models.Eventing.Bynder
{
    public class BynderAssetEvent
    {
        public string GUID { get; set; } = string.Empty;

        public BynderAssetChangeType ChangeType { get; set; }
    }
}
