/*
 * Submits a purchase request form to the host API and supplies validation text for its inputs. The
 * form binds to one DTO field, which HandleValidSubmit posts once authentication has settled and
 * an access token is available. A successful response returns the user to the root page.
 */
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using DorneNo.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Components.Forms;
using System.Net.Http.Json;

namespace DorneNo.FE.Client.Pages;

[Route("/procure")]
public partial class Procure : ClientPageBase
{
    private PurchaseRequestFormDataDto purchaseRequestFormDataDto = new PurchaseRequestFormDataDto();

    private bool IsTeamsBotEnabled => !string.IsNullOrEmpty(State.Configuration?.DorneNoBotTeamsAppObjectId);
    /// <summary>
    /// Shows the field when the configuration is missing, or when the flag is unset or false.
    /// </summary>
    private bool ShowBillingCodeField => State.Configuration?.HideBillingCodeField != true;
    private string BillingCodePlaceHolder => State.Configuration?.BillingCodePlaceHolder ?? "";

    public async Task HandleValidSubmit()
    {
        if (AuthenticationStateTask != null)
        {
            await AuthenticationStateTask.ConfigureAwait(false);
        }

        if (TokenProvider != null)
        {
            var tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
            // Nothing is sent if no token can be obtained.
            if (tokenResult.TryGetToken(out var token) == true)
            {
                if (AuthenticatedHostClient != null)
                {
                    var response = await AuthenticatedHostClient.PostAsJsonAsync($"purchaserequests", purchaseRequestFormDataDto).ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        Navigator.NavigateTo("/", forceLoad: false);
                    }

                    // Logged after any response, successful or not.
                    DorneNoLogger.LogInformationMessage("Submitted");
                }
            }
        }
    }

    /// <summary>
    /// Null yields "Value Required", "abcd" (length 4) yields the length message, and "ab" yields
    /// an empty string, meaning valid.
    /// </summary>
    public string GetErrorMessage(string value) =>
        value switch
        {
            null => "Value Required",
            _ when value.Length >= 3 => $"Input value length must be less than 3. Actual length is {value.Length}.",
            _ => ""
        };

}
