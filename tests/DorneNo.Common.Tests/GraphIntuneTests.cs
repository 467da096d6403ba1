/*
 * Covers the Beta client's Intune calls: VPP app assignments, macOS VPP apps and tokens, DEP
 * onboarding, and role definitions, role assignments and scope tags. Assignments flattens each
 * stored assignment of an app into one line of intent, target group, settings type and uninstall
 * flag, so a whole list can be compared as strings. The role tests write assignments into the
 * fixture and read their members and scope tags back.
 */
using DorneNo.Common.Entities;
using Xunit;
using static DorneNo.Common.Tests.GraphFixture;
using BetaModels = Microsoft.Graph.Beta.Models;

namespace DorneNo.Common.Tests;

/// <summary>VPP assignments, macOS VPP apps, VPP tokens, DEP, Intune roles and scope tags.</summary>
[Collection("Graph")]
public class GraphIntuneTests(GraphFixture fx)
{
    private const string Pages = "50000000-0000-0000-0000-000000000001", Keynote = "50000000-0000-0000-0000-000000000002", MacPages = "50000000-0000-0000-0000-000000000003";
    private const string Dep = "70000000-0000-0000-0000-000000000001", SelfService = "80000000-0000-0000-0000-000000000001", FieldTech = "80000000-0000-0000-0000-000000000002";

    /// <summary>
    /// A missing uninstallOnDeviceRemoval renders as empty text, which is why some expected lines
    /// end in a space.
    /// </summary>
    private IEnumerable<string> Assignments(string app) =>
        fx.List($"deviceAppManagement/mobileApps/{app}/assignments").Select(a => $"{a["intent"]} {a["target"]!["groupId"]} {a["settings"]!["@odata.type"]} {a["settings"]!["uninstallOnDeviceRemoval"]}");

    [Fact]
    public async Task VppAssignments_CreateOnlyTheMissingOnes()
    {
        // The existing Pages assignments are read first and passed in, so the batch creates only
        // the assignments that are not already present.
        var existing = (await fx.Beta.DeviceAppManagement.MobileApps[Pages].Assignments.GetAsync())!.Value!;
        AppEntity[] apps =
        [
            new(Keynote) { Platform = "iOS", InstallGroupId = G(2), RemoveGroupId = G(6) },
            new(Pages) { Platform = "iOS", InstallGroupId = G(5), RemoveGroupId = G(6) },
            new(MacPages) { Platform = "Mac", InstallGroupId = G(2) },
            new(Unknown) { Platform = "iOS", InstallGroupId = G(4) },
        ];
        // fx.Mark is taken before the batch, and ErrorSince(mark) later asks whether an error was
        // logged after that point.
        var mark = fx.Mark;
        var created = await fx.Beta.BatchCreateBetaVppAppAssignmentsForCatalogAppsAsync(apps, existing);
        // Four assignments are created, in this order: required and uninstall for Keynote,
        // uninstall only for Pages, and required for the Mac app. Pages gets no install assignment
        // because its install assignment already exists. The unknown app creates nothing and logs
        // the expected error.
        Assert.Equal([BetaModels.InstallIntent.Required, BetaModels.InstallIntent.Uninstall, BetaModels.InstallIntent.Uninstall, BetaModels.InstallIntent.Required], created.Select(a => a.Intent));
        Assert.True(fx.ErrorSince(mark));
        // iOS apps get iosVppAppAssignmentSettings and the Mac app gets
        // macOsVppAppAssignmentSettings. Only the required assignments carry
        // uninstallOnDeviceRemoval set to true.
        Assert.Equal([$"required {G(2)} #microsoft.graph.iosVppAppAssignmentSettings true", $"uninstall {G(6)} #microsoft.graph.iosVppAppAssignmentSettings "], Assignments(Keynote));
        Assert.Equal($"uninstall {G(6)} #microsoft.graph.iosVppAppAssignmentSettings ", Assignments(Pages).Last());
        Assert.Equal([$"required {G(2)} #microsoft.graph.macOsVppAppAssignmentSettings true"], Assignments(MacPages));
    }

