namespace CYVITIX.Services.Files.BlobStorage.Models;

/// <summary>
/// A stream over another stream that belongs to one blob; each call goes to the inner stream.
/// </summary>
public abstract class BlobStream : Stream
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BlobStream"/> class.
    /// </summary>
    protected BlobStream(Stream innerStream, Uri uri)
    {
        InnerStream = innerStream;
        Uri = uri;
    }

    /// <summary>The stream that holds the data.</summary>
    protected Stream InnerStream { get; }

    /// <summary>The blob's URL.</summary>
    public Uri Uri { get; }

    /// <inheritdoc />
    public override bool CanRead => InnerStream.CanRead;

    /// <inheritdoc />
    public override bool CanSeek => InnerStream.CanSeek;

    /// <inheritdoc />
    public override bool CanWrite => InnerStream.CanWrite;

    /// <inheritdoc />
    public override long Length => InnerStream.Length;

    /// <inheritdoc />
    public override long Position
    {
        get => InnerStream.Position;
        set => InnerStream.Position = value;
    }

    /// <inheritdoc />
    public override void Flush() => InnerStream.Flush();

    /// <inheritdoc />
    public override Task FlushAsync(CancellationToken cancellationToken) => InnerStream.FlushAsync(cancellationToken);

    /// <inheritdoc />
    public override int Read(byte[] buffer, int offset, int count) => InnerStream.Read(buffer, offset, count);

    /// <inheritdoc />
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => InnerStream.ReadAsync(buffer, cancellationToken);

    /// <inheritdoc />
    public override long Seek(long offset, SeekOrigin origin) => InnerStream.Seek(offset, origin);

    /// <inheritdoc />
    public override void SetLength(long value) => InnerStream.SetLength(value);

    /// <inheritdoc />
    public override void Write(byte[] buffer, int offset, int count) => InnerStream.Write(buffer, offset, count);

    /// <inheritdoc />
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => InnerStream.WriteAsync(buffer, cancellationToken);

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            InnerStream.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        await InnerStream.DisposeAsync().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }
}
