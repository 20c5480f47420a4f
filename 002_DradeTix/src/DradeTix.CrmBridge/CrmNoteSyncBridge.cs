/*
 * Pushes a locally queued call note into a CRM renewal row in two phases. CaptureIdentityAsync
 * checks the note against the single CRM row for its account, records that row's revision and
 * previews the payload hash. SyncAsync then repeats the checks, requires the revision to be
 * unchanged and submits the delta. Both phases share the same validators and the same builder,
 * TryBuildDeltaRow, which copies the row, prepends a note and a timeline entry keyed by the
 * operation key, and moves updatedAt forward deterministically. SyncAsync reports refusals as
 * review_required results carrying a reason code, and looks up receipts by operation key and
 * payload hash so a retry can recognise a submission that already landed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DradeTix.Domain;

namespace DradeTix.CrmBridge;

public sealed class CrmNoteSyncBridge : ICrmNoteSyncBridge
{
    /// <summary>
    /// The CRM side used for row lookups, delta submission and receipt lookups.
    /// </summary>
    private ICrmDeltaAuthority authority;
    public CrmNoteSyncBridge(ICrmDeltaAuthority authority) { this.authority = authority; }

    public async Task<CrmNoteIdentityCapture> CaptureIdentityAsync(QueuedCrmNote note, CancellationToken cancellationToken = default)
    {
        // The revision is not required here because this method is what obtains it.
        var local = ValidateLocalBinding(note, false);
        if (local is not null) return new(false, local, null, null);
        IReadOnlyList<JsonObject> matches;
        // Any failure of the lookup, including cancellation, is reported as
        // CRM_AUTHORITY_UNAVAILABLE rather than thrown.
        try { matches = await authority.LoadRenewalsByExactIdAsync(note.AccountId!, cancellationToken); }
        catch { return new(false, "CRM_AUTHORITY_UNAVAILABLE", null, null); }
        var target = ValidateAuthorityTarget(note, matches, out var row);
        if (target is not null) return new(false, target, null, null);
        // The revision is the first non-blank string among updatedAt, version and etag, in that
        // order. A numeric value under these keys is skipped.
        var revision = FirstString(row!, "updatedAt", "version", "etag");
        if (string.IsNullOrWhiteSpace(revision)) return new(false, "IDENTITY_REVISION_MISSING", null, null);
        // The row is built as SyncAsync would build it, with the captured revision and binding
        // reason on the note. The returned hash then matches a later sync only if the CRM row and
        // note are unchanged.
        if (!TryBuildDeltaRow(note with { IdentityVersion = revision, IdentityBindingReason = "IDENTITY_REVISION_CAPTURED" }, row!, revision, out var deltaRow, out var rowReason))
            return new(false, rowReason, null, null);
        var submission = CrmDeltaPayload.Create(deltaRow!, note.OperationKey, revision);
        return new(true, "IDENTITY_REVISION_CAPTURED", revision, submission.PayloadSha256);
    }

    public async Task<CrmNoteSyncResult> SyncAsync(QueuedCrmNote note, CancellationToken cancellationToken = default)
    {
        // The trimmed key is used for idempotency matching and submission. Receipts and results
        // also use it.
        var operationKey = note.OperationKey?.Trim() ?? string.Empty;
        var local = ValidateLocalBinding(note, false);
        if (local is not null) return Block(note, local);
        // A note that never passed CaptureIdentityAsync is blocked with its own stored binding
        // reason when there is one.
        if (!string.Equals(note.IdentityBindingReason, "IDENTITY_REVISION_CAPTURED", StringComparison.Ordinal))
            return Block(note, note.IdentityBindingReason ?? "IDENTITY_REVISION_NOT_CAPTURED");
        if (string.IsNullOrWhiteSpace(note.IdentityVersion)) return Block(note, "IDENTITY_REVISION_MISSING");
        // With a hash from an earlier attempt, an existing receipt is checked first. Any non-null
        // outcome, including a block from a failed lookup, ends the sync here.
        if (!string.IsNullOrWhiteSpace(note.CrmPayloadSha256))
        {
            var recovered = await TryRecoverReceiptAsync(note, operationKey, note.CrmPayloadSha256, cancellationToken);
            if (recovered is not null) return recovered;
        }
        IReadOnlyList<JsonObject> matches;
        try { matches = await authority.LoadRenewalsByExactIdAsync(note.AccountId!, cancellationToken); }
        catch { return Block(note, "CRM_AUTHORITY_UNAVAILABLE"); }
        var target = ValidateAuthorityTarget(note, matches, out var row);
        if (target is not null) return Block(note, target);
        var currentRow = row!;
        var currentVersion = FirstString(currentRow, "updatedAt", "version", "etag");
        // EnsureArray may add empty arrays, but only to the cloned row that
        // ValidateAuthorityTarget returned.
        var notes = EnsureArray(currentRow, "notes");
        var timeline = EnsureArray(currentRow, "timeline");
        var existingNotes = notes.OfType<JsonObject>().Where(item => StringValue(item, "idempotencyKey") == operationKey).ToList();
        var existingTimeline = timeline.OfType<JsonObject>().Where(item => StringValue(item, "idempotencyKey") == operationKey).ToList();
        // Entries with this key mean the note already reached the row, so it is never resubmitted.
        // Even a consistent pair is sent to review, because no durable receipt was recovered
        // above.
        if (existingNotes.Count > 0 || existingTimeline.Count > 0)
        {
            // Consistent means exactly one note and one timeline entry, linked by noteId and id,
            // on the same account and with identical text.
            if (existingNotes.Count != 1 || existingTimeline.Count != 1 ||
                StringValue(existingTimeline[0], "noteId") != StringValue(existingNotes[0], "id") ||
                StringValue(existingNotes[0], "recordId") != note.AccountId ||
                StringValue(existingNotes[0], "text") != note.Note)
                return Block(note, "CRM_EXISTING_OPERATION_CONFLICT");
            return string.IsNullOrWhiteSpace(note.CrmPayloadSha256)
                ? Block(note, "CRM_EXPECTED_PAYLOAD_HASH_MISSING")
                : Block(note, "CRM_RECEIPT_NOT_DURABLE", note.CrmPayloadSha256);
        }
        // The stale check comes after the existing-entry check, because a landed note has itself
        // changed updatedAt.
        if (!string.Equals(currentVersion, note.IdentityVersion, StringComparison.Ordinal)) return Block(note, "IDENTITY_STALE");
        if (!TryBuildDeltaRow(note, row!, currentVersion!, out var deltaRow, out var rowReason)) return Block(note, rowReason);
        var submission = CrmDeltaPayload.Create(deltaRow!, operationKey, note.IdentityVersion);
        // A stored hash that differs from the rebuilt payload means the note or row content
        // changed since capture.
        if (!string.IsNullOrWhiteSpace(note.CrmPayloadSha256) && !string.Equals(note.CrmPayloadSha256, submission.PayloadSha256, StringComparison.Ordinal))
            return Block(note, "CRM_LOCAL_PAYLOAD_HASH_CONFLICT", note.CrmPayloadSha256);
        try
        {
            var receipt = await authority.QueueRenewalNoteDeltaAsync(submission, cancellationToken);
            if (!receipt.Durable) return Block(note, "CRM_RECEIPT_NOT_DURABLE", submission.PayloadSha256);
            return new(true, true, "synced", "CRM_RECEIPT_DURABLE", operationKey, receipt.ReceiptId, receipt.QueuePath, receipt.ReceivedAt, receipt.Existing, submission.PayloadSha256);
        }
        catch (CrmDeltaAuthorityException ex) when (ex.Code == "CRM_DELTA_IDEMPOTENCY_CONFLICT") { return Block(note, "CRM_EXISTING_OPERATION_CONFLICT", submission.PayloadSha256); }
        catch (CrmDeltaAuthorityException ex) when (ex.Code == "CRM_DELTA_STALE_REVISION") { return Block(note, "IDENTITY_STALE", submission.PayloadSha256); }
        catch { return await TryRecoverReceiptAsync(note, operationKey, submission.PayloadSha256, cancellationToken) ?? Block(note, "CRM_AUTHORITY_UNAVAILABLE", submission.PayloadSha256); }
    }

    /// <summary>
    /// Returns null only when the authority has no receipt for this key and hash. Lookup failures
    /// return a blocking result instead, so callers stop rather than resubmit.
    /// </summary>
    private async Task<CrmNoteSyncResult?> TryRecoverReceiptAsync(QueuedCrmNote note, string operationKey, string expectedPayloadSha256, CancellationToken cancellationToken)
    {
        try
        {
            var receipt = await authority.GetReceiptAsync(operationKey, expectedPayloadSha256, cancellationToken);
            if (receipt is null) return null;
            if (!receipt.Durable) return Block(note, "CRM_RECEIPT_NOT_DURABLE", expectedPayloadSha256);
            // The existing flag is set to true because this receipt predates the current call.
            return new(true, true, "synced", "CRM_RECEIPT_ALREADY_DURABLE", operationKey, receipt.ReceiptId, receipt.QueuePath, receipt.ReceivedAt, true, expectedPayloadSha256);
        }
        catch (CrmDeltaAuthorityException ex) when (ex.Code == "CRM_DELTA_RECEIPT_BINDING_MISMATCH")
        { return Block(note, "CRM_EXISTING_OPERATION_CONFLICT", expectedPayloadSha256); }
        catch { return Block(note, "CRM_AUTHORITY_UNAVAILABLE", expectedPayloadSha256); }
    }

    private static bool TryBuildDeltaRow(QueuedCrmNote note, JsonObject sourceRow, string rowVersion, out JsonObject? row, out string reason)
    {
        // The source row is deep-cloned so that a failed build leaves the caller's row untouched.
        row = sourceRow.DeepClone().AsObject();
        reason = string.Empty;
        var operationKey = note.OperationKey ?? string.Empty;
        var notes = EnsureArray(row, "notes");
        var timeline = EnsureArray(row, "timeline");
        if (notes.OfType<JsonObject>().Any(item => StringValue(item, "idempotencyKey") == operationKey) ||
            timeline.OfType<JsonObject>().Any(item => StringValue(item, "idempotencyKey") == operationKey))
        { reason = "CRM_EXISTING_OPERATION_CONFLICT"; return false; }
        var eventAt = note.CreatedAt.ToUniversalTime().ToString("O");
        // Every "NOTE-OP-" occurrence is removed. For example, key "NOTE-OP-42" gives note id
        // "NOTE-42" and timeline id "TL-NOTE-42".
        var noteId = "NOTE-" + operationKey.Replace("NOTE-OP-", string.Empty, StringComparison.Ordinal);
        var timelineId = "TL-" + noteId;
        var customer = ExactCustomerCode(row);
        // New entries go to index 0, so they come first in both arrays.
        notes.Insert(0, new JsonObject
        {
            ["id"] = noteId,
            ["idempotencyKey"] = operationKey,
            ["recordId"] = note.AccountId,
            ["customerCode"] = customer,
            ["text"] = note.Note,
            ["timelineId"] = timelineId,
            ["createdAt"] = eventAt,
            ["updatedAt"] = eventAt,
            ["author"] = note.Author,
            ["origin"] = "DradeTix",
            ["source"] = "dradetix",
            ["contactId"] = note.ContactId,
            ["contactName"] = note.ContactName,
            ["callRelationId"] = note.CallRelationId,
            ["localNoteId"] = note.LocalNoteId
        });
        timeline.Insert(0, new JsonObject
        {
            ["id"] = timelineId, ["eventId"] = timelineId, ["noteId"] = noteId, ["idempotencyKey"] = operationKey,
            ["recordId"] = note.AccountId, ["customerCode"] = customer, ["date"] = note.CreatedAt.ToString("yyyy-MM-dd"), ["timestamp"] = eventAt,
            ["type"] = "note", ["channel"] = "notes", ["summary"] = "DradeTix commercial call note saved.",
            ["projection"] = "account_note", ["commercialEvent"] = "dialer_call_note", ["author"] = note.Author,
            ["origin"] = "DradeTix", ["source"] = "dradetix", ["contactId"] = note.ContactId, ["contactName"] = note.ContactName,
            ["callRelationId"] = note.CallRelationId, ["localNoteId"] = note.LocalNoteId
        });
        // The new updatedAt is derived only from its inputs, so capture and sync produce identical
        // rows and therefore identical hashes.
        row["updatedAt"] = DeterministicRevision(rowVersion, note.CreatedAt, operationKey);
        return true;
    }

    private static string? DeterministicRevision(string currentRevision, DateTime createdAt, string operationKey)
    {
        // The base time is the note's creation time in UTC. A parseable revision at or after that
        // time replaces it, so the result is later than both.
        var current = new DateTimeOffset(createdAt.ToUniversalTime());
        if (DateTimeOffset.TryParse(currentRevision, out var parsed) && parsed >= current) current = parsed.ToUniversalTime();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(operationKey));
        // The remainder is 0 to 8999, giving 1 to 9000 ticks. For example, a value of 9005 gives 1
        // + 5 = 6 ticks, which is 600 nanoseconds.
        var bounded = 1 + BitConverter.ToUInt16(digest, 0) % 9000;
        return current.AddTicks(bounded).ToString("O");
    }

    /// <summary>
    /// Checks only fields already on the note, with no CRM call. The first failing rule decides the
    /// reason code.
    /// </summary>
    private static string? ValidateLocalBinding(QueuedCrmNote note, bool requireRevision)
    {
        if (string.IsNullOrWhiteSpace(note.AccountId)) return "IDENTITY_ACCOUNT_ID_MISSING";
        if (note.Match.State != CrmMatchState.Matched) return "IDENTITY_MATCH_NOT_EXACT";
        // The account ids are compared case-insensitively, here and against the CRM row id.
        if (note.Match.Primary is null || !string.Equals(note.Match.Primary.AccountId, note.AccountId, StringComparison.OrdinalIgnoreCase)) return "IDENTITY_ACCOUNT_MISMATCH";
        if (string.IsNullOrWhiteSpace(note.OperationKey)) return "IDENTITY_OPERATION_KEY_MISSING";
        if (string.IsNullOrWhiteSpace(note.CallRelationId)) return "CALL_RELATION_MISSING";
        if (requireRevision && string.IsNullOrWhiteSpace(note.IdentityVersion)) return "IDENTITY_REVISION_MISSING";
        return null;
    }

    private static string? ValidateAuthorityTarget(QueuedCrmNote note, IReadOnlyList<JsonObject> matches, out JsonObject? row)
    {
        row = null;
        // Zero matches and several matches get different codes. A row is returned only when there
        // is exactly one match.
        if (matches.Count == 0) return "IDENTITY_ACCOUNT_NOT_FOUND";
        if (matches.Count != 1) return "IDENTITY_ACCOUNT_AMBIGUOUS";
        row = matches[0].DeepClone().AsObject();
        if (!string.Equals(row["id"]?.GetValue<string>(), note.AccountId, StringComparison.OrdinalIgnoreCase)) return "IDENTITY_ACCOUNT_MISMATCH";
        // The name is the first non-blank of four keys. After normalisation it must equal the
        // note's account name, so a blank name on both sides passes.
        var name = CrmNoteIdentity.NormalizeText(FirstString(row, "name", "hotelName", "accountName", "propertyName"));
        if (name != CrmNoteIdentity.NormalizeText(note.AccountName)) return "IDENTITY_ACCOUNT_NAME_MISMATCH";
        var expectedPhone = CrmNoteIdentity.NormalizePhone(note.Phone);
        // The phone is checked only when the note's normalised phone is non-empty. It passes if
        // any phone-like key at any depth in the row normalises to the same value.
        if (expectedPhone.Length > 0 && !CollectValues(row, IsPhoneKey).Select(CrmNoteIdentity.NormalizePhone).Any(phone => phone == expectedPhone)) return "IDENTITY_PHONE_MISMATCH";
        // The contact passes if any "id" key anywhere in the row matches, including the row's own
        // id.
        if (!string.IsNullOrWhiteSpace(note.ContactId) && !CollectValues(row, key => string.Equals(key, "id", StringComparison.OrdinalIgnoreCase)).Any(value => string.Equals(value, note.ContactId, StringComparison.OrdinalIgnoreCase))) return "IDENTITY_CONTACT_MISMATCH";
        return null;
    }

    /// <summary>
    /// The hash from this attempt is preferred, and the note's stored hash is kept when none is
    /// given.
    /// </summary>
    private static CrmNoteSyncResult Block(QueuedCrmNote note, string reason, string? payloadSha256 = null)
        => new(true, false, "review_required", reason, note.OperationKey ?? string.Empty, null, null, null, false, payloadSha256 ?? note.CrmPayloadSha256);
    private static string StringValue(JsonObject item, string key) => item[key]?.GetValue<string>() ?? string.Empty;
    /// <summary>
    /// A missing key, or a non-array value under it, is replaced on the row with a new empty array.
    /// </summary>
    private static JsonArray EnsureArray(JsonObject row, string key) { if (row[key] is JsonArray array) return array; array = new JsonArray(); row[key] = array; return array; }
    private static string FirstString(JsonObject row, params string[] keys)
    {
        foreach (var key in keys) if (row[key] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)) return text;
        return string.Empty;
    }
    private static IEnumerable<string> CollectValues(JsonNode? node, Func<string, bool> keyFilter)
    {
        // Recurses depth-first through objects and arrays. Each string value under an accepted key
        // is yielded, followed by matches nested inside it.
        if (node is JsonObject obj) foreach (var pair in obj)
        {
            if (keyFilter(pair.Key) && pair.Value is JsonValue value && value.TryGetValue<string>(out var text)) yield return text;
            foreach (var nested in CollectValues(pair.Value, keyFilter)) yield return nested;
        }
        else if (node is JsonArray array) foreach (var item in array) foreach (var nested in CollectValues(item, keyFilter)) yield return nested;
    }
    private static bool IsPhoneKey(string key) => key.Contains("phone", StringComparison.OrdinalIgnoreCase) || key.Contains("mobile", StringComparison.OrdinalIgnoreCase) || key.Contains("telephone", StringComparison.OrdinalIgnoreCase);
    private static string ExactCustomerCode(JsonObject row)
    {
        // Keys are tried in this order, and the first qualifying value wins. An empty string means
        // none qualified.
        foreach (var key in new[] { "customerCode", "billingCustomerCode", "billingCustomerId", "pressReaderCustomerCode", "pressreaderCustomerCode", "clientCode", "hotelCode", "accountCode", "sourceId" })
        {
            var value = row[key]?.GetValue<string>()?.Trim().ToUpperInvariant() ?? string.Empty;
            // The value qualifies when it is "IT" followed by at least one digit and nothing else.
            // For example, " it0457 " becomes "IT0457", while "IT" alone or "IT12A" is rejected.
            if (value.Length >= 3 && value.StartsWith("IT", StringComparison.Ordinal) && value[2..].All(char.IsDigit)) return value;
        }
        return string.Empty;
    }
}
