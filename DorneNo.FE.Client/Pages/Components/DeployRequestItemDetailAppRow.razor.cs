/*
 * Renders one requested app within a deploy request's details. It looks up the matching app and
 * approver in the DeployRequestDto by row key and produces localized approval and deployment
 * status text.
 */
using Microsoft.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Localization;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;

namespace DorneNo.FE.Client.Pages.Components;

public partial class DeployRequestItemDetailAppRow : ClientComponentBase
{
    [Parameter]
    public required DeployRequestAppStatusEntity RequestedApp { get; set; }

    [Parameter]
    public DeployRequestDto? DeployRequestDto { get; set; }

    /// <summary>
    /// Null when there is no DTO or no app matches AppRowKey; the result feeds the approval status
    /// text.
    /// </summary>
    private AppEntity? matchingApp => DeployRequestDto?.RequestedApps?.FirstOrDefault(i => i.RowKey == this.RequestedApp?.AppRowKey);

    private UserEntity? Approver => DeployRequestDto?.ApproverDetails.Where((i) => i.RowKey == this.RequestedApp?.ApproverId).FirstOrDefault();
    /// <summary>
    /// Backslashes are removed from the localized text, and a null result falls back to the
    /// entity's raw ApprovalStatus. The device status count defaults to 0 when absent.
    /// </summary>
    private string? ApprovalStatus 
        => this.RequestedApp.GetLocalizedAppApprovalStatus(DeployRequestDto?.RequestItem, this.CommonSharedResourceLocalizer, matchingApp, Approver, DeployRequestDto?.DeviceStatuses?.Count ?? 0, true)
            ?.Replace("\\", string.Empty, StringComparison.OrdinalIgnoreCase)
        ?? this.RequestedApp?.ApprovalStatus;

    private string DeploymentStatus
        => this.RequestedApp.GetLocalizedAppDeploymentStatus(DeployRequestDto?.RequestItem, CommonSharedResourceLocalizer);
}
