using Microsoft.FluentUI.AspNetCore.Components;
using DorneNo.FE.Client.Models;
using DorneNo.Common;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Components;

namespace DorneNo.FE.Client.Layout
{
    /// <summary>
    /// Code behind class for NavMenu component.
    /// </summary>
    public partial class NavMenu : ClientComponentBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether to show the purchase form link.
        /// </summary>
        [Parameter]
        public bool ShowPurchaseFormLink { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to show the alternate purchase form link.
        /// </summary>
        [Parameter]
        public bool ShowAltPurchaseFormLink { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to show the deployment form link.
        /// </summary>
        [Parameter]
        public bool ShowDeploymentFormLink { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to show the config link.
        /// </summary>
        [Parameter]
        public bool ShowConfigLink { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to show the claims link.
        /// </summary>
        [Parameter]
        public bool ShowClaimsLink { get; set; }


        [Inject]
        protected IStringLocalizerFactory LocalizerFactory { get; set; } = default!;
        protected IStringLocalizer SharedResourceLocalizer { get; set; } = default!;

        /// <summary>
        /// Called after the component has been rendered.
        /// </summary>
        /// <param name="firstRender">if set to <c>true</c> [first render].</param>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Set when config or admin rights were just loaded, so only then is a second render
            // requested; otherwise every render would trigger another and loop.
            bool refresh = false;
            try
            {
                //Load Config First if state not set
                if (State?.IsConfigLoaded != true)
                {
                    // Runs before the admin check so the menu's config-driven links have settings
                    // to read.
                    await LoadConfigAsync().ConfigureAwait(false);
                    refresh = true;
                }

                if (AuthenticationStateTask != null)
                {
                    //Check Auth State and determine if Current user Is Admin
                    var authState = await AuthenticationStateTask.ConfigureAwait(false);
                    var isAuth = authState.User?.Identity?.IsAuthenticated == true;
                    // Admin validation runs once per state and only for a signed-in user; an
                    // anonymous user is never checked and the config link stays hidden.
                    if(isAuth && State != null && !State.IsAdminValidated)
                    {
                        await ValidateAdminAsync().ConfigureAwait(false);
                        refresh = true;
                    }
                }

                // The render that called this method saw the old state, so the links update only
                // after this extra render.
                if(refresh)
                {
                    // Update the component's state and re-render
                    await InvokeAsync(StateHasChanged).ConfigureAwait(false);
                }
                
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so a failed settings or admin load leaves the
                // menu rendered with its current state.
                DorneNoLogger?.LogErrorMessage(ex, ex.Message);
            }

            // Runs whether or not loading succeeded.
            await base.OnAfterRenderAsync(firstRender).ConfigureAwait(false);
        }
    }
}
