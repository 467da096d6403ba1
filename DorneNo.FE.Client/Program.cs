using DorneNo.FE.Client;
using DorneNo.FE.Shared.Dto;
using GraphClientExtensions;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Graph;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

// The host API: one client that sends the signed-in user's access token, one that sends none.
builder.Services.AddHttpClient("DorneNo.FE.VN.Hosted.ServerAPI", client => client.BaseAddress = new Uri(builder.HostEnvironment.BaseAddress))
    .AddHttpMessageHandler<BaseAddressAuthorizationMessageHandler>();
builder.Services.AddHttpClient("DorneNo.FE.VN.Hosted.AnonServerAPI", client => client.BaseAddress = new Uri(builder.HostEnvironment.BaseAddress));

builder.Services.AddMsalAuthentication(options =>
{
    builder.Configuration.Bind("AzureAd", options.ProviderOptions.Authentication);
    // The token asked for without scopes (sign-in state, host API calls) is for these scopes.
    foreach (var scope in builder.Configuration.GetSection("AzureAd:DefaultAccessTokenScopes").Get<string[]>() ?? [])
    {
        options.ProviderOptions.DefaultAccessTokenScopes.Add(scope);
    }
    options.ProviderOptions.LoginMode = "redirect";
    options.UserOptions.RoleClaim = "roles";
});

// One provider instance serves the Graph client and the components that set its Scopes.
builder.Services.AddScoped<GraphAuthenticationProvider>();
builder.Services.AddScoped(sp => new GraphServiceClient(new HttpClient(), sp.GetRequiredService<GraphAuthenticationProvider>(),
    builder.Configuration["Graph:BaseUrl"] ?? "https://graph.microsoft.com/v1.0"));

builder.Services.AddFluentUIComponents();
builder.Services.AddLocalization();

// The state that App, the layout, the nav menu and every page share.
builder.Services.AddCascadingValue(sp => new StateDto());

var host = builder.Build();

// The culture chosen in the culture selector, kept by the browser.
var cultureName = await host.Services.GetRequiredService<IJSRuntime>().InvokeAsync<string?>("blazorCulture.get");
var culture = new CultureInfo(string.IsNullOrEmpty(cultureName) ? "en-CA" : cultureName);
CultureInfo.DefaultThreadCurrentCulture = culture;
CultureInfo.DefaultThreadCurrentUICulture = culture;

await host.RunAsync();
