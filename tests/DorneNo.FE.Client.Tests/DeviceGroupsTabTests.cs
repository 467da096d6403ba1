/*
 * Drives the Device groups tab through the whole Config page against real storage. Locations,
 * devices and groups are saved through Storage first. The tab is then opened on one location, and
 * its detail, device picker and list are driven by invoking the Fluent components' callbacks
 * directly. The fact test saves a group twice, assigns two devices, and reopens the page to read
 * everything back. The theory renders the detail on its own to check which inputs it locks. Fresh
 * ids from JobData.NewId keep rows left by other runs from matching.
 */
using Bunit;
using Bunit.Rendering;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.ConfigTabs;
using DorneNo.FE.Client.Pages.Components;
using DorneNo.FE.Shared.Dto;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>the Device groups tab (also with a nameless location stored first): a group added (a Cart), edited and two devices assigned; the next one added starts with none.</summary>
public class DeviceGroupsTabTests : ClientTestContext
{
    /// <summary>Opens the tab on the given location's groups.</summary>
    async Task<(IRenderedComponent<ContainerFragment> Page, IRenderedComponent<DeviceGroupsTab> Tab)> OpenOnAsync(LocationEntity location)
    {
        // OpenAsync renders the page and waits for the admin's settled state before it switches
        // tab, so the location select exists once it returns.
        var (page, tab) = await this.OpenAsync<DeviceGroupsTab>("deviceGroups");
        var locations = tab.FindComponent<FluentSelect<LocationEntity>>();
        // The select's items load asynchronously, and First below would throw if it ran before the
        // saved location arrived.
        tab.WaitForState(() => locations.Instance.Items!.Any(l => l.RowKey == location.RowKey), Wait);
        // It opens on a named location, passing over the nameless one, not on the select's blank default.
        tab.WaitForAssertion(() => Assert.False(string.IsNullOrEmpty(locations.Instance.SelectedOption?.DisplayName)), Wait);
        // The item comes from the select's own Items rather than the test's instance, so the tab
        // gets the option object it listed, just as a user's pick would give it.
        await tab.InvokeAsync(() => locations.Instance.SelectedOptionChanged.InvokeAsync(locations.Instance.Items!.First(l => l.RowKey == location.RowKey)));
        return (page, tab);
    }

