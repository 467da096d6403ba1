/*
 * Configures one external asset management system. It holds how to reach the system's API and
 * which of its field names map to device serial, tag, model, OS, Wi-Fi MAC, notes and location
 * code. It also records whether writeback and the automatic creation of missing locations and
 * device groups are on.
 */
using Lumagate.Data.TableStorage;
using System;
using System.Globalization;

namespace DorneNo.Common.Entities
{
    public class AssetMgmtSystemEntity : BaseTableEntity
    {
        //Asset mgnt details
        public string LocationCodeFieldName { get; set; } = "specification";
        /// <summary>
        /// These field-name defaults apply to every new instance and can be overwritten for each
        /// system.
        /// </summary>
        public string SerialNumberFieldName { get; set; } = "serial-number";
        public string AssetTagFieldName { get; set; } = "name";
        public string DeviceManufacturerFieldName { get; set; } = "manufacturer";
        public string DeviceModelFieldName { get; set; } = "model";
        public string DeviceOsTypeFieldName { get; set; } = "operating-system";
        public string DeviceOsVersionFieldName { get; set; } = "operating-system-version";
        public string DeviceWifiMACFieldName { get; set; } = "wifi-mac-address";
        public string DeviceNotesFieldName { get; set; } = "notes";
        /// <summary>
        /// Rejects a null or empty system name and lowercases it in the current culture, so "Ebase"
        /// is stored as "ebase"; the display name is kept as given.
        /// </summary>
        public AssetMgmtSystemEntity(string systemName, string displayName)
        {
            if (string.IsNullOrEmpty(systemName))
            {
                throw new ArgumentNullException(nameof(systemName));
            }
            SystemName = systemName.ToLower(CultureInfo.CurrentCulture);
            DisplayName = displayName;
            string newGuid = Guid.NewGuid().ToString();
            RowKey = newGuid;
            PartitionKey = newGuid;
        }
        /// <summary>
        /// Both constructors draw a fresh GUID for RowKey and PartitionKey, so each system is its
        /// own partition.
        /// </summary>
        public AssetMgmtSystemEntity()
        {
            string newGuid = Guid.NewGuid().ToString();
            RowKey = newGuid;
            PartitionKey = newGuid;
        }
        public string SystemName { get; set; }
        public string DisplayName { get; set; }
        public string ApiUrl { get; set; }
        public string ApiUsername { get; set; }
        public string ApiToken { get; set; }
        public string EbaseCategories { get; set; }
        public string EbasePortfolioId { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsWritebackEnabled { get; set; }
        public bool AutoCreateMissingLocations { get; set; }
        /// <summary>
        /// Creates device group if asset mgmt system has device groups
        /// </summary>
        public bool AutoCreateMissingDeviceGroups { get; set; }
    }
}
