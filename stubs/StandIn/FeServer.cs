// Stand-in for the hosted DorneNo FE server, not the real one: answers the routes the client calls (relative to the
// host root) with the DorneNo.FE.Shared DTOs, doing the work through DorneNo.Common's IAzureStorageService over
// Azurite (AzureWebJobsStorage). The signed-in user comes from the bearer token the sign-in stand-in issued; the
// admin routes need its "admin" role. When a signed-in user asks for the configuration and none is stored for the
// tenant, it stores the plainest one, with BESiteUrl = this host (the back-end functions stand-in) and the service
// principal of those functions in the Graph seed.
using System.Reflection;
using System.Text.Json;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.Common.Services;
using DorneNo.FE.Shared.Dto;

namespace StandIn;

public static class FeServerStandInExtensions
{
    static SignedInUser? User(HttpContext context) => context.RequestServices.GetRequiredService<SignInTokens>().Read(context.Request);

    static IResult Saved<T>(bool saved, T entity) => saved ? Results.Ok(entity) : Results.Problem($"{typeof(T).Name} was not saved.");

    static DeviceItemDto ToItem(DeviceEntity device) => JsonSerializer.Deserialize<DeviceItemDto>(JsonSerializer.Serialize(device))!;

    /// <summary>The versions the Support tab shows: of the client this host serves (FE) and of this host, whose back-end functions stand in for the BE.</summary>
    static ConfigurationEntity WithVersions(ConfigurationEntity configuration)
    {
        (configuration.FEVersion, configuration.BEVersion) = (Version(typeof(DorneNo.FE.Client.Models.ClientComponentBase)), Version(typeof(FeServerStandInExtensions)));
        return configuration;

        static string? Version(Type type) => type.Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    }

    public static IEndpointRouteBuilder MapFeServerStandIn(this IEndpointRouteBuilder app)
    {
        // Routes for the signed-in user; routes for admins; routes for everyone (the anonymous client too).
        var signedIn = app.MapGroup("").AddEndpointFilter(async (filter, next) => User(filter.HttpContext) is null ? Results.Unauthorized() : await next(filter));
        var admin = app.MapGroup("").AddEndpointFilter(async (filter, next) => User(filter.HttpContext) switch
        {
            null => Results.Unauthorized(),
            { IsAdmin: false } => Results.StatusCode(StatusCodes.Status403Forbidden),
            _ => await next(filter),
        });

        app.MapPost("/configuration", async (StateDto state, HttpContext context, IAzureStorageService storage, GraphStore graph) =>
        {
            var user = User(context);
            state.Configuration = WithVersions(await storage.GetConfigurationAsync(user?.TenantId!));
            if (user != null && state.Configuration.Timestamp == null)
            {
                // None stored for the tenant yet: store the plainest one, with the back-end functions at this host, their
                // service principal ("DorneNo Functions" of the Graph seed) and its app id.
                state.Configuration.BESiteUrl = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}";
                var functions = graph.Lists.GetValueOrDefault("servicePrincipals")?.FirstOrDefault(p => GraphStore.Same(p["displayName"], "DorneNo Functions"));
                (state.Configuration.BESitePrincipalId, state.Configuration.DorneNoBotAppId) = (GraphStore.Text(functions?["id"])!, GraphStore.Text(functions?["appId"])!);
                await storage.SaveConfigurationAsync(state.Configuration);
            }

            state.TzOffset = state.Configuration.GetUtcOffset();
            return state;
        });
        admin.MapPatch("/configuration", async (StateDto state, HttpContext context, IAzureStorageService storage) =>
        {
            var tenantId = User(context)!.TenantId;
            if (state.Configuration == null)
            {
                return Results.BadRequest("No configuration.");
            }

            (state.Configuration.TenantId, state.Configuration.PartitionKey, state.Configuration.RowKey) = (tenantId, tenantId, tenantId);
            if (!await storage.SaveConfigurationAsync(state.Configuration))
            {
                return Results.Problem("Configuration was not saved.");
            }

            state.Configuration = WithVersions(await storage.GetConfigurationAsync(tenantId));
            state.TzOffset = state.Configuration.GetUtcOffset();
            return Results.Ok(state);
        });

