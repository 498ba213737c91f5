using CYVITIX.Services.Files.BlobStorage.Models;

namespace CYVITIX.Services.Files.BlobStorage.Services;

/// <summary>
/// File operations on a bucket, each file at {folderName}/{tenantCode}/{id}/{id}{fileFormat}.
/// </summary>
public interface IFileStorageService
{
    /// <summary>Replaces the bucket's cross-origin rules with <paramref name="corsConfig"/>.</summary>
    Task<bool> UpdateCorsConfigurationAsync(BlobStorageCorsConfiguration corsConfig);

    /// <summary>Gets a stream whose contents are uploaded as the file when it is disposed.</summary>
    Task<BlobWriteStream> GetBlobWriteStreamAsync(string id, string tenantCode, string fileFormat, string folderName, CancellationToken cancellationToken = default);

    /// <summary>Gets a stream that appends to the file as data comes.</summary>
    Task<BlobWriteStream> GetStreamingBlobWriteStreamAsync(string id, string tenantCode, string fileFormat, string folderName, bool appendToExisting = false, BlobStreamingOptions? streamingOptions = null, CancellationToken cancellationToken = default);

    /// <summary>Gets a stream of the file's contents.</summary>
    Task<BlobReadStream> GetBlobReadStreamAsync(string id, string tenantCode, string fileFormat, string folderName, CancellationToken cancellationToken = default);

    /// <summary>Deletes the file; false when it was not there or could not be deleted.</summary>
    Task<bool> DeleteBlobAsync(string id, string tenantCode, string fileFormat, string folderName, CancellationToken cancellationToken = default);

    /// <summary>Tells whether <paramref name="blobUrl"/> points at a file of the bucket, and which.</summary>
    BlobUrlValidationResult ValidateBlobUrl(string blobUrl);

    /// <summary>Gets the bucket's first cross-origin rule.</summary>
    Task<BlobStorageCorsConfiguration> GetCurrentCorsSettingsAsync();

    /// <summary>Downloads <paramref name="targetUrl"/> and stores it as the file.</summary>
    Task<BlobWriteStream> TransferFileRecordingAsync(string id, string tenantCode, string fileFormat, string folderName, string targetUrl, CancellationToken cancellationToken = default);
}
