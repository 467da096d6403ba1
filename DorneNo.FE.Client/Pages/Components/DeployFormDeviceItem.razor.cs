/*
 * Renders one device as a horizontal row of a deployment form, built directly with
 * RenderTreeBuilder calls instead of markup. BuildRenderTree opens the outer stack and passes
 * RenderRow as its content. RenderRow lays out three stacks. RenderDetails fills the middle one
 * with name, serial number, resolved location and a badge strip from RenderBadges. RenderActions
 * fills the right one with a single add or subtract button that raises SelectDevice or
 * DeselectDevice with the current Device, so the parent keeps the selection state.
 */
using System.Linq;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;

namespace DorneNo.FE.Client.Pages.Components;

public class DeployFormDeviceItem : ClientComponentBase
{
    [Parameter]
    public DeviceItemDto Device { get; set; } = new();
    [Parameter]
    public LocationDataDto LocationData { get; set; } = new();
    [Parameter]
    public bool IsDeselect { get; set; } = false;
    [Parameter]
    public List<DeviceGroupAssignmentEntity> DeviceGroupAssignments { get; set; } = new();
    [Parameter]
    public List<DeviceGroupEntity> DeviceGroups { get; set; } = new();
    [Parameter]
    public EventCallback<DeviceItemDto> SelectDevice { get; set; }
    [Parameter]
    public EventCallback<DeviceItemDto> DeselectDevice { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "Width", "100%");
        builder.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Start);
        builder.AddComponentParameter(4, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(5, "Wrap", false);
        builder.AddComponentParameter(6, "Style", "border-top: 1px; height: 100px");
        // Each RenderFragment has its own frame list, so RenderRow and the other fragments restart
        // their sequence numbers at 0 without clashing with this method's numbers.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderRow);
        builder.CloseComponent();
    }

    private void RenderRow(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(2, "HorizontalAlignment", HorizontalAlignment.Left);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(4, "HorizontalGap", (int?)2);
        builder.AddComponentParameter(5, "Wrap", true);
        builder.AddComponentParameter(6, "Width", "fit-content");
        builder.CloseComponent();

        // Sequence numbers keep counting across sibling components so the renderer's diff can
        // match each stack to the same stack on the next render.
        builder.OpenComponent<FluentStack>(7);
        builder.AddComponentParameter(8, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(9, "HorizontalAlignment", HorizontalAlignment.Left);
        builder.AddComponentParameter(10, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(11, "HorizontalGap", (int?)0);
        builder.AddComponentParameter(12, "VerticalGap", (int?)0);
        builder.AddComponentParameter(13, "Wrap", true);
        builder.AddComponentParameter(14, "Width", "fit-content");
        // Growing this column takes the spare width, which pushes the actions column to the right
        // edge of the row.
        builder.AddComponentParameter(15, "Style", "flex-grow: 1;");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)RenderDetails);
        builder.CloseComponent();

        builder.OpenComponent<FluentStack>(17);
        builder.AddComponentParameter(18, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(19, "HorizontalAlignment", HorizontalAlignment.Right);
        builder.AddComponentParameter(20, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(21, "HorizontalGap", (int?)0);
        builder.AddComponentParameter(22, "Wrap", true);
        builder.AddComponentParameter(23, "Width", "fit-content");
        builder.AddComponentParameter(24, "Style", "margin-right: 12px");
        builder.AddAttribute(25, "ChildContent", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderDetails(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentLabel>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(content => RenderField(content, Text("NameHeader"), Device.DisplayName)));
        builder.CloseComponent();

        builder.OpenComponent<FluentLabel>(2);
        builder.AddComponentParameter(3, "Color", (Color?)Color.Info);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => RenderField(content, Text("SerialNumberHeader"), Device.SerialNumber)));
        builder.CloseComponent();

        builder.OpenComponent<FluentLabel>(5);
        builder.AddComponentParameter(6, "Color", (Color?)Color.Info);
        // The first location in list order that matches either key wins; for example, with
        // LocationRowKey "A", a location {RowKey "B", ShortCode equal to Device.LocationShortCode}
        // listed before {RowKey "A"} is the one shown. If nothing matches, the value is null and
        // nothing follows the ": ".
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => RenderField(content, Text("LocationCodeText"),
            LocationData.Locations.FirstOrDefault(i => i.RowKey == Device.LocationRowKey || i.ShortCode == Device.LocationShortCode)?.DisplayName)));
        builder.CloseComponent();

        builder.OpenComponent<FluentStack>(8);
        builder.AddComponentParameter(9, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(10, "VerticalAlignment", VerticalAlignment.Top);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderBadges);
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes the header in bold, then ": ", then the value; a null header or value adds no text,
    /// so the separator still appears.
    /// </summary>
    private static void RenderField(RenderTreeBuilder builder, string? header, string? value)
    {
        builder.OpenElement(0, "b");
        builder.AddContent(1, header);
        builder.CloseElement();
        builder.AddContent(2, ": ");
        builder.AddContent(3, value);
    }

    private void RenderBadges(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentBadge>(0);
        builder.AddComponentParameter(1, "Appearance", (Appearance?)Appearance.Neutral);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, Device.Platform)));
        builder.CloseComponent();

        // Sequence numbers 3 to 5 repeat on each pass, so the diff matches badges by position. For
        // example, assignments to G1, an unknown key and G3 yield badges for G1 and G3 only, and
        // duplicate assignments yield duplicate badges.
        foreach (var deviceGroupAssignment in DeviceGroupAssignments)
        {
            var matchingDeviceGroup = DeviceGroups.FirstOrDefault(i => i.RowKey == deviceGroupAssignment.GroupRowKey);
            if (matchingDeviceGroup != null)
            {
                builder.OpenComponent<FluentBadge>(3);
                builder.AddComponentParameter(4, "Appearance", (Appearance?)Appearance.Neutral);
                // matchingDeviceGroup is declared inside the loop, so each lambda captures its own
                // group and shows the right name.
                builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, matchingDeviceGroup.Name)));
                builder.CloseComponent();
            }
        }
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // The early return keeps this to exactly one button. The two branches use different
        // sequence numbers, so toggling IsDeselect replaces the button component instead of
        // reusing it.
        if (IsDeselect)
        {
            builder.OpenComponent<FluentButton>(0);
            builder.AddComponentParameter(1, "IconEnd", new Icons.Regular.Size24.Subtract().WithColor(Color.Accent));
            // Passing this as the receiver makes Blazor re-render this component after the
            // handler. If the parent bound no delegate, InvokeAsync simply completes.
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await DeselectDevice.InvokeAsync(Device)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<FluentButton>(3);
        builder.AddComponentParameter(4, "IconEnd", new Icons.Regular.Size24.Add().WithColor(Color.Accent));
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await SelectDevice.InvokeAsync(Device)));
        builder.CloseComponent();
    }

    /// <summary>
    /// When the localizer is null, this returns null and the field header renders empty.
    /// </summary>
    private string? Text(string key) => FESharedResourceLocalizer?[key];
}
