/*
 * Checks the signed links made for Azure Blob Storage and Google Cloud Storage by rebuilding each
 * signature independently. Azure SAS signatures are recomputed with the Azure SDK and TestHost's
 * account key. GCS V4 signatures are checked by rebuilding the canonical request and verifying it
 * with TestHost's RSA key. CDN-signed links are checked with HMAC-SHA1 over the URL. Lifetimes are
 * compared against TestHost's settings: 3 hours for Azure and 2 hours for GCP. Links outside the
 * configured account or bucket must come back unchanged.
 */
using System.Buffers.Text;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Web;

using Azure.Storage;
using Azure.Storage.Sas;

using Microsoft.Extensions.DependencyInjection;

using CYVITIX.Services.Files.BlobStorage.Services;

namespace CYVITIX.Services.Files.BlobStorage.Tests;

public class SignedLinkTests
{
    private const string GcpBlob = $"https://storage.googleapis.com/{TestHost.Bucket}/recordings/t1/abc/abc.pdf";
    private readonly ISharedFileAccessTokenGenerator _azure = TestHost.Services().GetRequiredService<ISharedFileAccessTokenGenerator>();

    [Fact]
    public void Azure_write_link_may_only_write_the_blob_for_its_lifetime()
    {
        // The blob name t1/abc/abc.pdf is built from tenant, id and id plus format, inside
        // container "recordings".
        var link = new Uri(_azure.GenerateWriteSasUrl("abc", "t1", ".pdf", "recordings"));
        var query = HttpUtility.ParseQueryString(link.Query);

        Assert.Equal("https://testaccount.blob.core.windows.net/recordings/t1/abc/abc.pdf", link.GetLeftPart(UriPartial.Path));
        // sp=w grants write only, and rsct fixes the response content type derived from ".pdf".
        Assert.Equal(("w", "application/pdf"), (query["sp"], query["rsct"]));
        AssertLifetime(query, TimeSpan.FromHours(3));
    }

    [Fact]
    public void Azure_read_link_signs_only_the_account_s_blobs()
    {
        const string blob = "https://testaccount.blob.core.windows.net/recordings/t1/abc/abc.pdf";
        var query = HttpUtility.ParseQueryString(new Uri(_azure.GenerateReadSasUrl(blob)).Query);
        Assert.Equal("r", query["sp"]);
        AssertLifetime(query, TimeSpan.FromHours(3));

        // An explicit lifetime replaces the 3-hour default from SasTokenValidHours.
        var link = new Uri(_azure.GenerateReadSasUrl(blob, TimeSpan.FromMinutes(15)));
        Assert.Equal(blob, link.GetLeftPart(UriPartial.Path));
        AssertLifetime(HttpUtility.ParseQueryString(link.Query), TimeSpan.FromMinutes(15));

        // A URL outside the configured account is returned unchanged and unsigned.
        Assert.Equal("https://example.com/t1/a.pdf", _azure.GenerateReadSasUrl("https://example.com/t1/a.pdf"));
        // Null and empty input both give an empty string instead of throwing.
        Assert.Equal((string.Empty, string.Empty), (_azure.GenerateReadSasUrl(null!), _azure.GenerateReadSasUrl(string.Empty)));

        // The signature covers the blob's own name, not its escaped form in the link.
        query = HttpUtility.ParseQueryString(new Uri(_azure.GenerateReadSasUrl("https://testaccount.blob.core.windows.net/recordings/t1/my%20id/a.pdf")).Query);
        // The start and expiry are taken from st and se, so only the blob name and permissions
        // decide whether the signatures match.
        var expected = new BlobSasBuilder(BlobSasPermissions.Read, DateTimeOffset.Parse(query["se"]!)) { StartsOn = DateTimeOffset.Parse(query["st"]!), BlobContainerName = "recordings", BlobName = "t1/my id/a.pdf" };
        // The account name and key are the ones TestHost puts into the connection string.
        Assert.Equal(expected.ToSasQueryParameters(new StorageSharedKeyCredential("testaccount", Convert.ToBase64String(new byte[32]))).Signature, query["sig"]);
    }

    [Fact]
    public void Gcp_write_link_is_a_v4_link_to_put_the_blob()
    {
        // The GCP generator is resolved by its concrete type, since the interface resolves to the
        // Azure generator.
        var link = Gcp().GenerateWriteSasUrl("abc", "t1", ".pdf", "recordings");

        Assert.StartsWith(GcpBlob + "?", link);
        AssertV4(link, "PUT");
    }

