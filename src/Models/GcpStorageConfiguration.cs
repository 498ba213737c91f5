namespace CYVITIX.Services.Files.BlobStorage.Models;

/// <summary>
/// Settings of the "GcpStorageConfiguration" section.
/// </summary>
public class GcpStorageConfiguration
{
    /// <summary>
    /// The bucket that holds the files.
    /// </summary>
    public string BucketName { get; set; } = string.Empty;

    /// <summary>
    /// The service account's key, as in its key file.
    /// </summary>
    public GcpCredentialParameters? CredentialParameters { get; set; }

    /// <summary>
    /// How many hours a signed link stays valid.
    /// </summary>
    public int SignedUrlValidHours { get; set; }

    /// <summary>
    /// The name of the CDN's signing key; with <see cref="SignedBase64Key"/> set, read links are signed for the CDN.
    /// </summary>
    public string SignedKeyName { get; set; } = string.Empty;

    /// <summary>
    /// The CDN's signing key, base64url-encoded.
    /// </summary>
    public string SignedBase64Key { get; set; } = string.Empty;

    /// <summary>
    /// The base URL that CDN-signed read links start with.
    /// </summary>
    public string StorageBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Gets the public URL of the bucket, which blob URLs start with.
    /// </summary>
    public string GetBucketBaseUrl()
    {
        return $"https://storage.googleapis.com/{BucketName}";
    }
}

/// <summary>
/// A service account's key; the properties keep the key file's own names, so that its JSON binds as it is.
/// </summary>
public class GcpCredentialParameters
{
    /// <summary>The key's type, "service_account".</summary>
    public string? type { get; set; }

    /// <summary>The project's id.</summary>
    public string? project_id { get; set; }

    /// <summary>The private key's id.</summary>
    public string? private_key_id { get; set; }

    /// <summary>The private key, in PEM.</summary>
    public string? private_key { get; set; }

    /// <summary>The service account's e-mail address.</summary>
    public string? client_email { get; set; }

    /// <summary>The service account's client id.</summary>
    public string? client_id { get; set; }

    /// <summary>The URL that access tokens come from.</summary>
    public string? token_uri { get; set; }
}
