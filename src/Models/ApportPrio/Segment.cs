/*
 * Four segment values, each paired with display text through a Description attribute.
 */
using System.ComponentModel;

namespace LanriNia.Models.ApportPrio;

public enum Segment
{
    [Description("B2C")]
    B2C = 0,
    [Description("B2B")]
    B2B = 1,
    [Description("B2G")]
    B2G = 2,
    [Description("Unknown - Should never happen")]
    Unknown = 3
}
