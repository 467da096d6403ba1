/*
 * Table storage entity for one purchase request, partitioned by the requestor's id and given a new
 * GUID row key on construction. Status starts as "PurchaseRequestSubmitted", and email
 * notification is on by default while Teams is off. Many older fields are kept under the
 * Deprecated region and marked Obsolete.
 */
using Lumagate.Data.TableStorage;

namespace DorneNo.Common.Entities;

public class PurchaseRequestEntity : BaseTableEntity
{
    #region Constructors
    /// <summary>
    /// With the requestor id as PartitionKey, all of one requestor's requests share a partition,
    /// and the GUID RowKey keeps each one unique within it.
    /// </summary>
    public PurchaseRequestEntity(string requestorId)
    {
        RequestorId = requestorId;
        RowKey = Guid.NewGuid().ToString();
        PartitionKey = requestorId;
    }
    /// <summary>
    /// Only RowKey is set here; PartitionKey and RequestorId are left for the caller, unlike the
    /// constructor above.
    /// </summary>
    public PurchaseRequestEntity()
    {
        RowKey = Guid.NewGuid().ToString();
    }
    #endregion
    /// <summary>
    /// The null! initializers mark these non-nullable strings as filled in later; until then they
    /// actually hold null.
    /// </summary>
    public string AppUrl { get; set; } = null!;
    public int ProcurementQuantity { get; set; }
    public string ApprovalJustification { get; set; } = null!;
    public DateTimeOffset? StartDateTime { get; set; }
    public DateTimeOffset? EndDateTime { get; set; }
    public string BillingCode { get; set; } = null!;
    /// <summary>
    /// A literal equal to StringConstants.PURCHASE_STATUS_SUBMITTED, so a change to the constant
    /// does not change this default.
    /// </summary>
    public string Status { get; set; } = "PurchaseRequestSubmitted";
    public string RequestorId { get; set; } = null!;
    public string ContactEmailAddress { get; set; } = null!;
    public string LocationRowKey { get; set; } = null!;
    public string? AcknowledgementNotificationId { get; set; }
    public string? CompletionNotificationId { get; set; }
    /// <summary>
    /// New requests notify by email and not by Teams unless the caller changes this.
    /// </summary>
    public bool NotifyByEmail { get; set; } = true;
    public bool NotifyByTeams { get; set; } = false;

    #region Deprecated
    /// <summary>
    /// Reading or writing any of these properties raises a compiler warning. They stay ordinary
    /// settable properties, so they still hold values.
    /// </summary>
    [Obsolete("Obsolete, no longer in use.")]
    public string? ProcurementJustification { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? AppName { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? AppNameFr { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? AppDescription { get; set; }
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? AppDescriptionFr { get; set; }
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? DelegatedApprovalNotificationId { get; set; }
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? AdminApprovalNotificationId { get; set; }
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? AppUrlFr { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? AppPublisher { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public double? AppPrice { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? ApproverId { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? ApproverEmail { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? ApprovalStatus { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? ApprovalComments { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? DelegatedApproverId { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? DelegatedApproverEmail { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? DelegatedApprovalStatus { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public string? DelegatedApprovalComments { get; set; } = null!;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public bool FirstStageApprovalNotificationSent { get; set; } = false;
    [Obsolete("Deprecated, move to PurchaseRequestAppStatusEntity.")]
    public bool SecondStageApprovalNotificationSent { get; set; } = false;
    #endregion

    /// <summary>
    /// Non-nullable, so it defaults to 0 when unset.
    /// </summary>
    [Obsolete("Obsolete, no longer in use.")]
    public int MigratedRequestId { get; set; }
}
