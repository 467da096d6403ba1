/*
 * Extension methods on GraphServiceClient that read Excel workbook table rows and folder contents
 * from SharePoint sites, resolve sites by name, build a folder path in the signed-in user's
 * OneDrive, and gather a user's profile, photo, managed devices, tenant mobile apps and group
 * membership in one Graph batch. The methods catch ODataError and ServiceException, log them
 * through Logger, and return what was collected so far, an empty list or null rather than
 * rethrowing; argument checks do throw. GetFolderItemsForPathInSiteName resolves its site through
 * GetSiteDetails, OneDriveUploadLargeFile calls OneDriveCreateFolderPath, and
 * BatchGetMyDetailsAsync builds on GetDetailedUserResultAsync. Paged results are gathered by
 * PageIterator callbacks that append to a local list.
 */
#nullable enable

using Azure.Core;
using Lumagate.StringHelpers;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Sites.Item.Drive;
using Microsoft.Kiota.Abstractions.Serialization;

#pragma warning disable CA1873

namespace DorneNo.Common
{
    public static partial class GraphExtensions
    {
        /// <summary>
        /// Reads the rows of every table in the workbook excelDriveItemId on the site's default
        /// drive, or only of tables whose name equals tableName ignoring case. Because rows are
        /// appended as they arrive and errors are only logged, a failure partway through returns
        /// the rows gathered up to that point instead of throwing.
        /// </summary>
        public static async Task<List<WorkbookTableRow>> GetWorkbookTableRowsAsync(this GraphServiceClient graphServiceClient, string siteId, string excelDriveItemId, string? tableName = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));

            List<WorkbookTableRow> rowResults = [];

            try
            {
                // The workbook is addressed through a drive id, so the site's default drive is
                // read before any table request.
                Drive? siteDrive = await graphServiceClient.Sites[siteId].Drive.GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);

                List<WorkbookTable> workbookTableList = await GetWorkbookTablesAsync(graphServiceClient, siteId, excelDriveItemId, cancellationToken).ConfigureAwait(false);

