/*
 * Holds a named tag for apps, each stored under a fresh GUID used as both keys.
 */
using Lumagate.Data.TableStorage;
using System;
using System.Globalization;

namespace DorneNo.Common.Entities
{
    public class AppTagEntity : BaseTableEntity
    {
        public AppTagEntity(string tagName)
        {
            // Empty names are refused as well, with ArgumentNullException. The name is then
            // title-cased in the current culture, so "ios tools" becomes "Ios Tools", while an
            // all-caps word like "VPP" stays as it is.
            if (string.IsNullOrEmpty(tagName))
            {
                throw new ArgumentNullException(nameof(tagName));
            }
            DisplayName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(tagName);
            string newGuid = Guid.NewGuid().ToString();
            RowKey = newGuid;
            PartitionKey = newGuid;


        }
        public AppTagEntity()
        {
            string newGuid = Guid.NewGuid().ToString();
            RowKey = newGuid;
            PartitionKey = newGuid;
        }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }
}
