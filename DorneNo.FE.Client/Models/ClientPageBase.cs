/*
 * Base for pages that read device and consent values from the URL query on initialization and on
 * every parameter change, before the base lifecycle method runs, and that load configuration and
 * validate admin status after rendering. Serial and secret values go into the shared State and are
 * passed to JavaScript, and are read back from JavaScript when State still lacks them.
 */
namespace DorneNo.FE.Client.Models;

public class ClientPageBase : ClientComponentBase
{
    protected override async Task OnInitializedAsync()
    {
        await ParseQueryParams().ConfigureAwait(false);
        await base.OnInitializedAsync().ConfigureAwait(false);
    }

    protected override async Task OnParametersSetAsync()
    {
        await ParseQueryParams().ConfigureAwait(false);
        await base.OnParametersSetAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing without State; query values are applied first, so a serial or secret in the URL
    /// wins over the JavaScript fallbacks below.
    /// </summary>
    protected async Task ParseQueryParams()
    {
        if (State != null)
        {
            try
            {
                var uri = Navigator?.ToAbsoluteUri(Navigator.Uri.Replace(oldValue: "/?", newValue: "?", StringComparison.OrdinalIgnoreCase));
                if (uri?.Query != null && HttpUtility.ParseQueryString(uri.Query).HasKeys())
                {
                    var sn = HttpUtility.ParseQueryString(uri.Query).Get("sn");
                    if (!string.IsNullOrEmpty(sn))
                    {
                        // A non-empty sn replaces the current serial and is sent to deviceSn.set;
                        // the serial itself is written to the log.
                        State.CurrentDeviceSerial = sn;
                        if (JS != null) await JS.InvokeAsync<string>("deviceSn.set", State.CurrentDeviceSerial).ConfigureAwait(false);
                        DorneNoLogger.LogInformationMessage(message: $"Received serial number {State.CurrentDeviceSerial} in query parameter");
                    }

                    var sct = HttpUtility.ParseQueryString(uri.Query).Get("sct");
                    if (!string.IsNullOrEmpty(sct))
                    {
                        State.CurrentDeviceSecret = sct;
                        if (JS != null) await JS.InvokeAsync<string>("deviceSecret.set", State.CurrentDeviceSecret).ConfigureAwait(false);
                        DorneNoLogger.LogInformationMessage(message: "Received secret in query parameter");
                    }

                    var scopes = HttpUtility.ParseQueryString(uri.Query).Get("scope");
                    var tenant = HttpUtility.ParseQueryString(uri.Query).Get("tenant");
                    var authCode = HttpUtility.ParseQueryString(uri.Query).Get("code");
                    // Scope plus tenant records delegated consent on the loaded configuration, but
                    // only when its RowKey equals the tenant. A code alone is only logged.
                    // Otherwise any error, error_description or message parameter is logged as an
                    // error.
                    if (!string.IsNullOrEmpty(scopes) && !string.IsNullOrEmpty(tenant))
                    {
                        DorneNoLogger.LogInformationMessage(message: $"Consent granted for users in {tenant} to scopes {scopes}");
                        if (State.Configuration?.RowKey == tenant)
                        {
                            State.Configuration.TenantId = tenant;
                            State.Configuration.DelegatedAuthGrantedDate = DateTimeOffset.UtcNow;
                        }
                    }
                    else if (!string.IsNullOrEmpty(authCode))
                    {
                        DorneNoLogger.LogInformationMessage(message: $"Consent granted for the signed in user!");
                    }
                    else
                    {
                        var error = HttpUtility.ParseQueryString(uri.Query).Get("error");
                        var errorDesc = HttpUtility.ParseQueryString(uri.Query).Get("error_description");
                        var message = HttpUtility.ParseQueryString(uri.Query).Get("message");
                        if (!string.IsNullOrEmpty(error) || !string.IsNullOrEmpty(errorDesc) || !string.IsNullOrEmpty(message))
                        {
                            DorneNoLogger.LogErrorMessage(message: $"Missing data in auth response. Error: {error}. Error Description: {errorDesc}. Tenant Value:{tenant}. Scopes:{scopes}.");
                        }
                    }
                }
            }
            catch (AccessTokenNotAvailableException exception)
            {
                // Lets the authentication library navigate to the identity provider to obtain a
                // new token.
                exception.Redirect();
            }
            catch (Exception exception)
            {
                DorneNoLogger.LogErrorMessage(exception, exception.Message);
            }

            // When neither the URL nor earlier state supplied a serial, it is read from
            // JavaScript; a failure is logged and leaves the serial empty.
            if (string.IsNullOrEmpty(State.CurrentDeviceSerial))
            {
                try
                {
                    if (JS != null) State.CurrentDeviceSerial = await JS.InvokeAsync<string>("deviceSn.get").ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    DorneNoLogger.LogErrorMessage(exception, exception.Message);
                }
            }

            // Same fallback for the secret.
            if (string.IsNullOrEmpty(State.CurrentDeviceSecret))
            {
                try
                {
                    if (JS != null) State.CurrentDeviceSecret = await JS.InvokeAsync<string>("deviceSecret.get").ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    DorneNoLogger.LogErrorMessage(exception, exception.Message);
                }
            }
        }
    }

    /// <summary>
    /// After each render, configuration is loaded whenever State does not report it loaded, a null
    /// State included. Admin validation runs when the user is authenticated and State is not yet
    /// validated. A re-render is requested only if either step ran.
    /// </summary>
    protected override async Task OnAfterRenderAsync(Boolean firstRender)
    {
        var refresh = false;
        if (State?.IsConfigLoaded != true)
        {
            await LoadConfigAsync().ConfigureAwait(continueOnCapturedContext: false);
            refresh = true;
        }
        if (AuthenticationStateTask != null && (await AuthenticationStateTask.ConfigureAwait(false)).User?.Identity?.IsAuthenticated == true && State != null && !State.IsAdminValidated)
        {
            await ValidateAdminAsync().ConfigureAwait(false);
            refresh = true;
        }
        // InvokeAsync brings StateHasChanged back to the renderer's context, because
        // ConfigureAwait(false) may resume elsewhere.
        if (refresh) await InvokeAsync(() => StateHasChanged()).ConfigureAwait(false);
        await base.OnAfterRenderAsync(firstRender).ConfigureAwait(continueOnCapturedContext: false);
    }    
}
