/*
 * Renders the admin configuration page at /config as a row of Fluent UI tabs, one per entry in a
 * static table. The page state is cascaded to everything below it, and an AuthorizeView wraps the
 * tab strip. The tab strip appears only when that state marks the current user as an admin. The
 * selected tab id lives in a field that the tabs update through a two-way callback, so re-renders
 * keep the user's choice.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using Icons = Microsoft.FluentUI.AspNetCore.Components.Icons;
using Microsoft.JSInterop;
using Microsoft.Kiota.Abstractions.Authentication;
using DorneNo.FE.Shared.Dto;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Client.ConfigTabs;

namespace DorneNo.FE.Client.Pages
{
    [Route("/config")]
    public class Config : ClientPageBase
    {
        /// <summary>
        /// Array order is display order; each Id is the value the selected-tab field holds,
        /// LabelKey is looked up in the shared localizer, and Component is instantiated as the tab
        /// body.
        /// </summary>
        private static readonly (string Id, string LabelKey, Type Component)[] tabs =
        {
            ("onboarding", "OnboardingTitle", typeof(OnboardingTab)),
            ("general", "GeneralTitle", typeof(GeneralTab)),
            ("notifications", "NotificationsTitle", typeof(NotificationsTab)),
            ("integrations", "IntegrationTitle", typeof(IntegrationsTab)),
            ("locations", "LocationsTitle", typeof(LocationsTab)),
            ("apps", "AppsTitle", typeof(AppsTab)),
            ("devices", "DevicesTitle", typeof(DevicesTab)),
            ("deviceGroups", "DeviceGroupsTitle", typeof(DeviceGroupsTab)),
            ("requests", "RequestsTitle", typeof(RequestsTab)),
            ("tags", "TagsTitle", typeof(TagsTab)),
            ("experimental", "ExperimentalTitle", typeof(ExperimentalTab)),
            ("support", "SupportTitle", typeof(SupportTab)),
        };

        /// <summary>
        /// Opens on the "general" tab even though "onboarding" is listed first.
        /// </summary>
        private string activeid = "general";

        //Referenced in fluentTabs
        private FluentTab lastChangedTab;

        private void HandleOnTabChange(FluentTab tab)
        {
            lastChangedTab = tab;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Cascades State so every tab component can receive it without explicit parameters.
            builder.OpenComponent<CascadingValue<StateDto>>(0);
            builder.AddComponentParameter(1, "Value", State);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(viewBuilder =>
            {
                viewBuilder.OpenComponent<AuthorizeView>(3);
                // Both branches render the same content, so the sign-in state does not decide
                // visibility; the admin check inside RenderConfigTabs does.
                viewBuilder.AddAttribute(4, "Authorized", (RenderFragment<AuthenticationState>)(context => RenderConfigTabs));
                viewBuilder.AddAttribute(5, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => RenderConfigTabs));
                viewBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderConfigTabs(RenderTreeBuilder builder)
        {
            // A null State counts as non-admin, so nothing is rendered until state with the admin
            // flag arrives.
            if (!(State?.IsCurrentUserAdmin ?? false))
            {
                return;
            }

            builder.OpenComponent<FluentTabs>(0);
            builder.AddComponentParameter(1, "OnTabChange", EventCallback.Factory.Create<FluentTab>(this, HandleOnTabChange));
            builder.AddComponentParameter(2, "Width", "90%");
            builder.AddComponentParameter(3, "ActiveTabId", activeid);
            // Writing the new id back keeps the tabs from returning to the stored id on the next
            // render.
            builder.AddComponentParameter(4, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, value => activeid = value));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(tabsBuilder =>
            {
                foreach (var tab in tabs)
                {
                    tabsBuilder.OpenComponent<FluentTab>(6);
                    tabsBuilder.AddComponentParameter(7, "Id", tab.Id);
                    if (tab.Id == "onboarding")
                    {
                        // Sequence 8 is skipped for the other tabs, which the diff handles because
                        // the numbers are fixed in source.
                        tabsBuilder.AddComponentParameter(8, "Icon", new Icons.Regular.Size24.Rocket());
                    }
                    tabsBuilder.AddComponentParameter(9, "Label", (string)FESharedResourceLocalizer?[tab.LabelKey]);
                    // Tab bodies render only when their tab is selected, not all at page load.
                    tabsBuilder.AddComponentParameter(10, "DeferredLoading", true);
                    tabsBuilder.AddAttribute(11, "ChildContent", (RenderFragment)(contentBuilder =>
                    {
                        // Builds the body from the Type stored in the table.
                        contentBuilder.OpenComponent(12, tab.Component);
                        contentBuilder.CloseComponent();
                    }));
                    tabsBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
    }
}
