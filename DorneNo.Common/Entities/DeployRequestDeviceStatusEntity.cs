using Lumagate.Data.TableStorage;

namespace DorneNo.Common.Entities
{
    /// <summary>
    /// An entity storing the request to approve status for each device in a given deployment request.
    /// This is informationally interesting only 
    /// The "PartitionKey" is the DeviceRowKey.
    /// The "RowKey" is the combination of the DeployRequestEntity RowKey and the DeviceRowKey.
    /// </summary>
    public class DeployRequestDeviceStatusEntity : BaseTableEntity
    {
        /// <summary>
        /// Partitioned by device rather than by request, so the history of one device is a
        /// single-partition query while listing a request's devices needs a cross-partition scan.
        /// </summary>
        public DeployRequestDeviceStatusEntity(string requestRowKey, string deviceRowKey)
        {
            this.RequestRowKey = requestRowKey;
            this.DeviceRowKey = deviceRowKey;
            this.RowKey = requestRowKey + "_" + deviceRowKey;
            this.PartitionKey = deviceRowKey;
        }

        public DeployRequestDeviceStatusEntity() : base() { }
        public string RequestRowKey { get; set; }
        public string DeviceRowKey { get; set; }
        public string DeviceStatus { get; set; } = StringConstants.DEVICE_STATUS_DEPLOYMENT_PENDING;
    }
}
