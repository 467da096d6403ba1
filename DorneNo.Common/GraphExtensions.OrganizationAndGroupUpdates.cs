/*
 * Reads the tenant's organization and sends dynamic group updates to Microsoft Graph.
 * UpdateGroupsAsync takes, for each mapping, the name and membership rule that match the requested
 * LocationGroupType. It turns each into a PATCH of the group addressed by the mapping key and
 * sends them as Graph $batch requests, one per set from SplitIntoSets(6). After each post it
 * matches the per-step status codes back to the requests it sent, logs each outcome and collects
 * the groups that were updated. Graph or JSON errors raised while handling one step are logged so
 * later steps still run, but an exception from posting a batch leaves the method.
 */
using System.Net;
using System.Text.Json;
using Lumagate.StringHelpers;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;

namespace DorneNo.Common;

#pragma warning disable IDE0130 // Namespace does not match folder structure
public static partial class GraphExtensions
#pragma warning restore IDE0130 // Namespace does not match folder structure
{
    /// <summary>
    /// Gets the organization belonging to the tenant in which the Entra app is registered.
    /// </summary>
    /// <param name="graphServiceClient">The Microsoft Graph Service Client</param>
    /// <param name="cancellationToken">A cancellationToken</param>
    [Obsolete]
    public static async Task<Organization?> GetOrganizationAsync(this GraphServiceClient graphServiceClient, 
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        // This stays null when the call fails with an ODataError or ServiceException, so for those
        // Graph failures the caller gets null instead of an exception; any other exception type
        // still propagates.
        Organization? org = null;

        try
        {
            var organizationCollection = await graphServiceClient.Organization
                .GetAsync(null, cancellationToken)
                .ConfigureAwait(false);
            
            // Only the first entry is used; a null response, a null Value or an empty list all
            // leave org null.
            org = organizationCollection?.Value?.FirstOrDefault();
        }
        catch (ODataError odataError)
        {
            Logger.LogErrorMessage(odataError.Message, odataError);
        }
        catch (ServiceException serviceException)
        {
            Logger.LogErrorMessage(serviceException.Message, serviceException);
        }
        
        return org;
    }

    /// <summary>
    /// Returns the groups whose PATCH came back with a status below 300, rebuilt from the request
    /// bodies that were sent rather than from Graph's responses. A mapping is never sent when its
    /// name or rule for the chosen type is null or empty.
    /// </summary>
    public static async Task<List<Group>> UpdateGroupsAsync(this GraphServiceClient graphServiceClient, 
        LocationGroupType locationGroupType, 
        IEnumerable<KeyValuePair<string, LocationDynamicGroupMapping>> locationMappings,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        ArgumentNullException.ThrowIfNull(locationMappings);

        var updatedGroups = new List<Group>();

        try
        {
            // Each set becomes one $batch POST, so the argument 6 caps how many PATCH steps go
            // into a single request to Graph.
            var batchedMappings =
                locationMappings.SplitIntoSets(6);

            Logger.LogInformationMessage($"Received a list of {locationMappings.Count()} group names to update.");
            
            foreach (var mappingBatch in batchedMappings)
            {
                // A new collection for each set keeps that set's steps and keys apart, so the
                // status-code lookup below only sees steps from the batch that was just posted.
                var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

                foreach (var mapping in mappingBatch)
                {
                    GroupUpdateRequestBody? requestBody = null;
                    
                    // Only the branch for locationGroupType can match, and it needs both the name
                    // and the rule to be filled. For example, an Ios run on a mapping with an
                    // empty IosGroupRule sends nothing for that key, even if its Mac fields are
                    // filled.
                    if (locationGroupType == LocationGroupType.Ios &&
                        !string.IsNullOrEmpty(mapping.Value.IosGroupName) && 
                        !string.IsNullOrEmpty(mapping.Value.IosGroupRule))
                    {
                        Logger.LogInformationMessage($"Updating group {mapping.Value.IosGroupName}...");
                        requestBody = new GroupUpdateRequestBody(mapping.Value.IosGroupName, "Created by DorneNo", true,
                            mapping.Value.IosGroupRule);
                    }
                    else if (locationGroupType == LocationGroupType.AutoPilot &&
                        !string.IsNullOrEmpty(mapping.Value.AutoPilotGroupName) && 
                        !string.IsNullOrEmpty(mapping.Value.AutoPilotGroupRule))
                    {
                        Logger.LogInformationMessage($"Updating group {mapping.Value.AutoPilotGroupName}...");
                        requestBody = new GroupUpdateRequestBody(mapping.Value.AutoPilotGroupName, "Created by DorneNo", true,
                            mapping.Value.AutoPilotGroupRule);
                    }
                    else if (locationGroupType == LocationGroupType.Mac &&
                        !string.IsNullOrEmpty(mapping.Value.MacGroupName) && 
                        !string.IsNullOrEmpty(mapping.Value.MacGroupRule))
                    {
                        Logger.LogInformationMessage($"Updating group {mapping.Value.MacGroupName}...");
                        requestBody = new GroupUpdateRequestBody(mapping.Value.MacGroupName, "Created by DorneNo", true,
                            mapping.Value.MacGroupRule);
                    }

                    if (requestBody == null)
                        continue;
                    
                    // mapping.Key is placed in the URL as the group id, and the log lines below
                    // read it back from the last URI segment.
                    var updateGroupRequestInformation = graphServiceClient.Groups[mapping.Key]
                        .ToPatchRequestInformation(requestBody.ToGroup());
                    
                    // Each added step gets its own request id, which becomes its key in
                    // BatchRequestSteps and in the status-code dictionary read after the post.
                    await batchRequestContent.AddBatchRequestStepAsync(updateGroupRequestInformation)
                        .ConfigureAwait(false);
                }

                // No batch is posted for a set in which no mapping qualified.
                if (!batchRequestContent.BatchRequestSteps.Any())
                {
                    Logger.LogDebugMessage("No batch request steps to submit!");
                    continue;   
                }

                // Exceptions from this post are not caught inside the loop, so a failed post ends
                // the method and drops the groups already collected from earlier batches.
                var batchResponseCollection =
                    await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken)
                        .ConfigureAwait(false);

                var statusCodes = await batchResponseCollection.GetResponsesStatusCodesAsync()
                    .ConfigureAwait(false);

                // Steps are walked from the request side, and a step whose key has no entry in
                // statusCodes is skipped without any log line.
                foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                {
                    try
                    {
                        if (statusCodes.TryGetValue(batchRequestStep.Key, out var statusCode))
                        {
                            // The step is found again by key to get its HttpRequestMessage, whose
                            // body or URI names the group in the log.
                            var requestMessage =
                                batchRequestContent.BatchRequestSteps.Where(i => i.Key == batchRequestStep.Key)
                                    .Select(i => i.Value.Request)
                                    .FirstOrDefault();

                            // Any status of 300 or higher counts as a failure, so 204 takes the
                            // success branch while 400 or 404 take the warning branch.
                            if (statusCode >= HttpStatusCode.MultipleChoices)
                            {
                                if (requestMessage?.Content is not null)
                                {
                                    var requestContent = await requestMessage.Content
                                        .ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                    if (!string.IsNullOrEmpty(requestContent))
                                    {
                                        // The sent PATCH body is deserialized only to name the
                                        // group in the warning; a malformed body throws a
                                        // JsonException, which the handler below logs for this
                                        // step.
                                        var group = JsonSerializer.Deserialize<Group>(requestContent);
                                        Logger.LogWarningMessage(
                                            $"Error updating group {group?.DisplayName}: {statusCode} ({(int)statusCode})");
                                    }
                                    else
                                    {
                                        // When there is no body to name the group, the id is taken
                                        // from the last URI segment; for example, .../groups/abc
                                        // gives abc.
                                        var groupId = requestMessage.RequestUri?.ToString().Split('/').LastOrDefault();
                                        Logger.LogWarningMessage(
                                            $"Error updating group {groupId}: {statusCode} ({(int)statusCode})");
                                    }
                                }
                                else
                                {
                                    var groupId = requestMessage?.RequestUri?.ToString().Split('/').LastOrDefault();
                                    Logger.LogWarningMessage(
                                        $"Error updating group {groupId}: {statusCode} ({(int)statusCode})");
                                }
                            }
                            else
                            {
                                if (requestMessage?.Content is not null)
                                {
                                    var requestContent = await requestMessage.Content
                                        .ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                                    if (!string.IsNullOrEmpty(requestContent))
                                    {
                                        // The returned Group is built from the body that was sent,
                                        // so it carries only the patched properties and not the
                                        // group's full state in Graph.
                                        var group = requestContent.SafeDeserialize<Group>();
                                        Logger.LogInformationMessage(
                                            $"Updated group {group?.DisplayName}: {statusCode} ({(int)statusCode})");

                                        if (group != null)
                                        {
                                            updatedGroups.Add(group);
                                        }
                                    }
                                    else
                                    {
                                        var groupId = requestMessage.RequestUri?.ToString().Split('/').LastOrDefault();
                                        Logger.LogInformationMessage(
                                            $"Updated group {groupId}: {statusCode} ({(int)statusCode})");
                                    }
                                }
                                else
                                {
                                    var groupId = requestMessage?.RequestUri?.ToString().Split('/').LastOrDefault();
                                    Logger.LogInformationMessage(
                                        $"Updated group {groupId}: {statusCode} ({(int)statusCode})");
                                }
                            }
                        }
                    }
                    catch (Microsoft.Graph.Beta.Models.ODataErrors.ODataError betaODataError)
                    {
                        // Each per-step failure is logged with the step key and the serialized
                        // step, so one bad step does not stop the remaining steps in the batch
                        // from being reported.
                        Logger.LogErrorMessage(
                            $"Error processing update groups step {batchRequestStep.Key}: {betaODataError.Message}. Value: {batchRequestStep.Value.ToSystemJson()}",
                            betaODataError);
                    }
                    catch (ODataError odataError)
                    {
                        Logger.LogErrorMessage(
                            $"Error processing update groups step {batchRequestStep.Key}: {odataError.Message}. Value: {batchRequestStep.Value.ToSystemJson()}",
                            odataError);
                    }
                    catch (ServiceException serviceException)
                    {
                        Logger.LogErrorMessage(
                            $"Error processing update groups step {batchRequestStep.Key}: {serviceException.Message}. Value: {batchRequestStep.Value.ToSystemJson()}",
                            serviceException);
                    }
                    catch (JsonException jsonException)
                    {
                        Logger.LogErrorMessage(
                            $"Error processing update groups step {batchRequestStep.Key}: {jsonException.Message}. Value: {batchRequestStep.Value.ToSystemJson()}",
                            jsonException);
                    }
                }
            }
        }
        catch (Exception)
        {
            throw; 
        }
        
        // The list is empty when no mapping qualified, every step failed, or every successful step
        // had an empty body.
        return updatedGroups;
    }
}
