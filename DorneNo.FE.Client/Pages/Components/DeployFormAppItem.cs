/*
 * Renders one app as a horizontal row in a deploy form: artwork on the left, a growing middle
 * column with name, publisher, price, remaining licenses and badges, and a right column with one
 * add or remove button. The render tree is built by hand: BuildRenderTree opens the outer stack
 * and hands BuildRow as its child content, and BuildRow in turn delegates to BuildDetails,
 * BuildPriceAndLicenses, BuildBadges and BuildActions. Clicking the button passes App back to the
 * parent through SelectApp or DeselectApp; the component keeps no state of its own beyond its
 * parameters.
 */
using Lumagate.Data.TableStorage;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;

using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;

namespace DorneNo.FE.Client.Pages.Components;
public class DeployFormAppItem : ClientComponentBase
{
    /// <summary>
    /// The app shown in the row; every section reads from it, and it is the value handed to both
    /// callbacks.
    /// </summary>
    [Parameter] public required AppEntity App { get; set; }
    [Parameter] public required AppTokenEntity AppToken { get; set; }
    /// <summary>
    /// Assignments for possibly many apps; BuildBadges filters them by App.RowKey, so the parent
    /// can pass one shared list to every row.
    /// </summary>
    [Parameter] public required List<AppTagAssignmentEntity> AppTagAssignments { get; set; } = new();
    [Parameter] public required List<AppTagEntity> AppTags { get; set; } = new();
    /// <summary>
    /// When true the row shows a remove button wired to DeselectApp; otherwise it shows an add
    /// button wired to SelectApp.
    /// </summary>
    [Parameter] public bool IsDeselect { get; set; }
    [Parameter] public required EventCallback<AppEntity> SelectApp { get; set; }
    [Parameter] public required EventCallback<AppEntity> DeselectApp { get; set; }

