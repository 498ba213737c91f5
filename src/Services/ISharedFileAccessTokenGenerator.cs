namespace CYVITIX.Services.Files.BlobStorage.Services;

/// <summary>
/// Makes signed links that give time-limited access to one blob.
/// </summary>
public interface ISharedFileAccessTokenGenerator
{
    /// <summary>
    /// Makes a link that may upload the blob {folderName}/{tenantCode}/{id}/{id}{fileFormat}.
    /// </summary>
    string GenerateWriteSasUrl(string id, string tenantCode, string fileFormat, string folderName);

    /// <summary>
    /// Makes a link that may read the blob at <paramref name="url"/>, valid for the configured lifetime.
    /// </summary>
    string GenerateReadSasUrl(string url);

    /// <summary>
    /// Makes a link that may read the blob at <paramref name="url"/>, valid for <paramref name="validFor"/>.
    /// </summary>
    string GenerateReadSasUrl(string url, TimeSpan validFor);
}
