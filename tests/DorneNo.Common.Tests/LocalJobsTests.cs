/*
 * Runs the library's storage-free jobs as a caller would and checks their exact output: Excel
 * export, group names and membership rules, localized request texts, alerts built from Graph
 * objects, the activation payload and service registration. Loc is resolved once from
 * AddElronoLocalization. In switches both thread cultures for one call and then restores them, so
 * culture-dependent checks do not leak into other tests. LocalRulesTests imports both helpers.
 * Every entity is built in memory, and only the registration test builds a service provider.
 */
using System.Globalization;
using DorneNo.Common.Entities;
using DorneNo.Common.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Graph.Models;
using OfficeOpenXml;
using Xunit;
using Beta = Microsoft.Graph.Beta.Models;

namespace DorneNo.Common.Tests;

/// <summary>Library jobs without storage, run as a caller runs them.</summary>
public class LocalJobsTests
{
    /// <summary>The localizer as a caller gets it: AddElronoLocalization, then IStringLocalizer&lt;SharedResource&gt;.</summary>
    public static IStringLocalizer Loc { get; } = new ServiceCollection().AddElronoLocalization().BuildServiceProvider()
        .GetRequiredService<IStringLocalizer<SharedResource>>();

    /// <summary>Runs f with the given (UI) culture and restores the thread's cultures.</summary>
    public static T In<T>(string culture, Func<T> f)
    {
        // Both cultures are saved as a pair, so finally restores exactly what the caller had, even
        // when the two differed.
        var (c, u) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        // One CultureInfo drives both formatting and resource lookup, so fr-CA yields the French
        // texts.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo(culture);
        // finally restores the cultures whether f returns or throws.
        try { return f(); }
        finally { (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (c, u); }
    }

    /// <summary>
    /// Reads the export back through EPPlus, so assertions see real cell text and typed values.
    /// </summary>
    private static ExcelWorksheet Sheet(byte[] bytes) => new ExcelPackage(new MemoryStream(bytes)).Workbook.Worksheets.First();

    // Excel export; the sync time is written in the chosen zone
    [Theory]
    [InlineData(null, "2024-01-15T12:00:00")]
    [InlineData("America/New_York", "2024-01-15T07:00:00")]
    public void ExportsDevicesAndAppsToExcel(string? zone, string synced)
    {
        // The second device has a location key that no location matches, and no sync time.
        var devices = new[]
        {
            new DeviceEntity { LocationRowKey = "l1", SerialNumber = "SN1", Platform = "iOS", LastSynced = new DateTimeOffset(2024, 1, 15, 12, 0, 0, TimeSpan.Zero) },
            new DeviceEntity { LocationRowKey = "gone", SerialNumber = "SN2" },
        };
        // Worked: 12:00 UTC stays 12:00 with no zone and becomes 07:00 in America/New_York (UTC−5
        // in January). Locations are joined by matching LocationRowKey to RowKey.
        var d = Sheet(devices.ToExportByteArray([new LocationEntity { RowKey = "l1", ShortCode = "AB1", DisplayName = "Abbey" }], zone));
        // Column layout: short code in column 1, location name in 2, serial in 4, sync time in 9
        // (header "Last Synced") and platform in 10.
        Assert.Equal(("Last Synced", "AB1", "Abbey", "SN1", synced, "iOS"), (d.Cells[1, 9].Text, d.Cells[2, 1].Text, d.Cells[2, 2].Text, d.Cells[2, 4].Text, d.Cells[2, 9].Text, d.Cells[2, 10].Text));
        // The unmatched device keeps its serial but gets empty short-code and sync cells.
        Assert.Equal(("", "SN2", ""), (d.Cells[3, 1].Text, d.Cells[3, 4].Text, d.Cells[3, 9].Text));
        // One row per entity over twelve columns, so the header plus two devices is A1:L3.
        Assert.Equal("A1:L3", d.Tables["Devices"].Address.Address);

        var apps = new[]
        {
            new AppEntity { DisplayName = "Maps", Price = 1.99, AppTokenRowKey = "t1", LicenseCount = 5, LicenseCountUsed = 7, RequiresApproval = true },
            new AppEntity { DisplayName = "Notes" },
        };
        var a = Sheet(apps.ToExportByteArray([new AppTokenEntity { RowKey = "t1", DisplayName = "North" }], zone));
        // Worked: 5 licenses with 7 used give −2 in column 11, so the value is count minus used
        // and may go negative. The token name is joined by AppTokenRowKey.
        Assert.Equal(("Token Name", "Maps", 1.99, true, "North", -2), (a.Cells[1, 8].Text, a.Cells[2, 1].Text, a.Cells[2, 2].GetValue<double>(), a.Cells[2, 5].GetValue<bool>(), a.Cells[2, 8].Text, a.Cells[2, 11].GetValue<int>()));
        // No price leaves a null value rather than zero, and no token leaves an empty token name.
        Assert.Equal(("Notes", null, ""), (a.Cells[3, 1].Text, a.Cells[3, 2].Value, a.Cells[3, 8].Text));
        Assert.Equal("A1:L3", a.Tables["Apps"].Address.Address);
    }

    // group names and dynamic membership rules
    [Fact]
    public void BuildsGroupNamesAndRules()
    {
        // " ab.1 " shows up as AB1 in every name, so it is trimmed, stripped of punctuation and
        // upper-cased.
        var location = new LocationEntity { ShortCode = " ab.1 " };
        Assert.Equal("Z-DG-AB1-All iOS Devices", location.GetIosDeviceGroupName());
        Assert.Equal("Z-SG-AB1-Field Tech Users", location.GetFieldTechGroupName());
        Assert.Equal("Z-DG-AB1-Grade 3 Devices", location.GetLocationGradeLevelDeviceGroupNameMappings()["Grade 3"]);
        Assert.Equal("Z-DG-AB1-All Makerspace Devices", location.GetLocationGradeLevelDeviceGroupNameMappings(enableExtendedGroups: true)["Makerspace"]);
        // Top-level names carry no location code; the prefix "x" is upper-cased and hyphenated.
        Assert.Equal("X-All Grade 1 Devices", new ConfigurationEntity { DeviceGroupNamePrefix = "x" }.GetTopLevelGradeLevelDeviceGroupNameMappings()["Grade 1"]);
        // Without a short code no name is built, and ElronoException is thrown.
        Assert.Throws<ElronoException>(() => new LocationEntity().GetIosDeviceGroupName());

        AppTokenEntity[] tokens = [new() { RowKey = "t1", DisplayName = "North Campus" }];
        var app = new AppEntity { DisplayName = "Maps: City (Pro)", AppTokenRowKey = "t1", Platform = "macOS" };
        // Worked: "Maps: City (Pro)" loses its colon and parentheses, and macOS is labelled Mac.
        // The lone token contributes its upper-cased first word, NORTH.
        Assert.Equal("Z-AG-NORTH-Mac-Install-Maps City Pro", app.GetInstallGroupName(tokens));
        Assert.Equal("Z-AG-NORTH-Mac-Remove-Maps City Pro", app.GetRemoveGroupName(tokens));
        // A Graph IosVppApp finds the token through VppTokenId and gets the same naming scheme.
        Assert.Equal("Z-AG-NORTH-iOS-Install-Maps", new Beta.IosVppApp { DisplayName = "Maps", VppTokenId = "t1" }.GetInstallGroupName(tokens));

        // The lower-case prefix with its own trailing hyphen still yields "Z-DG-AB1-", so no
        // hyphen is doubled.
        var mapping = new LocationEntity { ShortCode = "ab1", MacDeviceGroupId = "g1" }.ToDynamicGroupMapping(new ConfigurationEntity { DeviceGroupNamePrefix = "z-dg-" });
        Assert.Equal(("Z-DG-AB1-All Mac Devices", "g1"), (mapping.MacGroupName, mapping.MacGroupId));
        Assert.Equal("(device.displayName -startsWith \"AB1\") -and ((device.deviceOSType -eq \"macOS\") -or (device.deviceOSType -eq \"OS X\") -or (device.deviceOSType -eq \"MacMDM\"))", mapping.MacGroupRule);
    }

    // localized statuses and summaries through the registered localizer (English and French)
    [Fact]
    public void LocalizesStatusesAndSummaries()
    {
        var request = new DeployRequestEntity { Status = "DeploymentCompleted", Action = "Remove" };
        Assert.Equal("Completed", In("en-US", () => request.GetLocalizedStatus(Loc)));
        Assert.Equal("Terminé", In("fr-CA", () => request.GetLocalizedStatus(Loc)));
        // The counts come from the arguments, 2 apps and 3 devices, and the Remove action picks
        // the verb.
        Assert.Equal("You asked to remove 2 apps from 3 device(s).", In("en-US", () => request.GetLocalizedSummaryForCurrentUser(Loc, 2, 3)));

        var app = new AppEntity { DisplayName = "Maps", DisplayNameFr = "Cartes", Price = 2 };
        var requestor = new UserEntity { DisplayName = "Ann", Upn = "ann@x.org" };
        Assert.Equal("[Ann](mailto:ann@x.org) is requesting to install paid app Maps, targeting 4 device(s).",
            In("en-US", () => new DeployRequestEntity { Action = "Install" }.GetLocalizedSummary(app, requestor, 4, Loc)));
        // Under fr-CA only the app name switches to DisplayNameFr; the expected wording stays
        // English.
        Assert.Equal("You asked to add Cartes app(s) (3 license(s) per app) to the catalog.",
            In("fr-CA", () => new PurchaseRequestEntity { ProcurementQuantity = 3 }.GetLocalizedSummaryForCurrentUser(app, Loc)));
    }

    // alerts and notifications from Graph objects
    [Fact]
    public void BuildsAndUpdatesAlertAndItsNotification()
    {
        // The extra hour keeps the whole-day count at 10 despite the moments that pass before the
        // alert is built.
        var cert = new Beta.ApplePushNotificationCertificate { Id = "c1", CertificateSerialNumber = "SER", ExpirationDateTime = DateTimeOffset.UtcNow.AddDays(10).AddHours(1) };
        var alert = In("en-US", () => cert.BuildAlertEntity(Loc));
        // The issue id embeds the expiry date, so a new expiry date gives a new issue id.
        Assert.Equal(($"APNSEXP_c1_{cert.ExpirationDateTime:yyyy-MM-dd}", "c1", "ApplePushNotificationCertificate"), (alert.IssueId, alert.SourceItemId, alert.SourceItemType));
        Assert.Equal("Apple MDM Push Certificate is expiring in 10 day(s)", alert.Title);
        Assert.StartsWith("Apple MDM Push Certificate with serial number SER is expiring in 10 day(s) (", alert.Message);

        cert.ExpirationDateTime = DateTimeOffset.UtcNow.AddDays(-2);
        // UpdateAlert recomputes the title from the certificate's current expiry.
        Assert.Equal("Apple MDM Push Certificate is expired", In("en-US", () => alert.UpdateAlert(Loc, cert)).Title);

        var issue = new ServiceHealthIssue { Id = "EX1", Title = "Mail down", ImpactDescription = "No mail", IsResolved = true };
        var health = issue.BuildAlertEntity(Loc);
        Assert.Equal(("EX1", "Mail down", "No mail", true), (health.IssueId, health.Title, health.Message, health.IsResolved));

        // The notification points back at its source through the type name and RowKey.
        var notification = health.BuildNewNotificationEntity();
        Assert.Equal(("Alert", "AlertEntity", health.RowKey), (notification.NotificationType, notification.SourceEntityType, notification.SourceRowKey));
    }

    // activation/usage payload
    [Fact]
    public void BuildsActivationPayload()
    {
        var now = DateTimeOffset.UtcNow;
        // TotalDeviceCount=7 comes from LatestTotalDeviceRecordCount, not from the three devices
        // passed.
        var configuration = new ConfigurationEntity { CustomerId = "c", SubscriptionId = "s", DeploymentApproverEmail = "dep@x.org", LatestTotalDeviceRecordCount = 7, FEVersion = "1.2" };
        // RootDomain is the IsInitial domain even though it is listed second. The 11-digit phone
        // number is formatted as +1 (area) exchange-line.
        var org = new Organization
        {
            Id = "tenant", DisplayName = "School", CountryLetterCode = "CA", BusinessPhones = ["15555550100"],
            VerifiedDomains = [new() { Name = "x.org", IsInitial = false }, new() { Name = "x.onmicrosoft.com", IsInitial = true }],
        };
        // Worked: there are two DEP iOS devices, and only the appleBulkWithoutUser one counts as
        // shared. The device last synced 200 days ago drops out of the active counts, and the
        // Windows device gives the AutoPilot counts.
        DeviceEntity[] devices =
        [
            new() { IsDepEnrolled = true, Platform = "iOS", EnrollmentType = "appleBulkWithoutUser", LastSynced = now },
            new() { IsDepEnrolled = true, Platform = "iOS", LastSynced = now.AddDays(-200) },
            new() { Platform = "Windows", LastSynced = now },
        ];
        // Worked: tokens t1 and t2 give AppTokenCount=2. The 100-day-old app is inactive, so the 2
        // active apps share bundle b1 and give UniqueActiveAppCount=1.
        AppEntity[] apps = [new() { BundleId = "b1", AppTokenRowKey = "t1", Timestamp = now }, new() { BundleId = "b1", AppTokenRowKey = "t2", Timestamp = now }, new() { BundleId = "b2", Timestamp = now.AddDays(-100) }];

        var r = configuration.BuildActivationRequestForDorneNo(org, devices, apps, [new UserEntity()], [], [new DeployRequestEntity()], []);
        Assert.Equal(("DorneNo", "c", "s", "tenant"), (r.ProductName, r.CustomerId, r.SubscriptionId, r.TenantId));
        Assert.Equal(("x.onmicrosoft.com", "+1 (555) 555-0100", "CA", "dep@x.org", "School"), (r.ContactDetails.RootDomain, r.ContactDetails.ContactPhone, r.ContactDetails.Country, r.ContactDetails.EmailAddress, r.ContactDetails.OrganizationName));
        var expected = "FEVersion=1.2 UserCount=1 LocationCount=0 AppTokenCount=2 TotalAppCount=3 TotalActiveAppCount=2 UniqueActiveAppCount=1 TotalDeviceCount=7 TotalDepIosDeviceCount=2 "
            + "TotalDepIosSharedDeviceCount=1 TotalAutoPilotDeviceCount=1 ActiveDepIosDeviceCount=1 ActiveDepIosSharedDeviceCount=1 ActiveAutoPilotDeviceCount=1 DeploymentRequestCount=1 PurchaseRequestCount=0";
        // Each key=value pair is checked by key as a string, and extra payload keys are not
        // rejected.
        Assert.All(expected.Split(' '), kv => Assert.Equal(kv.Split('=')[1], r.UsageDetails[kv.Split('=')[0]]));

        // The legacy builder takes counts directly: 5 lands in DepDeviceCount and 3 in
        // PurchaseRequestCount.
        var legacy = configuration.BuildActivationRequestForDorneNoLegacy(org, 5, 1, 2, 3);
        Assert.Equal(("tenant", "5", "3"), (legacy.TenantId, legacy.UsageDetails["DepDeviceCount"], legacy.UsageDetails["PurchaseRequestCount"]));
    }

    // registration: one provider gives the storage service and the localizer
    [Fact]
    public void RegistrationResolvesStorageAndLocalizer()
    {
        // An empty configuration is enough for registration and resolution to succeed.
        var provider = new ServiceCollection().AddSingleton<IConfiguration>(new ConfigurationBuilder().Build()).AddElronoServices().BuildServiceProvider();
        using var scope = provider.CreateScope();
        Assert.IsType<AzureStorageService>(scope.ServiceProvider.GetRequiredService<IAzureStorageService>());
        // The same provider's localizer resolves InProgressText under en-US.
        Assert.Equal("In Progress", In("en-US", () => scope.ServiceProvider.GetRequiredService<IStringLocalizer<SharedResource>>()["InProgressText"].Value));
    }
}
