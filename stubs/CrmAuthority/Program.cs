// Stand-in for the CRM authority: the company's CRM web server that DradeTix.CrmBridge syncs call notes into,
// which can't be had here. It serves only what CrmDeltaAuthorityClient calls, over the renewals JSON file named
// first on its command line, kept in memory; each accepted delta is also written as an entry file under --queue.
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var rows = JsonNode.Parse(File.ReadAllText(args[0]))!.AsArray();
var builder = WebApplication.CreateBuilder(args[1..]);
var app = builder.Build();
var queueFolder = Directory.CreateDirectory(
    app.Configuration["queue"] ?? Path.Combine(Path.GetTempPath(), "crm-authority-queue")).FullName;
var gate = new object();
var issuedTokens = new HashSet<string>(StringComparer.Ordinal);
var receipts = new Dictionary<string, (string Digest, JsonObject Receipt)>(StringComparer.Ordinal);

app.MapGet("/", (HttpContext context) =>
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    lock (gate) issuedTokens.Add(token);
    context.Response.Cookies.Append("brirodor_crm_csrf", token);
    return Results.Text("CRM authority stand-in");
});

app.MapGet("/api/crm-boot", () =>
{
    lock (gate) return Results.Json(new JsonObject { ["renewals"] = rows.DeepClone() });
});

app.MapGet("/api/crm-delta/receipt", (string idempotencyKey) =>
{
    lock (gate)
        return receipts.TryGetValue(idempotencyKey, out var stored)
            ? Results.Json(new JsonObject { ["ok"] = true, ["receipt"] = stored.Receipt.DeepClone() })
            : Failure(404, "CRM_DELTA_RECEIPT_NOT_FOUND", "No receipt for this idempotency key.");
});

app.MapPost("/api/crm-delta", async (HttpContext context) =>
{
    var request = context.Request;
    var csrf = request.Headers["X-Brirodor-CSRF"].ToString();
    lock (gate)
        if (!issuedTokens.Contains(csrf) || request.Headers.Origin != $"{request.Scheme}://{request.Host}")
            return Failure(403, "CRM_CSRF_REJECTED", "Missing or foreign CSRF token or origin.");
    var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
    var key = body["idempotencyKey"]!.GetValue<string>();
    var changes = body["changes"]!.AsArray();
    var digest = Sha256Hex(new JsonObject
    {
        ["source"] = body["source"]?.DeepClone(),
        ["dryRun"] = body["dryRun"]?.DeepClone(),
        ["changes"] = changes.DeepClone()
    });
    lock (gate)
    {
        if (receipts.TryGetValue(key, out var first))
            return first.Digest == digest
                ? Results.Json(new JsonObject { ["ok"] = true, ["replayed"] = true, ["receipt"] = first.Receipt.DeepClone() })
                : Failure(409, "CRM_DELTA_IDEMPOTENCY_CONFLICT", "Idempotency key was used for another payload.");
        var targets = new List<int>();
        foreach (var change in changes)
        {
            var index = rows.ToList().FindIndex(row => string.Equals(
                row?["id"]?.GetValue<string>(), change?["recordId"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase));
            if (index < 0) return Failure(404, "CRM_DELTA_RECORD_NOT_FOUND", "No renewal row has this record id.");
            if (change!["expectedRevision"]?.GetValue<string>() != Revision(rows[index]!.AsObject()))
                return Failure(409, "CRM_DELTA_STALE_REVISION", "The row changed since this revision.");
            targets.Add(index);
        }
        for (var i = 0; i < targets.Count; i++) rows[targets[i]] = changes[i]!["row"]!.DeepClone();
        var entryId = "CRM-DELTA-" + Guid.NewGuid().ToString("N");
        var queuePath = Path.Combine(queueFolder, entryId + ".json");
        using (var entry = new FileStream(queuePath, FileMode.CreateNew, FileAccess.Write))
        {
            entry.Write(JsonSerializer.SerializeToUtf8Bytes(body));
            entry.Flush(flushToDisk: true);
        }
        var receipt = new JsonObject
        {
            ["entryId"] = entryId,
            ["queuePath"] = queuePath,
            ["payloadSha256"] = digest,
            ["idempotencyKey"] = key,
            ["createdAt"] = DateTimeOffset.UtcNow.ToString("O"),
            ["durable"] = true
        };
        receipts[key] = (digest, receipt);
        return Results.Json(new JsonObject { ["ok"] = true, ["replayed"] = false, ["receipt"] = receipt.DeepClone() });
    }
});

app.Run();

static IResult Failure(int status, string code, string error) =>
    Results.Json(new JsonObject { ["ok"] = false, ["code"] = code, ["error"] = error }, statusCode: status);

static string Revision(JsonObject row) =>
    new[] { "updatedAt", "version", "etag" }
        .Select(name => row[name]?.ToString())
        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

// SHA-256 in upper-case hex over the JSON with keys sorted ordinally at every level and no white space.
static string Sha256Hex(JsonNode node)
{
    using var buffer = new MemoryStream();
    using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        WriteSorted(writer, node);
    return Convert.ToHexString(SHA256.HashData(buffer.ToArray()));
}

static void WriteSorted(Utf8JsonWriter writer, JsonNode? node)
{
    switch (node)
    {
        case JsonObject obj:
            writer.WriteStartObject();
            foreach (var (name, value) in obj.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(name);
                WriteSorted(writer, value);
            }
            writer.WriteEndObject();
            break;
        case JsonArray array:
            writer.WriteStartArray();
            foreach (var item in array) WriteSorted(writer, item);
            writer.WriteEndArray();
            break;
        case null:
            writer.WriteNullValue();
            break;
        default:
            node.WriteTo(writer);
            break;
    }
}
