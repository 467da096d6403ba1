/*
 * Holds the shared helpers that open the Config page on one tab, wait for stored changes and click
 * buttons by their text, and the tests of the General tab. The page is rendered beside the toast
 * and dialog providers so that messages from the tabs can render. OpenAsync waits until the page's
 * State stops being replaced and belongs to an admin, then switches tab. UntilAsync polls storage
 * until a condition holds or Wait runs out. The tests save a billing code placeholder and an admin
 * group, check that a non-admin sees no tabs, map the purchase form mode, and clear the admin
 * group.
 */
using Bunit;
using Bunit.Rendering;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.ConfigTabs;
using DorneNo.FE.Client.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Graph.Models;

namespace DorneNo.FE.Client.Tests;

/// <summary>The Config page as the client joins it (with the layout's toast and dialog hosts), opened on one tab.</summary>
static class ConfigPage
{
    /// <summary>
    /// The numbers passed to OpenComponent are render-tree sequence numbers, one for each
    /// component.
    /// </summary>
    public static IRenderedComponent<ContainerFragment> Render(ClientTestContext context) => context.Render(b =>
    {
        b.OpenComponent<FluentToastProvider>(0);
        b.CloseComponent();
        b.OpenComponent<FluentDialogProvider>(1);
        b.CloseComponent();
        b.OpenComponent<Config>(2);
        b.CloseComponent();
    });

    /// <summary>
    /// Renders the page, waits until its State has settled on the admin's (the page asks for the configuration on each
    /// render until it has it, and each answer replaces its State), switches to tabId; returns the page and the tab.
    /// </summary>
    public static async Task<(IRenderedComponent<ContainerFragment> Page, IRenderedComponent<TTab> Tab)> OpenAsync<TTab>(this ClientTestContext context, string tabId)
        where TTab : IComponent
    {
        var page = Render(context);
        var config = page.FindComponent<Config>();
        // The loop keeps the State instance last seen and the time it appeared, and exits once
        // that instance is an admin's and has stayed unchanged for over a second. For example, if
        // the State is replaced at 0.4 s and then stays put, the loop exits at about 1.4 s.
        for (var (state, since) = (config.Instance.State, DateTime.UtcNow); !(state.IsCurrentUserAdmin && DateTime.UtcNow - since > TimeSpan.FromSeconds(1)); await Task.Delay(100))
        {
            (state, since) = ReferenceEquals(state, config.Instance.State) ? (state, since) : (config.Instance.State, DateTime.UtcNow);
            // This fails only when one State instance stays unchanged for Wait without being an
            // admin's; a State that keeps being replaced resets since each time.
            Assert.True(DateTime.UtcNow - since < ClientTestContext.Wait, "The Config page did not settle on an admin's state.");
        }

        var tabs = page.FindComponent<FluentTabs>();
        // Raising ActiveTabIdChanged switches tabs the same way a click on the tab header would.
        await tabs.InvokeAsync(() => tabs.Instance.ActiveTabIdChanged.InvokeAsync(tabId));
        page.WaitForState(() => page.HasComponent<TTab>(), ClientTestContext.Wait);
        return (page, page.FindComponent<TTab>());
    }

    /// <summary>Waits up to ClientTestContext.Wait for what the client stored to show.</summary>
    public static async Task UntilAsync(Func<Task<bool>> stored)
    {
        // Storage is polled every 200 ms, and the assertion fails on the first check after the
        // deadline.
        for (var until = DateTime.UtcNow + ClientTestContext.Wait; !await stored(); await Task.Delay(200))
        {
            Assert.True(DateTime.UtcNow < until, "The change was not stored.");
        }
    }

    /// <summary>
    /// The match is on a substring and takes the first button found, so "Save" would also match a
    /// button labelled with longer text that contains it.
    /// </summary>
    public static void Click<T>(this IRenderedComponent<T> component, string text) where T : IComponent =>
        component.FindAll("fluent-button").First(b => b.TextContent.Contains(text)).Click();

    /// <summary>The Save button of the card whose title is the given text.</summary>
    public static void SaveCard<T>(this IRenderedComponent<T> component, string title) where T : IComponent =>
        component.FindAll("fluent-card").Last(c => c.TextContent.Contains(title)).QuerySelectorAll("fluent-button").First(b => b.TextContent.Trim() == "Save").Click();
}

