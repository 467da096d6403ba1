/*
 * Creates missing Intune app assignments and looks up directory groups and devices through
 * Microsoft Graph JSON batching. Each method follows the same path: it checks its arguments,
 * splits the input into sets, queues one request step per item into a
 * BatchRequestContentCollection, posts the collection, and then reads each step's response by its
 * key. A step whose response raises an OData, service or JSON error is logged with its request and
 * skipped, so the returned list holds only results that were read successfully. A failure of the
 * batch post itself propagates to the caller. The methods share no state beyond the static Logger
 * and need no particular call order.
 */
using Lumagate.StringHelpers;
using Microsoft.Graph;
using Microsoft.Graph.Beta.Models;
using DorneNo.Common.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using AppAssignment = Microsoft.Graph.Beta.Models.MobileAppAssignment;
using Group = Microsoft.Graph.Models.Group;

namespace DorneNo.Common;

public static partial class GraphExtensions
{
    /// <summary>
    /// Compares each app's InstallGroupId and RemoveGroupId against the supplied assignments, posts
    /// only the ones that are missing, and returns the assignments Graph sent back. Apps are
    /// handled in the sets produced by SplitIntoSets(10), with one batch post per set. Each app
    /// adds zero, one or two steps; for example, an app with both group IDs set and no matching
    /// assignments adds two steps.
    /// </summary>
    public static async Task<List<AppAssignment>> BatchCreateBetaVppAppAssignmentsForCatalogAppsAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient, IEnumerable<AppEntity> appList, IEnumerable<AppAssignment> appAssignments, CancellationToken cancellationToken = default)
    {
        // Null arguments throw before any work is done; an empty appList or appAssignments is
        // accepted.
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));
        ArgumentNullException.ThrowIfNull(appList, nameof(appList));
        ArgumentNullException.ThrowIfNull(appAssignments, nameof(appAssignments));

        var createdAssignments = new List<AppAssignment>();
        // Materialised once so the per-app searches below enumerate a list rather than re-running
        // the caller's sequence for every app.
        var mobileAppAssignments = appAssignments.ToList();

        try
        {
            var appBatchSet = appList.SplitIntoSets(10);

            Logger.LogInformationMessage($"Received a list of {appList.Count()} app names to assign.");

            foreach (var appBatch in appBatchSet)
            {
                // A fresh collection for each set keeps that set's step keys separate; the Graph
                // SDK's BatchRequestContentCollection itself splits more than 20 steps across
                // several batch requests when posted.
                var batchRequestContent = new BatchRequestContentCollection(graphServiceBetaClient);

                foreach (var app in appBatch)
                {
                    #region INSTALL

                    // An app with no install group gets neither an install check nor an install
                    // request.
                    if (!string.IsNullOrEmpty(app.InstallGroupId))
                    {
                        // The search spans every assignment in mobileAppAssignments, whatever app
                        // it belongs to, so the caller sets the scope by what it passes in. The
                        // OdataType test runs before the cast, so the cast only applies to group
                        // targets, and GroupId is compared with ==, which is case-sensitive.
                        var existingInstallIntent = mobileAppAssignments.Where(appAssignment => appAssignment.Intent.HasValue && appAssignment.Intent.Value == InstallIntent.Required && !string.IsNullOrEmpty(appAssignment.Target?.OdataType) && appAssignment.Target.OdataType.Equals("#microsoft.graph.groupAssignmentTarget", StringComparison.OrdinalIgnoreCase) && ((GroupAssignmentTarget)appAssignment.Target).GroupId == app.InstallGroupId).FirstOrDefault();
                        if (existingInstallIntent == null)
                        {
                            Logger.LogWarningMessage($"Install assignment for app {app.DisplayName} ({app.Platform}) to group ID {app.InstallGroupId} is missing, queuing for creation...");

                            // A new install assignment always has Required intent and a direct
                            // source, and it targets only the install group.
                            var request = new AppAssignment()
                            {
                                Intent = InstallIntent.Required,
                                Target = new GroupAssignmentTarget()
                                {
                                    GroupId = app.InstallGroupId,
                                },
                                Source = DeviceAndAppManagementAssignmentSource.Direct
                            };

                            // Settings follow app.Platform case-insensitively. iOS and Mac get VPP
                            // device licensing with uninstall on device removal, and Windows gets
                            // default Win32 LOB settings. Any other value, including null or
                            // empty, falls through to the iOS VPP settings; for example, Platform
                            // "MAC" selects MacOsVppAppAssignmentSettings, while "Android" ends in
                            // the else branch.
                            if (!string.IsNullOrEmpty(app.Platform) && app.Platform.Equals("iOS", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Settings = new IosVppAppAssignmentSettings
                                {
                                    UseDeviceLicensing = true,
                                    UninstallOnDeviceRemoval = true
                                };
                            }
                            else if (!string.IsNullOrEmpty(app.Platform) && app.Platform.Equals("Mac", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Settings = new MacOsVppAppAssignmentSettings
                                {
                                    UseDeviceLicensing = true,
                                    UninstallOnDeviceRemoval = true
                                };
                            }
                            else if (!string.IsNullOrEmpty(app.Platform) && app.Platform.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Settings = new Win32LobAppAssignmentSettings();
                            }
                            else
                            {
                                request.Settings = new IosVppAppAssignmentSettings
                                {
                                    UseDeviceLicensing = true,
                                    UninstallOnDeviceRemoval = true
                                };
                            }

                            // app.RowKey is used as the mobile app ID in the request path; the
                            // request is only built and queued here, not sent.
                            var assignmentRequest = graphServiceBetaClient.DeviceAppManagement.MobileApps[app.RowKey].Assignments.ToPostRequestInformation(request);
                            await batchRequestContent.AddBatchRequestStepAsync(assignmentRequest).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    }

                    #endregion INSTALL

                    #region UNINSTALL

                    // Same check as the install section, but for Uninstall intent against
                    // RemoveGroupId. The two sections run independently, so one app can queue both
                    // an install step and an uninstall step in the same batch.
                    if (!string.IsNullOrEmpty(app.RemoveGroupId))
                    {
                        var existingUninstallIntent = mobileAppAssignments.Where(appAssignment => appAssignment.Intent.HasValue && appAssignment.Intent.Value.Equals(InstallIntent.Uninstall) && !string.IsNullOrEmpty(appAssignment.Target?.OdataType) && appAssignment.Target.OdataType.Equals("#microsoft.graph.groupAssignmentTarget", StringComparison.OrdinalIgnoreCase) && ((GroupAssignmentTarget)appAssignment.Target).GroupId == app.RemoveGroupId).FirstOrDefault();
                        if (existingUninstallIntent == null)
                        {
                            Logger.LogWarningMessage($"Remove assignment for app {app.DisplayName} ({app.Platform}) to group ID {app.RemoveGroupId} is missing, queuing for creation...");

                            var request = new AppAssignment()
                            {
                                Intent = InstallIntent.Uninstall,
                                Target = new GroupAssignmentTarget()
                                {
                                    GroupId = app.RemoveGroupId,
                                },
                                Source = DeviceAndAppManagementAssignmentSource.Direct
                            };
                            // Uninstall settings mirror the install ones per platform, but they
                            // set only UseDeviceLicensing and leave UninstallOnDeviceRemoval
                            // unset.
                            if (!string.IsNullOrEmpty(app.Platform) && app.Platform.Equals("iOS", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Settings = new IosVppAppAssignmentSettings
                                {
                                    UseDeviceLicensing = true,
                                };
                            }
                            else if (!string.IsNullOrEmpty(app.Platform) && app.Platform.Equals("Mac", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Settings = new MacOsVppAppAssignmentSettings
                                {
                                    UseDeviceLicensing = true,
                                };
                            }
                            else if (!string.IsNullOrEmpty(app.Platform) && app.Platform.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Settings = new Win32LobAppAssignmentSettings();
                            }
                            else
                            {
                                request.Settings = new IosVppAppAssignmentSettings
                                {
                                    UseDeviceLicensing = true,
                                };
                            }

                            var assignmentRequest = graphServiceBetaClient.DeviceAppManagement.MobileApps[app.RowKey].Assignments.ToPostRequestInformation(request);
                            await batchRequestContent.AddBatchRequestStepAsync(assignmentRequest).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    }

                    #endregion UNINSTALL
                }

                // Skips the network call when every app in the set either already had its
                // assignments or had no group IDs.
                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    // An exception from the post is not caught per step; it ends the whole method,
                    // and the assignments collected from earlier sets are not returned.
                    var batchResponseContent = await graphServiceBetaClient.Batch.PostAsync(batchRequestContent, cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    // Responses are read by the same step keys used when the requests were queued,
                    // so each result is matched to its own request whatever order Graph answers
                    // in.
                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        try
                        {
                            // A failure while reading a step lands in one of the catches below,
                            // which log the step key and the request as JSON and then move on to
                            // the next step.
                            var response = await batchResponseContent.GetResponseByIdAsync<AppAssignment>(batchRequestStep.Key).ConfigureAwait(continueOnCapturedContext: false);
                            createdAssignments.Add(response);
                        }
                        catch (Microsoft.Graph.Beta.Models.ODataErrors.ODataError betaOde)
                        {
                            // The beta ODataError, the v1.0 ODataError, ServiceException and
                            // JsonException are unrelated types, so each needs its own catch
                            // clause even though the logged text is the same.
                            Logger.LogErrorMessage($"Error processing app assignment step {batchRequestStep.Key}: {betaOde.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", betaOde);
                        }
                        catch (Microsoft.Graph.Models.ODataErrors.ODataError ode)
                        {
                            Logger.LogErrorMessage($"Error processing app assignment step {batchRequestStep.Key}: {ode.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ode);
                        }
                        catch (ServiceException se)
                        {
                            Logger.LogErrorMessage($"Error processing app assignment step {batchRequestStep.Key}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                        }
                        catch (JsonException je)
                        {
                            Logger.LogErrorMessage($"Error processing app assignment step {batchRequestStep.Key}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                        }
                    }
                }
                else
                {
                    // Reached when no app in the set needed a new assignment.
                    Logger.LogDebugMessage($"No batch request steps to submit!");
                }
            }
        }
        catch
        {
            // pass it along
            throw;
        }

        // Holds only the assignments whose responses were read, so its count can be lower than the
        // number of requests queued.
        return createdAssignments;
    }

    /// <summary>
    /// Looks up v1.0 groups whose display name starts with each given name, using one batched GET
    /// per distinct name, and returns all matches in one list. Matching is by prefix, so the name
    /// "Sales" also returns a group named "Sales EMEA", and a group appears more than once if its
    /// name starts with two of the requested names.
    /// </summary>
    public static async Task<List<Group>> BatchGetGroupsForGroupNameListAsync(this GraphServiceClient graphServiceClient, IEnumerable<string> groupNames, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));
        ArgumentNullException.ThrowIfNull(groupNames, nameof(groupNames));

        var matchingGroups = new List<Group>();

        try
        {
            // Distinct uses default, case-sensitive string equality, so "Sales" and "sales" both
            // stay and are both queried. The 20 passed to SplitIntoSets matches Graph's limit of
            // 20 requests per batch.
            var groupNameBatchSet = groupNames.Distinct().SplitIntoSets(20);

            foreach (var groupNameBatch in groupNameBatchSet)
            {
                var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

                foreach (var groupName in groupNameBatch)
                {
                    // Single quotes are doubled, as OData string literals require, so the name
                    // O'Brien becomes startsWith(displayName, 'O''Brien').
                    var groupRequest = graphServiceClient.Groups.ToGetRequestInformation(requestConfiguration =>
                    requestConfiguration.QueryParameters.Filter = $"startsWith(displayName, '{groupName?.Replace("'", "''")}')");

                    await batchRequestContent.AddBatchRequestStepAsync(groupRequest).ConfigureAwait(continueOnCapturedContext: false);
                }

                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    var batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        try
                        {
                            // Each step's collection response holds the groups for one name. A
                            // null Value is skipped rather than added.
                            var response = await batchResponseContent.GetResponseByIdAsync<Microsoft.Graph.Models.GroupCollectionResponse>(batchRequestStep.Key).ConfigureAwait(continueOnCapturedContext: false);
                            if (response.Value != null)
                            {
                                matchingGroups.AddRange(response.Value);
                            }
                        }
                        catch (Microsoft.Graph.Models.ODataErrors.ODataError ode)
                        {
                            // The log line carries the step key and the serialised request, so a
                            // failed lookup can be traced back to its name.
                            Logger.LogErrorMessage($"Error processing get groups step {batchRequestStep.Key}: {ode.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ode);
                        }
                        catch (ServiceException se)
                        {
                            Logger.LogErrorMessage($"Error processing get groups step {batchRequestStep.Key}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                        }
                        catch (JsonException je)
                        {
                            Logger.LogErrorMessage($"Error processing get groups step {batchRequestStep.Key}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                        }
                    }
                }
                else
                {
                    Logger.LogDebugMessage($"No batch request steps to submit!");
                }
            }
        }
        catch
        {
            // pass it along
            throw;
        }

        // Empty when groupNames is empty, because then no set produces a post.
        return matchingGroups;
    }

    /// <summary>
    /// Beta-client counterpart of the group lookup above. It uses the same prefix filter, distinct
    /// names and sets of 20, but the requests go through the beta client and return beta Group
    /// models.
    /// </summary>
    public static async Task<List<Microsoft.Graph.Beta.Models.Group>> BatchGetBetaGroupsForGroupNameListAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient, IEnumerable<string> groupNames, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));
        ArgumentNullException.ThrowIfNull(groupNames, nameof(groupNames));

        var matchingGroups = new List<Microsoft.Graph.Beta.Models.Group>();

        try
        {
            var groupNameBatchSet = groupNames.Distinct().SplitIntoSets(20);

            foreach (var groupNameBatch in groupNameBatchSet)
            {
                var batchRequestContent = new BatchRequestContentCollection(graphServiceBetaClient);

                foreach (var groupName in groupNameBatch)
                {
                    var groupRequest = graphServiceBetaClient.Groups.ToGetRequestInformation(requestConfiguration =>
                    requestConfiguration.QueryParameters.Filter = $"startsWith(displayName, '{groupName?.Replace("'", "''")}')");

                    await batchRequestContent.AddBatchRequestStepAsync(groupRequest).ConfigureAwait(continueOnCapturedContext: false);
                }

                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    var batchResponseContent = await graphServiceBetaClient.Batch.PostAsync(batchRequestContent, cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        try
                        {
                            var response = await batchResponseContent.GetResponseByIdAsync<Microsoft.Graph.Beta.Models.GroupCollectionResponse>(batchRequestStep.Key).ConfigureAwait(continueOnCapturedContext: false);
                            if (response.Value != null)
                            {
                                matchingGroups.AddRange(response.Value);
                            }
                        }
                        catch (Microsoft.Graph.Beta.Models.ODataErrors.ODataError ode)
                        {
                            // Both the beta and the v1.0 ODataError are caught because they are
                            // unrelated types. The messages are identical, so only the step key
                            // and the logged request tell the failures apart.
                            Logger.LogErrorMessage($"Error processing get groups step {batchRequestStep.Key}: {ode.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ode);
                        }
                        catch (Microsoft.Graph.Models.ODataErrors.ODataError ode)
                        {
                            Logger.LogErrorMessage($"Error processing get groups step {batchRequestStep.Key}: {ode.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ode);
                        }
                        catch (ServiceException se)
                        {
                            Logger.LogErrorMessage($"Error processing get groups step {batchRequestStep.Key}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                        }
                        catch (JsonException je)
                        {
                            Logger.LogErrorMessage($"Error processing get groups step {batchRequestStep.Key}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                        }
                    }
                }
                else
                {
                    Logger.LogDebugMessage($"No batch request steps to submit!");
                }
            }
        }
        catch (Exception)
        {
            // pass it along
            throw;
        }

        return matchingGroups;
    }

    /// <summary>
    /// Resolves device registration IDs to directory Device objects. It sends one exact deviceId
    /// filter per distinct ID, in batches, and returns every device that matches.
    /// </summary>
    public static async Task<List<Microsoft.Graph.Models.Device>> BatchGetAzureAdDeviceListForDeviceRegistrationIdListAsync(this GraphServiceClient graphServiceClient, IEnumerable<string> deviceRegistrationIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));
        ArgumentNullException.ThrowIfNull(deviceRegistrationIds, nameof(deviceRegistrationIds));

        var matchingDevices = new List<Microsoft.Graph.Models.Device>();

        try
        {
            // Duplicate IDs are dropped before batching, so repeating an ID does not repeat its
            // query or its result.
            var deviceRegistrationIdBatches = deviceRegistrationIds.Distinct().SplitIntoSets(20);

            foreach (var deviceRegistrationIdBatch in deviceRegistrationIdBatches)
            {
                var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

                foreach (var deviceRegistrationId in deviceRegistrationIdBatch)
                {
                    // An exact eq match, unlike the prefix filter used for groups. Quotes are
                    // doubled the same way, for example an ID containing a' is sent as 'a'''.
                    var deviceRequest = graphServiceClient.Devices.ToGetRequestInformation(requestConfiguration =>
                    requestConfiguration.QueryParameters.Filter = $"deviceId eq '{deviceRegistrationId?.Replace("'", "''")}'");

                    await batchRequestContent.AddBatchRequestStepAsync(deviceRequest).ConfigureAwait(continueOnCapturedContext: false);
                }

                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    var batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);

                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        try
                        {
                            // An ID with no matching device gives an empty Value and adds nothing,
                            // so the result can be shorter than the input without any error being
                            // logged.
                            var response = await batchResponseContent.GetResponseByIdAsync<Microsoft.Graph.Models.DeviceCollectionResponse>(batchRequestStep.Key).ConfigureAwait(continueOnCapturedContext: false);
                            if (response.Value != null)
                            {
                                matchingDevices.AddRange(response.Value);
                            }
                        }
                        catch (Microsoft.Graph.Models.ODataErrors.ODataError ode)
                        {
                            Logger.LogErrorMessage($"Error processing get devices step {batchRequestStep.Key}: {ode.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ode);
                        }
                        catch (ServiceException se)
                        {
                            Logger.LogErrorMessage($"Error processing get devices step {batchRequestStep.Key}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                        }
                        catch (JsonException je)
                        {
                            Logger.LogErrorMessage($"Error processing get devices step {batchRequestStep.Key}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                        }
                    }
                }
                else
                {
                    // Logged at error level here, unlike the debug message the group and
                    // assignment methods use for an empty set.
                    Logger.LogErrorMessage($"No device IDs to query!");
                }
            }
        }
        catch
        {
            // pass it along
            throw;
        }

        // The list is flat and not keyed by input, so pairing a device with the ID it was
        // requested for means comparing against each Device's DeviceId.
        return matchingDevices;
    }
}
