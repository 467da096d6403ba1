// Stand-in host for the outside servers DorneNo talks to (here: Microsoft Graph, see GraphStandIn.cs).
// A stub for local runs and tests, not product code.
using StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSingleton<GraphStore>();

var app = builder.Build();
app.MapGraphStandIn();
app.Run();

public partial class Program { }
