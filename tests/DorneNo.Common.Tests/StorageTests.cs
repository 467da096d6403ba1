/*
 * Exercises IAzureStorageService against the storage emulator, covering: start-up of tables,
 * containers, queues and CORS; start from a SAS; saving, finding, paging, backing up and deleting
 * each entity kind; the request queues; notification sources; copying from another account; and
 * blob upload. Every test in the Storage collection uses the service s taken from the shared
 * StorageFixture, so rows from other tests sit in the same tables. Counts are therefore compared
 * against a starting value or narrowed by filters on keys made for the test. Emulator, Source,
 * Create and Id come from the fixture through the static import.
 */
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Queues;
using DorneNo.Common.Entities;
using DorneNo.Common.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static DorneNo.Common.Tests.StorageFixture;

namespace DorneNo.Common.Tests;

/// <summary>Library jobs of IAzureStorageService against Azurite.</summary>
[Collection("Storage")]
public class StorageTests(StorageFixture fx)
{
    /// <summary>
    /// The origin whose CORS rule start-up is expected to rewrite.
    /// </summary>
    private const string Origin = "https://*.azurewebsites.net";
    /// <summary>
    /// The fixture's started service, shared by every test here.
    /// </summary>
    private readonly IAzureStorageService s = fx.Storage;

    // storage start
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public async Task Start_CreatesTablesContainersQueuesAndCors(int way)
    {
        // The logs table, the backups container and a stale CORS rule are set up first, so each
        // start path must recreate or fix them rather than find them already right.
        var tables = new TableServiceClient(Emulator);
        await tables.DeleteTableAsync("logs");
        await new BlobServiceClient(Emulator).GetBlobContainerClient("backups").DeleteIfExistsAsync();
        var props = (await tables.GetPropertiesAsync()).Value;
        // Any rule for this origin is removed and a GET-only one is added. The later single PATCH
        // rule then proves start-up replaced it instead of adding a second.
        props.Cors.Where(c => c.AllowedOrigins == Origin).ToList().ForEach(c => props.Cors.Remove(c));
        props.Cors.Add(new TableCorsRule(Origin, "GET", "*", "*", 10));
        await tables.SetPropertiesAsync(props);

        var started = Create(Emulator);
        // The three start paths: environment async, environment sync, and InitializeAsync on the
        // concrete class.
        if (way == 0) await started.InitializeFromEnvironmentAsync();
        else if (way == 1) started.InitializeFromEnvironment();
        else await ((AzureStorageService)started).InitializeAsync();

        Assert.True(started.IsInitialized);
        Assert.Contains(tables.Query(t => t.Name == "logs"), t => t.Name == "logs");
        var blobs = new BlobServiceClient(Emulator);
        // backups must stay private, while webpackages allows public blob reads.
        Assert.Equal(PublicAccessType.None, (await blobs.GetBlobContainerClient("backups").GetAccessPolicyAsync()).Value.BlobPublicAccess);
        Assert.Equal(PublicAccessType.Blob, (await blobs.GetBlobContainerClient("webpackages").GetAccessPolicyAsync()).Value.BlobPublicAccess);
        // Start-up also creates both request queues.
        Assert.True(await new QueueClient(Emulator, "newdeploymentrequests").ExistsAsync());
        Assert.True(await new QueueClient(Emulator, "pendingpurchaserequests").ExistsAsync());
        // Exactly one rule remains for the origin, and it now allows PATCH.
        Assert.Contains("PATCH", Assert.Single((await tables.GetPropertiesAsync()).Value.Cors, c => c.AllowedOrigins == Origin).AllowedMethods);
    }

