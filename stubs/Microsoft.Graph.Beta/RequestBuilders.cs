// Stand-in replacement for the Microsoft Graph beta SDK (not served by any registry): the generic
// request builders every beta path is made of. Each call becomes a Kiota RequestInformation sent
// over HTTP through the client's request adapter, to the client's base URL.
using Microsoft.Graph.Beta.Models;
using Microsoft.Graph.Beta.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Serialization;

namespace Microsoft.Graph.Beta;

/// <summary>The OData query options of a beta request ($filter, $select, $expand...).</summary>
public class BetaQueryParameters
{
    [QueryParameter("%24count")] public bool? Count { get; set; }
    [QueryParameter("%24expand")] public string[]? Expand { get; set; }
    [QueryParameter("%24filter")] public string? Filter { get; set; }
    [QueryParameter("%24orderby")] public string[]? Orderby { get; set; }
    [QueryParameter("%24search")] public string? Search { get; set; }
    [QueryParameter("%24select")] public string[]? Select { get; set; }
    [QueryParameter("%24skip")] public int? Skip { get; set; }
    [QueryParameter("%24top")] public int? Top { get; set; }
}

/// <summary>A beta path below the base URL and the Kiota requests on it.</summary>
public abstract class BetaRequestBuilder : BaseRequestBuilder
{
    /// <summary>
    /// Every builder here, items and actions included, gets this full set of query options in its
    /// URL template. In the Graph beta SDK, item builders take only $expand and $select, and action
    /// builders take no query options.
    /// </summary>
    private const string Query = "{?%24count,%24expand,%24filter,%24orderby,%24search,%24select,%24skip,%24top}";

    protected BetaRequestBuilder(IRequestAdapter requestAdapter, Dictionary<string, object> pathParameters, string path)
        : base(requestAdapter, path + Query, new Dictionary<string, object>(pathParameters))
    {
    }

    /// <summary>The URL template of this builder without its query part.</summary>
    protected string Path => UrlTemplate[..^Query.Length];

    /// <summary>Builds the builder of a sub path, e.g. <c>Child&lt;T&gt;("managedDevices")</c>.</summary>
    protected T Child<T>(string segment) where T : BetaRequestBuilder =>
        (T)Activator.CreateInstance(typeof(T), RequestAdapter, PathParameters, Path + "/" + segment)!;

    /// <summary>Builds the builder of one item of this collection; the id is a path parameter.</summary>
    protected T Item<T>(string id) where T : BetaRequestBuilder
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        var pathParameters = new Dictionary<string, object>(PathParameters);
        // Each id parameter is named "id" plus the number of path parameters already present, such
        // as id0 or id1. The Graph SDK instead names each one after its entity, such as
        // managedDevice%2Did.
        var name = "id" + pathParameters.Count;
        pathParameters[name] = id;
        return (T)Activator.CreateInstance(typeof(T), RequestAdapter, pathParameters, Path + "/{" + name + "}")!;
    }

    protected RequestInformation ToRequestInformation(Method method, IParsable? body, Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration)
    {
        var requestInfo = new RequestInformation(method, UrlTemplate, PathParameters);
        requestInfo.Configure(requestConfiguration);
        requestInfo.Headers.TryAdd("Accept", "application/json");
        if (body != null)
        {
            requestInfo.SetContentFromParsable(RequestAdapter, "application/json", body);
        }
        return requestInfo;
    }

    /// <summary>Failed calls throw the beta <see cref="ODataError"/>.</summary>
    protected static Dictionary<string, ParsableFactory<IParsable>> ErrorMapping => new() { { "XXX", ODataError.CreateFromDiscriminatorValue } };

    protected Task<T?> SendAsync<T>(RequestInformation requestInfo, CancellationToken cancellationToken) where T : IParsable =>
        RequestAdapter.SendAsync(requestInfo, BetaParsable.Factory<T>(), ErrorMapping, cancellationToken);

    protected Task SendNoContentAsync(RequestInformation requestInfo, CancellationToken cancellationToken) =>
        RequestAdapter.SendNoContentAsync(requestInfo, ErrorMapping, cancellationToken);
}

