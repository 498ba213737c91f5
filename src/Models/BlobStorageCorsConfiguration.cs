namespace CYVITIX.Services.Files.BlobStorage.Models;

/// <summary>
/// The cross-origin rule of a bucket.
/// </summary>
public class BlobStorageCorsConfiguration
{
    /// <summary>The origins allowed.</summary>
    public string[]? AllowedOrigins { get; set; } = [];

    /// <summary>The HTTP methods allowed.</summary>
    public string[]? AllowedMethods { get; set; } = [];

    /// <summary>The response headers a browser may read.</summary>
    public string[]? AllowedHeaders { get; set; } = [];

    /// <summary>How long a browser may keep the answer to a preflight request.</summary>
    public int MaxAgeInSeconds { get; set; }
}
