// Stands in for Cloud Firestore's REST API (v1) as the services library calls it: get a document,
// patch with updateMask, create in a collection, documents:commit with currentDocument
// preconditions, and runQuery evaluating the structured queries it sends (field filters, AND,
// orderBy, limit). Documents live in CloudState by their path below documents/, and every
// write goes through CloudState.WriteDocuments, so DocumentWritten feeds the Listen stand-in.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStub;

/// <summary>
/// Firestore REST endpoints. Security is the one rule the app's data needs: an id token reaches
/// only documents under users/{its uid}.
/// </summary>
public static class FirestoreEndpoints
{
    private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'";

    public static void Map(WebApplication app, CloudState state)
    {
        app.MapMethods("/firestore.googleapis.com/v1/projects/{project}/databases/{database}/{**rest}", ["GET", "PATCH", "POST"],
            (HttpRequest request, string project, string database, string rest) =>
                HandleAsync(state, request, $"projects/{project}/databases/{database}/documents", rest));
    }

    /// <summary>
    /// rest is "documents", "documents/{path}" or either with ":{method}" on its last segment, so
    /// one route serves documents, collections and the :commit / :runQuery methods.
    /// </summary>
    private static async Task<IResult> HandleAsync(CloudState state, HttpRequest request, string root, string rest)
    {
        if (state.UidFromBearer(request) is not { } uid) return Error(401, "UNAUTHENTICATED", "Missing or invalid id token.");
        if (rest != "documents" && !rest.StartsWith("documents/") && !rest.StartsWith("documents:"))
            return Error(404, "NOT_FOUND", $"No resource {rest}.");
        var path = rest["documents".Length..].TrimStart('/');
        string? method = null;
        var colon = path.IndexOf(':', path.LastIndexOf('/') + 1);
        if (colon >= 0) (path, method) = (path[..colon], path[(colon + 1)..]);
        var segments = path.Length == 0 ? 0 : path.Split('/').Length;

        try
        {
            switch (request.Method, method)
            {
                case ("POST", "commit") when segments == 0:
                    return Commit(state, uid, root, await AuthEndpoints.ReadJsonAsync(request));
                case ("POST", "runQuery") when segments % 2 == 0:
                    return Reaches(uid, path)
                        ? RunQuery(state, root, path, await AuthEndpoints.ReadJsonAsync(request))
                        : Forbidden(path);
                case ("GET", null) when segments > 0 && segments % 2 == 0:
                    return Reaches(uid, path) ? Get(state, root, path) : Forbidden(path);
                case ("PATCH", null) when segments > 0 && segments % 2 == 0:
                    return Reaches(uid, path) ? Patch(state, request, root, path, await AuthEndpoints.ReadJsonAsync(request)) : Forbidden(path);
                case ("POST", null) when segments % 2 == 1:
                    return await CreateAsync(state, request, uid, root, path);
            }
        }
        catch (Exception e) when (e is ArgumentException or FormatException or InvalidOperationException or InvalidCastException)
        {
            // A malformed value, filter or mask is the caller's error, answered as Firestore does.
            return Error(400, "INVALID_ARGUMENT", e.Message);
        }
        return Error(400, "INVALID_ARGUMENT", $"{request.Method} {rest} is not served by the stand-in.");
    }

    private static IResult Get(CloudState state, string root, string path)
    {
        JsonObject? document;
        lock (state.Gate)
            document = state.Documents.TryGetValue(path, out var stored) ? DocumentJson(root, path, stored) : null;
        state.ReportRead(path);
        return document is null ? Error(404, "NOT_FOUND", $"No document to get: {root}/{path}") : AuthEndpoints.Json(document);
    }

    /// <summary>
    /// Upserts. With updateMask.fieldPaths only those fields change and a masked field missing
    /// from the body is removed; without a mask the body replaces every field.
    /// </summary>
    private static IResult Patch(CloudState state, HttpRequest request, string root, string path, JsonObject body)
    {
        var masks = request.Query["updateMask.fieldPaths"];
        var mask = masks.Count > 0 ? masks.Select(m => m!).ToList() : null;
        var incoming = body["fields"] as JsonObject ?? new JsonObject();

        var written = state.WriteDocuments(() => [(path, Apply(state.Documents.GetValueOrDefault(path), incoming, mask))])!;
        lock (state.Gate) return AuthEndpoints.Json(DocumentJson(root, path, written[0]));
    }

