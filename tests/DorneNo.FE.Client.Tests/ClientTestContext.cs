// Shared bUnit fixture of the client tests: the client's components with the services its Program.cs registers, their
// HTTP (host API, back-end functions, Graph) going to the stand-in host run in process over Azurite (AzureWebJobsStorage).
global using Xunit;
using System.Collections.Concurrent;
using System.Security.Claims;
using Azure.Storage.Queues;
using Azure.Storage.Queues.Models;
using Bunit;
using Bunit.TestDoubles;
using DorneNo.Common.Services;
using DorneNo.FE.Shared.Dto;
using GraphClientExtensions;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.Graph;
using StandIn;

namespace DorneNo.FE.Client.Tests;

/// <summary>The stand-in host in process, one for the whole test run, on the development storage account.</summary>
public sealed class StandInHost : WebApplicationFactory<GraphStore>
{
    static readonly Lazy<StandInHost> shared = new(() =>
    {
        var host = new StandInHost();
        FunctionsStandInExtensions.Http = new HttpClient(host.Server.CreateHandler());
        return host;
    });

    public static StandInHost Shared => shared.Value;

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Development");
}

/// <summary>
/// A bUnit context joined like the client's Program.cs: the named host clients (the token one through
/// BaseAddressAuthorizationMessageHandler), the Graph client on the host's /v1.0, FluentUI, localization and the
/// cascading StateDto; the token provider hands out a token the host issues for the user signed in with SignInAs.
/// </summary>
public class ClientTestContext : BunitContext
{
    public const string Admin = "ada.admin@fjordvik.example";
    public const string Teacher = "tom.teacher@fjordvik.example";

    readonly BunitAuthorizationContext authorization;

    public ClientTestContext() : this(Admin, "admin")
    {
    }

    /// <param name="userId">A user id or UPN of the Graph seed; null for nobody signed in.</param>
    public ClientTestContext(string? userId, params string[] roles)
    {
        var server = Host.Server;
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLogging();
        Services.AddSingleton<IAccessTokenProvider>(new HostTokenProvider(this));
        Services.AddTransient<BaseAddressAuthorizationMessageHandler>();
        Services.AddHttpClient("DorneNo.FE.VN.Hosted.ServerAPI", client => client.BaseAddress = server.BaseAddress)
            .AddHttpMessageHandler<BaseAddressAuthorizationMessageHandler>()
            .AddHttpMessageHandler(() => new Recorder(Sent))
            .ConfigurePrimaryHttpMessageHandler(server.CreateHandler);
        Services.AddHttpClient("DorneNo.FE.VN.Hosted.AnonServerAPI", client => client.BaseAddress = server.BaseAddress)
            .AddHttpMessageHandler(() => new Recorder(Sent))
            .ConfigurePrimaryHttpMessageHandler(server.CreateHandler);
        Services.AddScoped<GraphAuthenticationProvider>();
        Services.AddScoped(sp => new GraphServiceClient(new HttpClient(server.CreateHandler()), sp.GetRequiredService<GraphAuthenticationProvider>(),
            new Uri(server.BaseAddress, "v1.0").ToString()));
        Services.AddFluentUIComponents();
        Services.AddLocalization();
        Services.AddCascadingValue(_ => State);
        authorization = AddAuthorization();
        SignInAs(userId, roles);
    }

    public static StandInHost Host => StandInHost.Shared;

    /// <summary>How long a test waits for the client's calls to the host to show.</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>DorneNo.Common's storage service of the host, to store and read the data the tests make.</summary>
    public static IAzureStorageService Storage => Host.Services.CreateScope().ServiceProvider.GetRequiredService<IAzureStorageService>();

