// Stand-in for Google Cloud Storage's JSON API, not the real service: it keeps buckets and objects in
// memory and serves the requests that Google.Cloud.Storage.V1 makes when STORAGE_EMULATOR_HOST points
// at it: bucket metadata (GET, PUT), resumable uploads, object metadata and bytes (GET), DELETE and compose.
// It checks no credentials or preconditions.
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;

namespace GcsServer;

/// <summary>
/// An in-memory GCS server on http://127.0.0.1:{port}/.
/// </summary>
public sealed class StorageServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, JsonObject> _buckets = [];
    private readonly Dictionary<string, (byte[] Data, string ContentType, long Generation)> _objects = [];
    private readonly Dictionary<string, (string Bucket, string Name, string ContentType, MemoryStream Data)> _uploads = [];
    private readonly Lock _lock = new();
    private long _generation;

    /// <summary>
    /// Initializes a new instance of the <see cref="StorageServer"/> class.
    /// </summary>
    public StorageServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    /// <summary>Starts answering requests.</summary>
    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>Stops the server.</summary>
    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var body = ReadBody(request);
            var path = request.RawUrl!.Split('?')[0];
            var segments = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            lock (_lock)
            {
                switch (request.HttpMethod, segments)
                {
                    case ("POST", ["upload", "storage", "v1", "b", var bucket, "o"]):
                        StartUpload(request, response, bucket, path, body);
                        break;
                    case ("PUT", ["upload", "storage", "v1", "b", _, "o"]):
                        ContinueUpload(request, response, body);
                        break;
                    case ("GET", ["b", var bucket]):
                        SendJson(response, 200, GetBucket(bucket));
                        break;
                    case ("PUT", ["b", var bucket]):
                        var metadata = ParseJson(body);
                        metadata["name"] = bucket;
                        _buckets[bucket] = metadata;
                        SendJson(response, 200, metadata);
                        break;
                    case ("GET", ["b", var bucket, "o", var name]):
                        GetObject(request, response, bucket, name);
                        break;
                    case ("DELETE", ["b", var bucket, "o", var name]):
                        if (_objects.Remove(bucket + "/" + name))
                        {
                            response.StatusCode = 204;
                        }
                        else
                        {
                            SendNotFound(response, bucket, name);
                        }

                        break;
                    case ("POST", ["b", var bucket, "o", var name, "compose"]):
                        Compose(response, bucket, name, ParseJson(body));
                        break;
                    default:
                        SendJson(response, 501, Error(501, $"Not supported: {request.HttpMethod} {path}"));
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            SendJson(response, 500, Error(500, ex.Message));
        }
        finally
        {
            response.Close();
        }
    }

    private JsonObject GetBucket(string bucket)
    {
        return _buckets.TryGetValue(bucket, out var metadata)
            ? metadata
            : new JsonObject { ["kind"] = "storage#bucket", ["name"] = bucket, ["id"] = bucket };
    }

    private void StartUpload(HttpListenerRequest request, HttpListenerResponse response, string bucket, string path, byte[] body)
    {
        var metadata = ParseJson(body);
        var contentType = request.Headers["X-Upload-Content-Type"] ?? (string?)metadata["contentType"] ?? "application/octet-stream";
        var uploadId = Guid.NewGuid().ToString("N");
        _uploads[uploadId] = (bucket, (string)metadata["name"]!, contentType, new MemoryStream());
        response.Headers["Location"] = $"http://{request.UserHostName}{path}?uploadType=resumable&upload_id={uploadId}";
        response.StatusCode = 200;
    }

    private void ContinueUpload(HttpListenerRequest request, HttpListenerResponse response, byte[] body)
    {
        var uploadId = request.QueryString["upload_id"] ?? string.Empty;
        if (!_uploads.TryGetValue(uploadId, out var upload))
        {
            SendJson(response, 404, Error(404, $"No such upload: {uploadId}"));
            return;
        }

        upload.Data.Write(body);
        // Content-Range is "bytes first-last/total", "bytes */total" or, while the total is unknown, ".../*".
        var total = request.Headers["Content-Range"]?.Split('/').Last();
        if (total != null && (total == "*" || long.Parse(total) > upload.Data.Length))
        {
            if (upload.Data.Length > 0)
            {
                response.Headers["Range"] = $"bytes=0-{upload.Data.Length - 1}";
            }

            response.StatusCode = 308;
            return;
        }

        _uploads.Remove(uploadId);
        SendJson(response, 200, Store(upload.Bucket, upload.Name, upload.Data.ToArray(), upload.ContentType));
    }

    private void GetObject(HttpListenerRequest request, HttpListenerResponse response, string bucket, string name)
    {
        if (!_objects.TryGetValue(bucket + "/" + name, out var stored))
        {
            SendNotFound(response, bucket, name);
        }
        else if (request.QueryString["alt"] == "media")
        {
            response.StatusCode = 200;
            response.ContentType = stored.ContentType;
            response.ContentLength64 = stored.Data.Length;
            response.OutputStream.Write(stored.Data);
        }
        else
        {
            SendJson(response, 200, Metadata(bucket, name));
        }
    }

    private void Compose(HttpListenerResponse response, string bucket, string name, JsonObject compose)
    {
        var data = new MemoryStream();
        string? contentType = null;
        foreach (var source in compose["sourceObjects"]?.AsArray() ?? [])
        {
            var sourceName = (string)source!["name"]!;
            if (!_objects.TryGetValue(bucket + "/" + sourceName, out var stored))
            {
                SendNotFound(response, bucket, sourceName);
                return;
            }

            data.Write(stored.Data);
            contentType ??= stored.ContentType;
        }

        contentType = (string?)compose["destination"]?["contentType"] ?? contentType ?? "application/octet-stream";
        SendJson(response, 200, Store(bucket, name, data.ToArray(), contentType));
    }

    private JsonObject Store(string bucket, string name, byte[] data, string contentType)
    {
        _objects[bucket + "/" + name] = (data, contentType, ++_generation);
        return Metadata(bucket, name);
    }

    private JsonObject Metadata(string bucket, string name)
    {
        var (data, contentType, generation) = _objects[bucket + "/" + name];
        return new JsonObject
        {
            ["kind"] = "storage#object",
            ["id"] = $"{bucket}/{name}/{generation}",
            ["bucket"] = bucket,
            ["name"] = name,
            ["contentType"] = contentType,
            ["size"] = data.Length.ToString(),
            ["generation"] = generation.ToString(),
            ["metageneration"] = "1"
        };
    }

    private static byte[] ReadBody(HttpListenerRequest request)
    {
        var input = request.InputStream;
        if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
        {
            input = new GZipStream(input, CompressionMode.Decompress);
        }

        var body = new MemoryStream();
        input.CopyTo(body);
        return body.ToArray();
    }

    private static JsonObject ParseJson(byte[] body)
    {
        return body.Length == 0 ? [] : JsonNode.Parse(body)!.AsObject();
    }

    private static JsonObject Error(int code, string message)
    {
        return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
    }

    private static void SendNotFound(HttpListenerResponse response, string bucket, string name)
    {
        SendJson(response, 404, Error(404, $"No such object: {bucket}/{name}"));
    }

    private static void SendJson(HttpListenerResponse response, int status, JsonObject json)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(json.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json; charset=UTF-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
}
