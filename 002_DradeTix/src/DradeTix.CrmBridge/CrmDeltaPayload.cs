/*
 * Builds the CRM fieldDeltas request for one dialer-notes row, with a SHA-256 digest of its
 * canonical JSON, and fills in stable note identities. Create wraps the row in a single change and
 * hashes a copy that leaves out the idempotency key, so resubmitting the same change under another
 * operation key yields the same digest. CrmNoteIdentity derives missing note and operation keys by
 * hashing normalized note fields, so the same legacy note always gets the same keys.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DradeTix.Domain;
using DradeTix.Infrastructure;

namespace DradeTix.CrmBridge;

/// <summary>Canonical CRM fieldDeltas request whose digest is the scoped reuse identity.</summary>
public sealed record CrmDeltaSubmission(
    string OperationKey,
    string ExpectedRevision,
    JsonObject Payload,
    string PayloadSha256);

/// <summary>Stable constructor for the tested fieldDeltas contract.</summary>
public static class CrmDeltaPayload
{
    public static CrmDeltaSubmission Create(JsonObject row, string operationKey, string expectedRevision)
    {
        // If the row has no "id", recordId is null rather than an error. The row is cloned so that
        // later edits to the caller's object cannot change the payload.
        var change = new JsonObject
        {
            ["listKey"] = "renewals",
            ["recordId"] = row["id"]?.DeepClone(),
            ["view"] = "hotelClients",
            ["field"] = "notes.dialer",
            ["expectedRevision"] = expectedRevision,
            ["row"] = row.DeepClone(),
            ["syncEntry"] = null,
            ["syncEntries"] = new JsonArray()
        };
        var payload = new JsonObject
        {
            ["source"] = "dradetix",
            ["dryRun"] = false,
            ["idempotencyKey"] = operationKey,
            ["changes"] = new JsonArray(change)
        };
        // A JsonNode can belong to only one parent, and change already sits in payload's array, so
        // the digest basis needs a deep clone. Leaving out idempotencyKey here is what lets the
        // digest identify the content alone.
        var digestBasis = new JsonObject
        {
            ["source"] = "dradetix",
            ["dryRun"] = false,
            ["changes"] = new JsonArray(change.DeepClone())
        };
        var canonical = Canonicalize(digestBasis);
        // Convert.ToHexString yields 64 uppercase hex characters.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        return new CrmDeltaSubmission(operationKey, expectedRevision, payload, digest);
    }

    private static readonly JsonSerializerOptions CanonicalJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Object keys are sorted ordinally and arrays keep their order. Key order in the source JSON
    /// therefore does not affect the digest, but element order does.
    /// </summary>
    private static string Canonicalize(JsonNode? node) => node switch
    {
        null => "null",
        JsonArray array => "[" + string.Join(',', array.Select(Canonicalize)) + "]",
        JsonObject obj => "{" + string.Join(',', obj
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => JsonSerializer.Serialize(pair.Key, CanonicalJsonOptions)
                + ":" + Canonicalize(pair.Value))) + "}",
        _ => node.ToJsonString(CanonicalJsonOptions)
    };
}

/// <summary>A public response contract whose status must not be reinterpreted locally.</summary>
public sealed class CrmDeltaAuthorityException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>Portable note identity; deterministic keys repair pre-migration rows.</summary>
public static class CrmNoteIdentity
{
    public static QueuedCrmNote Prepare(QueuedCrmNote note, string sourcePath)
    {
        // The hex digest is cut to its first 32 characters. The seed uses the UTC timestamp, so
        // the same instant recorded with different offsets gives the same id.
        var localId = string.IsNullOrWhiteSpace(note.LocalNoteId)
            ? "DIALER-NOTE-" + Digest(LegacySeed(note))[..32]
            : note.LocalNoteId.Trim();
        // Derived from the final localId, so a note with an explicit LocalNoteId but no
        // OperationKey still gets a repeatable operation key.
        var operation = string.IsNullOrWhiteSpace(note.OperationKey)
            ? "NOTE-OP-" + NormalizeId(note.AccountId) + "-" + Digest(localId)[..32]
            : note.OperationKey.Trim();
        // Only blank fields are filled. SourcePath and SyncStatus keep their original text and are
        // not trimmed.
        return note with
        {
            LocalNoteId = localId,
            OperationKey = operation,
            SourcePath = string.IsNullOrWhiteSpace(note.SourcePath) ? sourcePath : note.SourcePath,
            Origin = string.IsNullOrWhiteSpace(note.Origin) ? "DradeTix" : note.Origin.Trim(),
            Author = string.IsNullOrWhiteSpace(note.Author) ? "local_operator" : note.Author.Trim(),
            SyncStatus = string.IsNullOrWhiteSpace(note.SyncStatus) ? "unsynced" : note.SyncStatus
        };
    }

    public static string Fingerprint(string accountId, string accountName, string phone) =>
        Digest($"{NormalizeId(accountId)}\n{NormalizeText(accountName)}\n{NormalizePhone(phone)}");

    private static string LegacySeed(QueuedCrmNote note) =>
        $"{NormalizeId(note.AccountId)}\n{note.CreatedAt.ToUniversalTime():O}\n{NormalizePhone(note.Phone)}\n{note.Note}";

    private static string Digest(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private static string NormalizeId(string value) =>
        string.IsNullOrWhiteSpace(value) ? "UNKNOWN" : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Keeps letters and digits only, in upper case: "Ace Hotel, Ltd." becomes "ACEHOTELLTD".
    /// </summary>
    internal static string NormalizeText(string value) => string.IsNullOrWhiteSpace(value) ? ""
        : new string(value.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Keeps digits only, so "+1 (555) 010-2000" becomes "15550102000".
    /// </summary>
    internal static string NormalizePhone(string value) =>
        string.IsNullOrWhiteSpace(value) ? "" : new string(value.Where(char.IsDigit).ToArray());
}
