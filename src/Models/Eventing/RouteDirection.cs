/*
 * Two route directions; Inbound is zero and so the default value.
 */
namespace LanriNia.Models.Eventing;

public enum RouteDirection
{
    Inbound = 0,
    Outbound = 1
}
