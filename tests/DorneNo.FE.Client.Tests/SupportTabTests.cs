/*
 * Opens the Support tab and checks its markup for the front-end version taken from the client
 * assembly's informational version, the user's oid, tenant and preferred_username, an scp claim
 * containing access_as_user, and a back-end version starting with a digit.
 */
using System.Reflection;
using Bunit;
using DorneNo.FE.Client.ConfigTabs;

namespace DorneNo.FE.Client.Tests;

/// <summary>the Support tab shows the signed-in user's claims, the token's scopes and the versions.</summary>
public class SupportTabTests : ClientTestContext
{
    [Fact]
    public async Task Admin_sees_claims_token_scopes_and_versions()
    {
        var version = typeof(DorneNo.FE.Client.Models.ClientComponentBase).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

        var tab = (await this.OpenAsync<SupportTab>("support")).Tab;

        tab.WaitForAssertion(() => Assert.Contains($"FE Version: {version}", tab.Markup), Wait);
        Assert.Contains($"Object ID: {User!.Oid}", tab.Markup);
        Assert.Contains($"Tenant ID: {User.TenantId}", tab.Markup);
        Assert.Contains($"<b>preferred_username</b>: {User.Upn}", tab.Markup);
        Assert.Matches("<b>scp</b>: [^<]*access_as_user", tab.Markup);
        Assert.Matches("BE Version: [0-9]", tab.Markup);
    }
}
