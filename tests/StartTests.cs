/*
 * Confirms that loading the modules registers each service under the expected implementation. It
 * also checks that the GCP and Azure settings are bound from configuration, nested credential
 * fields included.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using CYVITIX.Services.Files.BlobStorage.Models;
using CYVITIX.Services.Files.BlobStorage.Services;

namespace CYVITIX.Services.Files.BlobStorage.Tests;

public class StartTests
{
    [Fact]
    public void Module_registers_the_services_with_their_settings_bound()
    {
        var services = TestHost.Services();

        Assert.IsType<AzureBlobSignedUrlGenerator>(services.GetRequiredService<ISharedFileAccessTokenGenerator>());
        Assert.IsType<GcpFileStorageService>(services.GetRequiredService<IFileStorageService>());
        Assert.NotNull(services.GetRequiredService<GcpSignedUrlGenerator>());
        var gcp = services.GetRequiredService<IOptions<GcpStorageConfiguration>>().Value;
        // The 2 and 3 arrive as strings in TestHost's settings, so equality here shows binding
        // converted them to integers.
        Assert.Equal((TestHost.Bucket, 2, "tester@test-project.iam.gserviceaccount.com"), (gcp.BucketName, gcp.SignedUrlValidHours, gcp.CredentialParameters?.client_email));
        Assert.Equal(3, services.GetRequiredService<IOptions<AzureStorageConfiguration>>().Value.SasTokenValidHours);
    }
}