    /// <summary>Creates a document in the collection at path, under ?documentId= or a new random id.</summary>
    private static async Task<IResult> CreateAsync(CloudState state, HttpRequest request, string uid, string root, string collection)
    {
        var id = request.Query["documentId"].ToString();
        if (id.Length == 0)
            id = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 20);
        var path = $"{collection}/{id}";
        if (!Reaches(uid, path)) return Forbidden(path);
        var fields = (await AuthEndpoints.ReadJsonAsync(request))["fields"]?.DeepClone() as JsonObject ?? new JsonObject();
        var written = state.WriteDocuments(() => state.Documents.ContainsKey(path) ? null : [(path, fields)]);
        if (written is null) return Error(409, "ALREADY_EXISTS", $"Document already exists: {root}/{path}");
        lock (state.Gate) return AuthEndpoints.Json(DocumentJson(root, path, written[0]));
    }

    /// <summary>
    /// Applies update writes atomically: every precondition is checked and every write stored in
    /// one step, or none is. A failed precondition answers as Firestore does: 409 ALREADY_EXISTS or
    /// 404 NOT_FOUND for `exists`, 400 FAILED_PRECONDITION for a changed `updateTime`.
    /// </summary>
    private static IResult Commit(CloudState state, string uid, string root, JsonObject body)
    {
        var writes = new List<(string Path, JsonObject Fields, List<string>? Mask, JsonObject? Precondition)>();
        foreach (var write in (body["writes"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (write["update"] is not JsonObject update || AuthEndpoints.Str(update, "name") is not { } name || !name.StartsWith(root + "/"))
                return Error(400, "INVALID_ARGUMENT", "Only update writes to documents of this database are served.");
            var path = name[(root.Length + 1)..];
            if (!Reaches(uid, path)) return Forbidden(path);
            var mask = write["updateMask"] is JsonObject m
                ? (m["fieldPaths"] as JsonArray ?? []).Select(p => p!.GetValue<string>()).ToList()
                : null;
            writes.Add((path, update["fields"] as JsonObject ?? new JsonObject(), mask, write["currentDocument"] as JsonObject));
        }

        var refusal = (Code: 400, Status: "FAILED_PRECONDITION");
        var written = state.WriteDocuments(() =>
        {
            var planned = new List<(string, JsonObject)>();
            foreach (var (path, fields, mask, precondition) in writes)
            {
                var current = state.Documents.GetValueOrDefault(path);
                if (!Holds(precondition, current))
                {
                    if (precondition?["exists"] is not null)
                        refusal = current is null ? (404, "NOT_FOUND") : (409, "ALREADY_EXISTS");
                    return null;
                }
                planned.Add((path, Apply(current, fields, mask)));
            }
            return planned;
        });
        if (written is null) return Error(refusal.Code, refusal.Status, "A currentDocument precondition does not hold.");
        var commitTime = written.Count > 0 ? written[0].UpdateTime : DateTime.UtcNow.ToString(TimeFormat);
        return AuthEndpoints.Json(new JsonObject
        {
            ["writeResults"] = new JsonArray(written.Select(w => (JsonNode)new JsonObject { ["updateTime"] = w.UpdateTime }).ToArray()),
            ["commitTime"] = commitTime
        });
    }

    /// <summary>
    /// Evaluates structuredQuery over the collection named in from[0] below parent: where, then
    /// orderBy (documents lacking an ordered field drop out, ties go by name), limit.
    /// </summary>
    private static IResult RunQuery(CloudState state, string root, string parent, JsonObject body)
    {
        var query = body["structuredQuery"] as JsonObject ?? throw new ArgumentException("structuredQuery is required.");
        var source = (query["from"] as JsonArray)?.FirstOrDefault() as JsonObject ?? throw new ArgumentException("from is required.");
        var collectionId = AuthEndpoints.Str(source, "collectionId") ?? throw new ArgumentException("from.collectionId is required.");
        var orders = (query["orderBy"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(o => (Field: FieldPathOf(o["field"]), Descending: AuthEndpoints.Str(o, "direction") == "DESCENDING"))
            .ToList();
        var readTime = DateTime.UtcNow.ToString(TimeFormat);
        var rows = new JsonArray();

        lock (state.Gate)
        {
            var matches = state.Documents
                .Where(d => InCollection(d.Key, parent, collectionId))
                .Select(d => (Name: $"{root}/{d.Key}", Path: d.Key, Document: d.Value))
                .Where(d => query["where"] is not JsonObject filter || Matches(filter, d.Document.Fields))
                .Where(d => orders.All(o => ValueAt(d.Document.Fields, o.Field) is not null))
                .ToList();
            matches.Sort((a, b) =>
            {
                foreach (var (field, descending) in orders)
                {
                    var order = Compare(ValueAt(a.Document.Fields, field)!, ValueAt(b.Document.Fields, field)!) ?? 0;
                    if (order != 0) return descending ? -order : order;
                }
                var byName = string.CompareOrdinal(a.Name, b.Name);
                return orders.Count > 0 && orders[^1].Descending ? -byName : byName;
            });
            var limit = query["limit"]?.GetValue<int>() ?? int.MaxValue;
            foreach (var match in matches.Take(limit))
                rows.Add(new JsonObject { ["document"] = DocumentJson(root, match.Path, match.Document), ["readTime"] = readTime });
        }
        // An empty result is one row with only readTime, as Firestore answers.
        if (rows.Count == 0) rows.Add(new JsonObject { ["readTime"] = readTime });
        return AuthEndpoints.Json(rows);
    }

    private static bool Matches(JsonObject filter, JsonObject fields)
    {
        if (filter["compositeFilter"] is JsonObject composite)
        {
            if (AuthEndpoints.Str(composite, "op") is var op and not "AND")
                throw new ArgumentException($"Composite operator {op} is not served.");
            return (composite["filters"] as JsonArray ?? []).OfType<JsonObject>().All(f => Matches(f, fields));
        }
        var fieldFilter = filter["fieldFilter"] as JsonObject ?? throw new ArgumentException("Unknown filter.");
        var target = fieldFilter["value"] as JsonObject ?? throw new ArgumentException("fieldFilter.value is required.");
        // A document without the field never matches, whatever the operator.
        if (ValueAt(fields, FieldPathOf(fieldFilter["field"])) is not { } value) return false;
        return AuthEndpoints.Str(fieldFilter, "op") switch
        {
            "EQUAL" => Compare(value, target) == 0,
            "LESS_THAN" => Compare(value, target) < 0,
            "LESS_THAN_OR_EQUAL" => Compare(value, target) <= 0,
            "GREATER_THAN" => Compare(value, target) > 0,
            "GREATER_THAN_OR_EQUAL" => Compare(value, target) >= 0,
            var op => throw new ArgumentException($"Field operator {op} is not served.")
        };
    }

    /// <summary>
    /// Compares two typed values of the same type group (numbers together, timestamps as instants);
    /// null when the groups differ, which no filter matches.
    /// </summary>
    private static int? Compare(JsonObject a, JsonObject b)
    {
        var (kindA, valueA) = Kind(a);
        var (kindB, valueB) = Kind(b);
        if (Rank(kindA) != Rank(kindB)) return null;
        return Rank(kindA) switch
        {
            0 => 0,
            1 => valueA!.GetValue<bool>().CompareTo(valueB!.GetValue<bool>()),
            2 when kindA == "integerValue" && kindB == "integerValue" => Long(valueA!).CompareTo(Long(valueB!)),
            2 => Double(valueA!).CompareTo(Double(valueB!)),
            3 => Instant(valueA!.GetValue<string>()).CompareTo(Instant(valueB!.GetValue<string>())),
            _ => string.CompareOrdinal(valueA!.GetValue<string>(), valueB!.GetValue<string>())
        };
    }

    private static KeyValuePair<string, JsonNode?> Kind(JsonObject value) =>
        value.Count == 1 ? value.First() : throw new ArgumentException($"Not a typed value: {value.ToJsonString()}");

    /// <summary>The comparable type groups; integers and doubles are one group.</summary>
    private static int Rank(string kind) => kind switch
    {
        "nullValue" => 0,
        "booleanValue" => 1,
        "integerValue" or "doubleValue" => 2,
        "timestampValue" => 3,
        "stringValue" => 4,
        _ => throw new ArgumentException($"Value type {kind} is not compared by the stand-in.")
    };

    /// <summary>integerValue travels as a JSON string (64-bit), but a plain number is read too.</summary>
    private static long Long(JsonNode value) =>
        value is JsonValue v && v.TryGetValue(out string? text) ? long.Parse(text, CultureInfo.InvariantCulture) : value.GetValue<long>();

    private static double Double(JsonNode value) =>
        value is JsonValue v && v.TryGetValue(out string? text) ? double.Parse(text, CultureInfo.InvariantCulture) : value.GetValue<double>();

    private static DateTimeOffset Instant(string text) =>
        DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    private static string[] FieldPathOf(JsonNode? fieldReference) =>
        ((fieldReference as JsonObject)?["fieldPath"]?.GetValue<string>() ?? throw new ArgumentException("fieldPath is required.")).Split('.');

    /// <summary>The typed value at a dotted field path, walking into mapValues.</summary>
    private static JsonObject? ValueAt(JsonObject? fields, string[] path)
    {
        for (var i = 0; i < path.Length - 1; i++)
            fields = (fields?[path[i]] as JsonObject)?["mapValue"]?["fields"] as JsonObject;
        return fields?[path[^1]] as JsonObject;
    }

    private static JsonObject Apply(StoredDocument? current, JsonObject incoming, List<string>? mask)
    {
        if (mask is null) return (JsonObject)incoming.DeepClone();
        var fields = (JsonObject?)current?.Fields.DeepClone() ?? new JsonObject();
        foreach (var fieldPath in mask)
        {
            var path = fieldPath.Split('.');
            SetField(fields, path, ValueAt(incoming, path)?.DeepClone());
        }
        return fields;
    }

    /// <summary>Sets, or with a null value removes, the field at a dotted path, making the maps on the way.</summary>
    private static void SetField(JsonObject fields, string[] path, JsonNode? value)
    {
        for (var i = 0; i < path.Length - 1; i++)
        {
            if ((fields[path[i]] as JsonObject)?["mapValue"] is not JsonObject map)
            {
                if (value is null) return;
                fields[path[i]] = new JsonObject { ["mapValue"] = map = new JsonObject() };
            }
            if (map["fields"] is not JsonObject inner) map["fields"] = inner = new JsonObject();
            fields = inner;
        }
        if (value is null) fields.Remove(path[^1]);
        else fields[path[^1]] = value;
    }

    private static bool Holds(JsonObject? precondition, StoredDocument? current)
    {
        if (precondition?["exists"] is JsonValue exists) return exists.GetValue<bool>() == (current is not null);
        if (precondition?["updateTime"] is JsonValue time)
            return current is not null && Instant(current.UpdateTime) == Instant(time.GetValue<string>());
        return true;
    }

    private static bool InCollection(string documentPath, string parent, string collectionId)
    {
        var prefix = parent.Length == 0 ? "" : parent + "/";
        if (!documentPath.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var segments = documentPath[prefix.Length..].Split('/');
        return segments.Length == 2 && segments[0] == collectionId;
    }

    private static bool Reaches(string uid, string path) => path == $"users/{uid}" || path.StartsWith($"users/{uid}/", StringComparison.Ordinal);

    /// <summary>Call under the gate: cloning the stored fields reads them.</summary>
    private static JsonObject DocumentJson(string root, string path, StoredDocument stored)
    {
        var document = new JsonObject { ["name"] = $"{root}/{path}" };
        if (stored.Fields.Count > 0) document["fields"] = stored.Fields.DeepClone();
        document["createTime"] = stored.CreateTime;
        document["updateTime"] = stored.UpdateTime;
        return document;
    }

    private static IResult Forbidden(string path) => Error(403, "PERMISSION_DENIED", $"Missing or insufficient permissions for {path}.");

    private static IResult Error(int code, string status, string message) =>
        AuthEndpoints.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } }, code);
}
