using Lumagate.Data.TableStorage;
using System;
using System.Globalization;

namespace DorneNo.Common.Entities
{
    public class DeviceEntity : BaseTableEntity
    {
        private string displayName = string.Empty;

        /// <summary>
        /// Each device gets its own partition keyed by a random GUID, so the managed device id is
        /// not a key and finding a device by it needs a scan or filter.
        /// </summary>
        public DeviceEntity(string managedDeviceId)
        {
            this.ManagedDeviceId = managedDeviceId;
            this.RowKey = Guid.NewGuid().ToString();
            this.PartitionKey = this.RowKey;
        }

        public DeviceEntity() : base() {
            this.RowKey = Guid.NewGuid().ToString();
            this.PartitionKey = this.RowKey;
        }
        
        public string ManagedDeviceId { get; set; }
        public string AzureAdDeviceId { get; set; }
        public string AzureAdDeviceObjectId { get; set; }
        public string AutoPilotDeviceId { get; set; }
        public string Model { get; set; }
        public string Type { get; set; }
        public string EnrollmentType { get; set; }
        public string Platform { get; set; }
        public string SerialNumber { get; set; }
        public string AssetTag { get; set; }
        public string AssignedDeviceName { get; set; }
        public string AssignedCustomGroupingValue { get; set; }
        public string AssignedRoom { get; set; }

        /// <summary>
        /// The setter keeps the lowercase search copy in step; assign through DisplayName, never
        /// the backing field, or searches will miss the change.
        /// </summary>
        public string DisplayName
        {
            get { return this.displayName; }
            set {
                this.displayName = value;

                if (!string.IsNullOrEmpty(value))
                {
                    // Lowercasing uses the current culture, so the search input must be lowercased
                    // the same way or matches can differ between hosts.
                    this.DisplayNameSearchable = value.ToLower(CultureInfo.CurrentCulture);
                }
                else
                {
                    // Null or empty is copied through unchanged, so the searchable column is null
                    // when the display name is null.
                    this.DisplayNameSearchable = value;
                }
            }
        }

        /// <summary>
        /// Azure Table Storage doesn't support case-insensitive search results,
        /// so we create an all lowercase duplicate of DisplayName column,
        /// that is queried instead when a specific string is being searched for
        /// </summary>
        public string DisplayNameSearchable { get; private set; }
        public string ManagementName { get; set; }
        public string ManagementNotes { get; set; }

        /// <summary>
        /// WARNING: WHEN THIS FIELD IS SET TO TRUE, APPS WILL BE UNDEPLOYED
        /// THEN REDEPLOYED AFTER (DUE TO A BUG IN FP1 MOBILE CLIENTS WHERE TAGS
        /// ARE NOT UPDATED WHEN SENDING DEVICE CHECK-IN) - NEVER SET FROM FRONT END
        /// INTEGRATIONS
        /// </summary>
        public bool ScopeTagReset { get; set; }
        public string DeviceNumber { get; set; }
        
        public DateTimeOffset? LastSynced { get; set; }
        public string EnrollmentProfileRowKey { get; set; }
        public string DepDeviceDescription { get; set; }
        public string AutoPilotSystemFamily { get; set; }
        public string AutoPilotGroupTag { get; set; }
        public DateTimeOffset? LastContactedEnrollmentService { get; set; }
        public bool IsDepEnrolled { get; set; }
        public bool IsAutoPilotEnrolled { get; set; }
        public bool IgnoreInAutomation { get; set; }

        public string LocationRowKey { get; set; }
        public string LocationShortCode { get; set; }
    }
}
