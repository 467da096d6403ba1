using DorneNo.Common.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorneNo.FE.Client.Models;


namespace DorneNo.FE.Client.Pages;
[Route("/")]
public partial class Home : ClientPageBase
{

    /// <summary>
    /// Shown only when purchase is enabled and no alternate URL is set; ShowAltPurchaseFormLink is its exact
    /// complement, so at most one purchase link appears.
    /// </summary>
    public bool ShowPurchaseFormLink =>  State is not null && (State.Configuration?.EnableSelfServicePurchaseForm ?? false) && string.IsNullOrEmpty(State.Configuration?.ProcurementFormAlternateUrl);

    public bool ShowAltPurchaseFormLink => State is not null && (State.Configuration?.EnableSelfServicePurchaseForm ?? false) && !string.IsNullOrEmpty(State.Configuration?.ProcurementFormAlternateUrl);

    private bool ShowDeploymentFormLink => State is not null && (State.Configuration?.EnableSelfServiceDeploymentForm ?? false);

    /// <summary>
    /// Null until a history entry is chosen; passed to the detail card.
    /// </summary>
    public DeployRequestEntity SelectedDeploymentRequest { get; set; }

    private async Task SelectDeploymentRequest(DeployRequestEntity deployRequestEntity)
    {
        SelectedDeploymentRequest = deployRequestEntity;
        // Re-renders on the renderer's context so the detail card receives the new selection.
        await InvokeAsync(StateHasChanged).ConfigureAwait(false);

    }

}
