using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Lumagate.StringHelpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Beta.DeviceAppManagement.MobileApps;
using Microsoft.Graph.Beta.DeviceManagement;
using Microsoft.Graph.Beta.DeviceManagement.RoleAssignments.Item;
using Microsoft.Graph.Beta.DeviceManagement.RoleScopeTags;
using Microsoft.Graph.Beta.Devices;
using Microsoft.Graph.Beta.Models;
using Microsoft.Graph.Beta.Models.ODataErrors;
using Microsoft.Graph.DeviceAppManagement.MobileApps;
using Microsoft.Graph.DeviceManagement.ManagedDevices;
using Microsoft.Graph.Models;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Users.Item.SendMail;
using DorneNo.Common.Entities;
using DeviceAndAppManagementRoleAssignment = Microsoft.Graph.Beta.Models.DeviceAndAppManagementRoleAssignment;
using EmailAddress = Microsoft.Graph.Models.EmailAddress;
using ItemBody = Microsoft.Graph.Models.ItemBody;
using ManagedDevice = Microsoft.Graph.Beta.Models.ManagedDevice;
using Message = Microsoft.Graph.Models.Message;
using Recipient = Microsoft.Graph.Models.Recipient;
using RoleAssignmentScopeType = Microsoft.Graph.Beta.Models.RoleAssignmentScopeType;
using RoleDefinition = Microsoft.Graph.Beta.Models.RoleDefinition;
using RoleScopeTag = Microsoft.Graph.Beta.Models.RoleScopeTag;

namespace DorneNo.Common
{
    /// <summary>
    /// Extension methods for the <see cref="GraphServiceClient"/>
    /// </summary>
    public static partial class GraphExtensions
    {
        #region Public Extensions
        /// <summary>
        ///  Create a new role assignment with a members added.
        /// </summary>
        /// <param name="graphServiceBetaClient">The Microsoft Graph Service Client.</param>
        /// <param name="location">The location entity.</param>
        /// <param name="role">The role definition.</param>
        /// <param name="roleAssignmentMemberIds">A collection of role assignment member ids.</param>
        /// <param name="scopeTags">An optional collection of scope tags.</param>
        /// <param name="evalOnly">A boolean value indicating whether we're running in eval mode.</param>
        /// <param name="cancellationToken">The cancellation token, if required.</param>
        /// <returns>The role assignment id.</returns>
        /// <exception cref="ODataError"></exception>
        /// <exception cref="ServiceException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public static async Task<string> CreateBetaRoleAssignmentForLocationAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient, LocationEntity location, RoleDefinition role, IEnumerable<string> roleAssignmentMemberIds, IEnumerable<string> scopeTags = default, bool evalOnly = default, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient);
            ArgumentNullException.ThrowIfNull(location);
            ArgumentNullException.ThrowIfNull(role);
            ArgumentNullException.ThrowIfNull(roleAssignmentMemberIds);
            // Stays empty unless the post succeeds and returns an id, so callers must treat an
            // empty string as "nothing created". Graph errors are logged and swallowed rather than
            // thrown.
            var roleAssignmentId = string.Empty;
            try
            {
                // Get the role scope tags
                var roleScopeTagsResponse = await graphServiceBetaClient.DeviceManagement.RoleScopeTags.GetAsync(default, cancellationToken: cancellationToken).ConfigureAwait(false);

                // Add all the role scope tags from default, and specific to the collection of passed scope tags
                var roleScopeTags = new List<RoleScopeTag>();
                // Only tags whose display name matches one of the requested names, ignoring case,
                // are attached. Requested names with no match are dropped without notice, and a
                // name repeated in scopeTags adds the same tag again. When scopeTags is null or
                // the tag lookup returns nothing, the assignment is created with an empty tag
                // list.
                if (scopeTags != null && roleScopeTagsResponse?.Value != null)
                {
                    foreach (var scopeTag in scopeTags)
                    {
                        roleScopeTags.AddRange(roleScopeTagsResponse.Value.Where(i => !string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Equals(scopeTag, StringComparison.OrdinalIgnoreCase)));
                    }
                }

                // Without a short code or a role display name no assignment is created and the
                // method returns an empty string, the same result as a failed request.
                if (!string.IsNullOrEmpty(location.ShortCode) && !string.IsNullOrEmpty(role.DisplayName))
                {
                    // The name is the short code upper-cased with the current culture, then "-",
                    // the role name with any "DorneNo - " prefix removed (case-insensitive),
                    // then " Users". Example: short code "lon" and role "DorneNo - Device Admin"
                    // give "LON-Device Admin Users".
                    var roleAssignmentName = $"{location.ShortCode.ToUpper(CultureInfo.CurrentCulture)}-{role.DisplayName.Replace("DorneNo - ", string.Empty, StringComparison.OrdinalIgnoreCase)} Users";
                    LoggerExtensions.LogWarningMessage(Logger, $"Creating role assignment {roleAssignmentName} for {location.DisplayName} ({location.ShortCode})");

                    // Create the body of the role assignment request
                    var roleAssignmentRequestBody = new DeviceAndAppManagementRoleAssignment
                    {
                        OdataType = "#microsoft.graph.deviceAndAppManagementRoleAssignment",
                        DisplayName = roleAssignmentName,
                        Description = "Created by DorneNo",
                        Members = [.. roleAssignmentMemberIds],
                        ScopeType = RoleAssignmentScopeType.AllDevices,
                        RoleScopeTags = roleScopeTags
                    };
                    roleAssignmentRequestBody.AdditionalData.Add("roleDefinition@odata.bind", $"https://graph.microsoft.com/beta/deviceManagement/roleDefinitions('{role.Id}')");

                    // Create the actual role assignment in Intune
                    var roleAssignment = await graphServiceBetaClient.DeviceManagement.RoleAssignments.PostAsync(roleAssignmentRequestBody, default, cancellationToken).ConfigureAwait(false);
                    // A null response or a response without an id is also reported as an empty
                    // string.
                    roleAssignmentId = roleAssignment?.Id ?? string.Empty;
                }
            }
            catch (ODataError ex)
            {
                // The beta and v1 OData error types are distinct classes, so each needs its own
                // catch. Every handled failure falls through to return the empty id.
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
            return roleAssignmentId;
        }

