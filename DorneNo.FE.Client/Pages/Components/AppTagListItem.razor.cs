/*
 * Code-behind for a list item component that takes one tag parameter, defaulting to a new tag
 * rather than null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;

namespace DorneNo.FE.Client.Pages.Components;

public partial class AppTagListItem : ClientComponentBase
{
	[Parameter]
	public AppTagEntity AppTag { get; set; } = new AppTagEntity();
}
