/*
 * Flips two of the Experimental tab's seven switches, saves them, and checks both storage and a
 * reopened tab. A second test shows that the tab with no configuration offers no switches and no
 * buttons. It belongs to the Configuration collection, so xUnit never runs it in parallel with the
 * other classes that write the tenant's configuration.
 */
using Bunit;
using DorneNo.FE.Client.ConfigTabs;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>the Experimental tab's toggles saved.</summary>
[Collection("Configuration")]
public class ExperimentalTabTests : ClientTestContext
{
    [Fact]
    public async Task Admin_saves_toggles_and_reads_them_back()
    {
        var (page, tab) = await this.OpenAsync<ExperimentalTab>("experimental");
        // The switches render only after the configuration loads, and the indices below assume all
        // seven are present.
        tab.WaitForState(() => tab.FindComponents<FluentSwitch>().Count == 7, Wait);
        var configuration = tab.Instance.State.Configuration;
        // Negating the current values guarantees a change whatever an earlier run left stored.
        var (mac, autoPilot) = (!configuration.EnableMacSupport, !configuration.EnableAutoPilotSupport);
        // Switch 1 is taken as the Mac support toggle and switch 3 as the Autopilot one; the
        // assertions below depend on that mapping.
        await tab.InvokeAsync(() => tab.FindComponents<FluentSwitch>()[1].Instance.ValueChanged.InvokeAsync(mac));
        await tab.InvokeAsync(() => tab.FindComponents<FluentSwitch>()[3].Instance.ValueChanged.InvokeAsync(autoPilot));

        tab.Click("Save");

        await ConfigPage.UntilAsync(async () => await Storage.GetConfigurationAsync(User!.TenantId) is var c && c.EnableMacSupport == mac && c.EnableAutoPilotSupport == autoPilot);
        page.Dispose();
        var reloaded = (await this.OpenAsync<ExperimentalTab>("experimental")).Tab;
        reloaded.WaitForState(() => reloaded.FindComponents<FluentSwitch>().Count == 7, Wait);
        Assert.Equal((mac, autoPilot), (reloaded.FindComponents<FluentSwitch>()[1].Instance.Value, reloaded.FindComponents<FluentSwitch>()[3].Instance.Value));
    }

    [Fact]
    public void Without_a_configuration_the_tab_offers_no_toggles_and_no_save()
    {
        // This render skips OpenAsync, so no configuration is ever loaded into the tab's state.
        var tab = Render<ExperimentalTab>();

        Assert.Contains("Experimental features", tab.Markup);
        Assert.Empty(tab.FindComponents<FluentSwitch>());
        Assert.Empty(tab.FindAll("fluent-button"));
    }
}
