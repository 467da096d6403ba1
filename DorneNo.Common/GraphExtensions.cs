using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Beta.ServicePrincipals;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Users.Item;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;
using Lumagate.StringHelpers;
using Microsoft.Graph.Groups.Item.Members;
using Microsoft.Graph.Users;
using Microsoft.Graph.Groups;
using Microsoft.Graph.Devices;
using BetaGraphServiceClient = Microsoft.Graph.Beta.GraphServiceClient;
using BetaODataError = Microsoft.Graph.Beta.Models.ODataErrors.ODataError;
using BetaServicePrincipal = Microsoft.Graph.Beta.Models.ServicePrincipal;

namespace DorneNo.Common;

public static partial class GraphExtensions
{
    /// <summary>
    /// A single logger is shared by all these static helpers. Every caught Graph error is reported
    /// through it instead of being thrown.
    /// </summary>
    private static readonly ILogger Logger = LoggerExtensions.CreateLogger(nameof(GraphExtensions));

    /// <summary>
    /// Options for the JSON bodies these helpers serialise themselves: null members are left out
    /// and names given by attributes are kept.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions JsonSerializerOptions { get; } = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Retrieves the <see cref="User"/> instance representing the current user of the
    /// Microsoft Graph client.
    /// </summary>
    /// <param name="graphServiceClient">The <see cref="GraphServiceClient"/> to invoke the call
    /// for.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> to cancel the
    /// operation with.</param>
    /// <returns>Instance of the <see cref="User"/> model.</returns>
    public static async Task<User?> GetMe(
        this GraphServiceClient graphServiceClient,
        CancellationToken cancellationToken = default)
    {
        // Only a null client throws. Every Graph failure below is logged and turned into a null
        // result.
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        User? userResult = default;

        try
        {
            userResult = await graphServiceClient.Me
                                .GetAsync(default, cancellationToken)
                                .ConfigureAwait(false);
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }

        return userResult;
    }

    /// <summary>
    /// Retrieves the <see cref="User"/> instance matching the user ID specified.
    /// </summary>
    /// <remarks>User ID must be a GUID of the objectId or a full User Principal Name.</remarks>
    /// <param name="graphServiceClient">The <see cref="GraphServiceClient"/> to invoke the call
    /// for.</param>
    /// <param name="userId">Full GUID or UPN of user to retrieve.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> to cancel the
    /// operation with.</param>
    /// <returns>Instance of the <see cref="User"/> model for the first match on the
    /// query.</returns>
    public static async Task<User?> GetUserById(
        this GraphServiceClient graphServiceClient,
        string userId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        User? user = default;

        try
        {
            // A null or empty ID is logged and returns null instead of throwing, just like a
            // failed lookup.
            if (!string.IsNullOrEmpty(userId))
            {
                // Only a value that parses as a GUID is used as a direct key. Anything else must
                // pass the email check or nothing is requested.
                if (Guid.TryParse(userId, out _))
                {
                    user = await graphServiceClient.Users[userId]
                                .GetAsync(default, cancellationToken)
                                .ConfigureAwait(false);
                }
                else
                {
                    if (userId.IsValidEmail())
                    {
                        var escapedUserId = userId.Replace("'", "''", StringComparison.Ordinal);
                        // A UPN or mail address is matched with a filter query rather than a
                        // direct lookup. Either property may match, and only the first result is
                        // kept.
                        var userMatches = await graphServiceClient.Users
                            .GetAsync(
                                requestConfiguration =>
                                    requestConfiguration.QueryParameters.Filter =
                                        $"userPrincipalName eq '{escapedUserId}' or "
                                        + $" mail eq '{escapedUserId}'",
                                cancellationToken)
                            .ConfigureAwait(false);

                        if (userMatches?.Value != null
                            && userMatches.Value.Count != 0)
                        {
                            user = userMatches.Value.First();
                        }
                        else
                        {
                            Logger.LogErrorMessage(
                                $"Unable to find match for user ID {userId}!");
                        }
                    }
                    else
                    {
                        Logger.LogErrorMessage(
                            $"Invalid user ID format for {userId}!");
                    }
                }
            }
            else
            {
                Logger.LogErrorMessage("No user ID provided!");
            }
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }

        // This returns null for a missing, malformed or unmatched ID and for any logged Graph
        // error, so callers cannot tell these cases apart.
        return user;
    }

