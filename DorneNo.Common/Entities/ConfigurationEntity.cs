/*
 * Holds one tenant's settings as a table-storage row: contact addresses, feature switches, Azure
 * AD group ids and extension-attribute names, subscription data and admin-team bot references. The
 * tenant-id constructor keys the row by tenant. The parameterless constructor sets no keys itself.
 * Property initializers supply the defaults, and the subscription end date and device secret are
 * computed afresh for each instance. GetConfiguredTimezone resolves TimezoneId in stages: first as
 * a system id, then as an IANA id converted to a Windows id, and otherwise as UTC. GetUtcOffset
 * uses it to report the current offset.
 */
using Lumagate.Data.TableStorage;
using System;
using System.Security.Cryptography;

namespace DorneNo.Common.Entities
{
    public class ConfigurationEntity : BaseTableEntity
    {
        /// <summary>
        /// The tenant id becomes TenantId, RowKey and PartitionKey alike. A tenant "t1" therefore
        /// maps to the single row (t1, t1), and a second entity built for the same tenant addresses
        /// that same row.
        /// </summary>
        public ConfigurationEntity(string tenantId)
        {
            TenantId = tenantId;
            RowKey = tenantId;
            PartitionKey = tenantId;
        }

        /// <summary>
        /// Sets neither keys nor TenantId. The property initializers below still run for this
        /// constructor, so defaults such as the fresh secret and end date apply here too.
        /// </summary>
        public ConfigurationEntity() : base() { }

        public int LatestTotalDeviceRecordCount { get; set; } = 0;
        public int LatestTotalAppRecordCount { get; set; } = 0;

        public string CountryCode { get; set; } = "CA";

        /// <summary>
        /// These are tenant-wide addresses. LocationEntity declares properties with the same names
        /// for per-location addresses.
        /// </summary>
        public string AdminNotificationsEmail { get; set; }

        [Obsolete("Deprecated, moved to bot notifications.")]
        public string AdminNotificationsWebhook { get; set; }

        public string DeploymentApproverEmail { get; set; }

        [Obsolete("Deprecated, moved to bot notifications.")]
        public string DeploymentApproverWebhook { get; set; }

        public string ProcurementApproverEmail { get; set; }

        [Obsolete("Deprecated, moved to bot notifications.")]
        public string ProcurementApproverWebhook { get; set; }

        public string BillingNotificationEmail { get; set; }

        [Obsolete("Deprecated, moved to bot notifications.")]
        public string BillingApproverWebhook { get; set; }

        public string CustomerId { get; set; }
        public string TenantId { get; set; }
        public string SubscriptionId { get; set; }
        public string SubscriptionStatus { get; set; }
        /// <summary>
        /// Evaluated per instance at construction rather than shared. A configuration created on
        /// day D defaults to ending on D plus 30 days, measured in UTC.
        /// </summary>
        public DateTimeOffset? SubscriptionEndDate { get; set; } = DateTimeOffset.UtcNow.AddDays(30);
        public string NamingAuthorityAssetMgmtSystemRowKey { get; set; }

        [Obsolete("Deprecated. Use NamingAuthorityAssetMgmtSystemRowKey instead.")]
        public string AssetManagementSystemId { get; set; } = "excel";

        [Obsolete("Deprecated. Use property on AssetMgmtSystem class instead.")]
        public bool EnableAutoCreateMissingExcelLocations { get; set; } = true;

        [Obsolete("Deprecated. Use property on AssetMgmtSystem class instead.")]
        public bool EnableAutoCreateMissingDeviceGroups { get; set; } = true;

