/*
 * Extension methods on the beta Graph client that read VPP tokens, read a role definition and its
 * assignments, and bring one device-management role assignment in line with a location record.
 * Each method first checks its client for null. It then catches the beta and v1 OData errors and
 * ServiceException, logs them and returns what it has gathered so far (an empty or partial list,
 * or null) instead of throwing. Collection reads use PageIterator, which walks every page of the
 * response. The validate method works in a fixed order: fetch the assignment with its scope tags,
 * patch in a missing group member, then link a scope tag named after the location's short code,
 * which it finds by recorded ID or by name, or else creates.
 */
using Lumagate.StringHelpers;
using Microsoft.Graph;
using Microsoft.Graph.Beta.DeviceAppManagement.VppTokens;
using Microsoft.Graph.Beta.DeviceManagement.RoleAssignments.Item;
using Microsoft.Graph.Beta.DeviceManagement.RoleDefinitions.Item;
using Microsoft.Graph.Beta.Models;
using Microsoft.Graph.Beta.Models.ODataErrors;
using DorneNo.Common.Entities;
using Newtonsoft.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VppToken = Microsoft.Graph.Beta.Models.VppToken;
using Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags;
using Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags.GetRoleScopeTagsById;
using Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags.Item;
using ODataError = Microsoft.Graph.Beta.Models.ODataErrors.ODataError;
using Microsoft.Graph.Beta;
using Microsoft.Graph.Beta.DeviceManagement.RoleAssignments;
using Microsoft.Kiota.Abstractions;

namespace DorneNo.Common;

