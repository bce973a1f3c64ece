/*
 * Four asset change kinds; Unknown is zero and so the default value.
 */
namespace LanriNia.Models.Eventing.Bynder;

public enum BynderAssetChangeType
{
    Unknown = 0,
    Created = 1,
    Updated = 2,
    Deleted = 3
}
