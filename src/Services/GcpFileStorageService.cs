using System.Diagnostics;

using Google;
using Google.Api.Gax;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using CYVITIX.Services.Files.BlobStorage.Models;

using static CYVITIX.Services.Files.BlobStorage.Services.Formats.FileFormats;

namespace CYVITIX.Services.Files.BlobStorage.Services
{
    /// <summary>
    /// Provides file storage operations for Google Cloud Storage with tenant-based containerization.
    /// </summary>
    public class GcpFileStorageService : IFileStorageService
    {
        private readonly GcpStorageConfiguration _config;
        private readonly ILogger _logger;
        private readonly StorageClient _storageClient;

        /// <summary>
        /// Initializes a new instance of the <see cref="GcpFileStorageService"/> class.
        /// </summary>
        /// <param name="config">The GCP storage configuration.</param>
        /// <param name="logger">The logger instance.</param>
        public GcpFileStorageService(IOptions<GcpStorageConfiguration> config, ILogger<GcpFileStorageService> logger)
        {
            _config = config.Value;
            _logger = logger;

            // Only the private key is checked up front. Other empty fields surface when the
            // credential is built or first used.
            if (_config.CredentialParameters == null || string.IsNullOrEmpty(_config.CredentialParameters.private_key))
            {
                _logger.LogError("GCP credentials configuration is missing or incomplete.");
                throw new InvalidOperationException("GCP credentials configuration is missing or incomplete.");
            }

            try
            {
                // A private key kept on one line in configuration carries literal backslash-n
                // pairs. These become real newlines so the PEM key parses.
                var credential = GoogleCredential.FromJsonParameters(new JsonCredentialParameters
                {
                    Type = _config.CredentialParameters.type,
                    ProjectId = _config.CredentialParameters.project_id,
                    PrivateKeyId = _config.CredentialParameters.private_key_id,
                    PrivateKey = _config.CredentialParameters.private_key?.Replace("\\n", "\n"),
                    ClientEmail = _config.CredentialParameters.client_email,
                    ClientId = _config.CredentialParameters.client_id,
                    TokenUrl = _config.CredentialParameters.token_uri
                });

                // EmulatorOrProduction uses the storage emulator when its environment variable is
                // set, and production otherwise.
                _storageClient = new StorageClientBuilder { Credential = credential, EmulatorDetection = EmulatorDetection.EmulatorOrProduction }.Build();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create Google Credential or StorageClient from configuration parameters.");
                // Rethrown so the service is never constructed without a client.
                throw;
            }
        }

        public async Task<bool> UpdateCorsConfigurationAsync(BlobStorageCorsConfiguration corsConfig)
        {
            try
            {
                var bucket = await _storageClient.GetBucketAsync(_config.BucketName).ConfigureAwait(false);

                var corsData = new Google.Apis.Storage.v1.Data.Bucket.CorsData
                {
                    MaxAgeSeconds = corsConfig.MaxAgeInSeconds,
                    Method = corsConfig.AllowedMethods,
                    Origin = corsConfig.AllowedOrigins,
                    ResponseHeader = corsConfig.AllowedHeaders
                };

                // Replaces every existing CORS rule on the bucket with this single rule.
                bucket.Cors = [corsData];

                await _storageClient.UpdateBucketAsync(bucket).ConfigureAwait(false);

                _logger.LogInformation("Successfully updated CORS configuration for GCP bucket {BucketName}", _config.BucketName);
                // Failures are reported through the return value and never thrown.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update CORS configuration for GCP bucket {BucketName}", _config.BucketName);
                return false;
            }
        }

        /// <summary>
        /// Gets a write stream for uploading files to Google Cloud Storage blob with tenant-based containerization.
        /// </summary>
        /// <param name="id">The identifier of the recording session or file.</param>
        /// <param name="tenantCode">The tenant code for containerization.</param>
        /// <param name="fileFormat">The format/extension of the file (e.g., ".mp3", ".wav").</param>
        /// <param name="folderName">The folder name for organization within the tenant container.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// A task containing a <see cref="BlobWriteStream"/> for writing to the specified blob.
        /// The caller is responsible for disposing the returned stream.
        /// </returns>
        public async Task<BlobWriteStream> GetBlobWriteStreamAsync(string id, string tenantCode, string fileFormat, string folderName, CancellationToken cancellationToken = default)
        {
            // Object key layout shared by every method here and by GcpSignedUrlGenerator, and
            // parsed back by ValidateBlobUrl, so all of them must change together. fileFormat must
            // carry its leading dot. Example: folder "rec", tenant "t1", id "42" and ".mp3" give
            // "rec/t1/42/42.mp3".
            var blobName = $"{folderName}/{tenantCode}/{id}/{id}{fileFormat}";

            // The whole file is held in memory until the flush callback uploads it.
            var memoryStream = new MemoryStream();
            var uri = new Uri(_config.GetBucketBaseUrl() + "/" + blobName);

            // The upload happens only when this callback runs. It rewinds because writes leave the
            // position at the end. Each run uploads the whole buffer and replaces the object.
            Func<Stream, Task> flushTask = async (s) =>
            {
                s.Position = 0;
                await _storageClient.UploadObjectAsync(_config.BucketName, blobName, GetContentType(fileFormat), s, cancellationToken: cancellationToken).ConfigureAwait(false);
            };

            return new BlobWriteStream(memoryStream, uri, flushTask);
        }

