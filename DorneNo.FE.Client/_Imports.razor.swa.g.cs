#pragma warning disable 1591

namespace DorneNo.FE.Client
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
    public class _Imports : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
