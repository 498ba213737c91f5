/*
 * Exercises the Google Cloud Storage file service end to end against the local server that
 * TestHost starts. Each test checks results through the service and also straight over HTTP on
 * that server's JSON API. The helpers address blobs by id under tenant "t1" and folder "docs", so
 * objects land at docs/t1/{id}/{id}{format}. xUnit creates a new class instance per test, so each
 * test gets its own scope. All tests share one server and bucket, so each test keeps to its own
 * ids.
 */
using System.Text.Json.Nodes;

using Google;
using Microsoft.Extensions.DependencyInjection;

using CYVITIX.Services.Files.BlobStorage.Models;
using CYVITIX.Services.Files.BlobStorage.Services;

namespace CYVITIX.Services.Files.BlobStorage.Tests;

public class GcsStorageTests
{
    private readonly IFileStorageService _storage = TestHost.Services().GetRequiredService<IFileStorageService>();

    [Fact]
    public async Task Write_stores_the_bytes_with_the_format_s_content_type()
    {
        Uri uri;
        // The asserts sit after this block, so they run only once the stream has been disposed.
        using (var stream = await _storage.GetBlobWriteStreamAsync("write", "t1", ".mp3", "docs"))
        {
            stream.Write([1, 2, 3]);
            uri = stream.Uri;
        }

        // The object name goes into the JSON API path escaped, so its slashes become %2F; the
        // ".mp3" format makes the name docs/t1/write/write.mp3.
        var objectUrl = $"{TestHost.ServerUrl}/b/{TestHost.Bucket}/o/{Uri.EscapeDataString("docs/t1/write/write.mp3")}";
        using var http = new HttpClient();
        // The returned URI has the public Cloud Storage host form, even though the bytes went to
        // the local server.
        Assert.Equal($"https://storage.googleapis.com/{TestHost.Bucket}/docs/t1/write/write.mp3", uri.ToString());
        // Without alt=media the server returns the object's metadata as JSON; its contentType must
        // follow from the ".mp3" format.
        Assert.Equal("audio/mpeg", (string?)JsonNode.Parse(await http.GetStringAsync(objectUrl))!["contentType"]);
        Assert.Equal([1, 2, 3], await http.GetByteArrayAsync(objectUrl + "?alt=media"));
    }

    [Fact]
    public async Task Read_gives_back_what_each_file_holds()
    {
        // Two objects of different lengths show that each read returns its own file's bytes.
        await WriteAsync("read-a", [1, 2]);
        await WriteAsync("read-b", [3, 4, 5]);

        Assert.Equal([1, 2], await ReadAsync("read-a"));
        Assert.Equal([3, 4, 5], await ReadAsync("read-b"));
    }

    [Fact]
    public async Task Streaming_write_appends_in_order_and_replaces_unless_told_to_append()
    {
        // With a 4-byte buffer, the chunks of 3, 4 and 2 bytes below fall across buffer
        // boundaries, yet every byte must keep its order.
        var options = new BlobStreamingOptions { BufferSizeInBytes = 4 };
        // appendToExisting false writes bytes 1..9; the next call appends 10..14, so the read
        // gives 1..14.
        await StreamAsync("stream", false, options, [1, 2, 3], [4, 5, 6, 7], [8, 9]);
        await StreamAsync("stream", true, options, [10, 11, 12, 13, 14]);
        Assert.Equal(Enumerable.Range(1, 14).Select(i => (byte)i), await ReadAsync("stream"));

        // appendToExisting false replaces all 14 bytes with just [20].
        await StreamAsync("stream", false, options, [20]);
        // Appending to an id that doesn't exist yet, with null options, must still create the
        // object.
        await StreamAsync("stream-new", true, null, [30, 31]);
        Assert.Equal([20], await ReadAsync("stream"));
        Assert.Equal([30, 31], await ReadAsync("stream-new"));
    }

    [Fact]
    public async Task Delete_removes_a_stored_file_and_is_false_for_a_missing_one()
    {
        await WriteAsync("delete", [1]);

        Assert.True(await _storage.DeleteBlobAsync("delete", "t1", ".pdf", "docs"));
        // Reading the deleted object fails with GoogleApiException, and a second delete returns
        // false rather than throwing.
        await Assert.ThrowsAsync<GoogleApiException>(() => ReadAsync("delete"));
        Assert.False(await _storage.DeleteBlobAsync("delete", "t1", ".pdf", "docs"));
    }

