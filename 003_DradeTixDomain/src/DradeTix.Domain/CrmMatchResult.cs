/*
 * JSON-mapped outcome of matching against CRM accounts: a state, an optional primary candidate and
 * the full candidate list. Each candidate holds an account id, a name, an optional company and
 * context, and a numeric confidence. The primary may also appear in the list.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DradeTix.Domain;

public sealed record CrmMatchResult(
    [property: JsonPropertyName("state")] CrmMatchState State,
    [property: JsonPropertyName("primary")] CrmMatchCandidate? Primary,
    [property: JsonPropertyName("candidates")] IReadOnlyList<CrmMatchCandidate> Candidates
);

public sealed record CrmMatchCandidate(
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("company")] string? Company,
    [property: JsonPropertyName("context")] string? Context,
    [property: JsonPropertyName("confidence")] double Confidence
);