    [Fact]
    public async Task Start_WithoutConnectionOrLiveSas_StaysUninitialized()
    {
        // Create gets null for the connection string, and the service then stays uninitialized.
        var none = Create(null);
        await none.InitializeFromEnvironmentAsync();
        Assert.False(none.IsInitialized);
        // While uninitialized, queries return empty results and SAS generation returns a null
        // value instead of throwing.
        Assert.Empty(await none.GetLocationsAsync());
        Assert.Null(none.GenerateTableSasUriForWebClient().Value);

        var sas = s.GenerateTableSasUriForWebClient();
        // A SAS only 30 seconds from expiry is not used to start, so the service remains
        // uninitialized.
        await none.InitializeTableClientFromSasUriAsync(new AzureSasResponse { Value = sas.Value, ExpiryDateTime = DateTimeOffset.UtcNow.AddSeconds(30) });
        Assert.False(none.IsInitialized);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Sas_WebClientStartsFromGeneratedSas(bool async)
    {
        var sas = s.GenerateTableSasUriForWebClient();
        // A second call returns the same SAS, so it is reused rather than regenerated.
        Assert.Equal(sas.Value, s.GenerateTableSasUriForWebClient().Value);
        // Its expiry falls between 90 minutes and two hours from now.
        Assert.InRange(sas.ExpiryDateTime!.Value, DateTimeOffset.UtcNow.AddMinutes(90), DateTimeOffset.UtcNow.AddHours(2));

        var calls = 0;
        // The named HttpClient "tableClient" gets a counting handler, to prove the SAS-started
        // client sends through it.
        var web = Create(null, services => services.AddHttpClient("tableClient").AddHttpMessageHandler(() => new Counting(() => calls++)));
        if (async) await web.InitializeTableClientFromSasUriAsync(sas);
        else web.InitializeTableClientFromSasUri(sas);

        Assert.True(web.IsInitialized);
        // A location saved through the SAS-started client must be readable through the fixture's
        // service.
        var location = new LocationEntity("sas" + Id(), "Through SAS");
        Assert.True(await web.SaveLocationAsync(location));
        Assert.Single(await s.GetLocationsAsync(location.RowKey));
        // A nonzero count shows the save went through the named client's pipeline.
        Assert.NotEqual(0, calls);
    }

    /// <summary>
    /// Handler that runs the callback for every request, then passes the request on unchanged.
    /// </summary>
    private sealed class Counting(Action count) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            count();
            return base.SendAsync(request, cancellationToken);
        }
    }

    // apps, tags, tokens and assignments
    [Fact]
    public async Task Apps_SaveListFindPageAndBackup()
    {
        var token = Id();
        // LicenseCount runs 0, 1, 2, so only the first app is unlicensed.
        var apps = Enumerable.Range(0, 3).Select(i => new AppEntity(Id()) { DisplayName = $"Zeta{token} {i}", DisplayNameFr = $"Zeta{token} fr", Platform = "iOS", LicenseCount = i, AppTokenRowKey = token }).ToList();
        Assert.True(await s.SaveAppListAsync(apps));

        // Unlicensed apps are skipped by default, giving 2 of 3; turning that off returns all 3.
        Assert.Equal(2, (await s.GetAppsAsync(appTokenRowKey: token)).Count);
        Assert.Equal(3, (await s.GetAppsAsync(appTokenRowKey: token, skipUnlicensedApps: false)).Count);
        // Display-name search ignores case ("ZETA" matches "Zeta") and still skips the unlicensed
        // app.
        Assert.Equal(2, (await s.GetAppsAsync(platform: "iOS", displayName: "ZETA" + token)).Count);
        // The platform filter excludes all three iOS apps, even with unlicensed apps included.
        Assert.Empty(await s.GetAppsAsync(platform: "Mac", displayName: "zeta" + token, skipUnlicensedApps: false));
        // A row-key lookup returns the unlicensed app despite the default filter.
        Assert.Equal("iOS", Assert.Single(await s.GetAppsAsync(apps[0].RowKey)).Platform);

        // Paging by two: the first page holds two, its continuation token fetches the last one,
        // and the final page has no token.
        var first = await s.GetAppsPageAsync(appTokenRowKey: token, skipUnlicensedApps: false, maxPageSize: 2);
        Assert.Equal(2, first!.Values.Count);
        var next = await s.GetAppsPageAsync(appTokenRowKey: token, skipUnlicensedApps: false, continuationToken: first.ContinuationToken, maxPageSize: 2);
        Assert.Single(next!.Values);
        Assert.Null(next.ContinuationToken);
        // Paged display-name search also skips the unlicensed app by default.
        Assert.Equal(2, (await s.GetAppsPageAsync(displayName: "zeta" + token))!.Values.Count);

        apps[0].DisplayName = "Backed up";
        // The backup stores the current display name, lower-cased, in DisplayNameSearchable.
        Assert.True(await s.BackupAppAsync(apps[0]));
        Assert.Equal("backed up", Assert.Single(await s.GetBackupAppsAsync(apps[0].RowKey, false)).DisplayNameSearchable);
    }

    [Fact]
    public async Task AppTagsTokensAndAssignments_SaveFindDelete()
    {
        string app = Id(), location = Id();
        var tag = new AppTagEntity("games " + Id());
        Assert.True(await s.SaveAppTagAsync(tag));
        // A tag is found by name; its assignment is found by tag, by its own row key and by app.
        Assert.Single(await s.GetAppTagsAsync(tagName: tag.DisplayName));
        var tagAssignment = new AppTagAssignmentEntity(app, tag.RowKey);
        Assert.True(await s.SaveAppTagAssignmentAsync(tagAssignment));
        Assert.Single(await s.GetAppTagAssignmentsAsync(tagRowKey: tag.RowKey));
        Assert.Single(await s.GetAppTagAssignmentsAsync(assignmentRowKey: tagAssignment.RowKey));
        Assert.Single(await s.GetAppTagAssignmentsAsync(appRowKey: app));

        var appToken = new AppTokenEntity(Id()) { DisplayName = "School VPP", ExpirationDateTime = DateTimeOffset.UtcNow.AddDays(30) };
        Assert.True(await s.SaveAppTokenAsync(appToken));
        // The token is found by TokenId.
        Assert.Equal("School VPP", Assert.Single(await s.GetAppTokensAsync(appToken.TokenId)).DisplayName);
        var tokenAssignment = new AppTokenLocationAssignmentEntity(appToken.RowKey, location);
        // A token-location assignment is found by token, by location and by its own row key.
        Assert.True(await s.SaveAppTokenLocationAssignmentEntityAsync(tokenAssignment));
        Assert.Single(await s.GetAppTokenLocationAssignmentsAsync(appTokenRowKey: appToken.RowKey));
        Assert.Single(await s.GetAppTokenLocationAssignmentsAsync(locationRowKey: location));
        Assert.Single(await s.GetAppTokenLocationAssignmentsAsync(assignmentRowKey: tokenAssignment.RowKey));
        var appAssignment = new AppLocationAssignmentEntity(app, location);
        Assert.True(await s.SaveAppLocationAssignmentEntityAsync(appAssignment));
        Assert.Single(await s.GetAppLocationAssignmentsAsync(locationRowKey: location));
        Assert.Single(await s.GetAppLocationAssignmentsAsync(assignmentRowKey: appAssignment.RowKey));

        // Each delete returns true, and the lookups afterwards come back empty.
        Assert.True(await s.DeleteAppTagAssignmentAsync(tagAssignment));
        Assert.True(await s.DeleteAppTagAsync(tag));
        Assert.True(await s.DeleteAppTokenLocationAssignmentAsync(tokenAssignment));
        Assert.True(await s.DeleteAppLocationAssignmentAsync(appAssignment));
        Assert.Empty(await s.GetAppTagsAsync(tag.RowKey));
        Assert.Empty(await s.GetAppTagAssignmentsAsync(appRowKey: app));
        Assert.Empty(await s.GetAppTokenLocationAssignmentsAsync(locationRowKey: location));
        Assert.Empty(await s.GetAppLocationAssignmentsAsync(appRowKey: app));
    }

    // devices, groups, tags, assignments, enrollment profiles
    [Fact]
    public async Task Devices_SaveFindPageCountDelete()
    {
        var location = Id();
        // Other tests write devices to the same table, so the count is compared against this
        // starting value.
        var before = await s.GetDeviceCountAsync();
        var devices = Enumerable.Range(0, 3).Select(i => new DeviceEntity(Id()) { DisplayName = $"Lab{location}-{i}", SerialNumber = $"sn{location}{i}", Platform = "Windows", LocationRowKey = location }).ToList();
        foreach (var device in devices) Assert.True(await s.SaveDeviceAsync(device));

        // The check is for at least three more, not exactly three, for the same reason.
        Assert.True(await s.GetDeviceCountAsync() >= before + 3);
        Assert.Equal(3, (await s.GetDevicesAsync(locationRowKey: location)).Count);
        Assert.Equal(devices[1].RowKey, Assert.Single(await s.GetDevicesAsync(serialNumber: $"sn{location}1")).RowKey);
        // The display-name filter ignores case and also matches serial numbers, as the next line
        // shows with the third serial.
        Assert.Equal(3, (await s.GetDevicesAsync(displayName: "LAB" + location)).Count);
        Assert.Single(await s.GetDevicesAsync(displayName: $"SN{location}2"));
        // Asking for only DisplayName still returns that property's value.
        var named = Assert.Single(await s.GetDevicesAsync(devices[0].RowKey, properties: ["DisplayName"]));
        Assert.Equal(devices[0].DisplayName, named.DisplayName);

        // Device paging by two returns two rows, then the one left.
        var first = await s.GetDevicesPageAsync(locationRowKey: location, maxPageSize: 2);
        Assert.Equal(2, first!.Values.Count);
        var next = await s.GetDevicesPageAsync(locationRowKey: location, continuationToken: first.ContinuationToken, maxPageSize: 2);
        Assert.Single(next!.Values);
        Assert.Equal(3, (await s.GetDevicesPageAsync(displayName: "lab" + location))!.Values.Count);
        // The platform filter excludes the Windows devices.
        Assert.Empty((await s.GetDevicesPageAsync(platform: "iOS", displayName: "sn" + location))!.Values);

        Assert.True(await s.DeleteDeviceAsync(devices[0]));
        Assert.Empty(await s.GetDevicesAsync(devices[0].RowKey));
    }

    [Fact]
    public async Task Devices_ValidateExistingAndListSaveKeepOneRowPerDevice()
    {
        var managedId = Id();
        // The stored device is placed in partition iOS.
        var stored = new DeviceEntity(managedId) { PartitionKey = "iOS", Platform = "iOS", SerialNumber = "dmp" + managedId };
        Assert.True(await s.SaveDeviceAsync(stored));
        // A second entity for the same managed device id, saved with validateExisting, updates the
        // stored row, leaving one row with the new name.
        var again = new DeviceEntity(managedId) { Platform = "iOS", DisplayName = "Renamed" };
        Assert.True(await s.SaveDeviceAsync(again, validateExisting: true));
        Assert.Equal("Renamed", Assert.Single(await s.GetDevicesAsync(managedDeviceId: managedId)).DisplayName);

        var moved = new DeviceEntity(Id()) { Platform = "Android", SerialNumber = "mv" + managedId };
        var plain = new DeviceEntity(Id()) { SerialNumber = "pl" + managedId };
        Assert.True(await s.SaveDeviceAsync(moved));
        // Saving a list that includes an already stored device keeps one row, in the partition
        // named by its platform.
        Assert.True(await s.SaveDeviceListAsync([moved, plain]));
        Assert.Equal("Android", Assert.Single(await s.GetDevicesAsync(moved.RowKey)).PartitionKey);
        Assert.Single(await s.GetDevicesAsync(moved.RowKey, platforms: ["Android"]));
        // A device without a platform is still saved and found.
        Assert.Single(await s.GetDevicesAsync(plain.RowKey));
        // When one list holds two entities for the same row, the later one wins.
        Assert.True(await s.SaveDeviceListAsync([plain, new DeviceEntity(plain.ManagedDeviceId) { PartitionKey = plain.PartitionKey, RowKey = plain.RowKey, DisplayName = "Last copy" }]));
        Assert.Equal("Last copy", Assert.Single(await s.GetDevicesAsync(plain.RowKey)).DisplayName);
    }

    [Fact]
    public async Task Devices_BackupAndRestoreRoundTrip()
    {
        var device = new DeviceEntity(Id()) { SerialNumber = "bk" + Id(), DisplayName = "Backup me" };
        Assert.True(await s.SaveDeviceAsync(device));
        Assert.True(await s.BackupDeviceTableAsync());
        // Backup lookup by serial uses the lower-cased serial number.
        Assert.Single(await s.GetBackupDevicesAsync(serialNumber: device.SerialNumber.ToLowerInvariant()));
        Assert.True(await s.DeleteDeviceAsync(device));

        // Restore brings the deleted device back with its stored name.
        Assert.True(await s.RestoreDeviceTableAsync());
        Assert.Equal("Backup me", Assert.Single(await s.GetDevicesAsync(device.RowKey)).DisplayName);

        var single = new DeviceEntity(Id()) { SerialNumber = "one" };
        // A single device can be backed up without a table backup and found by ManagedDeviceId.
        Assert.True(await s.BackupDeviceAsync(single));
        Assert.Single(await s.GetBackupDevicesAsync(single.ManagedDeviceId));
    }

    [Fact]
    public async Task DeviceGroupsTagsAssignmentsAndProfiles_SaveFindDelete()
    {
        string owner = Id(), device = Id();
        // Two groups for one location owner, the second typed Classroom.
        var groups = new[] { new DeviceGroupEntity("Grade 5", owner, DeviceGroupOwnerType.Location), new DeviceGroupEntity("Room 12", owner, DeviceGroupOwnerType.Location) { GroupType = DeviceGroupType.Classroom } };
        foreach (var group in groups) Assert.True(await s.SaveDeviceGroupAsync(group));
        Assert.Equal(2, (await s.GetDeviceGroupsAsync(ownerRowKey: owner)).Count);
        // Row key and owner together narrow the result to one group.
        Assert.Equal("Room 12", Assert.Single(await s.GetDeviceGroupsAsync(groups[1].RowKey, ownerRowKey: owner)).Name);

        var groupAssignment = new DeviceGroupAssignmentEntity(device, groups[0].RowKey);
        Assert.True(await s.SaveDeviceGroupAssignmentAsync(groupAssignment));
        Assert.Single(await s.GetDeviceGroupAssignmentsAsync(groupRowKey: groups[0].RowKey));
        Assert.Single(await s.GetDeviceGroupAssignmentsAsync(groupAssignment.RowKey));
        Assert.True(await s.DeleteDeviceGroupAssignmentAsync(groupAssignment));
        Assert.Empty(await s.GetDeviceGroupAssignmentsAsync(deviceRowKey: device));

        var tag = new DeviceTagEntity("Loaner " + Id());
        Assert.True(await s.SaveDeviceTagAsync(tag));
        // Looking up by row key with the upper-cased name still finds the tag, so name matching
        // ignores case.
        Assert.Single(await s.GetDeviceTagsAsync(tag.RowKey, tag.DisplayName.ToUpperInvariant()));
        var tagAssignment = new DeviceTagAssignmentEntity(device, tag.RowKey);
        Assert.True(await s.SaveDeviceTagAssignmentAsync(tagAssignment));
        Assert.Single(await s.GetDeviceTagAssignmentsAsync(tagRowKey: tag.RowKey));
        Assert.Single(await s.GetDeviceTagAssignmentsAsync(tagAssignment.RowKey));
        Assert.True(await s.DeleteDeviceTagAssignmentAsync(tagAssignment));
        Assert.True(await s.DeleteDeviceTagAsync(tag));
        Assert.Empty(await s.GetDeviceTagsAsync(tag.RowKey));

        // Deleting the group list removes both of the owner's groups.
        Assert.True(await s.DeleteDeviceGroupList(groups));
        Assert.Empty(await s.GetDeviceGroupsAsync(ownerRowKey: owner));

        // The profile is read back by row key with its name intact.
        var profile = new EnrollmentProfileEntity(Id()) { Name = "Cart iPads", DeviceNameFormat = "{{SERIAL}}" };
        Assert.True(await s.SaveEnrollmentProfileAsync(profile));
        Assert.Equal("Cart iPads", Assert.Single(await s.GetEnrollmentProfileAsync(profile.RowKey)).Name);
    }

    // configuration, config items, locations, asset-management systems, scope tags, users
    [Fact]
    public async Task Configuration_SaveAndReadPerTenant()
    {
        var tenant = Guid.NewGuid().ToString();
        // An unknown tenant yields a fresh configuration keyed by the tenant id, not null.
        var fresh = await s.GetConfigurationAsync(tenant);
        Assert.Equal(tenant, fresh.RowKey);
        fresh.AdminGroupId = "admins";
        fresh.TimezoneId = "America/Toronto";
        // After saving, a second read returns the changed admin group and time zone.
        Assert.True(await s.SaveConfigurationAsync(fresh));
        var read = await s.GetConfigurationAsync(tenant);
        Assert.Equal("admins", read.AdminGroupId);
        Assert.Equal("America/Toronto", read.TimezoneId);

        var item = new ConfigItemEntity(tenant) { Name = "MaxDevices", Value = 25 };
        Assert.True(await s.SaveConfigItemAsync(item));
        // Config items are found by name ignoring case, and GetSettingValue returns the value
        // typed as int.
        Assert.Equal(25, Assert.IsType<int>((await s.GetConfigItemAsync("MAXDEVICES", tenant)).GetSettingValue()));
        Assert.Equal(25, Assert.Single(await s.GetConfigItemsAsync(tenant)).Value);
    }

    [Fact]
    public async Task Configuration_TemporaryRowsAreRefused()
    {
        // Row keys starting with temp_ are refused on save.
        var temp = new ConfigurationEntity("temp_" + Id()) { AdminGroupId = "admins" };
        Assert.False(await s.SaveConfigurationAsync(temp));
        // Nothing was stored, so the read returns a fresh configuration without the admin group.
        Assert.Null((await s.GetConfigurationAsync(temp.RowKey)).AdminGroupId);
        // The uninitialized service's default configuration has a temp_ row key, which the save
        // rule above refuses.
        Assert.StartsWith("temp_", (await Create(null).GetConfigurationAsync()).RowKey);
    }

    [Fact]
    public async Task LocationsAssetSystemsScopeTagsAndUsers_SaveFindDelete()
    {
        var location = new LocationEntity("loc" + Id(), "North School");
        Assert.True(await s.SaveLocationAsync(location));
        // Location lookup by short code ignores case.
        Assert.Equal("North School", Assert.Single(await s.GetLocationsAsync(locationShortCode: location.ShortCode.ToLowerInvariant())).DisplayName);
        Assert.True(await s.DeleteLocationAsync(location));
        Assert.Empty(await s.GetLocationsAsync(location.RowKey));

        // The first call's result is discarded; the checks run on a second call, which must
        // include the default systems.
        await s.GetAssetManagementSystemsAsync();
        var defaults = await s.GetAssetManagementSystemsAsync();
        // Default systems are present and are matched by their lower-case system names.
        Assert.Equal("TOPdesk", defaults.First(a => a.SystemName == "topdesk").DisplayName);
        Assert.Contains(defaults, a => a.SystemName == "intune");
        var system = new AssetMgmtSystemEntity("Snipe" + Id(), "Snipe-IT") { ApiUrl = "http://127.0.0.1:9/api" };
        Assert.True(await s.SaveAssetManagementSystemAsync(system));
        // System-name lookup ignores case.
        Assert.Single(await s.GetAssetManagementSystemsAsync(assetMgmtSystemName: system.SystemName.ToUpperInvariant()));
        Assert.Single(await s.GetAssetManagementSystemsAsync(system.RowKey));

        var scopeTag = new ScopeTagEntity("North" + Id()) { TagId = 7 };
        Assert.True(await s.SaveScopeTagAsync(scopeTag));
        // Scope tags are found by display name and keep their numeric TagId.
        Assert.Equal(7, Assert.Single(await s.GetScopeTagsAsync(tagName: scopeTag.DisplayName)).TagId);
        Assert.True(await s.DeleteScopeTagAsync(scopeTag));
        Assert.Empty(await s.GetScopeTagsAsync(scopeTag.RowKey));

        var upn = $"teacher{Id()}@school.example";
        var user = new UserEntity(upn) { Email = upn, Upn = upn, DisplayName = "Teacher" };
        Assert.True(await s.SaveUserAsync(user));
        // User lookup by id ignores case, and the positional lookup with the UPN finds the same
        // user.
        Assert.Single(await s.GetUsersAsync(userId: upn.ToUpperInvariant()));
        Assert.Single(await s.GetUsersAsync(upn));
    }

    // The name and app filters return only their matching rows.
    [Fact]
    public async Task Lookups_ByDisplayNameAndAppReturnOnlyTheirRows()
    {
        var name = "Named " + Id();
        LocationEntity location = new("n" + Id(), name), other = new("o" + Id(), "Other");
        Assert.True(await s.SaveLocationAsync(location) && await s.SaveLocationAsync(other));
        // Of two saved locations, only the one with the matching display name is returned.
        Assert.Equal(location.RowKey, Assert.Single(await s.GetLocationsAsync(displayName: name)).RowKey);

        EnrollmentProfileEntity profile = new(Id()) { Name = name }, otherProfile = new(Id()) { Name = "Other" };
        Assert.True(await s.SaveEnrollmentProfileAsync(profile) && await s.SaveEnrollmentProfileAsync(otherProfile));
        // The same holds for enrollment profiles found by name.
        Assert.Equal(profile.RowKey, Assert.Single(await s.GetEnrollmentProfileAsync(displayName: name)).RowKey);

        string request = Id(), app = Id();
        // Three statuses: the wanted request and app, the same request with another app, and
        // another request with the same app.
        foreach (var status in new DeployRequestAppStatusEntity[] { new(request, app), new(request, Id()), new(Id(), app) })
        {
            Assert.True(await s.SaveDeploymentRequestAppStatusAsync(status));
        }
        // Request and app together match only the first status.
        Assert.Equal(request, Assert.Single(await s.GetDeploymentRequestAppStatusesAsync(request, app)).RequestRowKey);
        // The app alone matches the two statuses of that app.
        Assert.Equal([app, app], (await s.GetDeploymentRequestAppStatusesAsync(appRowKey: app)).Select(status => status.AppRowKey));
    }

    // deployment and purchase requests and their queues
    [Fact]
    public async Task DeploymentRequests_SaveWithStatusesAndFind()
    {
        string requestor = Id(), app = Id(), device = Id();
        var request = new DeployRequestEntity(requestor) { Action = "Install", LocationRowKey = Id() };
        Assert.True(await s.SaveDeploymentRequestAsync(request));
        Assert.True(await s.SaveDeploymentRequestAppStatusAsync(new DeployRequestAppStatusEntity(request.RowKey, app)));
        Assert.True(await s.SaveDeploymentRequestDeviceStatusAsync(new DeployRequestDeviceStatusEntity(request.RowKey, device)));

        Assert.Single(await s.GetDeploymentRequestsAsync(requestorId: requestor));
        Assert.Equal("Install", Assert.Single(await s.GetDeploymentRequestsAsync(request.RowKey)).Action);
        // A new app status defaults to the pending status constant.
        Assert.Equal(StringConstants.APP_STATUS_RESULT_PENDING, Assert.Single(await s.GetDeploymentRequestAppStatusesAsync(request.RowKey)).AppStatus);
        Assert.Single(await s.GetDeploymentRequestDeviceStatusesAsync(request.RowKey, device));
        // Device statuses are found by request and device, and by device alone.
        Assert.Single(await s.GetDeploymentRequestDeviceStatusesAsync(deviceRowKey: device));
    }

    [Fact]
    public async Task PurchaseRequests_SaveWithAppsStatusesAndFind()
    {
        string requestor = Id(), device = Id();
        var request = new PurchaseRequestEntity(requestor) { AppUrl = "https://apps.example/x", ProcurementQuantity = 30 };
        var app = new RequestedAppEntity { DisplayName = "Quill" + Id(), DisplayNameFr = "Plume" };
        Assert.True(await s.SavePurchaseRequestAsync(request));
        Assert.True(await s.SavePurchaseRequestAppAsync(app));
        Assert.True(await s.SavePurchaseRequestAppStatusAsync(new PurchaseRequestAppStatusEntity(request.RowKey, app.RowKey)));
        Assert.True(await s.SavePurchaseRequestDeviceStatusAsync(new PurchaseRequestDeviceStatusEntity(request.RowKey, device)));

        // Purchase requests are found by row key and requestor, and by requestor alone.
        Assert.Equal(30, Assert.Single(await s.GetPurchaseRequestsAsync(request.RowKey, requestor)).ProcurementQuantity);
        Assert.Single(await s.GetPurchaseRequestsAsync(requestorId: requestor));
        // Requested apps are found by display name ignoring case, and by row key.
        Assert.Single(await s.GetPurchaseRequestAppsAsync(displayName: app.DisplayName.ToUpperInvariant()));
        Assert.Single(await s.GetPurchaseRequestAppsAsync(app.RowKey));
        Assert.Single(await s.GetPurchaseRequestAppStatusesAsync(request.RowKey, app.RowKey));
        Assert.Single(await s.GetPurchaseRequestAppStatusesAsync(appRowKey: app.RowKey));
        Assert.Single(await s.GetPurchaseRequestDeviceStatusesAsync(request.RowKey));
        Assert.Single(await s.GetPurchaseRequestDeviceStatusesAsync(deviceRowKey: device));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RequestQueues_AddReceiveRemove(bool deployment)
    {
        var rowKey = Id();
        // The deployment queue is fed an entity and the purchase queue a row key; both messages
        // carry the row key as their text.
        if (deployment) await s.AddNewDeploymentRequestToQueueAsync(new DeployRequestEntity("someone") { RowKey = rowKey });
        else await s.AddNewPurchaseRequestToQueueAsync(rowKey);
        var receive = () => deployment ? s.ProcessNewDeploymentRequestQueueAsync() : s.ProcessNewPurchaseRequestQueueAsync();

        // Receiving hides the message, so a second receive does not return it.
        var received = await receive();
        var message = Assert.Single(received, m => m.MessageText == rowKey);
        var again = await receive();
        Assert.DoesNotContain(again, m => m.MessageText == rowKey);
        // Removing the received message deletes it, so a peek no longer shows it.
        if (deployment) await s.RemoveNewDeploymentRequestQueueItemAsync(message);
        else await s.RemoveNewPurchaseRequestQueueItemAsync(message);

        var queue = new QueueClient(Emulator, deployment ? "newdeploymentrequests" : "pendingpurchaserequests");
        Assert.DoesNotContain((await queue.PeekMessagesAsync(32)).Value, m => m.MessageText == rowKey);
        // Messages from other tests that this test received are made visible again with a zero
        // timeout, so they are not held back.
        foreach (var other in received.Concat(again).Where(m => m != message))
            await queue.UpdateMessageAsync(other.MessageId, other.PopReceipt, visibilityTimeout: TimeSpan.Zero);
    }

    // alerts, sent notifications, notification source and templates
    [Fact]
    public async Task AlertsAndSentNotifications_SaveFindSourceDelete()
    {
        var alert = new AlertEntity { IssueId = Id(), Title = "VPP token expires", StartDateTime = DateTimeOffset.UtcNow };
        Assert.True(await s.SaveAlertAsync(alert));
        Assert.Equal("VPP token expires", Assert.Single(await s.GetAlertsAsync(alert.RowKey)).Title);

        var sent = new SentNotificationEntity(alert.RowKey, alert.PartitionKey, nameof(AlertEntity)) { NotificationType = "Email" };
        // Stamping the email send time sets IsEmailSent, as the read-back shows.
        sent.StampEmailSentTime("admin@school.example");
        Assert.True(await s.SaveSentNotificationAsync(sent));
        // Lookup by source row key ignores case.
        var read = Assert.Single(await s.GetSentNotificationsAsync(sourceRowKey: alert.RowKey.ToUpperInvariant()));
        Assert.True(read.IsEmailSent);
        Assert.Single(await s.GetSentNotificationsAsync(sent.RowKey));
        // The source entity is loaded using the type name and keys stored in the sent
        // notification.
        Assert.Equal(alert.IssueId, Assert.IsType<AlertEntity>(await s.GetNotificationSourceEntityAsync(read)).IssueId);

        Assert.True(await s.DeleteSentNotificationAsync(sent));
        Assert.True(await s.DeleteAlertAsync(alert));
        // Once the alert is deleted, its source lookup returns null.
        Assert.Null(await s.GetNotificationSourceEntityAsync(read));
        Assert.Empty(await s.GetAlertsAsync(alert.RowKey));
    }

    [Fact]
    public async Task NotificationSources_FollowTheEntityType()
    {
        var request = new DeployRequestEntity(Id());
        var status = new PurchaseRequestAppStatusEntity(Id(), Id());
        Assert.True(await s.SaveDeploymentRequestAsync(request));
        Assert.True(await s.SavePurchaseRequestAppStatusAsync(status));

        // The entity type name decides which kind of row is loaded.
        Assert.IsType<DeployRequestEntity>(await s.GetNotificationSourceEntityAsync(new SentNotificationEntity(request.RowKey, request.PartitionKey, nameof(DeployRequestEntity))));
        Assert.IsType<PurchaseRequestAppStatusEntity>(await s.GetNotificationSourceEntityAsync(new SentNotificationEntity(status.RowKey, status.PartitionKey, nameof(PurchaseRequestAppStatusEntity))));
        // An unsupported type name, UserEntity here, yields null even though the keys match a
        // stored request.
        Assert.Null(await s.GetNotificationSourceEntityAsync(new SentNotificationEntity(request.RowKey, request.PartitionKey, nameof(UserEntity))));
    }

    [Fact]
    public async Task NotificationTemplates_DefaultsSaveAndFind()
    {
        // As with asset systems, the checks run on a second call, which must list the default
        // templates.
        await s.GetNotificationTemplatesAsync();
        var all = await s.GetNotificationTemplatesAsync();
        Assert.Contains(all, t => t.DisplayName == "Deployment Started");
        Assert.Contains(all, t => t.DisplayName == "DorneNo Alert");

        var template = new NotificationTemplateEntity("Welcome" + Id()) { Subject = "Hello %title%" };
        Assert.True(await s.SaveNotificationTemplateAsync(template));
        // Template lookup by name ignores case, and lookup by row key returns the subject with its
        // placeholder intact.
        Assert.Single(await s.GetNotificationTemplatesAsync(templateName: template.DisplayName.ToUpperInvariant()));
        Assert.Equal("Hello %title%", Assert.Single(await s.GetNotificationTemplatesAsync(template.RowKey)).Subject);
    }

    // copy from another account, drop tables
    [Fact]
    public async Task CopyFromAnotherAccount_DataAndConfiguration()
    {
        // Source is a second account with its own data table and configuration table.
        var source = new TableServiceClient(Source);
        var table = "copy" + Id();
        var sourceTable = source.GetTableClient(table);
        await sourceTable.CreateIfNotExistsAsync();
        var sourceConfig = source.GetTableClient("configuration");
        await sourceConfig.CreateIfNotExistsAsync();
        try
        {
            // Rows in two partitions share the same row key, and both must be copied.
            foreach (var partition in new[] { "a", "b" })
                await sourceTable.AddEntityAsync(new TableEntity(partition, "r1") { ["Name"] = partition + "1" });
            var tenant = Guid.NewGuid().ToString();
            await sourceConfig.AddEntityAsync(new ConfigurationEntity(tenant) { AdminGroupId = "copied" });

            // The data sync copies the source table, giving both rows locally.
            Assert.True(await s.SyncDataFromSourceViaConnectionStringAsync(Source));
            var copied = new TableServiceClient(Emulator).GetTableClient(table);
            Assert.Equal(["a1", "b1"], copied.Query<TableEntity>().Select(e => e.GetString("Name")).Order());
            // Configuration is copied by a separate call and read back for the tenant.
            Assert.True(await s.SyncConfigurationFromSourceViaConnectionStringAsync(Source));
            Assert.Equal("copied", (await s.GetConfigurationAsync(tenant)).AdminGroupId);
            await copied.DeleteAsync();
        }
        finally
        {
            // The source tables are deleted in finally, so a failed assertion leaves nothing
            // behind in the source account.
            await sourceTable.DeleteAsync();
            await sourceConfig.DeleteAsync();
        }
        // An empty connection string returns false.
        Assert.False(await s.SyncDataFromSourceViaConnectionStringAsync(""));
    }

    [Fact]
    public async Task DropTables_DropsTheTablesNamedByTheOtherAccount()
    {
        var table = "drop" + Id();
        var source = new TableServiceClient(Source);
        // All source tables are dropped first, so the source names only the new table.
        foreach (var left in source.Query()) await source.DeleteTableAsync(left.Name);
        var sourceTable = source.GetTableClient(table);
        await sourceTable.CreateIfNotExistsAsync();
        var local = new TableServiceClient(Emulator);
        // The same table name exists locally; this is the table to be dropped.
        await local.CreateTableIfNotExistsAsync(table);
        var dropping = Create(Emulator);
        try
        {
            // Dropping uses the table names found in the source account.
            Assert.True(await dropping.DropExistingTablesAsync(Source));
        }
        finally
        {
            await sourceTable.DeleteAsync();
        }
        // The local copy is gone and the service is left uninitialized, while locations, a table
        // the source does not name, survives.
        Assert.Empty(local.Query(t => t.Name == table));
        Assert.False(dropping.IsInitialized);
        Assert.Contains(local.Query(t => t.Name == "locations"), t => t.Name == "locations");
    }

    // blob upload
    [Fact]
    public async Task UploadFile_GivesAPublicUrlAndKeepsTheFirstUpload()
    {
        var name = $"export-{Id()}.txt";
        // The upload returns the downloads container URL followed by the blob name.
        var url = await s.UploadFileAsync("first"u8.ToArray(), name);
        Assert.Equal($"{new BlobContainerClient(Emulator, "downloads").Uri}/{name}", url);
        using var http = new HttpClient();
        // The URL can be read without credentials.
        Assert.Equal("first", await http.GetStringAsync(url));

        // A second upload under the same name returns an empty string, and the first content
        // stays.
        Assert.Equal(string.Empty, await s.UploadFileAsync("second"u8.ToArray(), name));
        Assert.Equal("first", await http.GetStringAsync(url));
    }
}
