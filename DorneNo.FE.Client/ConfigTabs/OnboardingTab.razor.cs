/*
 * Works out which Microsoft Graph permissions the enabled features in State.Configuration need,
 * grants them, and builds the Teams app package for this onboarding tab. There are two grant
 * paths. AuthorizeAutomationAsync grants the list from BuildAutomationPermissionSetAsync to the
 * backend principal as application permissions. AuthorizeUsersAsync asks for delegated consent to
 * the frontend list from BuildFrontendPermissionSet. A successful automation grant writes
 * AppAuthGrantedDate and saves the configuration, and AutomationAuthorizationHelpText later
 * displays that date. The Graph calls set GraphAuthenticationProvider.Scopes just before they
 * send, so the shared provider keeps whichever scope list was set last.
 * GenerateTeamsAppPackageAsync is shared by the download path and the publish path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Net.Http.Json;
using System.Threading.Tasks;
using DorneNo.Common;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Graph;
using Microsoft.JSInterop;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Extensions.Logging;

namespace DorneNo.FE.Client.ConfigTabs
{
    public partial class OnboardingTab : ClientComponentBase
    {
        /// <summary>
        /// Because this is an expression-bodied property, every read builds a fresh dictionary from
        /// the current State and localizer. Entries are sorted by Order before they are copied out,
        /// so to reorder the steps you change the Order values, not the position of the entries.
        /// Step 6 is always hidden. Step 7 is visible unless EnableIosSelfService is explicitly
        /// false; a missing configuration counts as true.
        /// </summary>
        private Dictionary<string, OnboardingStep> OnboardingSteps => new Dictionary<string, OnboardingStep>
        {
            {"EnableFeatures", new OnboardingStep {DisplayName = "1", Order = 1}},
            {"AuthorizeApiForUsers", new OnboardingStep {DisplayName = "2", Order = 2}},
            {"ConfigureAdminTeam", new OnboardingStep {DisplayName = "3", Order = 3}},
            {"ConfigureNotifications", new OnboardingStep {DisplayName = "4", Order = 4}},
            {"AuthorizeAutomation", new OnboardingStep {DisplayName = "5", Order = 5}},
            {"ConfigureAssetImport", new OnboardingStep {DisplayName = "6", Order = 6, Visible = false}},
            {"ConfigureOnDeviceAccess", new OnboardingStep {DisplayName = "7", Order = 7, Visible = State?.Configuration?.EnableIosSelfService ?? true}},
            {"CompleteOnboarding", new OnboardingStep {DisplayName = FESharedResourceLocalizer?["CompleteOnboardingTitle"].Value!, Order = 8}},
        }.OrderBy(i => i.Value.Order).ToDictionary(x => x.Key, x => x.Value);

        /// <summary>
        /// Both group names are built from DeviceGroupNamePrefix. For example, the prefix "Lab"
        /// gives "Lab-All Azure AD Joined Devices". A missing configuration leaves the name
        /// starting with a bare hyphen.
        /// </summary>
        private string hybridAadGroupName => $"{State?.Configuration?.DeviceGroupNamePrefix}-All Hybrid Azure AD Joined Devices";

        private string aadGroupName => $"{State?.Configuration?.DeviceGroupNamePrefix}-All Azure AD Joined Devices";

        /// <summary>
        /// The hybrid group name is passed as the only format argument to the localized help
        /// string.
        /// </summary>
        private string HybridAadGroupHelpText => string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["AutoPilotDeviceNamingHybridAadHelpText"]!, hybridAadGroupName);

        private string AadGroupHelpText => string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["AutoPilotDeviceNamingAadHelpText"]!, aadGroupName);

        /// <summary>
        /// Stays empty until a grant date has been recorded. ToOffset shows the same instant in the
        /// user's offset: a grant stored as 10:00 +00:00, with TzOffset +02:00, displays as 12:00
        /// +02:00.
        /// </summary>
        private string AutomationAuthorizationHelpText => State?.Configuration?.AppAuthGrantedDate is not null ? string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["AuthorizeCallsForAutomationHelp"]!, State.Configuration.AppAuthGrantedDate.Value.ToOffset(State.TzOffset)) : string.Empty;

        private string UserAuthorizationHelpText => State?.Configuration?.DelegatedAuthGrantedDate is not null ? string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["AuthorizeCallsForUsersHelp"]!, State.Configuration.DelegatedAuthGrantedDate.Value.ToOffset(State.TzOffset)) : string.Empty;

        /// <summary>
        /// True when no AdminGroupId is configured. It is set once in OnInitializedAsync and does
        /// not follow later edits to AdminGroupId.
        /// </summary>
        private bool UseAdminTeamsForConfigPermission { get; set; }

        private string ActiveStepId { get; set; } = "enableFeatures";

        private string TeamCreatedHelpText => State?.Configuration?.DorneNoAdminTeamCreatedDate is not null ? string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["CreateDorneNoAdminTeamHelp"]!, State.Configuration.DorneNoAdminTeamCreatedDate.Value.ToOffset(State.TzOffset)) : string.Empty;

        /// <summary>
        /// Recomputed on every read, so the bullets always match the current feature flags.
        /// </summary>
        private List<string> AutomationPermissionDescriptionBulletPoints => GetEnabledAutomationPermissionBulletPoints();

        protected override async Task OnInitializedAsync()
        {
            // Evaluated only when the component initializes.
            UseAdminTeamsForConfigPermission = string.IsNullOrEmpty(State.Configuration?.AdminGroupId);
        }

        /// <summary>
        /// Collects the short Graph scope names the backend automation needs, one block per enabled
        /// feature. Unlike the frontend list, these names carry no resource prefix. Many features
        /// ask for overlapping scopes; the Distinct at the end merges them. For example, enabling
        /// both admin-notification flags adds six names that reduce to four.
        /// </summary>
        private async Task<List<string>> BuildAutomationPermissionSetAsync()
        {
            var automationGraphPermissions = new List<string>();
            if (State.Configuration?.EnableServiceHealthIssueAdminNotifications == true)
            {
                automationGraphPermissions.Add("ServiceHealth.Read.All");
                automationGraphPermissions.Add("Channel.ReadBasic.All");
                automationGraphPermissions.Add("Team.ReadBasic.All");
            }
            if (State.Configuration?.EnableAzureAdAppCredExpiryAdminNotifications == true)
            {
                automationGraphPermissions.Add("Directory.Read.All");
                automationGraphPermissions.Add("Channel.ReadBasic.All");
                automationGraphPermissions.Add("Team.ReadBasic.All");
            }
            // The Apple VPP group automation for either platform needs the group, enrollment
            // configuration and app assignment write scopes.
            if (State.Configuration?.EnableIosVppGroupAutomation == true || State.Configuration?.EnableMacVppGroupAutomation == true)
            {
                automationGraphPermissions.Add("Group.ReadWrite.All");
                automationGraphPermissions.Add("DeviceManagementServiceConfig.ReadWrite.All");
                automationGraphPermissions.Add("DeviceManagementApps.ReadWrite.All");
            }
            // Any of the four device naming or group-tag features adds the same five directory,
            // group and managed-device scopes.
            if (State.Configuration?.EnableIosDeviceNaming == true || State.Configuration?.EnableMacDeviceNaming == true || State.Configuration?.EnableAutoPilotAzureAdDeviceNaming == true || State.Configuration?.EnableAutoPilotGroupTagGroups == true)
            {
                automationGraphPermissions.Add("Directory.Read.All");
                automationGraphPermissions.Add("Group.ReadWrite.All");
                automationGraphPermissions.Add("DeviceManagementServiceConfig.ReadWrite.All");
                automationGraphPermissions.Add("DeviceManagementManagedDevices.ReadWrite.All");
                automationGraphPermissions.Add("DeviceManagementManagedDevices.PrivilegedOperations.All");
            }
            if (State.Configuration?.EnableAutoPilotHybridAdDeviceNaming == true)
            {
                automationGraphPermissions.Add("DeviceManagementApps.ReadWrite.All");
            }
            if (State.Configuration?.EnableAadExtensionAttributeStorageForDeviceData == true)
            {
                automationGraphPermissions.Add("Device.ReadWrite.All");
            }
            if (State.Configuration?.EnableAutoPilotGroupTagUpdate == true)
            {
                automationGraphPermissions.Add("DeviceManagementServiceConfig.ReadWrite.All");
            }
            // The self-service deployment form adds the largest set, including Teams channel and
            // app-installation scopes.
            if (State.Configuration?.EnableSelfServiceDeploymentForm == true)
            {
                automationGraphPermissions.Add("DeviceManagementApps.ReadWrite.All");
                automationGraphPermissions.Add("DeviceManagementManagedDevices.ReadWrite.All");
                automationGraphPermissions.Add("DeviceManagementServiceConfig.ReadWrite.All");
                automationGraphPermissions.Add("Group.ReadWrite.All");
                automationGraphPermissions.Add("DeviceManagementManagedDevices.PrivilegedOperations.All");
                automationGraphPermissions.Add("Channel.ReadBasic.All");
                automationGraphPermissions.Add("Team.ReadBasic.All");
                automationGraphPermissions.Add("TeamsAppInstallation.ReadWriteForUser.All");
            }
            if (State.Configuration?.EnableSelfServicePurchaseForm == true)
            {
                automationGraphPermissions.Add("Channel.ReadBasic.All");
                automationGraphPermissions.Add("Team.ReadBasic.All");
                automationGraphPermissions.Add("TeamsAppInstallation.ReadWriteForUser.All");
            }
            if (State.Configuration?.EnableRBAC == true)
            {
                automationGraphPermissions.Add("Group.ReadWrite.All");
                automationGraphPermissions.Add("DeviceManagementRBAC.ReadWrite.All");
            }
            // Mail.Send is requested as soon as any one of the five email fields holds a value.
            if (!string.IsNullOrEmpty(State.Configuration?.SenderAddress) || !string.IsNullOrEmpty(State.Configuration?.DeploymentApproverEmail) || !string.IsNullOrEmpty(State.Configuration?.ProcurementApproverEmail) || !string.IsNullOrEmpty(State.Configuration?.AdminNotificationsEmail) || !string.IsNullOrEmpty(State.Configuration?.BillingNotificationEmail))
            {
                automationGraphPermissions.Add("Mail.Send");
            }
            // The asset-management check runs only when a token can be obtained and the host
            // client exists. Otherwise the asset-related scopes are left out without any message.
            var accessTokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
            if (accessTokenResult.TryGetToken(out _) && AuthenticatedHostClient != null)
            {
                var assetMgmtData = await AuthenticatedHostClient.GetFromJsonAsync<AssetMgmtDataDto>("integrations/assetmgmt").ConfigureAwait(false);
                // Any enabled asset system adds managed-device write access. A system named
                // exactly "excel" also adds file and site read; the comparison is case-sensitive.
                if (assetMgmtData is not null && assetMgmtData.Systems.Where(i => i.IsEnabled).Any())
                {
                    automationGraphPermissions.Add("DeviceManagementManagedDevices.ReadWrite.All");
                    if (assetMgmtData.Systems.FirstOrDefault(i => i.SystemName == "excel" && i.IsEnabled) is not null)
                    {
                        automationGraphPermissions.Add("Files.Read.All");
                        automationGraphPermissions.Add("Sites.Read.All");
                    }
                }
            }
            // Distinct keeps the first occurrence of each scope in its original order, so the
            // returned list has no repeats.
            return automationGraphPermissions.Distinct().ToList();
        }

        /// <summary>
        /// Delegated scopes for signed-in users, written as full resource URIs and passed to
        /// AuthorizeScopesAsync by AuthorizeUsersAsync.
        /// </summary>
        private List<string> BuildFrontendPermissionSet()
        {
            var frontendGraphPermissions = new List<string>
            {
                "https://graph.microsoft.com/User.Read",
                "https://graph.microsoft.com/User.ReadBasic.All",
                "https://graph.microsoft.com/GroupMember.Read.All",
                "https://graph.microsoft.com/Group.Read.All",
            };
            if (!string.IsNullOrEmpty(State.Configuration?.AdminGroupId) || State.Configuration?.EnableIosVppGroupAutomation == true || State.Configuration?.EnableMacVppGroupAutomation == true || State.Configuration?.EnableSelfServiceDeploymentForm == true || State.Configuration?.EnableRBAC == true)
            {
                frontendGraphPermissions.Add("https://graph.microsoft.com/Group.Read.All");
            }
            // RBAC adds managed-device and app read/write scopes for the frontend.
            if (State.Configuration?.EnableRBAC == true)
            {
                frontendGraphPermissions.Add("https://graph.microsoft.com/DeviceManagementManagedDevices.ReadWrite.All");
                frontendGraphPermissions.Add("https://graph.microsoft.com/DeviceManagementApps.Read.All");
                frontendGraphPermissions.Add("https://graph.microsoft.com/DeviceManagementManagedDevices.Read.All");
            }
            // Distinct removes repeats, such as the second Group.Read.All from the branch above.
            return frontendGraphPermissions.Distinct().ToList();
        }

        /// <summary>
        /// Builds the localized bullets that explain the automation grant. It covers only the VPP,
        /// naming, deployment-form and RBAC flags. With VPP and the deployment form both enabled,
        /// eight strings are added and four distinct ones remain. Because the dedupe compares the
        /// localized text, two keys that translate to identical text also collapse into one bullet.
        /// </summary>
        private List<string> GetEnabledAutomationPermissionBulletPoints()
        {
            var list = new List<string>();
            if (State.Configuration?.EnableIosVppGroupAutomation == true || State.Configuration?.EnableMacVppGroupAutomation == true)
            {
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentGetApps"]!);
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentUpdateGroups"]!);
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentUpdateAppAssignments"]!);
            }
            if (State.Configuration?.EnableIosDeviceNaming == true || State.Configuration?.EnableMacDeviceNaming == true || State.Configuration?.EnableAutoPilotAzureAdDeviceNaming == true || State.Configuration?.EnableAutoPilotGroupTagGroups == true)
            {
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentGetDevices"]!);
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentUpdateGroups"]!);
            }
            if (State.Configuration?.EnableSelfServiceDeploymentForm == true)
            {
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentGetApps"]!);
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentUpdateGroups"]!);
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentUpdateAppAssignments"]!);
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentGetDevices"]!);
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentUpdateGroups"]!);
            }
            if (State.Configuration?.EnableRBAC == true)
            {
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentUpdateRoles"]!);
                list.Add(FESharedResourceLocalizer?["AuthorizeCallsForAutomationContentUpdateScopeTags"]!);
            }
            return list.Distinct().ToList();
        }

        /// <summary>
        /// Grants the automation permission set to the backend principal and records the time of
        /// the grant. When the component is missing its authentication state or token provider, it
        /// shows an error toast and logs the cause instead of calling Graph.
        /// </summary>
        private async Task AuthorizeAutomationAsync()
        {
            if (AuthenticationStateTask == null)
            {
                ToastService?.ShowError("Failed to save changes!");
                DorneNoLogger.LogErrorMessage("Failed to save changes! Authentication state is null");
                return;
            }

            if (TokenProvider == null)
            {
                ToastService?.ShowError("Failed to save changes!");
                DorneNoLogger.LogErrorMessage("Failed to save changes! Token Provider is null");
                return;
            }

            var authenticationState = await AuthenticationStateTask.ConfigureAwait(false);
            // Only an authenticated user can perform the grant; anyone else gets a warning toast.
            if (authenticationState.User.Identity is not null && authenticationState.User.Identity.IsAuthenticated)
            {
                // The grant needs the backend principal's ID to already be stored in the
                // configuration.
                if (!string.IsNullOrEmpty(State.Configuration?.BESitePrincipalId))
                {
                    var automationGraphPermissions = await BuildAutomationPermissionSetAsync().ConfigureAwait(false);
                    // Set before the call so that the Graph request runs with
                    // Directory.AccessAsUser.All. The setting stays on the shared provider until
                    // another method replaces it.
                    GraphAuthenticationProvider.Scopes = new List<string>
                    {
                        "https://graph.microsoft.com/Directory.AccessAsUser.All"
                    };
                    try
                    {
                        // Returns a bool. True saves the grant time. False only shows a warning,
                        // and configuration is left unchanged.
                        if (await GraphServiceClient.AuthorizeBackendPrincipalAsync(State.Configuration?.BESitePrincipalId, automationGraphPermissions, "00000003-0000-0000-c000-000000000000").ConfigureAwait(false))
                        {
                            State.Configuration.AppAuthGrantedDate = DateTimeOffset.UtcNow;
                            // Saving happens before the success toast. If the save throws, the
                            // catch below shows a warning even though the grant call already
                            // returned true.
                            await SaveConfigurationAsync().ConfigureAwait(false);
                            ToastService?.ShowSuccess("Successfully authorized backend automation!");
                        }
                        else
                        {
                            ToastService?.ShowWarning("Error authorizing automation!");
                        }
                    }
                    catch (Exception ex)
                    {
                        ToastService?.ShowWarning("Error authorizing automation! " + ex.Message);
                    }
                }
                else
                {
                    ToastService?.ShowWarning("Backend automation principal isn't recorded in the database yet! Please wait and try again in 3 hours.");
                }
            }
            else
            {
                ToastService?.ShowWarning("You need to be authenticated to perform this operation!");
            }
        }

        /// <summary>
        /// Requests delegated consent for the frontend scope list through AuthorizeScopesAsync.
        /// </summary>
        private async Task AuthorizeUsersAsync()
        {
            var graphPermissions = BuildFrontendPermissionSet();
            await AuthorizeScopesAsync(graphPermissions, true, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches the manifest template and the two icons, fills in the placeholders, and zips the
        /// three files in memory. Every failure path returns null: missing services, a missing host
        /// client, or any exception, which is also logged. Callers treat null as nothing to
        /// download or publish.
        /// </summary>
        private async Task<byte[]?> GenerateTeamsAppPackageAsync()
        {
            if (AuthenticationStateTask == null)
            {
                ToastService?.ShowError("Failed to save changes!");
                DorneNoLogger.LogErrorMessage("Failed to save changes! Authentication state is null");
                return null;
            }

            if (TokenProvider == null)
            {
                ToastService?.ShowError("Failed to save changes!");
                DorneNoLogger.LogErrorMessage("Failed to save changes! Token Provider is null");
                return null;
            }

            try
            {
                // TrimEnd stops a double slash. A base of host/app/ gives
                // host/app/teams/manifest/manifest.json.
                var manifestTemplateUri = Navigator.BaseUri.TrimEnd('/') + "/teams/manifest/manifest.json";
                var colorIconUri = Navigator.BaseUri.TrimEnd('/') + "/teams/manifest/color.png";
                var outlineIconUri = Navigator.BaseUri.TrimEnd('/') + "/teams/manifest/outline.png";

                // The result is discarded; this only waits until the authentication state has
                // resolved before the host client is used.
                await AuthenticationStateTask.ConfigureAwait(false);
                if (AuthenticatedHostClient is not null)
                {
                    var manifestTemplateContent = await AuthenticatedHostClient.GetStringAsync(new Uri(manifestTemplateUri)).ConfigureAwait(false);
                    var colorIconBytes = await AuthenticatedHostClient.GetByteArrayAsync(new Uri(colorIconUri)).ConfigureAwait(false);
                    var outlineIconBytes = await AuthenticatedHostClient.GetByteArrayAsync(new Uri(outlineIconUri)).ConfigureAwait(false);
                    var functionSite = State.Configuration!.BESiteUrl.Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase);
                    // Every occurrence of BOTAPPID and BOTFUNCTIONSITE is replaced, ignoring case.
                    manifestTemplateContent = manifestTemplateContent.Replace("BOTAPPID", State.Configuration?.DorneNoBotAppId, StringComparison.OrdinalIgnoreCase)
                                                                     .Replace("BOTFUNCTIONSITE", functionSite, StringComparison.OrdinalIgnoreCase);
                    var manifestBytes = System.Text.Encoding.ASCII.GetBytes(manifestTemplateContent);
                    using (var outStream = new MemoryStream())
                    {
                        // leaveOpen is true so that outStream stays readable after the archive is
                        // disposed. Disposing the archive is what writes the zip's central
                        // directory.
                        using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
                        {
                            // Each file goes in as an entry at the archive root, copied from its
                            // own in-memory buffer.
                            var colorIconZipEntry = archive.CreateEntry("color.png", CompressionLevel.Optimal);
                            using (var entryStream = colorIconZipEntry.Open())
                            {
                                using (var fileToCompressStream = new MemoryStream(colorIconBytes))
                                {
                                    await fileToCompressStream.CopyToAsync(entryStream).ConfigureAwait(false);
                                }
                            }
                            var outlineIconZipEntry = archive.CreateEntry("outline.png", CompressionLevel.Optimal);
                            using (var entryStream = outlineIconZipEntry.Open())
                            {
                                using (var fileToCompressStream = new MemoryStream(outlineIconBytes))
                                {
                                    await fileToCompressStream.CopyToAsync(entryStream).ConfigureAwait(false);
                                }
                            }
                            var manifestFileEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
                            using (var entryStream = manifestFileEntry.Open())
                            {
                                using (var fileToCompressStream = new MemoryStream(manifestBytes))
                                {
                                    await fileToCompressStream.CopyToAsync(entryStream).ConfigureAwait(false);
                                }
                            }
                        }
                        // Read only after the archive's using block has closed, so the returned
                        // bytes form a complete zip.
                        return outStream.ToArray();
                    }
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                // Logged rather than shown, so the caller decides which toast to show.
                DorneNoLogger.LogErrorMessage(ex, ex.Message);
                return null;
            }
        }

        private async Task DownloadTeamsAppPackageAsync()
        {
            // Builds a new package on each call, fetching the template and icons again.
            var fileBytes = await GenerateTeamsAppPackageAsync().ConfigureAwait(false);
            if (fileBytes != null)
            {
                // The stream is handed to the browser through DotNetStreamReference and the
                // downloadFileFromStream interop function. The file name is always
                // ManagedDorneNo.zip.
                MemoryStream ms = new MemoryStream(fileBytes);
                var fileName = "ManagedDorneNo.zip";
                using var streamRef = new DotNetStreamReference(stream: ms);
                await JS.InvokeVoidAsync("downloadFileFromStream", fileName, streamRef).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds the Teams app package from the manifest template and icons and, as asked,
        /// publishes it to the tenant's Teams app catalog through Graph and hands it to the
        /// browser to download. The outcome of publishing shows in a toast.
        /// </summary>
        private async Task PublishTeamsApp(bool publish, bool download)
        {
            // The package is built once here for publishing. If it cannot be built, neither
            // publishing nor downloading happens.
            var fileBytes = await GenerateTeamsAppPackageAsync().ConfigureAwait(false);
            if (fileBytes == null)
            {
                ToastService?.ShowError("Failed to build the Teams app package!");
                return;
            }

            if (publish)
            {
                // The publish request goes out with AppCatalog.ReadWrite.All, and that scope stays
                // set on the shared provider afterwards.
                GraphAuthenticationProvider.Scopes = new List<string>
                {
                    "https://graph.microsoft.com/AppCatalog.ReadWrite.All"
                };
                try
                {
                    // The catalog takes the package itself as the body, so the request is built
                    // by hand with the zip as its only content.
                    var request = new RequestInformation(Method.POST, "{+baseurl}/appCatalogs/teamsApps", new Dictionary<string, object>());
                    // The package bytes go into a fresh stream and are sent as the body with the
                    // zip content type.
                    request.SetStreamContent(new MemoryStream(fileBytes), "application/zip");
                    // The response is parsed into a TeamsApp. If DisplayName is missing, the
                    // success toast simply leaves the name blank.
                    var teamsApp = await GraphServiceClient.RequestAdapter.SendAsync(request, Microsoft.Graph.Models.TeamsApp.CreateFromDiscriminatorValue).ConfigureAwait(false);
                    ToastService?.ShowSuccess($"Successfully published the Teams app {teamsApp?.DisplayName}!");
                }
                catch (Exception ex)
                {
                    ToastService?.ShowWarning("Error publishing the Teams app! " + ex.Message);
                }
            }

            // The download still runs when publishing failed, because the catch shows a toast
            // without returning. DownloadTeamsAppPackageAsync builds its own copy of the package.
            if (download)
            {
                await DownloadTeamsAppPackageAsync().ConfigureAwait(false);
            }
        }
    }
}
