namespace CYVITIX.Services.Files.BlobStorage.Models;

/// <summary>
/// What a blob URL says of the file it points at.
/// </summary>
public class BlobUrlValidationResult
{
    /// <summary>Whether the URL points at a file of this storage.</summary>
    public bool Valid { get; set; }

    /// <summary>The folder of the file.</summary>
    public string? FolderName { get; set; }

    /// <summary>The tenant of the file.</summary>
    public string? TenantCode { get; set; }

    /// <summary>The file's id.</summary>
    public string? Id { get; set; }

    /// <summary>The file's format, its extension with the dot.</summary>
    public string? FileFormat { get; set; }
}
