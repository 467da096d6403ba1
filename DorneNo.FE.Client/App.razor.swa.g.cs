#pragma warning disable 1591

namespace DorneNo.FE.Client
{
    #line hidden
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::System.Net.Http.Json;
    using global::Microsoft.AspNetCore.Components;
#nullable restore
#line 1 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using System.Net.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using System.Net.Http.Json;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components.Forms;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components.Routing;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using static Microsoft.AspNetCore.Components.Web.RenderMode;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components.Authorization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.FluentUI.AspNetCore.Components;

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client;

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using System.Text.Json;

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.Layout;

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 14 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 15 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 16 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.Pages;

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 1 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.Localization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components.Web.Virtualization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Shared.Dto;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using System.Reflection;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using System.Resources;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/App.razor"
using Microsoft.AspNetCore.Components.Authorization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/App.razor"
using Microsoft.FluentUI.AspNetCore.Components;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/App.razor"
using DorneNo.FE.Shared.Dto;

#line default
#line hidden
#nullable disable
    using global::Microsoft.JSInterop;
    using global::DorneNo.Common;

    public class App : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        public DesignThemeModes Mode { get; set; }

        [Inject]
        protected IJSRuntime JS { get; set; }

        [CascadingParameter]
        protected StateDto State { get; set; }

        [Inject]
        protected global::Microsoft.Extensions.Logging.ILoggerFactory LoggerFactory { get; set; }

        protected global::Microsoft.Extensions.Logging.ILogger DorneNoLogger => LoggerFactory?.CreateLogger("DorneNo");

        protected float BaseLayerLuminance => State.UseDarkMode ? 0.05f : 0.95f;

        protected string AccentBaseColor => "#32abef";

        [Inject]
        protected global::Microsoft.Extensions.Localization.IStringLocalizer<FeSharedResources> FESharedResourceLocalizer { get; set; }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync().ConfigureAwait(false);
            try
            {
                var legacyDarkMode = await JS.InvokeAsync<string>("DarkMode.get").ConfigureAwait(false);
                if (legacyDarkMode != null)
                {
                    var useDarkMode = bool.Parse(legacyDarkMode);
                    State.UseDarkMode = useDarkMode;
                    if (useDarkMode)
                    {
                        Mode = DesignThemeModes.Dark;
                    }
                    DorneNoLogger.LogInformationMessage($"Migrating dark mode value to {useDarkMode} from legacy value");
                    DorneNoLogger.LogInformationMessage("Removing legacy dark mode");
                    await JS.InvokeVoidAsync("removeLegacyDarkMode").ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                DorneNoLogger.LogInformationMessage("Got error " + ex.Message);
            }
            await InvokeAsync(StateHasChanged).ConfigureAwait(false);
        }

        private void OnLoaded(LoadedEventArgs e)
        {
            DorneNoLogger.LogInformationMessage("Loaded: " + (e.Mode == DesignThemeModes.System ? "System" : "") + " " + (e.IsDark ? "Dark" : "Light"));
        }

        private void OnLuminanceChanged(LuminanceChangedEventArgs e)
        {
            DorneNoLogger.LogInformationMessage("Changed: " + (e.Mode == DesignThemeModes.System ? "System" : "") + " " + (e.IsDark ? "Dark" : "Light"));
        }

        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<FluentDesignTheme>(0);
            __builder.AddComponentParameter(1, "OnLoaded", EventCallback.Factory.Create<LoadedEventArgs>(this, OnLoaded));
            __builder.AddComponentParameter(2, "OnLuminanceChanged", EventCallback.Factory.Create<LuminanceChangedEventArgs>(this, OnLuminanceChanged));
            __builder.AddComponentParameter(3, "StorageName", "theme");
            __builder.AddComponentParameter(4, "Mode", Mode);
            __builder.AddComponentParameter(5, "ModeChanged", EventCallback.Factory.Create<DesignThemeModes>(this, value => Mode = value));
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\n\n");
            __builder.OpenComponent<CascadingAuthenticationState>(7);
            __builder.AddAttribute(8, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<FluentDesignSystemProvider>(9);
                __builder2.AddComponentParameter(10, "AccentBaseColor", AccentBaseColor);
                __builder2.AddComponentParameter(11, "Style", "height: 100vh;");
                __builder2.AddAttribute(12, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<Router>(13);
                    __builder3.AddComponentParameter(14, "AppAssembly", typeof(App).Assembly);
                    __builder3.AddAttribute(15, "Found", (RenderFragment<RouteData>)(routeData => __builder4 =>
                    {
                        __builder4.OpenComponent<AuthorizeRouteView>(16);
                        __builder4.AddComponentParameter(17, "RouteData", routeData);
                        __builder4.AddComponentParameter(18, "DefaultLayout", typeof(MainLayout));
                        __builder4.AddAttribute(19, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => __builder5 =>
                        {
                            if (context.User.Identity?.IsAuthenticated != true)
                            {
                                __builder5.OpenComponent<RedirectToLogin>(20);
                                __builder5.CloseComponent();
                                return;
                            }
                            __builder5.OpenElement(21, "p");
                            __builder5.AddAttribute(22, "role", "alert");
                            __builder5.AddContent(23, (string)FESharedResourceLocalizer?["Unauthorized"]);
                            __builder5.CloseElement();
                        }));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(24, "\n                ");
                        __builder4.OpenComponent<FocusOnNavigate>(25);
                        __builder4.AddComponentParameter(26, "RouteData", routeData);
                        __builder4.AddComponentParameter(27, "Selector", "h1");
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(28, "NotFound", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<PageTitle>(29);
                        __builder4.AddAttribute(30, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(31, "Not found");
                        }));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(32, "\n                ");
                        __builder4.OpenComponent<LayoutView>(33);
                        __builder4.AddComponentParameter(34, "Layout", typeof(MainLayout));
                        __builder4.AddAttribute(35, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddMarkupContent(36, "<p role=\"alert\">Sorry, there's nothing at this address.</p>");
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