        /// <summary>
        /// Fetches Intune managed devices (iOS, Windows and/or Mac).
        /// </summary>
        /// <param name="graphServiceClient">The Microsoft Graph Service Client.</param>
        /// <param name="iOSFilter">A boolean flag denoting whether to fetch iOS devices.</param>
        /// <param name="windowsFilter">A boolean flag denoting whether to fetch Windows devices.</param>
        /// <param name="macFilter">A boolean flag denoting whether to fetch Mac devices.</param>
        /// <param name="cancellationToken">The cancellation token, if required.</param>
        /// <returns>The managed devices.</returns>
        /// <exception cref="ODataError"></exception>
        /// <exception cref="ServiceException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public static async Task<List<Microsoft.Graph.Models.ManagedDevice>> GetManagedDevicesAsync(this GraphServiceClient graphServiceClient, bool iOSFilter = true, bool windowsFilter = default, bool macFilter = default, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient);

            var managedDeviceList = new List<Microsoft.Graph.Models.ManagedDevice>();
            try
            {
                var filters = new List<string>();
                var iOSFilterString = "(isSupervised eq true and operatingSystem eq 'iOS')";
                var windowsFilterString = "(operatingSystem eq 'Windows' and autoPilotEnrolled eq true and joinType eq 'azureADJoined')";
                var macFilterString = "(operatingSystem eq 'macOS')";

                if (iOSFilter)
                {
                    filters.Add(iOSFilterString);
                }
                if (windowsFilter)
                {
                    filters.Add(windowsFilterString);
                }
                if (macFilter)
                {
                    filters.Add(macFilterString);
                }

                // Each platform clause is wrapped in parentheses so that joining with " or " keeps
                // each clause's own "and" terms grouped. With iOS and Mac selected the filter is
                // the iOS clause, " or ", then the macOS clause. If all three flags are false the
                // filter is an empty string.
                var filterString = string.Join(" or ", filters);

                // Get managed devices
                var deviceResultsResponse = await graphServiceClient.DeviceManagement.ManagedDevices.GetAsync(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Filter = filterString;
                    // Only these properties are requested, so every other property on the returned
                    // devices stays unset.
                    requestConfiguration.QueryParameters.Select = ["Id", "SerialNumber", "AzureADDeviceId", "OperatingSystem", "ManagedDeviceName", "DeviceName", "Model", "LastSyncDateTime", "Notes", "IsSupervised"];
                }, cancellationToken).ConfigureAwait(false);

