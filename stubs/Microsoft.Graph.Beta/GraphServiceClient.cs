// Stand-in replacement for the Microsoft Graph beta SDK (not served by any registry): the beta
// client. It sends its requests through Microsoft.Graph.Core's request adapter to its base URL
// (https://graph.microsoft.com/beta unless the caller gives another), $batch included.
using Microsoft.Graph.Beta.DeviceAppManagement;
using Microsoft.Graph.Beta.DeviceManagement;
using Microsoft.Graph.Beta.Devices;
using Microsoft.Graph.Beta.Groups;
using Microsoft.Graph.Beta.ServicePrincipals;
using Microsoft.Graph.Core.Requests;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Serialization.Form;
using Microsoft.Kiota.Serialization.Json;
using Microsoft.Kiota.Serialization.Multipart;
using Microsoft.Kiota.Serialization.Text;

namespace Microsoft.Graph.Beta;

/// <summary>The Microsoft Graph beta client.</summary>
public class GraphServiceClient : BaseRequestBuilder, IBaseClient, IDisposable
{
    private const string DefaultBaseUrl = "https://graph.microsoft.com/beta";

    private static readonly GraphClientOptions Options = new() { GraphServiceTargetVersion = "beta", GraphServiceLibraryClientVersion = "6.10.0" };

    /// <summary>
    /// Unlike the SDK's beta client, no constructor here takes an Azure.Core TokenCredential, so
    /// callers must supply a request adapter, an authentication provider or an HttpClient.
    /// </summary>
    public GraphServiceClient(IRequestAdapter requestAdapter, string? baseUrl = null)
        : base(requestAdapter, "{+baseurl}", new Dictionary<string, object>())
    {
        ApiClientBuilder.RegisterDefaultSerializer<JsonSerializationWriterFactory>();
        ApiClientBuilder.RegisterDefaultSerializer<TextSerializationWriterFactory>();
        ApiClientBuilder.RegisterDefaultSerializer<FormSerializationWriterFactory>();
        ApiClientBuilder.RegisterDefaultSerializer<MultipartSerializationWriterFactory>();
        ApiClientBuilder.RegisterDefaultDeserializer<JsonParseNodeFactory>();
        ApiClientBuilder.RegisterDefaultDeserializer<TextParseNodeFactory>();
        ApiClientBuilder.RegisterDefaultDeserializer<FormParseNodeFactory>();
        if (!string.IsNullOrEmpty(baseUrl))
        {
            requestAdapter.BaseUrl = baseUrl;
        }
        if (string.IsNullOrEmpty(requestAdapter.BaseUrl))
        {
            requestAdapter.BaseUrl = DefaultBaseUrl;
        }
        PathParameters.TryAdd("baseurl", requestAdapter.BaseUrl);
    }

    public GraphServiceClient(IAuthenticationProvider authenticationProvider, string? baseUrl = null)
        : this(new BaseGraphRequestAdapter(authenticationProvider, Options, httpClient: GraphClientFactory.Create(Options, "beta")), baseUrl)
    {
    }

    public GraphServiceClient(HttpClient httpClient, IAuthenticationProvider? authenticationProvider = null, string? baseUrl = null)
        : this(new BaseGraphRequestAdapter(authenticationProvider ?? new AnonymousAuthenticationProvider(), Options, httpClient: httpClient), baseUrl)
    {
    }

    public new IRequestAdapter RequestAdapter
    {
        get => base.RequestAdapter;
        set => base.RequestAdapter = value;
    }

    /// <summary>POST {baseurl}/$batch through Microsoft.Graph.Core.</summary>
    public BatchRequestBuilder Batch => new(RequestAdapter);

    /// <summary>
    /// Only five top-level segments are exposed, while the SDK's beta client has a builder for
    /// every Graph resource, such as users and applications.
    /// </summary>
    public DeviceAppManagementRequestBuilder DeviceAppManagement => new(RequestAdapter, PathParameters, "{+baseurl}/deviceAppManagement");

    public DeviceManagementRequestBuilder DeviceManagement => new(RequestAdapter, PathParameters, "{+baseurl}/deviceManagement");

    public DevicesRequestBuilder Devices => new(RequestAdapter, PathParameters, "{+baseurl}/devices");

    public GroupsRequestBuilder Groups => new(RequestAdapter, PathParameters, "{+baseurl}/groups");

    public ServicePrincipalsRequestBuilder ServicePrincipals => new(RequestAdapter, PathParameters, "{+baseurl}/servicePrincipals");

    public void Dispose()
    {
        (RequestAdapter as IDisposable)?.Dispose();
        GC.SuppressFinalize(this);
    }
}