/// <summary>the Config page is for admins; General tab edits and the admin group found by name are saved.</summary>
[Collection("Configuration")]
public class GeneralTests : ClientTestContext
{
    [Fact]
    public async Task Admin_saves_General_edits_and_an_admin_group_found_by_name_and_reads_them_back()
    {
        var (page, general) = await this.OpenAsync<GeneralTab>("general");
        var placeholder = "BC-" + JobData.NewId();
        // The field is located by its shown placeholder, and the value typed becomes the stored
        // billing code placeholder.
        await general.FindAll("fluent-text-field").Single(f => f.GetAttribute("placeholder") == "BC-78888-23333").ChangeAsync(new() { Value = placeholder });
        var search = general.FindComponent<FluentAutocomplete<Group>>();
        var args = new OptionsSearchEventArgs<Group> { Text = "DorneNo" };
        await general.InvokeAsync(() => search.Instance.OnOptionsSearch.InvokeAsync(args));
        // Single requires the name search to return exactly one group, which is then selected and
        // saved.
        var admins = Assert.Single(args.Items!);
        await general.InvokeAsync(() => search.Instance.SelectedOptionsChanged.InvokeAsync([admins]));

        general.SaveCard("Admin group");

        // Both values are checked in one poll, since a single Save on the card is expected to
        // store them together.
        await WaitStoredAsync(c => c.BillingCodePlaceHolder == placeholder && c.AdminGroupId == admins.Id);
        page.Dispose();
        var reloaded = (await this.OpenAsync<GeneralTab>("general")).Tab;
        reloaded.WaitForAssertion(() => Assert.Contains("DorneNo Admins", reloaded.Markup), Wait);
        Assert.Contains(placeholder, reloaded.Markup);
    }

    [Fact]
    public void Config_page_shows_no_tabs_to_a_user_who_is_not_an_admin()
    {
        SignInAs(Teacher);
        var page = ConfigPage.Render(this);
        var config = page.FindComponent<Config>();
        // Waiting for both flags matters, because IsCurrentUserAdmin is also false before the
        // admin check has run.
        config.WaitForState(() => config.Instance.State.IsConfigLoaded && config.Instance.State.IsAdminValidated, Wait);

        Assert.False(config.Instance.State.IsCurrentUserAdmin);
        Assert.Empty(page.FindComponents<FluentTabs>());
    }

    /// <summary>
    /// Enabled with no URL shows builtinForm, enabled with a URL shows alternateForm, and disabled
    /// shows disabled whatever the URL is. Choosing builtinForm clears the URL, while choosing
    /// disabled keeps it.
    /// </summary>
    [Theory]
    [InlineData(true, "", "builtinForm", "alternateForm", true, "")]
    [InlineData(true, "https://forms.example/buy", "alternateForm", "builtinForm", true, "")]
    [InlineData(false, "https://forms.example/buy", "disabled", "disabled", false, "https://forms.example/buy")]
    public async Task Purchase_form_mode_is_read_from_the_flag_and_url_and_written_back(bool enabled, string url, string shown, string choose, bool enabledAfter, string urlAfter)
    {
        State.Configuration = new ConfigurationEntity { EnableSelfServicePurchaseForm = enabled, ProcurementFormAlternateUrl = url };
        var general = Render<GeneralTab>();
        var mode = general.FindComponent<FluentRadioGroup<string>>();
        Assert.Equal(shown, mode.Instance.Value);

        // The mode is written back to State.Configuration at once, with no save.
        await general.InvokeAsync(() => mode.Instance.ValueChanged.InvokeAsync(choose));

        Assert.Equal((enabledAfter, urlAfter), (State.Configuration.EnableSelfServicePurchaseForm, State.Configuration.ProcurementFormAlternateUrl));
    }

    [Fact]
    public async Task Saving_no_admin_group_clears_it()
    {
        var general = (await this.OpenAsync<GeneralTab>("general")).Tab;
        var search = general.FindComponent<FluentAutocomplete<Group>>();
        // If a group is stored, its name loading later could restore the selection, so the test
        // waits for it to show before clearing.
        if (!string.IsNullOrEmpty(general.Instance.State.Configuration.AdminGroupId))
        {
            general.WaitForAssertion(() => Assert.Contains("DorneNo Admins", general.Markup), Wait);
        }

        await general.InvokeAsync(() => search.Instance.SelectedOptionsChanged.InvokeAsync([]));
        general.SaveCard("Admin group");
        // An empty selection is stored as an empty string.
        await WaitStoredAsync(c => c.AdminGroupId == "");
    }

    Task WaitStoredAsync(Func<ConfigurationEntity, bool> saved) => ConfigPage.UntilAsync(async () => saved(await Storage.GetConfigurationAsync(User!.TenantId)));
}