        public Task<BlobWriteStream> GetStreamingBlobWriteStreamAsync(
            string id,
            string tenantCode,
            string fileFormat,
            string folderName,
            bool appendToExisting = false,
            BlobStreamingOptions? streamingOptions = null,
            CancellationToken cancellationToken = default)
        {
            var blobName = $"{folderName}/{tenantCode}/{id}/{id}{fileFormat}";

            var options = streamingOptions ?? BlobStreamingOptions.Default;
            var contentType = GetContentType(fileFormat);

            // Create GCS append-capable blob stream
            var gcsBlobStream = new GcsAppendBlobStream(
                _storageClient,
                _config.BucketName,
                blobName,
                contentType,
                appendToExisting,
                options,
                _logger);

            var uri = new Uri(_config.GetBucketBaseUrl() + "/" + blobName);

            // No flush callback is passed, unlike GetBlobWriteStreamAsync. This method uploads
            // nothing itself and completes synchronously.
            return Task.FromResult(new BlobWriteStream(gcsBlobStream, uri, null));
        }

        /// <summary>
        /// Gets a read stream for downloading files from Google Cloud Storage blob with tenant-based containerization.
        /// </summary>
        /// <param name="id">The identifier of the recording session or file.</param>
        /// <param name="tenantCode">The tenant code for containerization.</param>
        /// <param name="fileFormat">The format/extension of the file (e.g., ".mp3", ".wav").</param>
        /// <param name="folderName">The folder name for organization within the tenant container.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// A task containing a <see cref="BlobReadStream"/> for reading from the specified blob.
        /// The caller is responsible for disposing the returned stream.
        /// </returns>
        public async Task<BlobReadStream> GetBlobReadStreamAsync(string id, string tenantCode, string fileFormat, string folderName, CancellationToken cancellationToken = default)
        {
            var blobName = $"{folderName}/{tenantCode}/{id}/{id}{fileFormat}";

            var memoryStream = new MemoryStream();

            // The whole object is buffered in memory. A missing object or any other failure throws
            // from here, unlike in DeleteBlobAsync.
            await _storageClient.DownloadObjectAsync(_config.BucketName, blobName, memoryStream, cancellationToken: cancellationToken).ConfigureAwait(false);

            // Rewound so the caller reads from the start.
            memoryStream.Position = 0;

            var uri = new Uri(_config.GetBucketBaseUrl() + "/" + blobName);
            return new BlobReadStream(memoryStream, uri);
        }

