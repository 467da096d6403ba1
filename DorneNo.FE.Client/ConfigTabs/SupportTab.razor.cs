/*
 * Renders a support page showing the signed-in user's identity details, the claims of both the
 * principal and the current access token, the token's expiry and scopes, and cards with a
 * documentation link, version numbers and a change log. OnInitializedAsync runs first: it awaits
 * the cascaded authentication state, requests an access token and, only if one is returned, copies
 * the token, the principal and several claim-derived values into public properties.
 * BuildRenderTree reads those properties on every render, so it must cope with them being null,
 * both before initialization finishes and after a redirect to sign-in. GetAccessTokenClaims
 * decodes the token's payload segment into a dictionary for the token claims list. When the change
 * log markdown has been converted, a cascaded callback is invoked so an ancestor can rebuild its
 * table of contents.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.FluentUI.AspNetCore.Components;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using System.Net.Http.Json;
using Microsoft.Identity.Web;
using Lumagate.StringHelpers;
using DorneNo.FE.Client.Models;

namespace DorneNo.FE.Client.ConfigTabs;

/// <summary>
/// Builds its markup by hand in BuildRenderTree rather than from a template; TokenProvider,
/// Navigator, State, FESharedResourceLocalizer and NavigateToUrlAsync are used here but are not
/// declared in this class, so they are reached through ClientComponentBase.
/// </summary>
public class SupportTab : ClientComponentBase
{
    /// <summary>
    /// Supplied by an ancestor that cascades the authentication state and awaited once in
    /// OnInitializedAsync; the default! initializer only silences the nullable warning, so the
    /// component expects to be rendered beneath such a provider.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState> AuthenticationState { get; set; } = default!;
    /// <summary>
    /// Set together with AccessToken, and only after a token was obtained; until then it is null,
    /// which the render code handles with ?. and ??.
    /// </summary>
    public ClaimsPrincipal? AuthenticatedUser { get; set; }
    /// <summary>
    /// Its Value is printed and decoded for the token claims, and its Expires and GrantedScopes
    /// feed the expiry and scope sections.
    /// </summary>
    public AccessToken? AccessToken { get; set; }

    /// <summary>
    /// Claim-derived identity values filled during initialization; the render tree prints each
    /// after a fixed caption, and a null prints as an empty value.
    /// </summary>
    public string? TenantId { get; set; }
    public string? ObjectId { get; set; }
    public string? LoginHint { get; set; }

    public string? NameIdentifier { get; set; }
    public string? DomainHint { get; set; }
    public string? HomeObjectId { get; set; }
    public string? HomeTenantId { get; set; }

    /// <summary>
    /// Provided by an ancestor and invoked after the change log markdown is converted. If no
    /// ancestor cascades it, the default EventCallback has no delegate and invoking it does
    /// nothing.
    /// </summary>
    [CascadingParameter]
    public EventCallback OnRefreshTableOfContents { get; set; }
    /// <summary>
    /// Parameterless adapter with the shape EventCallback.Factory.Create needs, passed as the
    /// change log MarkdownSection's OnContentConverted handler.
    /// </summary>
    private async Task RefreshTableOfContents()
    {
        await OnRefreshTableOfContents.InvokeAsync().ConfigureAwait(false);
    }
    /// <summary>
    /// Blazor renders the component once while this method is still awaiting, so the first render
    /// shows empty identity fields and no token sections; when the method completes, the component
    /// renders again with the filled properties.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Base initialization finishes before any token request is made.
        await base.OnInitializedAsync().ConfigureAwait(false);

        // Awaiting the cascaded task yields the principal; it is read here but only stored once a
        // token is available.
        AuthenticationState state = await AuthenticationState.ConfigureAwait(false);

        // When no token can be obtained, for example because interactive sign-in is required,
        // initialization redirects to sign-in and stops. In that case AccessToken and every identity
        // field below stay null.
        AccessTokenResult tokenResult = await TokenProvider.RequestAccessToken().ConfigureAwait(false);
        // TryGetToken is false when no token can be issued without user interaction; the
        // null-forgiving operators assume that in this case the result carries the URL and options
        // the sign-in navigation needs.
        if (!tokenResult.TryGetToken(out AccessToken? accessToken))
        {
            Navigator.NavigateToLogin(tokenResult.InteractiveRequestUrl!, tokenResult.InteractionOptions!);
            return;
        }

        // The render guards test this property alone, so it decides whether the expiry and scope
        // sections appear, while the identity labels tolerate nulls individually.
        AccessToken = accessToken;
        AuthenticatedUser = state.User;

        // Each Microsoft.Identity.Web extension reads one claim from the principal; these describe
        // the user as the client sees them and are independent of the claims decoded from the
        // access token, so the two lists on the page can differ.
        TenantId = state.User.GetTenantId();
        HomeObjectId = state.User.GetHomeObjectId();
        ObjectId = state.User.GetObjectId();
        HomeTenantId = state.User.GetHomeTenantId();
        LoginHint = state.User.GetLoginHint();
        NameIdentifier = state.User.GetNameIdentifierId();
        DomainHint = state.User.GetDomainHint();
    }

    /// <summary>
    /// Read only by the documentation button's click handler, which passes it to
    /// NavigateToUrlAsync.
    /// </summary>
    private string documentationUrl = "https://docs.example/DorneNo";
	
    /// <summary>
    /// Reads the claims directly from the token's payload segment. It is called from the render
    /// loop, so the decoding repeats on every render. It returns an empty dictionary when no token
    /// is held, which makes that loop render nothing.
    /// </summary>
    protected IDictionary<string, object> GetAccessTokenClaims()
    {
        if (AccessToken is null)
        {
            return new Dictionary<string, object>();
        }
        // Index 1 is the middle of the three dot-separated segments (header, payload, signature);
        // a value containing no '.' makes this index throw.
        string payload = AccessToken.Value.Split('.')[1];
        // The segment is base64url: '-' and '_' are mapped back to '+' and '/', and '=' is
        // appended up to a multiple of four because Convert.FromBase64String rejects unpadded
        // input. Example: length 10 gives (4 - 2) % 4 = 2 pads (to 12); length 11 gives 1; length
        // 12 gives (4 - 0) % 4 = 0, so the outer % 4 stops four needless '=' being added. A
        // remainder of 1 cannot be valid base64 and the conversion throws. The decoded UTF-8 JSON
        // is deserialized with JsonElement values.
        return JsonSerializer.Deserialize<IDictionary<string, object>>(System.Convert.FromBase64String(payload.
            Replace('-', '+').Replace('_', '/').PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))
                )!;
    }

    /// <summary>
    /// Every Open/Add call carries a sequence number naming its position in this code, and Blazor's
    /// diffing compares those numbers between renders. They must stay fixed per call site and rise
    /// in code order; loop bodies reuse the same numbers on each iteration, which is expected. New
    /// content needs its own unused numbers placed in order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The document title is the localized config and support titles joined by " | "; if the
        // localizer is null, ?. gives null and that part renders as nothing.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, (string?)FESharedResourceLocalizer?["ConfigLink"]);
            title.AddContent(3, " | ");
            title.AddContent(4, (string?)FESharedResourceLocalizer?["SupportTitle"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");

        // Two grid items, each full width at xs and sm and half width from md upward, so the
        // columns stack on narrow screens and sit side by side on wider ones.
        builder.OpenComponent<FluentGrid>(6);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(grid =>
        {
            // Left column: identity and token details
            grid.OpenComponent<FluentGridItem>(8);
            // Passed as int? to match the grid item's parameter type; a value of another type
            // would fail when Blazor assigns the parameter.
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
                    stack.AddAttribute(19, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<FluentLabel>(20);
                        card.AddComponentParameter(21, "Typo", Typography.Header);
                        card.AddComponentParameter(22, "Style", "padding-bottom: 5px;");
                        card.AddAttribute(23, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(24, (string?)FESharedResourceLocalizer?["ClaimsTitle"])));
                        card.CloseComponent();
                        card.AddMarkupContent(25, "\n                ");

                        card.OpenComponent<FluentStack>(26);
                        card.AddComponentParameter(27, "Orientation", Orientation.Vertical);
                        card.AddComponentParameter(28, "VerticalGap", (int?)0);
                        card.AddComponentParameter(29, "Style", "padding-top: 10px;");
                        card.AddAttribute(30, "ChildContent", (RenderFragment)(details =>
                        {
                            // Identity.Name comes from the principal's name claim; before
                            // initialization ends AuthenticatedUser is null and this label is
                            // empty.
                            details.OpenComponent<FluentLabel>(31);
                            details.AddComponentParameter(32, "Typo", Typography.H6);
                            details.AddComponentParameter(33, "Style", "padding-top: 10px;");
                            details.AddAttribute(34, "ChildContent", (RenderFragment)(label =>
                                label.AddContent(35, AuthenticatedUser?.Identity?.Name)));
                            details.CloseComponent();
                            details.AddMarkupContent(36, "\n\n                    ");

                            // AddMarkupContent inserts its text as HTML, so the line break inside
                            // this heading collapses to a space on the page.
                            details.OpenComponent<FluentLabel>(37);
                            details.AddComponentParameter(38, "Typo", Typography.H6);
                            details.AddComponentParameter(39, "Weight", FontWeight.Bold);
                            details.AddComponentParameter(40, "Style", "padding-top: 10px;");
                            details.AddAttribute(41, "ChildContent", (RenderFragment)(label =>
                                label.AddMarkupContent(42, "Extracted\n                        Details")));
                            details.CloseComponent();
                            details.AddMarkupContent(43, "\n                    ");

                            // The following labels print the values copied in OnInitializedAsync,
                            // each after a fixed English caption that is not looked up in the
                            // localizer.
                            details.OpenComponent<FluentLabel>(44);
                            details.AddAttribute(45, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(46, "Object ID: ");
                                label.AddContent(47, ObjectId);
                            }));
                            details.CloseComponent();
                            details.AddMarkupContent(48, "\n                    ");

                            details.OpenComponent<FluentLabel>(49);
                            details.AddAttribute(50, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(51, "Tenant ID: ");
                                label.AddContent(52, TenantId);
                            }));
                            details.CloseComponent();
                            details.AddMarkupContent(53, "\n                    ");

                            details.OpenComponent<FluentLabel>(54);
                            details.AddAttribute(55, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(56, "Login Hint: ");
                                label.AddContent(57, LoginHint);
                            }));
                            details.CloseComponent();
                            details.AddMarkupContent(58, "\n                    ");

                            details.OpenComponent<FluentLabel>(59);
                            details.AddAttribute(60, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(61, "Domain Hint: ");
                                label.AddContent(62, DomainHint);
                            }));
                            details.CloseComponent();
                            details.AddMarkupContent(63, "\n                    ");

                            details.OpenComponent<FluentLabel>(64);
                            details.AddAttribute(65, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(66, "Name Identifier: ");
                                label.AddContent(67, NameIdentifier);
                            }));
                            details.CloseComponent();
                            details.AddMarkupContent(68, "\n                    ");

                            details.OpenComponent<FluentLabel>(69);
                            details.AddAttribute(70, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(71, "Home Object ID: ");
                                label.AddContent(72, HomeObjectId);
                            }));
                            details.CloseComponent();
                            details.AddMarkupContent(73, "\n                    ");

                            details.OpenComponent<FluentLabel>(74);
                            details.AddAttribute(75, "ChildContent", (RenderFragment)(label =>
                            {
                                label.AddContent(76, "Home Tenant ID: ");
                                label.AddContent(77, HomeTenantId);
                            }));
                            details.CloseComponent();
                            details.AddMarkupContent(78, "\n\n                    ");

                            details.OpenComponent<FluentLabel>(79);
                            details.AddComponentParameter(80, "Typo", Typography.H6);
                            details.AddComponentParameter(81, "Weight", FontWeight.Bold);
                            details.AddComponentParameter(82, "Style", "padding-top: 10px;");
                            details.AddAttribute(83, "ChildContent", (RenderFragment)(label =>
                                label.AddMarkupContent(84, "Principal\n                        Claims")));
                            details.CloseComponent();

                            // Lists the principal's claims in the order the principal yields them;
                            // ?? Array.Empty keeps the loop valid while AuthenticatedUser is null,
                            // and word-wrap: anywhere lets long claim values break inside the
                            // card.
                            foreach (Claim claim in AuthenticatedUser?.Claims ?? Array.Empty<Claim>())
                            {
                                details.OpenComponent<FluentLabel>(85);
                                details.AddComponentParameter(86, "Style", "word-wrap: anywhere;");
                                // The lambda captures the foreach variable, which is a fresh
                                // variable on each iteration, so every label shows its own claim
                                // when the fragment runs later.
                                details.AddAttribute(87, "ChildContent", (RenderFragment)(label =>
                                {
                                    label.OpenElement(88, "b");
                                    label.AddContent(89, claim.Type);
                                    label.CloseElement();
                                    label.AddContent(90, ": ");
                                    label.AddContent(91, claim.Value);
                                }));
                                details.CloseComponent();
                            }

                            details.OpenComponent<FluentLabel>(92);
                            details.AddComponentParameter(93, "Typo", Typography.H6);
                            details.AddComponentParameter(94, "Weight", FontWeight.Bold);
                            details.AddComponentParameter(95, "Style", "padding-top: 10px;");
                            details.AddAttribute(96, "ChildContent", (RenderFragment)(label =>
                                label.AddMarkupContent(97, "Access token\n                        claims")));
                            details.CloseComponent();

                            // These come from the token's own payload, not from the principal;
                            // before a token is stored the dictionary is empty and only the
                            // heading above appears.
                            foreach (KeyValuePair<string, object> tokenClaim in GetAccessTokenClaims())
                            {
                                details.OpenComponent<FluentLabel>(98);
                                details.AddComponentParameter(99, "Style", "word-wrap: anywhere;");
                                details.AddAttribute(100, "ChildContent", (RenderFragment)(label =>
                                {
                                    label.OpenElement(101, "b");
                                    label.AddContent(102, tokenClaim.Key);
                                    label.CloseElement();
                                    label.AddContent(103, ": ");
                                    // Each value is a JsonElement, so ToString gives a string
                                    // claim's text, a number's raw digits, and an array or object
                                    // claim as its JSON text.
                                    label.AddContent(104, tokenClaim.Value.ToString());
                                }));
                                details.CloseComponent();
                            }

                            // The expiry and scope sections dereference AccessToken directly, so
                            // they sit inside this check; the raw token label further down uses ?.
                            // instead and renders outside it.
                            if (AccessToken is not null)
                            {
                                details.OpenComponent<FluentLabel>(105);
                                details.AddComponentParameter(106, "Typo", Typography.H6);
                                details.AddComponentParameter(107, "Weight", FontWeight.Bold);
                                details.AddComponentParameter(108, "Style", "padding-top: 10px;");
                                details.AddAttribute(109, "ChildContent", (RenderFragment)(label =>
                                    label.AddMarkupContent(110, "Access token\n                            expires")));
                                details.CloseComponent();

                                details.OpenComponent<FluentLabel>(111);
                                details.AddAttribute(112, "ChildContent", (RenderFragment)(label =>
                                {
                                    label.AddMarkupContent(113, "<b>Current time</b>: ");
                                    // Taken at render time, so it only changes when the component
                                    // re-renders; it carries the local offset of the environment
                                    // running the code.
                                    label.AddContent(114, DateTimeOffset.Now);
                                }));
                                details.CloseComponent();
                                details.AddMarkupContent(115, "\n                        ");

                                details.OpenComponent<FluentLabel>(116);
                                details.AddAttribute(117, "ChildContent", (RenderFragment)(label =>
                                {
                                    label.AddMarkupContent(118, "<b>Token Expires</b>: ");
                                    // ToOffset keeps the instant and changes only the offset it is
                                    // displayed in, here State.TzOffset. Example: an expiry of
                                    // 12:00 +00:00 with an offset of +02:00 shows as 14:00 +02:00.
                                    label.AddContent(119, AccessToken.Expires.ToOffset(State.TzOffset));
                                }));
                                details.CloseComponent();

                                details.OpenComponent<FluentLabel>(120);
                                details.AddComponentParameter(121, "Typo", Typography.H6);
                                details.AddComponentParameter(122, "Weight", FontWeight.Bold);
                                details.AddComponentParameter(123, "Style", "padding-top: 10px;");
                                details.AddAttribute(124, "ChildContent", (RenderFragment)(label =>
                                    label.AddMarkupContent(125, "Access token\n                            granted scopes (as\n                            reported by the API)\n                        ")));
                                details.CloseComponent();

                                // One label per scope the token result reports as granted; an
                                // empty list leaves only the heading above.
                                foreach (string scope in AccessToken.GrantedScopes)
                                {
                                    details.OpenComponent<FluentLabel>(126);
                                    details.AddAttribute(127, "ChildContent", (RenderFragment)(label =>
                                    {
                                        label.AddContent(128, "Scope: ");
                                        label.AddContent(129, scope);
                                    }));
                                    details.CloseComponent();
                                }
                            }

                            // This heading and the value below render even without a token, in
                            // which case the value label is empty.
                            details.OpenComponent<FluentLabel>(130);
                            details.AddComponentParameter(131, "Typo", Typography.H6);
                            details.AddComponentParameter(132, "Weight", FontWeight.Bold);
                            details.AddComponentParameter(133, "Style", "padding-top: 10px;");
                            details.AddAttribute(134, "ChildContent", (RenderFragment)(label =>
                                label.AddMarkupContent(135, "Access token\n                    ")));
                            details.CloseComponent();
                            details.AddMarkupContent(136, "\n\n                    ");

                            details.OpenComponent<FluentLabel>(137);
                            details.AddComponentParameter(138, "Style", "word-wrap: anywhere;");
                            // The token string has no spaces, so word-wrap: anywhere is what lets
                            // it break instead of overflowing the card.
                            details.AddAttribute(139, "ChildContent", (RenderFragment)(label =>
                                label.AddContent(140, AccessToken?.Value)));
                            details.CloseComponent();
                        }));
                        card.CloseComponent();
                    }));
                    stack.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
            grid.AddMarkupContent(141, "\n    ");

            // Right column: support resources, version info and change log
            grid.OpenComponent<FluentGridItem>(142);
            // Same breakpoints as the left column, so both halves switch layout together.
            grid.AddComponentParameter(143, "xs", (int?)12);
            grid.AddComponentParameter(144, "sm", (int?)12);
            grid.AddComponentParameter(145, "md", (int?)6);
            grid.AddAttribute(146, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<FluentStack>(147);
                item.AddComponentParameter(148, "Orientation", Orientation.Vertical);
                item.AddAttribute(149, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<FluentCard>(150);
                    stack.AddComponentParameter(151, "Height", "fit-content");
                    stack.AddComponentParameter(152, "AreaRestricted", false);
                    stack.AddAttribute(153, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<FluentLabel>(154);
                        card.AddComponentParameter(155, "Typo", Typography.Header);
                        card.AddComponentParameter(156, "Style", "padding-bottom: 5px;");
                        card.AddAttribute(157, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(158, (string?)FESharedResourceLocalizer?["SupportResourcesTitle"])));
                        card.CloseComponent();
                        card.AddMarkupContent(159, "\n                ");

                        card.OpenComponent<FluentLabel>(160);
                        card.AddComponentParameter(161, "Style", "padding-bottom: 5px;");
                        card.AddAttribute(162, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(163, (string?)FESharedResourceLocalizer?["SupportTextContent"])));
                        card.CloseComponent();
                        card.AddMarkupContent(164, "\n                ");

                        card.OpenComponent<FluentStack>(165);
                        card.AddComponentParameter(166, "HorizontalAlignment", HorizontalAlignment.Start);
                        card.AddAttribute(167, "ChildContent", (RenderFragment)(buttons =>
                        {
                            buttons.OpenComponent<FluentButton>(168);
                            buttons.AddComponentParameter(169, "Type", (ButtonType?)ButtonType.Button);
                            buttons.AddComponentParameter(170, "Appearance", (Appearance?)Appearance.Accent);
                            // The same localized text serves as both the tooltip and the button
                            // caption.
                            buttons.AddComponentParameter(171, "Title", (string?)FESharedResourceLocalizer?["DocumentationButtonTitle"]);
                            // Creating the callback with this as receiver makes Blazor re-render
                            // this component after the handler completes.
                            buttons.AddComponentParameter(172, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                                async () => await NavigateToUrlAsync(documentationUrl)));
                            buttons.AddAttribute(173, "ChildContent", (RenderFragment)(button =>
                                button.AddContent(174, (string?)FESharedResourceLocalizer?["DocumentationButtonTitle"])));
                            buttons.CloseComponent();
                        }));
                        card.CloseComponent();
                    }));
                    stack.CloseComponent();
                    stack.AddMarkupContent(175, "\n            ");

                    stack.OpenComponent<FluentCard>(176);
                    stack.AddComponentParameter(177, "Height", "fit-content");
                    stack.AddComponentParameter(178, "AreaRestricted", false);
                    stack.AddAttribute(179, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<FluentLabel>(180);
                        card.AddComponentParameter(181, "Typo", Typography.Header);
                        card.AddComponentParameter(182, "Style", "padding-bottom: 5px;");
                        card.AddAttribute(183, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(184, (string?)FESharedResourceLocalizer?["VersionInfoTitle"])));
                        card.CloseComponent();
                        card.AddMarkupContent(185, "\n                ");

                        card.OpenComponent<FluentLabel>(186);
                        card.AddAttribute(187, "ChildContent", (RenderFragment)(label =>
                        {
                            label.AddContent(188, "FE Version: ");
                            // Version and tenant values here come from the shared configuration in
                            // State, not from the user's claims, so this Tenant ID can differ from
                            // the one in the identity card; ?. lets the card render empty values
                            // when State or its Configuration is null.
                            label.AddContent(189, State?.Configuration?.FEVersion);
                        }));
                        card.CloseComponent();
                        card.AddMarkupContent(190, "\n                ");

                        card.OpenComponent<FluentLabel>(191);
                        card.AddAttribute(192, "ChildContent", (RenderFragment)(label =>
                        {
                            label.AddContent(193, "BE Version: ");
                            label.AddContent(194, State?.Configuration?.BEVersion);
                        }));
                        card.CloseComponent();
                        card.AddMarkupContent(195, "\n                ");

                        card.OpenComponent<FluentLabel>(196);
                        card.AddAttribute(197, "ChildContent", (RenderFragment)(label =>
                        {
                            label.AddContent(198, "Tenant ID: ");
                            label.AddContent(199, State?.Configuration?.TenantId);
                        }));
                        card.CloseComponent();
                    }));
                    stack.CloseComponent();
                    stack.AddMarkupContent(200, "\n            ");

                    stack.OpenComponent<FluentCard>(201);
                    stack.AddComponentParameter(202, "Height", "fit-content");
                    stack.AddComponentParameter(203, "AreaRestricted", false);
                    stack.AddAttribute(204, "ChildContent", (RenderFragment)(card =>
                    {
                        card.OpenComponent<FluentLabel>(205);
                        card.AddComponentParameter(206, "Typo", Typography.Header);
                        card.AddComponentParameter(207, "Style", "padding-bottom: 5px;");
                        card.AddAttribute(208, "ChildContent", (RenderFragment)(label =>
                            label.AddContent(209, (string?)FESharedResourceLocalizer?["ChangeLogTitle"])));
                        card.CloseComponent();
                        card.AddMarkupContent(210, "\n                ");

                        // Loads the change log from a fixed asset address; once converted,
                        // RefreshTableOfContents forwards the notice to the cascaded callback.
                        card.OpenComponent<MarkdownSection>(211);
                        card.AddComponentParameter(212, "FromAsset", "https://changelog.example/DorneNo/master/docs/CHANGELOG.md");
                        card.AddComponentParameter(213, "OnContentConverted", EventCallback.Factory.Create(this, RefreshTableOfContents));
                        card.CloseComponent();
                    }));
                    stack.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
