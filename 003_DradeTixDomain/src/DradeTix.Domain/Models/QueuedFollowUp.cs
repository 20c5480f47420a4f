/*
 * Holds one queued follow-up with its CRM match; the last three properties have explicit JSON
 * names and default to needing review, no automatic CRM write and no candidates.
 */
using System.Text.Json.Serialization;

namespace DradeTix.Domain;

/// <summary>
/// Due date and time are kept as unparsed strings.
/// </summary>
public sealed record QueuedFollowUp(
    string AccountName,
    string AccountId,
    string Phone,
    string Action,
    string DueDate,
    string DueTime,
    string Note,
    DateTime CreatedAt,
    CrmMatchResult Match,
    [property: JsonPropertyName("reviewStatus")] string ReviewStatus = "needs_review",
    [property: JsonPropertyName("safeForAutomaticCrmWrite")] bool SafeForAutomaticCrmWrite = false,
    [property: JsonPropertyName("crmCandidates")] CrmCandidateSet? CrmCandidates = null);
