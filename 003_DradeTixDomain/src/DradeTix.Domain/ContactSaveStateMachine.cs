/*
 * Pure transitions over ContactRecord track a contact's local save and its CRM link. A local save
 * comes first, then an optional review confirmation, then a governed CRM result that either links
 * the contact or leaves it review-pending with an error code. The later transitions throw unless
 * the contact is already saved locally. Each step returns a modified copy through a
 * with-expression. StatusText turns the resulting state into display text.
 */
namespace DradeTix.Domain;

public static class ContactSaveStateMachine
{
    /// <summary>
    /// Fallback codes written to CrmReviewError when a governed result is rejected. For the first
    /// two, the result's own error code takes precedence.
    /// </summary>
    public const string ReviewCancelled = "CRM_REVIEW_CANCELLED";
    public const string ReviewFailed = "CRM_REVIEW_FAILED";
    public const string IdentityChanged = "CRM_REVIEW_IDENTITY_CHANGED";
    public const string AccountMissing = "CRM_REVIEW_ACCOUNT_MISSING";

    public static ContactRecord AfterLocalSave(
        ContactRecord contact,
        bool addToCrm,
        DateTimeOffset now)
    {
        // An existing link survives a re-save. Otherwise, requesting CRM yields ReviewPending and
        // not requesting yields None. Only a kept link retains its account id, and an earlier
        // confirmation carries over only while addToCrm is still requested.
        var nextLinkage = contact.CrmLinkageState == CrmContactLinkageState.Linked
            ? CrmContactLinkageState.Linked
            : addToCrm
                ? CrmContactLinkageState.ReviewPending
                : CrmContactLinkageState.None;
        return contact with
        {
            LocalPersistenceState = LocalContactPersistenceState.SavedLocal,
            CrmLinkageState = nextLinkage,
            CrmReviewConfirmed = nextLinkage == CrmContactLinkageState.Linked
                || (addToCrm && contact.CrmReviewConfirmed),
            CrmReviewError = null,
            LinkedCrmAccountId = nextLinkage == CrmContactLinkageState.Linked
                ? contact.LinkedCrmAccountId
                : null,
            LocalSavedAtUtc = now
        };
    }

    public static ContactRecord AfterReviewConfirmation(ContactRecord contact)
    {
        if (contact.LocalPersistenceState != LocalContactPersistenceState.SavedLocal)
            throw new InvalidOperationException("LOCAL_CONTACT_NOT_SAVED");
        return contact with
        {
            CrmLinkageState = CrmContactLinkageState.ReviewPending,
            CrmReviewConfirmed = true,
            CrmReviewError = null,
            LinkedCrmAccountId = null
        };
    }

    public static ContactRecord AfterGovernedCrmResult(
        ContactRecord contact,
        GovernedCrmContactLinkResult result)
    {
        if (contact.LocalPersistenceState != LocalContactPersistenceState.SavedLocal)
            throw new InvalidOperationException("LOCAL_CONTACT_NOT_SAVED");

        var reviewPending = contact with
        {
            CrmLinkageState = CrmContactLinkageState.ReviewPending,
            LinkedCrmAccountId = null
        };
        // Checks run in a fixed order, and the first failure wins. Every rejection keeps the
        // contact ReviewPending with no account id and leaves CrmReviewConfirmed unchanged. For
        // example, an unconfirmed result with ErrorCode " TIMEOUT " stores "TIMEOUT", while a
        // blank code stores CRM_REVIEW_CANCELLED.
        if (!contact.CrmReviewConfirmed || !result.Confirmed)
            return reviewPending with
            {
                CrmReviewError = ErrorOrFallback(result.ErrorCode, ReviewCancelled)
            };
        if (!result.Succeeded)
            return reviewPending with
            {
                CrmReviewError = ErrorOrFallback(result.ErrorCode, ReviewFailed)
            };
        // The CRM must return the same number after normalization. For example, "333 123 4567" and
        // "+39 3331234567" both compare as 393331234567.
        if (!string.Equals(
                NormalizePhone(contact.Phone),
                NormalizePhone(result.Phone),
                StringComparison.Ordinal))
            return reviewPending with { CrmReviewError = IdentityChanged };
        if (string.IsNullOrWhiteSpace(result.AccountId))
            return reviewPending with { CrmReviewError = AccountMissing };
        return contact with
        {
            CrmLinkageState = CrmContactLinkageState.Linked,
            CrmReviewConfirmed = true,
            CrmReviewError = null,
            LinkedCrmAccountId = result.AccountId.Trim()
        };
    }