    [Fact]
    public async Task Admin_adds_and_edits_a_group_assigns_two_devices_and_reads_them_back()
    {
        // Both the row key and the display name are fresh, so the list item check at the end can
        // find this location's name in the markup.
        var location = new LocationEntity("T" + JobData.NewId()[..5], "School " + JobData.NewId());
        Assert.True(await Storage.SaveLocationAsync(location));
        // A nameless location, first of the route's list, is not among the select's items.
        Assert.True(await Storage.SaveLocationAsync(new LocationEntity("NONAME") { RowKey = Guid.Empty.ToString(), PartitionKey = Guid.Empty.ToString() }));
        // DeviceAsync gives each device its own "T"-prefixed serial, which the picker search below
        // relies on to return exactly one match.
        var devices = new[] { await JobData.DeviceAsync(JobData.NewId()), await JobData.DeviceAsync(JobData.NewId()) };
        var (page, tab) = await OpenOnAsync(location);

        tab.Click("Add");
        var detail = tab.FindComponent<DeviceGroupDetail>();
        // The group is kept before any save because only its RowKey is used later. Each save swaps
        // the detail's DeviceGroup for another instance, but the storage lookup by this key proves
        // the row stays the same.
        var group = detail.Instance.DeviceGroup;
        // A new group takes the type box's first type, so the box shows what is stored and the location picker shows.
        Assert.Equal(DeviceGroupType.Cart, detail.FindComponent<FluentSelect<string>>().Instance.Value);
        Assert.Single(detail.FindComponents<FluentSelect<LocationEntity>>());
        var names = new[] { "Cart " + JobData.NewId(), "Cart " + JobData.NewId() };
        foreach (var name in names)
        {
            // The first text field of the detail is the group's name.
            await detail.InvokeAsync(() => detail.FindComponents<FluentTextField>()[0].Instance.ValueChanged.InvokeAsync(name));
            var before = detail.Instance.DeviceGroup;
            detail.Find("fluent-button").Click();
            // The detail's DeviceGroup reference changing marks the end of the save round trip;
            // reading storage before that could see the previous name.
            detail.WaitForState(() => detail.Instance.DeviceGroup != before, Wait);
            // Single holds on both passes of the loop, so the second save updates the first row
            // instead of adding a second group.
            var stored = (await Storage.GetDeviceGroupsAsync(groupRowKey: group.RowKey)).Single();
            Assert.Equal((name, DeviceGroupType.Cart), (stored.Name, stored.GroupType));
        }

        var picker = tab.FindComponent<FluentAutocomplete<DeviceItemDto>>();
        var found = new List<DeviceItemDto>();
        foreach (var device in devices)
        {
            // OnOptionsSearch fills search.Items in place, and Single requires the serial to match
            // exactly one device.
            var search = new OptionsSearchEventArgs<DeviceItemDto> { Text = device.SerialNumber };
            await tab.InvokeAsync(() => picker.Instance.OnOptionsSearch.InvokeAsync(search));
            found.Add(Assert.Single(search.Items!));
        }

        // Both devices are handed to the picker in one call, as one selection of two.
        await tab.InvokeAsync(() => picker.Instance.SelectedOptionsChanged.InvokeAsync(found));
        // The save button is taken as the first button inside the last card on the tab.
        tab.FindAll("fluent-card").Last().QuerySelector("fluent-button")!.Click();
        // Both key lists are ordered, so the comparison ignores the order in which assignments
        // were stored.
        await ConfigPage.UntilAsync(async () => (await Storage.GetDeviceGroupAssignmentsAsync(groupRowKey: group.RowKey))
            .Select(a => a.DeviceRowKey).Order().SequenceEqual(devices.Select(d => d.RowKey).Order()));
        tab.Click("Add");
        // Adding another group must reset the picker, so the two devices chosen before do not
        // carry over to it.
        Assert.Empty(picker.Instance.SelectedOptions!);

        // Disposing the page makes the reopened tab read groups and assignments from storage
        // instead of from live component state.
        page.Dispose();
        var reloaded = (await OpenOnAsync(location)).Tab;
        var list = reloaded.FindComponent<FluentListbox<DeviceGroupEntity>>();
        reloaded.WaitForState(() => list.Instance.Items!.Any(g => g.RowKey == group.RowKey), Wait);
        await reloaded.InvokeAsync(() => list.Instance.SelectedOptionChanged.InvokeAsync(list.Instance.Items!.First(g => g.RowKey == group.RowKey)));
        // The assigned devices' names must show in the last card of the reloaded tab, which proves
        // the assignments were read back.
        reloaded.WaitForAssertion(() => Assert.All(devices, d => Assert.Contains(d.DisplayName, reloaded.FindAll("fluent-card").Last().TextContent)), Wait);
        // names[1] is the second saved name. Line endings are removed so that ".*" can span the
        // list item's markup between the name and the location's name.
        Assert.Matches($"{names[1]}.*{location.DisplayName}", reloaded.FindComponent<DeviceGroupListItem>().Markup.ReplaceLineEndings(""));
    }

    /// <summary>
    /// Each row gives the owner, the type, whether the group is already stored, and the expected
    /// name lock, type lock and whether another location can be chosen.
    /// </summary>
    [Theory]
    [InlineData(DeviceGroupOwnerType.Location, DeviceGroupType.Cart, false, false, false, true)]
    [InlineData(DeviceGroupOwnerType.Location, DeviceGroupType.Classroom, true, false, false, false)]
    [InlineData(DeviceGroupOwnerType.Location, DeviceGroupType.Grade, false, false, true, false)]
    [InlineData(DeviceGroupOwnerType.User, DeviceGroupType.Cart, false, true, true, true)]
    public void Group_detail_locks_user_groups_grade_types_and_the_location_of_stored_groups(string ownerType, string groupType, bool stored,
        bool nameDisabled, bool typeDisabled, bool canMove)
    {
        var (here, there) = (new LocationEntity("HER", "Here"), new LocationEntity("THR", "There"));
        // A set Timestamp marks the group as stored, and null marks it as new.
        var group = new DeviceGroupEntity("Group", here.RowKey, ownerType) { GroupType = groupType, Timestamp = stored ? DateTimeOffset.UtcNow : null };

        var detail = Render<DeviceGroupDetail>(p => p.Add(d => d.DeviceGroup, group).Add(d => d.LocationData, new LocationDataDto { Locations = [here, there] }));

        Assert.Equal(nameDisabled, detail.FindComponents<FluentTextField>()[0].Instance.Disabled);
        Assert.Equal(typeDisabled, detail.FindComponent<FluentSelect<string>>().Instance.Disabled);
        var location = detail.FindComponents<FluentSelect<LocationEntity>>().SingleOrDefault();
        // Grade groups show no location select at all.
        Assert.Equal(groupType == DeviceGroupType.Grade, location == null);
        // For Grade groups location is null, so the comparison is null == false, which is false;
        // canMove must therefore be false in that row.
        Assert.Equal(canMove, location?.Instance.OptionDisabled!(there) == false);
    }
}
