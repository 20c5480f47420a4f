/*
 * Exercises the contact save flow. A contact is saved locally, optionally flagged for CRM review,
 * confirmed, and then given the governed CRM result, which either links it to an account or leaves
 * review pending with an error code. The tests also pin the status line for each state, the rule
 * that review steps need a prior local save, and how a durable local contact is found by its
 * normalized phone number.
 */
using DradeTix.Domain;

namespace DradeTix.Tests;

public class ContactSaveTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 10, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a contact that was saved locally with review requested and then confirmed, the state
    /// the governed-result checks start from. The phone can be varied to test number matching.
    /// </summary>
    static ContactRecord SavedForReview(string phone = "+39 06 1234 5678") =>
        ContactSaveStateMachine.AfterReviewConfirmation(
            ContactSaveStateMachine.AfterLocalSave(new ContactRecord("Giulia Rossi", phone), true, Now));

    [Fact]
    public void LocalSaveThenConfirmedReviewLinksTheContactToTheCrm()
    {
        var contact = new ContactRecord("Giulia Rossi", "+39 06 1234 5678", "Hotel Bellavista", DisplayName: "Giulia");
        var saved = ContactSaveStateMachine.AfterLocalSave(contact, true, Now);
        Assert.Equal((LocalContactPersistenceState.SavedLocal, CrmContactLinkageState.ReviewPending, Now),
            (saved.LocalPersistenceState, saved.CrmLinkageState, saved.LocalSavedAtUtc));
        Assert.Equal("Saved locally · CRM review pending", ContactSaveStateMachine.StatusText(saved, CrmMatchState.Unmatched));

        var confirmed = ContactSaveStateMachine.AfterReviewConfirmation(saved);
        // The account id has surrounding spaces and the phone uses a 0039 prefix. The test expects
        // the id trimmed and the phone treated as the contact's own number.
        var linked = ContactSaveStateMachine.AfterGovernedCrmResult(
            confirmed, new GovernedCrmContactLinkResult(true, true, " REN-1001 ", "0039 06 1234 5678"));

        Assert.Equal(CrmContactLinkageState.Linked, linked.CrmLinkageState);
        Assert.Equal("REN-1001", linked.LinkedCrmAccountId);
        Assert.Equal("Linked to CRM", ContactSaveStateMachine.StatusText(linked, CrmMatchState.Unmatched));
        // EffectiveName comes from DisplayName, and the category here is the first word of the
        // company.
        Assert.Equal(("Giulia", "Hotel"), (linked.EffectiveName, linked.Category));
        // A number written without the country prefix still links when the CRM returns it with
        // +39.
        Assert.Equal(CrmContactLinkageState.Linked, ContactSaveStateMachine.AfterGovernedCrmResult(
            SavedForReview("347 123 4567"), new(true, true, "REN-1002", "+39 347 123 4567")).CrmLinkageState);
    }

    [Fact]
    public void LocalSaveWithoutCrmRequestAndRelinkKeepStates()
    {
        var local = ContactSaveStateMachine.AfterLocalSave(new ContactRecord("Marco", "333 111"), false, Now);
        Assert.Equal(CrmContactLinkageState.None, local.CrmLinkageState);
        Assert.Equal("Saved locally", ContactSaveStateMachine.StatusText(local, CrmMatchState.Matched));

        // An already linked contact saved again without a CRM request keeps its link and account
        // id and reads as review confirmed.
        var linked = new ContactRecord("Marco", "333 111", CrmLinkageState: CrmContactLinkageState.Linked, LinkedCrmAccountId: "REN-1");
        var resaved = ContactSaveStateMachine.AfterLocalSave(linked, false, Now);
        Assert.Equal((CrmContactLinkageState.Linked, "REN-1", true),
            (resaved.CrmLinkageState, resaved.LinkedCrmAccountId, resaved.CrmReviewConfirmed));
    }

    [Fact]
    public void GovernedResultsThatDoNotLinkLeaveReviewPendingWithTheirError()
    {
        var contact = SavedForReview();
        // Applies a result to the reviewed contact, or to the contact given, asserts that no link
        // was made, and returns the error left behind.
        string? Error(GovernedCrmContactLinkResult result, ContactRecord? on = null)
        {
            var after = ContactSaveStateMachine.AfterGovernedCrmResult(on ?? contact, result);
            Assert.Equal((CrmContactLinkageState.ReviewPending, null), (after.CrmLinkageState, after.LinkedCrmAccountId));
            return after.CrmReviewError;
        }

        Assert.Equal(ContactSaveStateMachine.ReviewCancelled, Error(new(false, true, "REN-1", contact.Phone)));
        // A contact saved for review but never confirmed is cancelled even when the CRM reports
        // success.
        Assert.Equal(ContactSaveStateMachine.ReviewCancelled, Error(new(true, true, "REN-1", contact.Phone),
            ContactSaveStateMachine.AfterLocalSave(new ContactRecord("X", contact.Phone), true, Now)));
        Assert.Equal(ContactSaveStateMachine.ReviewFailed, Error(new(true, false, null, contact.Phone)));
        // A supplied error code is kept, trimmed, in place of the generic failure code.
        Assert.Equal("CRM_TIMEOUT", Error(new(true, false, null, contact.Phone, " CRM_TIMEOUT ")));
        // A success whose phone differs from the contact's is refused as an identity change, and a
        // blank account id counts as missing.
        Assert.Equal(ContactSaveStateMachine.IdentityChanged, Error(new(true, true, "REN-1", "+39 06 9999 0000")));
        Assert.Equal(ContactSaveStateMachine.AccountMissing, Error(new(true, true, " ", contact.Phone)));

        var pending = ContactSaveStateMachine.AfterGovernedCrmResult(contact, new(true, false, null, contact.Phone));
        // The pending error is appended to the status line.
        Assert.Equal("Saved locally · CRM review pending · CRM_REVIEW_FAILED",
            ContactSaveStateMachine.StatusText(pending, CrmMatchState.Matched));
    }

    [Fact]
    public void ReviewStepsRequireALocalSave()
    {
        var unsaved = new ContactRecord("Giulia", "06 1234");
        Assert.Equal("LOCAL_CONTACT_NOT_SAVED",
            Assert.Throws<InvalidOperationException>(() => ContactSaveStateMachine.AfterReviewConfirmation(unsaved)).Message);
        Assert.Equal("LOCAL_CONTACT_NOT_SAVED", Assert.Throws<InvalidOperationException>(() =>
            ContactSaveStateMachine.AfterGovernedCrmResult(unsaved, new(true, true, "REN-1", "06 1234"))).Message);
    }

    [Fact]
    public void StatusTextForUnsavedContactsFollowsTheMatchState()
    {
        // For a null or unsaved contact the text comes from the match state alone.
        Assert.Equal("Match needed · review before CRM", ContactSaveStateMachine.StatusText(null, CrmMatchState.MatchNeeded));
        Assert.Equal("CRM match found", ContactSaveStateMachine.StatusText(new("A", "1"), CrmMatchState.Matched));
        Assert.Equal("Unmatched · save locally or request CRM review", ContactSaveStateMachine.StatusText(null, CrmMatchState.Unmatched));
    }

    [Fact]
    public void DurableLocalContactIsFoundByPhoneIdentity()
    {
        var selected = new ContactRecord("Selected", "06 1234 5678", SourceList: "Personal");
        var saved = new ContactRecord("Saved", "+39 06 1234 5678", LocalPersistenceState: LocalContactPersistenceState.SavedLocal);
        var crmOnly = new ContactRecord("Crm", "+39 06 1234 5678", SourceList: "Renewals");
        var other = new ContactRecord("Other", "+39 031 987 654", SourceList: "Local override");

        // A selected contact is returned ahead of a saved record with the same normalized number.
        Assert.Same(selected, ContactSaveStateMachine.ResolveDurableLocalContact([saved, other], "0612345678", selected, "IT"));
        // Without a selection, the Renewals record is skipped and the locally saved one with the
        // same number is returned.
        Assert.Same(saved, ContactSaveStateMachine.ResolveDurableLocalContact([crmOnly, saved, other], "0039 06 1234 5678"));
        // Two durable records sharing a number are ambiguous, so none is returned, and a blank
        // query also returns none.
        Assert.Null(ContactSaveStateMachine.ResolveDurableLocalContact([saved, saved with { Name = "Twin" }], "+390612345678"));
        Assert.Null(ContactSaveStateMachine.ResolveDurableLocalContact([saved], "  "));
        // A Renewals record is not durable, while one from another list is, even without a saved
        // state.
        Assert.False(ContactSaveStateMachine.IsDurableLocalContact(crmOnly));
        Assert.True(ContactSaveStateMachine.IsDurableLocalContact(other));
    }

    [Fact]
    public void NormalizePhoneAddsTheItalianPrefix()
    {
        // Separators and a leading + or 00 are dropped, and a number starting with 0 gains 39 in
        // front. A number starting otherwise, as in 44 20 giving 4420, keeps its digits, and blank
        // input gives an empty string.
        Assert.Equal("390612345678", ContactSaveStateMachine.NormalizePhone("0039 06 1234 5678"));
        Assert.Equal("390612345678", ContactSaveStateMachine.NormalizePhone("06 1234 5678"));
        Assert.Equal("390612345678", ContactSaveStateMachine.NormalizePhone("+39 06-1234-5678"));
        Assert.Equal("4420", ContactSaveStateMachine.NormalizePhone("44 20"));
        Assert.Equal("", ContactSaveStateMachine.NormalizePhone(" "));
    }
}
