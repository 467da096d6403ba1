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
    /// <summary>Azurite's development account, as build.sh sets AzureWebJobsStorage.</summary>
    public static readonly string Emulator = Environment.GetEnvironmentVariable("AzureWebJobsStorage")!;

    /// <summary>Azurite's second account (AZURITE_ACCOUNTS in build.sh), at the same endpoints.</summary>
    public static readonly string Source = Emulator.Replace("devstoreaccount1", "dornenosource")
        .Replace("Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==", "ZG9ybmVub3NvdXJjZWtleWRvcm5lbm9zb3VyY2VrZXk=");

    public IAzureStorageService Storage { get; } = Create(Emulator);

    /// <summary>The service as a caller gets it: AddElronoServices over a configuration holding AzureWebJobsStorage.</summary>
    public static IAzureStorageService Create(string? connection, Action<IServiceCollection>? host = null)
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
