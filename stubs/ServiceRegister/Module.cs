// Stand-in for the ServiceRegister module convention, which no registry serves: only the two
// types this library uses. The host finds each class marked [Module<T>], creates T and calls Load.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ServiceRegister;

/// <summary>
/// A part of the application that registers its own services.
/// </summary>
public interface IModule
{
    /// <summary>
    /// Binds the module's settings and registers its services.
    /// </summary>
    void Load(IServiceCollection services, IConfiguration configuration);
}

/// <summary>
/// Marks <typeparamref name="T"/> as a module for the host to load.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ModuleAttribute<T> : Attribute where T : IModule
{
}
