/*
 * Renames managed devices through Microsoft Graph batch requests, once for the beta client and
 * once for the v1.0 client, with the same flow in both. Each method drops mappings with no serial
 * number and keeps only the first mapping per serial number. It matches each mapping to a device
 * by serial number and queues a PATCH only when the stored name differs from the mapped one,
 * ignoring case. The queued requests are posted one set at a time, and each step's status code is
 * logged. Objects built from the successful request bodies are collected and returned, and a 429
 * anywhere in a batch stops all later sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lumagate.StringHelpers;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using Microsoft.Extensions.Logging;

namespace DorneNo.Common;

/// <summary>
/// Provides extension methods for working with the <see cref="Microsoft.Graph.GraphServiceClient"/> class.
/// </summary>
public static partial class GraphExtensions
{
    /// <summary>
    /// A batch request to update the management name of multiple managed devices in Microsoft Graph API.
    /// </summary>
    /// <param name="graphServiceBetaClient">The <see cref="Microsoft.Graph.Beta.GraphServiceClient"/> instance used to send the batch request.</param>
    /// <param name="deviceNameMappings">A list of device name mappings to update the management names for.</param>
    /// <param name="managedDevices">A list of all managed devices to consider when searching for the correct managed device for the device name mapping.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Returns the successfully updated managed device management names.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="graphServiceBetaClient"/>, <paramref name="deviceNameMappings"/>, or <paramref name="managedDevices"/> is null.</exception>
    public static async Task<List<Microsoft.Graph.Beta.Models.ManagedDevice>> BatchUpdateManagedDeviceNames(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient, IEnumerable<DeviceNameMapping> deviceNameMappings, IEnumerable<Microsoft.Graph.Beta.Models.ManagedDevice> managedDevices, CancellationToken cancellationToken)
        {
            // Beta-client version: all three inputs are checked before any enumeration, so a null
            // argument throws before anything is logged or sent.
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient);
            ArgumentNullException.ThrowIfNull(deviceNameMappings);
            ArgumentNullException.ThrowIfNull(managedDevices);
            
            // Gathers a ManagedDevice for each successful step whose request body can be read
            // back; the caller gets this list, not the server's response bodies.
            var updatedManagedDevices = new List<Microsoft.Graph.Beta.Models.ManagedDevice>();
            // The devices are copied into a list once because each mapping below searches them
            // again; a lazy sequence would otherwise be re-enumerated for every mapping.
            var managedDevicesList = managedDevices.ToList();
            var deviceNameMappingsList = deviceNameMappings.ToList();
            // Drops mappings with a null or empty serial number, then keeps only the first mapping
            // for each serial number. For example, [A→"pc1", A→"pc2", ""→"x"] becomes [A→"pc1"].
            // The result goes to SplitIntoSets with 20, and each set it yields becomes one batch
            // post; Graph JSON batching accepts at most 20 requests per batch.
            var sets = deviceNameMappingsList.Where(i => !string.IsNullOrEmpty(i.SerialNumber)).GroupBy(p => p.SerialNumber).Select(g => g.First()).SplitIntoSets(20);
            // The logged mapping count is taken before filtering and deduplication, so it can be
            // higher than the number of mappings actually considered.
            Logger.LogInformationMessage($"Received a list of {deviceNameMappingsList.Count} device name mappings and {managedDevicesList.Count} devices to check.");

            // Counts PATCH steps queued across all sets, whatever their outcome later turns out to
            // be.
            var count = 0;
            
            // Sets are handled one after another, and each set's batch is posted and its results
            // read before the next set starts building.
            foreach (var set in sets)
            {
                // Create a new batch request container
                var batchRequestContent = new BatchRequestContentCollection(graphServiceBetaClient);

                foreach (var deviceNameMapping in set)
                {
                    // A mapping with an empty DeviceName is skipped, so no request is built to
                    // clear a device's name.
                    if (!string.IsNullOrEmpty(deviceNameMapping.SerialNumber) && !string.IsNullOrEmpty(deviceNameMapping.DeviceName))
                    {
                        // Find the device by serial number
                        var device = managedDevicesList.Where(m => m.SerialNumber == deviceNameMapping.SerialNumber).FirstOrDefault();

                        if (device is not null)
                        {
                            // Check if the current device names need updating
                            var needsUpdate = false;
                            // The update is queued when the device has no name yet or when the
                            // names differ ignoring case. For example, current "PC1" and mapped
                            // "pc1" give no update, while current null or "PC2" gives an update.
                            if (!string.IsNullOrEmpty(deviceNameMapping.DeviceName) && (string.IsNullOrEmpty(device.ManagedDeviceName) || !device.ManagedDeviceName.Equals(deviceNameMapping.DeviceName, StringComparison.OrdinalIgnoreCase)))
                            {
                                needsUpdate = true;
                            }

                            if (needsUpdate)
                            {
                                // The logged target name is upper-cased with the current culture,
                                // matching the value sent in the PATCH body.
                                Logger.LogInformationMessage($"Marking device with serial number {deviceNameMapping.SerialNumber} to update the management name from {device.ManagedDeviceName} to {deviceNameMapping.DeviceName.ToUpper(CultureInfo.CurrentCulture)}");

                                // Update the management name.
                                var requestInformation = graphServiceBetaClient.DeviceManagement.ManagedDevices[device.Id!].ToPatchRequestInformation(new(){ManagedDeviceName = deviceNameMapping.DeviceName.ToUpper(CultureInfo.CurrentCulture)});
                        	    // The step is added under a key chosen by the batch container, and
                        	    // that key is what later ties the step to its status code.
                        	    await batchRequestContent.AddBatchRequestStepAsync(requestInformation).ConfigureAwait(false);
                                // The count goes up once per queued step, so it includes requests
                                // that later fail or get no status code.
                                count += 1;
                                
                                // Avoid holding onto unused resources
                                requestInformation = null;
                            }
                        }
                    }
                }

                // A set in which no device needed renaming produces no HTTP call at all.
                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    // Submit the batch request
                    var batchResponse = await graphServiceBetaClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);

                    // Handle the batch response
                    var responses = await batchResponse.GetResponsesStatusCodesAsync().ConfigureAwait(false);

                    // Iterates over the queued steps rather than the responses, so a response with
                    // no matching step is never looked at.
                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        try
                        {
                            // A step with no entry in the status-code dictionary is passed over
                            // without any log line.
                            if (responses.TryGetValue(batchRequestStep.Key, out var statusCode))
                            {
                                // Process individual responses based on status codes
                                var request = batchRequestContent.BatchRequestSteps.Where(i => i.Key == batchRequestStep.Key).Select(i => i.Value.Request).FirstOrDefault();
                                // In this beta path any code of 300 or above counts as a failure,
                                // so redirects are logged as warnings and nothing is added to the
                                // result.
                                if (statusCode >= System.Net.HttpStatusCode.MultipleChoices)
                                {
                                    if (request?.Content is not null)
                                    {
                                        // The content read here is the PATCH payload that was
                                        // sent, not the server's reply, so the deserialized device
                                        // carries only what was sent.
                                        var stringContent = await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                        if (!string.IsNullOrEmpty(stringContent))
                                        {
                                            // Uses JsonSerializer directly, so malformed content
                                            // throws a JsonException that the catch below logs
                                            // against this step.
                                            var deviceNameMapping = JsonSerializer.Deserialize<Microsoft.Graph.Beta.Models.ManagedDevice>(stringContent);
                                            Logger.LogWarningMessage($"Error updating management name for device {deviceNameMapping?.SerialNumber}: {statusCode} ({(int)statusCode})");
                                        }
                                        else
                                        {
                                            // With no body, the device id is taken from the last
                                            // segment of the request URI. For example,
                                            // ".../deviceManagement/managedDevices/abc" gives
                                            // "abc".
                                            var deviceId = request.RequestUri?.ToString().Split('/').LastOrDefault();
                                            Logger.LogWarningMessage($"Error updating management name for device {deviceId}: {statusCode} ({(int)statusCode})");
                                        }
                                    }
                                    else
                                    {
                                        var deviceId = request?.RequestUri?.ToString().Split('/').LastOrDefault();
                                        Logger.LogWarningMessage($"Error updating management name for device {deviceId}: {statusCode} ({(int)statusCode})");
                                    }
                                }
                                else
                                {
                                    if (request?.Content is not null)
                                    {
                                        var stringContent = await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                        if (!string.IsNullOrEmpty(stringContent))
                                        {
                                            // On success the body goes through SafeDeserialize,
                                            // and its result is added to the returned list only
                                            // when it is not null.
                                            var deviceNameMapping = stringContent.SafeDeserialize<Microsoft.Graph.Beta.Models.ManagedDevice>();
                                            Logger.LogInformationMessage($"Updated management name for device {deviceNameMapping?.SerialNumber}: {statusCode} ({(int)statusCode})");
                                            if (deviceNameMapping is not null)
                                            {
                                                updatedManagedDevices.Add(deviceNameMapping);
                                            }
                                        }
                                        else
                                        {
                                            var deviceId = request.RequestUri?.ToString().Split('/').LastOrDefault();
                                            Logger.LogInformationMessage($"Updated management name for device {deviceId}: {statusCode} ({(int)statusCode})");
                                        }
                                    }
                                    else
                                    {
                                        var deviceId = request?.RequestUri?.ToString().Split('/').LastOrDefault();
                                        Logger.LogInformationMessage($"Updated management name for device {deviceId}: {statusCode} ({(int)statusCode})");
                                    }
                                }
                            }
                        }
                        catch (ODataError odataError)
                        {
                            // Each catch only logs the step key, the message and the serialized
                            // step and then moves to the next step, so one bad step does not stop
                            // the others. Exceptions of any other type leave the method.
                            Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {odataError.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", odataError);
                        }
                        catch (ServiceException serviceException)
                        {
                            Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {serviceException.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", serviceException);
                        }
                        catch (JsonException jsonException)
                        {
                            Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {jsonException.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", jsonException);
                        }
                    }

                    // Reads the status codes again to look for throttling after every step has
                    // been logged.
                    var responseHttpStatusCodes = await batchResponse.GetResponsesStatusCodesAsync().ConfigureAwait(false);

                    // A single 429 from any step in this batch is enough to stop the run.
                    if (responseHttpStatusCodes.Select(response => response.Value).Contains(HttpStatusCode.TooManyRequests))
                    {
                        Logger.LogErrorMessage($"We've been throttled, stopping batch requests...");
                        // Leaving the loop skips every remaining set, so those mappings are never
                        // sent. Devices already gathered are still returned, and the final log
                        // still shows the count so far.
                        break;
                    }

                    // Avoid holding onto unused resources
                    batchResponse = null;
                    responses = null;
                    responseHttpStatusCodes = null;
                }
                else
                {
                    Logger.LogDebugMessage("No batch request steps to submit!");
                }

                // Avoid holding onto unused resources
                batchRequestContent = null;
            }

            // Avoid holding onto unused resources
            sets = null;
            
            // The number logged is the count of queued requests, not of confirmed renames.
            Logger.LogInformationMessage($"Attempted to update management names for {count} managed devices");

            // The list holds only successes with a readable body, in the order the steps were
            // enumerated, set by set.
            return updatedManagedDevices;
        }

    /// <summary>
    /// A batch request to update the management name of multiple managed devices in Microsoft Graph API.
    /// </summary>
    /// <param name="graphServiceClient">The <see cref="Microsoft.Graph.GraphServiceClient"/> instance used to send the batch request.</param>
    /// <param name="deviceNameMappings">A list of device name mappings to update the management names for.</param>
    /// <param name="managedDevices">A list of all managed devices to consider when searching for the correct managed device for the device name mapping.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Returns the successfully updated managed device management names.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="graphServiceClient"/>, <paramref name="deviceNameMappings"/>, or <paramref name="managedDevices"/> is null.</exception>
    public static async Task<List<Microsoft.Graph.Models.ManagedDevice>> BatchUpdateManagedDeviceNames(this GraphServiceClient graphServiceClient, IEnumerable<DeviceNameMapping> deviceNameMappings, IEnumerable<Microsoft.Graph.Models.ManagedDevice> managedDevices, CancellationToken cancellationToken)
    {
        // v1.0-client version, with the same flow as the beta method and the same argument checks.
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        ArgumentNullException.ThrowIfNull(deviceNameMappings);
        ArgumentNullException.ThrowIfNull(managedDevices);

        var updatedManagedDevices = new List<Microsoft.Graph.Models.ManagedDevice>();
        var managedDevicesList = managedDevices.ToList();
        var deviceNameMappingsList = deviceNameMappings.ToList();
        // Deduplicates by serial number and splits into sets of 20 in the same way as the beta
        // path, so the batch size matches the Graph per-batch limit.
        var sets = deviceNameMappingsList.Where(i => !string.IsNullOrEmpty(i.SerialNumber)).GroupBy(p => p.SerialNumber).Select(g => g.First()).SplitIntoSets(20);
        Logger.LogInformationMessage($"Received a list of {deviceNameMappingsList.Count} device name mappings and {managedDevicesList.Count} devices to check.");

        var count = 0;

        foreach (var set in sets)
        {
            // Create a new batch request container
            var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

            foreach (var deviceNameMapping in set)
            {
                // Mappings with no DeviceName are skipped here as well, and no request is built
                // for them.
                if (!string.IsNullOrEmpty(deviceNameMapping.SerialNumber) && !string.IsNullOrEmpty(deviceNameMapping.DeviceName))
                {
                    // Find the device by serial number
                    var device = managedDevicesList.Where(m => m.SerialNumber == deviceNameMapping.SerialNumber).FirstOrDefault();

                    if (device is not null)
                    {
                        // Check if the current device names need updating
                        var needsUpdate = false;
                        // Same rule: a differing or missing current name triggers the update, and
                        // a difference only in case does not.
                        if (!string.IsNullOrEmpty(deviceNameMapping.DeviceName) && (string.IsNullOrEmpty(device.ManagedDeviceName) || !device.ManagedDeviceName.Equals(deviceNameMapping.DeviceName, StringComparison.OrdinalIgnoreCase)))
                        {
                            needsUpdate = true;
                        }

                        if (needsUpdate)
                        {
                            Logger.LogInformationMessage($"Marking device with serial number {deviceNameMapping.SerialNumber} to update the management name from {device.ManagedDeviceName} to {deviceNameMapping.DeviceName.ToUpper(CultureInfo.CurrentCulture)}");

                            // Update the management name.
                            var requestInformation = graphServiceClient.DeviceManagement.ManagedDevices[device.Id!].ToPatchRequestInformation(new() { ManagedDeviceName = deviceNameMapping.DeviceName.ToUpper(CultureInfo.CurrentCulture) });
                            // The upper-cased name is the only property set in the PATCH body, so
                            // other device properties are not touched.
                            await batchRequestContent.AddBatchRequestStepAsync(requestInformation).ConfigureAwait(false);
                            count += 1;

                            // Avoid holding onto unused resources
                            requestInformation = null;
                        }
                    }
                }
            }

            // The null-conditional test is false both for a missing step collection and for an
            // empty one, and in either case the post is skipped.
            if (batchRequestContent?.BatchRequestSteps?.Any() == true)
            {
                // Submit the batch request
                var batchResponse = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);

                // Handle the batch response
                var responses = await batchResponse.GetResponsesStatusCodesAsync().ConfigureAwait(false);

                // Each queued step is resolved against the dictionary of status codes keyed by
                // step id.
                foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                {
                    try
                    {
                        // Process individual responses based on status codes
                        if (responses.TryGetValue(batchRequestStep.Key, out var statusCode))
                        {
                            // Recovers the outgoing request for this step so its body or URI can
                            // identify the device in the logs.
                            var request = batchRequestContent.BatchRequestSteps.Where(i => i.Key == batchRequestStep.Key).Select(i => i.Value.Request).FirstOrDefault();
                            // Unlike the beta path, only 400 and above counts as an error here, so
                            // a 3xx code falls into the success branch.
                            if (statusCode >= System.Net.HttpStatusCode.BadRequest)
                            {
                                if (request?.Content is not null)
                                {
                                    var stringContent = await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                    if (!string.IsNullOrEmpty(stringContent))
                                    {
                                        // Direct deserialization here can throw JsonException,
                                        // which the matching catch logs before the loop moves on.
                                        var deviceNameMapping = JsonSerializer.Deserialize<Microsoft.Graph.Models.ManagedDevice>(stringContent);
                                        Logger.LogWarningMessage($"Error updating management name for device {deviceNameMapping?.SerialNumber}: {statusCode} ({(int)statusCode})");
                                    }
                                    else
                                    {
                                        var deviceId = request.RequestUri?.ToString().Split('/').LastOrDefault();
                                        Logger.LogWarningMessage($"Error updating management name for device {deviceId}: {statusCode} ({(int)statusCode})");
                                    }
                                }
                                else
                                {
                                    var deviceId = request?.RequestUri?.ToString().Split('/').LastOrDefault();
                                    Logger.LogWarningMessage($"Error updating management name for device {deviceId}: {statusCode} ({(int)statusCode})");
                                }
                            }
                            else
                            {
                                if (request?.Content is not null)
                                {
                                    var stringContent = await request.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                    if (!string.IsNullOrEmpty(stringContent))
                                    {
                                        // Successful steps with a body add the object rebuilt from
                                        // that body to the result, provided SafeDeserialize
                                        // returns an instance.
                                        var deviceNameMapping = stringContent.SafeDeserialize<Microsoft.Graph.Models.ManagedDevice>();
                                        Logger.LogInformationMessage($"Updated management name for device {deviceNameMapping?.SerialNumber}: {statusCode} ({(int)statusCode})");
                                        if (deviceNameMapping is not null)
                                        {
                                            updatedManagedDevices.Add(deviceNameMapping);
                                        }
                                    }
                                    else
                                    {
                                        var deviceId = request.RequestUri?.ToString().Split('/').LastOrDefault();
                                        Logger.LogInformationMessage($"Updated management name for device {deviceId}: {statusCode} ({(int)statusCode})");
                                    }
                                }
                                else
                                {
                                    var deviceId = request?.RequestUri?.ToString().Split('/').LastOrDefault();
                                    Logger.LogInformationMessage($"Updated management name for device {deviceId}: {statusCode} ({(int)statusCode})");
                                }
                            }
                        }
                    }
                    catch (ODataError odataError)
                    {
                        // The catches are per step, so processing continues with the next key
                        // after any of these three exception types.
                        Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {odataError.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", odataError);
                    }
                    catch (ServiceException serviceException)
                    {
                        Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {serviceException.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", serviceException);
                    }
                    catch (JsonException jsonException)
                    {
                        Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {jsonException.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", jsonException);
                    }
                }

                var responseHttpStatusCodes = await batchResponse.GetResponsesStatusCodesAsync().ConfigureAwait(false);

                // Throttling is checked only after the whole batch has been logged, so every step
                // in the throttled batch is still reported.
                if (responseHttpStatusCodes.Select(response => response.Value).Contains(HttpStatusCode.TooManyRequests))
                {
                    Logger.LogErrorMessage($"We've been throttled, stopping batch requests...");
                    break;
                }

                // Avoid holding onto unused resources
                batchRequestContent = null;
                batchResponse = null;
                responses = null;
                responseHttpStatusCodes = null;
            }
            else
            {
                Logger.LogDebugMessage("No batch request steps to submit!");
            }

            // Avoid holding onto unused resources
            batchRequestContent = null;
        }

        // Avoid holding onto unused resources
        sets = null;

        // The logged number counts requests queued before any throttling stop, whether or not they
        // succeeded.
        Logger.LogInformationMessage($"Attempted to update management names for {count} managed devices");

        // Devices from batches before a throttling break are still part of the returned list.
        return updatedManagedDevices;
    }
}
