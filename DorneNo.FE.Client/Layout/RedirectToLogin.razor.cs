/*
 * Sends the user to the login page as soon as this component initializes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.Web;

namespace DorneNo.FE.Client.Layout
{
    public partial class RedirectToLogin : ComponentBase
    {
        /// <summary>
        /// Injected properties are set before OnInitialized runs, so Navigation is available here.
        /// </summary>
        protected override void OnInitialized() =>
            Navigation.NavigateToLogin("authentication/login");

        [Inject]
        private NavigationManager Navigation { get; set; } = default!;
    }
}
