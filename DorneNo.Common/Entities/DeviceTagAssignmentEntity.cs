/*
 * Links one device to one tag. The row key is deviceRowKey_tagRowKey, partitioned by device, so
 * repeating a pair yields the same key.
 */
using Lumagate.Data.TableStorage;

namespace DorneNo.Common.Entities
{
    public class DeviceTagAssignmentEntity : BaseTableEntity
    {
        public DeviceTagAssignmentEntity(string deviceRowKey, string tagRowKey)
        {
            this.TagRowKey = tagRowKey;
            this.DeviceRowKey = deviceRowKey;
            this.RowKey = deviceRowKey + "_" + tagRowKey;
            this.PartitionKey = deviceRowKey;
        }

        public DeviceTagAssignmentEntity() : base() { }
        public string TagRowKey { get; set; }
        public string DeviceRowKey { get; set; }
    }
}
