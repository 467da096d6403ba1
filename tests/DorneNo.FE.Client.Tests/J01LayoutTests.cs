using Bunit;
using DorneNo.FE.Client.Layout;

namespace DorneNo.FE.Client.Tests;

/// <summary>J1: sign in and out, profile card, culture choice, dark mode, nav menu.</summary>
public class J01LayoutTests : ClientTestContext
{
    [Fact]
    public void NavMenu_greets_the_signed_in_admin_and_links_the_config_page()
    {
        var menu = Render<NavMenu>();

        menu.WaitForAssertion(() => Assert.Contains("ConfigLink", menu.Markup), TimeSpan.FromSeconds(20));
        Assert.Contains("Greeting, Ada", menu.Markup);
    }
}