                // A null response or null value list leaves the result empty rather than failing.
                if (deviceResultsResponse?.Value != null)
                {
                    // The first response holds only one page. The iterator follows the next links
                    // and calls the callback for every device on every page, including the first.
                    var pageIterator = PageIterator<Microsoft.Graph.Models.ManagedDevice, Microsoft.Graph.Models.ManagedDeviceCollectionResponse>
                        .CreatePageIterator(
                        graphServiceClient,
                            deviceResultsResponse,
                            (managedDevice) =>
                            {
                                managedDeviceList.Add(managedDevice);
                                // Returning true tells the iterator to keep going; returning false
                                // would stop after the current item.
                                return true;
                            }
                        );

                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
            // On a Graph error the list holds whatever devices were gathered before the failure,
            // so a partial list looks the same as a complete one.
            return managedDeviceList;
        }

        /// <summary>
        /// Fetches Intune beta managed devices (iOS, Windows and/or Mac).
        /// </summary>
        /// <param name="graphServiceBetaClient">The Microsoft Graph Service Client.</param>
        /// <param name="iOSFilter">A boolean flag denoting whether to fetch iOS devices.</param>
        /// <param name="windowsFilter">A boolean flag denoting whether to fetch Windows devices.</param>
        /// <param name="macFilter">A boolean flag denoting whether to fetch Mac devices.</param>
        /// <param name="cancellationToken">The cancellation token, if required.</param>
        /// <returns>The managed devices.</returns>
        /// <exception cref="ODataError"></exception>
        /// <exception cref="ServiceException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public static async Task<List<Microsoft.Graph.Beta.Models.ManagedDevice>> GetBetaManagedDevicesAsync(this Microsoft.Graph.Beta.GraphServiceClient graphServiceBetaClient, bool iOSFilter = true, bool windowsFilter = default, bool macFilter = default, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceBetaClient);

