/*
 * Loads the deploy request history once, after the first render, and passes the newest request to
 * the parent through ShowDetails. If an access token can be obtained, the list comes from the
 * authenticated client. Otherwise it comes from the anonymous client, filtered by the current
 * device serial. In both cases, requests without a start time are dropped and the rest are sorted
 * newest first. Any failure is logged, and isLoading is cleared either way.
 */
using Microsoft.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using System.Net.Http.Json;

namespace DorneNo.FE.Client.Pages.Components;

    public partial class DeployRequestHistory : ClientComponentBase
    {
        /// <summary>
        /// Holds only requests that have a StartDateTime, newest first; it stays empty when the
        /// fetch returns nothing or throws.
        /// </summary>
        private List<DeployRequestEntity> requestEntities = [];
        /// <summary>
        /// Set only after a fetch finishes without throwing; combined with firstRender, it limits
        /// loading to the first render pass.
        /// </summary>
        private bool isDataLoaded = false;
        private bool isLoading;
        [Parameter]
        public EventCallback<DeployRequestEntity> ShowDetails { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync().ConfigureAwait(false);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if(!isDataLoaded && firstRender)
            {
                isLoading = true;

                DorneNoLogger.LogInformationMessage("Fetching request history for user...");

                try
                {
                    await AuthenticationStateTask.ConfigureAwait(false);

                    var tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);

                    // The token value is discarded; success only decides which client and query
                    // are used.
                    if(tokenResult.TryGetToken(out _))
                    {
                        if(AuthenticatedHostClient != null)
                        {
                            var requests = await AuthenticatedHostClient.GetFromJsonAsync<List<DeployRequestEntity>>($"deployrequests").ConfigureAwait(false) ?? [];

                            if(requests.Count != 0)
                            {
                                // Example: start times 1 May, none and 3 May become [3 May, 1
                                // May].
                                requestEntities = [.. requests.Where(i => i.StartDateTime.HasValue).OrderByDescending(i => i.StartDateTime.GetValueOrDefault())];
                                // Preselects the newest request so the parent shows its details
                                // without user action.
                                await SelectRequest(requestEntities.First().RowKey).ConfigureAwait(false);
                            }
                        }                        
                    }
                    else
                    {                        
                        if(AnonymousHostClient != null)
                        {
                            // Without a token, requests are scoped by the device serial held in
                            // State rather than by the signed-in user.
                            var requests = await AnonymousHostClient.GetFromJsonAsync<List<DeployRequestEntity>>($"deployrequests?sn={State.CurrentDeviceSerial}")
                            .ConfigureAwait(false) ?? [];

                            if(requests.Count != 0)
                            {
                                requestEntities = [.. requests.Where(i => i.StartDateTime.HasValue).OrderByDescending(i => i.StartDateTime.GetValueOrDefault())];
                                await SelectRequest(requestEntities.First().RowKey).ConfigureAwait(false);
                            }
                        }
                    }

                    isDataLoaded = true;

                }
                catch (Exception ex)
                {
                    // Token, HTTP and deserialisation errors all end here, leaving isDataLoaded
                    // false; isLoading is still reset below.
                    DorneNoLogger.LogErrorMessage(ex, ex.Message);
                }

                isLoading = false;
            }

            await base.OnAfterRenderAsync(firstRender).ConfigureAwait(false);
        }
        private async Task SelectRequest(string selected)
        {
            // Resolves the key against requestEntities, so a key with no match triggers neither
            // the callback nor a re-render.
            var selectedItem = requestEntities.FirstOrDefault(i => i.RowKey == selected);

            if(selectedItem != null)
            {
                await ShowDetails.InvokeAsync(selectedItem).ConfigureAwait(false);

                // StateHasChanged is routed through InvokeAsync because the earlier
                // ConfigureAwait(false) calls may resume off the renderer's context.
                await InvokeAsync(async () =>
                {
                    StateHasChanged();
                    return;

                }).ConfigureAwait(false);

            }
        }
    }
