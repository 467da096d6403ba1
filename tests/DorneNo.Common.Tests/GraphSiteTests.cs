/*
 * Checks the V1 client's SharePoint and OneDrive calls against the fixture. It covers site lookup,
 * folder listing, Excel worksheets, tables, rows and ranges, and upload into a nested OneDrive
 * folder. Assets and Workbook are public so that other test classes can reuse these ids.
 */
using Xunit;
using static DorneNo.Common.Tests.GraphFixture;

namespace DorneNo.Common.Tests;

/// <summary>SharePoint site, folder items, Excel workbook worksheets/tables/rows/ranges, OneDrive folder.</summary>
[Collection("Graph")]
public class GraphSiteTests(GraphFixture fx)
{
    public const string Assets = "fjordvik.sharepoint.example,a0000000-0000-0000-0000-000000000002,a1000000-0000-0000-0000-000000000002", Workbook = "item-devices-xlsx";

    [Fact]
    public async Task SiteAndFolderItems()
    {
        Assert.Equal("Fjordvik", (await fx.V1.GetSiteDetails())!.DisplayName);
        Assert.Equal(Assets, (await fx.V1.GetSiteDetails("Assets"))!.Id);
        // An unknown site name gives null.
        Assert.Null(await fx.V1.GetSiteDetails("Nope"));
        Assert.Equal("Devices.xlsx", Assert.Single(await fx.V1.GetFolderItemsForPathInSiteName("Assets", "Inventory")).Name);
    }

    [Fact]
    public async Task WorkbookWorksheetsTablesRowsAndRanges()
    {
        var sheet = Assert.Single((await fx.V1.GetWorkbookWorksheetsAsync(Assets, Workbook))!)!;
        Assert.Equal("Devices", sheet.Name);
        Assert.Equal("DeviceTable", Assert.Single((await fx.V1.GetWorkbookTablesAsync(Assets, Workbook))!)!.Name);
        Assert.Equal(3, (await fx.V1.GetWorkbookTableRowsAsync(Assets, Workbook)).Count);
        // Without a table name the call returns the rows of the only table. The lower-case
        // devicetable still matches DeviceTable, and an unknown table gives an empty list.
        Assert.Equal(3, (await fx.V1.GetWorkbookTableRowsAsync(Assets, Workbook, "devicetable")).Count);
        Assert.Empty(await fx.V1.GetWorkbookTableRowsAsync(Assets, Workbook, "Nope"));
        Assert.Equal("Devices!A1:D4", (await fx.V1.GetWorkbookRangeAsync(Assets, Workbook, sheet.Id!))!.Address);
        var manual = (await fx.V1.GetManualWorkbookRangeAsync(Assets, Workbook, sheet.Id!))!;
        // The four rows of A1:D4 span a header and three data rows. Values[1][1] is row 2, column
        // B.
        Assert.Equal((4, "A-1001"), (manual.RowCount, manual.Values[1][1].ToString()));
    }

    [Fact]
    public async Task OneDriveFolder_IsCreatedPieceByPiece()
    {
        // Uploading to a three-level path must create each folder under the previous one, starting
        // from the drive root.
        await fx.V1.OneDriveUploadLargeFile("report", "devices.xlsx", "/DorneNo/Reports/2025");
        var items = fx.List("drives/drive-ada/items");
        string? Parent(string name) => (string?)items.Single(i => (string?)i["name"] == name)["parentReference"]!["id"];
        Assert.Equal("item-ada-root", Parent("DorneNo"));
        Assert.Equal((string?)items.Single(i => (string?)i["name"] == "DorneNo")["id"], Parent("Reports"));
        Assert.Equal((string?)items.Single(i => (string?)i["name"] == "Reports")["id"], Parent("2025"));
    }
}