        public string AdminGroupId { get; set; }
        public bool HideBillingCodeField { get; set; }
        /// <summary>
        /// Unlike the switches with no initializer, which start false, this switch and several
        /// others below (live emails, iOS features, self-service forms, on-device view) start
        /// enabled.
        /// </summary>
        public bool EnableRBAC { get; set; } = true;
        public bool EnableRBACLocationFallback { get; set; } = true;
        public bool EnableContactEmailToExternalAddresses { get; set; }
        public bool ShowAppRetailPriceInForms { get; set; } = true;
        public bool EnableIntuneAppleIntegrationAdminNotifications { get; set; } = true;
        public bool EnableLiveEmails { get; set; } = true;
        public bool EnableAzureAdAppCredExpiryAdminNotifications { get; set; }
        public bool EnableServiceHealthIssueAdminNotifications { get; set; }
        public bool EnableServiceHealthIssueAdminNotificationsOnUpdates { get; set; }
        public bool EnableAutomaticUpdates { get; set; } = true;
        public bool EnableIosSupport { get; set; } = true;
        public bool EnableSelfServiceDeploymentForm { get; set; } = true;
        public bool EnableSelfServicePurchaseForm { get; set; } = true;
        public bool EnableIosSelfService { get; set; } = true;
        public bool EnableIosDeviceNaming { get; set; } = true;
        public bool EnableIosVppGroupAutomation { get; set; } = true;
        public bool AlwaysShowLocationSelection { get; set; } = true;

        [Obsolete("Use EnableSelfServicePurchaseForm instead.")]
        public bool EnableProcurementForm { get; set; } = true;

