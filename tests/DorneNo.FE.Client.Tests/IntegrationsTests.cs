/*
 * Saves an asset-management system's user name, an enrollment profile's naming format and a naming
 * authority through the Integrations tab's cards, then checks storage and the selects' shown
 * choices. A device update triggered over HTTP puts the enrollment profile in storage before the
 * tab opens, and a second update shows that the saved format survives. Each card is saved only
 * after the previous card's toast appears. SelectAsync reports a choice in two steps, the option
 * and then its row key, as the select does.
 */
using Bunit;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.ConfigTabs;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>an asset-management system, the naming authority and the naming of an enrollment profile that Devices → Update stored saved.</summary>
[Collection("Configuration")]
public class IntegrationsTests : ClientTestContext
{
    [Fact]
    public async Task Admin_saves_an_asset_system_and_a_profile_naming_and_both_stay_selected()
    {
        var system = new AssetMgmtSystemEntity("topdesk", "Desk " + JobData.NewId());
        Assert.True(await Storage.SaveAssetManagementSystemAsync(system));
        // The update runs before the tab opens so that the profile is among the select's items.
        var profile = await UpdateDevicesAsync();
        var format = "LON-%assetTag%-" + JobData.NewId()[..4];
        var (page, integrations) = await OpenIntegrationsAsync();

        // The first asset system select belongs to the integration card and the second, used
        // below, to the naming authority.
        await SelectAsync(integrations.FindComponents<FluentSelect<AssetMgmtSystemEntity>>()[0], system.RowKey);
        await integrations.Find("fluent-text-field[placeholder='User name']").ChangeAsync(new() { Value = "svc-dorneno" });
        integrations.SaveCard("Asset management integration");
        // The toast is awaited before the next card is touched so that the two saves do not
        // overlap.
        page.WaitForAssertion(() => Assert.Contains("Asset System changes saved!", page.Markup), Wait);
        await SelectAsync(integrations.FindComponent<FluentSelect<EnrollmentProfileEntity>>(), profile.RowKey);
        await integrations.Find("fluent-text-field[placeholder='Naming format']").ChangeAsync(new() { Value = format });
        integrations.SaveCard("Naming conventions");
        page.WaitForAssertion(() => Assert.Contains("Enrollment Profile changes saved!", page.Markup), Wait);

        Assert.Equal("svc-dorneno", (await Storage.GetAssetManagementSystemsAsync()).Single(s => s.RowKey == system.RowKey).ApiUsername);
        Assert.Equal(system.RowKey, integrations.FindComponents<FluentSelect<AssetMgmtSystemEntity>>()[0].Instance.SelectedOption?.RowKey);
        Assert.Equal(profile.RowKey, integrations.FindComponent<FluentSelect<EnrollmentProfileEntity>>().Instance.SelectedOption?.RowKey);
        // The next device update keeps the naming an admin saved.
        Assert.Equal((format, "LON iPad"), ((await UpdateDevicesAsync()).DeviceNameFormat, profile.Name));
    }

    /// <summary>
    /// Devices → Update (the Devices tab test clicks it): the functions stand-in stores the Graph seed's DEP iOS enrollment profile;
    /// returns it as stored by this update.
    /// </summary>
    static async Task<EnrollmentProfileEntity> UpdateDevicesAsync()
    {
        // since is taken before the trigger, so only a profile row rewritten by this update
        // satisfies the timestamp check.
        var since = DateTimeOffset.UtcNow;
        (await Host.CreateClient().GetAsync("api/TriggerDeviceUpdate")).EnsureSuccessStatusCode();
        EnrollmentProfileEntity? stored = null;
        // The lambda assigns stored on every poll, so when the loop ends it holds the row that met
        // the check.
        await ConfigPage.UntilAsync(async () => (stored = (await Storage.GetEnrollmentProfileAsync("72000000-0000-0000-0000-000000000001")).SingleOrDefault())?.Timestamp >= since);
        return stored!;
    }

    [Fact]
    public async Task Naming_authority_chosen_is_saved_with_the_configuration_and_read_back()
    {
        var system = new AssetMgmtSystemEntity("excel", "Register " + JobData.NewId());
        Assert.True(await Storage.SaveAssetManagementSystemAsync(system));
        var (page, integrations) = await OpenIntegrationsAsync();

        await SelectAsync(integrations.FindComponents<FluentSelect<AssetMgmtSystemEntity>>()[1], system.RowKey);
        integrations.SaveCard("Naming authority");

        page.WaitForAssertion(() => Assert.Contains("Config changes saved!", page.Markup), Wait);
        Assert.Equal(system.RowKey, (await Storage.GetConfigurationAsync(User!.TenantId)).NamingAuthorityAssetMgmtSystemRowKey);
        page.Dispose();
        var reloaded = (await OpenIntegrationsAsync()).Tab;
        Assert.Equal(system.RowKey, reloaded.FindComponents<FluentSelect<AssetMgmtSystemEntity>>()[1].Instance.Value);
    }

    async Task<(IRenderedComponent<Bunit.Rendering.ContainerFragment> Page, IRenderedComponent<IntegrationsTab> Tab)> OpenIntegrationsAsync()
    {
        var opened = await this.OpenAsync<IntegrationsTab>("integrations");
        // The wait lasts until the profile select has rendered and the naming authority list holds
        // more than one item, so the systems saved by the test are listed.
        opened.Tab.WaitForState(() => opened.Tab.FindComponents<FluentSelect<EnrollmentProfileEntity>>().Count == 1
            && opened.Tab.FindComponents<FluentSelect<AssetMgmtSystemEntity>>()[1].Instance.Items!.Count() > 1, Wait);
        return opened;
    }

    /// <summary>Picks the option with the row key the way the select reports a choice: the option, then its value.</summary>
    static async Task SelectAsync<TOption>(IRenderedComponent<FluentSelect<TOption>> select, string rowKey) where TOption : Lumagate.Data.TableStorage.BaseTableEntity
    {
        // Single fails if the row key is missing from the options or listed twice.
        var option = select.Instance.Items!.Single(o => o.RowKey == rowKey);
        await select.InvokeAsync(() => select.Instance.SelectedOptionChanged.InvokeAsync(option));
        await select.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(rowKey));
    }
}
