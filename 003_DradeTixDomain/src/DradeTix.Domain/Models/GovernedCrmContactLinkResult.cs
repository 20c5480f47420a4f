namespace DradeTix.Domain;

/// <summary>Outcome of confirming a governed CRM link.</summary>
public sealed record GovernedCrmContactLinkResult(
    bool Confirmed,
    bool Succeeded,
    string? AccountId,
    string Phone,
    string? ErrorCode = null);
