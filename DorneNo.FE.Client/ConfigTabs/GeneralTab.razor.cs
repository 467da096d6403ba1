/*
 * Backs a general-settings configuration tab whose fields mirror values in the shared
 * State.Configuration object. OnParametersSetAsync reads that object to pick the purchase-form
 * mode, alternate form URL and time zone, then looks up the stored admin group through Microsoft
 * Graph. The change handlers write user edits straight back into State.Configuration.
 * SaveAdminGroupAsync is the only method here that persists, calling SaveConfigurationAsync after
 * storing the group id.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using DorneNo.Common;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared;
using System.Linq.Expressions;

namespace DorneNo.FE.Client.ConfigTabs

  { 
    partial class GeneralTab : ClientComponentBase
    {
        private TimeZoneInfo SelectedTimeZone { get; set; } = TimeZoneInfo.Utc;

        private string SelectedTimeZoneId { get; set; } = TimeZoneInfo.Utc.Id;

        /// <summary>
        /// Queries and sorts the system time zones again on every access, so each read builds a new
        /// list.
        /// </summary>
        private static List<TimeZoneInfo> TimeZoneOptions => TimeZoneInfo.GetSystemTimeZones().OrderBy(i => i.DisplayName).ToList();

        private string AlternateFormUrl = string.Empty;
        private IEnumerable<Group> SelectedItems = Array.Empty<Group>();
        private string? SelectedForm { get; set; }

        /// <summary>
        /// True only in the "alternateForm" mode, whose URL field then appears.
        /// </summary>
        private bool ShowAlternateFormUrlField => SelectedForm == "alternateForm";

        protected override async Task OnInitializedAsync()
        {
        } 
        
        protected override async Task OnParametersSetAsync()
        {
            DorneNoLogger.LogInformationMessage("Configuration tenant ID is " + State.Configuration?.TenantId);

            // Enabled with an empty URL gives "builtinForm", enabled with a URL gives
            // "alternateForm", and anything else gives "disabled", including a null Configuration.
            if ((State.Configuration?.EnableSelfServicePurchaseForm ?? false) && string.IsNullOrEmpty(State.Configuration?.ProcurementFormAlternateUrl))
            {
                SelectedForm = "builtinForm";
            }
            else 
            if ((State.Configuration?.EnableSelfServicePurchaseForm ?? false) && !string.IsNullOrEmpty(State.Configuration?.ProcurementFormAlternateUrl))
            {
                SelectedForm = "alternateForm";
            }
            else
            {
                SelectedForm = "disabled";
            }

            AlternateFormUrl = State.Configuration?.ProcurementFormAlternateUrl;

            SelectedTimeZoneId = State.Configuration?.TimezoneId;
            // An id with no match, or a null one, falls back to UTC here while SelectedTimeZoneId
            // keeps the unmatched value.
            SelectedTimeZone = TimeZoneOptions.FirstOrDefault(i => i.Id == SelectedTimeZoneId) ?? TimeZoneInfo.Utc;

            await GetAdminGroupAsync().ConfigureAwait(false);
        }

        private async Task OnPurchaseFormChangedAsync(string e)
        {
            SelectedForm = e;
            // Choosing "alternateForm" keeps any URL already stored, while "builtinForm" clears
            // it. Any value other than the three modes leaves the configuration untouched.
            if (SelectedForm == "alternateForm" || SelectedForm == "builtinForm")
            {
                State.Configuration.EnableSelfServicePurchaseForm = true;
                if (SelectedForm == "builtinForm")
                {
                    State.Configuration.ProcurementFormAlternateUrl = string.Empty;
                }
            }
            else if (SelectedForm == "disabled")
            {
                State.Configuration.EnableSelfServicePurchaseForm = false;
            }
        }

        private void OnAlternateFormUrlChanged()
        {
            State.Configuration.ProcurementFormAlternateUrl = AlternateFormUrl;
        }

        private void OnTimeZoneChanged()
        {
            // A cleared selection is stored as the UTC id rather than null.
            SelectedTimeZoneId = SelectedTimeZone?.Id ?? TimeZoneInfo.Utc.Id;
            State.Configuration.TimezoneId = SelectedTimeZoneId;
        }

        private async Task OnSearchAsync(OptionsSearchEventArgs<Group> e)
        {
            await AuthenticationStateTask.ConfigureAwait(false);

            var tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);

            // Without a token the search ends quietly and e.Items is left as it was.
            if (tokenResult.TryGetToken(out _))
            {
                List<String> scopes = ["https://graph.microsoft.com/User.Read", "https://graph.microsoft.com/Group.Read.All"];
                // The scopes are set on the shared provider before each Graph call that needs
                // group read access.
                GraphAuthenticationProvider.Scopes = scopes;

                try
                {
                    if(!string.IsNullOrEmpty(e.Text))
                    {
                        IEnumerable<Group> groups = await GraphServiceClient.GetGroupMatchesForNameAsync(e.Text).ConfigureAwait(false);
                        // Graph may return the same group more than once, so groups are grouped by
                        // Id, keeping the first of each, then sorted by display name.
                        e.Items = groups.GroupBy(i => i.Id).Select(i => i.First()).OrderBy(i => i.DisplayName);
                    }
                }
                catch (ServiceException ex)
                {
                    DorneNoLogger.LogErrorMessage(ex, ex.Message);
                }
            }
        }

        private async Task SaveAdminGroupAsync()
        {
            // Only the first selected group is stored. An empty selection clears the admin group.
            if (SelectedItems.Any())
            {
                State.Configuration.AdminGroupId = SelectedItems.First().Id;
            }
            else
            {
                State.Configuration.AdminGroupId = string.Empty;
            }
            await SaveConfigurationAsync().ConfigureAwait(false);
        }

        private async Task GetAdminGroupAsync()
        {
            await AuthenticationStateTask.ConfigureAwait(false);

            var tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);

            if (tokenResult.TryGetToken(out _))
            {
                List<String> scopes = ["https://graph.microsoft.com/User.Read", "https://graph.microsoft.com/Group.Read.All"];
                GraphAuthenticationProvider.Scopes = scopes;

                try
                {
                    if (!string.IsNullOrEmpty(State.Configuration?.AdminGroupId))
                    {
                        // The group is fetched by its stored id so the picker can show it as
                        // already selected.
                        Group? group = await GraphServiceClient.Groups[State.Configuration.AdminGroupId].GetAsync().ConfigureAwait(false);
                        if (group is not null)
                        {
                            SelectedItems = new List<Group> { group };
                            DorneNoLogger.LogInformationMessage($"Found matching group {group.DisplayName}");
                        }
                    }

                    // The awaits above use ConfigureAwait(false), so the re-render is marshalled
                    // back through InvokeAsync. It runs even when no admin group id is set.
                    await InvokeAsync(() =>
                    {
                        StateHasChanged();
                    }).ConfigureAwait(false);
                   
                }
                catch (Microsoft.Graph.ServiceException ex)
                {
                    DorneNoLogger.LogErrorMessage(ex, ex.Message);
                }
                catch (Exception ex)
                {
                    DorneNoLogger.LogErrorMessage(ex, ex.Message);
                }
            }
        }
    }
}
