// Stand-in for the DorneNo back-end functions app (Configuration.BESiteUrl), not the real one. The triggers do their
// work in the background through DorneNo.Common, against the Graph stand-in of this host (/v1.0 and /beta) and
// IAzureStorageService: TriggerAppUpdate stores the tenant's VPP apps and tokens, TriggerDeviceUpdate its managed
// devices and DEP iOS enrollment profiles (both keep what an admin set on the stored rows), TriggerDeviceRename
// renames in Graph each stored device whose assigned name differs from its Intune name. CreateDeploymentRequest
// queues the named deployment request again on the request queue. The client calls them without a token, in no-cors
// mode, so the body is read whatever its content type.
using System.Text.Json;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.Common.Services;
using Microsoft.Graph;
using Microsoft.Graph.Beta.Models;
using Microsoft.Kiota.Abstractions.Authentication;

namespace StandIn;

public static class FunctionsStandInExtensions
{
    /// <summary>The client the triggers call the Graph stand-in with; an in-process host (the tests') sets one on its own handler.</summary>
    public static HttpClient Http { get; set; } = new();

    static GraphServiceClient Graph(string host) => new(Http, new AnonymousAuthenticationProvider(), $"{host}/v1.0");

    static Microsoft.Graph.Beta.GraphServiceClient BetaGraph(string host) => new(Http, new AnonymousAuthenticationProvider(), $"{host}/beta");

