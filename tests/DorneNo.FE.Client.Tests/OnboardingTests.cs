/*
 * Walks the Onboarding tab against the Graph and storage seeds: it steps forward, downloads the
 * Teams package through JS interop and inspects the zip, publishes the package to the app catalog,
 * and grants an app role to the back end's principal. Before each button is clicked, the test
 * writes the values that button uses into the tab's shared State.Configuration. The second test
 * clears the principal and expects the refusal message.
 */
using System.IO.Compression;
using Bunit;
using DorneNo.FE.Client.ConfigTabs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Graph;
using Microsoft.JSInterop;

namespace DorneNo.FE.Client.Tests;

/// <summary>onboarding steps, the Teams app package downloaded and published, authorizing the back-end automation in Graph.</summary>
[Collection("Configuration")]
public class OnboardingTests : ClientTestContext
{
    // The back end's managed identity in the Graph seed.
    const string Functions = "90000000-0000-0000-0000-000000000002";

    [Fact]
    public async Task Admin_walks_the_steps_downloads_and_publishes_the_Teams_package_and_authorizes_the_automation()
    {
        var (page, onboarding) = await this.OpenAsync<OnboardingTab>("onboarding");
        var steps = onboarding.FindComponent<FluentTabs>();
        // One click on ">" must move the steps to authorizeApiForUsers.
        onboarding.FindAll("fluent-button").First(b => b.TextContent.Trim() == ">").Click();
        Assert.Equal("authorizeApiForUsers", steps.Instance.ActiveTabId);

        onboarding.Click("Download Teams App");
        onboarding.WaitForState(() => JSInterop.Invocations.Any(i => i.Identifier == "downloadFileFromStream"), Wait);
        var download = JSInterop.VerifyInvoke("downloadFileFromStream");
        Assert.Equal("ManagedDorneNo.zip", download.Arguments[0]);
        // The second argument is a DotNetStreamReference; its stream is cast to MemoryStream and
        // copied, and the zip is read from those bytes.
        using var zip = new ZipArchive(new MemoryStream(((MemoryStream)((DotNetStreamReference)download.Arguments[1]!).Stream).ToArray()));
        Assert.Equal(["color.png", "manifest.json", "outline.png"], zip.Entries.Select(e => e.Name).Order());
        // The packaged manifest must no longer contain the BOTFUNCTIONSITE token.
        Assert.DoesNotContain("BOTFUNCTIONSITE", new StreamReader(zip.GetEntry("manifest.json")!.Open()).ReadToEnd());

        var botAppId = Guid.NewGuid().ToString();
        // A fresh bot app id lets the published app be picked out by ExternalId among apps left in
        // the catalog by other runs.
        onboarding.Instance.State.Configuration.DorneNoBotAppId = botAppId;
        onboarding.Click("Publish Teams App");
        page.WaitForAssertion(() => Assert.Contains("Successfully published the Teams app DorneNo!", page.Markup), Wait);
        var graph = Services.GetRequiredService<GraphServiceClient>();
        Assert.Equal("DorneNo", (await graph.AppCatalogs.TeamsApps.GetAsync())!.Value!.Single(a => a.ExternalId == botAppId).DisplayName);
        // Publishing leads to a second downloadFileFromStream call, so the count must reach two.
        onboarding.WaitForState(() => JSInterop.Invocations.Count(i => i.Identifier == "downloadFileFromStream") == 2, Wait);

        // The grant date is compared with this moment, so the moment is taken before the click.
        var started = DateTimeOffset.UtcNow;
        onboarding.Instance.State.Configuration.BESitePrincipalId = Functions;
        onboarding.Click("Authorize automation");

        page.WaitForAssertion(() => Assert.Contains("Successfully authorized backend automation!", page.Markup), Wait);
        Assert.True((await Storage.GetConfigurationAsync(User!.TenantId)).AppAuthGrantedDate >= started);
        // The role id is looked up by its value on the service principal that the filter selects,
        // and that id must then appear among the back end principal's assignments.
        var roles = (await graph.ServicePrincipals.GetAsync(r => r.QueryParameters.Filter = "appId eq '00000003-0000-0000-c000-000000000000'"))!.Value!.Single().AppRoles!;
        var granted = (await graph.ServicePrincipals[Functions].AppRoleAssignments.GetAsync())!.Value!.Select(a => a.AppRoleId);
        Assert.Contains(roles.Single(r => r.Value == "Group.ReadWrite.All").Id, granted);
    }

    [Fact]
    public async Task Automation_is_not_authorized_before_the_back_end_principal_is_recorded()
    {
        var (page, onboarding) = await this.OpenAsync<OnboardingTab>("onboarding");
        onboarding.Instance.State.Configuration.BESitePrincipalId = "";

        onboarding.Click("Authorize automation");

        page.WaitForAssertion(() => Assert.Contains("Backend automation principal isn't recorded in the database yet!", page.Markup), Wait);
    }
}