    public static string StatusText(ContactRecord? contact, CrmMatchState crmMatchState)
    {
        // A null contact, or one not yet saved locally, falls through to the CRM match state.
        if (contact?.LocalPersistenceState == LocalContactPersistenceState.SavedLocal)
        {
            return contact.CrmLinkageState switch
            {
                CrmContactLinkageState.ReviewPending =>
                    string.IsNullOrWhiteSpace(contact.CrmReviewError)
                        ? "Saved locally · CRM review pending"
                        : "Saved locally · CRM review pending · " + contact.CrmReviewError,
                CrmContactLinkageState.Linked => "Linked to CRM",
                _ => "Saved locally"
            };
        }

        return crmMatchState == CrmMatchState.MatchNeeded
            ? "Match needed · review before CRM"
            : crmMatchState == CrmMatchState.Matched
                ? "CRM match found"
                : "Unmatched · save locally or request CRM review";
    }

    public static string NormalizePhone(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Keeps digits only and rewrites national forms to a 39 prefix. "0039 06 1234" becomes
        // 39061234, "3331234567" becomes 393331234567, and "061234567" (6 to 11 digits with a
        // leading zero) becomes 39061234567. A 9- or 10-digit number starting 390 counts as
        // already prefixed.
        var digits = new string(value.Where(char.IsDigit).ToArray());
        if (digits.StartsWith("0039", StringComparison.Ordinal))
            return "39" + digits[4..];
        if (digits.Length is 9 or 10 && digits[0] == '3' && !digits.StartsWith("390", StringComparison.Ordinal))
            return "39" + digits;
        return digits.StartsWith("39", StringComparison.Ordinal)
             ? digits
            : digits.StartsWith("0", StringComparison.Ordinal) &&
              digits.Length is >= 6 and <= 11
                ? "39" + digits
                : digits;
    }

    /// <summary>
    /// Saved-locally contacts count, and so do contacts from the Personal or Local override lists,
    /// compared case-insensitively, whatever their save state.
    /// </summary>
    public static bool IsDurableLocalContact(ContactRecord contact) =>
        contact.LocalPersistenceState == LocalContactPersistenceState.SavedLocal ||
        string.Equals(contact.SourceList, "Personal", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(contact.SourceList, "Local override", StringComparison.OrdinalIgnoreCase);

    public static ContactRecord? ResolveDurableLocalContact(
        IEnumerable<ContactRecord> loadedContacts,
        string phone,
        ContactRecord? selectedContact = null,
        string? selectedRegion = null)
    {
        // Matching uses PhoneIdentity.Key with the selected region, not NormalizePhone. The
        // selected contact wins when it is durable and its key matches. Otherwise a loaded contact
        // is returned only if exactly one matches, so zero or duplicate matches give null.
        var normalized = PhoneIdentity.Key(phone, selectedRegion);
        if (string.IsNullOrWhiteSpace(normalized)) return null;
        if (selectedContact is not null && IsDurableLocalContact(selectedContact) &&
            string.Equals(PhoneIdentity.Key(selectedContact.Phone, selectedRegion), normalized, StringComparison.Ordinal))
            return selectedContact;

        var matches = loadedContacts
            .Where(IsDurableLocalContact)
            .Where(contact =>
                string.Equals(PhoneIdentity.Key(contact.Phone, selectedRegion), normalized, StringComparison.Ordinal))
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    private static string ErrorOrFallback(string? errorCode, string fallback) =>
        string.IsNullOrWhiteSpace(errorCode) ? fallback : errorCode.Trim();
}