    [Fact]
    public async Task Validate_accepts_only_file_urls_of_the_bucket()
    {
        var result = _storage.ValidateBlobUrl((await WriteAsync("valid", [1])).ToString());

        Assert.Equal((true, "docs", "t1", "valid", ".pdf"), (result.Valid, result.FolderName, result.TenantCode, result.Id, result.FileFormat));
        // The escaped space in the path is unescaped, so the id comes back as "my id".
        Assert.Equal("my id", _storage.ValidateBlobUrl($"https://storage.googleapis.com/{TestHost.Bucket}/docs/t1/my%20id/my%20id.pdf").Id);
        // These are rejected in turn: a different host, a different bucket, and a path that lacks
        // the folder segment.
        Assert.False(_storage.ValidateBlobUrl($"https://example.com/{TestHost.Bucket}/docs/t1/valid/valid.pdf").Valid);
        Assert.False(_storage.ValidateBlobUrl("https://storage.googleapis.com/other-bucket/docs/t1/valid/valid.pdf").Valid);
        Assert.False(_storage.ValidateBlobUrl($"https://storage.googleapis.com/{TestHost.Bucket}/t1/valid/valid.pdf").Valid);
    }

    [Fact]
    public async Task Cors_settings_read_back_as_they_were_set()
    {
        // A separate bucket keeps this test's CORS changes off the bucket the other tests share.
        var storage = TestHost.Services(("GcpStorageConfiguration:BucketName", "cors-bucket")).GetRequiredService<IFileStorageService>();
        var cors = new BlobStorageCorsConfiguration { AllowedOrigins = ["https://app.example.com"], AllowedMethods = ["GET", "PUT"], AllowedHeaders = ["Content-Type"], MaxAgeInSeconds = 600 };

        // Assert.Equivalent compares property by property, so an untouched bucket must read back
        // as a default-constructed configuration.
        Assert.Equivalent(new BlobStorageCorsConfiguration(), await storage.GetCurrentCorsSettingsAsync());
        Assert.True(await storage.UpdateCorsConfigurationAsync(cors));
        Assert.Equivalent(cors, await storage.GetCurrentCorsSettingsAsync());
    }

    [Fact]
    public async Task Transfer_stores_the_bytes_of_a_url_and_throws_on_an_error_status()
    {
        await WriteAsync("source", [7, 8, 9]);
        // The source URL is the local server's media URL, so the transfer downloads over plain
        // HTTP.
        var url = $"{TestHost.ServerUrl}/b/{TestHost.Bucket}/o/{Uri.EscapeDataString("docs/t1/source/source.pdf")}?alt=media";

        await (await _storage.TransferFileRecordingAsync("copy", "t1", ".pdf", "docs", url)).DisposeAsync();
        Assert.Equal([7, 8, 9], await ReadAsync("copy"));
        // Replace swaps both occurrences, giving docs/t1/missing/missing.pdf; the server's error
        // status must surface as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => _storage.TransferFileRecordingAsync("copy", "t1", ".pdf", "docs", url.Replace("source", "missing")));
    }

    private async Task<Uri> WriteAsync(string id, byte[] data)
    {
        // await using disposes the stream as the method returns, after stream.Uri has been read.
        await using var stream = await _storage.GetBlobWriteStreamAsync(id, "t1", ".pdf", "docs");
        await stream.WriteAsync(data);
        return stream.Uri;
    }

    private async Task StreamAsync(string id, bool appendToExisting, BlobStreamingOptions? options, params byte[][] chunks)
    {
        await using var stream = await _storage.GetStreamingBlobWriteStreamAsync(id, "t1", ".pdf", "docs", appendToExisting, options);
        foreach (var chunk in chunks)
        {
            // Each chunk is a separate write, so the buffering sees the chunk sizes exactly as
            // listed.
            await stream.WriteAsync(chunk);
        }
    }

    /// <summary>
    /// A missing object makes this throw, which the delete test relies on.
    /// </summary>
    private async Task<byte[]> ReadAsync(string id)
    {
        await using var stream = await _storage.GetBlobReadStreamAsync(id, "t1", ".pdf", "docs");
        var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        return copy.ToArray();
    }
}
