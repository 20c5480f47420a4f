/*
 * Holds one queued CRM note as an immutable record: the account, phone, note text and match
 * result, plus the review, identity and sync state for writing it to the CRM.
 */
namespace DradeTix.Domain;

using System.Text.Json.Serialization;

/// <summary>
/// Only the first six values are required. Every later parameter has a default, so a note built
/// without them starts as needs_review and unsynced, with automatic CRM writing off and every
/// candidate, identity and receipt field null. Those later parameters fix their JSON names through
/// JsonPropertyName, while the first six take names from whatever serializer options are in use.
/// </summary>
public sealed record QueuedCrmNote(
    string AccountName,
    string AccountId,
    string Phone,
    string Note,
    DateTime CreatedAt,
    CrmMatchResult Match,
    [property: JsonPropertyName("reviewStatus")] string ReviewStatus = "needs_review",
    [property: JsonPropertyName("safeForAutomaticCrmWrite")] bool SafeForAutomaticCrmWrite = false,
    [property: JsonPropertyName("crmCandidates")] CrmCandidateSet? CrmCandidates = null,
    [property: JsonPropertyName("localNoteId")] string? LocalNoteId = null,
    [property: JsonPropertyName("operationKey")] string? OperationKey = null,
    [property: JsonPropertyName("author")] string Author = "local_operator",
    [property: JsonPropertyName("origin")] string Origin = "DradeTix",
    [property: JsonPropertyName("contactId")] string? ContactId = null,
    [property: JsonPropertyName("contactName")] string? ContactName = null,
    [property: JsonPropertyName("callRelationId")] string? CallRelationId = null,
    [property: JsonPropertyName("identityVersion")] string? IdentityVersion = null,
    [property: JsonPropertyName("identityBindingReason")] string? IdentityBindingReason = null,
    [property: JsonPropertyName("sourcePath")] string? SourcePath = null,
    [property: JsonPropertyName("syncStatus")] string SyncStatus = "unsynced",
    [property: JsonPropertyName("syncReason")] string? SyncReason = null,
    [property: JsonPropertyName("crmReceiptId")] string? CrmReceiptId = null,
    [property: JsonPropertyName("crmReceiptPath")] string? CrmReceiptPath = null,
    [property: JsonPropertyName("crmReceiptAt")] DateTimeOffset? CrmReceiptAt = null,
    [property: JsonPropertyName("crmPayloadSha256")] string? CrmPayloadSha256 = null,
    [property: JsonPropertyName("lastSyncAttemptAt")] DateTimeOffset? LastSyncAttemptAt = null);
