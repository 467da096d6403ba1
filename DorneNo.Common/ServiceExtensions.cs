using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using DorneNo.Common.Services;

// ReSharper disable once CheckNamespace
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace DorneNo.Common;
#pragma warning restore IDE0130 // Namespace does not match folder structure

/// <summary>
/// Registration helpers for shared services; each also calls AddLogging so it works when called
/// alone.
/// </summary>
public static class ServiceExtensions
{
    public static IServiceCollection AddElronoAzureStorageService(this IServiceCollection services)
    {
        services.AddLogging();
        // The service builds its SAS-mode table client from the named "tableClient" HttpClient.
        services.AddHttpClient();
        // Scoped lifetime gives one storage service per scope, such as per request.
        services.AddScoped<IAzureStorageService, AzureStorageService>();
        
        return services;
    }
    
    public static IServiceCollection AddElronoLocalization(this IServiceCollection services)
    {
        services.AddLogging();
        // Resource lookups are resolved relative to the Resources folder of the assembly.
        services.AddLocalization(o => 
        {
            // We will put our translations in a folder called Resources
            // e.g. "Resources/Nl.resx" for the Dutch language in the Netherlands
            // e.g. "Resources/Nl-nl.resx" for the Dutch language in the Netherlands (duplicate of Nl.resx)
            // e.g. "Resources/Nl-be.resx" for the Dutch language in Belgium
            o.ResourcesPath = "Resources";
        });
        
        return services;
    }

    /// <summary>
    /// Calls both registration helpers; repeated AddLogging and AddLocalization calls add no
    /// duplicate registrations.
    /// </summary>
    public static IServiceCollection AddElronoServices(this IServiceCollection services)
    {
        services.AddLogging();
        
        services.AddElronoLocalization();
        services.AddElronoAzureStorageService();
        
        return services;
    }
}