    [Fact]
    public void Gcp_read_link_is_a_v4_get_link_or_signed_for_the_cdn()
    {
        var link = Gcp().GenerateReadSasUrl(GcpBlob);
        Assert.StartsWith(GcpBlob + "?", link);
        AssertV4(link, "GET");
        // A URL in another bucket is passed through unsigned.
        Assert.Equal("https://storage.googleapis.com/other-bucket/t1/a.pdf", Gcp().GenerateReadSasUrl("https://storage.googleapis.com/other-bucket/t1/a.pdf"));
        // A file name of abc..pdf yields an empty string rather than a link.
        Assert.Equal(string.Empty, Gcp().GenerateReadSasUrl($"https://storage.googleapis.com/{TestHost.Bucket}/t1/abc/abc..pdf"));
        const string spaced = $"https://storage.googleapis.com/{TestHost.Bucket}/t1/my%20id/a.pdf";
        // The escaped space stays escaped in the signed link's path.
        Assert.StartsWith(spaced + "?", Gcp().GenerateReadSasUrl(spaced));

        byte[] key = [0xfb, 0xff, 0xbf, 0x01, 0x02];
        // With a key name, key and base URL configured, reads are signed for the CDN instead of
        // with V4; the key is given in URL-safe base64.
        var cdnLink = Gcp(
            ("GcpStorageConfiguration:SignedKeyName", "cdn-key"),
            ("GcpStorageConfiguration:SignedBase64Key", Base64Url.EncodeToString(key)),
            ("GcpStorageConfiguration:StorageBaseUrl", "https://cdn.example.com")).GenerateReadSasUrl(GcpBlob);
        // The signature is the last parameter, so splitting here leaves exactly the signed text in
        // signed[0].
        var signed = cdnLink.Split("&Signature=");

        // Under the CDN host the bucket is dropped from the path, and Expires comes before
        // KeyName.
        Assert.Matches(@"^https://cdn\.example\.com/recordings/t1/abc/abc\.pdf\?Expires=\d+&KeyName=cdn-key$", signed[0]);
        var expires = DateTimeOffset.FromUnixTimeSeconds(long.Parse(HttpUtility.ParseQueryString(new Uri(signed[0]).Query)["Expires"]!));
        // Expiry must fall within the minute before now plus SignedUrlValidHours (2 hours),
        // allowing for the time since signing.
        Assert.InRange(expires - DateTimeOffset.UtcNow, TimeSpan.FromHours(2) - TimeSpan.FromMinutes(1), TimeSpan.FromHours(2));
        // The signature is HMAC-SHA1 of the whole URL up to KeyName, keyed with the decoded key
        // bytes and encoded in URL-safe base64.
        Assert.Equal(Base64Url.EncodeToString(HMACSHA1.HashData(key, Encoding.UTF8.GetBytes(signed[0]))), signed[1]);
    }

    private static GcpSignedUrlGenerator Gcp(params (string, string?)[] overrides)
    {
        // Each call builds a fresh provider, so the overrides reach only this generator.
        return TestHost.Services(overrides).GetRequiredService<GcpSignedUrlGenerator>();
    }

    private static void AssertLifetime(NameValueCollection query, TimeSpan lifetime)
    {
        var actual = DateTimeOffset.Parse(query["se"]!) - DateTimeOffset.Parse(query["st"]!);
        // One second either way is allowed around the expected lifetime.
        Assert.InRange(actual, lifetime - TimeSpan.FromSeconds(1), lifetime + TimeSpan.FromSeconds(1));
    }

    // Checks the V4 signature against the test key for the given method, with the configured 2-hour lifetime.
    private static void AssertV4(string link, string method)
    {
        var uri = new Uri(link);
        var query = HttpUtility.ParseQueryString(uri.Query);
        // Parameters are kept encoded and in link order, which matches the canonical query only if
        // the link already lists them sorted.
        var unsignedQuery = string.Join('&', uri.Query.TrimStart('?').Split('&').Where(p => !p.StartsWith("X-Goog-Signature=")));
        // Canonical request: method, path, query, the host header, a blank line, the signed header
        // list and UNSIGNED-PAYLOAD.
        var request = $"{method}\n{uri.AbsolutePath}\n{unsignedQuery}\nhost:{uri.Host}\n\nhost\nUNSIGNED-PAYLOAD";
        var credential = query["X-Goog-Credential"]!;
        // The scope is the credential after its first '/', and the string to sign ends with the
        // hex SHA-256 of the canonical request.
        var stringToSign = $"GOOG4-RSA-SHA256\n{query["X-Goog-Date"]}\n{credential[(credential.IndexOf('/') + 1)..]}\n"
            + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request)));

        // 2 hours is 7200 seconds.
        Assert.Equal("7200", query["X-Goog-Expires"]);
        Assert.StartsWith("tester@test-project.iam.gserviceaccount.com/", credential);
        // The private half of TestHost.Key is the credential's private_key, so the public half
        // must verify a PKCS#1 SHA-256 signature.
        Assert.True(TestHost.Key.VerifyData(Encoding.UTF8.GetBytes(stringToSign), Convert.FromHexString(query["X-Goog-Signature"]!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
