/*
 * Two bucket identifiers; PhotosBulk is zero and so the default value.
 */
namespace LanriNia.Models.Helpers.BucketHelper;

public enum DigitalOceanBucketName
{
    PhotosBulk = 0,
    ImagesCDN = 1
}
