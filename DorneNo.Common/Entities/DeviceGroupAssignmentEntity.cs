/*
 * Links one device to one device group. The row key joins the two row keys, and the entity is
 * partitioned by device.
 */
using Lumagate.Data.TableStorage;

namespace DorneNo.Common.Entities
{
    public class DeviceGroupAssignmentEntity : BaseTableEntity
    {
        public DeviceGroupAssignmentEntity(string deviceRowKey, string deviceGroupRowKey)
        {
            this.GroupRowKey = deviceGroupRowKey;
            this.DeviceRowKey = deviceRowKey;
            // For device "d1" and group "g1", the key is "d1_g1". The same pair always produces
            // the same key.
            this.RowKey = deviceRowKey + "_" + deviceGroupRowKey;
            this.PartitionKey = deviceRowKey;
        }

        public DeviceGroupAssignmentEntity() : base() { }
        public string GroupRowKey { get; set; }
        public string DeviceRowKey { get; set; }
    }
}
