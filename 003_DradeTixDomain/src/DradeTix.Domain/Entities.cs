/*
 * Holds immutable contact data: ContactRecord derives a display name and a category from its own
 * fields, and RenewalQueueSnapshot groups such records with fetch time, source and row count.
 */
namespace DradeTix.Domain;

public sealed record ContactRecord(
    string Name,
    string Phone,
    string? Company = null,
    string? Context = null,
    string? Id = null,
    string? Logo = null,
    List<HotelPerson>? People = null,
    string? FirstName = null,
    string? LastName = null,
    string? DisplayName = null,
    string? SourceList = null,
    string? OverrideSourceKey = null,
    string? CrmRevision = null,
    LocalContactPersistenceState LocalPersistenceState = LocalContactPersistenceState.NotSaved,
    CrmContactLinkageState CrmLinkageState = CrmContactLinkageState.None,
    bool CrmReviewConfirmed = false,
    string? CrmReviewError = null,
    string? LinkedCrmAccountId = null,
    DateTimeOffset? LocalSavedAtUtc = null,
    DateTime? RenewalDueDate = null,
    int? RenewalCycleYear = null,
    string? RenewalCycleStatus = null,
    string? Role = null,
    bool IsRenewed = false,
    string? InvoiceNumber = null)
{
    /// <summary>
    /// Falls back to Name when DisplayName is null, empty or whitespace.
    /// </summary>
    public string EffectiveName => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Name;

    /// <summary>
    /// The renewal test runs first, so a record with a Company and Context "Hotel renewal" is
    /// "Renewals", not "Hotel"; a null Context or Id never matches.
    /// </summary>
    public string Category =>
        (Context?.Contains("Renewal", StringComparison.OrdinalIgnoreCase) == true ||
         Id?.StartsWith("RENEWAL", StringComparison.OrdinalIgnoreCase) == true)
            ? "Renewals"
            : (string.IsNullOrWhiteSpace(Company) ? "Contact" : "Hotel");
}

/// <summary>
/// Nothing here ties SourceRowCount to Contacts.Count.
/// </summary>
public sealed record RenewalQueueSnapshot(
    IReadOnlyList<ContactRecord> Contacts,
    DateTimeOffset FetchedAtUtc,
    string Source,
    int SourceRowCount);
