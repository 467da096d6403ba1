/*
 * Stores a device tag keyed by its lowercased name, with a title-cased display name and an
 * optional description.
 */
using Lumagate.Data.TableStorage;
using System;
using System.Globalization;

namespace DorneNo.Common.Entities
{
    public class DeviceTagEntity : BaseTableEntity
    {
        public DeviceTagEntity(string tagName)
        {
            if (string.IsNullOrEmpty(tagName))
            {
                // Rejects both null and empty names with ArgumentNullException.
                throw new ArgumentNullException(nameof(tagName));
            }

            // Title casing leaves all-caps words alone. "science LAB" shows as "Science LAB" but
            // is keyed "science lab", and any casing of it maps to that key.
            this.DisplayName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(tagName);
            this.RowKey = tagName.ToLower(CultureInfo.CurrentCulture);
            this.PartitionKey = tagName.ToLower(CultureInfo.CurrentCulture);
        }

        public DeviceTagEntity() : base() {
            // Without a name, the row key falls back to a GUID.
            this.RowKey = Guid.NewGuid().ToString();
        }
        
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}
