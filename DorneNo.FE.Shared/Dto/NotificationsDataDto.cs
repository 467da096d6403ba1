using DorneNo.Common.Entities;

namespace DorneNo.FE.Shared.Dto;

/// <summary>
/// Notification settings and templates.
/// </summary>
public class NotificationsDataDto
{
    public string? DorneNoBotTeamsAppObjectId { get; set; }

    public List<NotificationTemplateEntity> NotificationTemplates { get; set; } = [];
}
