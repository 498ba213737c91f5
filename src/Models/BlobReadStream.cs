namespace CYVITIX.Services.Files.BlobStorage.Models;

/// <summary>
/// A readable stream of a blob's contents.
/// </summary>
public class BlobReadStream : BlobStream
{
    /// <summary>
    /// Initializes a new instance of the <see cref="BlobReadStream"/> class.
    /// </summary>
    public BlobReadStream(Stream innerStream, Uri uri)
        : base(innerStream, uri)
    {
    }
}
