namespace CYVITIX.Services.Files.BlobStorage.Services.Storages;

/// <summary>
/// Settings of the "FileServer" section.
/// </summary>
public class FileServerConfigurations
{
}
