/*
 * Code-behind for a tag detail component that sends the edited tag to the host's apps/tags
 * endpoint as a JSON PATCH. On success it replaces its copy with the tag the server returns and
 * shows a toast; on failure it toasts and logs the response. It then re-renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using System.Net.Http.Json;

namespace DorneNo.FE.Client.Pages.Components
{
	public partial class AppTagDetail : ClientComponentBase
	{
		[Parameter]
		public AppDataDto? AppData { get; set; }

		[Parameter]
		public AppTagEntity AppTag { get; set; } = new AppTagEntity();

		/// <summary>
		/// Shows the creation time shifted to the state's time zone offset when State is set,
		/// otherwise with its stored offset.
		/// </summary>
		private string CreatedDateString => State == null ?
			$"{AppTag.DateCreatedUtc}" :
			$"{AppTag.DateCreatedUtc.ToOffset(State!.TzOffset)}";
		#region Action Methods

		protected async Task SaveAppTagAsync()
		{
			await AuthenticationStateTask
				.ConfigureAwait(false);

			var accessTokenResult = await TokenProvider.RequestAccessToken()
				.ConfigureAwait(false);

			// Without a token or client nothing is sent, yet the component still re-renders below.
			if (accessTokenResult.TryGetToken(out var accessToken) && AuthenticatedHostClient != null)
			{
				var saveChangesResult = await AuthenticatedHostClient.PatchAsJsonAsync<AppTagEntity>(
						requestUri: "apps/tags",
						value: AppTag)
					.ConfigureAwait(false);

				if (saveChangesResult.IsSuccessStatusCode)
				{
					var content = await saveChangesResult.Content
						.ReadFromJsonAsync<AppTagEntity>()
						.ConfigureAwait(false);

					if (content != null)
					{
						AppTag = content;
					}

					ToastService?.ShowSuccess("Tag changes saved!");
				}
				else
				{
					ToastService?.ShowError("Failed to save changes! " + saveChangesResult.ToString());
					DorneNoLogger.LogWarningMessage(saveChangesResult.ToString());
				}
			}

			// Re-renders through InvokeAsync because the awaits above used ConfigureAwait(false).
			await InvokeAsync(() =>
			{
				StateHasChanged();
			})
				.ConfigureAwait(false);
		}

		#endregion
	}
}
