/*
 * A Blazor dialog for moving apps between an available pane and a selected pane by editing
 * Content.SelectedAppRows in place, so closing the dialog needs no separate result value. Each
 * render recomputes both lists from Content.AppData. The available list is narrowed by the chosen
 * tag, then stripped of already-selected RowKeys, then matched against a search term and sorted by
 * DisplayName; the selected list gets the same search and sort. OnInitializedAsync must run first
 * because it builds the tag options and picks the unfiltered entry. The render tree is built by
 * hand with fixed sequence numbers.
 */
using Lumagate.Data.TableStorage;
using Markdig;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Graph;
using Microsoft.Graph.DeviceAppManagement.MobileApps;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.GetMemberGroups;
using Microsoft.JSInterop;
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared.Dto;
using System.Linq.Expressions;
using System.Text.Json;

namespace DorneNo.FE.Client.Pages.Components
{
    public class SelectAppsDialog : ClientComponentBase, IDialogContentComponent<SelectedAppDataDto>
    {
        /// <summary>
        /// Supplies AppData (apps, tags, tag assignments, tokens) and SelectedAppRows, the RowKey
        /// list that SelectApp and DeselectApp change directly; it is dereferenced without null
        /// checks in initialization and rendering.
        /// </summary>
        [Parameter]
        public SelectedAppDataDto Content { get; set; } = default!;

        /// <summary>
        /// Cascaded from the hosting FluentDialog; SaveAsync closes the dialog through it.
        /// </summary>
        [CascadingParameter]
        public FluentDialog Dialog { get; set; } = default!;

