/*
 * Edits a device through the Devices tab's dialog and checks that storage and a reopened tab both
 * show the edit. It also clicks the Rename, Update and Export buttons and checks the requests
 * recorded in Sent and the file download raised through JS interop. Other tests cover a cancelled
 * dialog, which stores nothing, and a configuration with no back-end URL, which only raises a
 * warning toast. Row finds a device's grid row and retries the search while the grid is still
 * loading.
 */
using Bunit;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.ConfigTabs;
using DorneNo.FE.Client.Pages.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace DorneNo.FE.Client.Tests;

/// <summary>the Devices tab: a device edited in the dialog, sync and rename triggered, devices exported.</summary>
public class DevicesTabTests : ClientTestContext
{
    [Fact]
    public async Task Admin_edits_a_device_triggers_sync_and_rename_exports_devices_and_reads_the_edit_back()
    {
        var location = new LocationEntity("T" + JobData.NewId()[..5], "Room " + JobData.NewId());
        Assert.True(await Storage.SaveLocationAsync(location));
        var device = await JobData.DeviceAsync(JobData.NewId());
        var (page, tab) = await this.OpenAsync<DevicesTab>("devices");
        // The first button in the device's row opens the EditDeviceDialog.
        Row(tab, device).QuerySelector("fluent-button")!.Click();
        var dialog = page.WaitForComponent<EditDeviceDialog>(Wait);
        var tag = "AT" + JobData.NewId();
        // The dialog's first text field holds the asset tag.
        await dialog.InvokeAsync(() => dialog.FindComponents<FluentTextField>()[0].Instance.ValueChanged.InvokeAsync(tag));
        // The location select reports its choice as the location's row key through ValueChanged.
        await dialog.InvokeAsync(() => dialog.FindComponent<FluentSelect<LocationEntity>>().Instance.ValueChanged.InvokeAsync(location.RowKey));
        page.FindAll("fluent-dialog fluent-button").Single(b => b.TextContent.Trim() == "Save").Click();
        // The poll ends only when both the asset tag and the location are stored, because the save
        // is asynchronous.
        await ConfigPage.UntilAsync(async () => (await Storage.GetDevicesAsync(deviceRowKey: device.RowKey)).Single() is { } d && d.AssetTag == tag && d.LocationRowKey == location.RowKey);

        tab.Click("Rename");
        tab.Click("Update");
        tab.Click("Export");
        // All three effects are awaited together because each button's work finishes on its own
        // schedule.
        tab.WaitForAssertion(() =>
        {
            Assert.Contains("GET /api/TriggerDeviceRename", Sent);
            Assert.Contains("GET /api/TriggerDeviceUpdate", Sent);
            JSInterop.VerifyInvoke("triggerFileDownload");
        }, Wait);
        // The first argument is the file name and the second is a URL, which is fetched here with
        // a plain HttpClient.
        var download = JSInterop.VerifyInvoke("triggerFileDownload");
        Assert.EndsWith(".xlsx", (string)download.Arguments[0]!);
        var workbook = await new HttpClient().GetByteArrayAsync((string)download.Arguments[1]!);
        // An .xlsx file is a ZIP archive, so a real workbook starts with the ZIP signature "PK".
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(workbook, 0, 2));

        page.Dispose();
        // Clearing Sent makes Row wait for the reopened tab's own enrollment profiles request
        // instead of the earlier one.
        Sent.Clear();
        var row = Row((await this.OpenAsync<DevicesTab>("devices")).Tab, device).TextContent;
        Assert.Contains(location.DisplayName, row);
        Assert.Contains(tag, row);
    }

    [Fact]
    public async Task Cancelling_the_edit_dialog_saves_nothing()
    {
        var device = await JobData.DeviceAsync(JobData.NewId());
        var (page, tab) = await this.OpenAsync<DevicesTab>("devices");
        Row(tab, device).QuerySelector("fluent-button")!.Click();
        var dialog = page.WaitForComponent<EditDeviceDialog>(Wait);
        await dialog.InvokeAsync(() => dialog.FindComponents<FluentTextField>()[0].Instance.ValueChanged.InvokeAsync("CANCELLED"));

        page.FindAll("fluent-dialog fluent-button").Single(b => b.TextContent.Trim() == "Cancel").Click();

        page.WaitForState(() => page.FindComponents<EditDeviceDialog>().Count == 0, Wait);
        // The wait gives any late PATCH time to appear in Sent before its absence is asserted.
        await Task.Delay(1000);
        Assert.DoesNotContain("PATCH /devices", Sent);
        // DeviceAsync never sets an asset tag, so null means the cancelled value was not saved.
        Assert.Null((await Storage.GetDevicesAsync(deviceRowKey: device.RowKey)).Single().AssetTag);
    }

    [Fact]
    public void Device_update_without_a_back_end_url_warns_and_calls_nothing()
    {
        // An empty ConfigurationEntity gives the tab no back-end URL to call.
        State.Configuration = new ConfigurationEntity();
        // The toast provider is rendered next to the tab so that its warning has somewhere to
        // show.
        var page = Render(b =>
        {
            b.OpenComponent<FluentToastProvider>(0);
            b.CloseComponent();
            b.OpenComponent<DevicesTab>(1);
            b.CloseComponent();
        });

        page.FindComponent<DevicesTab>().Click("Update");

        page.WaitForAssertion(() => Assert.Contains("Failed to trigger a device update cycle!", page.Markup), Wait);
        Assert.DoesNotContain(Sent, s => s.Contains("/api/"));
    }

    /// <summary>
    /// The device's row, searched for by its serial once the tab has its data. The grid's virtualized rows can miss a
    /// search typed while they still load (under bUnit, with no browser to measure them), so the search is typed again.
    /// </summary>
    AngleSharp.Dom.IElement Row(IRenderedComponent<DevicesTab> tab, DeviceEntity device)
    {
        // The enrollment profiles request is taken as the sign that the tab has loaded its data.
        tab.WaitForAssertion(() => Assert.Contains("GET /integrations/enrollmentprofiles", Sent), Wait);
        // The loop's step clears the search field before each retry, so that setting the serial
        // again is a real change that triggers a new search.
        for (var until = DateTime.UtcNow + Wait; ; tab.Find("fluent-search").Change(string.Empty))
        {
            tab.Find("fluent-search").Change(device.SerialNumber);
            try
            {
                // Each try waits two seconds. The catch swallows a failure only before the overall
                // deadline, so after Wait the last failure propagates.
                tab.WaitForAssertion(() => Assert.Single(tab.FindAll("tr"), r => r.TextContent.Contains(device.SerialNumber)), TimeSpan.FromSeconds(2));
                return tab.FindAll("tr").Single(r => r.TextContent.Contains(device.SerialNumber));
            }
            catch (Bunit.Extensions.WaitForHelpers.WaitForFailedException) when (DateTime.UtcNow < until)
            {
            }
        }
    }
}