        app.MapPost("/apps", async (AppDataRequestDto request, HttpContext context, IAzureStorageService storage) =>
        {
            var includeHidden = request.IncludeHidden && User(context) is { IsAdmin: true };
            var apps = (await storage.GetAppsAsync(skipUnlicensedApps: !request.IncludeUnlicensed))
                .Where(a => includeHidden || !a.IsHidden)
                .Where(a => request.AvailableGraphAppIds.Count == 0 || request.AvailableGraphAppIds.Contains(a.RowKey));
            return new AppDataDto
            {
                Apps = [.. apps],
                AppTokens = await storage.GetAppTokensAsync(),
                AppTags = await storage.GetAppTagsAsync(),
                AppTagAssignments = await storage.GetAppTagAssignmentsAsync(),
            };
        });
        admin.MapPatch("/apps", async (AppEntity app, IAzureStorageService storage) => Saved(await storage.SaveAppAsync(app), app));
        admin.MapPatch("/apps/tags", async (AppTagEntity tag, IAzureStorageService storage) => Saved(await storage.SaveAppTagAsync(tag), tag));
        admin.MapPost("/apps/tagAssignments", async (AppTagAssignmentsDto request, IAzureStorageService storage) =>
        {
            // A tag the tab added is stored with its first assignments; a stored one only through PATCH apps/tags, which the
            // tab's copy of the tag may be older than.
            if (request.AppTag == null || ((await storage.GetAppTagsAsync(tagRowKey: request.AppTag.RowKey)).Count == 0 && !await storage.SaveAppTagAsync(request.AppTag)))
            {
                return Results.BadRequest("The tag was not saved.");
            }

            foreach (var old in (await storage.GetAppTagAssignmentsAsync(tagRowKey: request.AppTag.RowKey)).Where(o => !request.AppTagAssignments.Any(a => a.RowKey == o.RowKey)))
            {
                await storage.DeleteAppTagAssignmentAsync(old);
            }

            foreach (var assignment in request.AppTagAssignments)
            {
                await storage.SaveAppTagAssignmentAsync(assignment);
            }

            return Results.Ok();
        });

        app.MapPost("/devices", async (DeviceDataRequestDto request, HttpContext context, IAzureStorageService storage) =>
        {
            // Without a token only the device the client runs on is listed.
            var anonymous = User(context) is null;
            var devices = anonymous && string.IsNullOrEmpty(request.CurrentDeviceSerialNumber) ? []
                : await storage.GetDevicesAsync(serialNumber: anonymous ? request.CurrentDeviceSerialNumber! : null!, odataFilter: request.IgnoreManagedIdValue ? null! : "ManagedDeviceId ne ''");
            return new DeviceDataDto
            {
                Devices = [.. devices.Where(d => request.AvailableGraphDeviceIds.Count == 0 || request.AvailableGraphDeviceIds.Contains(d.ManagedDeviceId)).Select(ToItem)],
                DeviceGroups = await storage.GetDeviceGroupsAsync(),
                DeviceGroupAssignments = await storage.GetDeviceGroupAssignmentsAsync(),
            };
        });
        admin.MapPatch("/devices", async (DeviceItemDto edited, IAzureStorageService storage) =>
        {
            var device = (await storage.GetDevicesAsync(deviceRowKey: edited.RowKey)).FirstOrDefault();
            if (device == null)
            {
                return Results.NotFound();
            }

            (device.LocationRowKey, device.AssetTag, device.AssignedDeviceName, device.AssignedRoom, device.AssignedCustomGroupingValue) =
                (edited.LocationRowKey, edited.AssetTag, edited.AssignedDeviceName, edited.AssignedRoom, edited.AssignedCustomGroupingValue);
            return Saved(await storage.SaveDeviceAsync(device), ToItem(device));
        });
        admin.MapPatch("/devices/devicegroups", async (DeviceGroupEntity group, IAzureStorageService storage) => Saved(await storage.SaveDeviceGroupAsync(group), group));
        admin.MapPost("/devices/deviceGroupAssignments", async (DeviceGroupAssignmentsDto request, IAzureStorageService storage) =>
        {
            // As with tags: a group the tab added is stored here, a stored one only through PATCH devices/devicegroups.
            if (request.DeviceGroup == null || ((await storage.GetDeviceGroupsAsync(groupRowKey: request.DeviceGroup.RowKey)).Count == 0 && !await storage.SaveDeviceGroupAsync(request.DeviceGroup)))
            {
                return Results.BadRequest("The device group was not saved.");
            }

            foreach (var old in (await storage.GetDeviceGroupAssignmentsAsync(groupRowKey: request.DeviceGroup.RowKey)).Where(o => !request.DeviceGroupAssignments.Any(a => a.RowKey == o.RowKey)))
            {
                await storage.DeleteDeviceGroupAssignmentAsync(old);
            }

            foreach (var assignment in request.DeviceGroupAssignments)
            {
                await storage.SaveDeviceGroupAssignmentAsync(assignment);
            }

            return Results.Ok();
        });

