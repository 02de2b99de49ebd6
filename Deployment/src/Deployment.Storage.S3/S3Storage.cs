using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Configuration;

namespace Deployment.Storage.S3;

/// <summary>
/// Objects of one bucket below a key prefix; the ETag is the object's S3 ETag.
/// </summary>
public sealed class S3Storage : IStorage
{
    private readonly IAmazonS3 _client;
    private readonly string _bucket;
    private readonly string _prefix;

    public S3Storage(IAmazonS3 client, string bucket, string prefix)
    {
        _client = client;
        _bucket = bucket;
        _prefix = prefix;
    }

    public async Task<IReadOnlyList<StorageItem>> ListAsync(string prefix, CancellationToken cancellationToken)
    {
        var items = new List<StorageItem>();
        var request = new ListObjectsV2Request { BucketName = _bucket, Prefix = _prefix + prefix };
        ListObjectsV2Response response;
        do
        {
            response = await _client.ListObjectsV2Async(request, cancellationToken).ConfigureAwait(false);
            items.AddRange(response.S3Objects.Where(o => !o.Key.EndsWith('/'))
                .Select(o => new StorageItem(o.Key[_prefix.Length..], o.Size, o.ETag.Trim('"'))));
            request.ContinuationToken = response.NextContinuationToken;
        } while (response.IsTruncated);
        return items;
    }

    /// <summary>
    /// The response stream of the object (not seekable).
    /// </summary>
    public async Task<Stream?> OpenReadAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _client.GetObjectAsync(_bucket, _prefix + path, cancellationToken).ConfigureAwait(false);
            return response.ResponseStream;
        }
        catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    public void Dispose() => _client.Dispose();
}

public static class S3StorageExtensions
{
    /// <summary>
    /// Adds the type "S3": "Bucket", optional "Prefix" (ending in '/'), "Region" or "ServiceUrl" (an S3-compatible
    /// endpoint), and "Anonymous": true for a public bucket; otherwise the SDK's default credentials apply.
    /// </summary>
    public static StorageBuilder UseS3(this StorageBuilder builder) =>
        builder.Add("S3", section =>
        {
            var config = new AmazonS3Config();
            if (section["ServiceUrl"] is { Length: > 0 } serviceUrl)
            {
                config.ServiceURL = serviceUrl;
                config.ForcePathStyle = true;
            }
            else if (section["Region"] is { Length: > 0 } region)
            {
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
            }
            var client = section.GetValue<bool>("Anonymous")
                ? new AmazonS3Client(new AnonymousAWSCredentials(), config)
                : new AmazonS3Client(config);
            return new S3Storage(client, StorageBuilder.Required(section, "Bucket"), section["Prefix"] ?? "");
        });
}
