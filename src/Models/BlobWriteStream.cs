namespace CYVITIX.Services.Files.BlobStorage.Models;

/// <summary>
/// A writable stream to a blob. Disposing it runs its completion once on the inner stream
/// (for a buffered write, the upload), then disposes the inner stream.
/// </summary>
public class BlobWriteStream : BlobStream
{
    private Func<Stream, Task>? _onDispose;

    /// <summary>
    /// Initializes a new instance of the <see cref="BlobWriteStream"/> class.
    /// </summary>
    public BlobWriteStream(Stream innerStream, Uri uri, Func<Stream, Task>? onDispose)
        : base(innerStream, uri)
    {
        _onDispose = onDispose;
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        var onDispose = _onDispose;
        _onDispose = null;
        if (disposing && onDispose != null)
        {
            onDispose(InnerStream).GetAwaiter().GetResult();
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        var onDispose = _onDispose;
        _onDispose = null;
        if (onDispose != null)
        {
            await onDispose(InnerStream).ConfigureAwait(false);
        }

        await base.DisposeAsync().ConfigureAwait(false);
    }
}
