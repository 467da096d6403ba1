using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Notification settings and templates.
/// </summary>
public class NotificationsDataDto
{
    public string? SenderAddress { get; set; }

    public string? DorneNoBotTeamsAppObjectId { get; set; }

    public string? OriginatorId { get; set; }

    public string? DorneNoBotOriginatorId { get; set; }

    public bool EnableAutomaticRefreshForRequestorEmails { get; set; }

    public string? DeploymentApproverEmail { get; set; }

    public string? ProcurementApproverEmail { get; set; }

    public string? AdminNotificationsEmail { get; set; }

    public string? DeploymentApproverWebhook { get; set; }

    public string? ProcurementApproverWebhook { get; set; }

    public string? AdminNotificationsWebhook { get; set; }

    public List<NotificationTemplateEntity> NotificationTemplates { get; set; } = [];
}
