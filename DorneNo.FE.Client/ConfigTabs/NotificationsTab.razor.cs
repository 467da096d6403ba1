/*
 * Backs a settings tab that loads notification templates from the host API, lets the user edit one
 * selected template and saves it back. It also has a handler that prepares a connector
 * registration before opening a publish page. OnInitializedAsync fills notificationsData and picks
 * the first template as SelectedNotificationTemplate. SaveNotificationTemplateAsync sends that
 * selection with PATCH and swaps in the server's copy. Both steps await the authentication state
 * and check that a token can be obtained before calling the API. BuildOamLink derives a name from
 * the configured backend site URL and calls an external configure endpoint using separately scoped
 * tokens.
 */
using Lumagate.Data.TableStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.Extensions.Localization;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace DorneNo.FE.Client.ConfigTabs;

public partial class NotificationsTab
{
    /// <summary>
    /// Starts as an empty entity so bindings have an object before loading. After a load it is the
    /// same instance held in notificationsData's list, which the save path relies on to find its
    /// index.
    /// </summary>
    private NotificationTemplateEntity SelectedNotificationTemplate { get; set; } = new();

    /// <summary>
    /// Stays null until a load returns a body; a failed status or an empty body leaves it null.
    /// </summary>
    private NotificationsDataDto? notificationsData;

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync()
            .ConfigureAwait(false);
        // Token requests are made only after the authentication state task has completed.
        await AuthenticationStateTask!.ConfigureAwait(false);