                if (!string.IsNullOrEmpty(tableName))
                {
                    // Tables with no name never match. When nothing matches, the loop below runs
                    // zero times and an empty list is returned.
                    workbookTableList = [.. workbookTableList.Where(i => !string.IsNullOrEmpty(i.Name) && i.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase))];
                }

                foreach (WorkbookTable workbookTable in workbookTableList)
                {
                    // This call yields only the first page of rows; the page iterator below
                    // follows the next-page links for the rest.
                    WorkbookTableRowCollectionResponse? rows = await graphServiceClient.Drives[siteDrive?.Id].Items[excelDriveItemId].Workbook.Tables[workbookTable.Id].Rows.GetAsync(requestConfiguration: null,
                        cancellationToken: cancellationToken).ConfigureAwait(false);

                    if (rows?.Value != null)
                    {
                        // The callback returns true so iteration carries on through every page;
                        // returning false would stop after the current row.
                        PageIterator<WorkbookTableRow, WorkbookTableRowCollectionResponse>? pageIterator = PageIterator<WorkbookTableRow, WorkbookTableRowCollectionResponse>
                            .CreatePageIterator(graphServiceClient, rows, (row) =>
                            {
                                rowResults.Add(row);
                                return true;
                            });

                        await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (ODataError ex)
            {
                // Logged and not rethrown, so the caller gets the rows read before the failure.
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }

            return rowResults;
        }

        /// <summary>
        /// Reads the tenant's root site, then, when siteName is given, the site at the
        /// server-relative path "/sites/" plus siteName.
        /// </summary>
        public static async Task<Site?> GetSiteDetails(this GraphServiceClient graphServiceClient, string? siteName = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));

            Site? rootSite = null;

            try
            {
                rootSite = await graphServiceClient.Sites["root"].GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (ODataError ex)
            {
                Logger.LogErrorMessage("Error accessing root SharePoint site: " + ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage("Error accessing root SharePoint site: " + ex.Message, ex);
            }

            Site? subSite = null;

            // The named site is requested only when the root read succeeded, so a failed root
            // lookup yields null even for a valid siteName.
            if (rootSite != null && !string.IsNullOrEmpty(siteName))
            {
                try
                {
                    // Path-based addressing: siteName "Finance" becomes the key
                    // "root:/sites/Finance".
                    subSite = await graphServiceClient.Sites["root:/sites/" + siteName].GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
                catch (ODataError ex)
                {
                    Logger.LogErrorMessage("Error accessing SharePoint site " + siteName + ": " + ex.Message, ex);
                }
                catch (ServiceException ex)
                {
                    Logger.LogErrorMessage("Error accessing SharePoint site " + siteName + ": " + ex.Message, ex);
                }
            }

            // Returns the root site when no name is given. Returns null if the named site could
            // not be read or the root lookup failed.
            return string.IsNullOrEmpty(siteName) ? rootSite : subSite;
        }

        /// <summary>
        /// Get a List of subfolders/files for a folder path, in a given sitename.
        /// </summary>
        /// <param name="siteName">The name of the site that the folder exists in.</param>
        /// <param name="folderPath">The path to the exact folder that is being queried.  Does not include the Site Name or Drive details.</param>
        public static async Task<List<DriveItem>> GetFolderItemsForPathInSiteName(this GraphServiceClient graphServiceClient, string siteName, string folderPath, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));

            // Empty strings are rejected the same way as null, both as ArgumentNullException.
            if (string.IsNullOrEmpty(siteName))
            {
                throw new ArgumentNullException(nameof(siteName));
            }

            if (string.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentNullException(nameof(folderPath));
            }

            List<DriveItem> driveItemsList = [];

            // GetSiteDetails returns null for an unreadable siteName, so no folder items are read
            // in that case.
            Site? site = await graphServiceClient.GetSiteDetails(siteName, cancellationToken).ConfigureAwait(false);

            if (site != null)
            {
                try
                {
                    // Folder items are read from the site's default document library.
                    Drive? siteDrive = await graphServiceClient.Sites[site.Id].Drive.GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);

                    if (siteDrive != null)
                    {
                        // folderPath is resolved relative to that drive's root, and the children
                        // of the item it names are listed.
                        DriveItemCollectionResponse? driveItems = await graphServiceClient.Drives[siteDrive.Id].Root.ItemWithPath(folderPath).Children
                            .GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);

                        if (driveItems?.Value != null)
                        {
                            // Each page of children is appended in order until the iterator runs
                            // out of next-page links.
                            PageIterator<DriveItem, DriveItemCollectionResponse>? pageIterator = PageIterator<DriveItem, DriveItemCollectionResponse>
                                .CreatePageIterator(graphServiceClient, driveItems, (driveItem) =>
                                {
                                    driveItemsList.Add(driveItem);
                                    return true;
                                });

                            await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                        }
                    }
                }
                catch (ODataError ex)
                {
                    // Errors leave the items read so far in the list, which is still returned.
                    Logger.LogErrorMessage($"Error getting folder items at {folderPath} in site {siteName}: {ex.Message}", ex);
                }
                catch (ServiceException ex)
                {
                    Logger.LogErrorMessage($"Error getting folder items at {folderPath} in site {siteName}: {ex.Message}", ex);
                }
            }

            return driveItemsList;
        }

        /// <summary>
        /// Checks that every argument is non-empty, then makes sure folderPath exists in the
        /// signed-in user's OneDrive by calling OneDriveCreateFolderPath.
        /// </summary>
        public static async Task<DriveItem?> OneDriveUploadLargeFile(this GraphServiceClient graphServiceClient, string redisKeyNameForFile, string fileName, string folderPath = "/DorneNo/Reports", CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));

            if (string.IsNullOrEmpty(redisKeyNameForFile))
            {
                throw new ArgumentNullException(nameof(redisKeyNameForFile));
            }

            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            if (string.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentNullException(nameof(folderPath));
            }

            DriveItem? itemResult = null;

            try
            {
                // Failures while building the folder path are logged here rather than passed to
                // the caller.
                await graphServiceClient.OneDriveCreateFolderPath(folderPath, cancellationToken).ConfigureAwait(false);
            }
            catch (ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }

            return itemResult;
        }

        /// <summary>
        /// Walks folderPath segment by segment from the root of the signed-in user's OneDrive,
        /// creating each folder that cannot be read, and returns the deepest folder item. Any
        /// uncaught error during the walk ends it at the outer catch and null is returned.
        /// </summary>
        private static async Task<DriveItem?> OneDriveCreateFolderPath(this GraphServiceClient graphServiceClient, string folderPath = "/DorneNo/Reports", CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));

            if (string.IsNullOrEmpty(folderPath))
            {
                throw new ArgumentNullException(nameof(folderPath));
            }

            DriveItem? itemResult = null;
            try
            {
                // Me addresses the signed-in user, so this needs a delegated sign-in rather than
                // an app-only identity.
                Drive? userDrive = await graphServiceClient.Me.Drive.GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);

                // Without a drive id nothing is created and null is returned.
                if (!string.IsNullOrEmpty(userDrive?.Id))
                {
                    string userDriveId = userDrive.Id;

                    string[] pathComponents = folderPath.Split('/');

                    string folderSearchPath = string.Empty;

                    foreach (string component in pathComponents)
                    {
                        if (!string.IsNullOrEmpty(component))
                        {
                            // Each non-empty segment extends the walked path. For example,
                            // "/DorneNo/Reports" splits into "", "DorneNo" and "Reports". The
                            // empty segment is skipped, so the paths checked are "/DorneNo" and
                            // then "/DorneNo/Reports". Doubled or trailing slashes add nothing
                            // either.
                            string newfolderSearchPath = folderSearchPath + '/' + component;

                            DriveItem? existingFolder = null;

                            try
                            {
                                // A lookup that throws, such as for a folder that does not exist
                                // yet, is logged and leaves existingFolder null, which sends this
                                // segment down the creation branch.
                                existingFolder = await graphServiceClient.Drives[userDriveId].Root.ItemWithPath(newfolderSearchPath).GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);
                            }
                            catch (ODataError ex)
                            {
                                Logger.LogErrorMessage(ex.Message, ex);
                            }
                            catch (ServiceException ex)
                            {
                                Logger.LogErrorMessage(ex.Message, ex);
                            }

                            if (existingFolder == null)
                            {
                                // folderSearchPath still holds the already-walked prefix at this
                                // point. The new folder is created under that parent, so segments
                                // must be processed in order from the root down.
                                // Under the drive root there is no path yet, so the root itself is read.
                                DriveItem? parentFolder = folderSearchPath.Length == 0
                                    ? await graphServiceClient.Drives[userDriveId].Root.GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false)
                                    : await graphServiceClient.Drives[userDriveId].Root.ItemWithPath(folderSearchPath)
                                    .GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);

                                // An exception while reading the parent is not caught inside the
                                // loop, so it ends the whole walk at the outer catch.
                                if (parentFolder != null)
                                {
                                    Microsoft.Graph.Drives.Item.Items.Item.Children.ChildrenRequestBuilder childrenClient = graphServiceClient.Drives[userDriveId].Items[parentFolder.Id].Children;

                                    // Posting a child with a Folder facet creates a folder named
                                    // after the segment. The created item is not kept, because the
                                    // walk re-reads folders by path.
                                    await childrenClient.PostAsync(new DriveItem
                                    {
                                        Name = component,
                                        Folder = new Folder { },
                                    }, requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);
                                }
                            }

                            // The prefix advances whether the folder already existed or was just
                            // created, so the next segment is looked up beneath it.
                            folderSearchPath = newfolderSearchPath;

                            existingFolder = null;
                        }
                    }

                    // Reads the deepest folder of the walked path so the caller gets its item.
                    itemResult = await graphServiceClient.Drives[userDriveId].Root.ItemWithPath(folderSearchPath).GetAsync(requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
            }
            catch (ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }

            return itemResult;
        }

        /// <summary>
        /// Gets details for the user named by upnOrObjectId, or for the signed-in user when it is
        /// empty. When adminGroupIdToCheck is set, the group check is run again outside the batch.
        /// If the batch itself throws, the error is logged and the empty response created below is
        /// returned, not null.
        /// </summary>
        public static async Task<UserDetailsBatchResponse?> BatchGetMyDetailsAsync(this GraphServiceClient graphServiceClient, string? upnOrObjectId = null, string photoSize = "96x96", string? adminGroupIdToCheck = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient, nameof(graphServiceClient));

            // Starts as an empty response so a failure in the batch call still hands the caller an
            // object.
            UserDetailsBatchResponse? userDetails = new();

            try
            {
                userDetails = await GetDetailedUserResultAsync(graphServiceClient, upnOrObjectId, photoSize, adminGroupIdToCheck, cancellationToken).ConfigureAwait(false);

                // The batch already held a group check; this direct call's result replaces the
                // group ids it set.
                if (!string.IsNullOrEmpty(adminGroupIdToCheck))
                {
                    if (!string.IsNullOrEmpty(upnOrObjectId))
                    {
                        // CheckMemberGroups returns the subset of the given ids the user belongs
                        // to. With one admin id, Value holds that id for a member and is empty
                        // otherwise.
                        Microsoft.Graph.Users.Item.CheckMemberGroups.CheckMemberGroupsPostResponse? groupResults = await graphServiceClient.Users[upnOrObjectId].CheckMemberGroups.PostAsCheckMemberGroupsPostResponseAsync(new()
                        {
                            GroupIds = [adminGroupIdToCheck],
                        }, requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);

                        if (groupResults?.Value != null)
                        {
                            // A non-null but empty Value still replaces the ids, clearing any the
                            // batch step reported.
                            userDetails.SetGroupIds([.. groupResults.Value]);
                        }
                    }
                    else
                    {
                        // Same check against the signed-in user when no upn or object id was
                        // given.
                        Microsoft.Graph.Me.CheckMemberGroups.CheckMemberGroupsPostResponse? groupResults = await graphServiceClient.Me.CheckMemberGroups.PostAsCheckMemberGroupsPostResponseAsync(new()
                        {
                            GroupIds = [adminGroupIdToCheck],
                        }, requestConfiguration: null, cancellationToken: cancellationToken).ConfigureAwait(false);

                        if (groupResults?.Value != null)
                        {
                            userDetails.SetGroupIds([.. groupResults.Value]);
                        }
                    }
                }

                // Step failures inside the batch were recorded instead of thrown, so each one is
                // logged here.
                if (userDetails.Errors != null && userDetails.Errors.Any())
                {
                    foreach (ServiceException error in userDetails.Errors)
                    {
                        Logger.LogErrorMessage(error.Message);
                    }
                }
            }
            catch (ODataError ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                Logger.LogErrorMessage(ex.Message, ex);
            }

            return userDetails;
        }

        /// <summary>
        /// Reads, in one Graph batch, the user (or the signed-in user when upnOrObjectId is empty),
        /// the user's photo as a data URL, the admin group id when the user is a member of
        /// adminGroupIdToCheck, the user's managed devices and the tenant's mobile apps. A step that
        /// fails leaves its part empty and is recorded in Errors.
        /// </summary>
        private static async Task<UserDetailsBatchResponse> GetDetailedUserResultAsync(GraphServiceClient graphServiceClient, string? upnOrObjectId, string photoSize, string? adminGroupIdToCheck, CancellationToken cancellationToken)
        {
            // Builds one batch of four steps, or five when adminGroupIdToCheck is set, posts it,
            // then reads each step's response by the id returned when that step was added.
            var result = new UserDetailsBatchResponse();
            var errors = new List<ServiceException>();
            // forMe picks the Me endpoints over Users[upnOrObjectId] for every user-scoped step.
            var forMe = string.IsNullOrEmpty(upnOrObjectId);
            var batchRequestContent = new BatchRequestContentCollection(graphServiceClient);

            var userStepId = await batchRequestContent.AddBatchRequestStepAsync(forMe
                ? graphServiceClient.Me.ToGetRequestInformation()
                : graphServiceClient.Users[upnOrObjectId].ToGetRequestInformation()).ConfigureAwait(false);
            var photoStepId = await batchRequestContent.AddBatchRequestStepAsync(forMe
                ? graphServiceClient.Me.Photos[photoSize].Content.ToGetRequestInformation()
                : graphServiceClient.Users[upnOrObjectId].Photos[photoSize].Content.ToGetRequestInformation()).ConfigureAwait(false);
            var devicesStepId = await batchRequestContent.AddBatchRequestStepAsync(forMe
                ? graphServiceClient.Me.ManagedDevices.ToGetRequestInformation()
                : graphServiceClient.Users[upnOrObjectId].ManagedDevices.ToGetRequestInformation()).ConfigureAwait(false);
            // Mobile apps belong to the tenant, not the user, so this step is the same whichever
            // user is asked for.
            var appsStepId = await batchRequestContent.AddBatchRequestStepAsync(
                graphServiceClient.DeviceAppManagement.MobileApps.ToGetRequestInformation()).ConfigureAwait(false);
            string? groupsStepId = null;
            if (!string.IsNullOrEmpty(adminGroupIdToCheck))
            {
                // The group check is a POST whose body carries the single group id to test.
                groupsStepId = await batchRequestContent.AddBatchRequestStepAsync(forMe
                    ? graphServiceClient.Me.CheckMemberGroups.ToPostRequestInformation(new() { GroupIds = [adminGroupIdToCheck] })
                    : graphServiceClient.Users[upnOrObjectId].CheckMemberGroups.ToPostRequestInformation(new() { GroupIds = [adminGroupIdToCheck] })).ConfigureAwait(false);
            }

            // One HTTP round trip carries every step. An exception from this post is not caught
            // here and reaches BatchGetMyDetailsAsync.
            var batchResponseContent = await graphServiceClient.Batch.PostAsync(batchRequestContent, cancellationToken).ConfigureAwait(false);

            // Each step is read on its own, so one failed step does not lose the others.
            async Task ReadStepAsync(Func<Task> readStep)
            {
                try
                {
                    await readStep().ConfigureAwait(false);
                }
                catch (ODataError ex)
                {
                    errors.Add(new ServiceException(ex.Message, ex));
                }
                catch (ServiceException ex)
                {
                    errors.Add(ex);
                }
            }

            // A step that came back with an error status surfaces as an exception, which
            // ReadStepAsync records while leaving User unset.
            await ReadStepAsync(async () => result.User = await batchResponseContent.GetResponseByIdAsync<User>(userStepId).ConfigureAwait(false)).ConfigureAwait(false);
            await ReadStepAsync(async () =>
            {
                // A batch answers binary content as a base64 string, which becomes the data URL.
                using var photoResponse = await batchResponseContent.GetResponseByIdAsync(photoStepId).ConfigureAwait(false);
                // The body is read before the status check so it can be included in the exception
                // for a failed photo step.
                var photoContent = photoResponse.Content == null ? string.Empty : await photoResponse.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!photoResponse.IsSuccessStatusCode)
                {
                    throw new ServiceException($"No photo {photoSize} for the user", photoResponse.Headers, (int)photoResponse.StatusCode, photoContent);
                }
                // Builds a data URL such as "data:image/png;base64," followed by the content. It
                // falls back to image/jpeg when the step response has no content type.
                result.UserPhoto = $"data:{photoResponse.Content?.Headers.ContentType?.MediaType ?? "image/jpeg"};base64,{photoContent}";
            }).ConfigureAwait(false);
            // Only the first page of devices comes back in a batch step, and no next-page link is
            // followed. A null collection becomes an empty list.
            await ReadStepAsync(async () => result.SetManagedDevices((await batchResponseContent.GetResponseByIdAsync<ManagedDeviceCollectionResponse>(devicesStepId).ConfigureAwait(false))?.Value ?? [])).ConfigureAwait(false);
            // Apps are handled like devices: only the first page is read, and a null collection
            // becomes an empty list.
            await ReadStepAsync(async () => result.SetMobileApps((await batchResponseContent.GetResponseByIdAsync<MobileAppCollectionResponse>(appsStepId).ConfigureAwait(false))?.Value ?? [])).ConfigureAwait(false);
            if (groupsStepId != null)
            {
                // Only the Value list of ids is read, whichever form of the request was added.
                await ReadStepAsync(async () => result.SetGroupIds((await batchResponseContent.GetResponseByIdAsync<Microsoft.Graph.Me.CheckMemberGroups.CheckMemberGroupsPostResponse>(groupsStepId).ConfigureAwait(false))?.Value ?? [])).ConfigureAwait(false);
            }

            // Errors are stored once at the end, as an empty list when every step succeeded.
            result.SetErrors(errors);
            return result;
        }
    }
}
