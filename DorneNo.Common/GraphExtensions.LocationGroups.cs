/*
 * Wraps Microsoft Graph JSON batching for bulk group work: deleting groups by ID, creating groups
 * from location mappings or from plain names, checking which parent groups a device group already
 * belongs to, and adding device groups as members of parent groups. Every method follows the same
 * path: validate the arguments, split the input with SplitIntoSets, build one
 * BatchRequestContentCollection per set, post it through graphServiceClient.Batch, then walk the
 * request steps by their keys. Most methods read each step's response, and they log per-step
 * ODataError, ServiceException or JsonException failures together with that step's request
 * serialized to JSON, so one bad step does not stop the rest of its set. The methods share no
 * state apart from the Logger used for all messages, and no call order between them is required.
 */
using System.Text.Json;
using Lumagate.StringHelpers;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;

namespace DorneNo.Common;

/// <summary>
/// Provides the extension methods for the various Graph classes used by DorneNo
/// </summary>
public static partial class GraphExtensions
{
    /// <summary>
    /// Batches the delete group operation using Graph batching and submits it in multiples of the batch size of 20
    /// </summary>
    /// <param name="graphServiceClient">The Graph service client to use with the operation</param>
    /// <param name="groupIdsToCleanup">The collection of group IDs to delete</param>
    /// <param name="cancellationToken">The cancellation token to use with the task</param>
    public static async Task BatchDeleteGroupsByIdAsync(this GraphServiceClient graphServiceClient, IEnumerable<string> groupIdsToCleanup, CancellationToken cancellationToken = default)
    {
        // Both arguments are checked before any work starts, so a null client or list throws
        // ArgumentNullException instead of failing partway through a batch.
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        ArgumentNullException.ThrowIfNull(groupIdsToCleanup);

        var responseGroupList = new List<Group>();

        // The outer handler rethrows with a bare throw, which keeps the original stack trace. Any
        // exception not handled per step, including one from posting a batch or from cancellation,
        // reaches the caller and stops the remaining sets.
        try
        {
            //break list of groups into sets of 20
            var groupIdBatchSets = groupIdsToCleanup.Where(i => !string.IsNullOrEmpty(i)).Distinct().SplitIntoSets(20);
            // Null or empty IDs are dropped and duplicates removed before splitting, but the
            // logged count is taken from the raw input. For example, ["a", "a", ""] logs 3 while
            // only one delete step is sent.
            Logger.LogInformationMessage($"Received a list of {groupIdsToCleanup.Count()} group names to delete.");
            foreach (var groupIdBatch in groupIdBatchSets)
            {
                // A fresh collection per set keeps each set in its own $batch post; Graph accepts
                // at most 20 requests in one JSON batch, which matches the set size used here.
                var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

                foreach (var groupId in groupIdBatch)
                {
                    // This only builds the DELETE request for /groups/{id}; nothing is sent until
                    // the whole batch is posted below.
                    var groupDeleteRequest = graphServiceClient.Groups[groupId].ToDeleteRequestInformation();

                    await batchRequestContent.AddBatchRequestStepAsync(groupDeleteRequest).ConfigureAwait(false);
                }

                // When no step was added for a set, nothing is posted and an error message is
                // logged instead.
                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    var batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);
                    // Status codes are fetched once for the whole batch and looked up by step key
                    // below, so a successful delete can be skipped without trying to parse a body.
                    var statusCodes = await batchResponseContent.GetResponsesStatusCodesAsync().ConfigureAwait(false);

                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        try
                        {
                            // A deleted group is answered 204 No Content, with no body to read.
                            if (statusCodes[batchRequestStep.Key] == System.Net.HttpStatusCode.NoContent)
                            {
                                continue;
                            }

                            // Any step that did not return 204 is read as a group collection. If
                            // reading it raises ODataError, ServiceException or JsonException, the
                            // catch blocks below log the error with the step's request as JSON and
                            // move on to the next step, so one failed delete does not abort the
                            // rest of the set.
                            var response = await batchResponseContent.GetResponseByIdAsync<GroupCollectionResponse>(batchRequestStep.Key).ConfigureAwait(false);

                            if (response.Value != null)
                            {
                                responseGroupList.AddRange(response.Value);
                            }
                        }
                        catch (ODataError ex)
                        {
                            Logger.LogErrorMessage($"Error processing delete groups step {batchRequestStep.Key}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                        }
                        catch (ServiceException se)
                        {
                            Logger.LogErrorMessage($"Error processing delete groups step {batchRequestStep.Key}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                        }
                        catch (JsonException je)
                        {
                            Logger.LogErrorMessage($"Error processing delete groups step {batchRequestStep.Key}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                        }
                    }
                }
                else
                {
                    Logger.LogErrorMessage("No batch request steps for group ID deletion to submit!");
                }
            }
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Batches the group creation operation using Graph batching and submits it in multiples of the batch size of 6
    /// </summary>
    /// <param name="graphServiceClient">The Graph service client to use with the operation</param>
    /// <param name="locationMappings">The collection of location group mappings to create groups for</param>
    /// <param name="locationGroupType">The type of location groups to create</param>
    /// <param name="cancellationToken">The cancellation token to use with the task</param>
    /// <exception cref="ArgumentNullException"></exception>
    public static async Task<List<Group>> BatchCreateGroupsForLocationMappingsAsync(this GraphServiceClient graphServiceClient, IEnumerable<LocationDynamicGroupMapping> locationMappings, LocationGroupType locationGroupType = LocationGroupType.Ios, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        ArgumentNullException.ThrowIfNull(locationMappings);

        var responseGroupList = new List<Group>();

        try
        {
            //break list of mappings into sets of 6
            var groupNameBatchSets = locationMappings.SplitIntoSets(6);
            // The logged count covers every mapping, including those skipped below for lacking a
            // name or a rule of the requested type.
            Logger.LogInformationMessage($"Received a list of {locationMappings.Count()} group names to create.");
            foreach (var locationGroupMappingBatch in groupNameBatchSets)
            {
                var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

                foreach (var locationGroupMapping in locationGroupMappingBatch)
                {
                    // At most one branch can match, and locationGroupType decides which. A mapping
                    // contributes a step only when both the name and the rule for that type are
                    // non-empty. For example, with LocationGroupType.Mac, a mapping that has
                    // MacGroupName set but MacGroupRule empty is skipped without a log entry. A
                    // LocationGroupType value other than Ios, AutoPilot or Mac adds no step for
                    // any mapping.
                    GroupCreationRequestBody? groupCreationRequestBody = null;
                    if (locationGroupType == LocationGroupType.Ios &&
                        !string.IsNullOrEmpty(locationGroupMapping.IosGroupName) &&
                        !string.IsNullOrEmpty(locationGroupMapping.IosGroupRule))
                    {
                        Logger.LogInformationMessage("Creating group " + locationGroupMapping.IosGroupName + "...");
                        groupCreationRequestBody = new GroupCreationRequestBody(locationGroupMapping.IosGroupName, "Created by DorneNo", true, locationGroupMapping.IosGroupRule);
                    }
                    else if (locationGroupType == LocationGroupType.AutoPilot &&
                            !string.IsNullOrEmpty(locationGroupMapping.AutoPilotGroupName) &&
                            !string.IsNullOrEmpty(locationGroupMapping.AutoPilotGroupRule))
                    {
                        Logger.LogInformationMessage("Creating group " + locationGroupMapping.AutoPilotGroupName + "...");
                        groupCreationRequestBody = new GroupCreationRequestBody(locationGroupMapping.AutoPilotGroupName, "Created by DorneNo", true, locationGroupMapping.AutoPilotGroupRule);
                    }
                    else if (locationGroupType == LocationGroupType.Mac &&
                        !string.IsNullOrEmpty(locationGroupMapping.MacGroupName) &&
                        !string.IsNullOrEmpty(locationGroupMapping.MacGroupRule))
                    {
                        Logger.LogInformationMessage("Creating group " + locationGroupMapping.MacGroupName + "...");
                        groupCreationRequestBody = new GroupCreationRequestBody(locationGroupMapping.MacGroupName, "Created by DorneNo", true, locationGroupMapping.MacGroupRule);
                    }

                    // Only a built body becomes a POST to /groups. ToGroup turns the body into a
                    // Group before it is serialized into the batch step.
                    if (groupCreationRequestBody != null)
                    {
                        var groupRequest = graphServiceClient.Groups.ToPostRequestInformation(groupCreationRequestBody.ToGroup());

                        await batchRequestContent.AddBatchRequestStepAsync(groupRequest).ConfigureAwait(false);
                    }

                    //reset values
                    groupCreationRequestBody = null;
                }

                // A set in which every mapping was skipped produces no steps; it is logged at
                // debug level and no request is sent for it.
                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    // Once the batch is posted, each step's response is read back by the key it
                    // was added under.
                    var batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);

                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        try
                        {
                            // Each successful step is deserialized as the created Group and
                            // collected. A step whose read throws one of the caught exceptions is
                            // logged and left out, so the returned list can be shorter than the
                            // number of steps sent.
                            var response = await batchResponseContent.GetResponseByIdAsync<Group>(batchRequestStep.Key).ConfigureAwait(false);

                            if (response != null)
                            {
                                responseGroupList.Add(response);
                            }
                        }
                        catch (ODataError ex)
                        {
                            Logger.LogErrorMessage($"Error processing create groups step {batchRequestStep.Key}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                        }
                        catch (ServiceException se)
                        {
                            Logger.LogErrorMessage($"Error processing create groups step {batchRequestStep.Key}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                        }
                        catch (JsonException je)
                        {
                            Logger.LogErrorMessage($"Error processing create groups step {batchRequestStep.Key}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                        }
                    }
                }
                else
                {
                    Logger.LogDebugMessage("No batch request steps to submit!");
                }
            }
        }
        catch (Exception)
        {
            throw;
        }

        // Returns the groups collected from every set; the list is empty if no step was built or
        // if every step failed.
        return responseGroupList;
    }

    /// <summary>
    /// Batches the check member objects operation which checks various Device Groups for specific Parent groups and submits it in multiples of the batch size of 10
    /// </summary>
    /// <param name="graphServiceClient">The Graph service client to use with the operation</param>
    /// <param name="groupMembershipMappings">The collection of device membership mappings to check</param>
    /// <param name="cancellationToken">The cancellation token to use with the task</param>
    /// <exception cref="ArgumentNullException"></exception>
    public static async Task<List<GroupMembershipMapping>> BatchCheckLocationDeviceGroupParentsAsync(this GraphServiceClient graphServiceClient, IEnumerable<GroupMembershipMapping> groupMembershipMappings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        ArgumentNullException.ThrowIfNull(groupMembershipMappings);

        var responseGroupList = new List<GroupMembershipMapping>();

        try
        {
            //break list of devices into sets of 10
            var groupMembershipMappingsBatchSet = groupMembershipMappings.SplitIntoSets(10);
            // The logged count is of input mappings, and every mapping becomes one step, so it
            // matches the number of checks requested.
            Logger.LogInformationMessage($"Received a list of {groupMembershipMappings.Count()} device group names to check.");
            foreach (var groupMembershipMappingsBatch in groupMembershipMappingsBatchSet)
            {
                var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

                foreach (var groupMembershipMapping in groupMembershipMappingsBatch)
                {
                    // Each mapping becomes a POST to checkMemberObjects on its MemberGroupId, with
                    // ParentGroupIds as the candidate IDs. Graph answers with the subset of those
                    // IDs that the group is a member of.
                    var groupRequest = graphServiceClient.Groups[groupMembershipMapping.MemberGroupId].CheckMemberObjects.ToPostRequestInformation(new Microsoft.Graph.Groups.Item.CheckMemberObjects.CheckMemberObjectsPostRequestBody()
                    {
                        Ids = groupMembershipMapping.ParentGroupIds.ToList(),
                    });

                    await batchRequestContent.AddBatchRequestStepAsync(groupRequest).ConfigureAwait(false);

                }

                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    var batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);

                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        // Steps without a request URI are passed over, because the group ID for
                        // the result is recovered from that URI.
                        if (batchRequestStep.Value.Request.RequestUri != null)
                        {
                            try
                            {
                                // The response is read with the Beta
                                // CheckMemberObjectsPostResponse type, whose Value carries the IDs
                                // that Graph confirmed.
                                var response = await batchResponseContent.GetResponseByIdAsync<Microsoft.Graph.Beta.Groups.Item.CheckMemberObjects.CheckMemberObjectsPostResponse>(batchRequestStep.Key).ConfigureAwait(false);

                                // An example request URI: https://graph.microsoft.com/v1.0/groups/{guid}/checkMemberObjects
                                // We take the whole string, remove "/checkMemberObjects" then split on "/" and take the last value in the string output from split
                                string? groupId = batchRequestStep.Value.Request.RequestUri.ToString().Replace("/checkMemberObjects", string.Empty, StringComparison.OrdinalIgnoreCase).Split("/").LastOrDefault();
                                // Worked through: a URI ending in /groups/abc/checkMemberObjects
                                // becomes .../groups/abc after the case-insensitive Replace, and
                                // splitting on / leaves abc as the last element. A result is added
                                // only when that ID is non-empty and Value is not null, so an
                                // empty Value still yields a mapping with no parents.
                                if (!string.IsNullOrEmpty(groupId) && response.Value != null)
                                {
                                    responseGroupList.Add(new GroupMembershipMapping(groupId, response.Value));
                                }
                            }
                            catch (Microsoft.Graph.Beta.Models.ODataErrors.ODataError ex)
                            {
                                // Both the Beta and the v1.0 ODataError types are caught here.
                                // Each failure is logged with the step's request, and the loop
                                // moves on to the next step.
                                Logger.LogErrorMessage($"Error processing get group parents step {batchRequestStep.Key}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                            }
                            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
                            {
                                Logger.LogErrorMessage($"Error processing get group parents step {batchRequestStep.Key}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                            }
                            catch (ServiceException se)
                            {
                                Logger.LogErrorMessage($"Error processing get group parents step {batchRequestStep.Key}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                            }
                            catch (JsonException je)
                            {
                                Logger.LogErrorMessage($"Error processing get group parents step {batchRequestStep.Key}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                            }
                        }
                    }
                }
                else
                {
                    Logger.LogDebugMessage("No batch request steps to submit!");
                }
            }
        }
        catch (Exception)
        {
            throw;
        }

        // The returned list holds one mapping per readable step. Input mappings whose step failed
        // or was skipped have no entry, and a MemberGroupId listed twice yields two entries.
        return responseGroupList;
    }

    /// <summary>
    /// Batches up the operation of adding a group membership (parentGroupIds) to each device group (memberGroupId), 20 at a time and submits it.
    /// </summary>
    public static async Task BatchAddLocationDeviceGroupParentsAsync(this GraphServiceClient graphServiceClient, IEnumerable<GroupMembershipMapping> groupMembershipMappings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        ArgumentNullException.ThrowIfNull(groupMembershipMappings);

        // Grouping by MemberGroupId merges every mapping for the same device group, so that
        // group's parents are handled together. For example, mappings M→[P1, P2] and M→[P2, P3]
        // become one group keyed M.
        var groupMembershipMappingsGroupedByMemberGroupId = groupMembershipMappings.GroupBy(i => i.MemberGroupId);
        // These outer sets only bound how many member groups are walked per pass; each member
        // group still gets its own batches below.
        var groupMembershipMappingBatchSets = groupMembershipMappingsGroupedByMemberGroupId.SplitIntoSets(20);
        // The logged count is of input mappings, not of distinct member groups, so the two
        // mappings for M above log 2.
        Logger.LogInformationMessage($"Received a list of {groupMembershipMappings.Count()} device group IDs to add parents to.");
        foreach (var groupMembershipMappingBatchSet in groupMembershipMappingBatchSets)
        {
            foreach (var groupMembershipMappingBatch in groupMembershipMappingBatchSet)
            {
                // Parent IDs are flattened across the member group's mappings and deduplicated, so
                // the M example yields P1, P2 and P3, giving three add steps rather than four.
                var parentGroupIds = groupMembershipMappingBatch.SelectMany(i => i.ParentGroupIds).Distinct();
                Logger.LogErrorMessage($"Adding {parentGroupIds.Count()} distinct parent group IDs to member group ID {groupMembershipMappingBatch.Key}");
                // Parent IDs are split again so that a member group with many parents is spread
                // over several batch posts, one per set.
                var parentGroupIdSets = parentGroupIds.SplitIntoSets(20);

                foreach (var parentGroupIdSet in parentGroupIdSets)
                {
                    var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

                    foreach (var parentGroupId in parentGroupIdSet)
                    {
                        // Each step posts to the parent group's members/$ref and refers to the
                        // member group by a v1.0 directoryObjects URL built from its ID. The
                        // member group is thus added as a member of the parent, not the other way
                        // round.
                        var addMemberRequest = graphServiceClient.Groups[parentGroupId].Members.Ref.ToPostRequestInformation(new ReferenceCreate
                        {
                            OdataId = "https://graph.microsoft.com/v1.0/directoryObjects/" + groupMembershipMappingBatch.Key,
                        });

                        await batchRequestContent.AddBatchRequestStepAsync(addMemberRequest).ConfigureAwait(false);
                    }

                    if (batchRequestContent.BatchRequestSteps.Any())
                    {
                        // Posting is awaited once per parent set, so a member group whose parents
                        // span several sets causes that many sequential batch calls. An exception
                        // from PostAsync, including cancellation, goes straight to the caller and
                        // ends the remaining work.
                        var batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);

                        foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                        {
                            try
                            {
                            }
                            catch (ODataError ex)
                            {
                                Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                            }
                            catch (ServiceException se)
                            {
                                Logger.LogErrorMessage($"Error processing batch request step {batchRequestStep.Key}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                            }
                        }
                    }
                    else
                    {
                        Logger.LogDebugMessage("No batch request steps to submit!");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Batches the group creation operation using Graph batching and submits it in multiples of the batch size of 20
    /// </summary>
    /// <returns>Group Names which are created</returns>
    /// <exception cref="ArgumentNullException"></exception>
    public static async Task<List<Group>> BatchCreateGroupsForGroupNamesAsync(this GraphServiceClient graphServiceClient, IEnumerable<string> groupNames, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        ArgumentNullException.ThrowIfNull(groupNames);

        var responseGroupList = new List<Group>();
        try
        {
            //break list of group names into sets of 20
            var groupNameBatchSets = groupNames.SplitIntoSets(20);
            // Names are not filtered or deduplicated here. The logged count therefore equals the
            // number of create steps built, and an empty or repeated name is still sent as its own
            // request.
            Logger.LogInformationMessage($"Received a list of {groupNames.Count()} group names to create.");
            foreach (var groupNameBatch in groupNameBatchSets)
            {
                var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

                foreach (var groupName in groupNameBatch)
                {
                    // Every group is built with the fixed description, false as the third argument
                    // and no rule. The mapping-based creation above instead passes true and a rule
                    // taken from the mapping.
                    var groupRequestBody = new GroupCreationRequestBody(groupName, "Created by DorneNo", false, null);

                    var groupRequest = graphServiceClient.Groups.ToPostRequestInformation(groupRequestBody.ToGroup());

                    await batchRequestContent.AddBatchRequestStepAsync(groupRequest).ConfigureAwait(false);
                }

                if (batchRequestContent.BatchRequestSteps.Any())
                {
                    var batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);

                    foreach (var batchRequestStep in batchRequestContent.BatchRequestSteps)
                    {
                        try
                        {
                            // Successfully read groups are collected. A step that throws one of
                            // the caught exceptions (Beta or v1.0 ODataError, ServiceException or
                            // JsonException) is logged and omitted.
                            var response = await batchResponseContent.GetResponseByIdAsync<Group>(batchRequestStep.Key).ConfigureAwait(false);

                            if (response != null)
                            {
                                responseGroupList.Add(response);
                            }
                        }
                        catch (Microsoft.Graph.Beta.Models.ODataErrors.ODataError ex)
                        {
                            Logger.LogErrorMessage($"Error processing create groups step {batchRequestStep.Key}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                        }
                        catch (ODataError ex)
                        {
                            Logger.LogErrorMessage($"Error processing create groups step {batchRequestStep.Key}: {ex.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", ex);
                        }
                        catch (ServiceException se)
                        {
                            Logger.LogErrorMessage($"Error processing create groups step {batchRequestStep.Key}: {se.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", se);
                        }
                        catch (JsonException je)
                        {
                            Logger.LogErrorMessage($"Error processing create groups step {batchRequestStep.Key}: {je.Message}. Value: {batchRequestStep.Value.ToSystemJson()}", je);
                        }
                    }
                }
                else
                {
                    Logger.LogDebugMessage("No batch request steps to submit!");
                }
            }
        }
        catch (Exception)
        {
            throw;
        }

        // Returns only the groups Graph sent back, so callers comparing against groupNames should
        // expect fewer entries when any step failed.
        return responseGroupList;
    }

}
