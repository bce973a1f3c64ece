/*
 * A single region member, France1, which is also the default value.
 */
namespace LanriNia.Models.Helpers.BucketHelper;

public enum DigitalOceanBucketRegion
{
    France1 = 0
}