        app.MapPost("/locations", async (LocationDataRequestDto request, HttpContext context, IAzureStorageService storage) =>
        {
            var locations = await storage.GetLocationsAsync();
            var user = User(context) is { } signedInUser ? (await storage.GetUsersAsync(userRowKey: signedInUser.Oid)).FirstOrDefault() : null;
            var device = string.IsNullOrEmpty(request.CurrentDeviceSerialNumber) ? null : (await storage.GetDevicesAsync(serialNumber: request.CurrentDeviceSerialNumber)).FirstOrDefault();
            LocationEntity? Find(string? rowKey) => locations.FirstOrDefault(l => l.RowKey == rowKey);
            return new LocationDataDto
            {
                Locations = locations,
                AppTokens = await storage.GetAppTokensAsync(),
                MyAssignedLocation = Find(user?.LocationRowKey),
                MyLastUsedLocation = Find(user?.LastUsedLocationRowKey),
                DeviceAssignedLocation = Find(device?.LocationRowKey),
            };
        });
        admin.MapPatch("/locations", async (LocationEntity location, IAzureStorageService storage) => Saved(await storage.SaveLocationAsync(location), location));

        admin.MapGet("/integrations/scopetags", async (IAzureStorageService storage) => new ScopeTagDataDto { ScopeTags = await storage.GetScopeTagsAsync() });
        admin.MapGet("/integrations/assetmgmt", async (HttpContext context, IAzureStorageService storage) =>
        {
            var systems = await storage.GetAssetManagementSystemsAsync();
            var namingAuthority = (await storage.GetConfigurationAsync(User(context)!.TenantId)).NamingAuthorityAssetMgmtSystemRowKey;
            return new AssetMgmtDataDto { Systems = systems, NamingAuthority = systems.FirstOrDefault(s => s.RowKey == namingAuthority) };
        });
        admin.MapPatch("/integrations/assetmgmt", async (AssetMgmtSystemEntity system, IAzureStorageService storage) => Saved(await storage.SaveAssetManagementSystemAsync(system), system));
        admin.MapGet("/integrations/enrollmentprofiles", async (IAzureStorageService storage) => new EnrollmentProfilesDataDto { EnrollmentProfiles = await storage.GetEnrollmentProfileAsync() });
        admin.MapPatch("/integrations/enrollmentprofiles", async (EnrollmentProfileEntity profile, IAzureStorageService storage) => Saved(await storage.SaveEnrollmentProfileAsync(profile), profile));

        admin.MapGet("/notifications", async (HttpContext context, IAzureStorageService storage) =>
        {
            var configuration = await storage.GetConfigurationAsync(User(context)!.TenantId);
            return new NotificationsDataDto
            {
                NotificationTemplates = await storage.GetNotificationTemplatesAsync(),
                DorneNoBotTeamsAppObjectId = configuration.DorneNoBotTeamsAppObjectId,
            };
        });
        admin.MapPatch("/notifications", async (NotificationTemplateEntity template, IAzureStorageService storage) => Saved(await storage.SaveNotificationTemplateAsync(template), template));

