/*
 * Partial code for the main Blazor layout that supplies injected services, cascading
 * authentication and app state, and the theme mode to the layout markup. The device serial number
 * comes from a JavaScript call and falls back to an empty string. Theme load and luminance events
 * only log the resulting mode.
 */
using GraphClientExtensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Graph;
using Microsoft.JSInterop;
using DorneNo.Common;
using DorneNo.FE.Client.Localization;
using DorneNo.FE.Shared.Dto;
using System.Security.Claims;

namespace DorneNo.FE.Client.Layout;

/// <summary>
/// Main layout of the application
/// </summary>
public partial class MainLayout
{
    [Inject]
    protected ILoggerFactory? LoggerFactory { get; set; }

    [Inject]
    protected IStringLocalizerFactory? LocalizerFactory { get; set; }

    [Inject]
    protected IStringLocalizer<FeSharedResources>? FESharedResourceLocalizer { get; set; }

    [Inject]
    protected IStringLocalizer<CommonSharedResources>? CommonSharedResourceLocalizer { get; set; }

    [Inject]
    protected GraphAuthenticationProvider? GraphAuthenticationProvider { get; set; }

    [Inject]
    protected GraphServiceClient? GraphServiceClient { get; set; }

    /// <summary>
    /// This creates a new logger on each access and is null without a factory, so every log call
    /// uses null-conditional access.
    /// </summary>
    protected ILogger? DorneNoLogger => LoggerFactory?.CreateLogger("DorneNo");

    [Inject]
    protected IJSRuntime? JS { get; set; }

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    [CascadingParameter]
    protected StateDto? State { get; set; }

    /// <summary>
    /// The default System mode follows the operating system's light or dark preference.
    /// </summary>
    public DesignThemeModes Mode { get; set; } = DesignThemeModes.System;

    private async Task<string> GetDeviceSerialNumber()
    {
        string currentDeviceSerial = string.Empty;
        try
        {
            if (JS != null)
            {
                currentDeviceSerial = await JS.InvokeAsync<string>("deviceSn.get").ConfigureAwait(false);
            }
        }
        catch(Exception ex)
        {
            // The error is logged and swallowed, so callers get an empty string instead of an
            // exception.
            DorneNoLogger?.LogErrorMessage(ex, ex.Message);
        }

        return currentDeviceSerial;
    }

    private void OnLoaded(LoadedEventArgs e)
    {
        // Only System mode gets a label, so a dark non-system theme logs "Loaded:  Dark".
        DorneNoLogger?.LogInformationMessage(
            $"Loaded: {(e.Mode == DesignThemeModes.System ? "System" : "")} {(e.IsDark ? "Dark" : "Light")}");
    }

    private void OnLuminanceChanged(LuminanceChangedEventArgs e)
    {
        DorneNoLogger?.LogInformationMessage(
            $"Changed: {(e.Mode == DesignThemeModes.System ? "System" : "")} {(e.IsDark ? "Dark" : "Light")}");
    }
}
