// Stand-in for Microsoft Graph (v1.0 and beta), not the real service: an in-memory store seeded
// from a JSON file (Graph:SeedFile) that answers the Graph paths DorneNo calls and is changed by them.
// Seed keys are store paths: an array is a collection (a string item is the path of an entity held
// there by reference, e.g. group members), an object is a single entity (e.g. a used range), a
// string is an alias path (e.g. "sites/root", "users/{id}/drive").
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace StandIn;

/// <summary>
/// An ASP.NET Core endpoint answers Graph v1.0 and beta paths from GraphStore, an in-memory tenant
/// whose collections, single entities and aliases change with each request, so later calls see
/// earlier creates, patches and deletes. The handler splits the path into unescaped segments and
/// reads the body, turning a zip package into teamsApp JSON. It takes the caller's oid from the
/// bearer token and calls Dispatch, which holds one lock for the whole request. Dispatch uses
/// Resolve and Normalize to map the segments to a Target, then picks query, count, create, link,
/// patch, delete or action by the method and the leftover segment, with ODataFilter compiling
/// $filter. The handler writes back either JSON or raw bytes with the status.
/// </summary>
public sealed record GraphResult(int Status, JsonNode? Body = null, byte[]? Bytes = null, string? ContentType = null);

public static class GraphStandInExtensions
{
    /// <summary>Answers /v1.0/** and /beta/** from the <see cref="GraphStore"/>.</summary>
    public static IEndpointRouteBuilder MapGraphStandIn(this IEndpointRouteBuilder app)
    {
        foreach (var version in new[] { "v1.0", "beta" })
        {
            app.MapMethods($"/{version}/{{**path}}", ["GET", "POST", "PATCH", "PUT", "DELETE", "OPTIONS"], async (HttpContext context, GraphStore store) =>
            {
                var request = context.Request;
                context.Response.Headers.AccessControlAllowOrigin = "*";
                context.Response.Headers.AccessControlAllowHeaders = "*";
                context.Response.Headers.AccessControlAllowMethods = "*";
                if (HttpMethods.IsOptions(request.Method))
                {
                    context.Response.StatusCode = StatusCodes.Status204NoContent;
                    return;
                }

                // Path keeps %2F encoded, so a segment such as "root:/Folder:" arrives as one piece.
                var segments = request.Path.Value!.Split('/', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(Uri.UnescapeDataString).ToList();
                GraphResult result;
                try
                {
                    var text = request.ContentType == "application/zip" ? await GraphStore.TeamsAppFromPackageAsync(request.Body) : await new StreamReader(request.Body).ReadToEndAsync();
                    var body = string.IsNullOrWhiteSpace(text) ? null : GraphStore.ParseJson(text);
                    var query = new Dictionary<string, StringValues>(request.Query.ToDictionary(), StringComparer.OrdinalIgnoreCase);
                    // A request is served even without authentication: a missing or unreadable
                    // bearer only leaves the caller's oid null, and /me then falls back to the
                    // first seeded user, whereas Graph rejects such calls with 401.
                    result = store.Dispatch(request.Method, version, segments, query, body, GraphStore.OidFromBearer(request.Headers.Authorization), $"{request.Scheme}://{request.Host}{request.PathBase}");
                }
                catch (Exception ex) when (ex is JsonException or InvalidDataException)
                {
                    result = GraphStore.Error(400, "BadRequest", ex.Message);
                }

                context.Response.StatusCode = result.Status;
                if (result.Body != null)
                {
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync(result.Body.ToJsonString(GraphStore.OutputOptions));
                }
                else if (result.Bytes != null)
                {
                    context.Response.ContentType = result.ContentType;
                    await context.Response.Body.WriteAsync(result.Bytes);
                }
            });
        }

        return app;
    }
}

/// <summary>The stand-in's tenant: collections, single entities and alias paths, keyed by store path.</summary>
public sealed class GraphStore
{
    const StringComparison Ic = StringComparison.OrdinalIgnoreCase;
    static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };
    public static readonly JsonSerializerOptions OutputOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly HashSet<string> navs = new(StringComparer.OrdinalIgnoreCase);
    readonly object gate = new();
    readonly int pageSize;

