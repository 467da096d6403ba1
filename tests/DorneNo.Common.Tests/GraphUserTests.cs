/*
 * Checks the V1 and Beta calls for the signed-in user, other users, the organisation, service
 * principals, back-end role grants and mail. Results are read back from the fixture's role
 * assignments and sent-items folders.
 */
using DorneNo.Common.Services;
using Xunit;
using static DorneNo.Common.Tests.GraphFixture;

namespace DorneNo.Common.Tests;

/// <summary>Me, users, organisation, my details, service principals, back-end authorisation and mail.</summary>
[Collection("Graph")]
public class GraphUserTests(GraphFixture fx)
{
    [Fact]
    public async Task MeUsersAndOrganization()
    {
        Assert.Equal(Ada, (await fx.V1.GetMe())!.Id);
        // A user can be found either by id or by mail address.
        Assert.Equal("Tom Teacher", (await fx.V1.GetUserById(Tom))!.DisplayName);
        Assert.Equal(Fia, (await fx.V1.GetUserById("fia.tech@fjordvik.example"))!.Id);
        Assert.Equal("Fjordvik School", (await fx.V1.GetOrganization())!.DisplayName);
        Assert.Equal("Fjordvik School", (await fx.V1.GetOrganizationAsync(default))!.DisplayName);
    }

    /// <summary>
    /// With no user, the batch reads the signed-in user, who is in the admin group and has a photo.
    /// For Tom it finds no admin group, two managed devices, no photo and one error, which is also
    /// logged.
    /// </summary>
    [Theory]
    [InlineData(null, "Ada Admin", 1, 0, 0)]
    [InlineData(Tom, "Tom Teacher", 0, 2, 1)]
    public async Task MyDetailsBatch(string? user, string name, int adminGroups, int devices, int errors)
    {
        var mark = fx.Mark;
        var details = (await fx.V1.BatchGetMyDetailsAsync(user, adminGroupIdToCheck: G(1)))!;
        Assert.Equal(name, details.User.DisplayName);
        Assert.Equal(adminGroups, details.GroupIds.Count(g => g == G(1)));
        // The two counts must match, so the group list holds only the admin group being checked.
        Assert.Equal(adminGroups, details.GroupIds.Count());
        Assert.Equal(devices, details.ManagedDevices.Count());
        Assert.Equal(4, details.MobileApps.Count());
        // Only the first 27 characters of the photo data URI are compared.
        Assert.Equal(errors == 0 ? "data:image/png;base64,iVBOR" : null, details.UserPhoto?[..27]);
        Assert.Equal(errors, details.Errors.Count());
        Assert.Equal(errors != 0, fx.ErrorSince(mark));
    }

    [Fact]
    public async Task ServicePrincipals()
    {
        Assert.Equal(17, (await fx.V1.GetServicePrincipalAsync())!.AppRoles!.Count);
        Assert.Equal("90000000-0000-0000-0000-000000000002", (await fx.Beta.GetBetaServicePrincipalAsync("92000000-0000-0000-0000-000000000002"))!.Id);
        Assert.Null(await fx.V1.GetServicePrincipalAsync(Unknown));
    }

    [Theory]
    [InlineData("90000000-0000-0000-0000-000000000002", false)]
    [InlineData("90000000-0000-0000-0000-000000000003", true)]
    public async Task AuthorizeBackend_GrantsEachDefaultGraphRoleOnce(string msi, bool beta)
    {
        // The grant must succeed and leave eleven role assignments. Because the counts before and
        // after Distinct are equal, each role was assigned once.
        Assert.True(beta ? await fx.Beta.AuthorizeBackendBetaPrincipalAsync(msi) : await fx.V1.AuthorizeBackendPrincipalAsync(msi));
        var roles = fx.List($"servicePrincipals/{msi}/appRoleAssignments").Select(a => (string?)a["appRoleId"]).ToList();
        Assert.Equal(11, roles.Distinct().Count());
        Assert.Equal(11, roles.Count);
    }

    [Fact]
    public async Task AuthorizeBackend_FailsWhenGraphRefusesThePrincipal()
    {
        // An unknown principal makes both the V1 and Beta grants return false.
        Assert.False(await fx.V1.AuthorizeBackendPrincipalAsync(Unknown));
        Assert.False(await fx.Beta.AuthorizeBackendBetaPrincipalAsync(Unknown));
    }

    // mail
    [Theory]
    [InlineData(null, Ada, "ada.admin@fjordvik.example")]
    [InlineData("fia.tech@fjordvik.example", Fia, "fia.tech@fjordvik.example")]
    public async Task SendMail_FromMeOrTheSender(string? sender, string mailbox, string from)
    {
        // A fresh GUID subject picks this message out from the other sent items. The malformed
        // address is dropped, leaving one recipient. With no sender, the mail is sent from the
        // signed-in user's mailbox.
        var subject = Guid.NewGuid().ToString();
        await fx.V1.SendEmailAsync(["tom.teacher@fjordvik.example", "not a mail"], subject, "<p>Hello</p>", sender);
        var sent = fx.List($"users/{mailbox}/mailFolders/sentItems/messages").Single(m => (string?)m["subject"] == subject);
        Assert.Equal("tom.teacher@fjordvik.example", (string?)Assert.Single(sent["toRecipients"]!.AsArray())!["emailAddress"]!["address"]);
        Assert.Equal(from, (string?)sent["sender"]!["emailAddress"]!["address"]);
        Assert.Equal("<p>Hello</p>", (string?)sent["body"]!["content"]);
    }
}
