using DorneNo.Common;
using DorneNo.Common.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DorneNo.Common.Tests;

/// <summary>
/// Storage tests share Azurite (started by build.sh), so they run one at a time in this collection;
/// each test keys its rows with fresh ids.
/// </summary>
[CollectionDefinition("Storage")]
public class StorageCollection : ICollectionFixture<StorageFixture> { }

public class StorageFixture
{
    public const string Emulator = "UseDevelopmentStorage=true";

    /// <summary>Azurite's second account (AZURITE_ACCOUNTS in build.sh).</summary>
    public const string Source = "DefaultEndpointsProtocol=http;AccountName=dornenosource;AccountKey=ZG9ybmVub3NvdXJjZWtleWRvcm5lbm9zb3VyY2VrZXk=;"
        + "BlobEndpoint=http://127.0.0.1:10000/dornenosource;QueueEndpoint=http://127.0.0.1:10001/dornenosource;TableEndpoint=http://127.0.0.1:10002/dornenosource;";

    public IAzureStorageService Storage { get; } = Create();

    /// <summary>The service as a caller gets it: AddElronoServices over a configuration holding AzureWebJobsStorage.</summary>
    public static IAzureStorageService Create(string? connection = Emulator, Action<IServiceCollection>? host = null)
    {
        var settings = new Dictionary<string, string?>();
        if (connection != null) settings["AzureWebJobsStorage"] = connection;
        var services = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build())
            .AddElronoServices();
        host?.Invoke(services);
        return services.BuildServiceProvider().CreateScope().ServiceProvider.GetRequiredService<IAzureStorageService>();
    }

    public static string Id() => Guid.NewGuid().ToString("N");
}
