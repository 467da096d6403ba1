/*
 * Renders the body of a Fluent UI dialog that edits a location's display name and short code as a
 * vertical stack of two text fields, each followed by an info-coloured help label. Each field
 * writes straight into the Content DTO's Location object, so edits land on the same
 * EditLocationDto instance the dialog was given. Placeholder and help texts come from the shared
 * resource localizer.
 */
using System;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;

namespace DorneNo.FE.Client.Pages.Components;

public class EditLocationDialog : ClientComponentBase, IDialogContentComponent<EditLocationDto>
{
    [Parameter]
    public EditLocationDto Content { get; set; } = default!;

    [CascadingParameter]
    public FluentDialog Dialog { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are hard-coded literals so the renderer's diff can match frames across
        // renders; keep them unique and increasing when adding elements.
        builder.OpenComponent<FluentStack>(0);
        builder.AddComponentParameter(1, "Orientation", Orientation.Vertical);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<FluentTextField>(3);
            stack.AddComponentParameter(4, "Style", "width: 100%;");
            stack.AddComponentParameter(5, "Placeholder", (string)FESharedResourceLocalizer?["DisplayNamePlaceholderText"]);
            stack.AddComponentParameter(6, "Value", Content.Location.DisplayName);
            // Passing this as the receiver re-renders the component after each edit, so Value
            // reflects the updated DisplayName.
            stack.AddComponentParameter(7, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => Content.Location.DisplayName = value));
            // Tells the field which model property it is bound to; Blazor input components use
            // this to identify the field for validation.
            stack.AddComponentParameter(8, "ValueExpression",
                (Expression<Func<string>>)(() => Content.Location.DisplayName));
            stack.CloseComponent();
            stack.AddMarkupContent(9, "\n    ");

            stack.OpenComponent<FluentLabel>(10);
            stack.AddComponentParameter(11, "Color", (Color?)Color.Info);
            stack.AddAttribute(12, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(13, (string)FESharedResourceLocalizer?["DisplayNameHelpText"]);
            }));
            stack.CloseComponent();
            stack.AddMarkupContent(14, "\n\n    ");

            stack.OpenComponent<FluentTextField>(15);
            stack.AddComponentParameter(16, "Style", "width: 100%;");
            stack.AddComponentParameter(17, "Placeholder", (string)FESharedResourceLocalizer?["ShortCodePlaceholderText"]);
            // Same binding pattern as the display-name field, here targeting ShortCode.
            stack.AddComponentParameter(18, "Value", Content.Location.ShortCode);
            stack.AddComponentParameter(19, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => Content.Location.ShortCode = value));
            stack.AddComponentParameter(20, "ValueExpression",
                (Expression<Func<string>>)(() => Content.Location.ShortCode));
            stack.CloseComponent();
            stack.AddMarkupContent(21, "\n    ");

            stack.OpenComponent<FluentLabel>(22);
            stack.AddComponentParameter(23, "Color", (Color?)Color.Info);
            stack.AddAttribute(24, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(25, (string)FESharedResourceLocalizer?["ShortCodeHelpText"]);
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
