/*
 * Applies bulk changes through Microsoft Graph JSON batching: it renames managed devices from
 * serial-number mappings via the beta client, and adds or removes directory objects as members of
 * a group via the v1.0 client. Each method drops duplicate input, passes it to SplitIntoSets with
 * 20 (the Graph JSON batch limit of 20 requests), and builds one batch for each set. It posts that
 * batch, then reads back each step's response by its step key. The rename method writes the new
 * name onto the caller's ManagedDevice objects and returns only the ones whose rename succeeded.
 * The group methods return one item for each step with its status and body, whether it succeeded
 * or failed.
 */
using Lumagate.StringHelpers;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace DorneNo.Common;

public static partial class GraphExtensions {

    /// <summary>
    /// Renames a list of device name mappings asynchronously using batch requests to the Microsoft Graph Beta API.
    /// </summary>
    public static async Task<List<ManagedDevice>> BatchRenameDeviceToMappingAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient, IEnumerable<DeviceNameMapping> deviceNameMappings, IEnumerable<ManagedDevice> managedDevices, bool evalOnly = false, System.Threading.CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient, nameof(graphServiceBetaClient));
        ArgumentNullException.ThrowIfNull(deviceNameMappings, nameof(deviceNameMappings));
        ArgumentNullException.ThrowIfNull(managedDevices, nameof(managedDevices));

        List<ManagedDevice> responseItemList = [];
        // The devices are copied into a list because every mapping scans it and the URI lookup
        // scans it again. The list holds the caller's own objects, so the DeviceName updates
        // further down are visible to the caller.
        List<ManagedDevice> managedDeviceList = managedDevices.ToList();
        List<DeviceNameMapping> deviceNameMappingList = deviceNameMappings.ToList();

        try {

            int totalDevicesToRename = 0;


            // Mappings with no serial number are dropped. For duplicate serials only the first
            // mapping is kept, keyed by exact, case-sensitive text. The match below trims and
            // ignores case, so "ab1" and "AB1 " both survive here and would each queue a rename of
            // the same device.
            IEnumerable<IEnumerable<DeviceNameMapping>> deviceNameMappingBatchSet = deviceNameMappingList.Where(i => !string.IsNullOrEmpty(i.SerialNumber)).GroupBy(p => p.SerialNumber).Select(g => g.First()).SplitIntoSets(20);
            Logger.LogInformationMessage($"Received a list of {deviceNameMappingList.Count} device name mappings and {managedDeviceList.Count} devices to check.");
            foreach (IEnumerable<DeviceNameMapping> deviceNameMappingBatch in deviceNameMappingBatchSet) {
                BatchRequestContentCollection batchRequestContent = new(graphServiceBetaClient);
                foreach (DeviceNameMapping deviceNameMapping in deviceNameMappingBatch) {
                    // This is a linear scan over all devices. Serials are compared after trimming
                    // and without regard to case, and if several devices share a serial, the first
                    // in list order wins.
                    var existingDevice = managedDeviceList.Where(managedDevice => !string.IsNullOrEmpty(managedDevice.SerialNumber) && !string.IsNullOrEmpty(deviceNameMapping.SerialNumber)).Where(managedDevice => managedDevice.SerialNumber.Trim().Equals(deviceNameMapping.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                    if (existingDevice is not null) {

                        bool update = false;

                        // A rename is queued only when the mapping names a device and the current
                        // name is empty or differs without regard to case. For example, a current
                        // name "pc-01" against a mapping of "PC-01" queues nothing, even though
                        // the name sent would be upper-cased.
                        if (!string.IsNullOrEmpty(deviceNameMapping.DeviceName) && (string.IsNullOrEmpty(existingDevice.DeviceName) || !existingDevice.DeviceName.Equals(deviceNameMapping.DeviceName, StringComparison.OrdinalIgnoreCase))) {
                            update = true;
                        }

                        if (update && !string.IsNullOrEmpty(deviceNameMapping.DeviceName)) {
                            Logger.LogInformationMessage($"Marking device with serial number {deviceNameMapping.SerialNumber} to update the device name from {existingDevice.DeviceName} to {deviceNameMapping.DeviceName.ToUpper(System.Globalization.CultureInfo.CurrentCulture)}");
                            // This builds a setDeviceName POST addressed by the device Id. The
                            // requested name is upper-cased using the current culture, so the text
                            // sent depends on the thread's culture settings.
                            var deviceRenameRequest = graphServiceBetaClient.DeviceManagement.ManagedDevices[existingDevice.Id].SetDeviceName.ToPostRequestInformation(new() {
                                DeviceName = deviceNameMapping.DeviceName.ToUpper(System.Globalization.CultureInfo.CurrentCulture)
                            });
                            await batchRequestContent.AddBatchRequestStepAsync(deviceRenameRequest).ConfigureAwait(false);
                            // This counts queued steps, not successful renames, and it also counts
                            // them when evalOnly is set.
                            totalDevicesToRename++;
                        }

                    } else {
                        Logger.LogDebugMessage("Couldn't find matching device for " + deviceNameMapping.SerialNumber + ", skipping rename");
                    }

                }


                // An empty batch is not posted. This happens when no mapping in the set matched a
                // device or every matched device already had its name. With evalOnly nothing is posted.
                if (!evalOnly && batchRequestContent.BatchRequestSteps.Any()) {

                    // A single HTTP call carries every step in this set. The per-step outcomes are
                    // then read back individually below.
                    BatchResponseContentCollection batchResponseContent = await graphServiceBetaClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);


                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps) {

                        if (batchRequestStep.Value.Request.RequestUri is not null) {
                            var deviceId = batchRequestStep.Value.Request.RequestUri.ToString().Split('/').ElementAtOrDefault(6);
                            var matchingDevice = managedDeviceList.FirstOrDefault(i => i.Id == deviceId);

                            try {
                                // Each step's response is fetched by the step key that
                                // AddBatchRequestStepAsync assigned.
                                var response = await batchResponseContent.GetResponseByIdAsync(batchRequestStep.Key).ConfigureAwait(false);
                                var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                // A failed step is only logged. The response body is included when
                                // there is one, and the device is left out of the returned list.
                                if (!response.IsSuccessStatusCode) {
                                    if (string.IsNullOrEmpty(responseContent)) {
                                        Logger.LogErrorMessage($"Error renaming device {matchingDevice?.SerialNumber} ({deviceId})");
                                    } else {
                                        Logger.LogErrorMessage($"Error renaming device {matchingDevice?.SerialNumber} ({deviceId}) via {batchRequestStep.Value.Request.RequestUri}: {responseContent}");
                                    }
                                } else {
                                    if (matchingDevice is not null) {
                                        // This lookup uses plain string equality on the untrimmed
                                        // serial, unlike the trimmed, case-insensitive match used
                                        // when queuing. If it finds nothing, the device is still
                                        // returned with its old name. When it does find a mapping,
                                        // the name stored is the mapping's text as given, not the
                                        // upper-cased value that was sent.
                                        var desiredDeviceNameMapping = deviceNameMappingList.FirstOrDefault(i => i.SerialNumber == matchingDevice.SerialNumber);
                                        if (!string.IsNullOrEmpty(desiredDeviceNameMapping?.DeviceName)) {
                                            matchingDevice.DeviceName = desiredDeviceNameMapping.DeviceName;
                                        }
                                        responseItemList.Add(matchingDevice);
                                    }
                                }


                                // The per-step response is disposed once its content has been read
                                // and handled.
                                response.Dispose();

                            } catch (Microsoft.Graph.Beta.Models.ODataErrors.ODataError ex) {
                                // Graph and JSON errors for one step are logged together with the
                                // serialized step and do not stop the remaining steps.
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);

                            } catch (Microsoft.Graph.Models.ODataErrors.ODataError ex) {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                            } catch (Microsoft.Graph.ServiceException se) {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                            } catch (System.Text.Json.JsonException je) {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                            }
                        }

                    }


                    // After the whole set has been processed, any 429 status ends the outer loop.
                    // Results gathered so far are kept, and later sets are never sent.
                    Dictionary<string, System.Net.HttpStatusCode> responses = await batchResponseContent.GetResponsesStatusCodesAsync().ConfigureAwait(false);
                    if (responses.Select(response => response.Value).Contains(System.Net.HttpStatusCode.TooManyRequests)) {
                        Logger.LogErrorMessage("We've been throttled, stopping batch requests...");
                        break;
                    }
                } else {
                    Logger.LogDebugMessage("No batch request steps to submit!");
                }
            }
            // With evalOnly set, nothing was posted, so the count reports how many renames would
            // have been queued.
            if (evalOnly) {
                Logger.LogWarningMessage($"Would have attempted to rename {totalDevicesToRename} managed devices");
            } else {
                Logger.LogInformationMessage($"Attempted to rename {totalDevicesToRename} managed devices");
            }
        } catch (Exception) {
            // Rethrowing keeps the original stack trace. Any devices already collected are not
            // returned to the caller.
            throw;
        }
        return responseItemList;
    }


    /// <summary>
    /// Adds a collection of member object IDs to a target group asynchronously using batch requests to the Microsoft Graph API.
    /// </summary>
    public static async Task<List<GraphBatchResponseItem>> BatchAddMemberIdsToGroupByIdAsync(this Microsoft.Graph.GraphServiceClient graphServiceClient, IEnumerable<string> memberObjectIds, string targetGroupId, System.Threading.CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));
        ArgumentNullException.ThrowIfNull(memberObjectIds, nameof(memberObjectIds));
        ArgumentNullException.ThrowIfNull(targetGroupId, nameof(targetGroupId));


        List<GraphBatchResponseItem> responseItemList = [];

        try {

            // Distinct removes only exact, case-sensitive duplicate ids before the ids are split
            // into sets of up to 20 steps.
            IEnumerable<IEnumerable<string>> memberObjectIdBatchSet = memberObjectIds.Distinct().SplitIntoSets(20);
            // The count in this message includes duplicates. For example, 25 ids with 5 repeats
            // are logged as 25, but only 20 steps are sent, in one batch.
            Logger.LogInformationMessage($"Received a list of {memberObjectIds.Count()} devices to add to group {targetGroupId}.");
            foreach (IEnumerable<string> memberObjectIdBatch in memberObjectIdBatchSet) {
                BatchRequestContentCollection batchRequestContent = new(graphServiceClient);
                foreach (string memberObjectId in memberObjectIdBatch) {
                    // This builds a POST to the group's members/$ref endpoint. Its body references
                    // the member through its v1.0 directoryObjects URL, which is formed by
                    // appending the id.
                    var groupRequest = graphServiceClient.Groups[targetGroupId].Members.Ref.ToPostRequestInformation(new() {
                        OdataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + memberObjectId
                    });

                    // The HTTP method is set to POST explicitly on the request information before
                    // it is added as a batch step.
                    groupRequest.HttpMethod = Microsoft.Kiota.Abstractions.Method.POST;

                    await batchRequestContent.AddBatchRequestStepAsync(groupRequest).ConfigureAwait(false);
                }


                if (batchRequestContent.BatchRequestSteps.Any()) {

                    BatchResponseContentCollection batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);


                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps) {
                        try {
                            // Every step is recorded with its status code and raw body, whether it
                            // succeeded or failed. Unlike the rename method, a 429 here does not
                            // stop later sets.
                            var response = await batchResponseContent.GetResponseByIdAsync(batchRequestStep.Key).ConfigureAwait(false);
                            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                            responseItemList.Add(new GraphBatchResponseItem() {
                                Id = batchRequestStep.Key, Status = (int)response.StatusCode, Body = responseContent
                            });

                            // The per-step response is disposed after its status and body have
                            // been copied into the result item.
                            response.Dispose();

                        } catch (Microsoft.Graph.Models.ODataErrors.ODataError ex) {
                            // Errors for a single step are logged and leave no result item for
                            // that step, so the returned list can be shorter than the number of
                            // steps sent.
                            Logger.LogErrorMessage($"Error processing member add to group {targetGroupId}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                        } catch (Microsoft.Graph.ServiceException se) {
                            Logger.LogErrorMessage($"Error processing member add to group {targetGroupId}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                        } catch (System.Text.Json.JsonException je) {
                            Logger.LogErrorMessage($"Error processing member add to group {targetGroupId}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                        }
                    }
                } else {
                    Logger.LogDebugMessage("No batch request steps to submit!");
                }
            }
        } catch (Exception) {
            throw;
        }
        return responseItemList;
    }


    /// <summary>
    /// Removes a collection of member object IDs from a target group asynchronously using batch requests to the Microsoft Graph API.
    /// </summary>
    public static async Task<List<GraphBatchResponseItem>> BatchRemoveMemberIdsFromGroupByIdAsync(this Microsoft.Graph.GraphServiceClient graphServiceClient, IEnumerable<string> memberObjectIds, string targetGroupId, System.Threading.CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));
        ArgumentNullException.ThrowIfNull(memberObjectIds, nameof(memberObjectIds));
        ArgumentNullException.ThrowIfNull(targetGroupId, nameof(targetGroupId));


        List<GraphBatchResponseItem> responseItemList = [];

        try {

            // Distinct removes only exact duplicate ids before the ids are split into sets of up
            // to 20 steps.
            IEnumerable<IEnumerable<string>> memberObjectIdBatchSet = memberObjectIds.Distinct().SplitIntoSets(20);
            Logger.LogInformationMessage($"Received a list of {memberObjectIds.Count()} devices to remove from group {targetGroupId}.");
            foreach (IEnumerable<string> memberObjectIdBatch in memberObjectIdBatchSet) {
                BatchRequestContentCollection batchRequestContent = new(graphServiceClient);
                foreach (string memberObjectId in memberObjectIdBatch) {
                    // Each removal is a DELETE on members/{id}/$ref for the group, which sends no
                    // request body.
                    var groupRequest = graphServiceClient.Groups[targetGroupId].Members[memberObjectId].Ref.ToDeleteRequestInformation();
                    await batchRequestContent.AddBatchRequestStepAsync(groupRequest).ConfigureAwait(false);
                }


                if (batchRequestContent.BatchRequestSteps.Any()) {

                    BatchResponseContentCollection batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);


                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps) {
                        try {
                            var response = await batchResponseContent.GetResponseByIdAsync(batchRequestStep.Key).ConfigureAwait(false);
                            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                            // The result's Id is the batch step key, not the member id, so callers
                            // match results to members through their own record of the steps.
                            responseItemList.Add(new GraphBatchResponseItem() {
                                Id = batchRequestStep.Key, Status = (int)response.StatusCode, Body = responseContent
                            });

                            response.Dispose();

                        } catch (Microsoft.Graph.Models.ODataErrors.ODataError ex) {
                            Logger.LogErrorMessage($"Error processing member remove from group {targetGroupId}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                        } catch (Microsoft.Graph.ServiceException se) {
                            Logger.LogErrorMessage($"Error processing member remove from group {targetGroupId}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                        } catch (System.Text.Json.JsonException je) {
                            Logger.LogErrorMessage($"Error processing member remove from group {targetGroupId}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                        }
                    }
                } else {
                    Logger.LogDebugMessage("No batch request steps to submit!");
                }
            }
        } catch (Exception) {
            // Rethrowing keeps the original stack trace. Results already collected for earlier
            // sets are lost to the caller.
            throw;
        }
        return responseItemList;
    }


}
