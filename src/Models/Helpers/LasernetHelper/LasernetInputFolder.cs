/*
 * Two input folder choices; BC is zero and so the default value.
 */
namespace LanriNia.Models.Helpers.LasernetHelper;

public enum LasernetInputFolder
{
    BC = 0,
    WMS = 1
}
