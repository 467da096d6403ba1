/*
 * Renders the Experimental page of the setup configuration as a hand-built Blazor render tree: a
 * page title, then a grid whose first column holds a card of feature switches. BuildRenderTree
 * lays out the page and hands the card body to BuildCardContent. BuildCardContent reads and writes
 * flags on the shared State.Configuration object directly through each switch's two-way binding.
 * Help texts come from the shared localizer, and two of them are formatted with group names built
 * from the configuration's device group prefix. Changes stay in memory until the Save button calls
 * SaveConfigurationAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.FluentUI.AspNetCore.Components;
using DorneNo.Common;
using DorneNo.FE.Client.Models;
using DorneNo.FE.Shared;
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace DorneNo.FE.Client.ConfigTabs
{
    #region ExperimentalTab class

    /// <summary>
    /// Represents the code for the Experimental tab in Setup experience
    /// </summary>
    public class ExperimentalTab : ClientComponentBase
    {
        /// <summary>
        /// Concatenates the configured prefix with a fixed suffix, so prefix "Lab" gives "Lab-All
        /// Hybrid Azure AD Joined Devices". When State, Configuration or the prefix is null, the
        /// null concatenates as empty and leaves "-All Hybrid Azure AD Joined Devices".
        /// </summary>
        private string hybridAadGroupName { get { return State?.Configuration?.DeviceGroupNamePrefix + "-All Hybrid Azure AD Joined Devices"; } }
        /// <summary>
        /// Same pattern as the hybrid name with the plain Azure AD suffix. It is recomputed on
        /// every read, so it follows prefix changes on the next render.
        /// </summary>
        private string aadGroupName { get { return State?.Configuration?.DeviceGroupNamePrefix + "-All Azure AD Joined Devices"; } }
        /// <summary>
        /// Inserts the hybrid group name as argument 0 of the localized format string, formatted
        /// with the current culture. The result is later rendered as raw markup, so any HTML in the
        /// resource text takes effect.
        /// </summary>
        private string HybridAadGroupHelpText {  get { return string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer["AutoPilotDeviceNamingHybridAadHelpText"], hybridAadGroupName); } }
        /// <summary>
        /// Counterpart for the Azure AD naming switch. string.Format throws a FormatException if
        /// the localized text refers to an argument index above 0, because only one argument is
        /// supplied.
        /// </summary>
        private string AadGroupHelpText { get { return string.Format(CultureInfo.CurrentCulture, FESharedResourceLocalizer["AutoPilotDeviceNamingAadHelpText"], aadGroupName); } }
        /// <summary>
        /// Writes a fixed log line when a toast action is clicked; the toast result passed in is
        /// not inspected.
        /// </summary>
        private void HandleTopAction(ToastResult result)
        {
            DorneNoLogger.LogInformationMessage("Toast clicked");
        }

        /// <summary>
        /// Builds the page in code instead of markup. Sequence numbers are constants the renderer
        /// uses to match frames between renders, so each call keeps its fixed number. The card body
        /// in BuildCardContent uses 20 to 124, which is why the second grid item resumes at 125.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The page title's content is a fragment that joins two localized strings with a " | "
            // separator. A null localizer yields null content, which renders nothing.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddContent(2, (string)FESharedResourceLocalizer?["ConfigLink"]);
                title.AddContent(3, " | ");
                title.AddContent(4, (string)FESharedResourceLocalizer?["ExperimentalTitle"]);
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n\n");

            // At md and above, the first grid item spans 6 of 12 columns. At xs and sm it takes
            // the full width.
            builder.OpenComponent<FluentGrid>(6);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<FluentGridItem>(8);
                grid.AddComponentParameter(9, "xs", (int?)12);
                grid.AddComponentParameter(10, "sm", (int?)12);
                grid.AddComponentParameter(11, "md", (int?)6);
                grid.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<FluentStack>(13);
                    item.AddComponentParameter(14, "Orientation", Orientation.Vertical);
                    item.AddAttribute(15, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<FluentCard>(16);
                        stack.AddComponentParameter(17, "Height", "fit-content");
                        stack.AddComponentParameter(18, "AreaRestricted", false);
                        // The card body is passed as a method group converted to RenderFragment.
                        // It is rebuilt on every render of this component, so it always reflects
                        // the current State values.
                        stack.AddAttribute(19, "ChildContent", (RenderFragment)BuildCardContent);
                        stack.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
                grid.AddMarkupContent(125, "\n    ");

                // The second item sets no breakpoint sizes and holds a vertical stack with a gap
                // of 10.
                grid.OpenComponent<FluentGridItem>(126);
                grid.AddAttribute(127, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<FluentStack>(128);
                    item.AddComponentParameter(129, "Orientation", Orientation.Vertical);
                    item.AddComponentParameter(130, "VerticalGap", (int?)10);
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Fills the card with a subtitle, then six switch-and-help-label pairs, each bound to one
        /// boolean of State.Configuration, and finally the Save button. Every pair follows the same
        /// pattern. Adding a feature means copying a block and giving it fresh sequence numbers
        /// that do not collide with the 125 onward used by BuildRenderTree.
        /// </summary>
        private void BuildCardContent(RenderTreeBuilder card)
        {
            card.OpenComponent<FluentLabel>(20);
            card.AddComponentParameter(21, "Typo", Typography.Subject);
            card.AddComponentParameter(22, "Style", "padding-bottom: 5px;");
            card.AddAttribute(23, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(24, (string)FESharedResourceLocalizer?["ExperimentalFeaturesSubtitle"]);
            }));
            card.CloseComponent();

            // Without a configuration the card shows only the subtitle. No switches or Save button
            // are emitted, so nothing is bound to a missing object.
            if (State?.Configuration == null)
            {
                return;
            }

            // Grade level groups
            card.OpenComponent<FluentSwitch>(25);
            card.AddComponentParameter(26, "Style", "padding-top: 10px;");
            // Checked and unchecked messages are the same string, so the caption does not change
            // with the switch state.
            card.AddComponentParameter(27, "CheckedMessage", (string)FESharedResourceLocalizer?["GradeLevelGroupsText"]);
            card.AddComponentParameter(28, "UncheckedMessage", (string)FESharedResourceLocalizer?["GradeLevelGroupsText"]);
            // Value is read once per render, while ValueChanged writes the new value straight into
            // the shared configuration. The callback is created with this component as receiver,
            // so the component is told of the event and can re-render.
            card.AddComponentParameter(29, "Value", State.Configuration.EnableGradeLevelGroups);
            card.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => State.Configuration.EnableGradeLevelGroups = value));
            // ValueExpression names the bound property, which Blazor forms use to identify the
            // field, for example during validation.
            card.AddComponentParameter(31, "ValueExpression", (Expression<Func<bool>>)(() => State.Configuration.EnableGradeLevelGroups));
            card.CloseComponent();
            card.AddMarkupContent(32, "\n                    ");
            card.OpenComponent<FluentLabel>(33);
            // Help labels use the Info color to set them apart from the switch captions.
            card.AddComponentParameter(34, "Color", (Color?)Color.Info);
            card.AddAttribute(35, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(36, (string)FESharedResourceLocalizer?["GradeLevelGroupsHelpText"]);
            }));
            card.CloseComponent();
            card.AddMarkupContent(37, "\n                    ");

            // Mac support
            card.OpenComponent<FluentSwitch>(38);
            card.AddComponentParameter(39, "Style", "padding-top: 10px;");
            card.AddComponentParameter(40, "CheckedMessage", (string)FESharedResourceLocalizer?["MacSupportText"]);
            card.AddComponentParameter(41, "UncheckedMessage", (string)FESharedResourceLocalizer?["MacSupportText"]);
            // Mac support uses the same binding pattern. Nothing here ties this flag to the Mac
            // VPP group automation switch below, so each can be set independently.
            card.AddComponentParameter(42, "Value", State.Configuration.EnableMacSupport);
            card.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => State.Configuration.EnableMacSupport = value));
            card.AddComponentParameter(44, "ValueExpression", (Expression<Func<bool>>)(() => State.Configuration.EnableMacSupport));
            card.CloseComponent();
            card.AddMarkupContent(45, "\n                    ");
            card.OpenComponent<FluentLabel>(46);
            card.AddComponentParameter(47, "Color", (Color?)Color.Info);
            card.AddAttribute(48, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(49, (string)FESharedResourceLocalizer?["MacSupportHelpText"]);
            }));
            card.CloseComponent();
            card.AddMarkupContent(50, "\n                    ");

            // Mac VPP group automation
            card.OpenComponent<FluentSwitch>(51);
            card.AddComponentParameter(52, "Style", "padding-top: 10px;");
            card.AddComponentParameter(53, "CheckedMessage", (string)FESharedResourceLocalizer?["MacVppSupportText"]);
            card.AddComponentParameter(54, "UncheckedMessage", (string)FESharedResourceLocalizer?["MacVppSupportText"]);
            // Bound to its own flag; switching it on has no effect here on the Mac support value
            // above.
            card.AddComponentParameter(55, "Value", State.Configuration.EnableMacVppGroupAutomation);
            card.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => State.Configuration.EnableMacVppGroupAutomation = value));
            card.AddComponentParameter(57, "ValueExpression", (Expression<Func<bool>>)(() => State.Configuration.EnableMacVppGroupAutomation));
            card.CloseComponent();
            card.AddMarkupContent(58, "\n                    ");
            card.OpenComponent<FluentLabel>(59);
            card.AddComponentParameter(60, "Color", (Color?)Color.Info);
            card.AddAttribute(61, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(62, (string)FESharedResourceLocalizer?["MacVppSupportHelpText"]);
            }));
            card.CloseComponent();
            card.AddMarkupContent(63, "\n                    ");

            // AutoPilot support
            card.OpenComponent<FluentSwitch>(64);
            card.AddComponentParameter(65, "Style", "padding-top: 10px;");
            card.AddComponentParameter(66, "CheckedMessage", (string)FESharedResourceLocalizer?["AutoPilotSupportText"]);
            card.AddComponentParameter(67, "UncheckedMessage", (string)FESharedResourceLocalizer?["AutoPilotSupportText"]);
            // The AutoPilot switch does not enable or disable the group tag and device naming
            // switches that follow; each flag is stored separately.
            card.AddComponentParameter(68, "Value", State.Configuration.EnableAutoPilotSupport);
            card.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => State.Configuration.EnableAutoPilotSupport = value));
            card.AddComponentParameter(70, "ValueExpression", (Expression<Func<bool>>)(() => State.Configuration.EnableAutoPilotSupport));
            card.CloseComponent();
            card.AddMarkupContent(71, "\n                    ");
            card.OpenComponent<FluentLabel>(72);
            card.AddComponentParameter(73, "Color", (Color?)Color.Info);
            card.AddAttribute(74, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(75, (string)FESharedResourceLocalizer?["AutoPilotSupportHelpText"]);
            }));
            card.CloseComponent();
            card.AddMarkupContent(76, "\n                    ");

            // AutoPilot group tag update
            card.OpenComponent<FluentSwitch>(77);
            card.AddComponentParameter(78, "Style", "padding-top: 10px;");
            card.AddComponentParameter(79, "CheckedMessage", (string)FESharedResourceLocalizer?["AutoPilotGroupTagSupportText"]);
            card.AddComponentParameter(80, "UncheckedMessage", (string)FESharedResourceLocalizer?["AutoPilotGroupTagSupportText"]);
            // Writes the group tag update flag directly into the configuration, like the other
            // switches on this card.
            card.AddComponentParameter(81, "Value", State.Configuration.EnableAutoPilotGroupTagUpdate);
            card.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => State.Configuration.EnableAutoPilotGroupTagUpdate = value));
            card.AddComponentParameter(83, "ValueExpression", (Expression<Func<bool>>)(() => State.Configuration.EnableAutoPilotGroupTagUpdate));
            card.CloseComponent();
            card.AddMarkupContent(84, "\n                    ");
            card.OpenComponent<FluentLabel>(85);
            card.AddComponentParameter(86, "Color", (Color?)Color.Info);
            card.AddAttribute(87, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(88, (string)FESharedResourceLocalizer?["AutoPilotGroupTagSupportHelpText"]);
            }));
            card.CloseComponent();
            card.AddMarkupContent(89, "\n                    ");

            // AutoPilot Azure AD device naming
            card.OpenComponent<FluentSwitch>(90);
            card.AddComponentParameter(91, "Style", "padding-top: 10px;");
            card.AddComponentParameter(92, "CheckedMessage", (string)FESharedResourceLocalizer?["AutoPilotDeviceNamingAadText"]);
            card.AddComponentParameter(93, "UncheckedMessage", (string)FESharedResourceLocalizer?["AutoPilotDeviceNamingAadText"]);
            // Binds the Azure AD device naming flag. Its help label below is the one that shows
            // the prefix-derived group name.
            card.AddComponentParameter(94, "Value", State.Configuration.EnableAutoPilotAzureAdDeviceNaming);
            card.AddComponentParameter(95, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => State.Configuration.EnableAutoPilotAzureAdDeviceNaming = value));
            card.AddComponentParameter(96, "ValueExpression", (Expression<Func<bool>>)(() => State.Configuration.EnableAutoPilotAzureAdDeviceNaming));
            card.CloseComponent();
            card.AddMarkupContent(97, "\n                    ");
            card.OpenComponent<FluentLabel>(98);
            card.AddComponentParameter(99, "Color", (Color?)Color.Info);
            card.AddAttribute(100, "ChildContent", (RenderFragment)(label =>
            {
                // Cast to MarkupString so the formatted help text is inserted as HTML rather than
                // escaped. It is re-read on each render, so the displayed group name matches the
                // current prefix.
                label.AddContent(101, (MarkupString)AadGroupHelpText);
            }));
            card.CloseComponent();
            card.AddMarkupContent(102, "\n                    ");

            // AutoPilot hybrid Azure AD device naming
            card.OpenComponent<FluentSwitch>(103);
            card.AddComponentParameter(104, "Style", "padding-top: 10px;");
            card.AddComponentParameter(105, "CheckedMessage", (string)FESharedResourceLocalizer?["AutoPilotDeviceNamingHybridAadText"]);
            card.AddComponentParameter(106, "UncheckedMessage", (string)FESharedResourceLocalizer?["AutoPilotDeviceNamingHybridAadText"]);
            // Binds the hybrid naming flag; it can be switched on alongside the Azure AD naming
            // flag, as no code here makes them exclusive.
            card.AddComponentParameter(107, "Value", State.Configuration.EnableAutoPilotHybridAdDeviceNaming);
            card.AddComponentParameter(108, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => State.Configuration.EnableAutoPilotHybridAdDeviceNaming = value));
            card.AddComponentParameter(109, "ValueExpression", (Expression<Func<bool>>)(() => State.Configuration.EnableAutoPilotHybridAdDeviceNaming));
            card.CloseComponent();
            card.AddMarkupContent(110, "\n                    ");
            card.OpenComponent<FluentLabel>(111);
            card.AddComponentParameter(112, "Color", (Color?)Color.Info);
            card.AddAttribute(113, "ChildContent", (RenderFragment)(label =>
            {
                // Same raw-markup rendering, here showing the hybrid group name derived from the
                // prefix.
                label.AddContent(114, (MarkupString)HybridAadGroupHelpText);
            }));
            card.CloseComponent();
            card.AddMarkupContent(115, "\n                    ");

            // Save button
            card.OpenComponent<FluentStack>(116);
            // Aligns the button stack to the end of the row.
            card.AddComponentParameter(117, "HorizontalAlignment", HorizontalAlignment.End);
            card.AddAttribute(118, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<FluentButton>(119);
                buttons.AddComponentParameter(120, "Type", (ButtonType?)ButtonType.Reset);
                buttons.AddComponentParameter(121, "Appearance", (Appearance?)Appearance.Accent);
                // Clicking calls SaveConfigurationAsync with the mouse event. Because the switches
                // have already written into State.Configuration, that call sees every change made
                // on this card.
                buttons.AddComponentParameter(122, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveConfigurationAsync));
                buttons.AddAttribute(123, "ChildContent", (RenderFragment)(button =>
                {
                    // The cast applies before the null-coalescing, so a null localizer or missing
                    // entry becomes an empty string and the button shows no text.
                    button.AddContent(124, (string)FESharedResourceLocalizer?["SaveButtonTitle"] ?? "");
                }));
                buttons.CloseComponent();
            }));
            card.CloseComponent();
        }
    }
    #endregion ExperimentalTab class
}
