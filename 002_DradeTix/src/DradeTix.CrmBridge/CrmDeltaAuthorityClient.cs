/*
 * Reads renewal rows, looks up delta receipts and posts renewal-note deltas through a CRM HTTP
 * API. Each public call first runs EnsureSessionAsync, which does one GET on the base address and
 * copies any CSRF cookie value into default request headers. Later requests then carry that header
 * and the session cookie. Both the receipt lookup and the delta post go through ParseReceipt. It
 * throws when the echoed idempotency key or payload hash differs from what the caller expected,
 * and marks a receipt durable only when all required fields are present and valid. A rejected HTTP
 * call or a false "ok" flag becomes a CrmDeltaAuthorityException carrying the server's code and
 * message, or fallbacks.
 */
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DradeTix.Infrastructure;

namespace DradeTix.CrmBridge;
public sealed class CrmDeltaAuthorityClient : ICrmDeltaAuthority, IDisposable
{
    readonly DialerDataPaths _paths;
    readonly HttpClient _http;
    /// <summary>
    /// True only when the first constructor built the client, so Dispose leaves an injected
    /// HttpClient to whoever supplied it.
    /// </summary>
    readonly bool _ownsClient;
    /// <summary>
    /// Set after the first handshake, even when no CSRF cookie arrives, so the handshake GET runs
    /// at most once per successful attempt.
    /// </summary>
    bool _sessionReady;

    public CrmDeltaAuthorityClient(DialerDataPaths paths)
    {
        _paths = paths;
        // Cookies are enabled so the session cookie set during the handshake is sent back on every
        // later request.
        _http = new HttpClient(new HttpClientHandler { UseCookies = true }){ BaseAddress = paths.CrmApiBaseUri, Timeout = TimeSpan.FromSeconds(20)};
        _ownsClient = true;
    }

    public CrmDeltaAuthorityClient(DialerDataPaths paths, HttpClient http)
    {
        _paths = paths;
        _http = http;
        // An injected client keeps its own BaseAddress when it has one and falls back to the paths
        // URI otherwise; either way, the value returned by ValidateCrmAuthorityBaseUri becomes the
        // base address.
        _http.BaseAddress = DialerDataPaths.ValidateCrmAuthorityBaseUri((_http.BaseAddress ?? paths.CrmApiBaseUri).AbsoluteUri);
    }

    public async Task<IReadOnlyList<JsonObject>> LoadRenewalsByExactIdAsync(string accountId, CancellationToken cancellationToken = default)
    {
        await EnsureSessionAsync(cancellationToken);
        // The whole renewals view is fetched and filtered locally by id.
        using var response = await _http.GetAsync("api/crm-boot?view=renewals", cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken) ?? throw new InvalidDataException("CRM boot returned no JSON object.");
        // A missing or non-array "renewals" yields an empty list. Ids match case-insensitively, so
        // "ACC-1" finds "acc-1". Rows are deep-cloned so the results are detached from the
        // response document.
        return ((body["renewals"] as JsonArray) ?? []).OfType<JsonObject>().Where(row => string.Equals(row["id"]?.GetValue<string>(), accountId, StringComparison.OrdinalIgnoreCase)).Select(row => row.DeepClone().AsObject()).ToList();
    }