    [Fact]
    public async Task MacOsVppAppsAndVppTokens()
    {
        // Without an id, the macOS VPP list holds one app. Asking for the iOS Pages id gives an
        // empty list, not null.
        Assert.Equal("60000000-0000-0000-0000-000000000001", Assert.Single(await fx.Beta.GetMacOsBetaVppAppAsync()).VppTokenId);
        Assert.Equal("Pages for Mac", Assert.Single(await fx.Beta.GetMacOsBetaVppAppAsync(MacPages)).DisplayName);
        Assert.Empty(await fx.Beta.GetMacOsBetaVppAppAsync(Pages));
        // The single token is then read back by its own id, which checks the id filter.
        var token = Assert.Single(await fx.Beta.GetVppBetaTokenAsync());
        Assert.Equal(("Fjordvik VPP", "Fjordvik School", BetaModels.VppTokenState.Valid), (token.DisplayName, token.LocationName, token.State));
        Assert.Single(await fx.Beta.GetVppBetaTokenAsync(token.Id));
    }

    [Fact]
    public async Task DepSettingsDevicesAndProfiles()
    {
        // The DEP token is expected to list three devices and one iOS enrollment profile. Asking
        // for a different profile id gives an empty list.
        var token = Assert.Single(await fx.Beta.GetBetaDepOnboardingSettingAsync());
        Assert.Equal(("Fjordvik DEP", BetaModels.DepTokenType.Dep), (token.TokenName, token.TokenType));
        Assert.Single(await fx.Beta.GetBetaDepOnboardingSettingAsync(Dep));
        Assert.Equal(3, (await fx.Beta.GetBetaDepDevicesForTokenIdAsync(Dep)).Count);
        Assert.Equal("72000000-0000-0000-0000-000000000001", Assert.Single(await fx.Beta.GetBetaDepIOSEnrollmentProfileAsync(token)).Id);
        Assert.Empty(await fx.Beta.GetBetaDepIOSEnrollmentProfileAsync(token, "72000000-0000-0000-0000-000000000002"));
    }

    // Intune roles and scope tags
    [Fact]
    public async Task RoleDefinitionsAndAssignments()
    {
        var role = (await fx.Beta.GetBetaRoleDefinitionForRoleIdAsync(FieldTech))!;
        Assert.Equal("DorneNo - Field Tech", role.DisplayName);
        Assert.Equal("81000000-0000-0000-0000-000000000001", Assert.Single(await fx.Beta.GetBetaRoleAssignmentsForRoleIdAsync(SelfService)).Id);

        // Creating the assignment for location osl must name it OSL-Field Tech Users, scope it to
        // all devices and make G(4) its member. Of the scope tags lon and Nope, only the existing
        // LON tag is attached.
        var id = await fx.Beta.CreateBetaRoleAssignmentForLocationAsync(new LocationEntity("osl", "Oslo"), role, [G(4)], ["lon", "Nope"]);
        var created = fx.Item("deviceManagement/roleAssignments", id)!;
        Assert.Equal(("OSL-Field Tech Users", "allDevices", G(4)), ((string?)created["displayName"], (string?)created["scopeType"], (string?)created["members"]![0]));
        Assert.Equal(["LON"], fx.List($"deviceManagement/roleAssignments/{id}/roleScopeTags").Select(t => (string?)t["displayName"]));
        Assert.Contains(id, (await fx.Beta.GetBetaRoleAssignmentsForRoleIdAsync(FieldTech)).Select(a => a.Id));
    }

    [Fact]
    public async Task ValidateRoleAssignment_AddsGroupAndScopeTagOfTheLocation()
    {
        const string lon = "81000000-0000-0000-0000-000000000001", ber = "81000000-0000-0000-0000-000000000002";
        // Validating for LON must leave G(22), the self-service group, followed by G(3) as
        // members, and must attach the LON scope tag.
        await fx.Beta.ValidateBetaRoleAssignmentForLocationAsync(lon, new LocationEntity("LON") { SelfServiceGroupId = G(22) }, null, null);
        Assert.Equal([G(22), G(3)], fx.Item("deviceManagement/roleAssignments", lon)!["members"]!.AsArray().Select(m => (string?)m));
        Assert.Equal(["LON"], fx.List($"deviceManagement/roleAssignments/{lon}/roleScopeTags").Select(t => (string?)t["displayName"]));

        // For BER the field-tech group becomes the only member. The BER scope tag attached to the
        // assignment must also exist as a role scope tag record.
        await fx.Beta.ValidateBetaRoleAssignmentForLocationAsync(ber, new LocationEntity("BER") { FieldTechGroupId = G(4) }, null, null);
        Assert.Equal([G(4)], fx.Item("deviceManagement/roleAssignments", ber)!["members"]!.AsArray().Select(m => (string?)m));
        var tag = Assert.Single(fx.List($"deviceManagement/roleAssignments/{ber}/roleScopeTags"));
        Assert.Equal("BER", (string?)tag["displayName"]);
        Assert.NotNull(fx.Item("deviceManagement/roleScopeTags", (string)tag["id"]!));
    }
}
