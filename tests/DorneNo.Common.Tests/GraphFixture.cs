using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using StandIn;
using Xunit;
using Beta = Microsoft.Graph.Beta;

namespace DorneNo.Common.Tests;

/// <summary>The Graph stand-in in process (Kestrel, so the library's own HttpClient reaches it too), with a v1 and a beta
/// client signed in as Ada (an unsigned JWT whose oid claim the stand-in reads), pages of 5, and the library's log captured
/// (its internal LoggerExtensions.LoggerFactory is set before GraphExtensions creates its logger).</summary>
[CollectionDefinition("Graph")]
public class GraphCollection : ICollectionFixture<GraphFixture> { }

public sealed class GraphFixture : IDisposable, IAuthenticationProvider, ILoggerProvider, ILogger
{
    public const string Ada = "10000000-0000-0000-0000-000000000001", Tom = "10000000-0000-0000-0000-000000000002", Fia = "10000000-0000-0000-0000-000000000003";
    public const string Unknown = "99999999-0000-0000-0000-000000000000";

    /// <summary>Seeded ids: groups, Entra devices, managed devices.</summary>
    public static string G(int n) => $"20000000-0000-0000-0000-0000000000{n:00}";
    public static string Ad(int n) => $"30000000-0000-0000-0000-0000000000{n:00}";
    public static string Md(int n) => $"40000000-0000-0000-0000-0000000000{n:00}";
    private readonly WebApplicationFactory<GraphStore> factory;
    private readonly string token = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"oid\":\"{Ada}\"}}")).TrimEnd('=') + ".";

    public GraphFixture()
    {
        typeof(LoggerExtensions).GetProperty("LoggerFactory", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, LoggerFactory.Create(b => b.AddProvider(this).SetMinimumLevel(LogLevel.Trace)));
        factory = new WebApplicationFactory<GraphStore>().WithWebHostBuilder(b => b.UseSetting("Graph:PageSize", "5").UseUrls("http://127.0.0.1:0"));
        factory.UseKestrel();
        factory.StartServer();
        var http = factory.CreateClient();
        V1 = new GraphServiceClient(http, this, new Uri(http.BaseAddress!, "v1.0").ToString());
        Beta = new Beta.GraphServiceClient(http, this, new Uri(http.BaseAddress!, "beta").ToString());
    }

    public GraphServiceClient V1 { get; }
    public Beta.GraphServiceClient Beta { get; }
    public GraphStore Store => factory.Services.GetRequiredService<GraphStore>();
    public ConcurrentQueue<string> Logs { get; } = new();

    /// <summary>The stand-in's items of a collection path, and one of them by id.</summary>
    public List<JsonObject> List(string path) => Store.Lists.GetValueOrDefault(path) ?? [];
    public JsonObject? Item(string path, string id) => List(path).FirstOrDefault(o => (string?)o["id"] == id);

    /// <summary>Whether the library logged an error since the mark taken by <see cref="Mark"/>.</summary>
    public bool ErrorSince(int mark) => Logs.Skip(mark).Any(l => l.StartsWith("Error"));
    public int Mark => Logs.Count;

    public Task AuthenticateRequestAsync(RequestInformation request, Dictionary<string, object>? context = null, CancellationToken cancellationToken = default)
    {
        request.Headers.TryAdd("Authorization", "Bearer " + token);
        return Task.CompletedTask;
    }

    public ILogger CreateLogger(string categoryName) => categoryName == nameof(GraphExtensions) ? this : Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Logs.Enqueue($"{logLevel}: {formatter(state, exception)}");
    public void Dispose() => factory.Dispose();
}
