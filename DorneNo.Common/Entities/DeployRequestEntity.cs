/*
 * Records one deployment request made by a requestor: its schedule, action, billing code, status,
 * contact and location, and how completion is to be notified. Each request gets a new GUID row key
 * and is partitioned by requestor.
 */
using Lumagate.Data.TableStorage;
using System;

namespace DorneNo.Common.Entities
{
    public class DeployRequestEntity : BaseTableEntity
    {
        /// <summary>
        /// Partitioning by requestor keeps all of one requestor's requests in a single partition.
        /// The GUID row key keeps each request distinct within it.
        /// </summary>
        public DeployRequestEntity(string requestorId)
        {
            this.RequestorId = requestorId;
            this.RowKey = Guid.NewGuid().ToString();
            this.PartitionKey = requestorId;
        }

        /// <summary>
        /// Also assigns a fresh GUID row key but sets no PartitionKey.
        /// </summary>
        public DeployRequestEntity() : base() { 
            this.RowKey = Guid.NewGuid().ToString();
        }
        
        public string ApprovalJustification { get; set; }
        public DateTimeOffset? StartDateTime { get; set; }
        public DateTimeOffset? EndDateTime { get; set; }
        public string Action { get; set; }
        public string BillingCode { get; set; }
        /// <summary>
        /// Starts as submitted until a later step assigns another status.
        /// </summary>
        public string Status { get; set; } = StringConstants.DEPLOYMENT_STATUS_SUBMITTED;
        public string RequestorId { get; set; }
        public string ContactEmailAddress { get; set; }
        public string LocationRowKey { get; set; }
        
        /// <summary>
        /// Format is "SuccessAndFailure|All|FailureOnly|None" 
        /// but data type is string because this will be round-tripped from the db to the front-end.
        /// </summary>
        public string NotificationPreference { get; set; } = "SuccessAndFailure";
        /// <summary>
        /// By default only email notification is on; Teams notification starts false.
        /// </summary>
        public bool NotifyByEmail { get; set; } = true;
        public bool NotifyByTeams { get; set; }
        public string AcknowledgementNotificationId { get; set; }
        public string CompletionNotificationId { get; set; }

        [Obsolete("Deprecated, move to DeployRequestAppStatusEntity.")]
        public string DelegatedApprovalNotificationId { get; set; }

        [Obsolete("Deprecated, move to DeployRequestAppStatusEntity.")]
        public string AdminApprovalNotificationId { get; set; }
        [Obsolete("Obsolete, no longer in use.")]
        public string Title { get; set; }
        [Obsolete("Obsolete, no longer in use.")]
        public string Summary { get; set; }
        [Obsolete("Obsolete, no longer in use.")]
        public int MigratedRequestId { get; set; }
    }
}
