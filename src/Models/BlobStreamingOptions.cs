namespace CYVITIX.Services.Files.BlobStorage.Models;

/// <summary>
/// Settings of a streaming write.
/// </summary>
public class BlobStreamingOptions
{
    /// <summary>The options used when a caller gives none.</summary>
    public static BlobStreamingOptions Default => new();

    /// <summary>How many bytes are buffered before they are appended to the blob.</summary>
    public int BufferSizeInBytes { get; set; } = 4 * 1024 * 1024;
}