        AccessTokenResult accessTokenResult = await TokenProvider.RequestAccessToken()
            .ConfigureAwait(false);
        // Only checks that a default-scope token is available; its value is discarded. When none
        // is available, nothing is loaded and no re-render is requested.
        if (accessTokenResult.TryGetToken(out _))
        {
            if (AuthenticatedHostClient is not null)
            {
                using HttpResponseMessage response = await AuthenticatedHostClient.GetAsync($"notifications")
                    .ConfigureAwait(false);
                // A non-success status is handled like an empty body: data is null and only an
                // information line is logged.
                NotificationsDataDto? data = response.IsSuccessStatusCode
                    ? await response.Content.ReadFromJsonAsync<NotificationsDataDto>().ConfigureAwait(false)
                    : null;
                if(data is not null)
                {
                    notificationsData = data;
                    DorneNoLogger.LogInformationMessage($"Got {notificationsData.NotificationTemplates.Count} templates");

                    // With zero templates the selection keeps its empty default entity.
                    if(notificationsData.NotificationTemplates.Count > 0)
                    {
                        SelectedNotificationTemplate = notificationsData.NotificationTemplates.First();
                    }
                }
                else
                {
                    DorneNoLogger.LogInformationMessage($"No notifications data");
                }

                // Runs StateHasChanged through the component's dispatcher, because
                // ConfigureAwait(false) does not promise resuming there.
                await InvokeAsync(() =>
                {
                    StateHasChanged();
                }).ConfigureAwait(false);
            }
        }
        else
        {
            DorneNoLogger.LogWarningMessage($"Couldn't get token");
        }
    }

    private async Task BuildOamLink()
    {
        // This page opens after the try block whether or not the registration steps succeed, which
        // only log their failures.
        string url = "https://outlook.office.com/connectors/oam/publish";

        try
        {
            // The whole registration is skipped unless the backend site URL is set and contains
            // lgna, compared case-insensitively.
            if (State!.Configuration is not null && !string.IsNullOrEmpty(State.Configuration.BESiteUrl) && State!.Configuration.BESiteUrl.Contains("lgna", StringComparison.OrdinalIgnoreCase) && AnonymousHostClient is not null && AnonymousHostClient is not null
                )
            {
                const string botFrameworkResourceId = "f3723d34-6ff5-4ceb-a148-d99dcd2511fc";
                const string azureMgmtResourceId = "797f4846-ba00-4fd7-ba43-dac1f8f63013";

                AuthenticationState authenticationState = await AuthenticationStateTask!.ConfigureAwait(false);
                if (authenticationState!.User
                        .Identity is not null && authenticationState.User.Identity.IsAuthenticated && AnonymousHostClient is not null
                    )
                {
                    // Kept in a variable because the same scopes are handed to
                    // AuthorizeScopesAsync when the grant needs a redirect.
                    string[] scopes = [$"{azureMgmtResourceId}/user_impersonation"];
                    AccessTokenResult azureMgmttokenResult = await TokenProvider.RequestAccessToken(new AccessTokenRequestOptions()
                    {
                        Scopes = scopes
                    })
                    .ConfigureAwait(false);
                    // This token only shows that the management scope is granted; its value is not
                    // sent anywhere.
                    if (azureMgmttokenResult.TryGetToken(out AccessToken? _))
                    {
                        try
                        {
                            // Takes the first host label after the scheme. For example, a host
                            // starting with lgnademofunc gives lgnademofunc here, and lgnademo
                            // after the replacements below.
                            string? name = State!.Configuration.BESiteUrl.Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase)
                                .Split('.')
                                .FirstOrDefault();
                            if (!string.IsNullOrEmpty(name))
                            {
                                // funcsite is removed before func; in the other order a label
                                // lgnafuncsite would become lgnasite instead of lgna.
                                name = name.Replace("funcsite", string.Empty, StringComparison.OrdinalIgnoreCase)
                                    .Replace("func", string.Empty, StringComparison.OrdinalIgnoreCase);
                            }

                            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"https://dev.botframework.com/api/channel/outlook/configure?id={name}");
                            {
                                // Sent in the browser's no-cors fetch mode, whose response is
                                // opaque to the page, so the result is only logged.
                                request.SetBrowserRequestMode(BrowserRequestMode.NoCors);
                            }

                            AccessTokenResult tokenResult = await TokenProvider.RequestAccessToken(new AccessTokenRequestOptions()
                            {
                                Scopes = [$"{botFrameworkResourceId}/user_impersonation"]
                            })
                                .ConfigureAwait(false);
                            tokenResult.TryGetToken(out AccessToken? accessToken);

                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken!.Value);
                            HttpResponseMessage result = await AnonymousHostClient.SendAsync(request)
                                .ConfigureAwait(false);
                            await result.Content.ReadAsStringAsync()
                                .ConfigureAwait(false);
                            DorneNoLogger.LogInformationMessage($"{result}");
                            request.Dispose();
                        }
                        catch (Exception ex)
                        {
                            DorneNoLogger.LogErrorMessage(ex, ex.Message);
                        }
                    }
                    else if (azureMgmttokenResult.Status == AccessTokenResultStatus.RequiresRedirect)
                    {
                        // A grant that needs user interaction goes to AuthorizeScopesAsync with
                        // the same scopes, and the endpoint is not called.
                        await AuthorizeScopesAsync(scopes)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        DorneNoLogger.LogErrorMessage($"Token failure");
                    }
                }
            }
        }
        catch (AccessTokenNotAvailableException exception)
        {
            // Redirect sends the browser into the sign-in flow carried by the exception.
            exception.Redirect();
        }
        catch (Exception ex)
        {
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
        }

        await JS!.InvokeVoidAsync("open", url, "_blank")
            .ConfigureAwait(false);
    }

    protected async Task SaveNotificationTemplateAsync()
    {
        // Missing services end the save with an error toast and a log entry, with no request and
        // no re-render.
        if (AuthenticationStateTask is null)
        {
            ToastService?.ShowError($"Failed to save changes!");
            DorneNoLogger.LogErrorMessage($"Failed to save changes! Authentication state is null");
            return;
        }
        if (TokenProvider is null)
        {
            ToastService?.ShowError($"Failed to save changes!");
            DorneNoLogger.LogErrorMessage($"Failed to save changes! Token Provider is null");
            return;
        }

        await AuthenticationStateTask.ConfigureAwait(false);

        AccessTokenResult tokenResult = await TokenProvider.RequestAccessToken()
            .ConfigureAwait(false);
        // Without a token or a client, nothing is sent and no toast is shown, though the re-render
        // below still runs.
        if (tokenResult.TryGetToken(out AccessToken? _)
            && AuthenticatedHostClient is not null)
        {
            HttpResponseMessage responseMessage = await AuthenticatedHostClient.PatchAsJsonAsync($"notifications", SelectedNotificationTemplate)
                .ConfigureAwait(false);
            if (responseMessage.IsSuccessStatusCode)
            {
                NotificationTemplateEntity? result = await responseMessage.Content.ReadFromJsonAsync<NotificationTemplateEntity>()
                    .ConfigureAwait(false);
                if (result is not null)
                {
                    // Adopts the server's copy of the template, in the list as well, so the select
                    // keeps it selected. If the body is empty, the local edits stay as they are.
                    notificationsData!.NotificationTemplates[notificationsData.NotificationTemplates.IndexOf(SelectedNotificationTemplate)] = result;
                    SelectedNotificationTemplate = result;
                }
                ToastService?.ShowSuccess($"Notification template changes saved!");
            }
            else
            {
                // The toast and the warning include the response message's text, which carries its
                // status.
                ToastService?.ShowError($"Failed to save changes! {responseMessage}");
                DorneNoLogger.LogWarningMessage($"{responseMessage}");
            }

        }

        // Re-renders so the swapped-in template and any list change appear in the form.
        await InvokeAsync(() =>
        {
            StateHasChanged();
        }).ConfigureAwait(false);
    }
}
