/*
 * Records one notification: it links to the entity that caused it by row key, partition key and
 * type name, and tracks delivery over email, webhook and chat. Each channel has a sent time and a
 * delivery address, and each Is...Sent flag is true exactly when that channel's time is set. The
 * Stamp methods set the time to the current UTC time and replace the address only when a non-empty
 * one is passed. Both keys are one new GUID, so each notification gets its own partition.
 */
using Lumagate.Data.TableStorage;

namespace DorneNo.Common.Entities;

public class SentNotificationEntity : BaseTableEntity
{
    #region Constructors
    public SentNotificationEntity(string sourceRowKey, string sourcePartitionKey, string sourceEntityType)
    {
        SourceRowKey = sourceRowKey;
        SourcePartitionKey = sourcePartitionKey;
        SourceEntityType = sourceEntityType;
        var guid = Guid.NewGuid().ToString();
        RowKey = guid;
        PartitionKey = guid;
    }

    /// <summary>
    /// The source fields stay null here despite being declared non-nullable; callers set them
    /// afterwards.
    /// </summary>
    public SentNotificationEntity()
    {
        var guid = Guid.NewGuid().ToString();
        RowKey = guid;
        PartitionKey = guid;
    }

    #endregion
    #region Properties
    public string SourceRowKey { get; set; }
    public string SourcePartitionKey { get; set; }
    public string SourceEntityType { get; set; }
    public string? NotificationType { get; set; }
    /// <summary>
    /// Computed from the timestamps, so they are read-only; a channel counts as sent by setting its
    /// time, directly or through a Stamp method.
    /// </summary>
    public bool IsEmailSent => EmailSentDateTime.HasValue;
    public bool IsWebhookSent => WebhookSentDateTime.HasValue;
    public bool IsChatMessageSent => ChatMessageSentDateTime.HasValue;
    public string? EmailDeliveryAddress { get; set; } = null!;
    public DateTimeOffset? EmailSentDateTime { get; set; }
    public string? WebhookDeliveryAddress { get; set; } = null!;
    public DateTimeOffset? WebhookSentDateTime { get; set; }
    public string? ChatMessageDeliveryAddress { get; set; } = null!;
    public DateTimeOffset? ChatMessageSentDateTime { get; set; }

    #endregion Properties
    #region Methods
    /// <summary>
    /// A second call moves the time forward; a null or empty address keeps any address stored
    /// earlier rather than clearing it.
    /// </summary>
    public void StampEmailSentTime(string deliveryAddress = null)
    { 
        EmailSentDateTime = DateTimeOffset.UtcNow;
        if (!string.IsNullOrEmpty(deliveryAddress))
        {
            EmailDeliveryAddress = deliveryAddress;
        }
    }
    
    /// <summary>
    /// Same rules as StampEmailSentTime, applied to the webhook fields.
    /// </summary>
    public void StampWebhookSentTime(string deliveryAddress = null)
    {
        WebhookSentDateTime = DateTimeOffset.UtcNow;
        if (!string.IsNullOrEmpty(deliveryAddress))
        {
            WebhookDeliveryAddress = deliveryAddress;
        }
    }

    /// <summary>
    /// Same rules, applied to the chat message fields.
    /// </summary>
    public void StampChatMessageSentTime(string deliveryAddress = null)
    {
        ChatMessageSentDateTime = DateTimeOffset.UtcNow;
        if (!string.IsNullOrEmpty(deliveryAddress))
        {
            ChatMessageDeliveryAddress = deliveryAddress;
        }
    }
    #endregion
}
