/*
 * Post-call data that CrmCandidateFactory.ForCallReview reads. The trailing JSON-named fields
 * default to creating a task, a "needs_review" status and no automatic CRM write. Their candidate
 * set stays null until one is attached.
 */
using System.Text.Json.Serialization;

namespace DradeTix.Domain;

public sealed record PostCallReview(
    string ContactName,
    string Phone,
    DateTime StartedAt,
    string Direction,
    string Outcome,
    int DurationSeconds,
    string RecordingPath,
    string Note,
    string FollowUpDate,
    CrmMatchResult Match,
    [property: JsonPropertyName("createTask")] bool CreateTask = true,
    [property: JsonPropertyName("reviewStatus")] string ReviewStatus = "needs_review",
    [property: JsonPropertyName("safeForAutomaticCrmWrite")] bool SafeForAutomaticCrmWrite = false,
    [property: JsonPropertyName("crmCandidates")] CrmCandidateSet? CrmCandidates = null);
