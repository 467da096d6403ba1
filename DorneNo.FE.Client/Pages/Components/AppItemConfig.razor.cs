/*
 * Shows and edits one app's settings: display names, its token, an Intune link and the install and
 * remove groups. GetGroupNamesAsync turns the app's stored group ids into Microsoft Graph Group
 * objects held in SelectedInstallGroup and SelectedRemoveGroup. UpdateAppAsync copies those
 * groups' ids back into App and calls SaveAppAsync. SaveAppAsync sends a PATCH with App to the
 * "apps" endpoint and, on success, replaces App with the server's copy. Both network paths wait
 * for the authentication state and an access token first, then re-render.
 */
using System.Net.Http.Json;
using System.Text.Json;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;

using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using Lumagate.StringHelpers;

namespace DorneNo.FE.Client.Pages.Components
{
    public partial class AppItemConfig : ClientComponentBase
    {
        [Parameter]
        public AppDataDto? AppData { get; set; }

        [Parameter]
        public AppEntity? App { get; set; }

        /// <summary>
        /// Starts true, and SaveAppAsync sets it from the response status; with no token or client
        /// it keeps its last value.
        /// </summary>
        private bool IsSaved { get; set; } = true;

        private static string MdmUrlBase
        {
            get
            {
                return "https://intune.microsoft.com/#view/Microsoft_Intune_Apps/SettingsMenu/~/0/appId";
            }
        }

        private static string[] TokenScopes
        {
            get
            {
                return new string[] { "https://graph.microsoft.com/User.Read", "https://graph.microsoft.com/Group.Read.All" };
            }
        }

        private bool ToggleMoreDetails { get; set; } = false;
        /// <summary>
        /// Returns inline CSS for the details panel: hidden with display none, or shown as flex and
        /// limited to the container width minus 30px.
        /// </summary>
        private string MoreDetailsDisplayString
        {
            get
            {
                if (ToggleMoreDetails == false)
                {
                    return "padding-top: 10px; border-top: 1px; display: none;";
                }
                return "padding-top: 10px; border-top: 1px; display: flex; margin-top: 10px; max-width: calc(100% - 30px);";
            }
        }

        private bool DataPopulated { get; set; } = false;

        /// <summary>
        /// These start as empty Group objects, so their Id is null until a Graph lookup replaces
        /// them, and UpdateAppAsync would then store null ids.
        /// </summary>
        private Microsoft.Graph.Models.Group SelectedInstallGroup { get; set; } = new Microsoft.Graph.Models.Group();
        private Microsoft.Graph.Models.Group SelectedRemoveGroup { get; set; } = new Microsoft.Graph.Models.Group();

        /// <summary>
        /// Example: a RowKey of "abc" gives MdmUrlBase followed by "/abc"; App must be set.
        /// </summary>
        private string MdmUrl
        {
            get
            {
                return $"{MdmUrlBase}/{App!.RowKey}";
            }
        }

		/// <summary>
		/// Only the exact culture name "fr-CA" picks the French name; other French cultures fall
		/// through to DisplayName.
		/// </summary>
		private string AppDisplayName
		{
			get
			{
				if(System.Threading.Thread.CurrentThread.CurrentCulture.Name == "fr-CA")
				{
					return App.DisplayNameFr!;
				}

				return App.DisplayName;
			}
		}

		/// <summary>
		/// Takes the first token in AppTokens whose RowKey equals either VppTokenId or
		/// AppTokenRowKey, or an empty string when none match.
		/// </summary>
		private string TokenDisplayName
        {
            get
            {
                return AppData.AppTokens.Where(i => i.RowKey == App.VppTokenId || i.RowKey == App.AppTokenRowKey).Select(i => i.DisplayName).FirstOrDefault() ?? string.Empty;
            }
        }

        private async Task UpdateAppAsync()
        {
            // The ids are copied before saving so the PATCH body carries the current group
            // selection.
            this.App!.InstallGroupId = (this.SelectedInstallGroup.Id);
            this.App!.RemoveGroupId = (this.SelectedRemoveGroup.Id);

            // SaveAppAsync reports the outcome and sets IsSaved.
            await SaveAppAsync().ConfigureAwait(false);
        }

        protected async Task SaveAppAsync()
        {
            await AuthenticationStateTask.ConfigureAwait(false);
            var tokenResult = await TokenProvider!.RequestAccessToken().ConfigureAwait(false);

            // The token value is discarded; its presence only gates the request, and without it
            // nothing is sent but the component still re-renders.
            if (tokenResult.TryGetToken(out _) && AuthenticatedHostClient != null)
            {
                var response = await AuthenticatedHostClient.PatchAsJsonAsync("apps", this.App).ConfigureAwait(false);

                IsSaved = response.IsSuccessStatusCode;

                if (response.IsSuccessStatusCode)
                {
                    var appEntity = (await response.Content.ReadAsStringAsync().ConfigureAwait(false)).SafeDeserialize<AppEntity>();

                    // A null result keeps the local App, so the screen keeps showing the values
                    // that were sent.
                    if (appEntity != null)
                    {
                        App = appEntity;
                    }

                    ToastService?.ShowSuccess(FESharedResourceLocalizer?["SavedAppChangesText"]);
                }
                else
                {
                    ToastService?.ShowError(FESharedResourceLocalizer?["SavedAppChangesFailedText"]);
                    DorneNoLogger?.LogErrorMessage(response.ToString());
                }
            }

            // The awaits above use ConfigureAwait(false), so the re-render is dispatched through
            // InvokeAsync.
            await InvokeAsync(() =>
            {
                StateHasChanged();
            }).ConfigureAwait(false);
        }

		private async Task GetGroupNamesAsync()
		{
            try
            {
                await AuthenticationStateTask.ConfigureAwait(false);
                var tokenResult = await TokenProvider!.RequestAccessToken().ConfigureAwait(false);

                if (tokenResult.TryGetToken(out _))
                {
                    var scopesList = new List<string>
                    {
                        "https://graph.microsoft.com/User.Read",
                        "https://graph.microsoft.com/Group.Read.All"
                    };
                    // Scopes are set on the Graph provider before any Graph call so the group
                    // reads use them.
                    GraphAuthenticationProvider!.Scopes = scopesList;

                    try
                    {
                        // An empty or null id skips the lookup and leaves the current selection in
                        // place.
                        if (string.IsNullOrEmpty(App!.InstallGroupId) == false)
                        {
                            var group = await GraphServiceClient!.Groups[App.InstallGroupId].GetAsync().ConfigureAwait(false);

                            if(group != null)
                            {
                                SelectedInstallGroup = group;
                            }
                        }

                        if (string.IsNullOrEmpty(App!.RemoveGroupId) == false)
                        {
                            var group = await GraphServiceClient!.Groups[App.RemoveGroupId].GetAsync().ConfigureAwait(false);

                            if (group != null)
                            {
                                SelectedRemoveGroup = group;
                            }
                        }
                        
                        // The re-render happens only after both lookups succeed; Graph errors are
                        // logged below without a re-render.
                        await InvokeAsync(() =>
                        {
                            StateHasChanged();
                        }).ConfigureAwait(false);
                    }
                    catch (ServiceException ex)
                    {
                        DorneNoLogger?.LogErrorMessage(ex, ex.Message);
                    }
                    catch (ODataError ex)
                    {
                        DorneNoLogger?.LogErrorMessage(ex, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                DorneNoLogger.LogErrorMessage(ex, ex.Message);
            }
        }
    }
}
