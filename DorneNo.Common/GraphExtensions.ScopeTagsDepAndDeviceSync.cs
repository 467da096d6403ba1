/*
 * Extension methods on the Microsoft Graph beta and v1 service clients for Intune device
 * management. They read macOS VPP apps, DEP onboarding settings, the Apple device identities
 * imported under a setting, and iOS DEP enrollment profiles, and they can replace or add a
 * device's role scope tags or trigger a device sync. Each read builds an optional OData filter,
 * fetches the first page, then lets a PageIterator follow the remaining pages while a callback
 * appends each item to a local list. Scope tag changes fetch the device first, then patch a body
 * holding only the Id and the new tag list. Graph OData errors and ServiceException are logged and
 * swallowed, so callers get an empty or partly filled list, or a silent no-op, and only argument
 * checks or other exception types reach them.
 */
using Microsoft.Graph;
using Microsoft.Graph.Beta.Models;

using System.Globalization;

using GraphServiceClient = Microsoft.Graph.Beta.GraphServiceClient;
using MicrosoftGraph = Microsoft.Graph;
using MicrosoftGraphBetaModelsOData = Microsoft.Graph.Beta.Models.ODataErrors;
using MicrosoftGraphModelsOData = Microsoft.Graph.Models.ODataErrors;

namespace DorneNo.Common
{
    public static partial class GraphExtensions
    {
        /// <summary>
        /// Returns the macOS VPP apps known to Intune, or only the one whose id equals vppAppId
        /// when it is given; an empty or null vppAppId means no id clause is added.
        /// </summary>
        public static async Task<List<MacOsVppApp>> GetMacOsBetaVppAppAsync(this GraphServiceClient graphServiceBetaClient, string? vppAppId = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));