    /// <summary>
    /// Retrieves the <see cref="Organization"/> instance representing the root organization of
    /// the Microsoft Graph client.
    /// </summary>
    /// <param name="graphServiceClient">The <see cref="GraphServiceClient"/> to invoke the call
    /// for.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> to cancel the
    /// operation with.</param>
    /// <returns>Instance of the <see cref="Organization"/> model.</returns>
    public static async Task<Organization?> GetOrganization(
        this GraphServiceClient graphServiceClient,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        Organization? orgResult = default;

        try
        {
            // Only the first organization in the response is returned. An empty or missing list
            // gives null.
            orgResult = ((await graphServiceClient.Organization.GetAsync(
                                default,
                                cancellationToken)
                                .ConfigureAwait(false)))?.Value?.FirstOrDefault();
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }

        return orgResult;
    }
    
    /// <summary>
    /// Retrieve mapping of the members of Azure AD groups.
    /// </summary>
    /// <param name="graphServiceClient">The <see cref="GraphServiceClient"/> to invoke the call
    /// for.</param>
    /// <param name="groupIds">List of the group object IDs.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> to cancel the
    /// operation with.</param>
    /// <returns>Mapping with list of group IDs and their membership list.</returns>
    public static async Task<List<GroupMembersMapping>> GetGroupMemberMappingsAsync(
        this GraphServiceClient graphServiceClient,
        IEnumerable<string> groupIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        var groupList = new List<GroupMembersMapping>();
        // One try block wraps the whole loop. A Graph error on any group stops the loop and
        // returns only the mappings built before it.
        try
        {
            // Null or empty group IDs are skipped without a call or a log entry. A group whose
            // response has no Value list gets no mapping, so the result can hold fewer entries
            // than IDs passed in.
            foreach (var groupId in groupIds.Where(i => !string.IsNullOrEmpty(i)))
            {
                var groupResultsResponse = await graphServiceClient.Groups[groupId].Members
                    .GetAsync(default, cancellationToken)
                    .ConfigureAwait(false);

                if (groupResultsResponse?.Value != null)
                {
                    // The mapping is seeded from the first page so it holds members even if
                    // iteration stops early. Members without an ID are dropped here and in the
                    // callback.
                    var groupMemberMapping = new GroupMembersMapping(
                        groupId,
                        groupResultsResponse.Value
                            .Where(i => !string.IsNullOrEmpty(i.Id))
                            .Select(i => i.Id!)
                            .ToList());

                    var pageIterator = PageIterator<
                        DirectoryObject, DirectoryObjectCollectionResponse>
                        .CreatePageIterator(
                            graphServiceClient, groupResultsResponse, member =>
                            {
                                // The page iterator walks every page, including the first one
                                // already used to seed the mapping, so this check keeps each
                                // member ID once. Example: members A and B on page one seed [A,
                                // B], and the iterator's visits to A and B leave it unchanged.
                                var memberIdList = groupMemberMapping.MemberObjectIds.ToList();
                                if (!string.IsNullOrEmpty(member.Id) && !memberIdList.Contains(member.Id))
                                {
                                    memberIdList.Add(member.Id);
                                }
                                // The list is copied, changed and set back on every member
                                // visited, so the mapping always holds a fresh list rather than
                                // one shared with this callback.
                                groupMemberMapping.SetMemberObjectIds(memberIdList);

                                // Returning true tells the page iterator to keep requesting
                                // further pages.
                                return true;
                            });

                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);

                    // A mapping is added only after all its pages are read, so a failure
                    // mid-iteration leaves that group out of the result.
                    groupList.Add(groupMemberMapping);
                }
            }
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }

