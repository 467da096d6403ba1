using Lumagate.Data.TableStorage;

namespace DorneNo.Common.Entities
{
    /// <summary>
    /// An entity storing the request to approve status for each app in a given deployment request.
    /// The "PartitionKey" is the DeployRequestEntity RowKey.
    /// The "RowKey" is the combination of the DeployRequestEntity RowKey and the AppRowKey.
    /// </summary>
    public class DeployRequestAppStatusEntity : BaseTableEntity
    {
        /// <summary>
        /// Partitioning by request keeps all app statuses of one request in one partition, and the
        /// combined row key makes each request/app pair unique, so writing the same pair twice
        /// targets the same row.
        /// </summary>
        public DeployRequestAppStatusEntity(string requestRowKey, string appRowKey)
        {
            this.RequestRowKey = requestRowKey;
            this.AppRowKey = appRowKey;
            this.RowKey = requestRowKey + "_" + appRowKey;
            this.PartitionKey = requestRowKey;
        }

        public DeployRequestAppStatusEntity() : base() { }

        public string RequestRowKey { get; set; }
        public string AppRowKey { get; set; }
        public string AppStatus { get; set; } = StringConstants.APP_STATUS_RESULT_PENDING;

        public string ApproverId { get; set; }
        public string ApproverEmail { get; set; }
        public string ApprovalStatus { get; set; }
        public string ApprovalComments { get; set; }

        public string DelegatedApproverId { get; set; }
        public string DelegatedApproverEmail { get; set; }
        public string DelegatedApprovalStatus { get; set; }
        public string DelegatedApprovalComments { get; set; }
        public string DelegatedApprovalNotificationId { get; set; }

        public string AdminApprovalNotificationId { get; set; }
    }
}
