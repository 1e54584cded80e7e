/*
 * Stores artifacts in one S3 bucket through the AWS SDK: the constructor builds a client from the
 * options, and each method addresses objects by key inside that bucket. Listing follows
 * continuation tokens until a response is no longer truncated, so it returns every matching key.
 * Existence checks and reads turn a 404 into false or null; other S3 errors propagate. Prefix
 * deletion lists first and then deletes one key at a time, and presigned URLs use HTTP or HTTPS to
 * match the service URL's scheme.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace BrinoRex.WelroTor.Engine.ArtifactStorage;

/// <summary>Settings of the S3 bucket that holds artifacts (configuration section "Artifacts:S3").</summary>
public sealed class S3ObjectStoreOptions
{
    public string? ServiceUrl { get; set; }
    public string? Bucket { get; set; }
    public string? AccessKey { get; set; }
    public string? SecretKey { get; set; }
    /// <summary>
    /// Used as the signing region of the client.
    /// </summary>
    public string Region { get; set; } = "us-east-1";
    /// <summary>Addresses the bucket as a path of the service URL rather than as a host name.</summary>
    public bool ForcePathStyle { get; set; } = true;
}

/// <summary><see cref="IObjectStore"/> on an S3 bucket, through the AWS SDK.</summary>
public sealed class S3ObjectStore : IObjectStore
{
    private readonly AmazonS3Client _s3;
    private readonly string _bucket;
    private readonly Protocol _protocol;

    public S3ObjectStore(S3ObjectStoreOptions options)
    {
        // A missing bucket fails at construction rather than on the first call.
        _bucket = options.Bucket ?? throw new InvalidOperationException("Artifacts:S3:Bucket is not set.");
        var config = new AmazonS3Config
        {
            ServiceURL = options.ServiceUrl,
            ForcePathStyle = options.ForcePathStyle,
            AuthenticationRegion = options.Region,
        };
        // The keys are passed as given, with no check here.
        _s3 = new AmazonS3Client(new BasicAWSCredentials(options.AccessKey, options.SecretKey), config);
        _protocol = options.ServiceUrl?.StartsWith("http://", StringComparison.OrdinalIgnoreCase) == true ? Protocol.HTTP : Protocol.HTTPS;
    }

    public bool SupportsPresign => true;

    public Task PutAsync(string key, Stream content, CancellationToken ct)
        => _s3.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = key, InputStream = content, AutoCloseStream = false }, ct);

    public async Task<IReadOnlyList<ObjectEntry>> ListAsync(string keyPrefix, CancellationToken ct)
    {
        var entries = new List<ObjectEntry>();
        var request = new ListObjectsV2Request { BucketName = _bucket, Prefix = keyPrefix };
        ListObjectsV2Response response;
        do
        {
            response = await _s3.ListObjectsV2Async(request, ct);
            // A missing Size becomes 0 and a missing LastModified becomes the default DateTime
            // marked UTC; a null object list adds nothing.
            entries.AddRange((response.S3Objects ?? []).Select(item => new ObjectEntry(
                item.Key, item.Size ?? 0, new DateTimeOffset(DateTime.SpecifyKind(item.LastModified ?? default, DateTimeKind.Utc)))));
            request.ContinuationToken = response.NextContinuationToken;
        } while (response.IsTruncated == true);
        return entries;
    }

    public async Task<bool> ExistsAsync(string key, CancellationToken ct)
    {
        try
        {
            await _s3.GetObjectMetadataAsync(_bucket, key, ct);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public async Task<Stream?> OpenReadAsync(string key, CancellationToken ct)
    {
        try
        {
            // The caller owns the returned stream and must dispose it.
            return (await _s3.GetObjectAsync(_bucket, key, ct)).ResponseStream;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public string PresignGet(string key, TimeSpan ttl) => Presign(key, ttl, HttpVerb.GET);

    public string PresignPut(string key, TimeSpan ttl) => Presign(key, ttl, HttpVerb.PUT);

    public Task DeleteAsync(string key, CancellationToken ct) => _s3.DeleteObjectAsync(_bucket, key, ct);

    public async Task DeleteByPrefixAsync(string keyPrefix, CancellationToken ct)
    {
        // Keys written under the prefix after the listing are not deleted; a failing delete stops
        // the loop with the remaining keys still present.
        foreach (var entry in await ListAsync(keyPrefix, ct))
            await DeleteAsync(entry.Key, ct);
    }

    /// <summary>
    /// Expires is computed from the current UTC time, so the URL stays valid for ttl from this
    /// call.
    /// </summary>
    private string Presign(string key, TimeSpan ttl, HttpVerb verb) => _s3.GetPreSignedURL(new GetPreSignedUrlRequest
    {
        BucketName = _bucket,
        Key = key,
        Verb = verb,
        Protocol = _protocol,
        Expires = DateTime.UtcNow.Add(ttl),
    });
}
