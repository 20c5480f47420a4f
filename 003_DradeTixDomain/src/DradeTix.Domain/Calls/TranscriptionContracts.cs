/*
 * Immutable value describing one call recording to transcribe, with its account, contact, timing,
 * consent and identity flags.
 */
using System.Text.Json.Serialization;

namespace DradeTix.Domain;

/// <summary>
/// Positional record, so two requests with equal fields compare equal.
/// </summary>
public sealed record CallTranscriptionRequest(
    string RecordingFolder,
    string CallRelationId,
    string AccountId,
    string? AccountName,
    string? ContactId,
    string? ContactName,
    string Phone,
    DateTimeOffset CallStartedAtUtc,
    bool RecordingFinal,
    int ConsentNoticeVersion,
    bool IdentityExact);