public static partial class GraphExtensions
{
    /// <summary>
    /// Get a Beta Graph Service client instance for querying tenant VPP tokens.
    /// </summary>
    /// <param name="graphServiceBetaClient">The <see cref="Microsoft.Graph.Beta.GraphServiceClient"/> instance to use.</param>
    /// <param name="vppTokenId">ID of the VPP token to pull, or else pulls them all.</param>
    /// <param name="cancellationToken"></param>
    /// <returns>List of matching VPP tokens.</returns>
    public static async Task<List<VppToken>> GetVppBetaTokenAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient,
        string? vppTokenId = default,
        CancellationToken cancellationToken = default
    )
    {
        // A null client throws before any request is made; every other failure below is logged
        // instead of thrown.
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient);

        List<VppToken> resultList = [];

        try
        {
            string filterString = string.Empty;

            if (!string.IsNullOrEmpty(vppTokenId))
            {
                // Single quotes are doubled to keep the ID a valid OData string literal, so an ID
                // of a'b gives the filter id eq 'a''b'.
                filterString += $"id eq '{vppTokenId.Replace("'", "''", StringComparison.Ordinal)}'";
            }

            // filterString is only set when vppTokenId is non-empty, so a null or empty ID takes
            // the else branch and lists every token.
            if (!string.IsNullOrEmpty(filterString))
            {
                VppTokenCollectionResponse? appTokensResponse = await graphServiceBetaClient.DeviceAppManagement.VppTokens.GetAsync((requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Filter = filterString;
                }, cancellationToken).ConfigureAwait(false);

                // A null response or null Value skips iteration, and the method returns an empty
                // list.
                if (appTokensResponse?.Value != null)
                {
                    // The callback returns true so that iteration goes on. IterateAsync passes
                    // each item of the first page here and then follows the next-page links until
                    // none remain.
                    PageIterator<VppToken, VppTokenCollectionResponse> pageIterator = PageIterator<VppToken, VppTokenCollectionResponse>.CreatePageIterator(graphServiceBetaClient, appTokensResponse, (appToken) =>
                    {
                        resultList.Add(appToken);
                        return true;
                    });

                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                VppTokenCollectionResponse? appTokensResponse = await graphServiceBetaClient.DeviceAppManagement.VppTokens.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

                if (appTokensResponse?.Value != null)
                {
                    PageIterator<VppToken, VppTokenCollectionResponse> pageIterator = PageIterator<VppToken, VppTokenCollectionResponse>.CreatePageIterator(graphServiceBetaClient, appTokensResponse, (appToken) =>
                    {
                        resultList.Add(appToken);
                        return true;
                    });

                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (ODataError ex)
        {
            // A failure partway through paging still returns the tokens added before it, so
            // callers cannot tell a partial result from a complete one.
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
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
    /// Get role definition for role ID.
    /// </summary>
    /// <param name="graphServiceBetaClient"></param>
    /// <param name="roleId">GUID role ID.</param>
    /// <param name="cancellationToken"></param>
    /// <returns>Role definition.</returns>
    public static async Task<RoleDefinition?> GetBetaRoleDefinitionForRoleIdAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient,
        string roleId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient);

        RoleDefinition? role = default;

        try
        {
            // An empty or null roleId logs an error and returns null without calling Graph.
            if (!string.IsNullOrEmpty(roleId))
            {
                // The ID goes into the request path, so an unknown ID comes back as an OData
                // error, which is caught and logged, and the method returns null.
                role = await graphServiceBetaClient.DeviceManagement.RoleDefinitions[roleId].GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            else
            {
                Logger.LogErrorMessage($"Pass a role ID to query for assignments!");
            }
        }
        catch (ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (ServiceException ex)
        {
            Logger.LogErrorMessage(ex, ex.Message);
        }

        return role;
    }

    /// <summary>
    /// Get role assignment info for the role ID supplied.
    /// </summary>
    /// <param name="graphServiceBetaClient"></param>
    /// <param name="roleId">GUID role ID.</param>
    /// <param name="cancellationToken"></param>
    /// <returns>List of matching role assignments.</returns>
    public static async Task<List<RoleAssignment>> GetBetaRoleAssignmentsForRoleIdAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient,
        string roleId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient);

        List<RoleAssignment> roleAssignments = [];

        try
        {
            if (!string.IsNullOrEmpty(roleId))
            {
                // Reads the assignments through the role definition's navigation property, so only
                // assignments of that definition are returned.
                RoleAssignmentCollectionResponse? roleAssignmentsResponse = await graphServiceBetaClient.DeviceManagement.RoleDefinitions[roleId].
                    RoleAssignments.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

                if (roleAssignmentsResponse?.Value != null)
                {
                    PageIterator<RoleAssignment, RoleAssignmentCollectionResponse> pageIterator =
                        PageIterator<RoleAssignment, RoleAssignmentCollectionResponse>.CreatePageIterator(graphServiceBetaClient,
                            roleAssignmentsResponse,
                        (roleAssignment) =>
                        {
                            roleAssignments.Add(roleAssignment);
                            return true;
                        });

                    // Items from every page end up in roleAssignments before the method returns.
                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                // An empty roleId returns an empty list, just as a role with no assignments does.
                Logger.LogErrorMessage("Pass a role ID to query for assignments!");
            }
        }
        catch (ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (ServiceException ex)
        {
            Logger.LogErrorMessage(ex, ex.Message);
        }

        return roleAssignments;
    }

    /// <summary>
    /// Validate the role assignment has the appropriate groups present to scope it correctly.
    /// </summary>
    /// <param name="graphServiceBetaClient"></param>
    /// <param name="roleAssignmentId">Role assignment ID to test.</param>
    /// <param name="location">Location to use for group membership.</param>
    /// <param name="locations">Locations list to use to update scopes.</param>
    /// <param name="scopeTags">Scope tags to use for updates.</param>
    /// <param name="cancellationToken"></param>
    public static async Task ValidateBetaRoleAssignmentForLocationAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient,
        string roleAssignmentId,
        LocationEntity location,
        IEnumerable<LocationEntity>? locations,
        IEnumerable<ScopeTagEntity>? scopeTags,
        CancellationToken cancellationToken =default
    )
    {
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient);
        // location must be non-null because its group IDs and ShortCode drive every later
        // decision.
        ArgumentNullException.ThrowIfNull(location);

        try
        {
            if (!string.IsNullOrEmpty(roleAssignmentId))
            {
                Logger.LogInformationMessage($"Looking up role assignment {roleAssignmentId} for location {location.ShortCode}...");

                // Expanding roleScopeTags fills RoleScopeTags in this same response, and the
                // scope-tag check below reads it without a second request.
                DeviceAndAppManagementRoleAssignment? roleAssignmentsResponse = await graphServiceBetaClient.DeviceManagement.RoleAssignments[roleAssignmentId].
                    GetAsync((requestConfiguration) => requestConfiguration.QueryParameters.Expand = ["roleScopeTags"], cancellationToken: cancellationToken).ConfigureAwait(false);

                // A null response ends the method quietly, with no member or scope-tag changes.
                if (roleAssignmentsResponse is not null)
                {
                    List<string> membersToAdd = [];

                    if (!string.IsNullOrEmpty(roleAssignmentsResponse.DisplayName))
                    {
                        // The name test is case-insensitive and "Self" is checked first, so a name
                        // holding both "Self" and "Tech" is handled only as self-service. At most
                        // one group is ever queued.
                        if (roleAssignmentsResponse.DisplayName.Contains("Self", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(location.SelfServiceGroupId))
                        {
                            // A null member list counts as not containing the group.
                            if (roleAssignmentsResponse.Members == null || !roleAssignmentsResponse.Members.Contains(location.SelfServiceGroupId))
                            {
                                membersToAdd.Add(location.SelfServiceGroupId);
                                Logger.LogWarningMessage($"Role assignment {roleAssignmentsResponse.DisplayName} ({roleAssignmentId}) is missing assignment to self service group ID {location.SelfServiceGroupId}, queuing for update");
                            }
                            else
                            {
                                Logger.LogInformationMessage($"Role assignment {roleAssignmentsResponse.DisplayName} ({roleAssignmentId}) is assigned to self service group ID {location.SelfServiceGroupId}...");
                            }
                        }
                        else if (roleAssignmentsResponse.DisplayName.Contains("Tech", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(location.FieldTechGroupId))
                        {
                            if (roleAssignmentsResponse.Members == null || !roleAssignmentsResponse.Members.Contains(location.FieldTechGroupId))
                            {
                                membersToAdd.Add(location.FieldTechGroupId);
                                Logger.LogWarningMessage($"Role assignment {roleAssignmentId} is missing assignment to field tech group ID {location.FieldTechGroupId}, queuing for update");
                            }
                            else
                            {
                                Logger.LogInformationMessage($"Role assignment {roleAssignmentsResponse.DisplayName} ({roleAssignmentId}) is assigned to field tech group ID {location.FieldTechGroupId}...");
                            }
                        }
                        else
                        {
                            // This branch also runs when the name matches but the location's
                            // matching group ID is empty, so the message does not separate those
                            // cases.
                            Logger.LogWarningMessage($"Unknown group type for {roleAssignmentsResponse.DisplayName}");
                        }
                    }

                    // The patch is sent only when a group was queued, so an assignment that
                    // already has its group is not rewritten.
                    if (membersToAdd.Count != 0)
                    {
                        Logger.LogWarningMessage($"Updating role assignment {roleAssignmentsResponse.DisplayName} members for {location.DisplayName} ({location.ShortCode})");
                        // Besides the members, the patch body carries the fetched display name, a
                        // fixed description and the AllDevices scope type.
                        DeviceAndAppManagementRoleAssignment roleAssignmentRequestBody = new()
                        {
                            OdataType = "#microsoft.graph.deviceAndAppManagementRoleAssignment",
                            DisplayName = roleAssignmentsResponse.DisplayName,
                            Description= "Created by DorneNo",
                            ScopeType = RoleAssignmentScopeType.AllDevices,
                        };
                        if (roleAssignmentsResponse.Members != null)
                        {
                            // The body lists the full member set: the new group first, then the
                            // existing members. Existing [A, B] with missing C gives [C, A, B].
                            membersToAdd.AddRange(roleAssignmentsResponse.Members);
                        }

                        roleAssignmentRequestBody.Members = membersToAdd;
                        // The patch targets the Id from the fetched response rather than the
                        // roleAssignmentId argument.
                        await graphServiceBetaClient.DeviceManagement.RoleAssignments[roleAssignmentsResponse.Id].
                        PatchAsync(roleAssignmentRequestBody, cancellationToken: cancellationToken).ConfigureAwait(false);
                    }

                    List<string> scopeTagNamesToAddToRoleAssignment = [];
                    RoleScopeTag? matchingScopeTagSetOnRoleAssignment = default;
                    if (roleAssignmentsResponse.RoleScopeTags is not null)
                    {
                        // A tag counts as matching when its display name equals the location's
                        // ShortCode, ignoring case. Tags with an empty name are skipped. If a
                        // match is found, no scope-tag change is made.
                        matchingScopeTagSetOnRoleAssignment = roleAssignmentsResponse.RoleScopeTags.Where(i => !string.IsNullOrEmpty(i.DisplayName) &&
                               i.DisplayName.Equals(location.ShortCode, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    }

                    if (matchingScopeTagSetOnRoleAssignment == null)
                    {
                        RoleScopeTag? scopeTagToSetOnRoleAssignment = default;
                        // The recorded-ID path runs only when scopeTags is supplied and the
                        // location has a ScopeTagRowKey. Otherwise the tag is looked up by name.
                        if (scopeTags != null && !string.IsNullOrEmpty(location.ScopeTagRowKey))
                        {
                            // If we have one, use that ID
                            var scopeTagList = scopeTags.ToList();
                            // RowKey is compared with ==, which is an exact ordinal match. If no
                            // entity matches, neither lookup is tried and the code falls through
                            // to creating a new tag.
                            ScopeTagEntity? scopeTag = scopeTagList.FirstOrDefault(i => i.RowKey == location.ScopeTagRowKey);
                            if (scopeTag != null)
                            {
                                // The tag's TagId is formatted as a string and sent to the
                                // getRoleScopeTagsById action as the only ID requested.
                                var matchingRoleScopeTags = await graphServiceBetaClient.DeviceManagement.RoleScopeTags.GetRoleScopeTagsById.PostAsGetRoleScopeTagsByIdPostResponseAsync(new()
                                {
                                    RoleScopeTagIds = [$"{scopeTag.TagId}"],
                                }, cancellationToken: cancellationToken).ConfigureAwait(false);

                                if (matchingRoleScopeTags?.Value != null && matchingRoleScopeTags.Value.Count != 0)
                                {
                                    // Only the first returned tag is used.
                                    scopeTagToSetOnRoleAssignment = matchingRoleScopeTags.Value.First();
                                }
                                else
                                {
                                    // A recorded ID that Graph does not return leaves the tag
                                    // unset, so a new tag is created below.
                                    Logger.LogErrorMessage($"Scope tag ID {scopeTag.TagId} recorded for location {location.ShortCode}, but not found in Graph!");
                                }
                            }
                        }
                        else
                        {
                            // Look up tag by name
                            var matchingRoleScopeTags = await graphServiceBetaClient.DeviceManagement.RoleScopeTags.
                                    GetAsync((requestConfiguration) => requestConfiguration.QueryParameters.Filter = $"displayName eq '{location.ShortCode?.Replace("'", "''", StringComparison.Ordinal)}'", cancellationToken: cancellationToken).ConfigureAwait(false);

                            // The name lookup uses the same quote-doubling as the VPP filter. Only
                            // the first match is kept when several tags share the name.
                            if (matchingRoleScopeTags?.Value != null && matchingRoleScopeTags.Value.Count != 0)
                            {
                                Logger.LogWarningMessage("Scope tag not recorded for location " + location.ShortCode + ", but found a match in Graph!");
                                scopeTagToSetOnRoleAssignment = matchingRoleScopeTags.Value.First();
                            }
                            else
                            {
                                Logger.LogErrorMessage("Scope tag not recorded for location " + location.ShortCode + ", and none found in Graph!");
                            }
                        }

                        // Reached when neither the recorded ID nor the name lookup produced a tag.
                        // The new tag's display name is the location's ShortCode, so later runs
                        // will match it at the name check above.
                        if (scopeTagToSetOnRoleAssignment is null)
                        {
                            // We need to know the shortcode ID, but didn't find a shortcode.  Let's make one.
                            Logger.LogWarningMessage("Creating new scope tag " + location.ShortCode + "...");
                            scopeTagToSetOnRoleAssignment = await graphServiceBetaClient.DeviceManagement
                                                                .RoleScopeTags
                                                                .PostAsync(
                                                                    new RoleScopeTag { DisplayName = location.ShortCode },
                                                                    cancellationToken: cancellationToken)
                                                                .ConfigureAwait(false);
                        }

                        // Guards against a null result from the create call. In that case no link
                        // is attempted.
                        if (scopeTagToSetOnRoleAssignment is not null)
                        {
                            // Starts from the GET request for the assignment's roleScopeTags
                            // collection, appends /$ref and switches the method to POST. This adds
                            // a reference to an existing tag instead of creating a new tag.
                            var requestInformation = graphServiceBetaClient.DeviceManagement.RoleAssignments[roleAssignmentsResponse.Id].RoleScopeTags.ToGetRequestInformation();
                            requestInformation.URI = new Uri(requestInformation.URI.ToString() + "/$ref");
                            requestInformation.HttpMethod = Method.POST;
                            // The body is built from the chosen tag's Id and serialized with the
                            // shared JsonSerializerOptions through ToSystemJson.
                            RoleAssignmentTagRequestBody reference = new RoleAssignmentTagRequestBody(scopeTagToSetOnRoleAssignment.Id);
                            string jsonString = reference.ToSystemJson(JsonSerializerOptions);
                            // On .NET Core, Encoding.Default is UTF-8, which matches the
                            // application/json content type set on the next line.
                            MemoryStream stream = new (System.Text.Encoding.Default.GetBytes(jsonString));
                            requestInformation.SetStreamContent(stream, "application/json");

                            try
                            {
                                // SendNoContentAsync expects no response body, which fits a
                                // reference add.
                                await graphServiceBetaClient.RequestAdapter.SendNoContentAsync(requestInformation, cancellationToken: cancellationToken).ConfigureAwait(false);
                            }
                            catch (Microsoft.Kiota.Abstractions.ApiException apiException)
                            {
                                // Any ApiException from this call is caught here, including OData
                                // errors, since those derive from ApiException. The error is
                                // logged with the exact JSON payload, and the outer catches never
                                // see it.
                                Logger.LogErrorMessage(apiException, $"Error sending request payload {jsonString}: {apiException.Message}");
                            }
                        }
                    }
                }
            }
            else
            {
                // An empty roleAssignmentId makes no request and changes nothing.
                Logger.LogErrorMessage("Pass a role assignment ID to validate!");
            }
        }
        catch (ODataError ex)
        {
            // Errors from the fetch, the member patch or the tag lookups and creation end up here.
            // Steps that already finished stay applied; for example, a patched member list is not
            // rolled back if the tag step fails.
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (ServiceException ex)
        {
            Logger.LogErrorMessage(ex, ex.Message);
        }
    }
}
