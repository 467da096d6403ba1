// An example back end using the DorneNo.Common library: storage from AzureWebJobsStorage (Azurite locally),
// a location saved and listed, a deployment request queued and received, and groups listed from Microsoft Graph
// (the stand-in host of `./build.sh start` locally; Graph:BaseUrl points at it).
using DorneNo.Common;
using DorneNo.Common.Entities;
using DorneNo.Common.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;

// Environment variables are added after the in-memory defaults, so an AzureWebJobsStorage or
// Graph__BaseUrl variable set in the environment replaces the value given here.
var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["AzureWebJobsStorage"] = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1;QueueEndpoint=http://127.0.0.1:10001/devstoreaccount1;TableEndpoint=http://127.0.0.1:10002/devstoreaccount1;",
        ["Graph:BaseUrl"] = "http://127.0.0.1:5080/v1.0",
    })
    .AddEnvironmentVariables()
    .Build();

var services = new ServiceCollection()
    .AddSingleton<IConfiguration>(configuration)
    .AddElronoServices()
    .BuildServiceProvider();

var storage = services.GetRequiredService<IAzureStorageService>();
await storage.InitializeFromEnvironmentAsync();

// Random.Shared.Next excludes its upper bound, so the suffix runs from 1000 to 9999, for example
// EX4821; each run thus saves a location under a probably new short code.
var location = new LocationEntity("EX" + Random.Shared.Next(1000, 9999), "Example School");
await storage.SaveLocationAsync(location);
foreach (var saved in await storage.GetLocationsAsync())
{
    Console.WriteLine($"Location: {saved.ShortCode} {saved.DisplayName}");
}

var request = new DeployRequestEntity("example-user") { Action = "Install" };
await storage.SaveDeploymentRequestAsync(request);
// The request is both saved and queued, and the loop below reads the queue back.
await storage.AddNewDeploymentRequestToQueueAsync(request);
foreach (var message in await storage.ProcessNewDeploymentRequestQueueAsync())
{
    Console.WriteLine($"Queued deployment request: {message.MessageText}");
    // Each message is deleted only after it has been printed, so a message is removed once it has
    // been handled.
    await storage.RemoveNewDeploymentRequestQueueItemAsync(message);
}

// The anonymous provider adds no token, so requests go unauthenticated to the base URL read from
// configuration.
var graph = new GraphServiceClient(new HttpClient(), new AnonymousAuthenticationProvider(), configuration["Graph:BaseUrl"]);
// A null result from the group search is treated as an empty list through the ?? [] fallback.
foreach (var group in await graph.GetGroupMatchesForNameAsync("LON") ?? [])
{
    Console.WriteLine($"Group: {group.DisplayName}");
}
