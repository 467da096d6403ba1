/*
 * Models one deployable app as a table row, with English and French text, licence counts, group
 * ids and a token link. Setting a display name also fills a lowercased copy for searching.
 * Supported platforms are kept as one comma-joined string, and the Get and Set methods convert it
 * to and from a list.
 */
using Lumagate.Data.TableStorage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DorneNo.Common.Entities
{
    public class AppEntity : BaseTableEntity
    {
        private string displayName = String.Empty;
        public string BundleId { get; set; }
        /// <summary>
        /// Setting "Company Portal" also stores "company portal" in DisplayNameSearchable,
        /// lowercased in the current culture; null or empty is copied unchanged.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                displayName = value;
                if (!string.IsNullOrEmpty(value))
                {
                    DisplayNameSearchable = value.ToLower(CultureInfo.CurrentCulture);
                }
                else
                {
                    DisplayNameSearchable = value;
                }
            }
        }

        public string DisplayNameSearchable { get; private set; }

        private string displayNameFr = String.Empty;

        /// <summary>
        /// Same write-through, into DisplayNameSearchableFr.
        /// </summary>
        public string DisplayNameFr
        {
            get
            {
                return displayNameFr;
            }
            set
            {
                displayNameFr = value;
                if (!string.IsNullOrEmpty(value))
                {
                    DisplayNameSearchableFr = value.ToLower(CultureInfo.CurrentCulture);
                }
                else
                {
                    DisplayNameSearchableFr = value;
                }
            }
        }
        public string DisplayNameSearchableFr { get; private set; }
        public string Description { get; set; }
        public string DescriptionFr { get; set; }
        public double? Price { get; set; }
        public bool RequiresApproval { get; set; }
        public string Publisher { get; set; }
        public string Url { get; set; }
        public string UrlFr { get; set; }
        public string PrivacyUrl { get; set; }
        public string PrivacyUrlFr { get; set; }
        public int LicenseCount { get; set; }
        public int LicenseCountUsed { get; set; }
        public string InstallGroupId { get; set; }
        public string RemoveGroupId { get; set; }
        public string IntuneAppObjectId { get; set; }
        public bool RequiresBillingCode { get; set; }
        public bool IsHidden { get; set; }
        public bool IsMetadataFetched { get; set; }
        public string ArtworkUrl { get; set; }
        private string vppTokenRowKey = String.Empty;
        private string appTokenRowKey = String.Empty;
        /// <summary>
        /// Both names set both backing fields and both getters read the same field, so a value set
        /// through either name reads back through the other.
        /// </summary>
        [Obsolete("Use AppTokenRowKey")]
        public string VppTokenId { get { return vppTokenRowKey; } set { vppTokenRowKey = value; appTokenRowKey = value; } }
        public string AppTokenRowKey { get { return vppTokenRowKey; } set { appTokenRowKey = value; vppTokenRowKey = value; } }
        public string Platform { get; set; }

        public string SupportedDevicePlatformsAsString { get; set; }

        /// <summary>
        /// The app id becomes RowKey, PartitionKey and IntuneAppObjectId, giving each app its own
        /// partition.
        /// </summary>
        public AppEntity(string appId)
        {
            RowKey = appId;
            PartitionKey = appId;
            IntuneAppObjectId = appId;
        }
        public AppEntity() { }

        /// <summary>
        /// Empty entries survive the split: "iOS,,macOS" gives three items, the middle one empty; a
        /// null or empty string gives an empty list.
        /// </summary>
        public IEnumerable<string> GetSupportedDevicePlatforms()
        {
            return !string.IsNullOrEmpty(SupportedDevicePlatformsAsString)
                ? SupportedDevicePlatformsAsString.Split(",", System.StringSplitOptions.None)
                : new List<string>();

        }

        /// <summary>
        /// Null or empty input stores an empty string, not null; an item that contains a comma
        /// comes back from GetSupportedDevicePlatforms as two items.
        /// </summary>
        public void SetSupportedDevicePlatforms(IEnumerable<string> supportedPlatforms)
        {
            if (supportedPlatforms != null && supportedPlatforms.Any())
            {
                SupportedDevicePlatformsAsString = string.Join(',', supportedPlatforms);
            }
            else
            {
                SupportedDevicePlatformsAsString = string.Empty;
            }

        }

    }
}
