// Stand-in host for the outside servers DorneNo talks to: the hosted FE server with the built client (FeServer.cs),
// Microsoft Graph (GraphStandIn.cs), the back-end functions app (Functions.cs) and sign-in (SignIn.cs).
// A stub for local runs and tests, not product code.
using DorneNo.Common;
using StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<GraphStore>();
builder.Services.AddSingleton<SignInTokens>();
builder.Services.AddElronoServices();

var app = builder.Build();
// Endpoints win over the static files of the same path (the sign-in script, the client's Development settings).
app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.MapSignInStandIn();
app.MapGraphStandIn();
app.MapFunctionsStandIn();
app.MapFeServerStandIn();
app.MapFallbackToFile("index.html");
app.Run();

public partial class Program { }
