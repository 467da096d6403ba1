/*
 * Drives the Locations tab through bUnit against real storage. The first test seeds a location,
 * adds another through the dialog, checks the saved message and the stored entity, then searches,
 * reopens the page and edits the found card. The second test cancels the dialog and checks that
 * nothing was stored. AddLocationAsync is the shared path through the dialog and takes the page
 * because the dialog renders there, not inside the tab.
 */
using Bunit;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.ConfigTabs;
using DorneNo.FE.Client.Pages.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>a location added through the dialog, listed at once, found by search and edited on its card.</summary>
public class LocationsTests : ClientTestContext
{
    [Fact]
    public async Task Admin_adds_a_location_sees_it_listed_then_finds_and_edits_it_after_a_reload()
    {
        var name = "Bergen " + JobData.NewId();
        // The seeded location means the list is never empty, so the wait below for a rendered card
        // can succeed on a fresh store.
        Assert.True(await Storage.SaveLocationAsync(new LocationEntity("T" + JobData.NewId()[..5], "Listed " + JobData.NewId())));
        var (page, locations) = await this.OpenAsync<LocationsTab>("locations");
        // The tab's own load replaces its list, so the new location is added only after that load has shown.
        locations.WaitForState(() => locations.FindComponents<LocationItemConfig>().Count > 0, Wait);
        await AddLocationAsync(page, locations, name, "Save");
        page.WaitForAssertion(() => Assert.Contains("Location changes saved!", page.Markup), Wait);
        Assert.Equal("BGN", (await Storage.GetLocationsAsync()).Single(l => l.DisplayName == name).ShortCode);
        await locations.Find("fluent-search").ChangeAsync(new() { Value = name });
        // Cards the search filters out can still be found while disposed, so only live cards
        // count, and exactly one must remain.
        locations.WaitForAssertion(() => Assert.Contains(name, Assert.Single(locations.FindComponents<LocationItemConfig>(), c => !c.IsDisposed).Markup), Wait);

        // Reopening makes the tab load from storage again, so the edit below proves the location
        // was persisted and not only held in memory.
        page.Dispose();
        (page, locations) = await this.OpenAsync<LocationsTab>("locations");
        locations.WaitForState(() => locations.FindComponents<LocationItemConfig>().Count > 0, Wait);
        await locations.Find("fluent-search").ChangeAsync(new() { Value = name.ToLowerInvariant() });
        var card = Assert.Single(locations.FindComponents<LocationItemConfig>(), c => !c.IsDisposed);
        // The first text field and the first button of the card are taken by position, so a change
        // to the card's layout changes what is edited and saved.
        await card.FindAll("fluent-text-field")[0].ChangeAsync(new() { Value = "approvals@fjordvik.example" });
        card.FindAll("fluent-button")[0].Click();

        page.WaitForAssertion(() => Assert.Contains("Location changes saved!", page.Markup), Wait);
        Assert.Equal("approvals@fjordvik.example", (await Storage.GetLocationsAsync()).Single(l => l.DisplayName == name).DeploymentApproverEmail);
    }

    [Fact]
    public async Task A_location_typed_into_the_dialog_and_cancelled_is_not_stored()
    {
        var name = "Cancelled " + JobData.NewId();
        var (page, locations) = await this.OpenAsync<LocationsTab>("locations");

        await AddLocationAsync(page, locations, name, "Cancel");

        // A cancelled dialog gives nothing to wait for, so a fixed pause gives any save time to
        // show before both absences are asserted.
        await Task.Delay(1500);
        Assert.DoesNotContain("Location changes saved!", page.Markup);
        Assert.DoesNotContain(await Storage.GetLocationsAsync(), l => l.DisplayName == name);
    }

    /// <summary>
    /// Clicks Add, types the name and the fixed short code "BGN" into the dialog's first two
    /// fields, then clicks the dialog button whose trimmed text equals button. Returns only once
    /// the dialog has left the page.
    /// </summary>
    static async Task AddLocationAsync(IRenderedComponent<Bunit.Rendering.ContainerFragment> page, IRenderedComponent<LocationsTab> locations, string name, string button)
    {
        locations.Click("Add");
        page.WaitForState(() => page.HasComponent<EditLocationDialog>(), Wait);
        var fields = page.FindComponent<EditLocationDialog>().FindAll("fluent-text-field");
        await fields[0].ChangeAsync(new() { Value = name });
        await fields[1].ChangeAsync(new() { Value = "BGN" });
        page.FindComponent<FluentDialog>().FindAll("fluent-button").Single(b => b.TextContent.Trim() == button).Click();
        page.WaitForState(() => !page.HasComponent<FluentDialog>(), Wait);
    }
}
