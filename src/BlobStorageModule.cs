/*
 * Binds the Azure, file server and GCP configuration sections to options types and registers the
 * scoped services built on them. Azure signed URLs are served through
 * ISharedFileAccessTokenGenerator and file storage through the GCP implementation of
 * IFileStorageService.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ServiceRegister;
using CYVITIX.Services.Files.BlobStorage.Models;
using CYVITIX.Services.Files.BlobStorage.Services;
using CYVITIX.Services.Files.BlobStorage.Services.Storages;

namespace CYVITIX.Services.Files.BlobStorage;

[Module<BlobStorageModule>]
public class BlobStorageModule : IModule
{
    public void Load(IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<AzureStorageConfiguration>(configuration.GetSection("AzureStorageConfiguration"));
        services.Configure<FileServerConfigurations>(configuration.GetSection("FileServer"));
        // AzureBlobSignedUrlGenerator reads AzureStorageConfiguration in its constructor, so that
        // section must be bound for it to get a connection string.
        services.AddScoped<ISharedFileAccessTokenGenerator, AzureBlobSignedUrlGenerator>();
        services.Configure<GcpStorageConfiguration>(configuration.GetSection("GcpStorageConfiguration"));
        services.AddScoped<IFileStorageService, GcpFileStorageService>();
        // Registered as its concrete type only, so consumers must ask for GcpSignedUrlGenerator
        // directly.
        services.AddScoped<GcpSignedUrlGenerator>();
    }
}
