/*
 * Checks two rules shared by the Graph calls. Large lookups are split into batches of at most
 * twenty steps, and Graph errors are logged and turned into null or an empty result. Done awaits a
 * call that returns no value and yields null, so those calls fit the same result check as the
 * others.
 */
using System.Collections;
using Xunit;
using static DorneNo.Common.Tests.GraphFixture;
using static DorneNo.Common.Tests.GraphSiteTests;

namespace DorneNo.Common.Tests;

/// <summary>The rules the Graph jobs rest on: batches of at most 20 steps, Graph errors logged and turned into null or empty.</summary>
[Collection("Graph")]
public class GraphRuleTests(GraphFixture fx)
{
    [Fact]
    public async Task Batches_SendAtMostTwentyStepsEach()
    {
        // This builds 45 ids: 43 unknown ones, numbered 100 to 142, placed between the two real
        // ones. The lookup must therefore span three batches and still return Ad(1) and Ad(2) in
        // that order.
        var ids = Enumerable.Range(100, 43).Select(n => $"31000000-0000-0000-0000-000000000{n}").Append("31000000-0000-0000-0000-000000000002").Prepend("31000000-0000-0000-0000-000000000001");
        Assert.Equal([Ad(1), Ad(2)], (await fx.V1.BatchGetAzureAdDeviceListForDeviceRegistrationIdListAsync(ids)).Select(d => d.Id));
        // Twenty-five names with the real one last force the Beta group lookup into a second
        // batch.
        var names = Enumerable.Range(0, 24).Select(n => $"Nope-{n}").Append("LON-iPads");
        Assert.Equal(G(2), Assert.Single(await fx.Beta.BatchGetBetaGroupsForGroupNameListAsync(names)).Id);
    }

    [Theory]
    [InlineData("user")]
    [InlineData("userFormat")]
    [InlineData("members")]
    [InlineData("roleDefinition")]
    [InlineData("roleAssignments")]
    [InlineData("depDevices")]
    [InlineData("worksheets")]
    [InlineData("scopeTag")]
    [InlineData("sync")]
    [InlineData("deleteGroups")]
    [InlineData("mail")]
    public async Task GraphErrors_AreLoggedAndGiveNullOrEmpty(string call)
    {
        var mark = fx.Mark;
        // Each case is a call that Graph refuses, such as an unknown id or a user string that is
        // not an id or address.
        object? result = call switch
        {
            "user" => await fx.V1.GetUserById(Unknown),
            "userFormat" => await fx.V1.GetUserById("not a user"),
            "members" => await fx.V1.GetGroupMemberMappingsAsync([Unknown]),
            "roleDefinition" => await fx.Beta.GetBetaRoleDefinitionForRoleIdAsync(Unknown),
            "roleAssignments" => await fx.Beta.GetBetaRoleAssignmentsForRoleIdAsync(Unknown),
            "depDevices" => await fx.Beta.GetBetaDepDevicesForTokenIdAsync(Unknown),
            "worksheets" => await fx.V1.GetWorkbookWorksheetsAsync(Assets, "nope"),
            "scopeTag" => await Done(fx.Beta.AddBetaDeviceScopeTagAsync(Unknown, "1")),
            "sync" => await Done(fx.V1.SyncManagedDeviceByIdAsync(Unknown)),
            "deleteGroups" => await Done(fx.V1.BatchDeleteGroupsByIdAsync([Unknown])),
            _ => await Done(fx.V1.SendEmailAsync([Tom], "Hi", "Hi", "nobody@fjordvik.example")),
        };
        // Any non-null result must be an enumerable with no items, and every case must also have
        // logged an error.
        Assert.True(result is null || (result is IEnumerable list && !list.Cast<object>().Any()));
        Assert.True(fx.ErrorSince(mark));
    }

    private static async Task<object?> Done(Task task)
    {
        await task;
        return null;
    }
}
