/*
 * Builds time-limited Azure Blob Storage URLs that carry a shared access signature. One path gives
 * write access to a new blob under a tenant and id, and the other adds read access to an existing
 * blob URL. Both sign with the account key from configuration. The client built from the
 * connection string supplies only the account name and the host used to recognise the account's
 * own URLs.
 */
using Microsoft.Extensions.Options;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using CYVITIX.Services.Files.BlobStorage.Models;
using CYVITIX.Services.Files.BlobStorage.Services.Formats;

namespace CYVITIX.Services.Files.BlobStorage.Services;

public class AzureBlobSignedUrlGenerator : ISharedFileAccessTokenGenerator
{
    private readonly AzureStorageConfiguration _azureStorageConfiguration;
    private readonly BlobServiceClient _blobServiceClient;

    public AzureBlobSignedUrlGenerator(
        IOptions<AzureStorageConfiguration> azureStorageConfiguration)
    {
        _azureStorageConfiguration = azureStorageConfiguration.Value;
        // Created once per instance, so each scope parses the connection string again.
        _blobServiceClient = new BlobServiceClient(_azureStorageConfiguration.ConnectionString);
    }

    public string GenerateWriteSasUrl(string id, string tenantCode, string fileFormat, string folderName)
    {
        var accountName = _blobServiceClient.AccountName;
        var accountKey = _azureStorageConfiguration.GetAccountKey();
        // The format is appended as given, so tenant "t1", id "abc" and ".pdf" give
        // "t1/abc/abc.pdf" and any dot must already be in fileFormat.
        var blobName = $"{tenantCode}/{id}/{id}{fileFormat}";

        var sasBuilder = new BlobSasBuilder
        {
            StartsOn = DateTime.UtcNow,
            ExpiresOn = DateTime.UtcNow.AddHours(_azureStorageConfiguration.SasTokenValidHours),
            BlobContainerName = folderName,
            BlobName = blobName,
            ContentType = FileFormats.GetContentType(fileFormat)
        };

        // Write only, so the URL can upload this blob but cannot read or list it.
        sasBuilder.SetPermissions(BlobSasPermissions.Write);

        var sharedKeyCredential = new Azure.Storage.StorageSharedKeyCredential(accountName, accountKey);
        var sasToken = sasBuilder.ToSasQueryParameters(sharedKeyCredential);

        // The host is built from the account name rather than taken from the client's URI.
        var uriBuilder = new UriBuilder
        {
            Scheme = "https",
            Host = accountName + ".blob.core.windows.net",
            Path = folderName + "/" + blobName,
            Query = $"{sasToken}"
        };

        return $"{uriBuilder.Uri}";
    }

    public string GenerateReadSasUrl(string url)
    {
        // Uses the same configured lifetime as write URLs.
        return GenerateReadSasUrl(url, TimeSpan.FromHours(_azureStorageConfiguration.SasTokenValidHours));
    }

    public string GenerateReadSasUrl(string url, TimeSpan validFor)
    {
        // Null or empty input gives an empty string, not an exception.
        if (string.IsNullOrEmpty(url))
        {
            return string.Empty;
        }

        try
        {
            var uri = new Uri(url);

            if (!IsAzureBlobUrl(uri))
            {
                // URLs on other hosts come back unchanged, with no token added.
                return url;
            }

            var accountName = _blobServiceClient.AccountName;
            var accountKey = _azureStorageConfiguration.GetAccountKey();
            var containerName = GetContainerName(uri);
            var blobName = GetBlobName(uri);

            var sasBuilder = new BlobSasBuilder
            {
                StartsOn = DateTime.UtcNow,
                ExpiresOn = DateTime.UtcNow.Add(validFor),
                BlobContainerName = containerName,
                BlobName = blobName
            };

            sasBuilder.SetPermissions(BlobSasPermissions.Read);

            var sharedKeyCredential = new Azure.Storage.StorageSharedKeyCredential(accountName, accountKey);
            var sasToken = sasBuilder.ToSasQueryParameters(sharedKeyCredential);

            var uriBuilder = new UriBuilder
            {
                Scheme = "https",
                Host = accountName + ".blob.core.windows.net",
                Path = containerName + "/" + blobName,
                Query = $"{sasToken}"
            };

            return $"{uriBuilder.Uri}";
        }
        catch
        {
            // Any failure, such as a malformed URL or a path without a blob segment, gives an
            // empty string.
            return string.Empty;
        }
    }

    /// <summary>
    /// For "/docs/t1/a.pdf" the segments are "/", "docs/", "t1/" and "a.pdf", so index 1 yields
    /// "docs".
    /// </summary>
    private static string GetContainerName(Uri uri)
    {
        // Path format: /container-name/blob-name
        return uri.Segments[1].Replace("/", string.Empty);
    }

    private static string GetBlobName(Uri uri)
    {
        // Path format: /container-name/blob-name (blob path may contain slashes)
        var pathSegments = uri.Segments;
        // Joining the segments after the container keeps their slashes, giving "t1/a.pdf", and
        // unescaping turns encoded characters such as "%20" back into the raw blob name.
        return Uri.UnescapeDataString(string.Join(string.Empty, pathSegments.Skip(2)));
    }

    private bool IsAzureBlobUrl(Uri uri)
    {
        // An exact host match against the configured account's endpoint.
        return uri.Host == _blobServiceClient.Uri.Host;
    }
}
