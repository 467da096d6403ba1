#pragma warning disable 1591

namespace __Blazor.DorneNo.FE.Client.ConfigTabs.DevicesTab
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
#line 1 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/ConfigTabs/DevicesTab/AddEditDevices.razor"
using Microsoft.FluentUI.AspNetCore.Components.Extensions;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/ConfigTabs/DevicesTab/AddEditDevices.razor"
using Microsoft.FluentUI.AspNetCore.Components;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/home/runner/work/DorneNo/DorneNo/FE/DorneNo.FE.Client/ConfigTabs/DevicesTab/AddEditDevices.razor"
using Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// Holds no fields, so there is no shared state. Each member either makes builder calls or
    /// copies values, and calls may come in any order as long as the builder is at a point where a
    /// new component frame can start. Helpers with identical bodies, such as the Title/Sortable
    /// column helpers, stay separate methods, so a change to one does not carry over to the others.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// TGridItem is inferred from __arg0: an IQueryable&lt;string&gt; gives a
        /// FluentDataGrid&lt;string&gt;. Each nameof yields the bare member name (for example
        /// "Items"), so a rename in the library stops the build instead of failing at run time. The
        /// six parameters go in one after another right after OpenComponent and before
        /// CloseComponent, because the builder attaches parameters only to the component frame that
        /// is currently open. ItemSize is a float and GenerateHeader is nullable; a null for
        /// GenerateHeader is passed on as null.
        /// </summary>
        public static void CreateFluentDataGrid_0<TGridItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Linq.IQueryable<TGridItem> __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, global::System.Single __arg2, int __seq3, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.GenerateHeaderOption> __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::Microsoft.AspNetCore.Components.RenderFragment __arg5)
        {
        // The renderer matches frames between renders by sequence number. A caller should
        // therefore pass the same seq and __seqN values from the same place on every render;
        // changing them can make the diff treat the grid as a new component instead of updating
        // it.
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.FluentDataGrid<TGridItem>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentDataGrid<TGridItem>.Items), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentDataGrid<TGridItem>.Virtualize), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentDataGrid<TGridItem>.ItemSize), __arg2);
        __builder.AddComponentParameter(__seq3, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentDataGrid<TGridItem>.GenerateHeader), __arg3);
        __builder.AddComponentParameter(__seq4, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentDataGrid<TGridItem>.ResizableColumns), __arg4);
        // ChildContent is a RenderFragment that is stored here, not run here. It runs when the
        // grid renders it, and that is the point where the column helpers below place their
        // columns.
        __builder.AddComponentParameter(__seq5, nameof(global::Microsoft.FluentUI.AspNetCore.Components.FluentDataGrid<TGridItem>.ChildContent), __arg5);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Nothing is written to a builder. Each of the five inputs is copied unchanged to its out
        /// parameter, with TGridItem inferred from __arg0 exactly as in CreateFluentDataGrid_0. A
        /// caller can use this to evaluate the grid's argument expressions once into variables
        /// typed by the inferred TGridItem. ChildContent (__arg5 in the grid helper) has no
        /// counterpart here, so only the plain values pass through.
        /// </summary>
        public static void CreateFluentDataGrid_0_CaptureParameters<TGridItem>(global::System.Linq.IQueryable<TGridItem> __arg0, out global::System.Linq.IQueryable<TGridItem> __arg0_out, global::System.Boolean __arg1, out global::System.Boolean __arg1_out, global::System.Single __arg2, out global::System.Single __arg2_out, global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.GenerateHeaderOption> __arg3, out global::System.Nullable<global::Microsoft.FluentUI.AspNetCore.Components.GenerateHeaderOption> __arg3_out, global::System.Boolean __arg4, out global::System.Boolean __arg4_out)
        {
        __arg0_out = __arg0;
        __arg1_out = __arg1;
        __arg2_out = __arg2;
        __arg3_out = __arg3;
        __arg4_out = __arg4;
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Opens PropertyColumn&lt;TGridItem, TProp&gt; with Property, Title and Sortable, in that
        /// order. __syntheticArg0 is never added to the tree. Its job is to fix TGridItem from the
        /// grid's IQueryable before C# looks at the lambda, because a lambda such as x =&gt;
        /// x.Length has no parameter type of its own. With an IQueryable&lt;string&gt; argument,
        /// TGridItem becomes string and TProp becomes int.
        /// </summary>
        public static void CreatePropertyColumn_1<TGridItem, TProp>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, global::System.Linq.IQueryable<TGridItem> __syntheticArg0, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TGridItem, TProp>> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.Nullable<global::System.Boolean> __arg2)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>>(seq);
        // Property is an Expression<Func<TGridItem, TProp>>, not a plain delegate, so the column
        // receives an expression tree that describes which member is selected.
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Property), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Title), __arg1);
        // Sortable is bool?. A null is passed through unchanged, which leaves the column's own
        // default in place. True or false sets sorting explicitly.
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Sortable), __arg2);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// The same as the other property-column helpers except that there is no Title argument.
        /// The column gets only Property and Sortable, so whatever header PropertyColumn uses when
        /// no Title is given applies here.
        /// </summary>
        public static void CreatePropertyColumn_2<TGridItem, TProp>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, global::System.Linq.IQueryable<TGridItem> __syntheticArg0, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TGridItem, TProp>> __arg0, int __seq1, global::System.Nullable<global::System.Boolean> __arg1)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Property), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Sortable), __arg1);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Body identical to CreatePropertyColumn_1: Property, Title and Sortable, each at its own
        /// sequence number.
        /// </summary>
        public static void CreatePropertyColumn_3<TGridItem, TProp>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, global::System.Linq.IQueryable<TGridItem> __syntheticArg0, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TGridItem, TProp>> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.Nullable<global::System.Boolean> __arg2)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Property), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Title), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Sortable), __arg2);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Also identical to CreatePropertyColumn_1. Title is a plain string, so any localization
        /// must happen before the call.
        /// </summary>
        public static void CreatePropertyColumn_4<TGridItem, TProp>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, global::System.Linq.IQueryable<TGridItem> __syntheticArg0, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TGridItem, TProp>> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.Nullable<global::System.Boolean> __arg2)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Property), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Title), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Sortable), __arg2);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Adds a Format string between Title and Sortable, four parameters in all. The text is
        /// handed to PropertyColumn unchanged; how it is applied to each TProp value is up to the
        /// column.
        /// </summary>
        public static void CreatePropertyColumn_5<TGridItem, TProp>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, global::System.Linq.IQueryable<TGridItem> __syntheticArg0, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TGridItem, TProp>> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.Nullable<global::System.Boolean> __arg3)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Property), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Title), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Format), __arg2);
        __builder.AddComponentParameter(__seq3, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Sortable), __arg3);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Identical to CreatePropertyColumn_1. TProp is inferred separately here, so this column
        /// can select a member of a different type from its neighbours.
        /// </summary>
        public static void CreatePropertyColumn_6<TGridItem, TProp>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, global::System.Linq.IQueryable<TGridItem> __syntheticArg0, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TGridItem, TProp>> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.Nullable<global::System.Boolean> __arg2)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Property), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Title), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Sortable), __arg2);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Identical to CreatePropertyColumn_1 in both parameters and order.
        /// </summary>
        public static void CreatePropertyColumn_7<TGridItem, TProp>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, global::System.Linq.IQueryable<TGridItem> __syntheticArg0, int __seq0, global::System.Linq.Expressions.Expression<global::System.Func<TGridItem, TProp>> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.Nullable<global::System.Boolean> __arg2)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Property), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Title), __arg1);
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.PropertyColumn<TGridItem, TProp>.Sortable), __arg2);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
        #pragma warning disable 1591
        /// <summary>
        /// Opens TemplateColumn&lt;TGridItem&gt;, which has no Property, only Title, Align and a
        /// per-row template. __syntheticArg0 fixes TGridItem here too, so the
        /// RenderFragment&lt;TGridItem&gt; lambda gets its item parameter type. Align is a
        /// non-nullable enum, so every call sets an explicit alignment.
        /// </summary>
        public static void CreateTemplateColumn_8<TGridItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, global::System.Linq.IQueryable<TGridItem> __syntheticArg0, int __seq0, global::System.String __arg0, int __seq1, global::Microsoft.FluentUI.AspNetCore.Components.Align __arg1, int __seq2, global::Microsoft.AspNetCore.Components.RenderFragment<TGridItem> __arg2)
        {
        __builder.OpenComponent<global::Microsoft.FluentUI.AspNetCore.Components.TemplateColumn<TGridItem>>(seq);
        __builder.AddComponentParameter(__seq0, nameof(global::Microsoft.FluentUI.AspNetCore.Components.TemplateColumn<TGridItem>.Title), __arg0);
        __builder.AddComponentParameter(__seq1, nameof(global::Microsoft.FluentUI.AspNetCore.Components.TemplateColumn<TGridItem>.Align), __arg1);
        // The template takes the row's item as its argument, so the markup for each cell can read
        // that row's data.
        __builder.AddComponentParameter(__seq2, nameof(global::Microsoft.FluentUI.AspNetCore.Components.TemplateColumn<TGridItem>.ChildContent), __arg2);
        __builder.CloseComponent();
        }
        #pragma warning restore 1591
    }
}
#pragma warning restore 1591
