/*
 * Produces time-limited signed URLs for objects in one configured Cloud Storage bucket. The
 * constructor turns the configured credential fields into a service-account UrlSigner. Write URLs
 * are PUT signatures for a blob path built from folder, tenant, id and format. Read URLs take an
 * existing bucket URL, strip the scheme, host and bucket to recover the blob name, and sign it
 * either with the UrlSigner or, when a key name or key is configured, with the HMAC-based Sign
 * method. Unusable input yields an empty string, and URLs outside the bucket come back unchanged.
 */
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

using CYVITIX.Services.Files.BlobStorage.Models;

using static CYVITIX.Services.Files.BlobStorage.Services.Formats.FileFormats;

namespace CYVITIX.Services.Files.BlobStorage.Services;

/// <summary>
/// SAS URL generator for Google Cloud Storage.
/// Uses GCP's UrlSigner with service account credentials.
/// </summary>
public class GcpSignedUrlGenerator : ISharedFileAccessTokenGenerator
{
    private readonly GcpStorageConfiguration _gcpStorageConfiguration;
    private readonly UrlSigner _urlSigner;
    private readonly ILogger<GcpSignedUrlGenerator> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="GcpSignedUrlGenerator"/> class.
    /// </summary>
    public GcpSignedUrlGenerator(IOptions<GcpStorageConfiguration> gcpStorageConfiguration, ILogger<GcpSignedUrlGenerator> logger)
    {
        _gcpStorageConfiguration = gcpStorageConfiguration.Value;
        _logger = logger;

        if (_gcpStorageConfiguration.CredentialParameters == null)
        {
            throw new InvalidOperationException("GCP credentials configuration is missing.");
        }

        try
        {
            // Literal backslash-n sequences in the configured private key are turned into real
            // newlines so the key text can be parsed.
            var googleCredential = GoogleCredential.FromJsonParameters(new JsonCredentialParameters
            {
                Type = _gcpStorageConfiguration.CredentialParameters.type,
                ProjectId = _gcpStorageConfiguration.CredentialParameters.project_id,
                PrivateKeyId = _gcpStorageConfiguration.CredentialParameters.private_key_id,
                PrivateKey = _gcpStorageConfiguration.CredentialParameters.private_key?.Replace("\\n", "\n"),
                ClientEmail = _gcpStorageConfiguration.CredentialParameters.client_email,
                ClientId = _gcpStorageConfiguration.CredentialParameters.client_id,
                TokenUrl = _gcpStorageConfiguration.CredentialParameters.token_uri
            });

            // UrlSigner.FromCredential needs a service-account credential, so any other credential
            // type is rejected here.
            if (googleCredential.UnderlyingCredential is not ServiceAccountCredential serviceAccountCredential)
            {
                throw new InvalidOperationException("Failed to create ServiceAccountCredential from configuration.");
            }

            _urlSigner = UrlSigner.FromCredential(serviceAccountCredential);
        }
        catch (Exception ex)
        {
            // Every failure in the try block, including the type check above, surfaces as an
            // InvalidOperationException that carries the original exception as its inner
            // exception.
            throw new InvalidOperationException("Failed to initialize GCP UrlSigner: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Generates a write signed URL for a GCP blob.
    /// </summary>
    public string GenerateWriteSasUrl(string id, string tenantCode, string fileFormat, string folderName)
    {
        // The blob path layout must match the one read back by GetBlobName; for example folder
        // "rec", tenant "t1", id "42" and ".mp3" give "rec/t1/42/42.mp3".
        var blobName = $"{folderName}/{tenantCode}/{id}/{id}{fileFormat}";

        return _urlSigner.Sign(
            _gcpStorageConfiguration.BucketName,
            blobName,
            TimeSpan.FromHours(_gcpStorageConfiguration.SignedUrlValidHours),
            HttpMethod.Put);
    }

    /// <summary>
    /// Builds a URL-prefix signature: the string to sign is the full URL plus Expires and KeyName
    /// query parameters, and the result appends the Signature as the last parameter.
    /// </summary>
    public string Sign(string baseUrl, string keyName, string base64Key, string objectPath, TimeSpan duration)
    {
        // Expiry is in Unix seconds, and any fractional seconds of the duration are dropped by the
        // cast; for example, now 1,000,000 plus two hours gives 1,007,200.
        var expiryUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)duration.TotalSeconds;

        if (!objectPath.StartsWith("/"))
        {
            objectPath = "/" + objectPath;
        }

        var fullUrlPrefix = baseUrl + objectPath;

        _logger.LogDebug("fullUrlPrefix URL: {Url}", fullUrlPrefix);

        var stringToSign = $"{fullUrlPrefix}?Expires={expiryUnix}&KeyName={keyName}";
        
        _logger.LogDebug("stringToSign URL: {Url}", stringToSign);
        
        // Fix Base64 padding
        var base64 = base64Key.Replace('-', '+').Replace('_', '/');
        while (base64.Length % 4 != 0) base64 += "=";
        // The key may be in base64url form, so it is mapped to the standard alphabet and padded to
        // a multiple of four before decoding; a 22-character key gets "==" appended.
        var keyBytes = Convert.FromBase64String(base64);

        byte[] signatureBytes;
        using (var hmac = new HMACSHA1(keyBytes))
        {
            signatureBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
        }

        // Base64url encode without line breaks
        var signature = Convert.ToBase64String(signatureBytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');

        // The signature is base64url-encoded with its padding removed, so it can sit in the query
        // string without escaping.
        return $"{stringToSign}&Signature={signature}";
    }

    public string GenerateReadSasUrl(string url)
    {
        // Uses the configured SignedUrlValidHours as the default lifetime.
        return GenerateReadSasUrl(url, TimeSpan.FromHours(_gcpStorageConfiguration.SignedUrlValidHours));
    }

    public string GenerateReadSasUrl(string url, TimeSpan validFor)
    {
        if (string.IsNullOrEmpty(url))
        {
            _logger.LogDebug("URL is null or empty");
            return string.Empty;
        }

        try
        {
            var parsedUri = new Uri(url);

            // Only URLs under this bucket on storage.googleapis.com are signed, with a
            // case-insensitive comparison; any other URL is returned as given.
            var expectedBaseUrl = $"https://storage.googleapis.com/{_gcpStorageConfiguration.BucketName}/";

            _logger.LogDebug("Expected base URL: {ExpectedBaseUrl}", expectedBaseUrl);
            
            if (!parsedUri.AbsoluteUri.StartsWith(expectedBaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("URL does not belong to our bucket. URL: {Url}, Expected: {ExpectedBaseUrl}", url, expectedBaseUrl);
                return url;
            }

            // The blob name keeps the percent-escapes from the URL path.
            var blobName = GetBlobName(parsedUri);
            
           _logger.LogDebug("Extracted blob name: {BlobName}", blobName);

            // Names containing a parent-directory step or an empty segment are refused with an
            // empty string.
            if (blobName.Contains("..") || blobName.Contains("//"))
            {
                _logger.LogWarning("Invalid blob name detected: {BlobName}", blobName);
                return string.Empty;
            }

            // The UrlSigner path runs only when both SignedKeyName and SignedBase64Key are empty.
            // It receives the unescaped name, while the custom Sign path puts the escaped name
            // straight into the URL.
            if (string.IsNullOrEmpty(_gcpStorageConfiguration.SignedKeyName) && string.IsNullOrEmpty(_gcpStorageConfiguration.SignedBase64Key))
            {
                var signedUrl = _urlSigner.Sign(_gcpStorageConfiguration.BucketName, Uri.UnescapeDataString(blobName), validFor, HttpMethod.Get);

                _logger.LogDebug("Successfully generated signed URL for blob: {BlobName}", blobName);

                return signedUrl;
            }
            else
            {
                var signedUrl = Sign(_gcpStorageConfiguration.StorageBaseUrl, _gcpStorageConfiguration.SignedKeyName, _gcpStorageConfiguration.SignedBase64Key, blobName, validFor);

                _logger.LogDebug("Successfully generated custom base signed URL for blob: {BlobName}", blobName);

                return signedUrl;
            }
        }
        catch (Exception ex)
        {
            // Any exception, such as a malformed URI or an undecodable key, is logged and yields
            // an empty string.
            _logger.LogError(ex, "Error generating signed URL for {Url}: {ErrorMessage}", url, ex.Message);
            return string.Empty;
        }
    }

    private static string GetBlobName(Uri uri)
    {
        // Remove the leading root and bucket segments from the URI path
        // Example: https://storage.googleapis.com/{bucket}/tenant/abc/file.mp4
        // Segments: [/, bucket/, tenant/, abc/, file.mp4]
        var segments = uri.Segments;
        // The joined result has no leading slash, which Sign adds back before building the URL.
        return string.Join(string.Empty, segments.Skip(2)); // Skip root and bucket
    }
}
