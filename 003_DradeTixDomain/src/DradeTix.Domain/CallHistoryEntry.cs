/*
 * Immutable records for call-log data. CallHistoryEntry holds one call's required fields, with
 * optional CRM, recording, transcription and review values that all default to null.
 */
namespace DradeTix.Domain;

public sealed record CallHistoryEntry(
    string Name,
    string Phone,
    DateTime StartedAt,
    string Direction,
    string Outcome,
    int DurationSeconds,
    string? CrmMatchState = null,
    string? CrmAccountName = null,
    string? CrmAccountId = null,
    string? RecordingPath = null,
    string? Note = null,
    string? CallRelationId = null,
    string? TranscriptionStatus = null,
    string? TranscriptEvidencePath = null,
    string? TranscriptionOperationId = null,
    string? CallSessionId = null,
    string? ReviewedOutcome = null,
    string? ReviewedNote = null,
    string? ReviewFollowUp = null,
    DateTimeOffset? ReviewSavedAtUtc = null);

/// <summary>
/// Carries the three reviewer-editable call fields, each nullable.
/// </summary>
public sealed record CallReviewEdits(string? Outcome, string? Note, string? FollowUp);
