using System.Reflection;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using CYVITIX.Services.Files.BlobStorage;
using ServiceRegister;

namespace Example;

/// <summary>
/// The host's loading of the library's modules.
/// </summary>
public static class ModuleHost
{
    /// <summary>
    /// Creates each module T that a class of the library marks with [Module&lt;T&gt;], calls its Load and builds the container.
    /// </summary>
    public static ServiceProvider Build(IConfiguration configuration)
    {
        var services = new ServiceCollection().AddLogging();
        var moduleTypes = typeof(BlobStorageModule).Assembly.GetTypes()
            .SelectMany(type => type.GetCustomAttributes())
            .Select(attribute => attribute.GetType())
            .Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ModuleAttribute<>))
            .Select(type => type.GetGenericArguments()[0]);
        foreach (var moduleType in moduleTypes)
        {
            ((IModule)Activator.CreateInstance(moduleType)!).Load(services, configuration);
        }

        return services.BuildServiceProvider();
    }
}