        /// <summary>
        /// The setter calls StateHasChanged only when the value differs, so the filtered list
        /// getters run again on the next render; assigning the same term again causes no extra
        /// render.
        /// </summary>
        protected string SearchAvailableTerm
        {
            get => searchAvailableValue;
            set
            {
                if (value != searchAvailableValue)
                {
                    searchAvailableValue = value;
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Same pattern as the available term, but it only affects FilteredSelectedAppItems.
        /// </summary>
        protected string SearchSelectedTerm
        {
            get => searchSelectedValue;
            set
            {
                if (value != searchSelectedValue)
                {
                    searchSelectedValue = value;
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Backing fields start empty, so both panes show every matching app until the user types.
        /// </summary>
        protected string searchAvailableValue = string.Empty;

        protected string searchSelectedValue = string.Empty;

        /// <summary>
        /// Stays true until OnInitializedAsync finishes; while true, an empty available list shows
        /// a progress ring instead of the no-results text.
        /// </summary>
        private bool isLoading = true;

        /// <summary>
        /// Recomputed on every read, and BuildRenderTree reads it twice per render (header count
        /// and list), so each read repeats the tag, selection and search filtering.
        /// </summary>
        protected List<AppEntity> FilteredAvailableAppItems
        {
            get
            {
                // Null or empty DisplayName, DisplayNameFr and Publisher values are skipped so
                // Contains never runs on null; the match is case-insensitive, e.g. the term "soft"
                // matches the publisher "Microsoft".
                if (!string.IsNullOrEmpty(SearchAvailableTerm))
                {
                    return FilteredAvailableAppsByTag
                        .Where(i => Content != null && !Content.SelectedAppRows.Contains(i.RowKey))
                        .Where(i =>
                        (!string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Contains(SearchAvailableTerm, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(i.DisplayNameFr) && i.DisplayNameFr.Contains(SearchAvailableTerm, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(i.Publisher) ? i.Publisher.Contains(SearchAvailableTerm, StringComparison.OrdinalIgnoreCase) : false)
                        )
                        .OrderBy(i => i.DisplayName)
                        .ToList();
                }

                // With no search term, apps are only filtered by tag, have selected RowKeys
                // removed, and are sorted by DisplayName.
                return FilteredAvailableAppsByTag.Where(i => Content != null && !Content.SelectedAppRows.Contains(i.RowKey))
                    .OrderBy(i => i.DisplayName)
                    .ToList();
            }
        }

        /// <summary>
        /// Lists apps from AppData.Apps whose RowKey is in SelectedAppRows, in DisplayName order;
        /// unlike the available list there is no DistinctBy, so an app repeated in Apps with the
        /// same RowKey appears once per occurrence.
        /// </summary>
        protected List<AppEntity> FilteredSelectedAppItems
        {
            get
            {
                // Returns an empty list instead of throwing when Content is null.
                if (Content == null)
                {
                    return new();
                }

                // Uses the same three-field, case-insensitive match as the available pane, but
                // against SearchSelectedTerm.
                if (!string.IsNullOrEmpty(SearchSelectedTerm))
                {
                    return Content.AppData.Apps.Where(i => Content.SelectedAppRows.Contains(i.RowKey))
                        .Where(i =>
                        (!string.IsNullOrEmpty(i.DisplayName) && i.DisplayName.Contains(SearchSelectedTerm, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(i.DisplayNameFr) && i.DisplayNameFr.Contains(SearchSelectedTerm, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(i.Publisher) ? i.Publisher.Contains(SearchSelectedTerm, StringComparison.OrdinalIgnoreCase) : false)
                        )
                        .OrderBy(i => i.DisplayName)
                        .ToList();
                }

                return Content.AppData.Apps.Where(i => Content.SelectedAppRows.Contains(i.RowKey))
                    .OrderBy(i => i.DisplayName)
                    .ToList();
            }
        }

        /// <summary>
        /// The tag filter stage that feeds FilteredAvailableAppItems; the result has at most one
        /// app per RowKey.
        /// </summary>
        protected List<AppEntity> FilteredAvailableAppsByTag
        {
            get
            {
                if (Content == null)
                {
                    return new();
                }

                // A null tag, a tag with an empty RowKey, or the "none" entry added in
                // OnInitializedAsync means all apps. Otherwise an app is kept only if some
                // assignment pairs its RowKey with the tag's RowKey; e.g. assignments (A,T) and
                // (B,T) with tag T keep apps A and B. The assignment query is re-evaluated for
                // every app.
                List<AppEntity> availableApps = string.IsNullOrEmpty(SelectedAppTag?.RowKey) || SelectedAppTag.RowKey == "none" ? Content.AppData.Apps.DistinctBy(i => i.RowKey).ToList() : Content.AppData.Apps.Where(i => Content.AppData.AppTagAssignments.Where(e => e.TagRowKey == SelectedAppTag.RowKey)
                        .Select(assignment => assignment.AppRowKey).Contains(i.RowKey)).ToList();


                // DistinctBy keeps the first app for each RowKey, so duplicate rows in
                // AppData.Apps show once.
                return availableApps.DistinctBy(i => i.RowKey).ToList();
            }
        }

        /// <summary>
        /// Options for the tag select: the "none" entry first, then the data's tags.
        /// </summary>
        List<AppTagEntity> AppTags { get; set; } = new();

        /// <summary>
        /// Null until OnInitializedAsync sets it; the ?. in FilteredAvailableAppsByTag treats null
        /// as unfiltered.
        /// </summary>
        AppTagEntity SelectedAppTag { get; set; }

        /// <summary>
        /// Builds the tag list and selects the unfiltered entry so every app is shown at first.
        /// This throws if Content or its AppData is null.
        /// </summary>
        protected async override Task OnInitializedAsync()
        {
            // The "none" RowKey is the value FilteredAvailableAppsByTag checks for to skip tag
            // filtering; its label comes from the localizer and is null if the localizer is null.
            AppTags.Add(new() { DisplayName = FESharedResourceLocalizer?["UnfilteredText"], RowKey = "none" });
            AppTags.AddRange(Content.AppData.AppTags.OrderBy(i => i.DisplayName));
            SelectedAppTag = AppTags.First();

            // Clearing the flag before rendering lets an empty available list show the no-results
            // text instead of the ring.
            isLoading = false;
            // The render request goes through InvokeAsync so StateHasChanged runs on the
            // component's dispatcher.
            await InvokeAsync(() =>
            {
                StateHasChanged();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Queries Microsoft Graph for mobile apps of type iosVppApp, requesting only the id,
        /// follows every result page and returns the ids. On any exception it logs and returns an
        /// empty list.
        /// </summary>
        private async Task<List<string>> GetAvailableApps()
        {
            var availableApps = new List<string>();
            try
            {
                // The required read scope is assigned on the shared authentication provider before
                // the Graph request is made.
                GraphAuthenticationProvider.Scopes = new()
                {
                    "https://graph.microsoft.com/DeviceManagementApps.Read.All",
                };

                var mobileApps = await GraphServiceClient.DeviceAppManagement.MobileApps.GetAsync(requestConfiguration =>
                {
                    // An OData filter restricts results to iosVppApp, and Select limits each item
                    // to its id.
                    requestConfiguration.QueryParameters.Filter = "isOf('microsoft.graph.iosVppApp')";
                    requestConfiguration.QueryParameters.Select = ["id"];

                }).ConfigureAwait(false);

                List<MobileApp> mobileAppsList = new List<MobileApp>();

                // The callback returns true for every item, so the iterator keeps fetching pages
                // until the last one, collecting the first page's items and all later items into
                // mobileAppsList.
                var pageIterator = PageIterator<MobileApp, MobileAppCollectionResponse>
                .CreatePageIterator(GraphServiceClient, mobileApps, (mobileApp) =>
                {
                    mobileAppsList.Add(mobileApp);
                    return true;
                });


                await pageIterator.IterateAsync().ConfigureAwait(false);

                // The success path returns here; the empty availableApps list is returned only
                // after an exception.
                return mobileAppsList.Select(i => i.Id).ToList();
            }
            catch (Exception ex)
            {
                // The exception is logged with its message and not rethrown, so callers see an
                // empty list instead of a failure.
                DorneNoLogger.LogErrorMessage(ex, $"Error getting Graph apps for select apps dialog: {ex.Message}");
            }
            return availableApps;
        }

        /// <summary>
        /// Adds the RowKey only if it is absent, so SelectedAppRows holds no duplicates from this
        /// path. The callback's receiver is this component, so it re-renders after the click and
        /// the app moves to the selected pane.
        /// </summary>
        void SelectApp(AppEntity app)
        {
            if (!Content.SelectedAppRows.Contains(app.RowKey))
            {
                Content.SelectedAppRows.Add(app.RowKey);
            }
        }

        /// <summary>
        /// Removes the app's RowKey, and the re-render after the callback returns it to the
        /// available pane if it passes the current tag and search filters.
        /// </summary>
        void DeselectApp(AppEntity app)
        {
            if (Content.SelectedAppRows.Contains(app.RowKey))
            {
                Content.SelectedAppRows.Remove(app.RowKey);
            }
        }

        /// <summary>
        /// Only closes the dialog; the selection has already been written into Content by SelectApp
        /// and DeselectApp.
        /// </summary>
        async Task SaveAsync()
        {
            await Dialog.CloseAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a header with counts and a two-column grid of available and selected cards. The
        /// sequence numbers are fixed constants so Blazor's diffing can match frames between
        /// renders; they must stay unique and unchanged at each call site.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<FluentDialogHeader>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(header =>
            {
                // The available count reflects the tag, selection and search filters, while the
                // selected count at 217 is the raw SelectedAppRows count and ignores the
                // selected-pane search.
                header.AddContent(2, FilteredAvailableAppItems.Count);
                header.AddContent(3, " ");
                header.AddContent(4, (string)FESharedResourceLocalizer?["ChoicesText"]);
                header.AddContent(5, ", ");
                header.AddContent(6, Content.SelectedAppRows.Count);
                header.AddContent(7, " ");
                header.AddContent(8, (string)FESharedResourceLocalizer?["SelectedText"]);
            }));
            builder.CloseComponent();

            builder.OpenComponent<FluentDialogBody>(10);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(body =>
            {
                body.OpenComponent<FluentGrid>(12);
                body.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<FluentGridItem>(14);
                    // xs 12 makes each card full width on narrow screens; sm 6 puts the two cards
                    // side by side.
                    grid.AddAttribute(15, "xs", (int?)12);
                    grid.AddAttribute(16, "sm", (int?)6);
                    grid.AddAttribute(17, "ChildContent", (RenderFragment)(gridItem =>
                    {
                        gridItem.OpenComponent<FluentCard>(18);
                        gridItem.AddAttribute(19, "Height", "fit-content");
                        gridItem.AddAttribute(20, "Width", "100%");
                        gridItem.AddAttribute(21, "ChildContent", (RenderFragment)(card =>
                        {
                            card.OpenComponent<FluentLabel>(22);
                            card.AddAttribute(23, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(24, (string)FESharedResourceLocalizer?["AvailableAppsHeader"]);
                            }));
                            card.CloseComponent();

                            card.OpenComponent<FluentStack>(26);
                            card.AddAttribute(27, "Orientation", Microsoft.FluentUI.AspNetCore.Components.Orientation.Horizontal);
                            card.AddAttribute(28, "HorizontalGap", (int?)0);
                            card.AddAttribute(29, "ChildContent", (RenderFragment)(stack =>
                            {
                                stack.OpenComponent<FluentSearch>(30);
                                stack.AddAttribute(31, "Placeholder", (string)FESharedResourceLocalizer?["SearchAppsPlaceholder"]);
                                stack.AddAttribute(32, "Style", "flex-grow: 1;");
                                // Value, ValueChanged and ValueExpression together give two-way
                                // binding, so typing goes through the SearchAvailableTerm setter
                                // and triggers a re-render.
                                stack.AddAttribute(33, "Value", SearchAvailableTerm);
                                stack.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SearchAvailableTerm = value));
                                stack.AddAttribute(35, "ValueExpression", (Expression<Func<string>>)(() => SearchAvailableTerm));
                                stack.CloseComponent();

                                // The tag select writes the chosen tag into SelectedAppTag, and
                                // the next render recomputes the available list for that tag.
                                stack.OpenComponent<FluentSelect<AppTagEntity>>(37);
                                stack.AddAttribute(38, "Items", AppTags);
                                stack.AddAttribute(39, "OptionText", (Func<AppTagEntity, string>)(i => i.DisplayName));
                                stack.AddAttribute(40, "Style", "min-width: 150px; width: 150px;");
                                stack.AddAttribute(41, "SelectedOption", SelectedAppTag);
                                stack.AddAttribute(42, "SelectedOptionChanged", EventCallback.Factory.Create<AppTagEntity>(this, value => SelectedAppTag = value));
                                stack.CloseComponent();
                            }));
                            card.CloseComponent();

                            card.OpenElement(44, "div");
                            // A fixed-height scroll container gives Virtualize a scrollable parent
                            // whose viewport decides which rows are created.
                            card.AddAttribute(45, "style", "height: calc(70vh - 150px); overflow-y:scroll");
                            card.AddAttribute(46, "tabindex", "-1");
                            card.OpenComponent<FluentListbox<AppEntity>>(47);
                            card.AddAttribute(48, "Style", "min-width: 250px;");
                            card.AddAttribute(49, "ChildContent", (RenderFragment)(listbox =>
                            {
                                listbox.OpenComponent<Virtualize<AppEntity>>(50);
                                // Virtualize renders only visible rows, using an estimated
                                // 100-pixel row height and 4 extra rows beyond the visible area.
                                listbox.AddAttribute(51, "Items", FilteredAvailableAppItems);
                                listbox.AddAttribute(52, "ItemSize", 100f);
                                listbox.AddAttribute(53, "OverscanCount", 4);
                                listbox.AddAttribute(54, "ItemContent", (RenderFragment<AppEntity>)(app => item =>
                                {
                                    item.OpenComponent<DeployFormAppItem>(55);
                                    item.AddAttribute(56, "App", app);
                                    // Passes the first token whose RowKey equals the app's
                                    // AppTokenRowKey, or null if none matches.
                                    item.AddAttribute(57, "AppToken", Content.AppData.AppTokens.Where(i => i.RowKey == app.AppTokenRowKey).FirstOrDefault());
                                    // The assignment and tag lookups run for every rendered row,
                                    // scanning all assignments each time.
                                    item.AddAttribute(58, "AppTagAssignments", Content.AppData.AppTagAssignments.Where(i => i.AppRowKey == app.RowKey).ToList());
                                    item.AddAttribute(59, "AppTags", Content.AppData.AppTags);
                                    // Available-pane rows get only the SelectApp callback, so
                                    // clicking an item moves it to the selected list.
                                    item.AddAttribute(60, "SelectApp", EventCallback.Factory.Create<AppEntity>(this, SelectApp));
                                    item.CloseComponent();
                                }));
                                listbox.AddAttribute(61, "EmptyContent", (RenderFragment)(empty =>
                                {
                                    // While isLoading is true, a centered progress ring replaces
                                    // the empty-list message, and the early return keeps the
                                    // no-results stack from also rendering.
                                    if (isLoading)
                                    {
                                        empty.OpenComponent<FluentStack>(62);
                                        empty.AddAttribute(63, "Orientation", Microsoft.FluentUI.AspNetCore.Components.Orientation.Vertical);
                                        empty.AddAttribute(64, "HorizontalAlignment", Microsoft.FluentUI.AspNetCore.Components.HorizontalAlignment.Center);
                                        empty.AddAttribute(65, "ChildContent", (RenderFragment)(loading =>
                                        {
                                            loading.OpenComponent<FluentProgressRing>(66);
                                            loading.CloseComponent();
                                        }));
                                        empty.CloseComponent();
                                        return;
                                    }

                                    // Once loading is over, an empty list means the filters
                                    // matched nothing, so a localized no-results message is shown.
                                    empty.OpenComponent<FluentStack>(67);
                                    empty.AddAttribute(68, "Orientation", Microsoft.FluentUI.AspNetCore.Components.Orientation.Vertical);
                                    empty.AddAttribute(69, "HorizontalAlignment", Microsoft.FluentUI.AspNetCore.Components.HorizontalAlignment.Center);
                                    empty.AddAttribute(70, "ChildContent", (RenderFragment)(noResults =>
                                    {
                                        noResults.OpenElement(71, "p");
                                        noResults.AddContent(72, (string)FESharedResourceLocalizer?["NoResults"]);
                                        noResults.CloseElement();
                                    }));
                                    empty.CloseComponent();
                                }));
                                listbox.CloseComponent();
                            }));
                            card.CloseComponent();
                            // Frames close in reverse order of opening: first the listbox
                            // component, then the wrapping div element.
                            card.CloseElement();
                        }));
                        gridItem.CloseComponent();
                    }));
                    grid.CloseComponent();

                    // The selected pane mirrors the available pane, but its header stack holds
                    // only a search box and no tag select.
                    grid.OpenComponent<FluentGridItem>(74);
                    grid.AddAttribute(75, "xs", (int?)12);
                    grid.AddAttribute(76, "sm", (int?)6);
                    grid.AddAttribute(77, "ChildContent", (RenderFragment)(gridItem =>
                    {
                        gridItem.OpenComponent<FluentCard>(78);
                        gridItem.AddAttribute(79, "Height", "fit-content");
                        gridItem.AddAttribute(80, "Width", "100%");
                        gridItem.AddAttribute(81, "ChildContent", (RenderFragment)(card =>
                        {
                            card.OpenComponent<FluentLabel>(82);
                            card.AddAttribute(83, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(84, (string)FESharedResourceLocalizer?["SelectedAppsHeader"]);
                            }));
                            card.CloseComponent();

                            card.OpenComponent<FluentStack>(86);
                            card.AddAttribute(87, "Orientation", Microsoft.FluentUI.AspNetCore.Components.Orientation.Horizontal);
                            card.AddAttribute(88, "ChildContent", (RenderFragment)(stack =>
                            {
                                stack.OpenComponent<FluentSearch>(89);
                                stack.AddAttribute(90, "Placeholder", (string)FESharedResourceLocalizer?["SearchAppsPlaceholder"]);
                                stack.AddAttribute(91, "Style", "flex-grow: 1;");
                                stack.AddAttribute(92, "Value", SearchSelectedTerm);
                                stack.AddAttribute(93, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SearchSelectedTerm = value));
                                stack.AddAttribute(94, "ValueExpression", (Expression<Func<string>>)(() => SearchSelectedTerm));
                                stack.CloseComponent();
                            }));
                            card.CloseComponent();

                            card.OpenElement(96, "div");
                            card.AddAttribute(97, "style", "height: calc(70vh - 150px); overflow-y:scroll");
                            card.AddAttribute(98, "tabindex", "-1");
                            card.OpenComponent<FluentListbox<AppEntity>>(99);
                            card.AddAttribute(100, "Style", "min-width: 250px;");
                            card.AddAttribute(101, "ChildContent", (RenderFragment)(listbox =>
                            {
                                listbox.OpenComponent<Virtualize<AppEntity>>(102);
                                // The selected list ignores the tag filter, so selected apps stay
                                // visible whatever tag is chosen in the available pane.
                                listbox.AddAttribute(103, "Items", FilteredSelectedAppItems);
                                listbox.AddAttribute(104, "ItemSize", 100f);
                                listbox.AddAttribute(105, "OverscanCount", 4);
                                listbox.AddAttribute(106, "ItemContent", (RenderFragment<AppEntity>)(app => item =>
                                {
                                    item.OpenComponent<DeployFormAppItem>(107);
                                    item.AddAttribute(108, "App", app);
                                    item.AddAttribute(109, "AppToken", Content.AppData.AppTokens.Where(i => i.RowKey == app.AppTokenRowKey).FirstOrDefault());
                                    item.AddAttribute(110, "AppTagAssignments", Content.AppData.AppTagAssignments.Where(i => i.AppRowKey == app.RowKey).ToList());
                                    item.AddAttribute(111, "AppTags", Content.AppData.AppTags);
                                    // IsDeselect and the DeselectApp callback switch the row to
                                    // removal mode, so clicking moves the app back out of the
                                    // selection.
                                    item.AddAttribute(112, "IsDeselect", true);
                                    item.AddAttribute(113, "DeselectApp", EventCallback.Factory.Create<AppEntity>(this, DeselectApp));
                                    item.CloseComponent();
                                }));
                                // The selected pane has no loading state; an empty selection or a
                                // search with no matches shows the no-results text directly.
                                listbox.AddAttribute(114, "EmptyContent", (RenderFragment)(empty =>
                                {
                                    empty.OpenElement(115, "p");
                                    empty.AddContent(116, (string)FESharedResourceLocalizer?["NoResults"]);
                                    empty.CloseElement();
                                }));
                                listbox.CloseComponent();
                            }));
                            card.CloseComponent();
                            card.CloseElement();
                        }));
                        gridItem.CloseComponent();
                    }));
                    grid.CloseComponent();
                }));
                body.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
