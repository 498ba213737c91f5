/*
 * Starts one local storage server for the whole run and points Google Cloud clients at it through
 * STORAGE_EMULATOR_HOST. Services then builds providers from in-memory settings plus per-call
 * overrides. The RSA key made here signs as the service account's private key, and the tests use
 * the same Key to verify signatures.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using GcsServer;

namespace CYVITIX.Services.Files.BlobStorage.Tests;

/// <summary>
/// Loads the library's modules as the example does, against a GCS stand-in on a free loopback port.
/// </summary>
internal static class TestHost
{
    public const string Bucket = "test-bucket";
    public static readonly RSA Key = RSA.Create(2048);
    public static readonly string ServerUrl;
    private static readonly StorageServer Server;

    static TestHost()
    {
        // Port 0 makes the OS choose a free loopback port; the listener is stopped so the server
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new StorageServer(port);
        Server.Start();
        ServerUrl = $"http://127.0.0.1:{port}";
        // The static constructor runs before any provider is built, so storage clients created
        // afterward use the local server.
        Environment.SetEnvironmentVariable("STORAGE_EMULATOR_HOST", $"127.0.0.1:{port}");
    }

    /// <summary>The services of a new scope, with the test settings and <paramref name="overrides"/>.</summary>
    public static IServiceProvider Services(params (string Key, string? Value)[] overrides)
    {
        var settings = new Dictionary<string, string?>
        {
            ["AzureStorageConfiguration:ConnectionString"] = "DefaultEndpointsProtocol=https;AccountName=testaccount;AccountKey="
                + Convert.ToBase64String(new byte[32]) + ";EndpointSuffix=core.windows.net",
            ["AzureStorageConfiguration:SasTokenValidHours"] = "3",
            ["GcpStorageConfiguration:BucketName"] = Bucket,
            ["GcpStorageConfiguration:SignedUrlValidHours"] = "2",
            ["GcpStorageConfiguration:CredentialParameters:type"] = "service_account",
            ["GcpStorageConfiguration:CredentialParameters:client_email"] = "tester@test-project.iam.gserviceaccount.com",
            ["GcpStorageConfiguration:CredentialParameters:private_key"] = Key.ExportPkcs8PrivateKeyPem(),
            ["GcpStorageConfiguration:CredentialParameters:token_uri"] = "https://oauth2.googleapis.com/token"
        };
        foreach (var (key, value) in overrides)
        {
            // Overrides replace or add keys, and a null value is stored as a null entry.
            settings[key] = value;
        }

        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        // Each call builds a whole new host and returns one scope of it, so settings never carry
        // over between providers.
        return Example.ModuleHost.Build(configuration).CreateScope().ServiceProvider;
    }
}