    /// <summary>
    /// A trigger answers at once (the client, in no-cors mode, only learns that it was sent) and does its work in the
    /// background, with the Graph stand-in of this host and a storage service of its own, logging the outcome.
    /// </summary>
    static void MapTrigger(this IEndpointRouteBuilder app, string name, Func<string, IAzureStorageService, Task<string>> work) =>
        app.MapMethods($"/api/{name}", ["GET", "POST"], (HttpRequest request, IServiceScopeFactory scopes, ILoggerFactory loggers) =>
        {
            var host = $"{request.Scheme}://{request.Host}{request.PathBase}";
            var logger = loggers.CreateLogger("StandIn.Functions");
            _ = Task.Run(async () =>
            {
                using var scope = scopes.CreateScope();
                try
                {
                    logger.LogInformation("{Function}: {Result}", name, await work(host, scope.ServiceProvider.GetRequiredService<IAzureStorageService>()));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "{Function} failed.", name);
                }
            });
            return Results.Ok($"{name} triggered.");
        });

    public static IEndpointRouteBuilder MapFunctionsStandIn(this IEndpointRouteBuilder app)
    {
        app.MapTrigger("TriggerAppUpdate", async (host, storage) =>
        {
            var beta = BetaGraph(host);
            var tokens = await beta.GetVppBetaTokenAsync();
            var storedTokens = await storage.GetAppTokensAsync();
            foreach (var token in tokens)
            {
                var entity = storedTokens.FirstOrDefault(t => t.RowKey == token.Id) ?? new AppTokenEntity(token.Id!);
                entity.DisplayName = token.DisplayName!;
                await storage.SaveAppTokenAsync(entity);
            }

            // The library reads macOS VPP apps (GetMacOsBetaVppAppAsync); iOS VPP apps are read here the same way.
            var iosApps = new List<IosVppApp>();
            var page = await beta.DeviceAppManagement.MobileApps.GetAsync(r => r.QueryParameters.Filter = "isOf('microsoft.graph.iosVppApp')");
            await PageIterator<MobileApp, MobileAppCollectionResponse>.CreatePageIterator(beta, page!, a =>
            {
                if (a is IosVppApp ios)
                {
                    iosApps.Add(ios);
                }

                return true;
            }).IterateAsync();
            var storedApps = await storage.GetAppsAsync(skipUnlicensedApps: false);
            AppEntity Updated(string id, string platform, string? name, string? publisher, string? bundleId, string? url, string? tokenId, int? licenses, int? used)
            {
                var entity = storedApps.FirstOrDefault(a => a.RowKey == id) ?? new AppEntity(id);
                (entity.Platform, entity.DisplayName, entity.Publisher, entity.BundleId, entity.Url, entity.AppTokenRowKey, entity.LicenseCount, entity.LicenseCountUsed) =
                    (platform, name!, publisher!, bundleId!, url!, tokenId!, licenses ?? 0, used ?? 0);
                return entity;
            }

            var apps = iosApps.Select(a => Updated(a.Id!, StringConstants.IOS_PLATFORM, a.DisplayName, a.Publisher, a.BundleId, a.AppStoreUrl, a.VppTokenId, a.TotalLicenseCount, a.UsedLicenseCount))
                .Concat((await beta.GetMacOsBetaVppAppAsync()).Select(a => Updated(a.Id!, StringConstants.MAC_PLATFORM, a.DisplayName, a.Publisher, a.BundleId, a.AppStoreUrl, a.VppTokenId, a.TotalLicenseCount, a.UsedLicenseCount)))
                .ToList();
            return await storage.SaveAppListAsync(apps) ? $"{apps.Count} apps and {tokens.Count} app tokens stored." : "The apps were not saved.";
        });

        app.MapTrigger("TriggerDeviceUpdate", async (host, storage) =>
        {
            var stored = await storage.GetDevicesAsync(odataFilter: null!);
            var devices = new List<DeviceEntity>();
            foreach (var managed in await Graph(host).GetManagedDevicesAsync(iOSFilter: true, windowsFilter: true, macFilter: true))
            {
                // The library keeps a device in the partition of its platform.
                var platform = managed.OperatingSystem switch { "macOS" => StringConstants.MAC_PLATFORM, "Windows" => StringConstants.WINDOWS_PLATFORM, _ => StringConstants.IOS_PLATFORM };
                var device = stored.FirstOrDefault(d => d.ManagedDeviceId == managed.Id) ?? new DeviceEntity(managed.Id!) { PartitionKey = platform };
                (device.Platform, device.SerialNumber, device.AzureAdDeviceId, device.DisplayName, device.ManagementName, device.ManagementNotes, device.Model, device.LastSynced) =
                    (platform, managed.SerialNumber!, managed.AzureADDeviceId!, managed.DeviceName!, managed.ManagedDeviceName!, managed.Notes!, managed.Model!, managed.LastSyncDateTime);
                devices.Add(device);
            }

            var storedProfiles = await storage.GetEnrollmentProfileAsync();
            var profiles = 0;
            var beta = BetaGraph(host);
            foreach (var token in await beta.GetBetaDepOnboardingSettingAsync())
            {
                foreach (var profile in await beta.GetBetaDepIOSEnrollmentProfileAsync(token))
                {
                    var entity = storedProfiles.FirstOrDefault(p => p.RowKey == profile.Id) ?? new EnrollmentProfileEntity(profile.Id!);
                    (entity.ProfileId, entity.Name, entity.Description) = (profile.Id!, profile.DisplayName!, profile.Description!);
                    profiles += await storage.SaveEnrollmentProfileAsync(entity) ? 1 : 0;
                }
            }

            return await storage.SaveDeviceListAsync(devices) ? $"{devices.Count} devices and {profiles} enrollment profiles stored." : "The devices were not saved.";
        });

        app.MapTrigger("TriggerDeviceRename", async (host, storage) =>
        {
            // The library renames only the devices whose Intune name differs from the mapped (assigned) name.
            var devices = (await storage.GetDevicesAsync()).Where(d => !string.IsNullOrEmpty(d.AssignedDeviceName)).ToList();
            var renamed = await BetaGraph(host).BatchRenameBetaDeviceToMappingAsync(
                devices.Select(d => new DeviceNameMapping { SerialNumber = d.SerialNumber, DeviceName = d.AssignedDeviceName }),
                devices.Select(d => new ManagedDevice { Id = d.ManagedDeviceId, SerialNumber = d.SerialNumber, DeviceName = d.DisplayName }));
            return $"{renamed.Count} devices renamed.";
        });

        app.MapPost("/api/CreateDeploymentRequest", async (HttpRequest request, IAzureStorageService storage, ILoggerFactory loggers) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            loggers.CreateLogger("StandIn.Functions").LogInformation("CreateDeploymentRequest received {Body}", body);
            var resubmit = JsonSerializer.Deserialize<ResubmitRequestBody>(body);
            if (resubmit?.RequestType != ResubmitRequestType.DeploymentRequest || string.IsNullOrEmpty(resubmit.RequestRowKey))
            {
                return Results.BadRequest("Only deployment requests with a requestRowKey are resubmitted.");
            }

            var deployRequest = (await storage.GetDeploymentRequestsAsync(requestRowKey: resubmit.RequestRowKey)).FirstOrDefault();
            if (deployRequest == null)
            {
                return Results.NotFound($"Deployment request {resubmit.RequestRowKey} not found.");
            }

            await storage.AddNewDeploymentRequestToQueueAsync(deployRequest);
            return Results.Ok($"Deployment request {deployRequest.RowKey} queued.");
        });

        return app;
    }
}
