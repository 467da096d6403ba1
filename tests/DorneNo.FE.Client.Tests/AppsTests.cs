/*
 * Drives the apps tab through bUnit against the test storage. The first test saves a hidden app
 * with no licences and finds it with the search box. It then turns on its approval switch, saves,
 * and waits until storage shows the flag. Next it checks the Update message, downloads the file
 * whose URL the Export button hands to "triggerFileDownload", and reads the first worksheet. The
 * second test blanks the back-end URL to get the failure message.
 */
using Bunit;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.ConfigTabs;
using DorneNo.FE.Client.Pages.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using OfficeOpenXml;

namespace DorneNo.FE.Client.Tests;

/// <summary>the app list (hidden and unlicensed too), an app's flags saved, app update triggered, export.</summary>
public class AppsTests : ClientTestContext
{
    [Fact]
    public async Task Admin_saves_a_hidden_apps_flags_triggers_an_update_and_exports_a_workbook_listing_it()
    {
        // A hidden app with a licence count of 0 is the case the list must still show, because the
        // list includes hidden and unlicensed apps.
        var app = new AppEntity(JobData.NewId()) { DisplayName = "Hidden " + JobData.NewId(), Publisher = "Test", IsHidden = true, LicenseCount = 0 };
        Assert.True(await Storage.SaveAppAsync(app));
        var (page, apps) = await this.OpenAsync<AppsTab>("apps");
        // Searching only makes sense once the configuration is loaded and cards have rendered.
        apps.WaitForState(() => apps.Instance.State.Configuration != null && apps.FindComponents<AppItemConfig>().Count > 0, Wait);
        await apps.Find("fluent-search").ChangeAsync(new() { Value = app.DisplayName });
        // Filtering can leave disposed cards among the found components, so only live ones count;
        // the unique display name should leave exactly one.
        var card = Assert.Single(apps.FindComponents<AppItemConfig>(), c => !c.IsDisposed);
        var approval = card.FindComponents<FluentSwitch>().Single(s => s.Instance.CheckedMessage == "Require approval");
        await card.InvokeAsync(() => approval.Instance.ValueChanged.InvokeAsync(true));
        // The second button on the card is taken as the save button, so this depends on the card's
        // button order.
        card.FindAll("fluent-button")[1].Click();
        // skipUnlicensedApps is false because the app has no licences; the check polls until the
        // saved flag is read back.
        await ConfigPage.UntilAsync(async () => (await Storage.GetAppsAsync(appRowKey: app.RowKey, skipUnlicensedApps: false)).Single().RequiresApproval);

        apps.Click("Update");
        page.WaitForAssertion(() => Assert.Contains("Triggered a backend update for apps!", page.Markup), Wait);

        apps.Click("Export");
        apps.WaitForState(() => JSInterop.Invocations.Any(i => i.Identifier == "triggerFileDownload"), Wait);
        // The second argument of the download call is the URL of the exported workbook.
        var url = (string)JSInterop.VerifyInvoke("triggerFileDownload").Arguments[1]!;
        using var workbook = new ExcelPackage(new MemoryStream(await new HttpClient().GetByteArrayAsync(url)));
        var sheet = workbook.Workbook.Worksheets.First();
        // Scans column 1 from row 1 to the sheet's last used row for the app's display name.
        Assert.Contains(Enumerable.Range(1, sheet.Dimension.End.Row), row => sheet.Cells[row, 1].Text == app.DisplayName);
    }

    [Fact]
    public async Task App_update_is_not_triggered_without_a_back_end_address()
    {
        var (page, apps) = await this.OpenAsync<AppsTab>("apps");
        // An empty back-end URL must make the update report failure.
        apps.Instance.State.Configuration.BESiteUrl = "";

        apps.Click("Update");

        page.WaitForAssertion(() => Assert.Contains("Failed to trigger a backend update for apps!", page.Markup), Wait);
    }
}