/// <summary>A collection: GET lists it, POST adds an item, [id] addresses one item.</summary>
public class BetaCollectionRequestBuilder<TCollection, TItem, TItemBuilder> : BetaRequestBuilder
    where TCollection : IParsable where TItem : IParsable where TItemBuilder : BetaRequestBuilder
{
    public BetaCollectionRequestBuilder(IRequestAdapter requestAdapter, Dictionary<string, object> pathParameters, string path)
        : base(requestAdapter, pathParameters, path)
    {
    }

    public TItemBuilder this[string position] => Item<TItemBuilder>(position);

    public Task<TCollection?> GetAsync(Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) =>
        SendAsync<TCollection>(ToGetRequestInformation(requestConfiguration), cancellationToken);

    public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default) =>
        ToRequestInformation(Method.GET, null, requestConfiguration);

    public Task<TItem?> PostAsync(TItem body, Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) =>
        SendAsync<TItem>(ToPostRequestInformation(body, requestConfiguration), cancellationToken);

    public RequestInformation ToPostRequestInformation(TItem body, Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default) =>
        ToRequestInformation(Method.POST, body ?? throw new ArgumentNullException(nameof(body)), requestConfiguration);
}

/// <summary>One item: GET reads it, PATCH updates it, DELETE removes it.</summary>
public class BetaItemRequestBuilder<TItem> : BetaRequestBuilder where TItem : IParsable
{
    public BetaItemRequestBuilder(IRequestAdapter requestAdapter, Dictionary<string, object> pathParameters, string path)
        : base(requestAdapter, pathParameters, path)
    {
    }

    public Task<TItem?> GetAsync(Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) =>
        SendAsync<TItem>(ToGetRequestInformation(requestConfiguration), cancellationToken);

    public RequestInformation ToGetRequestInformation(Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default) =>
        ToRequestInformation(Method.GET, null, requestConfiguration);

    public Task<TItem?> PatchAsync(TItem body, Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) =>
        SendAsync<TItem>(ToPatchRequestInformation(body, requestConfiguration), cancellationToken);

    public RequestInformation ToPatchRequestInformation(TItem body, Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default) =>
        ToRequestInformation(Method.PATCH, body ?? throw new ArgumentNullException(nameof(body)), requestConfiguration);

    /// <summary>
    /// The Graph SDK also offers a public ToDeleteRequestInformation. In this stub, the DELETE
    /// request is built only inside DeleteAsync.
    /// </summary>
    public Task DeleteAsync(Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) =>
        SendNoContentAsync(ToRequestInformation(Method.DELETE, null, requestConfiguration), cancellationToken);
}

/// <summary>An action without a body, e.g. syncDevice.</summary>
public class BetaActionRequestBuilder : BetaRequestBuilder
{
    public BetaActionRequestBuilder(IRequestAdapter requestAdapter, Dictionary<string, object> pathParameters, string path)
        : base(requestAdapter, pathParameters, path)
    {
    }

    public Task PostAsync(Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) =>
        SendNoContentAsync(ToPostRequestInformation(requestConfiguration), cancellationToken);

    public RequestInformation ToPostRequestInformation(Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default) =>
        ToRequestInformation(Method.POST, null, requestConfiguration);
}

/// <summary>An action that takes a body, e.g. setDeviceName.</summary>
public class BetaActionRequestBuilder<TBody> : BetaRequestBuilder where TBody : IParsable
{
    public BetaActionRequestBuilder(IRequestAdapter requestAdapter, Dictionary<string, object> pathParameters, string path)
        : base(requestAdapter, pathParameters, path)
    {
    }

    public Task PostAsync(TBody body, Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default, CancellationToken cancellationToken = default) =>
        SendNoContentAsync(ToPostRequestInformation(body, requestConfiguration), cancellationToken);

    public RequestInformation ToPostRequestInformation(TBody body, Action<RequestConfiguration<BetaQueryParameters>>? requestConfiguration = default) =>
        ToRequestInformation(Method.POST, body ?? throw new ArgumentNullException(nameof(body)), requestConfiguration);
}