        /// <summary>
        /// Deletes a blob from Google Cloud Storage with tenant-based containerization.
        /// </summary>
        /// <param name="id">The identifier of the recording session or file.</param>
        /// <param name="tenantCode">The tenant code for containerization.</param>
        /// <param name="fileFormat">The format/extension of the file (e.g., ".mp3", ".wav").</param>
        /// <param name="folderName">The folder name for organization within the tenant container.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// <c>true</c> if the blob was deleted successfully; <c>false</c> if the blob was not found or an error occurred.
        /// </returns>
        public async Task<bool> DeleteBlobAsync(string id, string tenantCode, string fileFormat, string folderName, CancellationToken cancellationToken = default)
        {
            var blobName = $"{folderName}/{tenantCode}/{id}/{id}{fileFormat}";
            _logger.LogDebug("Deleting GCP blob {BlobName}", blobName);

            try
            {
                // A missing object returns false with a warning. Any other error also returns
                // false, so the result alone cannot tell them apart.
                await _storageClient.DeleteObjectAsync(_config.BucketName, blobName, cancellationToken: cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Successfully deleted GCP blob {BlobName}", blobName);
                return true;
            }
            catch (GoogleApiException gex) when (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogWarning("GCP blob {BlobName} was not found for deletion", blobName);
                return false;
            }
            catch (Exception ex)
            {
                // Demystify makes the async stack trace readable before it is logged.
                _logger.LogError(ex.Demystify(), "Error deleting GCP blob {id} in {folderName} for {tenantCode}", id, folderName, tenantCode);
                return false;
            }
        }

        /// <summary>
        /// Validates a blob URL and extracts tenant-based storage information for GCP.
        /// </summary>
        /// <param name="blobUrl">The blob URL to validate.</param>
        /// <returns>
        /// A <see cref="BlobUrlValidationResult"/> containing validation status and extracted information.
        /// </returns>
        public BlobUrlValidationResult ValidateBlobUrl(string blobUrl)
        {
            if (Uri.TryCreate(blobUrl, UriKind.Absolute, out var uri))
            {
                var host = uri.Host; // e.g., storage.googleapis.com
                // Segments are unescaped before comparison, so "%20" in a URL matches a space in
                // the configured bucket name and comes back as a space in the returned parts.
                var segments = Array.ConvertAll(uri.Segments, Uri.UnescapeDataString); // e.g., /{bucketName}/{folderName}/{tenantCode}/{id}/{id}.ext

                // Only path-style URLs match. The six segments are "/", "bucket/", "folder/",
                // "tenant/", "id/" and "42.mp3". A folder or tenant containing a slash adds
                // segments and fails. A query string is not part of Segments, so a signed URL
                // still validates.
                if (host == "storage.googleapis.com" &&
                    segments.Length == 6 &&
                    segments[1].TrimEnd('/') == _config.BucketName)
                {
                    // Segments 2 to 4 always end with "/" because another segment follows them, so
                    // dropping the last character never cuts real text.
                    var folderName = segments[2][..^1]; // Remove "/"
                    var tenantCode = segments[3][..^1]; // Remove "/"
                    var id = segments[4][..^1]; // Remove "/"
                    var fileName = segments[5]; // {id}.ext

                    // Ensure the file name matches the expected format
                    if (fileName.StartsWith(id))
                    {
                        // The extension includes the leading dot, matching the fileFormat
                        // convention. It is empty if the file name has none.
                        var fileFormat = Path.GetExtension(fileName);

                        return new BlobUrlValidationResult
                        {
                            FolderName = folderName,
                            TenantCode = tenantCode,
                            Id = id,
                            FileFormat = fileFormat,
                            Valid = true
                        };
                    }
                }
            }

            return new BlobUrlValidationResult { Valid = false };
        }

        public async Task<BlobStorageCorsConfiguration> GetCurrentCorsSettingsAsync()
        {
            try
            {
                var bucket = await _storageClient.GetBucketAsync(_config.BucketName).ConfigureAwait(false);

                if (bucket?.Cors == null || bucket.Cors.Count == 0)
                {
                    // An empty configuration means either no rules or a failed read below. Callers
                    // cannot distinguish the two.
                    return new BlobStorageCorsConfiguration(); // Return default empty configuration
                }

                // Only the first rule is read, matching UpdateCorsConfigurationAsync, which writes
                // exactly one.
                var currentCors = bucket.Cors[0]; // GCP supports multiple CORS rules, but we'll use the first one

                return new BlobStorageCorsConfiguration
                {
                    AllowedOrigins = currentCors.Origin?.ToArray(),
                    AllowedMethods = currentCors.Method?.ToArray(),
                    AllowedHeaders = currentCors.ResponseHeader?.ToArray(),
                    MaxAgeInSeconds = currentCors.MaxAgeSeconds ?? 0
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get current CORS settings for GCP bucket {BucketName}", _config.BucketName);
                return new BlobStorageCorsConfiguration(); // Return default if we can't retrieve
            }
        }

        /// <summary>
        /// Transfers an audio or video file from a URL to secure blob storage with tenant-based containerization.
        /// </summary>
        /// <param name="id">The identifier of the recording session or media file.</param>
        /// <param name="tenantCode">The tenant code for containerization.</param>
        /// <param name="fileFormat">The format/extension of the file (e.g., ".mp3", ".mp4", ".wav").</param>
        /// <param name="folderName">The folder name for organization within the tenant container.</param>
        /// <param name="targetUrl">The URL to download the file from.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>
        /// A task containing a <see cref="BlobWriteStream"/> for writing the media file to the specified blob.
        /// The caller is responsible for disposing the returned stream.
        /// </returns>
        public async Task<BlobWriteStream> TransferFileRecordingAsync(string id, string tenantCode, string fileFormat, string folderName, string targetUrl, CancellationToken cancellationToken = default)
        {
            // The entire remote file is buffered in memory before upload. Each call uses a new
            // HttpClient with the default 100-second timeout.
            var memoryStream = new MemoryStream();
            using (var httpClient = new HttpClient())
            {
                using (var response = await httpClient.GetAsync(targetUrl, cancellationToken).ConfigureAwait(false))
                {
                    // A non-success status throws before anything is uploaded.
                    response.EnsureSuccessStatusCode();
                    await response.Content.CopyToAsync(memoryStream).ConfigureAwait(false);
                }
            }
            // Rewind needed because the copy leaves the position at the end and the upload reads
            // from the current position.
            memoryStream.Position = 0;

            var blobName = $"{folderName}/{tenantCode}/{id}/{id}{fileFormat}";
            await _storageClient.UploadObjectAsync(_config.BucketName, blobName, GetContentType(fileFormat), memoryStream, cancellationToken: cancellationToken).ConfigureAwait(false);

            var uri = new Uri(_config.GetBucketBaseUrl() + "/" + blobName);
            // The upload is already done. The returned stream has no flush callback and serves to
            // carry the URI.
            return new BlobWriteStream(memoryStream, uri, null);
        }
    }
}