    /// <summary>
    /// Takes the message naming rowKey off a request queue ("newdeploymentrequests", "pendingpurchaserequests"), waiting
    /// for it up to Wait; the other messages received are put back. False when it never came.
    /// </summary>
    public static async Task<bool> TakeQueuedAsync(string queueName, string rowKey)
    {
        var queue = new QueueClient(StandInHost.Shared.Services.GetRequiredService<IConfiguration>()["AzureWebJobsStorage"], queueName);
        for (var until = DateTime.UtcNow + Wait; DateTime.UtcNow < until; await Task.Delay(250))
        {
            var others = new List<QueueMessage>();
            try
            {
                for (QueueMessage[] batch; (batch = (await queue.ReceiveMessagesAsync(32, TimeSpan.FromSeconds(30))).Value).Length > 0;)
                {
                    others.AddRange(batch.Where(m => m.MessageText != rowKey));
                    if (batch.FirstOrDefault(m => m.MessageText == rowKey) is { } message)
                    {
                        await queue.DeleteMessageAsync(message.MessageId, message.PopReceipt);
                        return true;
                    }
                }
            }
            finally
            {
                foreach (var message in others)
                {
                    await queue.UpdateMessageAsync(message.MessageId, message.PopReceipt, visibilityTimeout: TimeSpan.Zero);
                }
            }
        }

        return false;
    }

    /// <summary>The state the client cascades from its root (Program.cs AddCascadingValue).</summary>
    public StateDto State { get; } = new();

    /// <summary>The signed-in user as the host reads it from the token; null when nobody is signed in.</summary>
    public SignedInUser? User { get; private set; }

    public string? Token { get; private set; }

    /// <summary>What the client sent through its host clients, as "METHOD /path?query".</summary>
    public ConcurrentQueue<string> Sent { get; } = new();

    /// <summary>Signs in a user of the Graph seed with the given roles (the host issues the token), or nobody (null).</summary>
    public void SignInAs(string? userId, params string[] roles)
    {
        if (userId == null)
        {
            (Token, User) = (null, null);
            authorization.SetNotAuthorized();
            return;
        }

        var settings = new Dictionary<string, string?> { ["SignIn:UserId"] = userId };
        for (var i = 0; i < Math.Max(1, roles.Length); i++)
        {
            settings[$"SignIn:Roles:{i}"] = roles.ElementAtOrDefault(i) ?? string.Empty;
        }

        var configuration = new ConfigurationBuilder().AddConfiguration(Host.Services.GetRequiredService<IConfiguration>()).AddInMemoryCollection(settings).Build();
        Token = new SignInTokens(configuration, Host.Services.GetRequiredService<GraphStore>()).Issue()["accessToken"]!.GetValue<string>();
        var request = new Microsoft.AspNetCore.Http.DefaultHttpContext().Request;
        request.Headers.Authorization = $"Bearer {Token}";
        User = Host.Services.GetRequiredService<SignInTokens>().Read(request)!;
        authorization.SetAuthorized(User.Name);
        authorization.SetRoles(User.Roles);
        authorization.SetClaims([new("oid", User.Oid), new("tid", User.TenantId), new("name", User.Name), new("preferred_username", User.Upn),
            .. User.Roles.Select(r => new Claim("roles", r))]);
    }

    /// <summary>Runs the client on a device: the browser storage holds its serial (deviceSn.get).</summary>
    public void OnDevice(string serialNumber) => JSInterop.Setup<string>("deviceSn.get").SetResult(serialNumber);

    sealed class Recorder(ConcurrentQueue<string> sent) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            sent.Enqueue($"{request.Method} {request.RequestUri!.PathAndQuery}");
            return base.SendAsync(request, cancellationToken);
        }
    }

    sealed class HostTokenProvider(ClientTestContext context) : IAccessTokenProvider
    {
        public ValueTask<AccessTokenResult> RequestAccessToken() => RequestAccessToken(new AccessTokenRequestOptions());

        public ValueTask<AccessTokenResult> RequestAccessToken(AccessTokenRequestOptions options) => ValueTask.FromResult(context.Token is { } token
            ? new AccessTokenResult(AccessTokenResultStatus.Success, new AccessToken { Value = token, Expires = DateTimeOffset.UtcNow.AddHours(1), GrantedScopes = [.. options.Scopes ?? []] }, null!)
            : new AccessTokenResult(AccessTokenResultStatus.RequiresRedirect, null!, "authentication/login"));
    }
}
