/*
 * Loads one deployment request's details from the host API whenever the selected request's row key
 * changes, then fills a localized status line and a summary line for display. OnParametersSetAsync
 * uses the authenticated client when an access token is obtained, and otherwise the anonymous
 * client with the current device serial as a query value. Both paths parse the same DTO and pick
 * the summary text the same way. The selectedRequestRow field holds the key last loaded
 * successfully, which prevents refetching. ReprocessAsync posts a resubmit body for the selected
 * row key to a backend function and reports the outcome in a toast.
 */
using System.Globalization;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using Lumagate.Data.TableStorage;
using Lumagate.StringHelpers;
using Microsoft.AspNetCore.Components.WebAssembly.Http;

namespace DorneNo.FE.Client.Pages.Components;

public partial class DeployRequestDetail : ClientComponentBase
{
    /// <summary>
    /// Null until a fetch succeeds, and a later failed fetch leaves the previous value in place.
    /// </summary>
    private DeployRequestDto? deployRequestDto;

    [Parameter]
    public DeployRequestEntity? SelectedRequest { get; set; }
    
    [Parameter]
    public bool IsConfigView { get; set; }

    private string StatusString { get; set; } = string.Empty;
    /// <summary>
    /// Filled from one of four resource texts, chosen by the request's action and by IsConfigView.
    /// </summary>
    private string SummaryString { get; set; } = string.Empty;
    /// <summary>
    /// Row key of the last successful load, set only after the summary is built, so a failed fetch
    /// leaves it unchanged and the next parameter update tries again.
    /// </summary>
    private string selectedRequestRow { get; set; } = string.Empty;

    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync().ConfigureAwait(false);
        
        // With row key A already loaded, a parent re-render that passes A again does nothing,
        // while selecting B starts a new fetch.
        if (!string.IsNullOrEmpty(SelectedRequest?.RowKey) && selectedRequestRow != SelectedRequest.RowKey) 
        {   
            if (AuthenticationStateTask != null && TokenProvider != null)
            {
                await AuthenticationStateTask.ConfigureAwait(false);
                var tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
                // With a token but no authenticated client, neither branch below runs and nothing
                // is fetched, but the component still re-renders.
                var hasToken = tokenResult.TryGetToken(out var token);
                if (hasToken && AuthenticatedHostClient != null)
                {
                    try
                    {
                        // A failed fetch is caught below and logged, and the detail keeps what it showed.
                        deployRequestDto = await AuthenticatedHostClient.GetFromJsonAsync<DeployRequestDto>($"deployrequests/{SelectedRequest.RowKey}").ConfigureAwait(false);
                        StatusString = deployRequestDto?.RequestItem?.GetLocalizedStatus(CommonSharedResourceLocalizer);
                        // A null or empty action, or one starting with "install" in any case, gets
                        // the plain summary text. Any other action, such as "Uninstall", gets the
                        // remove text.
                        if (!string.IsNullOrEmpty(SelectedRequest?.Action) && !SelectedRequest.Action.StartsWith("install", StringComparison.OrdinalIgnoreCase))
                        {
                            // The config view uses the FE resource with the requestor as the first
                            // argument, followed by the app and device counts. Every other case
                            // uses the common resource with only the two counts.
                            if (IsConfigView && deployRequestDto.Requestor is not null)
                            {
                                // Falls back to the UPN when the display name is null or empty.
                                var requestorString = !string.IsNullOrEmpty(deployRequestDto.Requestor.DisplayName) ? deployRequestDto.Requestor.DisplayName : deployRequestDto.Requestor.Upn;
                                SummaryString = string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["RequestSummaryRemoveText"], requestorString, deployRequestDto?.AppStatuses.Count, deployRequestDto?.DeviceStatuses.Count);
                            }
                            else
                            {
                                SummaryString = string.Format(CultureInfo.CurrentCulture, CommonSharedResourceLocalizer?["RequestSummaryRemoveText"], deployRequestDto?.AppStatuses.Count, deployRequestDto?.DeviceStatuses.Count);
                            }
                        }
                        else if (IsConfigView && deployRequestDto.Requestor is not null)
                        {
                            var requestorString = !string.IsNullOrEmpty(deployRequestDto.Requestor.DisplayName) ? deployRequestDto.Requestor.DisplayName : deployRequestDto.Requestor.Upn;
                            SummaryString = string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["RequestSummaryText"], requestorString, deployRequestDto?.AppStatuses.Count, deployRequestDto?.DeviceStatuses.Count);
                        }
                        else
                        {
                            SummaryString = string.Format(CultureInfo.CurrentCulture, CommonSharedResourceLocalizer?["RequestSummaryText"], deployRequestDto?.AppStatuses.Count, deployRequestDto?.DeviceStatuses.Count);
                        }
                        
                        // Assigned last, so an exception in any step above leaves the previous key
                        // in place.
                        selectedRequestRow = SelectedRequest.RowKey;
                    }
                    catch (Exception ex)
                    {
                        DorneNoLogger.LogErrorMessage(ex, ex.Message);
                    }         
                }
                else if (!hasToken && AnonymousHostClient is not null)
                {
                    try
                    {
                        // If State is null, the interpolation writes an empty serial after "sn=".
                        deployRequestDto = await AnonymousHostClient.GetFromJsonAsync<DeployRequestDto>($"deployrequests/{SelectedRequest.RowKey}?sn={State?.CurrentDeviceSerial}").ConfigureAwait(false);
                        StatusString = deployRequestDto?.RequestItem?.GetLocalizedStatus(CommonSharedResourceLocalizer);
                        if (!string.IsNullOrEmpty(SelectedRequest?.Action) && !SelectedRequest.Action.StartsWith("install", StringComparison.OrdinalIgnoreCase))
                        {
                            if (IsConfigView && deployRequestDto.Requestor is not null)
                            {
                                var requestorString = !string.IsNullOrEmpty(deployRequestDto.Requestor.DisplayName) ? deployRequestDto.Requestor.DisplayName : deployRequestDto.Requestor.Upn;
                                SummaryString = string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["RequestSummaryRemoveText"], requestorString, deployRequestDto?.AppStatuses.Count, deployRequestDto?.DeviceStatuses.Count);
                            }
                            else
                            {
                                SummaryString = string.Format(CultureInfo.CurrentCulture, CommonSharedResourceLocalizer?["RequestSummaryRemoveText"], deployRequestDto?.AppStatuses.Count, deployRequestDto?.DeviceStatuses.Count);
                            }
                        }
                        else if (IsConfigView && deployRequestDto.Requestor is not null)
                        {
                            var requestorString = !string.IsNullOrEmpty(deployRequestDto.Requestor.DisplayName) ? deployRequestDto.Requestor.DisplayName : deployRequestDto.Requestor.Upn;
                            SummaryString = string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer?["RequestSummaryText"], requestorString, deployRequestDto?.AppStatuses.Count, deployRequestDto?.DeviceStatuses.Count);
                        }
                        else
                        {
                            SummaryString = string.Format(CultureInfo.CurrentCulture, CommonSharedResourceLocalizer?["RequestSummaryText"], deployRequestDto?.AppStatuses.Count, deployRequestDto?.DeviceStatuses.Count);
                        }
                        