    public Dictionary<string, List<JsonObject>> Lists { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, JsonObject> Singletons { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);

    public GraphStore(IConfiguration configuration, IHostEnvironment environment)
    {
        pageSize = configuration.GetValue("Graph:PageSize", 100);
        var file = configuration["Graph:SeedFile"] ?? "graph-seed.json";
        var path = new[] { environment.ContentRootPath, AppContext.BaseDirectory }.Select(d => Path.Combine(d, file)).FirstOrDefault(File.Exists) ?? file;
        var references = new List<(List<JsonObject> List, int Index, string Path)>();
        foreach (var (key, value) in ParseJson(File.ReadAllText(path))!.AsObject())
        {
            if (value is JsonArray array)
            {
                var list = Lists[key] = [];
                foreach (var item in array)
                {
                    if (item is not JsonObject)
                    {
                        references.Add((list, list.Count, item!.GetValue<string>()));
                    }

                    list.Add(item as JsonObject ?? null!);
                }
            }
            else if (value is JsonObject single)
            {
                Singletons[key] = single;
            }
            else
            {
                Aliases[key] = value!.GetValue<string>();
            }
        }

        foreach (var (list, index, reference) in references)
        {
            list[index] = Resolve(Split(reference), null).Entity ?? throw new InvalidDataException($"Seed reference '{reference}' not found.");
        }

        // A list held under an entity (e.g. groups/{id}/members) makes that navigation known for every entity of its kind.
        foreach (var key in Lists.Keys.ToList())
        {
            var parts = Split(key);
            var parent = parts.Count > 1 ? Resolve(parts[..^1], null) : null;
            if (parent != null && parent.Rest.Count == 0)
            {
                navs.Add(Join(parent.Pattern, parts[^1]));
            }
        }
    }

    public static JsonNode? ParseJson(string text) => JsonNode.Parse(text, NodeOptions, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

    public static GraphResult Error(int status, string code, string message) => new(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    /// <summary>A Teams app package (a zip with manifest.json) as the teamsApp it publishes: the manifest's id and short name.</summary>
    public static async Task<string> TeamsAppFromPackageAsync(Stream body)
    {
        var package = new MemoryStream();
        await body.CopyToAsync(package);
        using var zip = new ZipArchive(package);
        var manifest = ParseJson(await new StreamReader((zip.GetEntry("manifest.json") ?? throw new InvalidDataException("The package has no manifest.json.")).Open()).ReadToEndAsync());
        return new JsonObject { ["externalId"] = manifest?["id"]?.DeepClone(), ["displayName"] = manifest?["name"]?["short"]?.DeepClone(), ["distributionMethod"] = "organization" }.ToJsonString();
    }

    /// <summary>Reads the unvalidated "oid" claim of a bearer JWT.</summary>
    public static string? OidFromBearer(string? authorization)
    {
        var parts = SignInTokens.BearerParts(authorization);
        if (parts.Length < 2)
        {
            return null;
        }

        try
        {
            return Text(SignInTokens.Claims(parts[1])?["oid"]);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Runs one Graph request (also each step of a $batch) against the store.</summary>
    public GraphResult Dispatch(string method, string version, IReadOnlyList<string> segments, IDictionary<string, StringValues> query, JsonNode? body, string? meId, string baseUrl)
    {
        method = method.ToUpperInvariant();
        lock (gate)
        {
            if (segments is ["$batch"] && method == "POST")
            {
                return Batch(version, body, meId, baseUrl);
            }

            var target = Resolve(segments, meId);
            var rest = target.Rest;
            var op = rest.Count == 0 ? string.Empty : rest[0];
            var entity = target.Entity;
            if (rest.Count > 1)
            {
                return Error(404, "Request_ResourceNotFound", $"Resource not found for the segment '{op}'.");
            }

            try
            {
                switch (method, op, target.Items != null)
                {
                    case ("GET", "", true):
                        return Query(target, query, version, segments, baseUrl);
                    case ("GET", "$count", true):
                        // No request header is checked here, whereas Graph answers $count on
                        // directory collections such as users and groups only when the request
                        // carries ConsistencyLevel: eventual.
                        return new(200, Bytes: Encoding.UTF8.GetBytes(Filter(target.Items!, query).Count().ToString(CultureInfo.InvariantCulture)), ContentType: "text/plain");
                    case ("POST", "", true) when target.Owner != null:
                        return Create(target, body);
                    case ("POST", "$ref", true) when target.Owner != null:
                        var referenced = Resolve(UrlSegments(Text(body?["@odata.id"]) ?? string.Empty), meId).Entity;
                        if (referenced == null)
                        {
                            return Error(404, "Request_ResourceNotFound", $"Resource '{body?["@odata.id"]}' does not exist.");
                        }

                        if (target.Owner.Any(o => Same(o["id"], Text(referenced["id"]))))
                        {
                            return Error(400, "Request_BadRequest", $"One or more added object references already exist for the following modified properties: '{Split(target.Path)[^1]}'.");
                        }

                        target.Owner.Add(referenced);
                        return new(204);
                    case ("POST", "getRoleScopeTagsById", true):
                        var ids = body?["roleScopeTagIds"]?.AsArray().Select(Text).ToList() ?? [];
                        return Page(target.Items!.Where(o => ids.Contains(Text(o["id"]), StringComparer.OrdinalIgnoreCase)).Select(o => Shape(target.Path, o, query)));
                    case ("GET", "", false) when entity != null:
                        return new(200, Shape(Parent(target.Path), entity, query));
                    case ("GET", "$value", false) when entity != null:
                        return Text(entity["_content"]) is string content
                            ? new(200, Bytes: Convert.FromBase64String(content), ContentType: Text(entity["@odata.mediaContentType"]) ?? "application/octet-stream")
                            : Error(404, "ImageNotFound", "The content does not exist.");
                    case ("PATCH", "", false) when entity != null:
                        Merge(target.Path, entity, body as JsonObject ?? []);
                        return new(204);
                    case ("DELETE", "" or "$ref", false) when entity != null && target.Owner != null:
                        target.Owner.Remove(entity);
                        return new(204);
                    case ("POST", _, false) when entity != null && op != string.Empty:
                        return Action(target, op, body as JsonObject ?? []);
                }
            }
            catch (FormatException ex)
            {
                return Error(400, "BadRequest", ex.Message);
            }

            return op.Length == 0
                ? Error(405, "Request_BadRequest", $"{method} is not supported on '{string.Join('/', segments)}'.")
                : Error(404, "Request_ResourceNotFound", $"Resource '{op}' does not exist or one of its queried reference-property objects are not present.");
        }
    }

    GraphResult Batch(string version, JsonNode? body, string? meId, string baseUrl)
    {
        var responses = new JsonArray();
        var steps = body?["requests"]?.AsArray() ?? [];
        if (steps.Count > 20)
        {
            return Error(400, "BadRequest", "Number of requests in a batch cannot exceed 20.");
        }

        // Steps run one after another in array order and any dependsOn is ignored, whereas Graph
        // may run steps that have no dependsOn in any order.
        foreach (var step in steps)
        {
            var url = Text(step?["url"]) ?? string.Empty;
            var stepVersion = version;
            if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", Ic))
            {
                url = absolute.PathAndQuery;
                var parts = url.Split('/', StringSplitOptions.RemoveEmptyEntries);
                stepVersion = parts.Length > 0 && parts[0] is "v1.0" or "beta" ? parts[0] : version;
            }

            var queryIndex = url.IndexOf('?');
            var query = new Dictionary<string, StringValues>(QueryHelpers.ParseQuery(queryIndex < 0 ? string.Empty : url[queryIndex..]), StringComparer.OrdinalIgnoreCase);
            var stepBody = step?["body"]?.DeepClone();
            if (stepBody is JsonValue encoded && Text(encoded) is string base64)
            {
                try
                {
                    stepBody = ParseJson(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
                }
                catch (Exception ex) when (ex is FormatException or JsonException)
                {
                    // Not base64 JSON: the step keeps its body as sent.
                }
            }

            var result = Dispatch(Text(step?["method"]) ?? "GET", stepVersion, UrlSegments(queryIndex < 0 ? url : url[..queryIndex]), query, stepBody, meId, baseUrl);
            var response = new JsonObject { ["id"] = step?["id"]?.DeepClone(), ["status"] = result.Status };
            if (result.Body != null || result.Bytes != null)
            {
                response["headers"] = new JsonObject { ["Content-Type"] = result.ContentType ?? "application/json" };
                response["body"] = result.Body ?? Convert.ToBase64String(result.Bytes!);
            }

            responses.Add(response);
        }

        return new(200, new JsonObject { ["responses"] = responses });
    }

    GraphResult Query(Target target, IDictionary<string, StringValues> query, string version, IReadOnlyList<string> segments, string baseUrl)
    {
        var all = Filter(target.Items!, query).ToList();
        var skip = int.TryParse(query.TryGetValue("$skiptoken", out var token) ? token : query.TryGetValue("$skip", out var s) ? s : StringValues.Empty, out var k) ? k : 0;
        var top = int.TryParse(query.TryGetValue("$top", out var t) ? t : StringValues.Empty, out var n) ? n : pageSize;
        var result = Page(all.Skip(skip).Take(top).Select(o => Shape(target.Path, o, query))).Body!.AsObject();
        if (query.TryGetValue("$count", out var count) && count == "true")
        {
            result["@odata.count"] = all.Count;
        }

        if (skip + top < all.Count)
        {
            var kept = query.Where(q => !q.Key.Equals("$skiptoken", Ic)).Select(q => $"{Uri.EscapeDataString(q.Key)}={Uri.EscapeDataString(q.Value.ToString())}");
            // The $skiptoken in the next link is the plain item offset, and a $skip or $skiptoken
            // sent back is read as that number; for example, after a first page of 100 it is 100.
            // Graph's skip tokens are opaque instead.
            result["@odata.nextLink"] = $"{baseUrl}/{version}/{string.Join('/', segments.Select(Uri.EscapeDataString))}?{string.Join('&', kept.Append($"$skiptoken={skip + top}"))}";
        }

        return new(200, result);
    }

    static IEnumerable<JsonObject> Filter(IEnumerable<JsonObject> items, IDictionary<string, StringValues> query) =>
        query.TryGetValue("$filter", out var filter) && !string.IsNullOrWhiteSpace(filter) ? items.Where(ODataFilter.Parse(filter.ToString())) : items;

    static GraphResult Page(IEnumerable<JsonNode> items) => new(200, new JsonObject { ["value"] = new JsonArray([.. items]) });

    /// <summary>A copy of the entity for output: hidden "_" properties dropped, $select and $expand applied.</summary>
    JsonObject Shape(string collectionPath, JsonObject entity, IDictionary<string, StringValues> query)
    {
        var copy = entity.DeepClone().AsObject();
        var select = query.TryGetValue("$select", out var s) ? s.ToString().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : [];
        foreach (var name in copy.Select(p => p.Key).ToList())
        {
            if (name.StartsWith('_') || (select.Length > 0 && name != "id" && !name.StartsWith("@odata") && !select.Contains(name, StringComparer.OrdinalIgnoreCase)))
            {
                copy.Remove(name);
            }
        }

        var path = Join(collectionPath, Text(entity["id"]) ?? string.Empty);
        foreach (var expand in query.TryGetValue("$expand", out var e) ? e.ToString().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : [])
        {
            var related = Resolve([.. Split(path), expand], null);
            copy[expand] = related.Rest.Count > 0 ? null : related.Items != null ? new JsonArray([.. related.Items.Select(o => o.DeepClone())]) : related.Entity?.DeepClone();
        }

        return copy;
    }

    GraphResult Create(Target target, JsonNode? body)
    {
        if (body is not JsonObject source)
        {
            return Error(400, "BadRequest", "A JSON object body is required.");
        }

        var entity = source.DeepClone().AsObject();
        var owner = target.Owner!;
        entity["id"] ??= owner.Count > 0 && owner.All(o => long.TryParse(Text(o["id"]), out _))
            ? (owner.Max(o => long.Parse(Text(o["id"])!, CultureInfo.InvariantCulture)) + 1).ToString(CultureInfo.InvariantCulture)
            : Guid.NewGuid().ToString();
        if (entity["@odata.type"] == null && owner.Select(o => Text(o["@odata.type"])).Distinct().ToList() is [string type])
        {
            entity["@odata.type"] = type; // e.g. a new group, so that member lists show it as a group
        }

        var path = Join(target.Path, Text(entity["id"])!);
        foreach (var (name, value) in entity.ToList())
        {
            if (value is JsonArray array && array.All(i => i is JsonObject) && navs.Contains(Join(target.Pattern, "*", name)))
            {
                Lists[Join(path, name)] = [.. array.Select(i => i!.DeepClone().AsObject())];
                entity.Remove(name);
            }
        }

        Merge(path, entity, []);
        owner.Add(entity);
        target.OnAdd?.Invoke(entity);
        return new(201, Shape(target.Path, entity, new Dictionary<string, StringValues>()));
    }

    /// <summary>PATCH: nested objects are merged, other values replaced; "x@odata.bind" links navigation x.</summary>
    void Merge(string path, JsonObject entity, JsonObject changes)
    {
        foreach (var (name, value) in changes.ToList().Concat(entity.Where(p => p.Key.EndsWith("@odata.bind", Ic)).ToList()))
        {
            if (name.EndsWith("@odata.bind", Ic))
            {
                var nav = Join(path, name[..^"@odata.bind".Length]);
                if (value is JsonArray many)
                {
                    Lists[nav] = [.. many.Select(u => Resolve(UrlSegments(Text(u)!), null).Entity).OfType<JsonObject>()];
                }
                else if (Resolve(UrlSegments(Text(value) ?? string.Empty), null) is { Entity: not null, Rest.Count: 0 } bound)
                {
                    Aliases[nav] = bound.Path;
                }

                entity.Remove(name);
            }
            else if (entity[name] is JsonObject existing && value is JsonObject nested)
            {
                Merge(Join(path, name), existing, nested);
            }
            else
            {
                entity[name] = value?.DeepClone();
            }
        }
    }

    GraphResult Action(Target target, string action, JsonObject body)
    {
        var entity = target.Entity!;
        var id = Text(entity["id"]);
        var groups = Lists.GetValueOrDefault("groups") ?? [];
        switch (action.ToLowerInvariant())
        {
            case "checkmembergroups":
            case "checkmemberobjects":
                var ids = (body["groupIds"] ?? body["ids"])?.AsArray().Select(Text).OfType<string>() ?? [];
                return Page(ids.Where(g => IsMemberOf(id, g, [])).Select(g => (JsonNode)g));
            case "getmembergroups":
            case "getmemberobjects":
                var securityOnly = body["securityEnabledOnly"]?.GetValue<bool>() == true;
                return Page(groups.Where(g => (!securityOnly || g["securityEnabled"]?.GetValue<bool>() == true) && IsMemberOf(id, Text(g["id"])!, [])).Select(g => (JsonNode)Text(g["id"])!));
            case "syncdevice":
                entity["lastSyncDateTime"] = Now;
                return new(204);
            case "setdevicename":
                entity["deviceName"] = body["deviceName"]?.DeepClone();
                return new(204);
            case "sendmail":
                var message = body["message"]?.DeepClone() as JsonObject ?? [];
                message["id"] = Guid.NewGuid().ToString();
                message["sentDateTime"] = Now;
                message["from"] ??= new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = entity["displayName"]?.DeepClone(), ["address"] = (entity["mail"] ?? entity["userPrincipalName"])?.DeepClone() } };
                // The message is always added to sentItems, and a saveToSentItems of false in the
                // body is ignored, whereas Graph then does not save a copy.
                var sent = Join(target.Path, "mailFolders/sentItems/messages");
                (Lists.TryGetValue(sent, out var list) ? list : Lists[sent] = []).Add(message);
                return new(202);
        }

        return Error(400, "BadRequest", $"The action '{action}' is not supported by the Graph stand-in.");
    }

    /// <summary>Whether the object is a member of the group, directly or through nested groups.</summary>
    bool IsMemberOf(string? memberId, string groupId, HashSet<string> seen)
    {
        if (!seen.Add(groupId))
        {
            return false;
        }

        var groups = Lists.GetValueOrDefault("groups") ?? [];
        var members = Lists.GetValueOrDefault(Join("groups", groupId, "members")) ?? [];
        return members.Any(m => Same(m["id"], memberId) || (groups.Contains(m) && IsMemberOf(memberId, Text(m["id"])!, seen)));
    }

    sealed class Target
    {
        public string Path = string.Empty;
        public string Pattern = string.Empty;
        public List<JsonObject>? Items;
        public List<JsonObject>? Owner;
        public JsonObject? Entity;
        public Action<JsonObject>? OnAdd;
        public IReadOnlyList<string> Rest = [];
    }

    /// <summary>Walks the path segments through the store; what is left unresolved ends up in Rest.</summary>
    Target Resolve(IReadOnlyList<string> input, string? meId)
    {
        var segments = Normalize(input, meId);
        var target = new Target();
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            var path = Join(target.Path, segment);
            if (Aliases.TryGetValue(path, out var alias))
            {
                return Resolve([.. Split(alias), .. segments.Skip(i + 1)], meId);
            }

            if (target.Items != null)
            {
                var found = segment.StartsWith('$') ? null : Find(target, segment);
                if (found == null)
                {
                    target.Rest = segments.Skip(i).ToList();
                    return target;
                }

                target = new Target { Path = Join(target.Path, Text(found["id"]) ?? segment), Pattern = Join(target.Pattern, "*"), Entity = found, Owner = target.Owner };
                continue;
            }

            var pattern = Join(target.Pattern, segment);
            if (Lists.TryGetValue(path, out var list) || (target.Entity != null && navs.Contains(pattern) && (Lists[path] = list = []) != null))
            {
                target = new Target { Path = path, Pattern = pattern, Items = list, Owner = list };
            }
            else if (target.Entity != null && Relation(target, segment) is Target related)
            {
                target = related;
            }
            else if (Singletons.TryGetValue(path, out var single))
            {
                target = new Target { Path = path, Pattern = pattern, Entity = single };
            }
            else if (path.Equals("directoryObjects", Ic))
            {
                target = new Target { Path = path, Pattern = path, Items = [.. new[] { "users", "groups", "devices", "servicePrincipals" }.SelectMany(c => Lists.GetValueOrDefault(c) ?? [])] };
            }
            else if (Lists.Keys.Concat(Singletons.Keys).Concat(Aliases.Keys).Any(key => key.StartsWith(path + "/", Ic)) || navs.Any(nav => nav.StartsWith(pattern + "/", Ic)))
            {
                target = new Target { Path = path, Pattern = pattern };
            }
            else
            {
                target.Rest = segments.Skip(i).ToList();
                return target;
            }
        }

        return target;
    }

    /// <summary>Navigations computed from other collections rather than held as lists.</summary>
    Target? Relation(Target parent, string navigation)
    {
        var id = Text(parent.Entity!["id"]);
        var kind = Split(parent.Pattern) is { Count: > 1 } parts ? parts[^2] : string.Empty;
        (string Path, Func<JsonObject, bool> Match, Action<JsonObject> OnAdd)? relation = (kind.ToLowerInvariant(), navigation.ToLowerInvariant()) switch
        {
            ("users", "manageddevices") => ("deviceManagement/managedDevices", o => Same(o["userId"], id), o => o["userId"] = id),
            ("roledefinitions", "roleassignments") => ("deviceManagement/roleAssignments",
                o => Aliases.GetValueOrDefault(Join("deviceManagement/roleAssignments", Text(o["id"])!, "roleDefinition"))?.Equals(parent.Path, Ic) == true,
                o => Aliases[Join("deviceManagement/roleAssignments", Text(o["id"])!, "roleDefinition")] = parent.Path),
            ("items", "children") => (Parent(parent.Path), o => Same(o["parentReference"]?["id"], id), o => o["parentReference"] = new JsonObject { ["driveId"] = Split(parent.Path)[1], ["id"] = id }),
            _ => null,
        };
        if (relation is not { } r || !Lists.TryGetValue(r.Path, out var owner))
        {
            return null;
        }

        var pattern = r.Path.Equals(Parent(parent.Path), Ic) ? Parent(parent.Pattern) : r.Path;
        return new Target { Path = r.Path, Pattern = pattern, Items = [.. owner.Where(r.Match)], Owner = owner, OnAdd = r.OnAdd };
    }

    /// <summary>An entity of a collection by id (users also by UPN, workbook parts also by name), drive items and sites also by "root:/path:".</summary>
    static JsonObject? Find(Target collection, string key)
    {
        var items = collection.Items!;
        var found = items.FirstOrDefault(o => Same(o["id"], key)) ?? items.FirstOrDefault(o => Same(o["userPrincipalName"], key))
            ?? (collection.Path.Contains("/workbook/", Ic) ? items.FirstOrDefault(o => Same(o["name"], key)) : null);
        if (found != null || !key.StartsWith("root", Ic))
        {
            return found;
        }

        var path = key.Equals("root", Ic) ? string.Empty : key.Length > 5 && key[4] == ':' ? key[5..].Trim(':', '/') : null;
        if (path == null)
        {
            return null;
        }

        if (collection.Path.EndsWith("sites", Ic))
        {
            return items.FirstOrDefault(o => Text(o["webUrl"])?.TrimEnd('/').EndsWith("/" + path, Ic) == true);
        }

        var current = items.FirstOrDefault(o => o["root"] != null);
        foreach (var name in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current == null ? null : items.FirstOrDefault(o => Same(o["parentReference"]?["id"], Text(current["id"])) && Same(o["name"], name));
        }

        return current;
    }

    /// <summary>me → users/{id}; name('key') → name/key; function(args) → function; drives/{id}/root… → drives/{id}/items/root…; unencoded root:/a/b: joined.</summary>
    List<string> Normalize(IReadOnlyList<string> input, string? meId)
    {
        var result = new List<string>();
        for (var i = 0; i < input.Count; i++)
        {
            var segment = input[i];
            if (i == 0 && segment.Equals("me", Ic))
            {
                result.AddRange(["users", meId ?? Text(Lists.GetValueOrDefault("users")?.FirstOrDefault()?["id"]) ?? string.Empty]);
                continue;
            }

            if (segment.Equals("root:", Ic))
            {
                while (i + 1 < input.Count && (segment.Length == 5 || !segment.EndsWith(':')))
                {
                    segment += "/" + input[++i];
                }
            }

            if (segment.StartsWith("root", Ic) && result.Count >= 2 && result[^2].Equals("drives", Ic))
            {
                result.Add("items");
            }

            var call = segment.StartsWith("root:", Ic) ? Match.Empty : Regex.Match(segment, @"^([^(]+)\((.*)\)$");
            if (call.Success)
            {
                var argument = call.Groups[2].Value;
                result.Add(call.Groups[1].Value);
                if (argument.Length > 0 && !argument.Contains('='))
                {
                    result.Add(argument.Trim('\''));
                }

                continue;
            }

            result.Add(segment);
        }

        return result;
    }

    /// <summary>Path segments of an absolute or relative Graph URL, without the version.</summary>
    static List<string> UrlSegments(string url)
    {
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http", Ic) ? uri.AbsolutePath : url;
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
        return parts.Count > 0 && parts[0] is "v1.0" or "beta" ? parts[1..] : parts;
    }

    static string Now => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    static List<string> Split(string path) => [.. path.Split('/', StringSplitOptions.RemoveEmptyEntries)];

    static string Join(params string[] parts) => string.Join('/', parts.Where(p => p.Length > 0));

    static string Parent(string path) => path.LastIndexOf('/') is var i && i > 0 ? path[..i] : string.Empty;

    internal static string? Text(JsonNode? node) => node is JsonValue value ? (value.TryGetValue<string>(out var s) ? s : value.ToJsonString()) : node?.ToJsonString();

    internal static bool Same(JsonNode? left, string? right) => Text(left) is string l && right != null && l.Equals(right, Ic);
}

/// <summary>OData $filter as the callers send it: eq/ne/gt/ge/lt/le, and/or/not, parentheses, startswith/endswith/contains and isOf.</summary>
static class ODataFilter
{
    const StringComparison Ic = StringComparison.OrdinalIgnoreCase;

    public static Func<JsonObject, bool> Parse(string text)
    {
        var tokens = Tokenize(text);
        var p = 0;
        var filter = Or();
        return p == tokens.Count ? filter : throw new FormatException($"Unexpected '{tokens[p]}' in $filter.");

        bool Is(string word) => p < tokens.Count && tokens[p].Equals(word, Ic);
        string Next() => p < tokens.Count ? tokens[p++] : throw new FormatException("Unexpected end of $filter.");
        Func<JsonObject, bool> Or()
        {
            var left = And();
            while (Is("or"))
            {
                p++;
                var (a, b) = (left, And());
                left = o => a(o) || b(o);
            }

            return left;
        }

        Func<JsonObject, bool> And()
        {
            var left = Unary();
            while (Is("and"))
            {
                p++;
                var (a, b) = (left, Unary());
                left = o => a(o) && b(o);
            }

            return left;
        }

        Func<JsonObject, bool> Unary()
        {
            if (Is("not"))
            {
                p++;
                var inner = Unary();
                return o => !inner(o);
            }

            if (Is("("))
            {
                p++;
                var inner = Or();
                return Next() == ")" ? inner : throw new FormatException("Missing ')' in $filter.");
            }

            if (p + 1 < tokens.Count && tokens[p + 1] == "(" && tokens[p][0] != '\'')
            {
                var name = Next().ToLowerInvariant();
                p++;
                var args = new List<Func<JsonObject, JsonNode?>>();
                while (!Is(")"))
                {
                    args.Add(Operand());
                    if (Is(","))
                    {
                        p++;
                    }
                }

                p++;
                string? First(JsonObject o) => GraphStore.Text(args[0](o));
                string Last(JsonObject o) => GraphStore.Text(args[^1](o)) ?? "\0";
                return name switch
                {
                    "startswith" => o => First(o)?.StartsWith(Last(o), Ic) == true,
                    "endswith" => o => First(o)?.EndsWith(Last(o), Ic) == true,
                    "contains" => o => First(o)?.Contains(Last(o), Ic) == true,
                    "isof" => o => GraphStore.Text(o["@odata.type"])?.TrimStart('#').Equals(Last(o), Ic) == true,
                    _ => throw new FormatException($"Function '{name}' is not supported in $filter."),
                };
            }

            var left = Operand();
            var op = Next().ToLowerInvariant();
            var right = Operand();
            return op switch
            {
                "eq" => o => Equal(left(o), right(o)),
                "ne" => o => !Equal(left(o), right(o)),
                "gt" => o => Order(left(o), right(o)) > 0,
                "ge" => o => Order(left(o), right(o)) >= 0,
                "lt" => o => Order(left(o), right(o)) < 0,
                "le" => o => Order(left(o), right(o)) <= 0,
                _ => throw new FormatException($"Operator '{op}' is not supported in $filter."),
            };
        }

        Func<JsonObject, JsonNode?> Operand()
        {
            var token = Next();
            JsonNode? constant = token[0] == '\'' ? JsonValue.Create(token[1..])
                : token is "true" or "false" ? JsonValue.Create(token == "true")
                : double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? JsonValue.Create(number) : null;
            return constant != null || token == "null" ? _ => constant : o => token.Split('/').Aggregate((JsonNode?)o, (node, name) => node is JsonObject obj ? obj.FirstOrDefault(p => p.Key.Equals(name, Ic)).Value : null);
        }
    }

    static bool Equal(JsonNode? a, JsonNode? b) => a == null || b == null ? a == null && b == null : Order(a, b) == 0;

    static int Order(JsonNode? a, JsonNode? b)
    {
        string? x = GraphStore.Text(a), y = GraphStore.Text(b);
        return double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? m.CompareTo(n)
            : string.Compare(x, y, Ic);
    }

    static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        for (var i = 0; i < text.Length;)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c is '(' or ')' or ',')
            {
                tokens.Add(c.ToString());
                i++;
            }
            else if (c == '\'')
            {
                var literal = new StringBuilder("'");
                for (i++; i < text.Length; i++)
                {
                    if (text[i] == '\'')
                    {
                        if (i + 1 < text.Length && text[i + 1] == '\'')
                        {
                            literal.Append('\'');
                            i++;
                            continue;
                        }

                        i++;
                        break;
                    }

                    literal.Append(text[i]);
                }

                tokens.Add(literal.ToString());
            }
            else
            {
                var start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('(' or ')' or ',' or '\''))
                {
                    i++;
                }

                tokens.Add(text[start..i]);
            }
        }

        return tokens;
    }
}
