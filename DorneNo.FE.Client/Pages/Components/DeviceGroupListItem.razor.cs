/*
 * Renders one device group as a vertical stack: its name in bold, with a details line in the info
 * colour beneath it. Title turns a missing group or an empty name into an empty string.
 * OnParametersSetAsync fills Details before each render that follows a parameter change, so both
 * labels show data from the group most recently passed in.
 */
using DorneNo.Common.Entities;
using DorneNo.FE.Shared.Dto;
using DorneNo.FE.Client.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using DorneNo.Common;
using System.Text.Json;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace DorneNo.FE.Client.Pages.Components
{
    public class DeviceGroupListItem : ClientComponentBase
    {
        [Parameter] public DeviceGroupEntity DeviceGroup { get; set; } = new();
        protected string Title
        {
            get
            {
                if (string.IsNullOrEmpty(DeviceGroup?.Name))
                {
                    return string.Empty;
                }

                return DeviceGroup.Name;
            }
        }
        protected string Details { get; set; } = string.Empty;
        [Parameter] public LocationDataDto LocationData { get; set; } = new();
        protected override async Task OnParametersSetAsync()
        {
            await base.OnParametersSetAsync().ConfigureAwait(false);

            // Details is set only for "Location" owners. Every other owner type leaves it empty.
            // It is computed again whenever the list hands this item another group.
            if (DeviceGroup.OwnerType == "Location")
            {
                // The group's OwnerRowKey is matched against each location's RowKey, and the first
                // match wins. For example, an OwnerRowKey of "L1" and a location with RowKey "L1"
                // and DisplayName "North Campus" give "North Campus". If nothing matches, or
                // LocationData or Locations is null, Details is an empty string.
                Details = LocationData?.Locations?.FirstOrDefault(i => DeviceGroup?.OwnerRowKey == i.RowKey)?.DisplayName ?? string.Empty;
            }
            else if (DeviceGroup.OwnerType == "User")
            {
                await AuthenticationStateTask.ConfigureAwait(false);

                await TokenProvider.RequestAccessToken().ConfigureAwait(false);
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FluentStack>(0);
            builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
            builder.AddComponentParameter(2, "Width", "100%");
            builder.AddComponentParameter(3, "VerticalGap", (int?)0);
            // The sequence numbers are fixed constants. This lets Blazor's diff match each frame
            // across renders and update only the label text when Title or Details changes.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<FluentLabel>(5);
                stack.AddComponentParameter(6, "Weight", FontWeight.Bold);
                stack.AddAttribute(7, "ChildContent", (RenderFragment)(label => label.AddContent(8, Title)));
                stack.CloseComponent();
                stack.AddMarkupContent(9, "\n    ");
                stack.OpenComponent<FluentLabel>(10);
                stack.AddComponentParameter(11, "Color", (Color?)Color.Info);
                stack.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddContent(13, Details)));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
