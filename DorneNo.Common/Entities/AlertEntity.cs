/*
 * Holds one alert as a table storage row: the issue it refers to, its text, the service, feature
 * and source item it concerns, three status flags and four optional timestamps.
 */
using Lumagate.Data.TableStorage;
using System;

namespace DorneNo.Common.Entities
{
    public class AlertEntity : BaseTableEntity
    {
        /// <summary>
        /// Each new instance draws a fresh GUID for both RowKey and PartitionKey, so every alert
        /// sits alone in its own partition.
        /// </summary>
        public AlertEntity()
        {
            string newGuid = Guid.NewGuid().ToString();
            RowKey = newGuid;
            PartitionKey = newGuid;
        }

        public string IssueId { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Service { get; set; }
        public string Feature { get; set; }
        public string SourceItemType { get; set; }
        public string SourceItemId { get; set; }
        public bool IsAcknowledged { get; set; }
        public bool IsSuppressed { get; set; }
        public bool IsResolved { get; set; }
        public DateTimeOffset? StartDateTime { get; set; }
        public DateTimeOffset? LastUpdatedDateTime { get; set; }
        public DateTimeOffset? EndDateTime { get; set; }
        public DateTimeOffset? ExpirationDateTime { get; set; }
    }
}
