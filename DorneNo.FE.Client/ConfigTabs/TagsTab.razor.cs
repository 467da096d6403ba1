/*
 * Drives a tag-management tab: on startup it loads app data from the "apps" endpoint, using the
 * anonymous client when no access token is available and the authenticated client otherwise. The
 * loaded AppData is the shared store that tag filtering, tag selection and the app search all read
 * from. Selecting a tag rebuilds SelectedItems from AppData's tag assignments, and
 * SaveTagAssignmentsAsync later turns SelectedItems back into assignments for SelectedAppTag.
 * Saving a tag or its assignments needs an access token, and only the authenticated client is used
 * for those calls.
 */
using Microsoft.FluentUI.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Client.Pages.Components;
using DorneNo.FE.Shared.Dto;

namespace DorneNo.FE.Client.ConfigTabs;

public partial class TagsTab : ClientComponentBase
{
    /// <summary>
    /// Performs initialization logic for the TagsTab component.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync().ConfigureAwait(false);

        // If either the authentication state task or the token provider is missing, loading stops
        // here, so AppData keeps its empty default and no re-render is requested.
        if (AuthenticationStateTask is null)
        {
            DorneNoLogger.LogDebugMessage("Authentication state task is null");
            return;
        }

        if (TokenProvider is null)
        {
            DorneNoLogger.LogDebugMessage("Token provider is null");
            return;
        }

