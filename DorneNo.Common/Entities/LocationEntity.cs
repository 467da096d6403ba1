using Lumagate.Data.TableStorage;
using System;
using System.Globalization;

namespace DorneNo.Common.Entities
{
    public class LocationEntity : BaseTableEntity
    {
        /// <summary>
        /// The short code is stored uppercase and must be non-empty; the keys are a random GUID, so
        /// nothing prevents two locations with the same short code.
        /// </summary>
        public LocationEntity(string shortCode, string displayName = null)
        {
            if (string.IsNullOrEmpty(shortCode))
            {
                throw new ArgumentNullException(nameof(shortCode));
            }

            this.ShortCode = shortCode.ToUpper(CultureInfo.CurrentCulture);
            this.DisplayName = displayName;
            this.RowKey = Guid.NewGuid().ToString();
            this.PartitionKey = this.RowKey;
        }

        /// <summary>
        /// Both keys are a new GUID in their own partition, as in the named constructor.
        /// </summary>
        public LocationEntity() : base()
        {
            this.RowKey = Guid.NewGuid().ToString();
            this.PartitionKey = this.RowKey;
        }

        public string ShortCode { get; set; }

        [Obsolete("Use AssetSystemDisplayName instead.")]
        public string LongName { get; set; }

        public string AssetSystemDisplayName { get; set; }
        public string AssetSystemShortCode { get; set; }
        public string AssetSystemId { get; set; }
        public string DisplayName { get; set; }
        public string ActiveDirectoryName { get; set; }

        /// <summary>
        /// This is the full email address of someone who must approve
        /// apps to be deployed in this location in the Approval Required workflow
        /// </summary>
        public string DeploymentApproverEmail { get; set; }

        [Obsolete("Deprecated, moved to bot notifications.")]
        public string DeploymentApproverWebhook { get; set; }

        /// <summary>
        /// This is the full email address of someone who must approve procurement
        /// requests for new devices
        /// </summary>
        public string ProcurementApproverEmail { get; set; }

        [Obsolete("Deprecated, moved to bot notifications.")]
        public string ProcurementApproverWebhook { get; set; }

        /// <summary>
        /// Email of the recipient who will receive invoice data
        /// </summary>
        public string BillingNotificationEmail { get; set; }

        [Obsolete("Deprecated, moved to bot notifications.")]
        public string BillingApproverWebhook { get; set; }

        /// <summary>
        /// This is the Microsoft Teams channel id that will
        /// receive notifications related to the location
        /// </summary>
        public string AdminTeamObjectId { get; set; }
        public string AdminTeamObjectInternalId { get; set; }
        public string AdminTeamBotConversationReference { get; set; }
        public string SelfServiceGroupId { get; set; }
        public string FieldTechGroupId { get; set; }

        /// <summary>
        /// This is the Azure AD Device group id that will be used
        /// to deploy iOS app assignments to on Save (if specified)
        /// </summary>
        public string IosDeviceGroupId { get; set; }

        /// <summary>
        /// This is the Azure AD Device group id that will be used
        /// to deploy Catalog W10 app assignments to on Save (if specified)
        /// </summary>
        public string W10DeviceGroupId { get; set; }

        /// <summary>
        /// This is the Azure AD Device group id that will be used
        /// to deploy Autopilot campus/hardware app png assignments to on Save (if specified)
        /// </summary>
        public string AutoPilotDeviceGroupId { get; set; }

        /// <summary>
        /// The Azure AD Device group id that will be used
        /// to deploy Android Enterprise app png assignments to on Save (if specified)
        /// </summary>
        public string AndroidEntDeviceGroupId { get; set; }

        /// <summary>
        /// The Azure AD Device group id that will be used
        /// to deploy MacOS app assignments to on Save (if specified)
        /// </summary>
        public string MacDeviceGroupId { get; set; }
        /// <summary>
        /// Location-level billing code; per-request codes are stored on the request itself.
        /// </summary>
        public string BillingCode { get; set; }

        [Obsolete("Use AppTokenLocationAssignmentEntity")]
        public string VppTokenRowKey { get; set; }
        public string ScopeTagRowKey { get; set; }
    }
}