            // This list is assigned only after every page has been read and filtered, so any
            // logged error below leaves the caller with an empty list, never a partial one.
            List<MacOsVppApp> macOsAppsList = new();
            try
            {
                List<MobileApp> mobileAppsList = new();

                string filterString = "isOf('microsoft.graph.macOsVppApp')";
                if (!string.IsNullOrEmpty(vppAppId))
                {
                    // Single quotes are doubled to escape them inside an OData string literal; for
                    // example, an id of a'b produces the filter
                    // isOf('microsoft.graph.macOsVppApp') and id eq 'a''b'.
                    filterString += " and id eq '" + vppAppId.Replace("'", "''", StringComparison.Ordinal) + "'";
                }

                // Only the first page comes back from this call; the page iterator below requests
                // every following page through the response's next link.
                var mobileAppsResponse = await graphServiceBetaClient.DeviceAppManagement.MobileApps.GetAsync((requestConfiguration) =>
                {
                    // Querystring params => OData inline , e.g. $filter=startswith(givenName, 'G') or startswith(surname, 'w') $top=5
                    requestConfiguration.QueryParameters.Filter = filterString;
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
                // A null response or a null Value skips iteration entirely, and the method returns
                // an empty list.
                if (mobileAppsResponse?.Value != null)
                {
                    PageIterator<MobileApp, MobileAppCollectionResponse> pageIterator = PageIterator<MobileApp, MobileAppCollectionResponse>
                        .CreatePageIterator(graphServiceBetaClient, mobileAppsResponse, (mobileApp) =>
                        {
                            mobileAppsList.Add(mobileApp);
                            // Returning true tells the iterator to keep going, so every item on
                            // every page is collected.
                            return true;
                        });
                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
                // The server filter is repeated on the client: items with a null or different
                // OdataType are dropped, case-insensitively, before Cast, which relies on the
                // deserializer having built a MacOsVppApp for that type.
                macOsAppsList = mobileAppsList.Where(app => !string.IsNullOrEmpty(app.OdataType) && app.OdataType.Equals("#microsoft.graph.macOsVppApp", StringComparison.OrdinalIgnoreCase)).Cast<MacOsVppApp>().ToList();
            }
            catch (MicrosoftGraphBetaModelsOData.ODataError ex)
            {
                // Errors from either Graph model namespace and ServiceException are logged and not
                // rethrown; other exception types, such as a cancellation, still propagate to the
                // caller.
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (MicrosoftGraphModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }

            return macOsAppsList;
        }

        /// <summary>
        /// Lists every imported Apple device identity under one DEP onboarding setting, with no
        /// filter applied. An empty depTokenId throws ArgumentNullException just as a null one
        /// does.
        /// </summary>
        public static async Task<List<ImportedAppleDeviceIdentity>> GetBetaDepDevicesForTokenIdAsync(this GraphServiceClient graphServiceBetaClient, string depTokenId, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));
            if (string.IsNullOrEmpty(depTokenId))
            {
                throw new ArgumentNullException(nameof(depTokenId));
            }

            List<ImportedAppleDeviceIdentity> deviceList = new();
            try
            {
                // Passing null as the request configuration sends the request with no query
                // options, so the server's default paging applies and the iterator collects all
                // pages.
                var deviceListPage = await graphServiceBetaClient.DeviceManagement.DepOnboardingSettings[depTokenId].ImportedAppleDeviceIdentities.GetAsync(null, cancellationToken).ConfigureAwait(false);
                if (deviceListPage?.Value != null)
                {
                    PageIterator<ImportedAppleDeviceIdentity, ImportedAppleDeviceIdentityCollectionResponse> pageIterator = PageIterator<ImportedAppleDeviceIdentity, ImportedAppleDeviceIdentityCollectionResponse>
                        .CreatePageIterator(graphServiceBetaClient, deviceListPage, (device) =>
                        {
                            deviceList.Add(device);
                            return true;
                        });
                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (MicrosoftGraphBetaModelsOData.ODataError ex)
            {
                // Items are appended as pages arrive, so an error partway through the iteration
                // returns the devices from pages already read rather than an empty list.
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (MicrosoftGraphModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }

            return deviceList;
        }

        /// <summary>
        /// Makes scopeTagId the device's only role scope tag. Although scopeTagId is optional in
        /// the signature, a null or empty value throws. Example: tags [0, 5] with scopeTagId 5 are
        /// patched to [5] because the count is not one; [5] is left as is; [] becomes [5].
        /// </summary>
        public static async Task ReplaceBetaDeviceScopeTagAsync(this GraphServiceClient graphServiceBetaClient, string managedDeviceId, string? scopeTagId = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));
            if (string.IsNullOrEmpty(managedDeviceId))
            {
                throw new ArgumentNullException(nameof(managedDeviceId));
            }

            if (string.IsNullOrEmpty(scopeTagId))
            {
                throw new ArgumentNullException(nameof(scopeTagId));
            }

            try
            {
                // The current device is read first because the decision to patch depends on its
                // existing tags; a null result is only logged, and nothing is patched.
                var device = await graphServiceBetaClient.DeviceManagement.ManagedDevices[managedDeviceId].GetAsync(null, cancellationToken).ConfigureAwait(false);
                if (device != null)
                {
                    var tagIds = new List<string>();
                    if (device.RoleScopeTagIds != null)
                    {
                        // ToList makes a separate list, so clearing it below does not alter the
                        // RoleScopeTagIds collection held by the fetched device.
                        tagIds = device.RoleScopeTagIds.ToList();
                    }

                    // Tags are compared case-insensitively under the current culture; only when the
                    // tag, in any casing, is already the device's only tag is nothing patched.
                    if (tagIds.Count != 1 || !tagIds.Select(i => i.ToLower(CultureInfo.CurrentCulture)).Contains(scopeTagId.ToLower(CultureInfo.CurrentCulture)))
                    {
                        // Clearing before adding guarantees the patched list has exactly one
                        // entry, whatever tags the device had before.
                        tagIds.Clear();
                        tagIds.Add(scopeTagId);

                        device.RoleScopeTagIds = tagIds.Distinct().ToList();
                        // The patch body carries only Id and RoleScopeTagIds, so no other property
                        // of the fetched device is sent back in the PATCH request.
                        var newDevice = new ManagedDevice
                        {
                            Id = device.Id,
                            RoleScopeTagIds = tagIds.Distinct().ToList(),
                        };
                        Logger.LogErrorMessage("Setting scope tag to " + scopeTagId + " on device ID " + managedDeviceId);

                        // Patch
                        await graphServiceBetaClient.DeviceManagement.ManagedDevices[managedDeviceId].PatchAsync(newDevice, cancellationToken: cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        Logger.LogErrorMessage($"Scope tag {scopeTagId} already exists on device ID {managedDeviceId}, skipping update");
                    }
                }
                else
                {
                    Logger.LogErrorMessage("Couldn't find a matching device for device ID " + managedDeviceId + "!");
                }
            }
            catch (MicrosoftGraphBetaModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (MicrosoftGraphModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
        }

        /// <summary>
        /// Appends scopeTagId to the device's existing role scope tags, keeping the tags it already
        /// has. A null or empty id throws. Example: [0] plus 5 is patched to [0, 5]; [0, 5] plus 5
        /// causes no request and only an information log.
        /// </summary>
        public static async Task AddBetaDeviceScopeTagAsync(this GraphServiceClient graphServiceBetaClient, string managedDeviceId, string? scopeTagId = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));
            if (string.IsNullOrEmpty(managedDeviceId))
            {
                throw new ArgumentNullException(nameof(managedDeviceId));
            }

            if (string.IsNullOrEmpty(scopeTagId))
            {
                throw new ArgumentNullException(nameof(scopeTagId));
            }

            try
            {
                var device = await graphServiceBetaClient.DeviceManagement.ManagedDevices[managedDeviceId].GetAsync(null, cancellationToken).ConfigureAwait(false);
                if (device != null)
                {
                    var tagIds = new List<string>();
                    if (device.RoleScopeTagIds != null)
                    {
                        tagIds = device.RoleScopeTagIds.ToList();
                    }

                    // The membership test lowercases both sides under the current culture, so an
                    // existing tag abc blocks adding ABC, and that case skips the patch.
                    if (!tagIds.Select(i => i.ToLower(CultureInfo.CurrentCulture)).Contains(scopeTagId.ToLower(CultureInfo.CurrentCulture)))
                    {
                        tagIds.Add(scopeTagId);

                        // Distinct compares exactly, so it only removes duplicates that were
                        // already on the device: [0, 0] plus 5 becomes [0, 5].
                        device.RoleScopeTagIds = tagIds.Distinct().ToList();
                        // As in the replace method, the body sends only Id and the merged tag
                        // list, so other device properties are left out of the PATCH.
                        var newDevice = new ManagedDevice
                        {
                            Id = device.Id,
                            RoleScopeTagIds = tagIds.Distinct().ToList(),
                        };
                        Logger.LogWarningMessage("Adding scope tag " + scopeTagId + " to device ID " + managedDeviceId);

                        // Patch
                        await graphServiceBetaClient.DeviceManagement.ManagedDevices[managedDeviceId].PatchAsync(newDevice, cancellationToken: cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        Logger.LogInformationMessage($"Scope tag {scopeTagId} already exists on device ID {managedDeviceId}, skipping update");
                    }
                }
                else
                {
                    Logger.LogErrorMessage("Couldn't find a matching device for device ID " + managedDeviceId + "!");
                }
            }
            catch (MicrosoftGraphBetaModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (MicrosoftGraphModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
        }

        /// <summary>
        /// Asks Intune, through the beta client, to sync the given device. Only the device's Id is
        /// read from the object passed in.
        /// </summary>
        public static async Task SyncManagedBetaDeviceAsync(this GraphServiceClient graphServiceBetaClient, ManagedDevice managedDevice, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));
            ArgumentNullException.ThrowIfNull(managedDevice, nameof(managedDevice));

            try
            {
                Logger.LogErrorMessage("Triggering sync for device with ID " + managedDevice.Id);
                // The sync action is a POST with no body; the method returns once that request
                // completes or its error has been logged.
                await graphServiceBetaClient.DeviceManagement.ManagedDevices[managedDevice.Id].SyncDevice.PostAsync(null, cancellationToken).ConfigureAwait(false);
            }
            catch (MicrosoftGraphBetaModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (MicrosoftGraphModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same sync action through the v1 client, addressed by id; an empty id throws. Only the v1
        /// ODataError type is caught here because the v1 client raises v1 error models.
        /// </summary>
        public static async Task SyncManagedDeviceByIdAsync(this MicrosoftGraph.GraphServiceClient graphServiceClient, string managedDeviceId, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));
            if (string.IsNullOrEmpty(managedDeviceId))
            {
                throw new ArgumentNullException(nameof(managedDeviceId));
            }

            try
            {
                Logger.LogInformationMessage("Triggering sync for device with ID " + managedDeviceId);
                await graphServiceClient.DeviceManagement.ManagedDevices[managedDeviceId].SyncDevice.PostAsync(null, cancellationToken).ConfigureAwait(false);
            }
            catch (MicrosoftGraphModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same as SyncManagedDeviceByIdAsync, but it takes a v1 ManagedDevice and builds the
        /// request path from its Id.
        /// </summary>
        public static async Task SyncManagedDevice(this MicrosoftGraph.GraphServiceClient graphServiceClient, MicrosoftGraph.Models.ManagedDevice managedDevice, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));
            ArgumentNullException.ThrowIfNull(managedDevice, nameof(managedDevice));

            try
            {
                Logger.LogErrorMessage("Triggering sync for device with ID " + managedDevice.Id);
                await graphServiceClient.DeviceManagement.ManagedDevices[managedDevice.Id].SyncDevice.PostAsync(null, cancellationToken).ConfigureAwait(false);
            }
            catch (MicrosoftGraphModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the DEP onboarding settings: only the one matching depTokenId when it is given,
        /// otherwise all of them. Both branches page through results the same way and return a
        /// partial list if an error is logged mid-iteration.
        /// </summary>
        public static async Task<List<DepOnboardingSetting>> GetBetaDepOnboardingSettingAsync(this GraphServiceClient graphServiceBetaClient, string? depTokenId = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));

            List<DepOnboardingSetting> resultList = new();
            try
            {
                // The filter starts empty and gains a clause only for a non-empty id, so the check
                // below picks between a filtered and an unfiltered request; for example, an id of
                // abc gives id eq 'abc'.
                string filterString = string.Empty;
                if (!string.IsNullOrEmpty(depTokenId))
                {
                    filterString += "id eq '" + depTokenId.Replace("'", "''", StringComparison.Ordinal) + "'";
                }

                if (!string.IsNullOrEmpty(filterString))
                {
                    var depTokenResponse = await graphServiceBetaClient.DeviceManagement.DepOnboardingSettings.GetAsync((requestConfiguration) =>
                    {
                        // Querystring params => OData inline , e.g. $filter=startswith(givenName, 'G') or startswith(surname, 'w') $top=5
                        requestConfiguration.QueryParameters.Filter = filterString;
                    }, cancellationToken: cancellationToken).ConfigureAwait(false);
                    if (depTokenResponse?.Value != null)
                    {
                        PageIterator<DepOnboardingSetting, DepOnboardingSettingCollectionResponse> pageIterator = PageIterator<DepOnboardingSetting, DepOnboardingSettingCollectionResponse>
                            .CreatePageIterator(graphServiceBetaClient, depTokenResponse, (depToken) =>
                            {
                                resultList.Add(depToken);
                                return true;
                            });
                        await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                else
                {
                    // With no request configuration no $filter is sent, and every onboarding
                    // setting on every page is collected.
                    var depTokenResponse = await graphServiceBetaClient.DeviceManagement.DepOnboardingSettings.GetAsync(null, cancellationToken: cancellationToken).ConfigureAwait(false);
                    if (depTokenResponse?.Value != null)
                    {
                        PageIterator<DepOnboardingSetting, DepOnboardingSettingCollectionResponse> pageIterator = PageIterator<DepOnboardingSetting, DepOnboardingSettingCollectionResponse>
                            .CreatePageIterator(graphServiceBetaClient, depTokenResponse, (depToken) =>
                            {
                                resultList.Add(depToken);
                                return true;
                            });
                        await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (MicrosoftGraphBetaModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (MicrosoftGraphModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }

            return resultList;
        }

        /// <summary>
        /// Returns the iOS DEP enrollment profiles under the given onboarding setting, optionally
        /// only the one with profileId. The setting's Id forms the request path. Example: profileId
        /// p1 gives the filter IsOf('microsoft.graph.depIOSEnrollmentProfile') and id eq 'p1'.
        /// </summary>
        public static async Task<List<DepIOSEnrollmentProfile>> GetBetaDepIOSEnrollmentProfileAsync(this GraphServiceClient graphServiceBetaClient, DepOnboardingSetting depToken, string? profileId = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));
            ArgumentNullException.ThrowIfNull(depToken, nameof(depToken));

            List<DepIOSEnrollmentProfile> resultList = new();
            try
            {
                string filterString = "IsOf('microsoft.graph.depIOSEnrollmentProfile')";
                if (!string.IsNullOrEmpty(profileId))
                {
                    filterString += " and id eq '" + profileId.Replace("'", "''", StringComparison.Ordinal) + "'";
                }

                var enrollmentProfilesResponse = await graphServiceBetaClient.DeviceManagement.DepOnboardingSettings[depToken.Id].EnrollmentProfiles.GetAsync((requestConfiguration) =>
                {
                    // Querystring params => OData inline , e.g. $filter=startswith(givenName, 'G') or startswith(surname, 'w') $top=5
                    requestConfiguration.QueryParameters.Filter = filterString;
                }, cancellationToken: cancellationToken).ConfigureAwait(false);
                if (enrollmentProfilesResponse?.Value != null)
                {
                    // The iterator is typed on the base EnrollmentProfile because that is what the
                    // collection response holds; narrowing to the derived type happens per item in
                    // the callback.
                    PageIterator<EnrollmentProfile, EnrollmentProfileCollectionResponse> pageIterator = PageIterator<EnrollmentProfile, EnrollmentProfileCollectionResponse>
                        .CreatePageIterator(graphServiceBetaClient, enrollmentProfilesResponse, (enrollmentProfile) =>
                        {
                            // The pattern match keeps only items deserialized as
                            // DepIOSEnrollmentProfile, backing up the server-side type filter.
                            if (enrollmentProfile is DepIOSEnrollmentProfile depEnrollmentProfile)
                            {
                                resultList.Add(depEnrollmentProfile);
                            }

                            // True is returned for skipped items too, so a non-matching profile
                            // never stops the iteration early.
                            return true;
                        });
                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (MicrosoftGraphBetaModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (MicrosoftGraphModelsOData.ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }

            // On a logged error this holds whatever matching profiles were collected before the
            // failure, which may be none.
            return resultList;
        }
    }
}
