/*
 * Renders MainLayout and NavMenu alone, without the Config page, to check what admins, other users
 * and signed-out visitors see. The layout test changes the culture, which must call
 * blazorCulture.set and force a reload, turns on dark mode through the theme select, and signs
 * out. The menu test checks that the Configuration link is hidden from a teacher and from nobody,
 * and that only the signed-out visitor gets Log in.
 */
using Bunit;
using Bunit.TestDoubles;
using DorneNo.FE.Client.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>sign in and out, profile card (Home), culture choice, dark mode, nav menu.</summary>
public class LayoutTests : ClientTestContext
{
    NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    [Fact]
    public async Task Layout_greets_the_admin_links_config_keeps_the_culture_goes_dark_and_signs_out()
    {
        // The body is a plain "page" text, so only the layout's own markup is under test.
        var layout = Render<MainLayout>(p => p.Add(l => l.Body, b => b.AddContent(0, "page")));
        // The Configuration link appears only after the admin check has passed, so it is awaited
        // before the rest runs.
        layout.WaitForAssertion(() => Assert.Contains("Configuration", layout.Markup), Wait);
        Assert.Contains("Hello, Ada", layout.Markup);

        await layout.InvokeAsync(() => layout.FindComponent<FluentSelect<string>>().Instance.ValueChanged.InvokeAsync("fr-CA"));
        Assert.Equal("fr-CA", JSInterop.VerifyInvoke("blazorCulture.set").Arguments.Single());
        // The first navigation in the history is the reload after the culture change, and
        // ForceLoad makes the whole app restart in the new culture.
        Assert.True(((BunitNavigationManager)Navigation).History.First().Options.ForceLoad);

        await layout.InvokeAsync(() => layout.FindComponent<FluentSelect<DesignThemeModes>>().Instance.SelectedOptionChanged.InvokeAsync(DesignThemeModes.Dark));
        // Choosing Dark in the select must pass straight through to the FluentDesignTheme's Mode.
        Assert.Equal(DesignThemeModes.Dark, layout.FindComponent<FluentDesignTheme>().Instance.Mode);

        layout.FindAll("fluent-button").Single(b => b.TextContent.Contains("Log out")).Click();
        Assert.EndsWith("authentication/logout", Navigation.Uri);
    }

    [Theory]
    [InlineData(Teacher)]
    [InlineData(null)]
    public void NavMenu_hides_the_config_link_from_others_and_offers_sign_in_to_nobody(string? user)
    {
        SignInAs(user);
        var menu = Render<NavMenu>();
        // A signed-out visitor is never validated as admin, so only the configuration flag is
        // awaited in that case.
        menu.WaitForState(() => menu.Instance.State.IsConfigLoaded && (user == null || menu.Instance.State.IsAdminValidated), Wait);

        Assert.DoesNotContain("Configuration", menu.Markup);
        // Log in is offered only when nobody is signed in.
        Assert.Equal(user == null, menu.Markup.Contains("Log in"));
        if (user == null)
        {
            menu.FindAll("fluent-button").Single(b => b.TextContent.Contains("Log in")).Click();
            Assert.EndsWith("authentication/login", Navigation.Uri);
        }
    }
}
