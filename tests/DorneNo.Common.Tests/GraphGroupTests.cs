/*
 * Checks the group calls of the V1 and Beta clients: reading, searching, creating, deleting,
 * membership, and the batches for location groups, parents and updates. Each write is confirmed
 * through the fixture's stored groups and member lists. Mapping builds a location mapping for a
 * code with a default configuration, and its IosGroupRule and AutoPilotGroupRule supply the rules
 * the tests expect to be stored. Members lists the member ids the fixture holds for a group.
 */
using DorneNo.Common.Entities;
using Xunit;
using static DorneNo.Common.Tests.GraphFixture;

namespace DorneNo.Common.Tests;

/// <summary>Groups — get, search, create, delete, members, batches for locations, parents, updates.</summary>
[Collection("Graph")]
public class GraphGroupTests(GraphFixture fx)
{
    private static LocationDynamicGroupMapping Mapping(string location) => new(new LocationEntity(location), new ConfigurationEntity());

    private IEnumerable<string?> Members(int group) => fx.List($"groups/{G(group)}/members").Select(m => (string?)m["id"]);

    [Fact]
    public async Task GetAndSearch()
    {
        Assert.Equal("DorneNo Admins", Assert.Single(await fx.V1.GetGroupAsync(G(1))).DisplayName);
        // With no id the call lists every group, so its distinct count must equal the size of the
        // fixture's group collection.
        Assert.Equal(fx.List("groups").Count, (await fx.V1.GetGroupAsync()).Select(g => g.Id).Distinct().Count());
        // The name search matches on the prefix LON-. An empty search string gives no groups
        // rather than all of them.
        Assert.Equal(["LON-Field Tech", "LON-iPads", "LON-Self Service"], (await fx.V1.GetGroupMatchesForNameAsync("LON-"))!.Select(g => g.DisplayName).Order());
        Assert.Empty((await fx.V1.GetGroupMatchesForNameAsync(""))!);
    }

    [Fact]
    public async Task CreateAndDelete()
    {
        var created = (await fx.V1.CreateSecurityGroupByName("T-Made By-Name"))!;
        // The mail nickname is the display name with its hyphens and spaces removed: T-Made
        // By-Name becomes TMadeByName.
        Assert.Equal("TMadeByName", created.MailNickname);
        Assert.True(Assert.Single(await fx.V1.GetGroupAsync(created.Id)).SecurityEnabled);

        // The empty id in the batch must not stop the two real deletes.
        await fx.V1.BatchDeleteGroupsByIdAsync([G(20), G(21), ""]);
        Assert.Null(fx.Item("groups", G(20)));
        Assert.Null(fx.Item("groups", G(21)));
    }

    [Fact]
    public async Task Members_MappedAddedAndRemoved()
    {
        // The mappings come back in the order of the requested ids. The only member of group 5 is
        // group 2.
        var mappings = await fx.V1.GetGroupMemberMappingsAsync([G(2), G(5)]);
        Assert.Equal([Ad(1), Ad(2)], mappings[0].MemberObjectIds.Order());
        Assert.Equal([G(2)], mappings[1].MemberObjectIds);

        // The repeated Tom produces no response of its own, so four ids give three statuses. The
        // 400 answered for Fia does not stop the batch, and Fia still appears among the members
        // afterwards.
        var added = await fx.V1.BatchAddMemberIdsToGroupByIdAsync([Tom, Ada, Fia, Tom], G(22));
        Assert.Equal([204, 204, 400], added.Select(r => r.Status));
        Assert.Equal([Ada, Tom, Fia], Members(22).Order());
        // Removing Fia answers 204 and leaves Ada and Tom as members.
        Assert.Equal([204], (await fx.V1.BatchRemoveMemberIdsFromGroupByIdAsync([Fia], G(22))).Select(r => r.Status));
        Assert.Equal([Ada, Tom], Members(22).Order());
    }

