/*
 * Shows one location as a card with an editable summary row and a collapsible details panel, and
 * saves edits back to the host API. Every text field is bound two-way to the LocationItem
 * parameter, so each edit changes that object in place. SaveLocationAsync then sends the whole
 * object as JSON and, when the reply deserializes, replaces it with the server's copy. The chevron
 * button flips ToggleMoreDetails, which switches the details card's CSS between hidden and shown,
 * and then runs GetGroupNamesAsync to load the two Group fields from Microsoft Graph. Both async
 * methods wait for the authentication state and a successful token request before calling out, and
 * both ask the component to re-render once they finish normally.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.FluentUI.AspNetCore.Components;
using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.JSInterop;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using Lumagate.StringHelpers;
using System.Linq.Expressions;
using System.Net.Http.Json;

namespace DorneNo.FE.Client.Pages.Components;

/// <summary>
/// Uses AuthenticationStateTask, TokenProvider, AuthenticatedHostClient, GraphServiceClient,
/// GraphAuthenticationProvider, ToastService, DorneNoLogger, State and FESharedResourceLocalizer,
/// none of which are declared in this class.
/// </summary>
public class LocationItemConfig : ClientComponentBase
{
    /// <summary>
    /// Starts empty, so no token shows as selected until the user picks one. The select's
    /// SelectedOptionsChanged callback replaces the whole sequence, and the token label reads it.
    /// It is held only in this component, while SaveLocationAsync sends LocationItem alone.
    /// </summary>
    private IEnumerable<AppTokenEntity> SelectedOptions { get; set; } = [];

    /// <summary>
    /// Defaults to a new entity so the render tree can read its members before the parent supplies
    /// one. The bound fields mutate it, and SaveLocationAsync may reassign it with the server's
    /// reply.
    /// </summary>
    [Parameter] public LocationEntity LocationItem { get; set; } = new();
    /// <summary>
    /// Its AppTokens list is the item source of the multi-select in the details panel.
    /// </summary>
    [Parameter] public LocationDataDto LocationData { get; set; } = new();
    /// <summary>
    /// Its ScopeTags are searched by RowKey to turn LocationItem.ScopeTagRowKey into a display
    /// name.
    /// </summary>
    [Parameter] public ScopeTagDataDto ScopeTagData { get; set; } = new();

    private List<AppTokenEntity> AvailableTokens
    {
        get
        {
            if (LocationData is not null)
            {
                var output = LocationData.AppTokens;
                output.AddRange(LocationData.AppTokens);
                return output;
            }
            return [];
        }
    }

    /// <summary>
    /// Starts false, so the details card renders hidden. Each chevron click inverts it.
    /// </summary>
    private bool ToggleMoreDetails { get; set; }

    /// <summary>
    /// Both groups start empty, so their DisplayName is null and the labels render blank until a
    /// Graph lookup fills them. A group is left unchanged when its id is empty, the lookup returns
    /// null or the call throws.
    /// </summary>
    private Group SelfServiceGroup { get; set; } = new();
    private Group IosDeviceGroup { get; set; } = new();

    /// <summary>
    /// Both styles share the same padding and border. Only the collapsed style uses display: none.
    /// The expanded style uses flex layout, adds a top margin and caps the width at the container
    /// minus 30px.
    /// </summary>
    private string MoreDetailsDisplayString
    {
        get
        {
            if (!ToggleMoreDetails)
                return "padding-top: 10px; border-top: 1px; display: none;";
            return "padding-top: 10px; border-top: 1px; display: flex; margin-top: 10px; max-width: calc(100% - 30px);";
        }
    }

    /// <summary>
    /// Sends LocationItem to the host API and reports the outcome with a toast. It runs as the Save
    /// button's click handler and depends on the bound fields having already written their edits
    /// into LocationItem.
    /// </summary>
    protected async Task SaveLocationAsync()
    {
        // The token request below is only made after the authentication state has resolved.
        await AuthenticationStateTask.ConfigureAwait(false);
        // The token itself is discarded, because this check only gates the call. If no token is
        // obtained or the client is null, nothing is sent and no toast appears, but the re-render
        // at the end still runs.
        if ((await TokenProvider.RequestAccessToken().ConfigureAwait(false)).TryGetToken(out _) && AuthenticatedHostClient is not null)
        {

            // PATCHes the relative path "locations" with LocationItem serialized as JSON,
            // including every unsaved edit from the text fields.
            var result = await AuthenticatedHostClient.PatchAsJsonAsync("locations", LocationItem).ConfigureAwait(false);
            if (result.IsSuccessStatusCode)
            {
                // The response body is read as a string and deserialized into a LocationEntity. A
                // null result keeps the locally edited object and still shows the success toast.
                var returnData = (await result.Content.ReadAsStringAsync().ConfigureAwait(false)).SafeDeserialize<LocationEntity>();
                if (returnData is not null)
                    LocationItem = returnData;
                ToastService?.ShowSuccess("Location changes saved!");
            }
            else
            {
                // ToString on the response message puts its status code and headers into both the
                // toast text and the log entry.
                ToastService?.ShowError("Failed to save changes! " + result.ToString());
                DorneNoLogger.LogWarningMessage(result.ToString());
            }
        }

        // Reached after success, failure or a missing token. InvokeAsync puts StateHasChanged back
        // on the renderer's dispatcher, because the ConfigureAwait(false) continuations above need
        // not be on it.
        await InvokeAsync(() => StateHasChanged()).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the Microsoft Graph group objects named by LocationItem's IosDeviceGroupId and
    /// SelfServiceGroupId into the two Group fields the details panel displays. Errors are logged
    /// and swallowed, so the chevron click never fails because of this method.
    /// </summary>
    private async Task GetGroupNamesAsync()
    {
        try
        {
            await AuthenticationStateTask.ConfigureAwait(false);
            if ((await TokenProvider.RequestAccessToken().ConfigureAwait(false)).TryGetToken(out _))
            {
                // These are the delegated Graph permissions for reading the signed-in user and all
                // groups.
                List<string> scopes =
                [
                    "https://graph.microsoft.com/User.Read",
                    "https://graph.microsoft.com/Group.Read.All"
                ];
                // Set on every call before any Graph request, so the provider asks for these
                // scopes when it acquires the Graph token.
                GraphAuthenticationProvider.Scopes = scopes;

                try
                {
                    // An id that is null or empty skips the request entirely, leaving
                    // IosDeviceGroup as it was.
                    if (!string.IsNullOrEmpty(LocationItem.IosDeviceGroupId))
                    {
                        // Fetches the group by id. A missing group or a permission error surfaces
                        // as an exception caught below, which also skips the self-service lookup.
                        var iosGroupResult = await GraphServiceClient.Groups[LocationItem.IosDeviceGroupId].GetAsync().ConfigureAwait(false);
                        if (iosGroupResult != null)
                            IosDeviceGroup = iosGroupResult;
                    }

                    // Independent of the iOS lookup, but it only runs if that lookup did not
                    // throw.
                    if (!string.IsNullOrEmpty(LocationItem.SelfServiceGroupId))
                    {
                        var ssGroupResult = await GraphServiceClient.Groups[LocationItem.SelfServiceGroupId].GetAsync().ConfigureAwait(false);
                        if (ssGroupResult != null)
                            SelfServiceGroup = ssGroupResult;
                    }

                    // One re-render after both lookups, so each group name appears in the panel.
                    await InvokeAsync(() => StateHasChanged()).ConfigureAwait(false);

                }
                catch (ServiceException sEx)
                {
                    // Graph client failures are logged and the method returns normally, keeping
                    // whatever Group values were already set.
                    DorneNoLogger.LogErrorMessage(sEx, sEx.Message);
                }
                catch (ODataError odataEx)
                {
                    // Error responses returned by the Graph service land here.
                    DorneNoLogger.LogErrorMessage(odataEx, odataEx.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // The outer catch covers failures from the authentication state and the token request
            // as well as anything the inner catches do not match.
            DorneNoLogger.LogErrorMessage(ex, ex.Message);
        }
    }

    /// <summary>
    /// Builds the markup by hand. Blazor's diffing matches frames by these literal sequence
    /// numbers. New frames need fresh numbers that are not reused, and the numbers must stay
    /// constants, never computed or shifted at runtime. The outer card holds three children: a
    /// header stack, a summary row and a details card.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentCard>(0);
        builder.AddComponentParameter(1, "Style", "margin-bottom: 5px;");
        // Each ChildContent is a RenderFragment lambda with its own builder. Every nested
        // Open/Close pair must balance inside that lambda.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<FluentStack>(3);
            card.AddComponentParameter(4, "Orientation", Orientation.Vertical);
            card.AddComponentParameter(5, "HorizontalAlignment", HorizontalAlignment.Left);
            card.AddComponentParameter(6, "VerticalAlignment", VerticalAlignment.Center);
            card.AddComponentParameter(7, "HorizontalGap", (int?)2);
            card.AddComponentParameter(8, "VerticalGap", (int?)0);
            card.AddComponentParameter(9, "Wrap", true);
            card.AddComponentParameter(10, "Style", "width: unset; flex-grow: 1; height: 100%; background-color: var(--neutral-fill-stealth-active); border-top-left-radius: 8px; border-top-right-radius: 8px; padding: 5px 5px 0px 5px;");
            // The header shows the location's name, its short code and a divider beneath them.
            card.AddAttribute(11, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<FluentLabel>(12);
                header.AddComponentParameter(13, "Typo", Typography.Subject);
                // Falls back to the asset system's name when DisplayName is null or empty. For
                // example, an empty DisplayName with AssetSystemDisplayName "HQ" renders "HQ".
                header.AddAttribute(14, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(15, !string.IsNullOrEmpty(LocationItem.DisplayName) ? LocationItem.DisplayName : LocationItem.AssetSystemDisplayName)));
                header.CloseComponent();

                header.OpenComponent<FluentLabel>(17);
                header.AddComponentParameter(18, "Typo", Typography.Body);
                header.AddAttribute(19, "ChildContent", (RenderFragment)(label =>
                {
                    // If the localizer is null, the label text adds nothing but the ": " and the
                    // short code still render. With "Location code" and ShortCode "ABC", the label
                    // reads "Location code: ABC".
                    label.AddContent(20, (string?)FESharedResourceLocalizer?["LocationCodeText"]);
                    label.AddContent(21, ": ");
                    label.AddContent(22, LocationItem.ShortCode);
                }));
                header.CloseComponent();

                header.OpenComponent<FluentDivider>(24);
                header.AddComponentParameter(25, "Style", "width: 100%;");
                // The Presentation role marks the divider as purely visual.
                header.AddComponentParameter(26, "Role", (DividerRole?)DividerRole.Presentation);
                header.CloseComponent();
            }));
            card.CloseComponent();

            // The summary row wraps three columns: an info column and an approver column at 45%
            // each, then a button column that grows to fill the rest.
            card.OpenComponent<FluentStack>(28);
            card.AddComponentParameter(29, "Orientation", Orientation.Horizontal);
            card.AddComponentParameter(30, "Width", "100%");
            card.AddComponentParameter(31, "HorizontalAlignment", HorizontalAlignment.Start);
            card.AddComponentParameter(32, "VerticalAlignment", VerticalAlignment.Center);
            card.AddComponentParameter(33, "Wrap", true);
            card.AddComponentParameter(34, "Style", "padding-top: 10px; border-top: 1px; padding-left: 5px;");
            card.AddAttribute(35, "ChildContent", (RenderFragment)(summary =>
            {
                summary.OpenComponent<FluentStack>(36);
                summary.AddComponentParameter(37, "Orientation", Orientation.Vertical);
                summary.AddComponentParameter(38, "Width", "45%");
                summary.AddComponentParameter(39, "VerticalGap", (int?)0);
                summary.AddComponentParameter(40, "HorizontalAlignment", HorizontalAlignment.Start);
                summary.AddComponentParameter(41, "VerticalAlignment", VerticalAlignment.Top);
                summary.AddAttribute(42, "ChildContent", (RenderFragment)(infoColumn =>
                {
                    infoColumn.OpenComponent<FluentStack>(43);
                    infoColumn.AddComponentParameter(44, "Orientation", Orientation.Horizontal);
                    infoColumn.AddComponentParameter(45, "VerticalAlignment", VerticalAlignment.Top);
                    infoColumn.AddComponentParameter(46, "Width", "100%");
                    infoColumn.AddAttribute(47, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<FluentLabel>(48);
                        row.AddComponentParameter(49, "Typo", Typography.Body);
                        row.AddComponentParameter(50, "Style", "min-width: 150px;");
                        row.AddAttribute(51, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(52, (string?)FESharedResourceLocalizer?["ScopeTagText"])));
                        row.CloseComponent();

                        row.OpenComponent<FluentLabel>(54);
                        row.AddComponentParameter(55, "Typo", Typography.Body);
                        row.AddComponentParameter(56, "Style", "min-width: 150px;");
                        // Shows the first scope tag whose RowKey matches the location's
                        // ScopeTagRowKey. When none matches, FirstOrDefault yields null and the
                        // label is blank.
                        row.AddAttribute(57, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(58, ScopeTagData.ScopeTags
                                .Where(i => i.RowKey == LocationItem.ScopeTagRowKey)
                                .Select(i => i.DisplayName)
                                .FirstOrDefault())));
                        row.CloseComponent();
                    }));
                    infoColumn.CloseComponent();

                    infoColumn.OpenComponent<FluentStack>(60);
                    infoColumn.AddComponentParameter(61, "Orientation", Orientation.Horizontal);
                    infoColumn.AddAttribute(62, "ChildContent", (RenderFragment)(row =>
                    {
                        row.OpenComponent<FluentLabel>(63);
                        row.AddComponentParameter(64, "Typo", Typography.Body);
                        row.AddComponentParameter(65, "Style", "min-width: 150px;");
                        row.AddAttribute(66, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(67, (string?)FESharedResourceLocalizer?["BillingContactText"])));
                        row.CloseComponent();

                        row.OpenComponent<FluentLabel>(69);
                        row.AddComponentParameter(70, "Typo", Typography.Body);
                        row.AddComponentParameter(71, "Style", "min-width: 150px;");
                        // The billing contact is shown read-only here. This component has no field
                        // that edits it.
                        row.AddAttribute(72, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(73, LocationItem.BillingNotificationEmail)));
                        row.CloseComponent();
                    }));
                    infoColumn.CloseComponent();
                }));
                summary.CloseComponent();

                summary.OpenComponent<FluentStack>(75);
                summary.AddComponentParameter(76, "Orientation", Orientation.Vertical);
                summary.AddComponentParameter(77, "Width", "45%");
                summary.AddComponentParameter(78, "VerticalGap", (int?)0);
                summary.AddComponentParameter(79, "HorizontalAlignment", HorizontalAlignment.Start);
                summary.AddComponentParameter(80, "VerticalAlignment", VerticalAlignment.Top);
                summary.AddAttribute(81, "ChildContent", (RenderFragment)(approverColumn =>
                {
                    approverColumn.OpenComponent<FluentStack>(82);
                    approverColumn.AddComponentParameter(83, "Orientation", Orientation.Horizontal);
                    approverColumn.AddAttribute(84, "ChildContent", (RenderFragment)(row =>
                    {
                        // Value, ValueChanged and ValueExpression together form the two-way
                        // binding that @bind-Value would generate. The "<inherited>" placeholder
                        // shows only while the value is empty.
                        row.OpenComponent<FluentTextField>(85);
                        row.AddComponentParameter(86, "Placeholder", "<inherited>");
                        row.AddComponentParameter(87, "Style", "min-width: 200px;");
                        row.AddComponentParameter(88, "Value", LocationItem.DeploymentApproverEmail);
                        // Typing writes straight into LocationItem. Nothing reaches the server
                        // until Save is clicked.
                        row.AddComponentParameter(89, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LocationItem.DeploymentApproverEmail = value));
                        // The expression tells the input which model property it edits, which form
                        // validation uses to identify the field.
                        row.AddComponentParameter(90, "ValueExpression", (Expression<Func<string>>)(() => LocationItem.DeploymentApproverEmail));
                        row.CloseComponent();

                        row.OpenComponent<FluentLabel>(92);
                        row.AddComponentParameter(93, "Typo", Typography.Body);
                        row.AddAttribute(94, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(95, (string?)FESharedResourceLocalizer?["DeploymentApproverText"])));
                        row.CloseComponent();
                    }));
                    approverColumn.CloseComponent();

                    approverColumn.OpenComponent<FluentStack>(97);
                    approverColumn.AddComponentParameter(98, "Orientation", Orientation.Horizontal);
                    approverColumn.AddAttribute(99, "ChildContent", (RenderFragment)(row =>
                    {
                        // Same binding pattern as the deployment approver, writing
                        // ProcurementApproverEmail instead.
                        row.OpenComponent<FluentTextField>(100);
                        row.AddComponentParameter(101, "Placeholder", "<inherited>");
                        row.AddComponentParameter(102, "Style", "min-width: 200px;");
                        row.AddComponentParameter(103, "Value", LocationItem.ProcurementApproverEmail);
                        row.AddComponentParameter(104, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LocationItem.ProcurementApproverEmail = value));
                        row.AddComponentParameter(105, "ValueExpression", (Expression<Func<string>>)(() => LocationItem.ProcurementApproverEmail));
                        row.CloseComponent();

                        row.OpenComponent<FluentLabel>(107);
                        row.AddComponentParameter(108, "Typo", Typography.Body);
                        row.AddAttribute(109, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(110, (string?)FESharedResourceLocalizer?["PurchaseApproverText"])));
                        row.CloseComponent();
                    }));
                    approverColumn.CloseComponent();
                }));
                summary.CloseComponent();

                summary.OpenComponent<FluentStack>(112);
                summary.AddComponentParameter(113, "Orientation", Orientation.Vertical);
                summary.AddComponentParameter(114, "HorizontalAlignment", HorizontalAlignment.End);
                summary.AddComponentParameter(115, "VerticalAlignment", VerticalAlignment.Center);
                summary.AddComponentParameter(116, "HorizontalGap", (int?)2);
                summary.AddComponentParameter(117, "Wrap", true);
                summary.AddComponentParameter(118, "Width", "unset");
                summary.AddComponentParameter(119, "Style", "flex-grow: 1;");
                summary.AddAttribute(120, "ChildContent", (RenderFragment)(buttons =>
                {
                    buttons.OpenComponent<FluentButton>(121);
                    buttons.AddComponentParameter(122, "IconEnd", new Icons.Regular.Size24.Save().WithColor(Color.Accent));
                    // The Func<Task> overload is used, so the mouse event arguments are ignored
                    // and the click awaits SaveLocationAsync.
                    buttons.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLocationAsync));
                    buttons.CloseComponent();

                    buttons.OpenComponent<FluentButton>(125);
                    buttons.AddComponentParameter(126, "IconEnd", new Icons.Regular.Size24.ChevronDown().WithColor(Color.Info));
                    // Because the callback's receiver is this component, the component re-renders
                    // after the handler completes, so the details card's style updates even when
                    // the group lookup logs an error.
                    buttons.AddComponentParameter(127, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                    {
                        ToggleMoreDetails = !ToggleMoreDetails;
                        // The group lookup runs on every click, including a click that collapses
                        // the panel.
                        await GetGroupNamesAsync();
                    }));
                    buttons.CloseComponent();
                }));
                summary.CloseComponent();
            }));
            card.CloseComponent();

            // The details card is always in the render tree and only hidden through its style. Its
            // fields and selection therefore persist across collapse and expand.
            card.OpenComponent<FluentCard>(129);
            card.AddComponentParameter(130, "Style", MoreDetailsDisplayString);
            card.AddAttribute(131, "ChildContent", (RenderFragment)(details =>
            {
                details.OpenComponent<FluentStack>(132);
                details.AddComponentParameter(133, "Orientation", Orientation.Horizontal);
                details.AddComponentParameter(134, "Width", "100%");
                details.AddComponentParameter(135, "HorizontalAlignment", HorizontalAlignment.Left);
                details.AddComponentParameter(136, "VerticalAlignment", VerticalAlignment.Top);
                details.AddComponentParameter(137, "Wrap", true);
                details.AddComponentParameter(138, "VerticalGap", (int?)0);
                // The details row splits into a left column of name, billing code and group
                // labels, and a right column for token selection, each capped at half the width.
                details.AddAttribute(139, "ChildContent", (RenderFragment)(detailsRow =>
                {
                    detailsRow.OpenComponent<FluentStack>(140);
                    detailsRow.AddComponentParameter(141, "Orientation", Orientation.Vertical);
                    detailsRow.AddComponentParameter(142, "Style", "max-width: 50%; padding-left: 10px; width: unset;");
                    detailsRow.AddAttribute(143, "ChildContent", (RenderFragment)(leftColumn =>
                    {
                        leftColumn.OpenComponent<FluentStack>(144);
                        leftColumn.AddComponentParameter(145, "Orientation", Orientation.Horizontal);
                        leftColumn.AddAttribute(146, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<FluentLabel>(147);
                            row.AddComponentParameter(148, "Weight", FontWeight.Bold);
                            row.AddComponentParameter(149, "Style", "min-width: 200px;");
                            row.AddAttribute(150, "ChildContent", (RenderFragment)(label =>
                                label.AddContent(151, (string?)FESharedResourceLocalizer?["DisplayNameText"])));
                            row.CloseComponent();

                            row.OpenComponent<FluentTextField>(153);
                            // The placeholder shows only when DisplayName is empty. An empty
                            // DisplayName also makes the header fall back to
                            // AssetSystemDisplayName.
                            row.AddComponentParameter(154, "Placeholder", "Head Office");
                            row.AddComponentParameter(155, "Disabled", false);
                            row.AddComponentParameter(156, "Style", "width: 100%;");
                            row.AddComponentParameter(157, "Value", LocationItem.DisplayName);
                            // Edits to DisplayName update the header label on the next render,
                            // before any save.
                            row.AddComponentParameter(158, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LocationItem.DisplayName = value));
                            row.AddComponentParameter(159, "ValueExpression", (Expression<Func<string>>)(() => LocationItem.DisplayName));
                            row.CloseComponent();
                        }));
                        leftColumn.CloseComponent();

                        leftColumn.OpenComponent<FluentStack>(161);
                        leftColumn.AddComponentParameter(162, "Orientation", Orientation.Horizontal);
                        leftColumn.AddAttribute(163, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<FluentLabel>(164);
                            row.AddComponentParameter(165, "Weight", FontWeight.Bold);
                            row.AddComponentParameter(166, "Style", "min-width: 200px;");
                            row.AddAttribute(167, "ChildContent", (RenderFragment)(label =>
                                label.AddContent(168, (string?)FESharedResourceLocalizer?["BillingCodeText"])));
                            row.CloseComponent();

                            row.OpenComponent<FluentTextField>(170);
                            // The placeholder comes from the shared configuration and is an empty
                            // string when Configuration is null.
                            row.AddComponentParameter(171, "Placeholder", State.Configuration?.BillingCodePlaceHolder ?? "");
                            row.AddComponentParameter(172, "Disabled", false);
                            row.AddComponentParameter(173, "Style", "width: 100%;");
                            row.AddComponentParameter(174, "Value", LocationItem.BillingCode);
                            row.AddComponentParameter(175, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LocationItem.BillingCode = value));
                            row.AddComponentParameter(176, "ValueExpression", (Expression<Func<string>>)(() => LocationItem.BillingCode));
                            row.CloseComponent();
                        }));
                        leftColumn.CloseComponent();

                        leftColumn.OpenComponent<FluentStack>(178);
                        leftColumn.AddComponentParameter(179, "Orientation", Orientation.Horizontal);
                        leftColumn.AddAttribute(180, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<FluentLabel>(181);
                            row.AddComponentParameter(182, "Weight", FontWeight.Bold);
                            row.AddComponentParameter(183, "Style", "min-width: 200px;");
                            row.AddAttribute(184, "ChildContent", (RenderFragment)(label =>
                                label.AddContent(185, (string?)FESharedResourceLocalizer?["SelfServiceGroupText"])));
                            row.CloseComponent();

                            row.OpenComponent<FluentLabel>(187);
                            // The null-conditional keeps the label blank if the field is null.
                            // Before the first lookup it shows the empty group's null DisplayName.
                            row.AddAttribute(188, "ChildContent", (RenderFragment)(label =>
                                label.AddContent(189, SelfServiceGroup?.DisplayName)));
                            row.CloseComponent();
                        }));
                        leftColumn.CloseComponent();

                        leftColumn.OpenComponent<FluentStack>(191);
                        leftColumn.AddComponentParameter(192, "Orientation", Orientation.Horizontal);
                        leftColumn.AddAttribute(193, "ChildContent", (RenderFragment)(row =>
                        {
                            row.OpenComponent<FluentLabel>(194);
                            row.AddComponentParameter(195, "Weight", FontWeight.Bold);
                            row.AddComponentParameter(196, "Style", "min-width: 200px;");
                            row.AddAttribute(197, "ChildContent", (RenderFragment)(label =>
                                label.AddContent(198, (string?)FESharedResourceLocalizer?["iOSDeviceGroupText"])));
                            row.CloseComponent();

                            row.OpenComponent<FluentLabel>(200);
                            // Shows the name GetGroupNamesAsync loaded for IosDeviceGroupId, or
                            // stays blank if that id is empty or the lookup failed.
                            row.AddAttribute(201, "ChildContent", (RenderFragment)(label =>
                                label.AddContent(202, IosDeviceGroup?.DisplayName)));
                            row.CloseComponent();
                        }));
                        leftColumn.CloseComponent();
                    }));
                    detailsRow.CloseComponent();

                    detailsRow.OpenComponent<FluentStack>(204);
                    detailsRow.AddComponentParameter(205, "Orientation", Orientation.Vertical);
                    detailsRow.AddComponentParameter(206, "Style", "max-width: 50%; padding-left: 10px; width: unset;");
                    detailsRow.AddAttribute(207, "ChildContent", (RenderFragment)(rightColumn =>
                    {
                        rightColumn.OpenComponent<FluentStack>(208);
                        rightColumn.AddComponentParameter(209, "Orientation", Orientation.Vertical);
                        rightColumn.AddComponentParameter(210, "Style", "min-width: 200px;");
                        rightColumn.AddAttribute(211, "ChildContent", (RenderFragment)(tokens =>
                        {
                            tokens.OpenComponent<FluentLabel>(212);
                            tokens.AddAttribute(213, "ChildContent", (RenderFragment)(label =>
                                label.AddContent(214, (string?)FESharedResourceLocalizer?["VppTokenText"] + ": " + string.Join(", ", SelectedOptions.Select(i => i.DisplayName)))));
                            tokens.CloseComponent();

                            tokens.OpenComponent<FluentSelect<AppTokenEntity>>(216);
                            // The options come from the LocationData parameter, so an empty
                            // AppTokens list renders an empty select.
                            tokens.AddComponentParameter(217, "Items", LocationData.AppTokens);
                            tokens.AddComponentParameter(218, "Multiple", true);
                            // Each option's value is the token's RowKey and its visible text is
                            // its DisplayName.
                            tokens.AddComponentParameter(219, "OptionValue", (Func<AppTokenEntity, string?>)(p => p.RowKey));
                            tokens.AddComponentParameter(220, "OptionText", (Func<AppTokenEntity, string?>)(p => p.DisplayName));
                            tokens.AddComponentParameter(221, "Style", "height: 110px; width: 300px; overflow-y: scroll;");
                            // Passing SelectedOptions in and replacing it through
                            // SelectedOptionsChanged keeps the select and the label above it in
                            // step.
                            tokens.AddComponentParameter(222, "SelectedOptions", SelectedOptions);
                            tokens.AddComponentParameter(223, "SelectedOptionsChanged", EventCallback.Factory.Create<IEnumerable<AppTokenEntity>>(this, value => SelectedOptions = value));
                            tokens.CloseComponent();
                        }));
                        rightColumn.CloseComponent();
                    }));
                    detailsRow.CloseComponent();
                }));
                details.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
