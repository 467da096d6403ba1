/*
 * Code-behind for a Blazor item that shows one deploy request, deriving display values from the
 * RequestItem parameter: local start time, a status color and localized status text.
 */
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Text.Json;
using DorneNo.FE.Shared.Dto;

namespace DorneNo.FE.Client.Pages.Components;

public partial class DeployRequestListItem : ClientComponentBase
{
    [Parameter]
    public DeployRequestEntity RequestItem { get; set; } = new DeployRequestEntity();

    [Parameter]
    public EventCallback<DeployRequestEntity> ShowDetails { get; set; }

    /// <summary>
    /// Uses the local zone's offset as of now, not as of the start time; a null request or start
    /// time yields an empty string.
    /// </summary>
    string StartTime =>
            RequestItem == null || RequestItem.StartDateTime == null ? "" :
            RequestItem.StartDateTime.Value.ToOffset((TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.UtcNow))).ToString();

    /// <summary>
    /// Completed-with-exceptions maps to Error, current or legacy completed to Success, and any
    /// other status, including null, to Warning.
    /// </summary>
    Color StatusColor =>
        RequestItem.Status == StringConstants.DEPLOYMENT_STATUS_COMPLETED_WITH_EXCEPTIONS ? Color.Error :
        RequestItem.Status == StringConstants.DEPLOYMENT_STATUS_COMPLETED ||
        RequestItem.Status == StringConstants.LEGACY_DEPLOYMENT_STATUS_COMPLETED ? Color.Success :
        Color.Warning;

    string StatusString => RequestItem.GetLocalizedStatus(CommonSharedResourceLocalizer);
}
