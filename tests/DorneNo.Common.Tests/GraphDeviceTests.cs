using DorneNo.Common.Entities;
using Xunit;
using static DorneNo.Common.Tests.GraphFixture;
using BetaModels = Microsoft.Graph.Beta.Models;

namespace DorneNo.Common.Tests;

/// <summary>Intune and Entra devices — lists, the five renames, sync, scope tags, extension attributes, delete, duplicates.</summary>
[Collection("Graph")]
public class GraphDeviceTests(GraphFixture fx)
{
    private string? Managed(int n, string property) => fx.Item("deviceManagement/managedDevices", Md(n))![property]?.ToJsonString().Trim('"');

    [Fact]
    public async Task ManagedDeviceLists_ReadEveryPage()
    {
        Assert.Equal([Md(1), Md(2), Md(5), Md(6), Md(7), Md(8), Md(9)], (await fx.V1.GetManagedDevicesAsync()).Select(d => d.Id).Order());
        Assert.Equal(9, (await fx.Beta.GetBetaManagedDevicesAsync(windowsFilter: true, macFilter: true)).Select(d => d.Id).Distinct().Count());
        Assert.Equal("C02X00000003", Assert.Single(await fx.V1.GetManagedDevicesAsync(false, false, true)).SerialNumber);
    }

    [Fact]
    public async Task EntraDeviceLists_AndDuplicates()
    {
        var apple = await fx.V1.GetAzureAdDeviceListAsync();
        Assert.Contains(apple, d => d.Id == Ad(1));
        Assert.All(apple, d => Assert.Contains(d.OperatingSystem, new[] { "iPad", "iPhone" }));
        var windows = await fx.V1.GetAzureAdDeviceListAsync(false, true);
        Assert.Equal([Ad(4), Ad(10), Ad(11)], windows.Select(d => d.Id).Order());
        Assert.Equal([Ad(10), Ad(11)], Assert.Single(windows.GetDuplicateDevicesByName()).Select(d => d.Id));
        Assert.Equal("[HWID]:h:6000000000000010", Assert.Single(windows.GetDuplicateDevicesByPhysicalIds()).Key);
        var registered = await fx.V1.BatchGetAzureAdDeviceListForDeviceRegistrationIdListAsync(["31000000-0000-0000-0000-000000000001", "31000000-0000-0000-0000-000000000004", Unknown]);
        Assert.Equal([Ad(1), Ad(4)], registered.Select(d => d.Id).Order());
    }

    [Theory]
    [InlineData(0, 5, "deviceName")]
    [InlineData(1, 6, "deviceName")]
    [InlineData(2, 7, "managedDeviceName")]
    [InlineData(3, 8, "managedDeviceName")]
    [InlineData(4, 9, "managedDeviceName")]
    public async Task Rename_SetsTheMappedNameInUpperCase(int way, int n, string property)
    {
        var name = $"osl-ipad-{n}";
        DeviceNameMapping[] mappings = [new() { SerialNumber = $"DMPX000000{n:00}", DeviceName = name }, new() { SerialNumber = "NOPE", DeviceName = "x" }];
        var v1 = await fx.V1.GetManagedDevicesAsync();
        var beta = await fx.Beta.GetBetaManagedDevicesAsync();
        if (way < 2)
        {
            // With evalOnly the two batch renames only count what they would rename: nothing is sent.
            var before = Managed(n, property);
            var counted = way == 0 ? (await fx.Beta.BatchRenameBetaDeviceToMappingAsync(mappings, beta, evalOnly: true)).Count : (await fx.Beta.BatchRenameDeviceToMappingAsync(mappings, v1, evalOnly: true)).Count;
            Assert.Equal((0, before), (counted, Managed(n, property)));
        }
        var renamed = way switch
        {
            0 => (await fx.Beta.BatchRenameBetaDeviceToMappingAsync(mappings, beta)).Select(d => d.DeviceName),
            1 => (await fx.Beta.BatchRenameDeviceToMappingAsync(mappings, v1)).Select(d => d.DeviceName),
            2 => (await fx.Beta.BatchUpdateManagedDeviceNames(mappings, beta, default)).Select(d => d.ManagedDeviceName),
            3 => (await fx.V1.BatchUpdateManagedDeviceNames(mappings, v1, default)).Select(d => d.ManagedDeviceName),
            _ => (await fx.V1.UpdateManagedDevicesWithNames(mappings, v1))!.Select(d => d.ManagedDeviceName),
        };
        Assert.Equal(name, Assert.Single(renamed), ignoreCase: true);
        Assert.Equal(name.ToUpperInvariant(), Managed(n, property));
    }

    [Fact]
    public async Task SyncAndScopeTags()
    {
        await fx.Beta.SyncManagedBetaDeviceAsync(new BetaModels.ManagedDevice { Id = Md(1) });
        await fx.V1.SyncManagedDeviceByIdAsync(Md(2));
        await fx.V1.SyncManagedDevice(new() { Id = Md(3) });
        Assert.All([1, 2, 3], n => Assert.NotEqual("2025-01-20T08:00:00Z", Managed(n, "lastSyncDateTime")));

        await fx.Beta.ReplaceBetaDeviceScopeTagAsync(Md(3), "2");
        await fx.Beta.AddBetaDeviceScopeTagAsync(Md(4), "2");
        await fx.Beta.AddBetaDeviceScopeTagAsync(Md(4), "1");
        Assert.Equal("[\"2\"]", Managed(3, "roleScopeTagIds"));
        Assert.Equal("[\"0\",\"1\",\"2\"]", Managed(4, "roleScopeTagIds"));
        await fx.Beta.ReplaceBetaDeviceScopeTagAsync(Md(4), "1");
        Assert.Equal("[\"1\"]", Managed(4, "roleScopeTagIds"));
    }

    [Fact]
    public async Task ExtensionAttributes_HoldAssetTagAndLocation()
    {
        var configuration = new ConfigurationEntity();
        DeviceEntity[] rows = [new() { SerialNumber = "DMPX00000001", AzureAdDeviceId = "31000000-0000-0000-0000-000000000001", AssetTag = "A-1001", LocationShortCode = "LON" }, new() { SerialNumber = "NOPE" }];
        (string?, string?, string?) Attributes() => fx.Item("devices", Ad(1))!["extensionAttributes"] is var a ? ((string?)a!["extensionAttribute1"], (string?)a["extensionAttribute2"], (string?)a["extensionAttribute3"]) : default;
        await fx.Beta.BatchUpdateAadDeviceExtensionsAsync(configuration, rows);
        Assert.Equal((null, null, null), Attributes());
        configuration.EnableAadExtensionAttributeStorageForDeviceData = true;
        await fx.Beta.BatchUpdateAadDeviceExtensionsAsync(configuration, rows);
        Assert.Equal(("LON", "A-1001", null), Attributes());
    }

    [Fact]
    public async Task Delete_OnlyWhenNotEvalOnly()
    {
        await fx.V1.DeleteAzureAdDeviceAsync(new Microsoft.Graph.Models.Device { Id = Ad(12) });
        await fx.V1.DeleteAzureAdDeviceAsync(Ad(13));
        Assert.NotNull(fx.Item("devices", Ad(12)));
        Assert.NotNull(fx.Item("devices", Ad(13)));
        await fx.V1.DeleteAzureAdDeviceAsync(new Microsoft.Graph.Models.Device { Id = Ad(12) }, false);
        await fx.V1.DeleteAzureAdDeviceAsync(Ad(13), false);
        Assert.Null(fx.Item("devices", Ad(12)));
        Assert.Null(fx.Item("devices", Ad(13)));
    }
}