                        selectedRequestRow = SelectedRequest.RowKey;
                    }
                    catch (Exception ex)
                    {
                        DorneNoLogger.LogErrorMessage(ex, ex.Message);
                    }  
                }
            }

            // Runs after every attempt for a new row key, whether or not it succeeded, so the view
            // reflects whatever state is current.
            await InvokeAsync(StateHasChanged).ConfigureAwait(false);
        }
    }

    private async Task ReprocessAsync()
    {
        try
        {
            if (AnonymousHostClient is not null) 
            {
                // Removes every "/api/" in any case, then trailing slashes. For example,
                // "base/api/" becomes "base" and the URL becomes
                // "base/api/CreateDeploymentRequest".
                var functionsHostBase = State.Configuration.BESiteUrl.Replace("/api/", string.Empty, StringComparison.OrdinalIgnoreCase).TrimEnd('/');
                var url = $"{functionsHostBase}/api/CreateDeploymentRequest";
                HttpRequestMessage request = new(HttpMethod.Post, new Uri(url));
                // In no-cors mode the browser returns an opaque response whose status reads as 0,
                // which is why the check below accepts 0.
                request.SetBrowserRequestMode(BrowserRequestMode.NoCors);

                // Requires SelectedRequest to be set. The catch below handles only
                // HttpRequestException, so other exceptions leave this method.
                var resubmitRequestBody = new ResubmitRequestBody 
                { 
                    RequestRowKey = SelectedRequest!.RowKey, 
                    RequestType = ResubmitRequestType.DeploymentRequest 
                };

                using StringContent stringContent = new(resubmitRequestBody.ToNewtonsoftJson(), System.Text.Encoding.UTF8, "application/json");
                // The using declaration disposes this content when the method returns.
                request.Content = stringContent;
                
                // Send to endpoint and process result on success
                var responseMessage = await AnonymousHostClient.SendAsync(request).ConfigureAwait(false);
                // A status of 0 is treated as success, so the success toast confirms only that the
                // request was sent, not that the function accepted it.
                if (responseMessage.IsSuccessStatusCode || responseMessage.StatusCode == 0) 
                {
                    ToastService?.ShowSuccess($"Resubmitted deployment request {SelectedRequest.RowKey}!");
                }
                else 
                {                            
                    ToastService?.ShowWarning($"Failed to resubmit request {SelectedRequest.RowKey}!"); 
                }

                request.Dispose();
                return;
            }
            // Reached only when there is no anonymous client to send with.
            ToastService?.ShowWarning($"Failed to resubmit request {SelectedRequest.RowKey}!");
        }
        catch (HttpRequestException ex)
        {
            // Network-level send failures are logged and shown as the same warning toast used for
            // a non-success status.
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
            ToastService?.ShowWarning($"Failed to resubmit request {SelectedRequest.RowKey}!");
        }
    }
}
