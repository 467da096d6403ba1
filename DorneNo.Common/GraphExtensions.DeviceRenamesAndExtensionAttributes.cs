/*
 * Two extension methods on the beta Graph client push batched device changes. The
 * extension-attribute method loads every directory device first, then matches each deduplicated
 * device record to one of them. For each match it builds a PATCH that sets the extension
 * attributes named in configuration, and sends the PATCHes as JSON batches. The rename method
 * matches name mappings to managed devices by serial number and queues setDeviceName POSTs with
 * upper-cased names. Unless evaluating only, it sends them and writes the new names back onto the
 * in-memory devices. In both methods, a 429 anywhere in a batch stops all later batches.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using Lumagate.StringHelpers;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Beta.Models;
using Microsoft.Graph.Beta.Models.ODataErrors;

using DorneNo.Common.Entities;

namespace DorneNo.Common;

/// <summary>
/// A class for encapsulating all of the Graph API methods that we use.
/// </summary>
public static partial class GraphExtensions
{
    /// <summary>
    /// A method to batch multiple updates to device extension attributes.
    /// </summary>
    /// <param name="graphServiceBetaClient">The Graph API client.</param>
    /// <param name="configuration">The configuration holding the extension attribute names.</param>
    /// <param name="deviceRecords">The records for the device.</param>
    /// <param name="cancellationToken">An optional cancellation token.</param>
    /// <returns>A list of managed device update responses.</returns>
    public static async Task<List<Device>> BatchUpdateAadDeviceExtensionsAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient, ConfigurationEntity configuration, IEnumerable<DeviceEntity> deviceRecords, CancellationToken cancellationToken = default)
    {
        // The directory device list is loaded in full before any batch is built, because every
        // record is matched against it. Records go out in sets of 20, each set as one $batch post;
        // 20 is the Graph JSON batch request limit.
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(deviceRecords);

        // Successful patches add nothing here, so this list only gets responses that were not 204
        // and were read back as Device.
        List<Device> responseItemList = [];

        // When storage is disabled nothing is fetched or sent, and the empty list is returned
        // after logging at error level.
        if (!configuration.EnableAadExtensionAttributeStorageForDeviceData)
        {
            Logger.LogErrorMessage("Extension attribute storage for devices is not enabled, skipping...");
            return responseItemList;
        }

        try
        {
            int totalDevicesToUpdate = 0;
            // Records with an empty serial are dropped, and duplicates are collapsed on exact,
            // case-sensitive serial with the first record kept. For example, two "ABC1" records
            // leave one, but "abc1" and "ABC1" both stay. deviceRecords is enumerated again by the
            // Count() in the log below.
            var deviceRecordBatchSet = deviceRecords.Where(i => !string.IsNullOrEmpty(i.SerialNumber)).GroupBy(p => p.SerialNumber).Select(g => g.First()).SplitIntoSets(20);

            var aadDevices = new List<Device>();
            // Only id, deviceId and extensionAttributes are requested, since matching and patching
            // need nothing else. The first page comes back here and the page iterator follows the
            // remaining pages.
            var deviceResultsResponse = await graphServiceBetaClient.Devices.GetAsync(requestConfig =>
            {
                requestConfig.QueryParameters.Select = ["id", "deviceId", "extensionAttributes"];
            }, cancellationToken).ConfigureAwait(false);

            // If no first page comes back, aadDevices stays empty and every record later logs that
            // no matching device was found.
            if (deviceResultsResponse?.Value != null)
            {
                var pageIterator = PageIterator<Device, DeviceCollectionResponse>.CreatePageIterator(graphServiceBetaClient, deviceResultsResponse, device =>
                {
                    // Returning true tells the iterator to keep going, so every device on every
                    // page is collected.
                    aadDevices.Add(device);
                    return true;
                });
                await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
            }

            // This count covers all input records, including those dropped for an empty serial or
            // as duplicates.
            Logger.LogInformationMessage($"Received a list of {deviceRecords.Count()} device records and {aadDevices.Count} Azure AD devices to update extension attributes.");

            foreach (var deviceRecordBatch in deviceRecordBatchSet)
            {
                // A new collection per set keeps each post limited to the steps queued for that
                // set.
                var batchRequestContent = new BatchRequestContentCollection(graphServiceBetaClient);

                foreach (var deviceRecord in deviceRecordBatch)
                {
                    // A device matches if any of the four comparisons hold. The record's own Id is
                    // tried against both the object id and the device id. The first match in
                    // directory order wins.
                    var aadDevice = aadDevices.Where(i => i.Id == deviceRecord.AzureAdDeviceObjectId
                                                        || i.DeviceId == deviceRecord.AzureAdDeviceId
                                                        || i.DeviceId == deviceRecord.Id
                                                        || i.Id == deviceRecord.Id).FirstOrDefault();
                    if (aadDevice != null)
                    {
                        bool update = false;

                        // A fresh attributes object per device holds only the values set below.
                        var extensionAttributes = new OnPremisesExtensionAttributes();

                        if (!string.IsNullOrEmpty(configuration.AadExtensionAttributeNameForDeviceAssetTag))
                        {
                            // A configured name such as "extensionAttribute3", in any casing,
                            // becomes "ExtensionAttribute3" to match the C# property. GetProperty
                            // is case-sensitive here, so any other spelling returns null and is
                            // logged.
                            var tagProperty = extensionAttributes.GetType().GetProperty(configuration.AadExtensionAttributeNameForDeviceAssetTag.Replace("extensionAttribute", "ExtensionAttribute", StringComparison.OrdinalIgnoreCase));
                            if (tagProperty != null)
                            {
                                if (!string.IsNullOrEmpty(deviceRecord.AssetTag))
                                {
                                    Logger.LogInformationMessage($"Setting {configuration.AadExtensionAttributeNameForDeviceAssetTag} value to {deviceRecord.AssetTag}");
                                    tagProperty.SetValue(extensionAttributes, deviceRecord.AssetTag);
                                    // Setting either attribute alone is enough to send a request.
                                    // If both settings name the same attribute, the location code
                                    // set below overwrites the asset tag.
                                    update = true;
                                }
                                else
                                {
                                    Logger.LogWarningMessage($"Asset tag is empty for {deviceRecord.SerialNumber}");
                                }
                            }
                            else
                            {
                                Logger.LogWarningMessage($"Couldn't find a property called {configuration.AadExtensionAttributeNameForDeviceAssetTag}");
                            }
                        }
                        else
                        {
                            Logger.LogWarningMessage($"Extension attribute value is empty for asset tag");
                        }

                        if (!string.IsNullOrEmpty(configuration.AadExtensionAttributeNameForDeviceLocationShortCode))
                        {
                            var locationCodeProperty = extensionAttributes.GetType().GetProperty(configuration.AadExtensionAttributeNameForDeviceLocationShortCode.Replace("extensionAttribute", "ExtensionAttribute", StringComparison.OrdinalIgnoreCase));
                            if (locationCodeProperty != null)
                            {
                                if (!string.IsNullOrEmpty(deviceRecord.LocationShortCode))
                                {
                                    Logger.LogInformationMessage($"Setting {configuration.AadExtensionAttributeNameForDeviceLocationShortCode} value to {deviceRecord.LocationShortCode}");
                                    locationCodeProperty.SetValue(extensionAttributes, deviceRecord.LocationShortCode);
                                    update = true;
                                }
                                else
                                {
                                    Logger.LogWarningMessage($"Location short code is empty for {deviceRecord.SerialNumber}");
                                }
                            }
                            else
                            {
                                Logger.LogWarningMessage($"Couldn't find a property called {configuration.AadExtensionAttributeNameForDeviceLocationShortCode}");
                            }
                        }
                        else
                        {
                            Logger.LogWarningMessage($"Extension attribute value is empty for location code");
                        }

                        // With neither value set, no step is queued for this device.
                        if (update)
                        {
                            Logger.LogInformationMessage($"Marking device with serial number {deviceRecord.SerialNumber} to update the extension attributes to Asset Tag {deviceRecord.AssetTag} and {deviceRecord.LocationShortCode}");
                            var requestBody = new Device
                            {
                                ExtensionAttributes = extensionAttributes
                            };
                            Logger.LogInformationMessage($"Patching {aadDevice.Id} to: " + requestBody.ToSystemJson());

                            // The PATCH targets /devices/{id} with the directory object Id, not
                            // the deviceId.
                            var deviceUpdateRequest = graphServiceBetaClient.Devices[aadDevice.Id].ToPatchRequestInformation(requestBody);

                            await batchRequestContent.AddBatchRequestStepAsync(deviceUpdateRequest).ConfigureAwait(false);
                            // This counts queued requests, not successful ones.
                            totalDevicesToUpdate++;
                        }
                        else
                        {
                            Logger.LogInformationMessage($"Not required to update AAD device {aadDevice.Id} for device row {deviceRecord.RowKey} ({deviceRecord.SerialNumber})");
                        }
                    }
                    else
                    {
                        Logger.LogWarningMessage($"Couldn't find a matching AAD device for device row {deviceRecord.RowKey} ({deviceRecord.SerialNumber})");
                    }
                }

                // Sets where no device needed an update are not posted.
                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    var batchResponseContent = await graphServiceBetaClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);
                    // Maps each batch step id to the status code returned for it.
                    var responses = await batchResponseContent.GetResponsesStatusCodesAsync().ConfigureAwait(false);

                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        if (batchRequestStep.Value.Request.RequestUri != null)
                        {
                            // The request path ends in /devices/{id}, so the last non-empty
                            // segment is the object id. It is used only to name the device in
                            // error logs.
                            string? deviceId = batchRequestStep.Value.Request.RequestUri.ToString().Split("/", StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                            var matchingDevice = aadDevices.FirstOrDefault(i => i.Id == deviceId);

                            try
                            {
                                // A patched device is answered 204 No Content, with no body to read.
                                if (responses[batchRequestStep.Key] == HttpStatusCode.NoContent)
                                {
                                    continue;
                                }

                                // Any response other than 204 is read as a Device. A failing step
                                // surfaces as one of the exceptions below and is logged, so one
                                // bad step does not stop the rest.
                                var response = await batchResponseContent.GetResponseByIdAsync<Device>(batchRequestStep.Key).ConfigureAwait(false);
                                responseItemList.Add(response);
                            }
                            catch (ODataError ex)
                            {
                                // The beta and v1.0 SDKs each have their own ODataError type, so
                                // both are caught separately.
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                            }
                            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
                            {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                            }
                            catch (ServiceException se)
                            {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                            }
                            catch (JsonException je)
                            {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                            }
                        }
                    }

                    // This check runs after the set's responses are handled. The set's other steps
                    // may already have succeeded, and earlier sets are already sent; break skips
                    // every later set.
                    if (responses.Select(response => response.Value).Contains(HttpStatusCode.TooManyRequests))
                    {
                        Logger.LogErrorMessage($"We've been throttled, stopping batch requests...");
                        break;
                    }
                }
                else
                {
                    Logger.LogDebugMessage($"No batch request steps to submit!");
                }
            }
            // Counts every queued patch, including ones that failed or were throttled.
            Logger.LogInformationMessage($"Attempted to update extension attributes for {totalDevicesToUpdate} managed devices");
        }
        catch (Exception)
        {
            // A bare throw rethrows with the original stack, so callers see the same exception as
            // without this catch.
            throw;
        }

        return responseItemList;
    }

    /// <summary>
    /// A method to batch device renaming utilizing our DeviceNameMapping class.
    /// </summary>
    /// <param name="graphServiceBetaClient">The Graph API client.</param>
    /// <param name="deviceNameMappings">The device name mappings from CSV storage.</param>
    /// <param name="managedDevices">A list of managed devices.</param>
    /// <param name="evalOnly">A bool indicating that it should discover requests necessary and not rename the devices.</param>
    /// <param name="cancellationToken">An optional cancellation token.</param>
    /// <returns>A list of managed device update responses.</returns>
    public static async Task<List<ManagedDevice>> BatchRenameBetaDeviceToMappingAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient, IEnumerable<DeviceNameMapping> deviceNameMappings, IEnumerable<ManagedDevice> managedDevices, bool evalOnly = false, CancellationToken cancellationToken = default)
    {
        // Devices are matched by trimmed, case-insensitive serial number, and a rename is queued
        // only when the mapped name differs from the current one. Sets of 20 are posted unless
        // evalOnly is true. On success, the device objects passed in get the mapped name and are
        // returned.
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient);
        ArgumentNullException.ThrowIfNull(deviceNameMappings);
        ArgumentNullException.ThrowIfNull(managedDevices);

        List<ManagedDevice> responseItemList = [];

        // Both inputs are materialised once, because they are searched again for every mapping and
        // every response.
        var managedDeviceList = managedDevices.ToList();
        var deviceNameMappingList = deviceNameMappings.ToList();

        try
        {
            int totalDevicesToRename = 0;
            // Duplicates are collapsed on exact serial, but the lookup below trims and ignores
            // case. So mappings "ab1 " and "AB1" both survive and can each queue a rename for the
            // same device.
            var deviceNameMappingBatchSet = deviceNameMappingList.Where(i => !string.IsNullOrEmpty(i.SerialNumber)).GroupBy(p => p.SerialNumber).Select(g => g.First()).SplitIntoSets(20);

            Logger.LogInformationMessage($"Received a list of {deviceNameMappingList.Count} device name mappings and {managedDeviceList.Count} devices to check.");

            foreach (var deviceNameMappingBatch in deviceNameMappingBatchSet)
            {
                var batchRequestContent = new BatchRequestContentCollection(graphServiceBetaClient);

                foreach (var deviceNameMapping in deviceNameMappingBatch)
                {
                    // Devices with an empty serial never match. Of several matches, the first in
                    // list order is used.
                    var existingDevice = managedDeviceList.Where(managedDevice => !string.IsNullOrEmpty(managedDevice.SerialNumber) && !string.IsNullOrEmpty(deviceNameMapping.SerialNumber) && managedDevice.SerialNumber.Trim().Equals(deviceNameMapping.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (existingDevice != null)
                    {
                        bool update = false;

                        // A rename is wanted only when the mapped name is non-empty and the
                        // current name is empty or differs ignoring case. For example, "pc-01"
                        // mapped to "PC-01" is skipped, while "PC-01" mapped to "PC-02" is
                        // renamed.
                        if (!string.IsNullOrEmpty(deviceNameMapping.DeviceName) &&
                            (string.IsNullOrEmpty(existingDevice.DeviceName) || !existingDevice.DeviceName.Equals(deviceNameMapping.DeviceName, StringComparison.OrdinalIgnoreCase)))
                        {
                            update = true;
                        }

                        if (update && !string.IsNullOrEmpty(deviceNameMapping.DeviceName))
                        {
                            Logger.LogInformationMessage($"Marking beta device with serial number {deviceNameMapping.SerialNumber} to update the device name from {existingDevice.DeviceName} to {deviceNameMapping.DeviceName.ToUpper(CultureInfo.CurrentCulture)}");
                            
                            // The name is upper-cased with the current culture, so the text sent
                            // depends on the thread's culture; under Turkish, "i" becomes "İ".
                            var deviceRenameRequest = graphServiceBetaClient.DeviceManagement.ManagedDevices[existingDevice.Id].SetDeviceName.ToPostRequestInformation(new()
                            {
                                DeviceName = deviceNameMapping.DeviceName.ToUpper(CultureInfo.CurrentCulture)
                            });

                            await batchRequestContent.AddBatchRequestStepAsync(deviceRenameRequest).ConfigureAwait(false);
                            // This also counts when evalOnly is true, which feeds the "would have"
                            // log below.
                            totalDevicesToRename++;
                        }
                    }
                    else
                    {
                        Logger.LogDebugMessage($"Couldn't find matching device for {deviceNameMapping.SerialNumber}, skipping rename");
                    }
                }

                // With evalOnly the steps are built but never posted, so the returned list stays
                // empty.
                if (!evalOnly && batchRequestContent.BatchRequestSteps.Any())
                {
                    var batchResponseContent = await graphServiceBetaClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);

                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        if (batchRequestStep.Value.Request.RequestUri != null)
                        {
                            string? deviceId = batchRequestStep.Value.Request.RequestUri.ToString().Split('/').ElementAtOrDefault(6);
                            var matchingDevice = managedDeviceList.FirstOrDefault(i => i.Id == deviceId);

                            try
                            {
                                // The raw response message is read as text and then disposed; its
                                // status code is still readable afterwards.
                                var response = await batchResponseContent.GetResponseByIdAsync(batchRequestStep.Key).ConfigureAwait(false);
                                var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                response.Dispose();

                                // For a failed rename, the response body is logged when there is
                                // one.
                                if (!response.IsSuccessStatusCode)
                                {
                                    if (string.IsNullOrEmpty(responseContent))
                                    {
                                        Logger.LogErrorMessage($"Error renaming device {matchingDevice?.SerialNumber} ({deviceId})");
                                    }
                                    else
                                    {
                                        Logger.LogErrorMessage($"Error renaming device {matchingDevice?.SerialNumber} ({deviceId}) via {batchRequestStep.Value.Request.RequestUri}: {responseContent}");
                                    }
                                }
                                else
                                {
                                    if (matchingDevice != null)
                                    {
                                        // This lookup uses exact serial equality, unlike the
                                        // trimmed, case-insensitive match above. A device with
                                        // serial "AB1" and a mapping of "ab1" is renamed in Graph,
                                        // but its local DeviceName is left as it was.
                                        var desiredDeviceNameMapping = deviceNameMappingList.FirstOrDefault(i => i.SerialNumber == matchingDevice.SerialNumber);
                                        if (!string.IsNullOrEmpty(desiredDeviceNameMapping?.DeviceName))
                                        {
                                            // The mapped name is stored as written, not
                                            // upper-cased as it was sent.
                                            matchingDevice.DeviceName = desiredDeviceNameMapping.DeviceName;
                                        }

                                        // The returned list holds the caller's own device objects,
                                        // now carrying the new name.
                                        responseItemList.Add(matchingDevice);
                                    }
                                }
                            }
                            catch (ODataError ex)
                            {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                            }
                            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
                            {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                            }
                            catch (ServiceException se)
                            {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                            }
                            catch (JsonException je)
                            {
                                Logger.LogErrorMessage($"Error processing device {matchingDevice?.Id}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                            }
                        }
                    }

                    // Statuses are checked after every step has been handled. A 429 anywhere in
                    // this set stops the remaining sets, and the summary log still runs.
                    var responses = await batchResponseContent.GetResponsesStatusCodesAsync().ConfigureAwait(false);
                    if (responses.Select(response => response.Value).Contains(HttpStatusCode.TooManyRequests))
                    {
                        Logger.LogErrorMessage($"We've been throttled, stopping batch requests...");
                        break;
                    }
                }
                else
                {
                    Logger.LogDebugMessage($"No batch request steps to submit!");
                }
            }

            // With evalOnly no batch was sent, so the count is what would have been renamed.
            if (evalOnly)
            {
                Logger.LogWarningMessage($"Would have attempted to rename {totalDevicesToRename} managed devices");
            }
            else
            {
                Logger.LogInformationMessage($"Attempted to rename {totalDevicesToRename} managed devices");
            }
        }
        catch (Exception)
        {
            // Rethrowing keeps the original stack, so the catch changes nothing for callers.
            throw;
        }

        // Holds only renames that succeeded and whose device was found by id in the input list.
        return responseItemList;
    }
}