        // The authentication state is awaited before a token is requested, and its result itself
        // is not used.
        await AuthenticationStateTask.ConfigureAwait(false);
        var accessTokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        // Both branches post the same request body to "apps"; they differ only in which client is
        // used, and that is chosen by whether a token could be obtained.
        if (!accessTokenResult.TryGetToken(out _))
        {
            if (AnonymousHostClient is not null)
            {
                // When State is null, the serial number is sent as null and the admin flag as
                // false.
                var response = await AnonymousHostClient.PostAsJsonAsync("apps", new AppDataRequestDto { CurrentDeviceSerialNumber = State?.CurrentDeviceSerial, IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false }).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var appData = await response.Content.ReadFromJsonAsync<AppDataDto>().ConfigureAwait(false);

                    // A null body leaves the previous AppData in place rather than clearing it.
                    if (appData is not null)
                    {
                        AppData = appData;
                    }
                }
                else
                {
                    // A failed load is only logged, so the tab renders with whatever AppData it
                    // already had.
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }
            }
        }
        else
        {
            if (AuthenticatedHostClient is not null)
            {
                var response = await AuthenticatedHostClient.PostAsJsonAsync("apps", new AppDataRequestDto { CurrentDeviceSerialNumber = State?.CurrentDeviceSerial, IsCurrentUserAdmin = State?.IsCurrentUserAdmin ?? false }).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var appData = await response.Content.ReadFromJsonAsync<AppDataDto>().ConfigureAwait(false);

                    if (appData is not null)
                    {
                        AppData = appData;
                    }
                }
                else
                {
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }
            }
        }

        // Because of ConfigureAwait(false), the continuation is not guaranteed to be on the
        // renderer's context, so StateHasChanged is dispatched through InvokeAsync.
        await InvokeAsync(() =>
        {
            StateHasChanged();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// SearchTerm get set
    /// </summary>
    protected string SearchTerm
    {
        get
        {
            return searchValue;
        }

        set
        {
            // Assigning the current value does nothing; a real change re-renders, which recomputes
            // FilteredAppTagItems and ViewCountText.
            if (value != searchValue)
            {
                searchValue = value;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Adds a new tag and selects it.
    /// </summary>
    private async Task AddNewTag()
    {
        // The new tag exists only in the local AppData until SaveTagAsync sends the selected tag
        // to the server.
        var appTag = new AppTagEntity();
        AppData.AppTags.Add(appTag);
        await SelectedAppTagOptionChanged(appTag).ConfigureAwait(false);
    }

    /// <summary>
    /// Selects a tag and loads the apps assigned to it.
    /// </summary>
    private async Task SelectedAppTagOptionChanged(AppTagEntity appTagEntity)
    {
        SelectedAppTag = appTagEntity;
        // For example, with tag RowKey "t1" and assignments (a1,t1), (a2,t1), (a3,t2), only a1 and
        // a2 match. Apps absent from AppData.Apps are skipped, and an app assigned twice is added
        // twice.
        var appTagAssignments = AppData.AppTagAssignments.Where(i => i.TagRowKey == appTagEntity.RowKey).ToList();
        var apps = new List<AppEntity>();
        foreach (var appTagAssignment in appTagAssignments)
        {
            apps.AddRange(AppData.Apps.Where(i => i.RowKey == appTagAssignment.AppRowKey));
        }

        // SelectedItems is replaced wholesale, and it is the list SaveTagAssignmentsAsync reads
        // from.
        SelectedItems = apps;
        await InvokeAsync(() =>
        {
            StateHasChanged();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Get count text.
    /// </summary>
    protected string ViewCountText => string.Format(System.Globalization.CultureInfo.CurrentCulture, FESharedResourceLocalizer?["Viewing"], FilteredAppTagItems.Count, AppData.AppTags.Count);

    /// <summary>
    /// Get filtered app tag items. Filters on search.
    /// </summary>
    protected List<AppTagEntity> FilteredAppTagItems
    {
        get
        {
            // A non-empty search drops tags with an empty DisplayName and matches
            // case-insensitively, so "net" finds both "Network" and "Internet". An empty search
            // returns every tag sorted by name.
            if (!string.IsNullOrEmpty(SearchTerm))
            {
                return AppData.AppTags.Where(i => !string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase)).OrderBy(i => i.DisplayName).ToList();
            }
            else
            {
                return AppData.AppTags.OrderBy(i => i.DisplayName).ToList();
            }
        }
    }

    /// <summary>
    /// Sends the whole SelectedAppTag with PATCH to "tags". If no token is obtained, nothing is
    /// sent and no toast is shown; the component only re-renders.
    /// </summary>
    protected async Task SaveTagAsync()
    {
        if (AuthenticationStateTask is null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Authentication state is null");
            return;
        }

        if (TokenProvider is null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Token Provider is null");
            return;
        }

        await AuthenticationStateTask.ConfigureAwait(false);

        var accessTokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        if (accessTokenResult.TryGetToken(out _))
        {
            if (AuthenticatedHostClient is not null)
            {
                var response = await AuthenticatedHostClient.PatchAsJsonAsync("tags", SelectedAppTag).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    ToastService?.ShowSuccess("Tag changes saved!");
                }
                else
                {
                    ToastService?.ShowError("Failed to save changes! " + response.ToString());
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }
            }
        }

        await InvokeAsync(() =>
        {
            StateHasChanged();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the selected tag's assignments by posting the tag together with one assignment per
    /// selected app. For example, apps a1 and a2 with tag t1 give (a1,t1) and (a2,t1), and an empty
    /// selection posts an empty list.
    /// </summary>
    protected async Task SaveTagAssignmentsAsync()
    {
        if (AuthenticationStateTask is null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Authentication state is null");
            return;
        }

        if (TokenProvider is null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Token Provider is null");
            return;
        }

        await AuthenticationStateTask.ConfigureAwait(false);

        var accessTokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        if (accessTokenResult.TryGetToken(out _))
        {
            if (AuthenticatedHostClient is not null)
            {
                var requestDto = new AppTagAssignmentsDto { AppTag = SelectedAppTag };
                var appTagAssignments = new List<AppTagAssignmentEntity>();
                foreach (var app in SelectedItems)
                {
                    appTagAssignments.Add(new AppTagAssignmentEntity(app.RowKey, SelectedAppTag.RowKey));
                }

                requestDto.AppTagAssignments = appTagAssignments;
                var response = await AuthenticatedHostClient.PostAsJsonAsync("apps/tagAssignments", requestDto).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    ToastService?.ShowSuccess("Tag assignment changes saved!");
                }
                else
                {
                    ToastService?.ShowError("Failed to save changes! " + response.ToString());
                    DorneNoLogger.LogWarningMessage(response.ToString());
                }
            }
        }

        await InvokeAsync(() =>
        {
            StateHasChanged();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the apps chosen for the selected tag; it starts empty and is read by
    /// SaveTagAssignmentsAsync.
    /// </summary>
    private IEnumerable<AppEntity> SelectedItems = Array.Empty<AppEntity>();

    private async Task OnSearchAsync(OptionsSearchEventArgs<AppEntity> e)
    {
        // Because && binds tighter than ||, each name is checked for emptiness before its own
        // Contains. An app therefore matches on either its English or its French name, so "cal"
        // finds one whose DisplayNameFr is "Calendrier". Results are ordered by DisplayName.
        e.Items =
            AppData.Apps
            .Where(i => !String.IsNullOrEmpty(i.DisplayName)
            && i.DisplayName.Contains(e.Text, StringComparison.OrdinalIgnoreCase)
            || !String.IsNullOrEmpty(i.DisplayNameFr)
            && i.DisplayNameFr.Contains(e.Text, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(i => i.DisplayName);
    }

    /// <summary>
    /// Until a tag is chosen or added, this placeholder with RowKey "none" is the selection.
    /// </summary>
    protected AppTagEntity SelectedAppTag { get; set; } = new AppTagEntity { RowKey = "none", DisplayName = string.Empty };

    /// <summary>
    /// Backing field for SearchTerm; an empty value means no filtering.
    /// </summary>
    private string searchValue = string.Empty;

    private LocationEntity SelectedLocation { get; set; } = new LocationEntity() { RowKey = "none", PartitionKey = "none", DisplayName = "Select a location..." };

    protected LocationDataDto LocationData { get; set; } = new LocationDataDto();

    /// <summary>
    /// Starts as an empty DTO, so the tag lists and counts read empty until OnInitializedAsync
    /// replaces it.
    /// </summary>
    protected AppDataDto AppData { get; set; } = new AppDataDto();
}
