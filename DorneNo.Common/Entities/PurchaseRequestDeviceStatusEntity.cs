using Lumagate.Data.TableStorage;

namespace DorneNo.Common.Entities
{
    /// <summary>
    /// An entity storing the request to approve status for each device in a given purchase request.
    /// This is informationally interesting only 
    /// The "PartitionKey" is the DeviceRowKey.
    /// The "RowKey" is the combination of the PurchaseRequestEntity RowKey and the DeviceRowKey.
    /// </summary>
    public class PurchaseRequestDeviceStatusEntity : BaseTableEntity
    {
        public PurchaseRequestDeviceStatusEntity() : base() { }

        /// <summary>
        /// Partitioned by device, so one device's purchase history stays in a single partition; the
        /// combined row key keeps one row per request/device pair.
        /// </summary>
        public PurchaseRequestDeviceStatusEntity(string requestRowKey, string deviceRowKey)
        {
            this.RequestRowKey = requestRowKey;
            this.DeviceRowKey = deviceRowKey;
            this.RowKey = requestRowKey + "_" + deviceRowKey;
            this.PartitionKey = deviceRowKey;
        }

        public string RequestRowKey { get; set; }
        public string DeviceRowKey { get; set; }
    }
}
