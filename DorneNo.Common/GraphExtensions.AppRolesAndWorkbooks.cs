using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;

using System.Text.Json;

namespace DorneNo.Common;

/// <summary>
/// GraphApiExtensions
/// </summary>
public static partial class GraphExtensions
{
    /// <summary>
    /// AuthorizeManagedIdentityPrincipalAsync: give granular API rights to Microsoft Graph
    /// </summary>
    /// <param name="graphServiceBetaClient">graph service client (beta)</param>
    /// <param name="principalObjectId">principal object id (MSI object ID): this is the _object ID_ of the MSI itself - with the introduction of user MSIs, you will come across something called _client ID_ -
    /// which is not the same and when dealing with plain `az cli` commands, it becomes even more confusing to discern what's what.The is why this method is assuming the provided principal object ID is of an MSI -
    /// if your managed id happens to be a user type, please compose a separate API like this one (mind however that during our R&amp;D, we weren't able to do so</param>
    /// <param name="scopesToGrant">collection of named scopes that represent resources in MS Graph one wants to service by authorizing the MSI to perform on its behalf
    /// for a working list see the ARM deployment template and make sure you don't specify a non-existent scope</param>
    /// <param name="targetAppId">Microsoft Graph "static" App ID (at least to our knowledge it is)</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>awaitable task of type bool, retuning true if MSI <paramref name="principalObjectId"/> has been granted the scopes <paramref name="scopesToGrant"/></returns>
    public static async Task<bool> AuthorizeBackendBetaPrincipalAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient, string principalObjectId, IEnumerable<string>? scopesToGrant = null, string? targetAppId = "00000003-0000-0000-c000-000000000000", CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceBetaClient);
        // Starts as true and is cleared by a failed POST or an outer Graph error. An empty principal
        // id, an unknown scope or a missing assignment list all still return true; a missing role
        // list or SPN id return false.
        var authResult = true;

        try
        {
            if (!string.IsNullOrEmpty(principalObjectId))
            {
                // when no roles to grant are specified we grant a predetermined list of rights
                scopesToGrant ??= new[] { "DeviceManagementServiceConfig.ReadWrite.All", "DeviceManagementManagedDevices.ReadWrite.All", "DeviceManagementApps.ReadWrite.All", "DeviceManagementConfiguration.Read.All", "DeviceManagementManagedDevices.PrivilegedOperations.All", "DeviceManagementRBAC.ReadWrite.All", "Group.ReadWrite.All", "Directory.Read.All", "Files.Read.All", "Mail.Send", "Sites.Read.All"};

                // obtain Graph's service principal (SPN)
                var graphSpn = await GetBetaServicePrincipalAsync(graphServiceBetaClient, targetAppId, cancellationToken).ConfigureAwait(false);

                // did we get the spn's roles?
                if (graphSpn?.AppRoles == null)
                {
                    Logger.LogErrorMessage("Couldn't get SPN roles");
                    return false;
                }

                // ... and service principal id?
                if (string.IsNullOrEmpty(graphSpn?.Id))
                {
                    Logger.LogErrorMessage("Couldn't get SPN ID");
                    return false;
                }

                // fetch the scopes currently assigned to the MSI
                var assignedRolesPage = await graphServiceBetaClient.ServicePrincipals[principalObjectId].AppRoleAssignments.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

                if (assignedRolesPage?.Value != null)
                {
                    var assignedRoles = assignedRolesPage.Value.ToList();

                    //
                    // lookup the ID by the name of the scope we want to grant:
                    //
                    foreach (var scope in scopesToGrant)
                    {
                        // we're looking for all coded scopes in the graph spn to grant as requested by the calling code,
                        // not only those that are actually already assigned to the MSI:
                        var matchingAppRole = graphSpn.AppRoles
                            .Where(i => !string.IsNullOrEmpty(i.Value) && i.Value.Equals(scope, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();

                        if (matchingAppRole is not null)
                        {
                            // check whether the MSI system already posses the graph service principal's app role sought:
                            var currentlyAssignedRole = assignedRoles.Where(assignedRole => matchingAppRole.Id != null && assignedRole.AppRoleId == matchingAppRole.Id).FirstOrDefault();

                            if (currentlyAssignedRole == null)
                            {
                                Logger.LogWarningMessage($"Adding scope {scope} to function MSI {principalObjectId} for Microsoft Graph service principal {graphSpn.Id}...");

                                // Guid.Parse throws FormatException when principalObjectId or
                                // graphSpn.Id is not a GUID. That exception is not among the ones
                                // caught below, so a malformed id escapes the method instead of
                                // turning into false.
                                var appRoleAssignment = new Microsoft.Graph.Beta.Models.AppRoleAssignment() { AppRoleId = matchingAppRole.Id, PrincipalId = Guid.Parse(principalObjectId), ResourceId = Guid.Parse(graphSpn.Id) };

                                #region https://learn.microsoft.com/en-us/graph/api/serviceprincipal-post-approleassignedto?view=graph-rest-1.0&tabs=csharp
                                // A failure on one scope only clears the result; the loop goes on
                                // with the remaining scopes, so one call can grant part of the
                                // list.
                                try
                                {
                                    // The assignment is posted under the managed identity's own
                                    // service principal; PrincipalId is that identity and
                                    // ResourceId is the Graph service principal that owns the
                                    // role.
                                    var newAssignment = await graphServiceBetaClient.ServicePrincipals[principalObjectId].AppRoleAssignments.PostAsync(appRoleAssignment, cancellationToken: cancellationToken).ConfigureAwait(false);

                                    #endregion

                                    Logger.LogWarningMessage($"Created new assignment for {scope} to function MSI {principalObjectId} for Microsoft Graph service principal {graphSpn.Id}, assignment ID {newAssignment?.Id}");
                                }
                                catch (Exception ex) when (ex is Microsoft.Graph.ServiceException or Microsoft.Graph.Beta.Models.ODataErrors.ODataError)
                                {
                                    // something bad happened (this does happen, e.g. when eco is so very slow to propagate new MSIs internally that the graph API/SDK respond with an MSI is unknown error code)
                                    authResult = false;
                                }
                            }
                            else
                            {
                                Logger.LogErrorMessage($"Scope {scope} already assigned to function MSI {principalObjectId} for Microsoft Graph service principal {graphSpn.Id}...");
                            }
                        }
                        else
                        {
                            Logger.LogErrorMessage($"Invalid scope ({scope}) specified for Microsoft Graph (service principal ID {graphSpn.Id})!");
                        }
                    }
                }
                else
                {
                    Logger.LogErrorMessage("Couldn't get assigned roles");
                }
            }
        }
        catch (Microsoft.Graph.Beta.Models.ODataErrors.ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
            authResult = false;
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
            authResult = false;
        }
        catch (Microsoft.Graph.ServiceException ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
            authResult = false;
        }

        return authResult;
    }

    /// <summary>
    /// GetGraphServicePrincipalAsync: gets general Microsoft Graph service principal infos
    /// </summary>
    /// <param name="graphServiceClient">graph service client</param>
    /// <param name="appId">app ID the graph SPN shall be obtained for - the so-called "well known" app ID</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>awaitable task of type ServicePrincipal, returning the first service principal found for the app ID - null in all other cases</returns>
    public static async Task<ServicePrincipal?> GetServicePrincipalAsync(this GraphServiceClient graphServiceClient, string? appId = "00000003-0000-0000-c000-000000000000", CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        List<ServicePrincipal> servicePrincipals = new();

        try
        {
            if (!string.IsNullOrEmpty(appId))
            {
                // obtain Graph's service principal (SPN)
                var servicePrincipalsPage = await graphServiceClient.ServicePrincipals.GetAsync(x =>
                    {
                        // Single quotes are doubled, as OData string literals require, so an app
                        // id containing a quote cannot end the filter literal early.
                        x.QueryParameters.Filter = $"appId eq '{appId.Replace("'", "''")}'";
                    }, cancellationToken).ConfigureAwait(false);

                // Only the first page of results is read. A filter on appId is expected to match a
                // single principal.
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
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (Microsoft.Graph.ServiceException ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }

        // Several principals with the same app id are not expected; only the first is returned. An
        // empty or missing app id, a missing page or a caught error all return null.
        return servicePrincipals?.FirstOrDefault();
    }

    /// <summary>
    /// AuthorizeManagedIdentityPrincipalAsync: give granular API rights to Microsoft Graph
    /// </summary>
    /// <param name="graphServiceClient">graph service client</param>
    /// <param name="principalObjectId">principal object id (MSI object ID): this is the _object ID_ of the MSI itself - with the introduction of user MSIs, you will come across something called _client ID_ -
    /// which is not the same and when dealing with plain `az cli` commands, it becomes even more confusing to discern what's what.The is why this method is assuming the provided principal object ID is of an MSI -
    /// if your managed id happens to be a user type, please compose a separate API like this one (mind however that during our R&amp;D, we weren't able to do so</param>
    /// <param name="scopesToGrant">collection of named scopes that represent resources in MS Graph one wants to service by authorizing the MSI to perform on its behalf
    /// for a working list see the ARM deployment template and make sure you don't specify a non-existent scope</param>
    /// <param name="targetAppId">Microsoft Graph "static" App ID (at least to our knowledge it is)</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>awaitable task of type bool, retuning true if MSI <paramref name="principalObjectId"/> has been granted the scopes <paramref name="scopesToGrant"/></returns>
    public static async Task<bool> AuthorizeBackendPrincipalAsync(this GraphServiceClient graphServiceClient, string principalObjectId, IEnumerable<string>? scopesToGrant = null, string? targetAppId = "00000003-0000-0000-c000-000000000000", CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);
        // Starts as true and is cleared by a failed POST or an outer Graph error. An empty principal
        // id, an unknown scope or a missing assignment list all still return true; a missing role
        // list or SPN id return false.
        var authResult = true;

        try
        {
            if (!string.IsNullOrEmpty(principalObjectId))
            {
                // when no roles to grant are specified we grant a predetermined list of rights
                scopesToGrant ??= new[] { "DeviceManagementServiceConfig.ReadWrite.All", "DeviceManagementManagedDevices.ReadWrite.All", "DeviceManagementApps.ReadWrite.All", "DeviceManagementConfiguration.Read.All", "DeviceManagementManagedDevices.PrivilegedOperations.All", "DeviceManagementRBAC.ReadWrite.All", "Group.ReadWrite.All", "Directory.Read.All", "Files.Read.All", "Mail.Send", "Sites.Read.All"};

                // obtain Graph's service principal (SPN)
                var graphSpn = await GetServicePrincipalAsync(graphServiceClient, targetAppId, cancellationToken).ConfigureAwait(false);

                // did we get the spn's roles?
                if (graphSpn?.AppRoles == null)
                {
                    Logger.LogErrorMessage("Couldn't get SPN roles");
                    return false;
                }

                // ... and service principal id?
                if (string.IsNullOrEmpty(graphSpn?.Id))
                {
                    Logger.LogErrorMessage("Couldn't get SPN ID");
                    return false;
                }

                // fetch the scopes currently assigned to the MSI
                var assignedRolesPage = await graphServiceClient.ServicePrincipals[principalObjectId].AppRoleAssignments.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

                if (assignedRolesPage?.Value != null)
                {
                    var assignedRoles = assignedRolesPage.Value.ToList();

                    //
                    // lookup the ID by the name of the scope we want to grant:
                    //
                    foreach (var scope in scopesToGrant)
                    {
                        // we're looking for all coded scopes in the graph spn to grant as requested by the calling code,
                        // not only those that are actually already assigned to the MSI:
                        var matchingAppRole = graphSpn.AppRoles
                            .Where(i => !string.IsNullOrEmpty(i.Value) && i.Value.Equals(scope, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();

                        if (matchingAppRole is not null)
                        {
                            // check whether the MSI system already posses the graph service principal's app role sought:
                            var currentlyAssignedRole = assignedRoles.Where(assignedRole => matchingAppRole.Id != null && assignedRole.AppRoleId == matchingAppRole.Id).FirstOrDefault();

                            if (currentlyAssignedRole == null)
                            {
                                Logger.LogWarningMessage($"Adding scope {scope} to function MSI {principalObjectId} for Microsoft Graph service principal {graphSpn.Id}...");

                                // Guid.Parse throws FormatException when principalObjectId or
                                // graphSpn.Id is not a GUID. That exception is not among the ones
                                // caught below, so a malformed id escapes the method instead of
                                // turning into false.
                                var appRoleAssignment = new AppRoleAssignment() { AppRoleId = matchingAppRole.Id, PrincipalId = Guid.Parse(principalObjectId), ResourceId = Guid.Parse(graphSpn.Id) };

                                #region https://learn.microsoft.com/en-us/graph/api/serviceprincipal-post-approleassignedto?view=graph-rest-1.0&tabs=csharp

                                // A failure on one scope only clears the result; the loop goes on
                                // with the remaining scopes, so one call can grant part of the
                                // list.
                                try
                                {
                                    // The assignment is posted under the managed identity's own
                                    // service principal; PrincipalId is that identity and
                                    // ResourceId is the Graph service principal that owns the
                                    // role.
                                    var newAssignment = await graphServiceClient.ServicePrincipals[principalObjectId].AppRoleAssignments.PostAsync(appRoleAssignment, cancellationToken: cancellationToken).ConfigureAwait(false);

                                    #endregion

                                    Logger.LogWarningMessage($"Created new assignment for {scope} to function MSI {principalObjectId} for Microsoft Graph service principal {graphSpn.Id}, assignment ID {newAssignment?.Id}");
                                }
                                catch (Exception ex) when (ex is Microsoft.Graph.ServiceException or Microsoft.Graph.Models.ODataErrors.ODataError)
                                {
                                    // something bad happened (this does happen, e.g. when eco is so very slow to propagate new MSIs internally that the graph API/SDK respond with an MSI is unknown error code)
                                    authResult = false;
                                }
                            }
                            else
                            {
                                Logger.LogErrorMessage($"Scope {scope} already assigned to function MSI {principalObjectId} for Microsoft Graph service principal {graphSpn.Id}...");
                            }
                        }
                        else
                        {
                            Logger.LogErrorMessage($"Invalid scope ({scope}) specified for Microsoft Graph (service principal ID {graphSpn.Id})!");
                        }
                    }
                }
                else
                {
                    Logger.LogErrorMessage("Couldn't get assigned roles");
                }
            }
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
            authResult = false;
        }
        catch (Microsoft.Graph.ServiceException ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
            authResult = false;
        }

        return authResult;
    }

    /// <summary>
    /// GetWorkbookRangeAsync(): Get a range of cells in a workbook
    /// </summary>
    /// <param name="graphServiceClient">graph service client</param>
    /// <param name="siteId">Unique identifier of the Sharepoint site that hosts the Excel file</param>
    /// <param name="excelDriveItemId">Unique identifier of Excel file within the site</param>
    /// <param name="worksheetId">Unique identifier of worksheet within the Excel workbook</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>awaitable task of type WorkbookRange</returns>
    public static async Task<WorkbookRange?> GetWorkbookRangeAsync(this GraphServiceClient graphServiceClient, string siteId, string excelDriveItemId, string worksheetId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        var siteDrive = await graphServiceClient.Sites[siteId].Drive.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        // Drives[...] is indexed with siteDrive?.Id, so a site whose drive lookup returns null
        // still builds the request path. Nothing here catches ODataError or ServiceException, so
        // Graph failures reach the caller, unlike the worksheet and table helpers below.
        return await graphServiceClient.Drives[siteDrive?.Id].Items[excelDriveItemId].Workbook.Worksheets[worksheetId].UsedRangeWithValuesOnly(true).GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// GetManualWorkbookRangeAsync(): Get a range of cells in a workbook - we need this manual method because sometimes we run into some lower-level serialization issues with the Graph SDK,
    /// e.g. when calling this method it throws: System.NotSupportedException: Unhandled type: Microsoft.Graph.Models.ColumnFromRequest
    ///    at Microsoft.Graph.Serialization.SerializationContext`2.GetMetadata(Type type, JsonTypeInfo&amp; jsonTypeInfo)
    ///    at Microsoft.Graph.Serialization.ValueListNode.Serialize(Utf8JsonWriter writer, Object value, Type objectType, JsonTypeInfo jsonTypeInfo, JsonSerializerOptions options, SerializationContext`2 context)
    ///    at Microsoft.Kiota.Serialization.Json.JsonSerializationWriter.WriteAdditionalDataValuesWithoutStartAndEndObject(IDictionary`2 value)
    ///    at Microsoft.Kiota.Serialization.Json.JsonSerializationWriter.WriteObjectValue[T](String key, T value, Action`1 serializerMethod)
    ///    at Microsoft.Graph.Serialization.MicrosoftGraphSerializerRegistration.WriteObjectValue(IParsable objectValue, String key)
    ///    at Microsoft.Kiota.Abstractions.Serialization.ParseNodeHelper.WriteCollectionOfObjectValues[T](String propertyName, IEnumerable`1 values, ISerializationWriter writer)
    ///    at Microsoft.Graph.Models.RelatedEntity.Serialize(ISerializationWriter writer)
    ///    at Microsoft.Graph.Serialization.MicrosoftGraphSerializerRegistration.Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter.WriteObjectValue(IParsable objectValue, String key)
    ///    at Microsoft.Graph.Models.TableColumn.Serialize(ISerializationWriter writer)
    ///    at Microsoft.Graph.Serialization.MicrosoftGraphSerializerRegistration.Microsoft.Kiota.Abstractions.Serialization.ISerializationWriter.WriteObjectValue(IParsable objectValue, String key)
    ///    at Microsoft.Graph.Models.TablesRequestBuilder.TablesRequestBuilderGetResponse.Serialize(ISerializationWriter writer)
    /// </summary>
    /// <param name="graphServiceClient">graph service client</param>
    /// <param name="siteId">Unique identifier of the Sharepoint site that hosts the Excel file</param>
    /// <param name="excelDriveItemId">Unique identifier of Excel file within the site</param>
    /// <param name="worksheetId">Unique identifier of worksheet within the Excel workbook</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>awaitable task of type ManualWorkbookRange</returns>
    public static async Task<ManualWorkbookRange?> GetManualWorkbookRangeAsync(this GraphServiceClient graphServiceClient, string siteId, string excelDriveItemId, string worksheetId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        var siteDrive = await graphServiceClient.Sites[siteId].Drive.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

        var getWorkbookRangeRequest = graphServiceClient.Drives[siteDrive?.Id].Items[excelDriveItemId].Workbook.Worksheets[worksheetId].UsedRangeWithValuesOnly(true).ToGetRequestInformation();

        // The Kiota request information is turned into a plain HttpRequestMessage so the body can
        // be read as raw JSON and bound to ManualWorkbookRange with System.Text.Json, bypassing
        // the SDK's own deserialization of WorkbookRange.
        var manualGetRangeRequest = await graphServiceClient.RequestAdapter.ConvertToNativeRequestAsync<HttpRequestMessage>(getWorkbookRangeRequest, cancellationToken).ConfigureAwait(false);

        // ConvertToNativeRequestAsync may yield null; the method then returns null without sending
        // anything, the same result as a range that could not be read.
        if (manualGetRangeRequest == null)
        {
            return null;
        }

        // This HttpClient is not the SDK's pipeline, so nothing in this method adds an
        // Authorization header; the request is sent only with what ConvertToNativeRequestAsync
        // already put on the message. A new client is created and disposed on every call.
        using var httpClient = new HttpClient();

        // The status code is not checked: an error response body is passed to the deserializer as
        // if it were a range, so the caller may get an object with empty members rather than an
        // exception.
        var manualGetRangeResult = await httpClient.SendAsync(manualGetRangeRequest, cancellationToken).ConfigureAwait(false);

        var manualGetRangeContent = await manualGetRangeResult.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // Deserialize returns null when the body is the JSON literal null and throws JsonException
        // when the body is not valid JSON; an empty body also throws.
        return JsonSerializer.Deserialize<ManualWorkbookRange>(manualGetRangeContent);
    }

    /// <summary>
    /// GetWorkbookWorksheetsAsync(): Get all worksheets of a given Excel file
    /// </summary>
    /// <param name="graphServiceClient">graph service client</param>
    /// <param name="siteId">Unique identifier of the Sharepoint site that hosts the Excel file to read</param>
    /// <param name="excelDriveItemId">Unique identifier of Excel file within the site</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>awaitable task of type Task&lt;List&lt;WorkbookWorksheet&gt;&gt;</returns>
    public static async Task<List<WorkbookWorksheet?>?> GetWorkbookWorksheetsAsync(this GraphServiceClient graphServiceClient, string siteId, string excelDriveItemId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        List<WorkbookWorksheet?> worksheetsInWorkbook = new();
        try
        {
            // obtain handle to sharepoint drive with excel workbook (we get one automatically for each site that exists)
            var siteDrive = await graphServiceClient.Sites[siteId].Drive.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

            var worksheets = await graphServiceClient.Drives[siteDrive?.Id].Items[excelDriveItemId].Workbook.Worksheets.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

            if (worksheets?.Value != null)
            {
                // the page iterator also walks the first page, so the list is filled by it alone
                var pageIterator = PageIterator<WorkbookWorksheet, WorkbookWorksheetCollectionResponse>
                    .CreatePageIterator(
                        graphServiceClient,
                        worksheets,
                        (worksheet) => {
                            worksheetsInWorkbook.Add(worksheet);
                            // Returning true tells the iterator to keep going; false would stop it
                            // after the current item.
                            return true;
                        }
                     );
                await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (Microsoft.Graph.ServiceException ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }

        // The list is never null here. On a caught error it holds whatever pages were read before
        // the failure, so an empty list can mean either no worksheets or an error.
        return worksheetsInWorkbook;
    }

    /// <summary>
    /// GetWorkbookTablesAsync(): Get all excel tables that exist in all worksheets of a given workbook
    /// </summary>
    /// <param name="graphServiceClient">graph service client</param>
    /// <param name="siteId">Unique identifier of the Sharepoint site that hosts the Excel file to read</param>
    /// <param name="excelDriveItemId">Unique identifier of Excel file within the site</param>
    /// <param name="cancellationToken">cancellation token</param>
    /// <returns>awaitable task of type Task&lt;List&lt;WorkbookTable&gt;&gt;</returns>
    public static async Task<List<WorkbookTable?>?> GetWorkbookTablesAsync(this GraphServiceClient graphServiceClient, string siteId, string excelDriveItemId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(graphServiceClient);

        List<WorkbookTable?> workbookTableList = new();
        try
        {
            // obtain handle to sharepoint drive with excel workbook (we get one automatically for each site that exists)
            var siteDrive = await graphServiceClient.Sites[siteId].Drive.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

            var excelworkbookTables = await graphServiceClient.Drives[siteDrive?.Id].Items[excelDriveItemId].Workbook.Tables.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

            if (excelworkbookTables?.Value != null)
            {
                // the page iterator also walks the first page, so the list is filled by it alone
                var pageIterator = PageIterator<WorkbookTable, WorkbookTableCollectionResponse>
                    .CreatePageIterator(
                        graphServiceClient,
                        excelworkbookTables,
                        (table) => {
                            workbookTableList.Add(table);
                            // Returning true tells the iterator to keep going; false would stop it
                            // after the current item.
                            return true;
                        }
                    );
                await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }
        catch (Microsoft.Graph.ServiceException ex)
        {
            Logger.LogErrorMessage(ex.Message, ex);
        }

        // The list is never null here. On a caught error it holds whatever pages were read before
        // the failure, so an empty list can mean either no tables or an error.
        return workbookTableList;
    }
}
