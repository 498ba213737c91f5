using Google;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;

using Microsoft.Extensions.Logging;

using CYVITIX.Services.Files.BlobStorage.Models;

namespace CYVITIX.Services.Files.BlobStorage.Services;

/// <summary>
/// A writable stream that appends to one GCS object as data comes. Writes are buffered; the buffer is
/// appended when it reaches <see cref="BlobStreamingOptions.BufferSizeInBytes"/>, on flush and on dispose.
/// The first append uploads the object itself, unless it is to be appended to and already exists; each
/// later one uploads a temporary object, composes it onto the end of the object and deletes it.
/// </summary>
public class GcsAppendBlobStream : Stream
{
    private readonly StorageClient _storageClient;
    private readonly string _bucketName;
    private readonly string _blobName;
    private readonly string _contentType;
    private readonly bool _appendToExisting;
    private readonly BlobStreamingOptions _options;
    private readonly ILogger _logger;
    private readonly MemoryStream _buffer = new();
    private bool _appended;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="GcsAppendBlobStream"/> class.
    /// </summary>
    public GcsAppendBlobStream(StorageClient storageClient, string bucketName, string blobName, string contentType, bool appendToExisting, BlobStreamingOptions options, ILogger logger)
    {
        _storageClient = storageClient;
        _bucketName = bucketName;
        _blobName = blobName;
        _contentType = contentType;
        _appendToExisting = appendToExisting;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    public override bool CanRead => false;

    /// <inheritdoc />
    public override bool CanSeek => false;

    /// <inheritdoc />
    public override bool CanWrite => !_disposed;

    /// <inheritdoc />
    public override long Length => throw new NotSupportedException();

    /// <inheritdoc />
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <inheritdoc />
    public override void Write(byte[] buffer, int offset, int count)
    {
        _buffer.Write(buffer, offset, count);
        if (_buffer.Length >= _options.BufferSizeInBytes)
        {
            AppendBufferAsync(CancellationToken.None).GetAwaiter().GetResult();
        }
    }

    /// <inheritdoc />
    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        _buffer.Write(buffer.Span);
        if (_buffer.Length >= _options.BufferSizeInBytes)
        {
            await AppendBufferAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public override void Flush() => AppendBufferAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <inheritdoc />
    public override Task FlushAsync(CancellationToken cancellationToken) => AppendBufferAsync(cancellationToken);

    /// <inheritdoc />
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    /// <inheritdoc />
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    /// <inheritdoc />
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            AppendBufferAsync(CancellationToken.None).GetAwaiter().GetResult();
            _buffer.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _disposed = true;
            await AppendBufferAsync(CancellationToken.None).ConfigureAwait(false);
            _buffer.Dispose();
        }

        GC.SuppressFinalize(this);
    }

    private async Task AppendBufferAsync(CancellationToken cancellationToken)
    {
        if (_buffer.Length == 0)
        {
            return;
        }

        _buffer.Position = 0;
        if (!_appended && (!_appendToExisting || !await ExistsAsync(cancellationToken).ConfigureAwait(false)))
        {
            await _storageClient.UploadObjectAsync(_bucketName, _blobName, _contentType, _buffer, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var tempName = $"{_blobName}.{Guid.NewGuid():N}.tmp";
            await _storageClient.UploadObjectAsync(_bucketName, tempName, _contentType, _buffer, cancellationToken: cancellationToken).ConfigureAwait(false);

            var compose = new ComposeRequest
            {
                Destination = new Google.Apis.Storage.v1.Data.Object { ContentType = _contentType },
                SourceObjects = [new() { Name = _blobName }, new() { Name = tempName }]
            };
            await _storageClient.Service.Objects.Compose(compose, _bucketName, _blobName).ExecuteAsync(cancellationToken).ConfigureAwait(false);
            await _storageClient.DeleteObjectAsync(_bucketName, tempName, cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("Appended {ByteCount} bytes to GCP blob {BlobName}", _buffer.Length, _blobName);
        _appended = true;
        _buffer.SetLength(0);
    }

    private async Task<bool> ExistsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _storageClient.GetObjectAsync(_bucketName, _blobName, cancellationToken: cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (GoogleApiException gex) when (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return false;
        }
    }
}
