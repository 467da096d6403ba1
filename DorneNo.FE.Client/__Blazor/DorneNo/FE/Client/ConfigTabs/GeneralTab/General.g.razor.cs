/*
 * Static helpers that each place one generic Fluent UI input component on a RenderTreeBuilder (a
 * radio, a select, an icon or an option): they open it, set its parameters by name and close it,
 * with C# inferring the type argument from the values passed in. The select helper has a twin that
 * only copies its arguments into out parameters. The option helpers take a TOption value only to
 * fix their type argument. Every value comes with a sequence number chosen by the caller.
 */
#pragma warning disable 1591

namespace __Blazor.DorneNo.FE.Client.ConfigTabs.GeneralTab
{
    #line hidden
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::System.Net.Http.Json;
    using global::Microsoft.AspNetCore.Components;
#nullable restore
#line 1 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using System.Net.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using System.Net.Http.Json;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components.Forms;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components.Routing;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using static Microsoft.AspNetCore.Components.Web.RenderMode;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.AspNetCore.Components.Authorization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using Microsoft.FluentUI.AspNetCore.Components;

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client;

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.MyServices;

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using System.Text.Json;

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.Layout;

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.Dialogs;

#line default
#line hidden
#nullable disable
#nullable restore
#line 14 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.Components;

#line default
#line hidden
#nullable disable
#nullable restore
#line 15 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.Layout.MainLayoutComponents;

#line default
#line hidden
#nullable disable
#nullable restore
#line 16 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.Pages;

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/_Imports.razor"
using DorneNo.FE.Client.NavigationMenuItems;

#line default
#line hidden
#nullable disable
#nullable restore
#line 1 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/ConfigTabs/GeneralTab/General.razor"
using Microsoft.FluentUI.AspNetCore.Components;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/ConfigTabs/GeneralTab/General.razor"
using Microsoft.FluentUI.AspNetCore.Components.Extensions;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/ConfigTabs/GeneralTab/General.razor"
using Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// Holds no fields or state. Each method stands alone and writes only to the builder it is
    /// given, or copies values.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// TValue is inferred from __arg0: an int argument gives a FluentRadio&lt;int&gt;. Value
        /// and ChildContent are added right after OpenComponent and before CloseComponent, in that
        /// order, each at its own sequence number. The radio's label or other content comes from
        /// the ChildContent fragment and is rendered by the radio, not here.
        /// </summary>
        public static void CreateFluentRadio_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, TValue __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentRadio<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentRadio<TValue>.Value), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentRadio<TValue>.ChildContent), __arg1);
        __builder.CloseComponent();
        }
        #pragma warning disable 1591
        /// <summary>
        /// Same body as CreateFluentRadio_0. A separate copy lets its TValue be inferred on its own
        /// from its own argument.
        /// </summary>
        public static void CreateFluentRadio_1<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, TValue __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentRadio<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentRadio<TValue>.Value), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentRadio<TValue>.ChildContent), __arg1);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Same body as the other two radio helpers, with Value and ChildContent only.
        /// </summary>
        public static void CreateFluentRadio_2<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, TValue __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentRadio<TValue>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentRadio<TValue>.Value), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentRadio<TValue>.ChildContent), __arg1);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Opens FluentSelect&lt;TOption&gt; and adds eight parameters. TOption is inferred from
        /// Items, SelectedOption and the other typed arguments together, so they must all agree: a
        /// List&lt;string&gt; for Items needs a string for SelectedOption. Appearance is nullable,
        /// and Height and Width are passed as text. OptionValue turns each item into the string the
        /// select uses as that option's value.
        /// </summary>
        public static void CreateFluentSelect_3<TOption>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Appearance> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.Collections.Generic.IEnumerable<TOption> __arg3, int __seq4, global::System.Func<TOption, global::System.String> __arg4, int __seq5, TOption __arg5, int __seq6, global::Microsoft.AspNetCore.Components.EventCallback<TOption> __arg6, int __seq7, global::Microsoft.AspNetCore.Components.RenderFragment<TOption> __arg7)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentSelect<TOption>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentSelect<TOption>.Appearance), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentSelect<TOption>.Height), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentSelect<TOption>.Width), __arg2);
        __builder.AddComponentParameter(__seq3, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentSelect<TOption>.Items), __arg3);
        __builder.AddComponentParameter(__seq4, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentSelect<TOption>.OptionValue), __arg4);
        __builder.AddComponentParameter(__seq5, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentSelect<TOption>.SelectedOption), __arg5);
        // SelectedOption and SelectedOptionChanged work as a pair. The select reports a new choice
        // through the callback, and the caller has to store it and pass it back as __arg5;
        // otherwise the next render hands the old choice in again.
        __builder.AddComponentParameter(__seq6, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentSelect<TOption>.SelectedOptionChanged), __arg6);
        // OptionTemplate is a RenderFragment<TOption> that receives each item, so the markup for
        // each option can read the item it stands for.
        __builder.AddComponentParameter(__seq7, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentSelect<TOption>.OptionTemplate), __arg7);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Writes nothing to a builder. It copies seven of the select's inputs unchanged into out
        /// parameters, with TOption inferred as in CreateFluentSelect_3, so a caller can hold them
        /// in variables of the inferred type. OptionTemplate (__arg7) has no counterpart here.
        /// </summary>
        public static void CreateFluentSelect_3_CaptureParameters<TOption>(global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Appearance> __arg0, out global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Appearance> __arg0_out, global::System.String __arg1, out global::System.String __arg1_out, global::System.String __arg2, out global::System.String __arg2_out, global::System.Collections.Generic.IEnumerable<TOption> __arg3, out global::System.Collections.Generic.IEnumerable<TOption> __arg3_out, global::System.Func<TOption, global::System.String> __arg4, out global::System.Func<TOption, global::System.String> __arg4_out, TOption __arg5, out TOption __arg5_out, global::Microsoft.AspNetCore.Components.EventCallback<TOption> __arg6, out global::Microsoft.AspNetCore.Components.EventCallback<TOption> __arg6_out)
        {
        __arg0_out = __arg0;
        __arg1_out = __arg1;
        __arg2_out = __arg2;
        __arg3_out = __arg3;
        __arg4_out = __arg4;
        __arg5_out = __arg5;
        __arg6_out = __arg6;
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// The type parameter is itself named Icon, so within this method Icon means the parameter,
        /// while the constraint refers to the library's Icon class through its full global:: path.
        /// The new() constraint requires a public parameterless constructor. Value is an instance
        /// of that icon type, Color is optional (null passes through), and Slot is plain text.
        /// </summary>
        public static void CreateFluentIcon_4<Icon>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, Icon __arg0, int __seq1, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.Color> __arg1, int __seq2, global::System.String __arg2)
            where Icon : global::Microsoft.FluentUI.AspNetCore.Components.Icon, new()
        {
        // Opens FluentIcon<Icon> for the exact icon type passed in, so each distinct icon class
        // produces a different closed component type.
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>.Value), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>.Color), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentIcon<Icon>.Slot), __arg2);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// __syntheticArg0 supplies a TOption only to fix FluentOption&lt;TOption&gt;'s type
        /// argument to that of the enclosing select, and it is not added to the tree. Value is
        /// always a string, whatever TOption is, so the option's value is text.
        /// </summary>
        public static void CreateFluentOption_5<TOption>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, TOption __syntheticArg0, int __seq0, global::System.String __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentOption<TOption>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentOption<TOption>.Value), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentOption<TOption>.ChildContent), __arg1);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Same body as CreateFluentOption_5: a string Value and a ChildContent fragment, with
        /// TOption taken from __syntheticArg0.
        /// </summary>
        public static void CreateFluentOption_6<TOption>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, TOption __syntheticArg0, int __seq0, global::System.String __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentOption<TOption>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentOption<TOption>.Value), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentOption<TOption>.ChildContent), __arg1);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
    }
}
#pragma warning restore 1591