            var managedDeviceList = new List<Microsoft.Graph.Beta.Models.ManagedDevice>();
            try
            {
                var filters = new List<string>();
                var iOSFilterString = "(isSupervised eq true and operatingSystem eq 'iOS')";
                var windowsFilterString = "(operatingSystem eq 'Windows' and autoPilotEnrolled eq true and joinType eq 'azureADJoined')";
                var macFilterString = "(operatingSystem eq 'macOS')";

                if (iOSFilter)
                {
                    filters.Add(iOSFilterString);
                }
                if (windowsFilter)
                {
                    filters.Add(windowsFilterString);
                }
                if (macFilter)
                {
                    filters.Add(macFilterString);
                }

                var filterString = string.Join(" or ", filters);

                // Get managed devices
                var deviceResultsResponse = await graphServiceBetaClient.DeviceManagement.ManagedDevices.GetAsync(requestConfiguration =>
                {
                    requestConfiguration.QueryParameters.Filter = filterString;
                    // The beta query also selects EnrollmentProfileName and DeviceType, which the
                    // v1 query does not request.
                    requestConfiguration.QueryParameters.Select = ["Id", "SerialNumber", "AzureADDeviceId", "OperatingSystem", "ManagedDeviceName", "DeviceName", "EnrollmentProfileName", "DeviceType", "Model", "LastSyncDateTime", "Notes", "IsSupervised"];
                }, cancellationToken).ConfigureAwait(false);

                if (deviceResultsResponse?.Value != null)
                {
                    var pageIterator = PageIterator<Microsoft.Graph.Beta.Models.ManagedDevice, Microsoft.Graph.Beta.Models.ManagedDeviceCollectionResponse>
                        .CreatePageIterator(
                        graphServiceBetaClient,
                            deviceResultsResponse,
                            (managedDevice) =>
                            {
                                managedDeviceList.Add(managedDevice);
                                return true;
                            }
                        );

                    await pageIterator.IterateAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (ODataError ex)
            {
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
            // As with the v1 version, errors are logged and any devices collected so far are
            // returned.
            return managedDeviceList;
        }

        /// <summary>
        /// Sends an email from the current authenticated user / the shared mailbox user.
        /// </summary>
        /// <param name="graphServiceClient">The Microsoft Graph Service Client.</param>
        /// <param name="recipientAddresses">The email recipients email addresses.</param>
        /// <param name="subjectLine">The subject line of the email.</param>
        /// <param name="messageContent">The content of the email message (HTML).</param>
        /// <param name="senderAddress">An optional sender address, defaults to the calling user.</param>
        /// <param name="conversationId">An optional field to help signify the conversation topic or id of the email, defaults to "notification".</param>
        /// <param name="cancellationToken">The cancellation token, if required.</param>
        /// <returns></returns>
        /// <exception cref="ODataError"></exception>
        /// <exception cref="ServiceException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public static async Task SendEmailAsync(this GraphServiceClient graphServiceClient, IEnumerable<string> recipientAddresses, string subjectLine, string messageContent, string senderAddress = default, string conversationId = "notification", CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(graphServiceClient);

            // A null recipient collection is treated as empty, so the mail is still sent with no
            // To recipients.
            recipientAddresses ??= [];
            var recipientList = new List<Recipient>();
            try
            {
                foreach (var recipient in recipientAddresses)
                {
                    // Empty or invalid addresses are skipped without notice, so the message can go
                    // out with fewer recipients than requested, or none at all.
                    if (!string.IsNullOrEmpty(recipient) && recipient.IsValidEmail())
                    {
                        recipientList.Add(new Recipient
                        {
                            EmailAddress = new EmailAddress
                            {
                                Address = recipient
                            }
                        });
                    }
                }

                var message = new Message
                {
                    Subject = subjectLine,
                    Body = new ItemBody
                    {
                        ContentType = Microsoft.Graph.Models.BodyType.Html,
                        Content = messageContent,
                    },
                    Attachments = [],
                    // Used to group message in Outlook
                    ConversationId = conversationId
                };

                // With no sender given, the signed-in user's profile is fetched to fill in the
                // sender, and its Mail value may be null.
                if (string.IsNullOrEmpty(senderAddress))
                {
                    var myDetails = await graphServiceClient.Me.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                    message.Sender = new Recipient { EmailAddress = new EmailAddress { Address = myDetails?.Mail } };
                }
                else
                {
                    message.Sender = new Recipient { EmailAddress = new EmailAddress { Address = senderAddress } };
                }

                message.ToRecipients = recipientList;

                // The send route must match the sender. An explicit address is sent through that
                // user's mailbox, such as a shared mailbox, which requires permission to send as
                // that user. Otherwise the mail goes through the signed-in user's mailbox.
                if (!string.IsNullOrEmpty(senderAddress))
                {
                    await graphServiceClient.Users[senderAddress].SendMail.PostAsync(new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody { Message = message, SaveToSentItems = true }, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await graphServiceClient.Me.SendMail.PostAsync(new Microsoft.Graph.Me.SendMail.SendMailPostRequestBody { Message = message, SaveToSentItems = true }, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
            catch (ServiceException ex)
            {
                LoggerExtensions.LogErrorMessage(Logger, ex.Message, ex);
            }
        }
        #endregion
    }
}