    [Fact]
    public async Task BatchGetByNames()
    {
        // Repeated and unknown names are dropped, so four names yield two groups. The V1 and Beta
        // lookups must agree.
        string[] names = ["LON-iPads", "DorneNo", "LON-iPads", "Nope"];
        Assert.Equal([G(1), G(2)], (await fx.V1.BatchGetGroupsForGroupNameListAsync(names)).Select(g => g.Id).Order());
        Assert.Equal([G(1), G(2)], (await fx.Beta.BatchGetBetaGroupsForGroupNameListAsync(names)).Select(g => g.Id).Order());
    }

    [Fact]
    public async Task BatchCreate_ForNamesAndLocations()
    {
        // Each created group must also exist in the fixture under the id it was returned with.
        var created = await fx.V1.BatchCreateGroupsForGroupNamesAsync(["T-Batch-A", "T-Batch-B"]);
        Assert.Equal(["T-Batch-A", "T-Batch-B"], created.Select(g => g.DisplayName).Order());
        Assert.All(created, g => Assert.NotNull(fx.Item("groups", g.Id!)));

        var osl = Mapping("osl");
        // The mapping built from an empty LocationEntity creates no group, so only the osl mapping
        // does. Its group takes the upper-cased code in its name, stores the mapping's iOS rule
        // and turns rule processing on.
        var ios = Assert.Single(await fx.V1.BatchCreateGroupsForLocationMappingsAsync([osl, new LocationDynamicGroupMapping(new LocationEntity(), new ConfigurationEntity())]));
        Assert.Equal("Z-DG-OSL-All iOS Devices", ios.DisplayName);
        Assert.Equal(osl.IosGroupRule, (string?)fx.Item("groups", ios.Id!)!["membershipRule"]);
        Assert.Equal("On", ios.MembershipRuleProcessingState);
    }

    [Fact]
    public async Task Parents_CheckedAndAdded()
    {
        // For member G(2), out of the two candidate parents, the check returns a single parent id:
        // G(5).
        var parents = Assert.Single(await fx.V1.BatchCheckLocationDeviceGroupParentsAsync([new GroupMembershipMapping(G(2), [G(5), G(6)])]));
        Assert.Equal((G(2), G(5)), (parents.MemberGroupId, Assert.Single(parents.ParentGroupIds)));

        // Both mappings name G(24) as the member. G(23) appears in both, yet G(24) must be listed
        // under it only once, and G(6) gains G(24) as well.
        await fx.V1.BatchAddLocationDeviceGroupParentsAsync([new(G(24), [G(23)]), new(G(24), [G(23), G(6)])]);
        Assert.Equal([G(24)], Members(23));
        Assert.Contains(G(24), Members(6));
    }

    [Fact]
    public async Task Updates_SetNameAndRule()
    {
        var mapping = Mapping("t25");
        // An update with the iOS type sets both the display name of group 25, built from the
        // upper-cased code T25, and its membership rule.
        var updated = Assert.Single(await fx.V1.UpdateGroupsAsync(LocationGroupType.Ios, [new(G(25), mapping)], default));
        Assert.Equal("Z-DG-T25-All iOS Devices", updated.DisplayName);
        Assert.Equal((updated.DisplayName, mapping.IosGroupRule), ((string?)fx.Item("groups", G(25))!["displayName"], (string?)fx.Item("groups", G(25))!["membershipRule"]));

        // The t26 mapping changes its rule, while t27 has identical before and after rules. So
        // only T26 is expected to be updated and returned, carrying the AutoPilot rule.
        var rule = Mapping("t26");
        rule.ObjectIdOrKey = G(26);
        rule.GroupRuleBeforeUpdate = (string?)fx.Item("groups", G(26))!["membershipRule"];
        rule.GroupRuleAfterUpdate = rule.AutoPilotGroupRule;
        var same = Mapping("t27");
        same.GroupRuleBeforeUpdate = same.GroupRuleAfterUpdate = "(device.deviceId -eq \"1\")";
        Assert.Equal(rule.AutoPilotGroupRule, Assert.Single((await fx.V1.UpdateLocationDynamicGroups(new() { ["T26"] = rule, ["T27"] = same }, LocationGroupType.AutoPilot))!).MembershipRule);
        Assert.Equal(rule.AutoPilotGroupRule, (string?)fx.Item("groups", G(26))!["membershipRule"]);
    }
}