        public bool HideJustificationField { get; set; }
        public bool HideNewAppsByDefault { get; set; }
        public bool EnableMacSupport { get; set; }
        public bool EnableMacSelfService { get; set; }
        public bool EnableMacDeviceNaming { get; set; }
        public bool EnableMacVppGroupAutomation { get; set; }
        public bool EnableWindowsSupport { get; set; }
        public bool EnableWindowsSelfService { get; set; }
        public bool EnableAutoPilotSupport { get; set; }
        public bool EnableAutoPilotGroupTagUpdate { get; set; }
        public bool EnableAutoPilotGroupTagGroups { get; set; }
        public bool EnableAutoPilotAzureAdDeviceNaming { get; set; }
        public bool EnableAutoPilotHybridAdDeviceNaming { get; set; }
        public bool EnableRemovalWithoutApproval { get; set; }
        public bool AlwaysRequireBillingCode { get; set; }
        public bool AlwaysRequireJustification { get; set; }
        public bool EnableAddAllButton { get; set; }
        public bool EnableAlternateProcurementForm { get; set; }
        public string ProcurementFormAlternateUrl { get; set; }
        public bool EnableStaleDeviceAutomatedCleanup { get; set; }
        public bool EnableStaleDeviceDailyScan { get; set; }
        public bool EnableFrenchLanguage { get; set; }
        public bool EnableTwoStageApproval { get; set; }
        public bool EnforceAdminGroup { get; set; }
        public bool EnableUpnForEmails { get; set; }
        public bool EnableAadExtensionAttributeStorageForDeviceData { get; set; }
        public bool EnableAadExtensionAttributeUsedForLocationDeviceGroups { get; set; }
        public bool EnableAadExtensionAttributeUsedForCustomDeviceGroups { get; set; }
        /// <summary>
        /// These are the names of the Azure AD device extension attributes used for the location
        /// short code, asset tag and custom grouping. The defaults take attributes 1, 2 and 3 in
        /// that order.
        /// </summary>
        public string AadExtensionAttributeNameForDeviceLocationShortCode { get; set; } = "extensionAttribute1";
        public string AadExtensionAttributeNameForDeviceAssetTag { get; set; } = "extensionAttribute2";
        public string AadExtensionAttributeNameForCustomDeviceGrouping { get; set; } = "extensionAttribute3";
        public bool EnableGradeLevelGroups { get; set; }
        public bool EnablePrimaryUserRemoval { get; set; }
        public string PrimaryUserRemovalTargetGroupId { get; set; }
        public bool EnableAutoSelfServiceTagsAndGroups { get; set; }
        public string SelfServiceRoleId { get; set; }
        public string FieldTechRoleId { get; set; }
        public bool EnableAutoFieldTechTagsAndGroups { get; set; }
        public bool EnableAutoRepairGroups { get; set; } = true;
        public bool EnableIntuneDuplicateDeviceCleanup { get; set; }
        public bool EnableOnDeviceView { get; set; } = true;
        public bool RequireApprovalForUnauthenticatedRequestsExceedingThreshold { get; set; } = true;
        public bool RequireEmailAddressForUnauthenticatedRequests { get; set; } = true;
        /// <summary>
        /// This is the app-count threshold paired with the approval flag two lines above. It
        /// defaults to 3.
        /// </summary>
        public int RequireApprovalForUnauthenticatedRequestsAppCountThreshold { get; set; } = 3;
        public bool EnableUnauthenticatedOnDeviceView { get; set; } = true;
        /// <summary>
        /// Each new instance draws 32 bytes from the cryptographic random generator.
        /// Convert.ToHexString writes them as 64 uppercase hexadecimal characters. For a previously
        /// stored value to win, it must be assigned after construction.
        /// </summary>
        public string UnauthenticatedDeviceSecret { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        public bool EnableModernLayout { get; set; }
        public bool EnableExperimentalFeatures { get; set; }
        public string AllW10AzureAdDevicesGroupId { get; set; }
        public string AllW10HybridAdDevicesGroupId { get; set; }
        public string AllW10AutoPilotDevicesGroupId { get; set; }
        public string AllW10CorpDevicesGroupId { get; set; }
        public string AlliOSDevicesGroupId { get; set; }
        public string AllMacDevicesGroupId { get; set; }
        public string AllAndroidEntDevicesGroupId { get; set; }
        public string AllAndroidDevicesGroupId { get; set; }
        public string KindergartenGroupId { get; set; }
        public string Grade1GroupId { get; set; }
        public string Grade2GroupId { get; set; }
        public string Grade3GroupId { get; set; }
        public string Grade4GroupId { get; set; }
        public string Grade5GroupId { get; set; }
        public string Grade6GroupId { get; set; }
        public string Grade7GroupId { get; set; }
        public string Grade8GroupId { get; set; }
        public string Grade9GroupId { get; set; }
        public string Grade10GroupId { get; set; }
        public string Grade11GroupId { get; set; }
        public string Grade12GroupId { get; set; }
        public string EarlyYearsGroupId { get; set; }
        public string MiddleYearsGroupId { get; set; }
        public string SeniorYearsGroupId { get; set; }
        public string MakerspaceGroupId { get; set; }
        public string BillingCodePlaceHolder { get; set; }
        public string OriginatorId { get; set; }
        public string SenderAddress { get; set; }
        public string BEVersion { get; set; }
        public string FEVersion { get; set; }
        public string BESitePrincipalId { get; set; }
        public string BESiteUrl { get; set; }
        public string FESiteUrl { get; set; }
        public string SubscriptionContact { get; set; }
        public string TimezoneId { get; set; }
        /// <summary>
        /// These are plain prefix strings for app, device and policy group names. No separator is
        /// added here.
        /// </summary>
        public string AppGroupNamePrefix { get; set; } = "Z-AG";
        public string DeviceGroupNamePrefix { get; set; } = "Z-DG";
        public string PolicyGroupNamePrefix { get; set; } = "Z-SG";
        public string DefaultVppTokenRow { get; set; }

        /// <summary>
        /// True exactly when DelegatedAuthGrantedDate holds a value. There is no separate stored
        /// flag, so setting the date to null makes this report false.
        /// </summary>
        public bool IsDelegatedAuthGranted
        {
            get
            {
                return this.DelegatedAuthGrantedDate.HasValue;
            }
        }

        public DateTimeOffset? DelegatedAuthGrantedDate { get; set; }

        /// <summary>
        /// Derived the same way, from whether AppAuthGrantedDate is set.
        /// </summary>
        public bool IsAppAuthGranted
        {
            get
            {
                return this.AppAuthGrantedDate.HasValue;
            }
        }

        public DateTimeOffset? AppAuthGrantedDate { get; set; }

        /*
            Admin Team        
        */

        [Obsolete("Deprecated, moved to AdminTeamObjectId.")]
        public string DorneNoAdminTeamObjectId { get; set; }
        /// <summary>
        /// This is an alias of the obsolete DorneNoAdminTeamObjectId. Both names read and write one
        /// stored value, so a value set through either is immediately visible through the other.
        /// </summary>
        public string AdminTeamObjectId
        {
            get
            {
                return this.DorneNoAdminTeamObjectId;
            }
            set
            {
                this.DorneNoAdminTeamObjectId = value;
            }
        }

        public string AdminTeamObjectInternalId { get; set; }

        public string DorneNoBotTeamsAppObjectId { get; set; }

        [Obsolete("Deprecated, moved to AdminTeamBotConversationReference.")]
        public string DorneNoBotAdminTeamConversationReference { get; set; }
        /// <summary>
        /// This is an alias of DorneNoBotAdminTeamConversationReference. Both names share one
        /// backing value.
        /// </summary>
        public string AdminTeamBotConversationReference
        {
            get
            {
                return this.DorneNoBotAdminTeamConversationReference;
            }
            set
            {
                this.DorneNoBotAdminTeamConversationReference = value;
            }
        }

        public string DorneNoBotAppId { get; set; }
        public string DorneNoBotOriginatorId { get; set; }
        public DateTimeOffset? DorneNoAdminTeamCreatedDate { get; set; }
        public string DorneNoWeblinkIosConfigProfileId { get; set; }
        public DateTimeOffset? DorneNoWeblinkIosConfigProfileCreatedDate { get; set; }

        public TimeZoneInfo GetConfiguredTimezone()
        {
            // Starts from UTC and returns it unchanged when TimezoneId is null or empty.
            var tzResult = TimeZoneInfo.Utc;

            if (!string.IsNullOrEmpty(this.TimezoneId))
            {
                TimeZoneInfo tzInfo = TimeZoneInfo.Utc;
                // The flag records a failed direct lookup so that the IANA fallback runs outside
                // the first catch block.
                bool error = false;

                try
                {
                    // First tries TimezoneId as an id the host recognises directly, such as
                    // "Eastern Standard Time".
                    tzInfo = TimeZoneInfo.FindSystemTimeZoneById(this.TimezoneId);
                }
                catch (TimeZoneNotFoundException)
                {
                    // Only TimeZoneNotFoundException is absorbed here. Other lookup exceptions,
                    // such as an invalid zone definition, propagate to the caller.
                    error = true;
                }

                if (error)
                {
                    try
                    {
                        // convert Iana to Windows Tz Ids
                        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(this.TimezoneId, out var windowsId))
                        {
                            // The converted Windows id is looked up again. Any exception from this
                            // lookup reaches the catch below and is rethrown.
                            tzInfo = TimeZoneInfo.FindSystemTimeZoneById(windowsId);
                        }
                        else if (this.TimezoneId == "America/Toronto")
                        {
                            // Custom mapping for America/Toronto to Eastern Standard Time
                            tzInfo = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                        }
                    }
                    catch
                    {
                        // Rethrows the original exception unchanged, keeping its stack trace.
                        throw;
                    }
                }

                // If the direct lookup and both fallbacks all miss, tzInfo still holds UTC. An
                // unknown id such as "Mars/Base" therefore yields UTC rather than an error.
                if (tzInfo != null)
                {
                    tzResult = tzInfo;
                }
            }

            return tzResult;
        }

        /// <summary>
        /// Returns the configured zone's offset at the current instant, so daylight saving is
        /// reflected. For example, "Eastern Standard Time" gives -05:00 in January and -04:00 in
        /// July, and an unset id gives zero. Each call resolves the zone again.
        /// </summary>
        public TimeSpan GetUtcOffset()
        {
            return this.GetConfiguredTimezone().GetUtcOffset(DateTimeOffset.UtcNow);
        }
    }
}
