namespace CYVITIX.Services.Files.BlobStorage.Services.Formats;

/// <summary>
/// The file formats the storage knows.
/// </summary>
public static class FileFormats
{
    /// <summary>
    /// Gets the MIME type of a file extension given with its dot, such as ".mp3".
    /// </summary>
    public static string GetContentType(string fileFormat)
    {
        return fileFormat.ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".mp4" => "video/mp4",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }
}