        return groupList;
    }

    /// <summary>
    /// Retrieves all or filtered for <see cref="Group"/> instances.
    /// </summary>
    /// <param name="graphServiceClient">The <see cref="GraphServiceClient"/> to invoke the call
    /// for.</param>
    /// <param name="groupId">Object ID of the group to retrieve. Optional.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> to cancel the
    /// operation with.</param>
    /// <returns>List of <see cref="Group"/> models.</returns>
    public static async Task<List<Group>> GetGroupAsync(
        this GraphServiceClient graphServiceClient,
        string groupId = default!,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        List<Group> groupList = [];
        try
        {
            // With an ID given, the group is fetched with an id filter so the result is a list in
            // both branches. No match yields an empty list rather than null.
            if (!string.IsNullOrEmpty(groupId))
            {
                var escapedGroupId = groupId.Replace("'", "''", StringComparison.Ordinal);
                var groupResultsResponse = await graphServiceClient.Groups
                    .GetAsync(
                        requestConfiguration =>
                            requestConfiguration.QueryParameters.Filter =
                                $"id eq '{escapedGroupId}'",
                        cancellationToken)
                    .ConfigureAwait(false);

                if (groupResultsResponse?.Value != null)
                {
                    var pageIterator = PageIterator<Group, GroupCollectionResponse>
                        .CreatePageIterator(
                            graphServiceClient, groupResultsResponse, group =>
                            {
                                groupList.Add(group);

                                return true;
                            });

                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                var groupResultsResponse = await graphServiceClient.Groups
                    .GetAsync(default, cancellationToken)
                    .ConfigureAwait(false);

                if (groupResultsResponse?.Value != null)
                {
                    var pageIterator = PageIterator<Group, GroupCollectionResponse>
                        .CreatePageIterator(
                            graphServiceClient, groupResultsResponse, group =>
                            {
                                groupList.Add(group);

                                return true;
                            });

                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }

        return groupList;
    }

    /// <summary>
    /// Creates a new security <see cref="Group"/> with the name provided.
    /// </summary>
    /// <param name="graphServiceClient">The <see cref="GraphServiceClient"/> to invoke the call
    /// for.</param>
    /// <param name="groupName">Name of the group</param>
    /// <param name="description">Description to assign to the new group.</param>
    /// <param name="memberIds">Member IDs, not used. Optional.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> to cancel the
    /// operation with.</param>
    /// <returns>Instance of the <see cref="Group"/> model created on the
    /// MS Graph.</returns>
    public static async Task<Group?> CreateSecurityGroupByName(
        this GraphServiceClient graphServiceClient,
        string groupName,
        string description = "Created by DorneNo",
        string[]? memberIds = default,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        Group? groupResult = default;

        try
        {
            // The mail nickname is the display name with special characters, spaces and hyphens
            // removed. For example, "Sales - EU" becomes "SalesEU" if RemoveSpecialCharacters
            // keeps letters. Security groups are created with mail disabled.
            var newGroup =
                new Group
                {
                    DisplayName = groupName,
                    Description = description,
                    SecurityEnabled = true,
                    MailNickname = groupName.RemoveSpecialCharacters()
                        .Replace(" ", string.Empty, StringComparison.OrdinalIgnoreCase)
                        .Replace("-", string.Empty, StringComparison.OrdinalIgnoreCase),
                    MailEnabled = false,
                };

            // The memberIds argument is never read, so the new group is created without members.
            groupResult = await graphServiceClient.Groups
                .PostAsync(newGroup, default, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }

        return groupResult;
    }

    /// <summary>
    /// Retrieves the <see cref="Group"/> instances whose display name starts with the name given.
    /// </summary>
    /// <param name="graphServiceClient">The <see cref="GraphServiceClient"/> to invoke the call
    /// for.</param>
    /// <param name="groupName">Name of the group to find.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> to cancel the
    /// operation with.</param>
    /// <returns>List of <see cref="Group"/> models.</returns>
    public static async Task<List<Group>?> GetGroupMatchesForNameAsync(
        this GraphServiceClient graphServiceClient,
        string? groupName = default,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        List<Group>? groupList = [];

        try
        {
            // A null or empty name makes no request and returns an empty list.
            if (!string.IsNullOrEmpty(groupName))
            {
                // Quotes are doubled so that a name such as O'Brien stays inside the startsWith
                // literal.
                var escapedGroupName = groupName.Replace("'", "''", StringComparison.Ordinal);
                var groupResultsResponse = await graphServiceClient.Groups
                    .GetAsync(
                        requestConfiguration =>
                            requestConfiguration.QueryParameters.Filter =
                                $"startsWith(displayName, '{escapedGroupName}')",
                        cancellationToken)
                    .ConfigureAwait(false);

                if (groupResultsResponse?.Value != null)
                {
                    var pageIterator = PageIterator<Group, GroupCollectionResponse>
                        .CreatePageIterator(
                            graphServiceClient, groupResultsResponse, group =>
                            {
                                groupList.Add(group);

                                return true;
                            });

                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }

        return groupList;
    }

    /// <summary>
    /// Retrieves a list of all devices from Azure AD <see cref="Device"/> instances.
    /// </summary>
    /// <param name="graphServiceClient">The <see cref="GraphServiceClient"/> to invoke the call
    /// for.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> to cancel the
    /// operation with.</param>
    /// <returns>List of <see cref="Device"/> models.</returns>
    public static async Task<List<Device>?> GetAzureAdDeviceListAsync(
        this GraphServiceClient graphServiceClient,
        bool includeiOS = true,
        bool includeWindows = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        List<Device>? deviceList = [];

        try
        {
            // Each operating system family becomes a parenthesised clause joined with "or". With
            // both flags set, the filter matches either the Apple device types or Windows.
            List<string> filterList = [];
            var filterString = string.Empty;
            if (includeiOS)
            {
                filterList.Add(
                    "(operatingSystem eq 'iPad' or operatingSystem eq 'iPhone' or "
                    + "operatingSystem eq 'iOS' or operatingSystem eq 'iPod')");
            }
            if (includeWindows)
            {
                filterList.Add(
                    "(operatingSystem eq 'Windows')");
            }

            // When neither flag is set, no operating system clause is built and the filter is left
            // as an empty string.
            if (filterList.Count != 0)
            {
                filterString = string.Join(" or ", filterList);
            }

            var deviceResultsResponse = await graphServiceClient.Devices
                .GetAsync(
                    requestConfiguration =>
                    {
                        requestConfiguration.QueryParameters.Filter = filterString;
                        // Only these properties are requested, so every other property on the
                        // returned Device objects is unset.
                        requestConfiguration.QueryParameters.Select =
                            [
                                "Id",
                                "ApproximateLastSignInDateTime",
                                "DeviceId",
                                "OperatingSystem",
                                "DisplayName",
                                "IsCompliant",
                                "IsManaged",
                                "PhysicalIds",
                                "TrustType"
                            ];
                    }, cancellationToken)
                .ConfigureAwait(false);

            if (deviceResultsResponse?.Value != null)
            {
                var pageIterator = PageIterator<Device, DeviceCollectionResponse>
                    .CreatePageIterator(
                        graphServiceClient, deviceResultsResponse, device =>
                        {
                            // Every device on every page is collected. Returning true continues
                            // paging.
                            deviceList.Add(device);

                            return true;
                        });


                await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }

        return deviceList;
    }

    public static async Task DeleteAzureAdDeviceAsync(
        this GraphServiceClient graphServiceClient,
        Device deviceToDelete,
        bool evalOnly = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        ArgumentNullException.ThrowIfNull(deviceToDelete);

        try
        {
            // evalOnly defaults to true, so callers must pass false explicitly before any device
            // is actually deleted.
            if (evalOnly)
            {
                // Dry-run and delete messages go to the console, not the logger. Graph errors
                // still go to the logger.
                Console.WriteLine("Would delete device " + deviceToDelete.DisplayName + " with ID "
                    + deviceToDelete.Id);
            }
            else
            {
                Console.WriteLine("Deleting device " + deviceToDelete.DisplayName + " with ID "
                    + deviceToDelete.Id);
                // The directory object Id is used as the key, not the DeviceId property.
                await graphServiceClient.Devices[deviceToDelete.Id]
                    .DeleteAsync(default, cancellationToken)
                    .ConfigureAwait(false);                
            }
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
    }

    public static async Task DeleteAzureAdDeviceAsync(
        this GraphServiceClient graphServiceClient,
        string deviceId,
        bool evalOnly = true,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        // An empty string is rejected just like null, before the dry-run check, so even a dry run
        // throws on a missing ID.
        if (string.IsNullOrEmpty(deviceId))
        {
            throw new ArgumentNullException(nameof(deviceId));
        }
        
        try
        {
            if (evalOnly)
            {
                Console.WriteLine("Would delete device with ID "
                    + deviceId);
            }
            else
            {
                Console.WriteLine("Deleting device with ID "
                    + deviceId);
                // Errors from the delete call, such as an unknown ID, are logged and not rethrown,
                // so the caller cannot tell success from failure.
                await graphServiceClient.Devices[deviceId]
                    .DeleteAsync(default, cancellationToken)
                    .ConfigureAwait(false);                
            }
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
    }

    /// <summary>
    /// Retrieves the <see cref="BetaServicePrincipal"/> instance related to a specific
    /// application within the tenant.
    /// </summary>
    /// <param name="graphServiceBetaClient">The beta <see cref="BetaGraphServiceClient"/> to
    /// invoke the call for.</param>
    /// <param name="appId">Optional app ID, if not specified will be for
    /// MS Graph itself.</param>
    /// <param name="cancellationToken">Optional <see cref="CancellationToken"/> to cancel the
    /// operation with.</param>
    /// <returns>Instance of the <see cref="BetaServicePrincipal"/> model.</returns>
    public static async Task<BetaServicePrincipal?> GetBetaServicePrincipalAsync(
        this BetaGraphServiceClient graphServiceBetaClient,
        string appId = "00000003-0000-0000-c000-000000000000", // This is a premade well known
                                                              // GUID for the Graph API.
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient);

        // This starts as an empty list so that FirstOrDefault at the end returns null on a missing
        // app ID or an error.
        List<BetaServicePrincipal>? servicePrincipals = [];

        try
        {
            if (!string.IsNullOrEmpty(appId))
            {
                // The app ID is quoted inside the filter literal, so single quotes are doubled
                // first.
                var escapedAppId = appId.Replace("'", "''", StringComparison.Ordinal);
                var servicePrincipalsPage = await graphServiceBetaClient.ServicePrincipals
                    .GetAsync(requestConfiguration =>
                        {
                            requestConfiguration.QueryParameters.Filter = $"appId eq '{escapedAppId}'";
                        },
                        cancellationToken)
                    .ConfigureAwait(false);

                if (servicePrincipalsPage?.Value != null)
                {
                    servicePrincipals = servicePrincipalsPage.Value.ToList();
                }
            }
            else
            {
                Logger.LogErrorMessage("Missing app id!");
            }
        }
        catch (BetaODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ODataError error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }
        catch (ServiceException error)
        {
            Logger.LogErrorMessage(error.Message, error);
        }

        // Only the first page is read. Because appId is used as the match key, at most one
        // principal is expected.
        return servicePrincipals.FirstOrDefault();
    }
}