    /// <summary>
    /// Sequence numbers are literal and unique per position across all the builder methods (0–89),
    /// so Blazor's diff can match frames between renders; keep each one fixed when editing and pick
    /// unused numbers for new frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(2, "Width", "100%");
        builder.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Start);
        builder.AddComponentParameter(4, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(5, "Wrap", false);
        builder.AddComponentParameter(6, "Style", "border-top: 1px; height: 100px");
        // A RenderFragment is passed with AddAttribute rather than AddComponentParameter; the
        // child methods run inside FluentStack's own render.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildRow);
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits three sibling stacks in order: icon, details and actions; the markup strings between
    /// them are whitespace text nodes only.
    /// </summary>
    private void BuildRow(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentStack>(8);
        builder.AddComponentParameter(9, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(10, "HorizontalAlignment", HorizontalAlignment.Left);
        builder.AddComponentParameter(11, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(12, "HorizontalGap", (int?)2);
        builder.AddComponentParameter(13, "Style", "max-width: min-content;");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(iconBuilder =>
        {
            iconBuilder.OpenComponent<FluentIcon<IconFromImage>>(15);
            iconBuilder.AddComponentParameter(16, "Value", Icon.FromImageUrl(App.ArtworkUrl));
            iconBuilder.AddComponentParameter(17, "Style", "height: 80px; width: 80px;");
            iconBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\n    ");

        builder.OpenComponent<FluentStack>(19);
        builder.AddComponentParameter(20, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(21, "HorizontalAlignment", HorizontalAlignment.Left);
        builder.AddComponentParameter(22, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(23, "HorizontalGap", (int?)0);
        builder.AddComponentParameter(24, "VerticalGap", (int?)0);
        builder.AddComponentParameter(25, "Wrap", true);
        builder.AddComponentParameter(26, "Width", "fit-content");
        // flex-grow lets the details column take the leftover width so the actions column is
        // pushed to the right edge.
        builder.AddComponentParameter(27, "Style", "flex-grow: 1;");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)BuildDetails);
        builder.CloseComponent();
        builder.AddMarkupContent(74, "\n    ");

        builder.OpenComponent<FluentStack>(75);
        builder.AddComponentParameter(76, "Orientation", Orientation.Vertical);
        builder.AddComponentParameter(77, "HorizontalAlignment", HorizontalAlignment.Right);
        builder.AddComponentParameter(78, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(79, "HorizontalGap", (int?)0);
        builder.AddComponentParameter(80, "Wrap", true);
        builder.AddComponentParameter(81, "Width", "fit-content");
        builder.AddComponentParameter(82, "Style", "margin-right: 12px");
        builder.AddAttribute(83, "ChildContent", (RenderFragment)BuildActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Stacks four rows vertically: display name, publisher, price and licenses, then badges.
    /// </summary>
    private void BuildDetails(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentLabel>(29);
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(31, App.DisplayName)));
        builder.CloseComponent();
        builder.AddMarkupContent(32, "\n        ");

        builder.OpenComponent<FluentLabel>(33);
        builder.AddComponentParameter(34, "Color", (Color?)Color.Info);
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(36, App.Publisher)));
        builder.CloseComponent();
        builder.AddMarkupContent(37, "\n        ");

        builder.OpenComponent<FluentStack>(38);
        builder.AddComponentParameter(39, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(40, "VerticalGap", (int?)0);
        builder.AddAttribute(41, "ChildContent", (RenderFragment)BuildPriceAndLicenses);
        builder.CloseComponent();
        builder.AddMarkupContent(53, "\n        ");

        builder.OpenComponent<FluentStack>(54);
        builder.AddComponentParameter(55, "Orientation", Orientation.Horizontal);
        builder.AddComponentParameter(56, "VerticalAlignment", VerticalAlignment.Top);
        builder.AddAttribute(57, "ChildContent", (RenderFragment)BuildBadges);
        builder.CloseComponent();
    }

    private void BuildPriceAndLicenses(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentLabel>(42);
        builder.AddComponentParameter(43, "Color", (Color?)Color.Info);
        // A null Price renders as zero; "C" formats with the current culture's currency, e.g. 4.5
        // becomes "$4.50" under en-US.
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(labelBuilder => labelBuilder.AddContent(45, App.Price.GetValueOrDefault().ToString("C"))));
        builder.CloseComponent();
        builder.AddMarkupContent(46, "\n            ");

        // Only values above one keep the info color: with 10 licenses and 9 used, 1 remains and
        // the label turns to warning, as do 0 and negative results.
        var availableLicenses = App.LicenseCount - App.LicenseCountUsed;
        builder.OpenComponent<FluentLabel>(47);
        builder.AddComponentParameter(48, "Color", (Color?)(availableLicenses > 1 ? Color.Info : Color.Warning));
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(labelBuilder =>
        {
            labelBuilder.AddContent(50, App.LicenseCount - App.LicenseCountUsed);
            labelBuilder.AddContent(51, " ");
            // The null-conditional means that with no localizer the text is null and only the
            // count and a space are emitted.
            labelBuilder.AddContent(52, (string?)FESharedResourceLocalizer?["AvailableLicensesText"]);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits the platform badge first, then optional icons and badges in a fixed order, so their
    /// sequence numbers stay in ascending position.
    /// </summary>
    private void BuildBadges(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentBadge>(58);
        builder.AddComponentParameter(59, "Appearance", (Appearance?)Appearance.Neutral);
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(badgeBuilder => badgeBuilder.AddContent(61, App.Platform)));
        builder.CloseComponent();

        // The warning triangle marks apps needing approval; the money icon below marks apps
        // needing a billing code; each appears only when its flag is true.
        if (App.RequiresApproval)
        {
            builder.OpenComponent<FluentIcon<Icon>>(62);
            builder.AddComponentParameter(63, "Value", new Icons.Regular.Size16.Triangle().WithColor(Color.Warning));
            builder.CloseComponent();
        }

        if (App.RequiresBillingCode)
        {
            builder.OpenComponent<FluentIcon<Icon>>(64);
            builder.AddComponentParameter(65, "Value", new Icons.Regular.Size16.Money().WithColor(Color.Success));
            builder.CloseComponent();
        }

        // The token badge is skipped when no token is bound, so a row without one still renders.
        if (AppToken is not null)
        {
            builder.OpenComponent<FluentBadge>(66);
            builder.AddComponentParameter(67, "Appearance", (Appearance?)Appearance.Neutral);
            builder.AddAttribute(68, "ChildContent", (RenderFragment)(badgeBuilder => badgeBuilder.AddContent(69, AppToken.DisplayName)));
            builder.CloseComponent();
        }

        // For each assignment of this app, the tag is found by a linear search of AppTags; an
        // assignment whose tag is absent is skipped, and duplicate assignments show duplicate
        // badges.
        foreach (var appTagAssignment in AppTagAssignments.Where(i => i.AppRowKey == App.RowKey))
        {
            var matchingAppTag = AppTags.FirstOrDefault(i => i.RowKey == appTagAssignment.TagRowKey);
            if (matchingAppTag is null)
            {
                continue;
            }

            // Every iteration reuses sequence numbers 70–73, which Blazor allows for frames
            // produced inside a loop.
            builder.OpenComponent<FluentBadge>(70);
            builder.AddComponentParameter(71, "Appearance", (Appearance?)Appearance.Neutral);
            builder.AddAttribute(72, "ChildContent", (RenderFragment)(badgeBuilder => badgeBuilder.AddContent(73, matchingAppTag.DisplayName)));
            builder.CloseComponent();
        }
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        // The early return keeps exactly one button in the actions column.
        if (IsDeselect)
        {
            builder.OpenComponent<FluentButton>(84);
            builder.AddComponentParameter(85, "IconEnd", new Icons.Regular.Size24.Subtract().WithColor(Color.Accent));
            // Creating the callback with this as receiver lets the component re-render after the
            // click is handled.
            builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeselectApp.InvokeAsync(App)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<FluentButton>(87);
        builder.AddComponentParameter(88, "IconEnd", new Icons.Regular.Size24.Add().WithColor(Color.Accent));
        builder.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectApp.InvokeAsync(App)));
        builder.CloseComponent();
    }
}
