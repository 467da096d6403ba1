/*
 * Loads, shows and saves integration settings for asset management systems and enrollment
 * profiles. On the first successful parameter set it requests an access token, fetches both lists
 * from the host API, sorts each into a list that starts with a placeholder entry, and picks the
 * initial selections. Selection handlers swap the selected entity. The two save methods PATCH the
 * selected entity back and replace it in its list with the copy the server returns. The Show flags
 * work out which system-specific section applies from the selected system's SystemName.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.FluentUI.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using System.Net.Http.Json;

namespace DorneNo.FE.Client.ConfigTabs;

public partial class IntegrationsTab : ClientComponentBase
{
    /// <summary>
    /// Set only when both GETs in OnParametersSetAsync return a body. While it is false, every
    /// parameter set repeats the load, including after a failed token request or an exception.
    /// </summary>
    private bool isDataLoaded = false;

    /// <summary>
    /// Each Show flag compares SystemName by exact, case-sensitive string equality, so at most one
    /// of them is true for a given selection, and a null SelectedSystem makes all of them false.
    /// </summary>
    private bool ShowSql
    {
        get
        {
            return SelectedSystem?.SystemName == "sql";
        }
    }

    private bool ShowExcel
    {
        get
        {
            return SelectedSystem?.SystemName == "excel";
        }
    }

    private bool ShowEbase
    {
        get
        {
            return SelectedSystem?.SystemName == "ebase";
        }
    }
    
    private bool ShowTopdesk
    {
        get
        {
            return SelectedSystem?.SystemName == "topdesk";
        }
    }

    private bool ShowElrono
    {
        get
        {
            return SelectedSystem?.SystemName == "elrono";
        }
    }

    private bool ShowIntune
    {
        get
        {
            return SelectedSystem?.SystemName == "intune";
        }
    }

    /// <summary>
    /// Starts with one placeholder entry whose RowKey is "none". The load clears it once the server
    /// returns at least one profile, so it remains only when there are none.
    /// </summary>
    private List<EnrollmentProfileEntity> EnrollmentProfileMappings { get; set; } = [new EnrollmentProfileEntity()
    {
        RowKey = "none",
        PartitionKey = "none",
        Name = "Select a profile...",
        Description = "",
        DeviceNameFormat = ""
    }];

    /// <summary>
    /// Initial selection before loading. It is replaced by the first sorted profile when profiles
    /// arrive, and by the server's copy after each successful save.
    /// </summary>
    private EnrollmentProfileEntity SelectedEnrollmentProfile { get; set; } = new EnrollmentProfileEntity()
    {
        RowKey = "none",
        PartitionKey = "none",
        Name = "Select a profile...",
        Description = "",
        DeviceNameFormat = ""
    };

    /// <summary>
    /// Unlike the profile list, the placeholder stays at index 0 after loading and the fetched
    /// systems are appended after it, so the first entry is the fallback for both the selection and
    /// the naming-authority lookups.
    /// </summary>
    private List<AssetMgmtSystemEntity> AssetMgmtSystems { get; set; } = [new AssetMgmtSystemEntity()
    {
        RowKey = "none",
        PartitionKey = "none",
        DisplayName = "Select a system...",
        ApiUrl = "",
        ApiToken = "",
        ApiUsername = "",
        AutoCreateMissingDeviceGroups = false,
        AutoCreateMissingLocations = false,
        AssetTagFieldName = ""
    }];

    private AssetMgmtSystemEntity SelectedSystem { get; set; } = new AssetMgmtSystemEntity()
    {
        RowKey = "none",
        PartitionKey = "none",
        DisplayName = "Select a system...",
        ApiUrl = "",
        ApiToken = "",
        ApiUsername = "",
        AutoCreateMissingDeviceGroups = false,
        AutoCreateMissingLocations = false,
        AssetTagFieldName = ""
    };

    /// <summary>
    /// Holds either the RowKey of an AssetMgmtSystems entry or the first entry's RowKey, so the
    /// SelectedNamingAuthority lookup finds a matching element.
    /// </summary>
    private string SelectedNamingAuthorityRowKey { get; set; } = "none";

    private AssetMgmtSystemEntity SelectedNamingAuthority
    {
        get
        {
            // First throws InvalidOperationException when no entry has this key, so the key must
            // be kept in step with the list.
            return AssetMgmtSystems.First(i => i.RowKey == SelectedNamingAuthorityRowKey);
        }
    }

    protected override async Task OnParametersSetAsync()
    {
        if (!isDataLoaded)
        {
            try
            {
                // The authentication state is awaited before a token is requested, and its value
                // is discarded.
                _ = await AuthenticationStateTask.ConfigureAwait(false);

                AccessTokenResult result = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
                // If no token is available, nothing is fetched and isDataLoaded stays false, so
                // the load is tried again on the next parameter set.
                if (result.TryGetToken(out AccessToken _))
                {
                    if (AuthenticatedHostClient != null)
                    {
                        bool gotAssetData = false;
                        bool gotProfileData = false;

                        // GetFromJsonAsync throws on a non-success status, which lands in the
                        // catch below and skips the profile request. Null here means the body
                        // itself was JSON null.
                        AssetMgmtDataDto? assetMgmtData = await AuthenticatedHostClient.GetFromJsonAsync<AssetMgmtDataDto>("integrations/assetmgmt").ConfigureAwait(false);
                        if (assetMgmtData != null)
                        {
                            DorneNoLogger.LogInformationMessage($"Got {assetMgmtData.Systems.Count} systems");
                            if (assetMgmtData.Systems.Count > 0)
                            {
                                AssetMgmtSystems.AddRange(assetMgmtData.Systems.OrderBy(i => i.DisplayName));
                                // Picks the first system with IsEnabled true in list order, else
                                // the first entry. For example, fetched Beta (enabled) and Alpha
                                // (disabled) sort to [placeholder, Alpha, Beta], so Beta is
                                // selected.
                                SelectedSystem = AssetMgmtSystems.Where(i => i.IsEnabled).FirstOrDefault() ?? AssetMgmtSystems.First();
                            }

                            // The server's naming authority is used only if its RowKey matches a
                            // loaded entry; otherwise the key falls back to the first entry's
                            // RowKey.
                            if (assetMgmtData.NamingAuthority != null)
                            {
                                SelectedNamingAuthorityRowKey = AssetMgmtSystems.Where(i => i.RowKey == assetMgmtData.NamingAuthority.RowKey)?.FirstOrDefault()?.RowKey ?? AssetMgmtSystems.First().RowKey;
                            }
                            else
                            {
                                // Without a server value, the key stored in the shared State
                                // configuration is matched instead, again falling back to the
                                // first entry.
                                SelectedNamingAuthorityRowKey = AssetMgmtSystems.Where(i => State.Configuration.NamingAuthorityAssetMgmtSystemRowKey == i.RowKey)?.FirstOrDefault()?.RowKey ?? AssetMgmtSystems.First().RowKey;
                            }

                            gotAssetData = true;
                        }
                        else
                        {
                            DorneNoLogger.LogWarningMessage("No management data");
                        }

                        // Runs even when the asset request returned null, so one load can fill the
                        // profiles without marking loading as done.
                        EnrollmentProfilesDataDto? profilesData = await AuthenticatedHostClient.GetFromJsonAsync<EnrollmentProfilesDataDto>("integrations/enrollmentprofiles").ConfigureAwait(false);
                        if (profilesData != null)
                        {
                            DorneNoLogger.LogInformationMessage($"Got {profilesData.EnrollmentProfiles.Count} profiles");
                            if (profilesData.EnrollmentProfiles.Count > 0)
                            {
                                EnrollmentProfileMappings.Clear();
                                EnrollmentProfileMappings.AddRange(profilesData.EnrollmentProfiles.OrderBy(i => i.Name));
                                // The placeholder was cleared, so after sorting by Name the
                                // alphabetically first profile becomes the selection.
                                SelectedEnrollmentProfile = EnrollmentProfileMappings.First();
                            }

                            gotProfileData = true;
                        }
                        else
                        {
                            DorneNoLogger.LogWarningMessage("No profile data");
                        }

                        // Both requests must return a body before loading counts as done. If
                        // either comes back null, the next parameter set runs the whole load
                        // again, including the AssetMgmtSystems.AddRange append above.
                        isDataLoaded = gotAssetData && gotProfileData;
                        if (isDataLoaded)
                        {
                            // InvokeAsync routes the re-render through the component's dispatcher,
                            // since the awaits above used ConfigureAwait(false).
                            await InvokeAsync(StateHasChanged).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. isDataLoaded keeps its false value, so the next
                // parameter set retries the load.
                DorneNoLogger.LogErrorMessage(ex, ex.Message);
            }
        }
    }

    protected async Task SaveEnrollmentProfileAsync()
    {
        // A missing auth state or token provider ends the save with an error toast before any
        // request. A failed token request or a null client later ends it silently, though the
        // component still re-renders.
        if (AuthenticationStateTask == null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Authentication state is null");
            return;
        }

        if (TokenProvider == null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Token Provider is null");
            return;
        }

        _ = await AuthenticationStateTask.ConfigureAwait(false);

        AccessTokenResult result = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        if (result.TryGetToken(out AccessToken _))
        {
            if (AuthenticatedHostClient != null)
            {
                // The whole selected profile object is serialized as the PATCH body.
                HttpResponseMessage httpResponseMessage = await AuthenticatedHostClient.PatchAsJsonAsync("integrations/enrollmentprofiles", SelectedEnrollmentProfile).ConfigureAwait(false);
                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    // Retrieve the data from the response body
                    EnrollmentProfileEntity? enrollmentProfile = await httpResponseMessage.Content.ReadFromJsonAsync<EnrollmentProfileEntity>().ConfigureAwait(false);
                    // A success status with a null body leaves the selection as it is but still
                    // shows the success toast.
                    if (enrollmentProfile != null)
                    {
                        // The server's copy replaces the selection and its entry in
                        // EnrollmentProfileMappings, so the dropdown keeps it selected.
                        EnrollmentProfileMappings[EnrollmentProfileMappings.IndexOf(SelectedEnrollmentProfile)] = enrollmentProfile;
                        SelectedEnrollmentProfile = enrollmentProfile;
                    }
                    ToastService?.ShowSuccess("Enrollment Profile changes saved!");
                }
                else
                {
                    // HttpResponseMessage.ToString gives the status code, reason phrase and
                    // headers, not the response body.
                    ToastService?.ShowError("Failed to save changes! " + httpResponseMessage.ToString());
                    DorneNoLogger.LogWarningMessage(httpResponseMessage.ToString());
                }
            }
        }

        await InvokeAsync(StateHasChanged).ConfigureAwait(false);
    }

    protected async Task SaveAssetSystemAsync()
    {
        if (AuthenticationStateTask == null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Authentication state is null");
            return;
        }

        if (TokenProvider == null)
        {
            ToastService?.ShowError("Failed to save changes!");
            DorneNoLogger.LogErrorMessage("Failed to save changes! Token Provider is null");
            return;
        }

        _ = await AuthenticationStateTask.ConfigureAwait(false);

        AccessTokenResult result = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        if (result.TryGetToken(out AccessToken _))
        {
            if (AuthenticatedHostClient != null)
            {
                // Same flow as the profile save, against the asset management endpoint with
                // SelectedSystem as the body.
                HttpResponseMessage httpResponseMessage = await AuthenticatedHostClient.PatchAsJsonAsync("integrations/assetmgmt", SelectedSystem).ConfigureAwait(false);
                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    // Retrieve the data from the response body
                    AssetMgmtSystemEntity? savedSystem = await httpResponseMessage.Content.ReadFromJsonAsync<AssetMgmtSystemEntity>().ConfigureAwait(false);
                    if (savedSystem != null)
                    {
                        // The returned system replaces SelectedSystem and its entry in
                        // AssetMgmtSystems, so both dropdowns hold the saved object.
                        AssetMgmtSystems[AssetMgmtSystems.IndexOf(SelectedSystem)] = savedSystem;
                        SelectedSystem = savedSystem;
                    }
                    ToastService?.ShowSuccess("Asset System changes saved!");
                }
                else
                {
                    ToastService?.ShowError("Failed to save changes! " + httpResponseMessage.ToString());
                    DorneNoLogger.LogWarningMessage(httpResponseMessage.ToString());
                }
            }
        }

        await InvokeAsync(StateHasChanged).ConfigureAwait(false);
    }

    /// <summary>
    /// Only swaps the reference. The Show flags follow because they read SelectedSystem on each
    /// render.
    /// </summary>
    private async Task SelectedAssetSystemChanged(AssetMgmtSystemEntity assetSystemEntity)
    {
        SelectedSystem = assetSystemEntity;
        
        await InvokeAsync(StateHasChanged).ConfigureAwait(false);
    }

    private async Task SelectedNamingSystemChanged(AssetMgmtSystemEntity namingAuthority)
    {
        // Writes the choice into the shared State configuration, not into
        // SelectedNamingAuthorityRowKey, which is what the SelectedNamingAuthority getter reads.
        // The load falls back to this configuration value when the server sends no naming
        // authority.
        State.Configuration.NamingAuthorityAssetMgmtSystemRowKey = namingAuthority.RowKey;
        await InvokeAsync(StateHasChanged).ConfigureAwait(false);
    }

    private async Task SelectedEnrollmentProfileChanged(EnrollmentProfileEntity enrollmentProfile)
    {
        // Keeps the exact instance passed in, so a later save looks up that same instance in
        // EnrollmentProfileMappings to replace it.
        SelectedEnrollmentProfile = enrollmentProfile;

        await InvokeAsync(StateHasChanged).ConfigureAwait(false);
    }
}
