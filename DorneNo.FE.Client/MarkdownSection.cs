/*
 * Blazor component that, after its first render, downloads the markdown at FromAsset through the
 * "DorneNo.FE.VN.Hosted.AnonServerAPI" HTTP client and converts it with Markdig's advanced
 * extensions. It then renders the HTML as raw markup. The first render draws nothing; setting
 * content and calling StateHasChanged causes the second render, and only then is
 * OnContentConverted raised.
 */
using Microsoft.AspNetCore.Components;
using Markdig;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace DorneNo.FE.Client;

/// <summary>
/// Fetches a markdown file and shows it as HTML.
/// </summary>
public class MarkdownSection : ComponentBase
{
    [Inject]
    private IHttpClientFactory ClientFactory { get; set; } = default!;

    [Inject]
    private ILoggerFactory LoggerFactory { get; set; } = default!;

    /// <summary>
    /// URL of the markdown file.
    /// </summary>
    [Parameter]
    public string? FromAsset { get; set; }

    /// <summary>
    /// Invoked once the markdown has been converted and shown.
    /// </summary>
    [Parameter]
    public EventCallback OnContentConverted { get; set; }

    private MarkupString? content;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render fetches, so a later change of FromAsset does not reload, and a
        // null or empty URL leaves the component blank.
        if (firstRender && !string.IsNullOrEmpty(FromAsset))
        {
            try
            {
                var markdown = await ClientFactory.CreateClient("DorneNo.FE.VN.Hosted.AnonServerAPI").GetStringAsync(FromAsset).ConfigureAwait(false);
                var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
                content = new MarkupString(Markdown.ToHtml(markdown, pipeline));
                // InvokeAsync is used because ConfigureAwait(false) may resume off the renderer's
                // context.
                await InvokeAsync(StateHasChanged).ConfigureAwait(false);
                await OnContentConverted.InvokeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure in fetching or converting is only logged: content stays null,
                // nothing is shown and OnContentConverted is never raised.
                LoggerFactory.CreateLogger("DorneNo").LogErrorMessage(ex, ex.Message);
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (content is not null)
        {
            builder.AddContent(0, content.Value);
        }
    }
}
