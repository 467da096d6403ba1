// Stand-in for the DorneNo back-end functions app (Configuration.BESiteUrl), not the real one: the trigger functions
// log what they receive; CreateDeploymentRequest queues the named deployment request again on the request queue
// through DorneNo.Common's IAzureStorageService. The client calls them without a token, in no-cors mode, so the body
// is read whatever its content type.
using System.Text.Json;
using DorneNo.Common;
using DorneNo.Common.Services;

namespace StandIn;

public static class FunctionsStandInExtensions
{
    public static IEndpointRouteBuilder MapFunctionsStandIn(this IEndpointRouteBuilder app)
    {
        foreach (var name in new[] { "TriggerAppUpdate", "TriggerDeviceUpdate", "TriggerDeviceRename" })
        {
            app.MapMethods($"/api/{name}", ["GET", "POST"], async (HttpRequest request, ILoggerFactory loggers) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                loggers.CreateLogger("StandIn.Functions").LogInformation("{Function} received {Method} {Query} {Body}", name, request.Method, request.QueryString, body);
                return Results.Ok($"{name} triggered.");
            });
        }

        app.MapPost("/api/CreateDeploymentRequest", async (HttpRequest request, IAzureStorageService storage, ILoggerFactory loggers) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            loggers.CreateLogger("StandIn.Functions").LogInformation("CreateDeploymentRequest received {Body}", body);
            var resubmit = JsonSerializer.Deserialize<ResubmitRequestBody>(body);
            if (resubmit?.RequestType != ResubmitRequestType.DeploymentRequest || string.IsNullOrEmpty(resubmit.RequestRowKey))
            {
                return Results.BadRequest("Only deployment requests with a requestRowKey are resubmitted.");
            }

            var deployRequest = (await storage.GetDeploymentRequestsAsync(requestRowKey: resubmit.RequestRowKey)).FirstOrDefault();
            if (deployRequest == null)
            {
                return Results.NotFound($"Deployment request {resubmit.RequestRowKey} not found.");
            }

            await storage.AddNewDeploymentRequestToQueueAsync(deployRequest);
            return Results.Ok($"Deployment request {deployRequest.RowKey} queued.");
        });

        return app;
    }
}
