using DorneNo.Common.Entities;
using DorneNo.Common.Repositories;
using Lumagate.Data.TableStorage;
using Lumagate.Data.TableStorage.Providers.AzureClient;
using Lumagate.Data.TableStorage.Repository;
using Xunit;
using static DorneNo.Common.Tests.StorageFixture;

namespace DorneNo.Common.Tests;

/// <summary>L9: the 16 repositories over the maker's table repository, on the tables the storage service creates.</summary>
[Collection("Storage")]
public class StorageRepositoryTests(StorageFixture fx)
{
    private readonly AzureTableStorageClientFactory factory = new(Emulator);

    [Fact]
    public async Task Repositories_UpsertFindListDeleteOnTheServiceTables()
    {
        await fx.Storage.InitializeFromEnvironmentAsync();
        await RoundTrip(new AppRepository(factory), "apps");
        await RoundTrip(new AppTokenRepository(factory), "vppTokens");
        await RoundTrip(new AssetMgmtSystemRepository(factory), "assetMgmtSystems");
        await RoundTrip(new ConfigurationRepository(factory), "configuration");
        await RoundTrip(new DeployRequestAppStatusRepository(factory), "deploymentRequestAppStatuses");
        await RoundTrip(new DeployRequestDeviceStatusRepository(factory), "deploymentRequestDeviceStatuses");
        await RoundTrip(new DeployRequestRepository(factory), "deploymentRequests");
        await RoundTrip(new DeviceGroupAssignmentRepository(factory), "deviceGroupAssignments");
        await RoundTrip(new DeviceGroupRepository(factory), "deviceGroups");
        await RoundTrip(new DeviceRepository(factory), "devices");
        await RoundTrip(new EnrollmentProfileRepository(factory), "enrollmentProfiles");
        await RoundTrip(new LocationRepository(factory), "locations");
        await RoundTrip(new NotificationTemplateRepository(factory), "emailTemplates");
        await RoundTrip(new PurchaseRequestRepository(factory), "purchaseRequests");
        await RoundTrip(new ScopeTagRepository(factory), "scopeTags");
        await RoundTrip(new UserRepository(factory), "users");
    }

    private static async Task RoundTrip<T>(TableStorageRepository<T> repository, string table) where T : BaseTableEntity, new()
    {
        Assert.Equal(table, repository.TableName);
        var partition = Id();
        var entity = await repository.UpsertAsync(new T { PartitionKey = partition, RowKey = "" });
        Assert.True(Guid.TryParse(entity.RowKey, out _));
        Assert.NotEqual(entity.RowKey, repository.GenerateRowKey(entity));
        Assert.Equal($"{partition}:{entity.RowKey}", entity.Id);
        Assert.Equal(entity.RowKey, (await repository.GetByIdAsync(entity.Id))!.RowKey);
        Assert.Single(await repository.ListAsync(partition));
        await repository.DeleteAsync(entity);
        Assert.Null(await repository.GetByIdAsync(entity.Id));
    }

    [Theory]
    [InlineData("school:room", "school")]
    [InlineData("a:b:c", "a")]
    [InlineData("solo", "solo")]
    [InlineData("", "")]
    public void Repositories_ResolveThePartitionFromTheId(string id, string partition)
    {
        Assert.Equal(partition, new LocationRepository(factory).ResolvePartitionKey(id));
        Assert.Equal(partition, new UserRepository(factory).ResolvePartitionKey(id));
    }

    [Fact]
    public async Task Repository_RowsKeyedByOneValueAreSharedWithTheService()
    {
        var repository = new LocationRepository(factory);
        var location = await repository.UpsertAsync(new LocationEntity("rep" + Id(), "Repository School"));
        Assert.Equal(location.RowKey, location.Id);
        Assert.Equal("Repository School", (await repository.GetByIdAsync(location.RowKey))!.DisplayName);
        Assert.Single(await fx.Storage.GetLocationsAsync(location.RowKey));
        Assert.Null(await repository.GetByIdAsync(Id()));
    }
}