        // The signed-in user's requests; with ?sn= the requests of that device (anonymous); with ?all=true every request (admin).
        app.MapGet("/deployrequests", async (string? sn, bool? all, HttpContext context, IAzureStorageService storage) =>
        {
            var user = User(context);
            if (all == true)
            {
                return user is { IsAdmin: true } ? Results.Ok(await storage.GetDeploymentRequestsAsync()) : Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            if (user != null && sn == null)
            {
                return Results.Ok(await storage.GetDeploymentRequestsAsync(requestorId: user.Oid));
            }

            var requests = new List<DeployRequestEntity>();
            foreach (var device in string.IsNullOrEmpty(sn) ? [] : await storage.GetDevicesAsync(serialNumber: sn))
            {
                foreach (var status in await storage.GetDeploymentRequestDeviceStatusesAsync(deviceRowKey: device.RowKey))
                {
                    requests.AddRange(await storage.GetDeploymentRequestsAsync(requestRowKey: status.RequestRowKey));
                }
            }

            return Results.Ok(requests.DistinctBy(r => r.RowKey));
        });
        app.MapPost("/deployrequests", async (DeployRequestFormDataDto form, HttpContext context, IAzureStorageService storage) =>
        {
            var user = User(context);
            var request = form.Request;
            // Requests are kept under their requestor: the signed-in user, else the device, else "anonymous".
            var requestorId = user?.Oid ?? (string.IsNullOrEmpty(form.SerialNumber) ? "anonymous" : form.SerialNumber);
            (request.PartitionKey, request.RequestorId, request.StartDateTime) = (requestorId, requestorId, DateTimeOffset.UtcNow);
            request.ContactEmailAddress ??= (string.IsNullOrEmpty(form.EmailAddress) ? user?.Upn : form.EmailAddress)!;
            var deviceRows = form.SelectedDeviceRows.Count > 0 || string.IsNullOrEmpty(form.SerialNumber) ? form.SelectedDeviceRows
                : [.. (await storage.GetDevicesAsync(serialNumber: form.SerialNumber)).Select(d => d.RowKey)];
            if (!await storage.SaveDeploymentRequestAsync(request))
            {
                return Results.Problem("The request was not saved.");
            }

            foreach (var appRow in form.SelectedAppRows)
            {
                var requiresApproval = (await storage.GetAppsAsync(appRowKey: appRow, skipUnlicensedApps: false)).FirstOrDefault()?.RequiresApproval == true;
                await storage.SaveDeploymentRequestAppStatusAsync(new DeployRequestAppStatusEntity(request.RowKey, appRow)
                {
                    ApprovalStatus = requiresApproval ? StringConstants.APP_STATUS_DEPLOYMENT_APPROVAL_PENDING : StringConstants.APP_STATUS_DEPLOYMENT_APPROVAL_NOT_REQUIRED,
                });
            }

            foreach (var deviceRow in deviceRows)
            {
                await storage.SaveDeploymentRequestDeviceStatusAsync(new DeployRequestDeviceStatusEntity(request.RowKey, deviceRow));
            }

            if (user != null)
            {
                var stored = (await storage.GetUsersAsync(userRowKey: user.Oid)).FirstOrDefault() ?? new UserEntity(user.Oid) { DisplayName = user.Name, Upn = user.Upn, Email = user.Upn };
                (stored.LastUsedLocationRowKey, stored.LastRequestRowKey) = (request.LocationRowKey, request.RowKey);
                await storage.SaveUserAsync(stored);
            }

            await storage.AddNewDeploymentRequestToQueueAsync(request);
            return Results.Ok();
        });
        admin.MapGet("/deployrequests/devicestatuses", async (IAzureStorageService storage) => await storage.GetDeploymentRequestDeviceStatusesAsync());
        app.MapGet("/deployrequests/{rowKey}", async (string rowKey, string? sn, HttpContext context, IAzureStorageService storage) =>
        {
            var user = User(context);
            var request = (await storage.GetDeploymentRequestsAsync(requestRowKey: rowKey)).FirstOrDefault();
            if (request == null)
            {
                // The Requests tab asks for the blank request it starts with; an unknown key gets an empty answer.
                return Results.Ok(new DeployRequestDto());
            }

            var deviceStatuses = await storage.GetDeploymentRequestDeviceStatusesAsync(requestRowKey: rowKey);
            // Shown to its requestor and admins; without a token, to a device the request names.
            var allowed = user != null ? user.IsAdmin || request.RequestorId == user.Oid
                : !string.IsNullOrEmpty(sn) && (await storage.GetDevicesAsync(serialNumber: sn)).Any(d => deviceStatuses.Any(s => s.DeviceRowKey == d.RowKey));
            if (!allowed)
            {
                return user == null ? Results.Unauthorized() : Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var appStatuses = await storage.GetDeploymentRequestAppStatusesAsync(requestRowKey: rowKey);
            var result = new DeployRequestDto
            {
                RequestItem = request,
                AppStatuses = appStatuses,
                DeviceStatuses = deviceStatuses,
                Requestor = (await storage.GetUsersAsync(userRowKey: request.RequestorId)).FirstOrDefault(),
            };
            foreach (var status in appStatuses)
            {
                result.RequestedApps.AddRange(await storage.GetAppsAsync(appRowKey: status.AppRowKey, skipUnlicensedApps: false));
            }

            foreach (var status in deviceStatuses)
            {
                result.RequestedDevices.AddRange(await storage.GetDevicesAsync(deviceRowKey: status.DeviceRowKey));
            }

            foreach (var approverId in appStatuses.SelectMany(s => new[] { s.ApproverId, s.DelegatedApproverId }).Where(id => !string.IsNullOrEmpty(id)).Distinct())
            {
                result.ApproverDetails.AddRange(await storage.GetUsersAsync(userRowKey: approverId));
            }

            return Results.Ok(result);
        });

        admin.MapGet("/users", async (IAzureStorageService storage) => await storage.GetUsersAsync());

        signedIn.MapPost("/purchaserequests", async (PurchaseRequestFormDataDto form, HttpContext context, IAzureStorageService storage) =>
        {
            var user = User(context)!;
            var stored = (await storage.GetUsersAsync(userRowKey: user.Oid)).FirstOrDefault();
            var request = form.Request;
            (request.PartitionKey, request.RequestorId, request.StartDateTime) = (user.Oid, user.Oid, DateTimeOffset.UtcNow);
            request.ContactEmailAddress ??= user.Upn;
            request.LocationRowKey ??= (stored?.LocationRowKey ?? stored?.LastUsedLocationRowKey)!;
            if (!await storage.SavePurchaseRequestAsync(request))
            {
                return Results.Problem("The request was not saved.");
            }

            await storage.AddNewPurchaseRequestToQueueAsync(request);
            return Results.Ok();
        });

        // The exports answer with the plain-text URL of the workbook uploaded to the "downloads" container.
        admin.MapGet("/export/apps", async (HttpContext context, IAzureStorageService storage) =>
        {
            var timezoneId = (await storage.GetConfigurationAsync(User(context)!.TenantId)).TimezoneId;
            var workbook = (await storage.GetAppsAsync(skipUnlicensedApps: false)).ToExportByteArray(await storage.GetAppTokensAsync(), timezoneId);
            return Results.Text(await storage.UploadFileAsync(workbook, $"Apps-{DateTime.UtcNow:yyyyMMddHHmmssfff}.xlsx"));
        });
        admin.MapGet("/export/devices", async (HttpContext context, IAzureStorageService storage) =>
        {
            var timezoneId = (await storage.GetConfigurationAsync(User(context)!.TenantId)).TimezoneId;
            var workbook = (await storage.GetDevicesAsync(odataFilter: null!)).ToExportByteArray(await storage.GetLocationsAsync(), timezoneId);
            return Results.Text(await storage.UploadFileAsync(workbook, $"Devices-{DateTime.UtcNow:yyyyMMddHHmmssfff}.xlsx"));
        });

        return app;
    }
}
