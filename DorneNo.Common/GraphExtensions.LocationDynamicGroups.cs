using System.Globalization;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;

using Lumagate.StringHelpers;

using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Beta.Models.ODataErrors;
using Microsoft.Graph.Models.ODataErrors;

namespace DorneNo.Common;

/// <summary>
/// Defines extension methods for the Microsoft Graph API to perform various
/// operations.
/// </summary>
public static partial class GraphExtensions
{
    /// <summary>
    /// Performs an asynchronous operation to update the management names of
    /// managed devices via the API in one or more batch requests.<br /><br />
    /// Takes in a list of device name mappings, matched to the managed
    /// devices by serial number. A device is only updated when its
    /// management name differs from the mapped device name.
    /// </summary>
    public static async Task<List<Microsoft.Graph.Models.ManagedDevice>?> UpdateManagedDevicesWithNames(
    this GraphServiceClient graphServiceClient, IEnumerable<DeviceNameMapping> deviceNameMappings
    , IEnumerable<Microsoft.Graph.Models.ManagedDevice> managedDevices, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));
        ArgumentNullException.ThrowIfNull(deviceNameMappings, nameof(deviceNameMappings));
        ArgumentNullException.ThrowIfNull(managedDevices, nameof(managedDevices));

        List<Microsoft.Graph.Models.ManagedDevice> managedDevicesUpdated = [];
        // Both inputs are copied into lists once, so a lazy sequence is enumerated only a single
        // time even though the devices are searched again for every mapping.
        List<Microsoft.Graph.Models.ManagedDevice> managedDevicesList = [.. managedDevices];
        List<DeviceNameMapping> deviceNameMappingsList = [.. deviceNameMappings];

        try
        {
            int deviceUpdateCount = 0;
            // Split device name mappings into "sets" (batches)
            IEnumerable<IEnumerable<DeviceNameMapping>> deviceNameMappingBatches = deviceNameMappingsList
            .Where(i => !string.IsNullOrEmpty(i.SerialNumber))
            .GroupBy(p => p.SerialNumber)
            .Select(g => g.First())
            .SplitIntoSets(20);

            // The counts logged here are the raw inputs, taken before empty serial numbers and
            // duplicates are removed.
            Logger.LogInformationMessage($"Received a list of {deviceNameMappingsList.Count} device name mappings and {managedDevicesList.Count} devices to check.");
            foreach (IEnumerable<DeviceNameMapping> mappingBatch in deviceNameMappingBatches)
            {
                // Create a new BatchRequestContentCollection for every set
                // to limit the count of requests to 20
                BatchRequestContentCollection batchRequest = new(graphServiceClient);

                // For each device name mapping, create a new batch request step
                foreach (DeviceNameMapping deviceNameMapping in mappingBatch)
                {
                    // Based on the device name mapping, find the matching device in the list of ManagedDevice items
                    Microsoft.Graph.Models.ManagedDevice? deviceToMatch = managedDevicesList.Where(j => deviceNameMapping.SerialNumber.Equals(j.SerialNumber, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    // A mapping whose serial number matches no managed device, compared without
                    // regard to case, adds no step and is skipped without any log line.
                    if (deviceToMatch != null)
                    {
                        // Only update the device if the management name differs from the mapped name
                        bool updateManagementName = false;
                        // An update is wanted only when the mapped name is non-empty and the
                        // current management name is empty or differs ignoring case. For example,
                        // "abc-01" against a current "ABC-01" is left alone, while "abc-01"
                        // against "XYZ-02" is queued.
                        if (!string.IsNullOrEmpty(deviceNameMapping.DeviceName) && (string.IsNullOrEmpty(deviceToMatch.ManagedDeviceName) || !deviceToMatch.ManagedDeviceName.Equals(deviceNameMapping.DeviceName, StringComparison.OrdinalIgnoreCase)))
                        {
                            updateManagementName = true;
                        }

                        if (updateManagementName && !string.IsNullOrEmpty(deviceNameMapping.DeviceName))
                        {
                            // The name that is logged and sent is the mapped name upper-cased with
                            // the current culture, so the stored value can differ from the
                            // mapping's own casing.
                            Logger.LogInformationMessage($"Marking device with serial number {deviceNameMapping.SerialNumber} to update the management name from {deviceToMatch.ManagedDeviceName} to {deviceNameMapping.DeviceName.ToUpper(CultureInfo.CurrentCulture)}");
                            // Create a PATCH request to update the management name
                            Microsoft.Kiota.Abstractions.RequestInformation requestPatchInformation = graphServiceClient.DeviceManagement.ManagedDevices[deviceToMatch.Id].ToPatchRequestInformation(new Microsoft.Graph.Models.ManagedDevice() { ManagedDeviceName = deviceNameMapping.DeviceName.ToUpper(CultureInfo.CurrentCulture) });
                            // Add to the batch
                            string? requestId = await batchRequest.AddBatchRequestStepAsync(requestPatchInformation).ConfigureAwait(false);
                            // This counts steps that were queued, not steps that succeeded. The
                            // final log line reports attempts only.
                            deviceUpdateCount++;
                        }
                    }
                }

                // Submit the batch request via the Microsoft Graph batch endpoint, and validate related results
                // Ensure we have at least one request to send
                if (batchRequest.BatchRequestSteps.Any())
                {
                    // One POST per set, so a set of 20 mappings costs at most one round trip
                    // however many steps it holds.
                    BatchResponseContentCollection returnedResponse = await graphServiceClient.Batch.PostAsync(batchRequest, cancellationToken).ConfigureAwait(false);
                    // Get the HTTP status codes for each response to retrieve any errors
                    Dictionary<string, HttpStatusCode> responsesStatusCode = await returnedResponse.GetResponsesStatusCodesAsync().ConfigureAwait(false);
                    // The results are walked in the order the requests were added, and each step
                    // is looked up by its request id in the returned status codes.
                    foreach (KeyValuePair<string, BatchRequestStep> batchRequestStep in batchRequest.BatchRequestSteps)
                    {
                        // Each step has its own try, so a bad step is logged and the loop moves on
                        // to the rest of the batch.
                        try
                        {
                            // A step with no status code in the response is passed over without a
                            // log line.
                            if (responsesStatusCode.TryGetValue(batchRequestStep.Key, out HttpStatusCode responseStatusCode))
                            {
                                // Check the response status code
                                HttpRequestMessage? sentRequest = batchRequest.BatchRequestSteps.Where(i => i.Key.Equals(batchRequestStep.Key)).Select(i => i.Value.Request).FirstOrDefault();
                                // Any status of 300 or higher counts as a failure. For example,
                                // 204 is logged as an update and 404 as a warning.
                                if (responseStatusCode >= System.Net.HttpStatusCode.MultipleChoices)
                                {
                                    if (sentRequest?.Content != null)
                                    {
                                        string requestError = await sentRequest.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                        if (!string.IsNullOrEmpty(requestError))
                                        {
                                            // A body that is not valid JSON throws JsonException,
                                            // which the per-step catch logs.
                                            Microsoft.Graph.Models.ManagedDevice? deviceRequestError = JsonSerializer.Deserialize<Microsoft.Graph.Models.ManagedDevice>(requestError);
                                            Logger.LogWarningMessage($"Error updating management name for device {deviceRequestError?.SerialNumber}: {responseStatusCode} ({(int)responseStatusCode})");
                                        }
                                        else
                                        {
                                            // The last path segment of the request URI is the
                                            // device id placed in the PATCH URL, used when there
                                            // is no body to name the device.
                                            string? graphRequestId = sentRequest.RequestUri?.ToString().Split('/').LastOrDefault();
                                            Logger.LogWarningMessage($"Error updating management name for device {graphRequestId}: {responseStatusCode} ({(int)responseStatusCode})");
                                        }
                                    }
                                    else
                                    {
                                        string? graphRequestId = sentRequest?.RequestUri?.ToString().Split('/').LastOrDefault();
                                        Logger.LogWarningMessage($"Error updating management name for device {graphRequestId}: {responseStatusCode} ({(int)responseStatusCode})");
                                    }
                                }
                                else
                                {
                                    if (sentRequest?.Content != null)
                                    {
                                        string requestSuccess = await sentRequest.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                        if (!string.IsNullOrEmpty(requestSuccess))
                                        {
                                            Microsoft.Graph.Models.ManagedDevice? deviceRequestSuccess = requestSuccess.SafeDeserialize<Microsoft.Graph.Models.ManagedDevice>();
                                            Logger.LogInformationMessage($"Updated management name for device {deviceRequestSuccess?.SerialNumber}: {responseStatusCode} ({(int)responseStatusCode})");
                                            if (deviceRequestSuccess != null)
                                            {
                                                // The object added here is deserialized from the
                                                // request body, so it holds only the properties that
                                                // were sent in the PATCH.
                                                managedDevicesUpdated.Add(deviceRequestSuccess);
                                            }
                                        }
                                        else
                                        {
                                            string? graphRequestId = sentRequest.RequestUri?.ToString().Split('/').LastOrDefault();
                                            Logger.LogInformationMessage($"Updated management name for device {graphRequestId}: {responseStatusCode} ({(int)responseStatusCode})");
                                        }
                                    }
                                    else
                                    {
                                        string? graphRequestId = sentRequest?.RequestUri?.ToString().Split('/').LastOrDefault();
                                        Logger.LogInformationMessage($"Updated management name for device {graphRequestId}: {responseStatusCode} ({(int)responseStatusCode})");
                                    }
                                }
                            }
                        }
                        catch (Microsoft.Graph.Models.ODataErrors.ODataError gex)
                        {
                            Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {gex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", gex);
                        }
                        catch (Microsoft.Graph.ServiceException gex)
                        {
                            Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {gex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", gex);
                        }
                        catch (JsonException jex)
                        {
                            Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {jex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", jex);
                        }
                    }

                    // The Graph service may return a 429 status code if we're being throttled
                    // In this case, identify all of the 429 responses and stop processing requests entirely
                    Dictionary<string, HttpStatusCode> responsesFinalBatch = await returnedResponse.GetResponsesStatusCodesAsync().ConfigureAwait(false);
                    if (responsesFinalBatch.Select(response => response.Value).Contains(HttpStatusCode.TooManyRequests))
                    {
                        Logger.LogErrorMessage("We've been throttled, stopping batch requests...");
                        // This break leaves the loop over batches, so the method returns only the
                        // devices collected so far.
                        break;
                    }
                }
                else
                {
                    Logger.LogDebugMessage("No batch request steps to submit!");
                }
            }

            Logger.LogInformationMessage($"Attempted to update management names for {deviceUpdateCount} managed devices");
        }
        catch (Exception)
        {
            // A bare throw rethrows the exception with its original stack trace intact.
            throw;
        }

        // Finally, return any devices updated via the Graph API
        return managedDevicesUpdated;
    }

    /// <summary>
    /// Performs an asynchronous operation to update location dynamic group
    /// memberships.<br />
    /// Takes in a list of location dynamic group mappings.
    /// </summary>
    public static async Task<List<Microsoft.Graph.Models.Group>?> UpdateLocationDynamicGroups(this GraphServiceClient graphServiceClient
    , Dictionary<string, LocationDynamicGroupMapping> locationMappings, LocationGroupType locationGroupType, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));
        ArgumentNullException.ThrowIfNull(locationMappings, nameof(locationMappings));

        List<Microsoft.Graph.Models.Group> locationGroupsUpdated = [];

        try
        {
            int deviceUpdateCount = 0;
            // Split location group mappings into "sets" (batches)
            IEnumerable<IEnumerable<KeyValuePair<string, LocationDynamicGroupMapping>>> locationMappingsBatches = locationMappings.SplitIntoSets(20);

            Logger.LogInformationMessage($"Received {locationMappings.Count} location group mappings.");
            foreach (IEnumerable<KeyValuePair<string, LocationDynamicGroupMapping>> mappingBatch in locationMappingsBatches)
            {
                // Create a new BatchRequestContentCollection for every set
                // to limit the count of requests to 20
                BatchRequestContentCollection batchRequest = new(graphServiceClient);

                // Process all location group updates that come up in the batch
                foreach (KeyValuePair<string, LocationDynamicGroupMapping> locationGroupUpdate in mappingBatch)
                {
                    // If the group has at least one property, create the group patch request properties object with the location as the membershipRule
                    if (locationGroupUpdate.Value != null)
                    {
                        // Only bother with the API request if the rule is different! In this case, no update occurred so move to the next
                        if (locationGroupUpdate.Value.GroupRuleBeforeUpdate.Equals(locationGroupUpdate.Value.GroupRuleAfterUpdate))
                        {
                            continue;
                        }

                        // Build the group patch request body for this location group
                        GroupUpdateRequestBody groupPatch = new()
                        {
                            /// Limit the common users flag to true so we don't set it on any other groups (complete waste of API calls)
                            IsAssignableToRole = locationGroupUpdate.Value.IsCommonUsersGroup && (locationGroupType != LocationGroupType.Card && locationGroupType != LocationGroupType.Store) ? true : null,
                            /// Set the membership rule, which should ALWAYS be filled
                            MembershipRule = locationGroupUpdate.Value.GroupRuleAfterUpdate
                        };

                        // The PATCH body carries only the rule and, where it was set, the role flag
                        Microsoft.Graph.Models.Group groupPatchBody = new() { MembershipRule = groupPatch.MembershipRule };
                        if (groupPatch.IsAssignableToRole.HasValue)
                        {
                            groupPatchBody.IsAssignableToRole = groupPatch.IsAssignableToRole;
                        }

                        // Create a PATCH request to update this location group membership rule
                        Microsoft.Kiota.Abstractions.RequestInformation requestPatchInformation = graphServiceClient.Groups[locationGroupUpdate.Value.ObjectIdOrKey].ToPatchRequestInformation(groupPatchBody);
                        // Add to the batch
                        string? requestId = batchRequest.AddBatchRequestStepAsync(requestPatchInformation).Result;
                        // This counts groups queued for a PATCH, not groups that were updated.
                        deviceUpdateCount++;
                    }
                    else
                    {
                        // A null mapping value is logged against its location key and produces no
                        // request.
                        Logger.LogErrorMessage($"No valid group update information for location {locationGroupUpdate.Key}");
                    }
                }

                // Submit the batch request via the Microsoft Graph batch endpoint, and validate related results
                try
                {
                    // Ensure we have at least one request to send
                    if (batchRequest.BatchRequestSteps.Any())
                    {
                        // A POST failure that raises ODataError or ServiceException is caught
                        // below for this batch only, so the next batch is still attempted.
                        BatchResponseContentCollection returnedResponse = await graphServiceClient.Batch.PostAsync(batchRequest, cancellationToken).ConfigureAwait(false);
                        // Get the HTTP status codes for each response to retrieve any errors
                        Dictionary<string, HttpStatusCode> responsesStatusCode = returnedResponse.GetResponsesStatusCodesAsync().Result;
                        foreach (KeyValuePair<string, BatchRequestStep> batchRequestStep in batchRequest.BatchRequestSteps)
                        {
                            // A step with no status code in the response is passed over without a
                            // log line.
                            if (responsesStatusCode.TryGetValue(batchRequestStep.Key, out HttpStatusCode responseStatusCode))
                            {
                                try
                                {
                                    // Check the response status code
                                    HttpRequestMessage? sentRequest = batchRequest.BatchRequestSteps.Where(i => i.Key.Equals(batchRequestStep.Key)).Select(i => i.Value.Request).FirstOrDefault();
                                    // Any status of 300 or higher counts as a failure, as in the
                                    // device method.
                                    if (responseStatusCode >= System.Net.HttpStatusCode.MultipleChoices)
                                    {
                                        if (sentRequest?.Content != null)
                                        {
                                            string requestError = await sentRequest.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                            if (!string.IsNullOrEmpty(requestError))
                                            {
                                                // The group is read back from the PATCH request body
                                                // that was sent. Such a body carries only the rule
                                                // and, where it was set, the role flag.
                                                Microsoft.Graph.Models.Group? groupRequestError = requestError.SafeDeserialize<Microsoft.Graph.Models.Group>();
                                                Logger.LogWarningMessage($"Error updating location group membership rule for displayName {groupRequestError?.DisplayName}: {responseStatusCode} ({(int)responseStatusCode})");
                                            }
                                            else
                                            {
                                                // The last segment of the request URI is the group
                                                // key used in the PATCH URL.
                                                string? graphRequestId = sentRequest.RequestUri?.ToString().Split('/').LastOrDefault();
                                                Logger.LogWarningMessage($"Error updating location group membership rule for reqest ID {graphRequestId}: {responseStatusCode} ({(int)responseStatusCode})");
                                            }
                                        }
                                        else
                                        {
                                            string? graphRequestId = sentRequest?.RequestUri?.ToString().Split('/').LastOrDefault();
                                            Logger.LogWarningMessage($"Error updating location group membership rule for request ID {graphRequestId}: {responseStatusCode} ({(int)responseStatusCode})");
                                        }
                                    }
                                    else
                                    {
                                        if (sentRequest?.Content != null)
                                        {
                                            string requestSuccess = await sentRequest.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                            if (!string.IsNullOrEmpty(requestSuccess))
                                            {
                                                Microsoft.Graph.Models.Group? groupRequestSuccess = requestSuccess.SafeDeserialize<Microsoft.Graph.Models.Group>();
                                                Logger.LogInformationMessage($"Updated location group membership rule for displayName {groupRequestSuccess?.DisplayName}: {responseStatusCode} ({(int)responseStatusCode})");
                                                if (groupRequestSuccess != null)
                                                {
                                                    // The object added here is built from the request
                                                    // body that was sent, not from a group returned by
                                                    // the service.
                                                    locationGroupsUpdated.Add(groupRequestSuccess);
                                                }
                                            }
                                            else
                                            {
                                                string? graphRequestId = sentRequest.RequestUri?.ToString().Split('/').LastOrDefault();
                                                Logger.LogInformationMessage($"Updated location group membership rule for request ID {graphRequestId}: {responseStatusCode} ({(int)responseStatusCode})");
                                            }
                                        }
                                        else
                                        {
                                            string? graphRequestId = sentRequest?.RequestUri?.ToString().Split('/').LastOrDefault();
                                            Logger.LogInformationMessage($"Updated location group membership rule for request ID {graphRequestId}: {responseStatusCode} ({(int)responseStatusCode})");
                                        }
                                    }
                                }
                                catch (Microsoft.Graph.Models.ODataErrors.ODataError gex)
                                {
                                    // Each step's errors are caught separately, so one bad step
                                    // does not stop the logging of the others.
                                    Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {gex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", gex);
                                }
                                catch (Microsoft.Graph.ServiceException gex)
                                {
                                    Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {gex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", gex);
                                }
                                catch (JsonException jex)
                                {
                                    Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {jex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", jex);
                                }
                            }
                        }

                        // The Graph service may return a 429 status code if we're being throttled
                        // In this case, identify all of the 429 responses and stop processing requests entirely
                        Dictionary<string, HttpStatusCode> responsesFinalBatch = await returnedResponse.GetResponsesStatusCodesAsync().ConfigureAwait(false);
                        // A single 429 anywhere in this batch ends the processing of all remaining
                        // batches.
                        if (responsesFinalBatch.Select(response => response.Value).Contains(HttpStatusCode.TooManyRequests))
                        {
                            Logger.LogErrorMessage("We've been throttled, stopping batch requests...");
                            // This break leaves the loop over batches, so the method returns only
                            // the groups collected so far.
                            break;
                        }
                    }
                    else
                    {
                        Logger.LogDebugMessage("No batch request steps to submit!");
                    }
                }
                catch (Microsoft.Graph.Models.ODataErrors.ODataError gee)
                {
                    // The whole set of mappings for the failed batch is logged, and processing
                    // goes on with the next set.
                    Logger.LogErrorMessage($"Error submitting batch request: {gee.Message}. Value: {mappingBatch.ToSystemJson()}", gee);
                }
                catch (Microsoft.Graph.ServiceException gee)
                {
                    Logger.LogErrorMessage($"Error submitting batch request: {gee.Message}. Value: {mappingBatch.ToSystemJson()}", gee);
                }
            }

            // The count reported here covers queued PATCH requests, including any that later
            // failed or were never sent because of throttling.
            Logger.LogInformationMessage($"Attempted to update names for {deviceUpdateCount} location groups");
        }
        catch (Exception)
        {
            // A bare throw rethrows the exception with its original stack trace intact.
            throw;
        }

        // Finally, return any groups updated via the Graph API
        return locationGroupsUpdated;
    }
}
