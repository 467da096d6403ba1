/*
 * Drives the Tags tab. Two seeded apps are found through the picker's search, and a tag is added
 * and then saved twice with different descriptions. The apps are then assigned on the last card.
 * After the page is reopened, the tag must show both apps and the later description. Storage is
 * read after each save, so the stored rows are checked as well as the markup.
 */
using Bunit;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.ConfigTabs;
using DorneNo.FE.Client.Pages.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>the Tags tab: a tag added, edited and two apps assigned.</summary>
public class TagsTabTests : ClientTestContext
{
    [Fact]
    public async Task Admin_adds_and_edits_a_tag_assigns_two_apps_and_reads_them_back()
    {
        var apps = new[] { await JobData.AppAsync(), await JobData.AppAsync() };
        var (page, tab) = await this.OpenAsync<TagsTab>("tags");
        var picker = tab.FindComponent<FluentAutocomplete<AppEntity>>();
        var found = new List<AppEntity>();
        foreach (var app in apps)
        {
            // Searches each app until found has grown by one entry or Wait runs out. This relies
            // on each search returning exactly that app, which the equality check below confirms
            // in order.
            for (var until = DateTime.UtcNow + Wait; found.Count == Array.IndexOf(apps, app) && DateTime.UtcNow < until; await Task.Delay(200))
            {
                var search = new OptionsSearchEventArgs<AppEntity> { Text = app.DisplayName };
                await tab.InvokeAsync(() => picker.Instance.OnOptionsSearch.InvokeAsync(search));
                found.AddRange(search.Items!);
            }
        }

        Assert.Equal(apps.Select(a => a.RowKey), found.Select(a => a.RowKey));
        tab.Click("Add");
        var detail = tab.FindComponent<AppTagDetail>();
        // The tag is captured before the first save because its row key stays the lookup key after
        // the detail's AppTag is replaced.
        var tag = detail.Instance.AppTag;
        var name = "Tag " + JobData.NewId();
        await detail.InvokeAsync(() => detail.FindComponents<FluentTextField>()[0].Instance.ValueChanged.InvokeAsync(name));
        var descriptions = new[] { "First " + JobData.NewId(), "Edited " + JobData.NewId() };
        foreach (var description in descriptions)
        {
            await detail.InvokeAsync(() => detail.FindComponents<FluentTextField>()[1].Instance.ValueChanged.InvokeAsync(description));
            var before = detail.Instance.AppTag;
            detail.Find("fluent-button").Click();
            // Saving replaces the detail's AppTag instance, so a different reference marks the
            // save as done.
            detail.WaitForState(() => detail.Instance.AppTag != before, Wait);
            // Each save must leave exactly one stored tag under the row key, holding the name and
            // the latest description.
            Assert.Equal((name, description), ((await Storage.GetAppTagsAsync(tagRowKey: tag.RowKey)).Single() is var t ? (t.DisplayName, t.Description) : default));
        }

        await tab.InvokeAsync(() => picker.Instance.SelectedOptionsChanged.InvokeAsync(found));
        // The assignment is saved with the button on the last card, and UntilAsync polls until the
        // stored assignments match both apps in any order.
        tab.FindAll("fluent-card").Last().QuerySelector("fluent-button")!.Click();
        await ConfigPage.UntilAsync(async () => (await Storage.GetAppTagAssignmentsAsync(tagRowKey: tag.RowKey))
            .Select(a => a.AppRowKey).Order().SequenceEqual(apps.Select(a => a.RowKey).Order()));

        // Reopening the page shows that the assignments and the description come back from
        // storage.
        page.Dispose();
        var reloaded = (await this.OpenAsync<TagsTab>("tags")).Tab;
        var list = reloaded.FindComponent<FluentListbox<AppTagEntity>>();
        reloaded.WaitForState(() => list.Instance.Items!.Any(t => t.RowKey == tag.RowKey), Wait);
        await reloaded.InvokeAsync(() => list.Instance.SelectedOptionChanged.InvokeAsync(list.Instance.Items!.First(t => t.RowKey == tag.RowKey)));
        reloaded.WaitForAssertion(() => Assert.All(apps, a => Assert.Contains(a.DisplayName, reloaded.FindAll("fluent-card").Last().TextContent)), Wait);
        Assert.Equal(descriptions[1], reloaded.FindComponent<AppTagDetail>().FindComponents<FluentTextField>()[1].Instance.Value);
    }
}