    public async Task<CrmDeltaReceipt?> GetReceiptAsync(string operationKey, string expectedPayloadSha256, CancellationToken cancellationToken = default)
    {
        await EnsureSessionAsync(cancellationToken);
        using var response = await _http.GetAsync($"api/crm-delta/receipt?idempotencyKey={Uri.EscapeDataString(operationKey)}", cancellationToken);
        // A 404 means no receipt exists for this key, so null is returned before the body is read.
        if (response.StatusCode is HttpStatusCode.NotFound) return null;
        var result = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken) ?? [];
        // A missing "ok" counts as a rejection, just like a non-success status.
        if (!response.IsSuccessStatusCode || result["ok"]?.GetValue<bool>() is not true) throw AuthorityError(result, "CRM receipt lookup rejected.");
        // The receipt is flagged as existing because the lookup found one recorded earlier.
        return ParseReceipt(result["receipt"] as JsonObject, operationKey, expectedPayloadSha256, true);
    }

    public async Task<CrmDeltaReceipt> QueueRenewalNoteDeltaAsync(CrmDeltaSubmission submission, CancellationToken cancellationToken = default)
    {
        await EnsureSessionAsync(cancellationToken);
        using var response = await _http.PostAsJsonAsync("api/crm-delta", submission.Payload, cancellationToken);
        var result = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken) ?? [];
        if (!response.IsSuccessStatusCode || result["ok"]?.GetValue<bool>() is not true) throw AuthorityError(result, "CRM delta rejected.");
        // The server's "replayed" flag marks a receipt that the same idempotency key already
        // produced.
        return ParseReceipt(result["receipt"] as JsonObject, submission.OperationKey, submission.PayloadSha256, result["replayed"]?.GetValue<bool>() ?? false);
    }

    static CrmDeltaReceipt ParseReceipt(JsonObject? receipt, string expectedOperationKey, string expectedPayloadSha256, bool existing)
    {
        // A null receipt returns a non-durable result with empty fields and skips the binding
        // check entirely.
        if (receipt is null) return new CrmDeltaReceipt(false, string.Empty, string.Empty, default, existing, null, null);
        var entryId = receipt["entryId"]?.GetValue<string>() ?? string.Empty;
        var path = receipt["queuePath"]?.GetValue<string>() ?? string.Empty;
        var payload = receipt["payloadSha256"]?.GetValue<string>() ?? string.Empty;
        var operation = receipt["idempotencyKey"]?.GetValue<string>() ?? string.Empty;
        // Ordinal comparison means the hash must match in case as well as in value.
        if (!string.Equals(operation, expectedOperationKey, StringComparison.Ordinal) || !string.Equals(payload, expectedPayloadSha256, StringComparison.Ordinal)) throw new CrmDeltaAuthorityException("CRM_DELTA_RECEIPT_BINDING_MISMATCH", "CRM receipt operation or payload hash does not match local evidence.");
        var createdText = receipt["createdAt"]?.GetValue<string>() ?? string.Empty;
        var parsedCreated = default(DateTimeOffset);
        // Durable needs all of these: the server's flag, a non-empty entryId and queuePath, a
        // 64-character hash and a parseable createdAt. For example, durable=true with createdAt ""
        // gives a non-durable receipt.
        var durable = (receipt["durable"]?.GetValue<bool>() ?? false) && entryId.Length > 0 && path.Length > 0 && payload.Length is 64 && DateTimeOffset.TryParse(createdText, out parsedCreated);
        // The creation time is kept only for durable receipts; otherwise it stays default.
        var created = durable ? parsedCreated : default;
        return new CrmDeltaReceipt(durable, entryId, path, created, existing, payload, operation);
    }

    static CrmDeltaAuthorityException AuthorityError(JsonObject result, string fallback) => new(result["code"]?.GetValue<string>() ?? "CRM_AUTHORITY_REJECTED", result["error"]?.GetValue<string>() ?? fallback);

    async Task EnsureSessionAsync(CancellationToken cancellationToken)
    {
        if (_sessionReady) return;
        // An empty relative URI requests the base address itself.
        using var response = await _http.GetAsync(string.Empty, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Headers.TryGetValues("Set-Cookie", out var cookies)) {
            // Each Set-Cookie value is cut at its first ';' to keep only name=value, and the
            // cookie name is matched case-insensitively.
            var csrf = cookies.Select(cookie => cookie.Split(';')[0]).FirstOrDefault(cookie => cookie.StartsWith("brirodor_crm_csrf=", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(csrf)) {
                // The token is everything after the first '=', so any '=' characters inside the
                // value are kept.
                var token = csrf[(csrf.IndexOf('=') + 1)..];
                // Each header is removed before it is added so that a repeated handshake does not
                // stack duplicate values.
                _http.DefaultRequestHeaders.Remove("X-Brirodor-CSRF");
                _http.DefaultRequestHeaders.Add("X-Brirodor-CSRF", token);
                _http.DefaultRequestHeaders.Remove("Origin");
                // The Origin header is always built from the paths URI (scheme, host and port),
                // even when an injected client uses a different base address.
                _http.DefaultRequestHeaders.Add("Origin", _paths.CrmApiBaseUri.GetLeftPart(UriPartial.Authority));
            }
        }
        _sessionReady = true;
    }

    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }
}
