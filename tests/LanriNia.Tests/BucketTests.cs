/*
 * Runs the bucket helper end to end against an S3-compatible server. It uploads a temp file under
 * new keys, changes an object's ACL, and fetches a presigned URL over plain HTTP. It also lists by
 * prefix, deletes, and checks that listing follows pages and leaves out folder keys. Each test
 * works under a fresh GUID prefix, so runs don't see each other's objects and listings can be
 * compared exactly.
 */
using Amazon.S3;
using LanriNia.Models.Helpers.BucketHelper;
using Photo;

namespace LanriNia.Tests;

/// <summary>Against the moto S3 server that scripts/test.sh starts, named by DigitalOcean-Spaces-ServiceUrl.</summary>
public class BucketTests
{
    [Fact]
    public async Task ObjectsAreUploadedListedSharedAndDeleted()
    {
        var bucket = new BucketHelper(DigitalOceanBucketName.ImagesCDN);
        // The N format gives 32 hex digits with no hyphens, so the prefix is one path segment
        // ending in a slash.
        var prefix = $"photos-{Guid.NewGuid():N}/";
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "jpeg bytes");

        Assert.True(await bucket.UploadFile(prefix + "a.jpg", file));
        Assert.True(await bucket.UploadFile(prefix + "b.jpg", file, publicAccess: true));
        // a.jpg is uploaded private and made public-read afterwards, while b.jpg is public from
        // upload, so both ways of setting access are exercised.
        Assert.True(await bucket.UpdateObjectAcl(prefix + "a.jpg", S3CannedACL.PublicRead));

        var (ok, url) = await bucket.GetPresignedUrl(prefix + "a.jpg", DateTime.Now.AddMinutes(5));
        Assert.True(ok);
        using (var http = new HttpClient())
            Assert.Equal("jpeg bytes", await http.GetStringAsync(url));

        var (listed, objects) = await bucket.ListObjects(prefix);
        Assert.True(listed);
        // Keys are sorted before comparing, so the assertion does not depend on the order the
        // listing returns.
        Assert.Equal(new[] { prefix + "a.jpg", prefix + "b.jpg" }, objects.Select(o => o.Key).Order());

        Assert.True(await bucket.DeleteObject(prefix + "a.jpg"));
        Assert.Equal(new[] { prefix + "b.jpg" }, (await bucket.ListObjects(prefix)).Item2.Select(o => o.Key));
        // A prefix with no objects still counts as a successful listing, with an empty list rather
        // than a failure.
        var (emptyListed, none) = await bucket.ListObjects($"none-{Guid.NewGuid():N}/");
        Assert.True(emptyListed);
        Assert.Empty(none);
    }

    [Fact]
    public async Task ListingSpansPagesAndDropsFolderKeys()
    {
        var bucket = new BucketHelper(DigitalOceanBucketName.PhotosBulk);
        var prefix = $"bulk-{Guid.NewGuid():N}/";
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "x");
        // This key ends in a slash like a folder marker, and the listing below must leave it out.
        Assert.True(await bucket.UploadFile(prefix + "folder/", file));
        // 1001 objects are one more than the 1000 keys S3 returns per list page, so the count of
        // 1001 shows the helper requests the next page.
        await Task.WhenAll(Enumerable.Range(0, 1001).Select(i => bucket.UploadFile($"{prefix}{i:D4}.jpg", file)));

        var (ok, objects) = await bucket.ListObjects(prefix);
        Assert.True(ok);
        Assert.Equal(1001, objects.Count);
        Assert.DoesNotContain(objects, o => o.Key.EndsWith("/"));
    }
}
