/*
 * Binds one S3 client to a single bucket and endpoint, both chosen once in the constructor from
 * the bucket and region enums. It offers upload, presigned-link, listing, delete and ACL calls
 * against that bucket. Credentials and an optional endpoint override come from the secrets
 * connector. Each operation uses the shared Client and DestinationBucket and reduces the SDK
 * response to a success flag, with listing and presigning also returning data.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System.Net;
using VaultConnector;

namespace Photo
{
    public class BucketHelper
    {
        private AmazonS3Client Client { get; set; }
        private string DestinationBucket { get; set; }

        /// <summary>
        /// Field initializers run before the constructor body, so both keys and ServiceUrl are
        /// already fetched when the constructor builds the client. Each new instance fetches them
        /// again.
        /// </summary>
        private string AccessKey = SecretsConnector.GetSecretValue("DigitalOcean-Spaces-AccessKey");
        private string SecretKey = SecretsConnector.GetSecretValue("DigitalOcean-Spaces-SecretKey");
        /// <summary>
        /// When set, the service URL the client talks to instead of the region's.
        /// </summary>
        private string? ServiceUrl = SecretsConnector.GetSecretValue("DigitalOcean-Spaces-ServiceUrl");

        /// <summary>
        /// An unknown region or bucket value throws before any request is sent. The region defaults
        /// to France1, the only value GetServiceUrl accepts.
        /// </summary>
        public BucketHelper(LanriNia.Models.Helpers.BucketHelper.DigitalOceanBucketName bucket, LanriNia.Models.Helpers.BucketHelper.DigitalOceanBucketRegion region = LanriNia.Models.Helpers.BucketHelper.DigitalOceanBucketRegion.France1)
        {
            AmazonS3Config config = new AmazonS3Config
            {
                ServiceURL = GetServiceUrl(region),
            };
            Client = new AmazonS3Client(AccessKey, SecretKey, config);
            DestinationBucket = GetDestinationBucket(bucket);
        }


        /// <exception cref="Exception"></exception>
        private string GetServiceUrl(LanriNia.Models.Helpers.BucketHelper.DigitalOceanBucketRegion region)
        {
            switch (region)
            {
                case LanriNia.Models.Helpers.BucketHelper.DigitalOceanBucketRegion.France1:
                    // A set ServiceUrl replaces the built-in endpoint only in this case. Any other
                    // region throws even when ServiceUrl is set.
                    return ServiceUrl ?? "https://fra1.digitaloceanspaces.com";
                default:
                    throw new Exception("Invalid DigitalOceanBucketRegion enum");
            }
        }

        /// <exception cref="Exception"></exception>
        private string GetDestinationBucket(LanriNia.Models.Helpers.BucketHelper.DigitalOceanBucketName bucket)
        {
            // Maps each supported bucket enum to its bucket name. Any other value throws, so an
            // instance never holds an unmapped bucket.
            switch (bucket)
            {
                case LanriNia.Models.Helpers.BucketHelper.DigitalOceanBucketName.PhotosBulk:
                    return "belratia-cdn1";
                case LanriNia.Models.Helpers.BucketHelper.DigitalOceanBucketName.ImagesCDN:
                    return "belratia-images";
                default:
                    throw new Exception("Invalid DigitalOceanBucketName enum");
            }
        }

        /// <summary>
        /// Uploads a file to a bucket
        /// </summary>
        public async Task<bool> UploadFile(string key, string filePath, bool publicAccess = false)
        {
            // Objects stay private unless publicAccess is true, which switches them to PublicRead.
            S3CannedACL objectAclVisibility = S3CannedACL.Private;
            if (publicAccess)
                objectAclVisibility = S3CannedACL.PublicRead;
            PutObjectRequest request = new PutObjectRequest
            {
                BucketName = DestinationBucket,
                Key = key,
                FilePath = filePath,
                CannedACL = objectAclVisibility,
            };
            PutObjectResponse response = await Client.PutObjectAsync(request);
            // Only 200 counts as success. Any other status returns false rather than throwing.
            if (response.HttpStatusCode == HttpStatusCode.OK)
                return true;
            return false;
        }

        /// <summary>
        /// Get a presigned URL for a an object
        /// </summary>
        public async Task<(bool, string)> GetPresignedUrl(string key, DateTime? expiresAt = null)
        {
            // With no expiresAt the link lasts seven days from the local clock, so a call at noon
            // on a Monday yields a link that expires at noon the following Monday.
            var expires = expiresAt ?? DateTime.Now.AddDays(7);
            var request = new GetPreSignedUrlRequest
            {
                BucketName = DestinationBucket,
                Key = key,
                Expires = expires,
                // The link takes the scheme of the service URL, which is http only when the
                // ServiceUrl setting says so.
                Protocol = Client.Config.ServiceURL.StartsWith("http://") ? Protocol.HTTP : Protocol.HTTPS
            };
            string presignedUrl = await Client.GetPreSignedURLAsync(request);
            // The flag is true whenever the method returns.
            return (true, presignedUrl);
        }

        public async Task<(bool, List<Amazon.S3.Model.S3Object>)> ListObjects(string prefix = "")
        {
            List<Amazon.S3.Model.S3Object> s3Objects = new List<Amazon.S3.Model.S3Object>();
            string? continuationToken = null;

            // Each response's NextContinuationToken goes into the next request until it comes back
            // null, so listings longer than one page are gathered in full.
            do
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = DestinationBucket,
                    Prefix = prefix,
                    ContinuationToken = continuationToken
                };

                var response = await Client.ListObjectsV2Async(request);

                // A non-200 page discards the objects gathered from earlier pages and returns
                // false with an empty list.
                if (response.HttpStatusCode != HttpStatusCode.OK)
                    return (false, new List<Amazon.S3.Model.S3Object>()); // Handle failure explicitly

                // AWSSDK.S3 4 leaves S3Objects null for a page with no objects.
                s3Objects.AddRange(response.S3Objects ?? new List<Amazon.S3.Model.S3Object>());
                continuationToken = response.NextContinuationToken;
            }
            while (continuationToken != null);
            // Runs after all pages are gathered and drops keys ending in '/'. With prefix 'a/' and
            // keys 'a/' and 'a/x.jpg', only 'a/x.jpg' is returned.
            s3Objects.RemoveAll(x => x.Key.EndsWith("/"));

            return (true, s3Objects);
        }


        /// <summary>
        /// Delete existing object
        /// </summary>
        public async Task<bool> DeleteObject(string key)
        {
            DeleteObjectRequest request = new DeleteObjectRequest
            {
                BucketName = DestinationBucket,
                Key = key
            };
            DeleteObjectResponse response = await Client.DeleteObjectAsync(request);
            // S3 answers a delete with 204 No Content.
            if (response.HttpStatusCode == HttpStatusCode.OK || response.HttpStatusCode == HttpStatusCode.NoContent)
                return true;
            return false;
        }

        /// <summary>
        /// Updates the acl for an objects
        /// </summary>
        public async Task<bool> UpdateObjectAcl(string key, S3CannedACL s3CannedACL)
        {
            PutObjectAclRequest request = new PutObjectAclRequest
            {
                BucketName = DestinationBucket,
                Key = key,
                ACL = s3CannedACL,
            };
            PutObjectAclResponse response = await Client.PutObjectAclAsync(request);
            // Unlike DeleteObject, only 200 counts as success here. The given canned ACL replaces
            // the object's current ACL.
            if (response.HttpStatusCode == HttpStatusCode.OK)
                return true;
            return false;
        }
    }
}
