/*
 * Renders the body of a dialog that edits an EditDeviceDto: a location picker and four text
 * fields. Each one writes its value straight back into Content.Device as the user edits, so code
 * holding the same EditDeviceDto sees the changes. The caption-plus-textbox pairs come from
 * AddTextField. Each call uses twelve consecutive sequence numbers from its base, and one markup
 * separator takes the next number. That is why the bases step by thirteen: 15, 28, 41 and 54.
 */
using System.Linq.Expressions;
using DorneNo.Common.Entities;
using DorneNo.FE.Shared.Dto;
using DorneNo.FE.Client.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;
using DorneNo.Common.Services;
using Newtonsoft.Json;

namespace DorneNo.FE.Client.Pages.Components;

public class EditDeviceDialog : ClientComponentBase, IDialogContentComponent<EditDeviceDto>
{
    [Parameter] public EditDeviceDto Content { get; set; }
    [CascadingParameter] public FluentDialog Dialog { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentSelect<LocationEntity>>(0);
        // Content, its LocationData and its Locations are dereferenced without checks, so they
        // must be set before the first render. The options are sorted by DisplayName again on
        // every render.
        builder.AddComponentParameter(1, "Items", Content.LocationData.Locations.OrderBy(i => i.DisplayName));
        builder.AddComponentParameter(2, "Appearance", (Appearance?)Appearance.Filled);
        builder.AddComponentParameter(3, "Height", "fit-content");
        builder.AddComponentParameter(4, "OptionValue", (Func<LocationEntity, string>)(i => i.RowKey));
        // Options are keyed by RowKey, so the option shown as selected is the one whose RowKey
        // equals Device.LocationRowKey.
        builder.AddComponentParameter(5, "Value", Content.Device.LocationRowKey);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Content.Device.LocationRowKey = value));
        // Each option shows a neutral location icon in the indicator slot, followed by the
        // location's display name.
        builder.AddAttribute(7, "OptionTemplate", (RenderFragment<LocationEntity>)(locationOption => option =>
        {
            option.OpenComponent<FluentIcon<Icons.Regular.Size16.Location>>(8);
            option.AddComponentParameter(9, "Value", new Icons.Regular.Size16.Location());
            option.AddComponentParameter(10, "Color", (Color?)Color.Neutral);
            option.AddComponentParameter(11, "Slot", "indicator");
            option.CloseComponent();
            option.AddMarkupContent(12, "\n        ");
            option.AddContent(13, locationOption.DisplayName);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n\n");

        AddTextField(builder, 15, "Asset Tag", "######",
            Content.Device.AssetTag, value => Content.Device.AssetTag = value, () => Content.Device.AssetTag);
        builder.AddMarkupContent(27, "\n\n");

        AddTextField(builder, 28, "Assigned Name", "DEVICENAME",
            Content.Device.AssignedDeviceName, value => Content.Device.AssignedDeviceName = value, () => Content.Device.AssignedDeviceName);
        builder.AddMarkupContent(40, "\n\n");

        AddTextField(builder, 41, "Assigned Room", "ROOM #",
            Content.Device.AssignedRoom, value => Content.Device.AssignedRoom = value, () => Content.Device.AssignedRoom);
        builder.AddMarkupContent(53, "\n\n");

        AddTextField(builder, 54, "Assigned Custom Grouping Value", "ADMIN-FINANCE",
            Content.Device.AssignedCustomGroupingValue, value => Content.Device.AssignedCustomGroupingValue = value, () => Content.Device.AssignedCustomGroupingValue);
        builder.AddMarkupContent(66, "\n");

        builder.OpenComponent<FluentLabel>(67);
        builder.AddComponentParameter(68, "Color", (Color?)Color.Info);
        // The help text comes from the localizer by key, and its result is cast to string for
        // display.
        builder.AddAttribute(69, "ChildContent", (RenderFragment)(label =>
            label.AddContent(70, (string)FESharedResourceLocalizer?["EnableAadExtensionAttributeUsedForCustomDeviceGroupsHelpText"])));
        builder.CloseComponent();
    }

    private void AddTextField(RenderTreeBuilder builder, int sequence, string caption, string placeholder,
        string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenComponent<FluentLabel>(sequence);
        builder.AddComponentParameter(sequence + 1, "Weight", FontWeight.Bold);
        builder.AddComponentParameter(sequence + 2, "Style", "padding-top: 15px;");
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(label => label.AddContent(sequence + 4, caption)));
        builder.CloseComponent();
        builder.AddMarkupContent(sequence + 5, "\n");
        builder.OpenComponent<FluentTextField>(sequence + 6);
        builder.AddComponentParameter(sequence + 7, "Style", "width: 100%;");
        builder.AddComponentParameter(sequence + 8, "Placeholder", placeholder);
        builder.AddComponentParameter(sequence + 9, "Value", value);
        // Creating the callback with this as receiver makes the component re-render after each
        // change, so the new value flows back in through value.
        builder.AddComponentParameter(sequence + 10, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(sequence + 11, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }
}
