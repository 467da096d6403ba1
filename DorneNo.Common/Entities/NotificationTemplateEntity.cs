/*
 * Stores a notification template with parallel plain and "Fr" variants of its display name,
 * description, subject, content and footer. Each template gets its own GUID-keyed partition.
 */
using Lumagate.Data.TableStorage;
using System;

namespace DorneNo.Common.Entities
{
    public class NotificationTemplateEntity : BaseTableEntity
    {
        public NotificationTemplateEntity(string templateName)
        {
            if (string.IsNullOrEmpty(templateName))
            {
                // Rejects both null and empty template names with ArgumentNullException.
                throw new ArgumentNullException(nameof(templateName));
            }

            // Both display names start as the lowercased template name, so "Welcome" yields
            // "welcome" for each until one is reassigned.
            this.DisplayName = templateName.ToLower(System.Globalization.CultureInfo.CurrentCulture);
            this.DisplayNameFr = templateName.ToLower(System.Globalization.CultureInfo.CurrentCulture);
            this.RowKey = Guid.NewGuid().ToString();
            // Making the partition key equal to the row key places each template alone in its own
            // partition.
            this.PartitionKey = this.RowKey;
        }

        /// <summary>
        /// Sets the same GUID row key and partition key but leaves all text fields unset.
        /// </summary>
        public NotificationTemplateEntity() : base()
        {
            this.RowKey = Guid.NewGuid().ToString();
            this.PartitionKey = this.RowKey;
        }

        [Obsolete("Deprecated, no longer in use.")]
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string DisplayNameFr { get; set; }
        public string Description { get; set; }
        public string DescriptionFr { get; set; }
        public string Subject { get; set; }
        public string SubjectFr { get; set; }
        public string Content { get; set; }
        public string ContentFr { get; set; }
        public string Footer { get; set; }
        public string FooterFr { get; set; }
    }
}
