/*
 * Tests how CRM candidate sets are built from call reviews, follow-ups and notes. Ids must match
 * on every build, and the binding carries the account and a customer code. Note, timeline and task
 * candidates appear only when their input calls for them. The tests also check the unmatched
 * fallback to contact and phone, and that a transcription summary is composed only once it is
 * approved and backed by evidence.
 */
using DradeTix.Domain;

namespace DradeTix.Tests;

public class CrmCandidateTests
{
    static readonly DateTime Started = new(2026, 12, 10, 9, 30, 0, DateTimeKind.Utc);
    /// <summary>
    /// The binding's customer code IT1001 is expected to come from the last field here,
    /// upper-cased.
    /// </summary>
    static readonly CrmMatchCandidate Account = new("REN-1001", "Hotel Bellavista", "Bellavista SRL", "Renewal it1001", 0.9);
    static readonly CrmMatchResult Match = new(CrmMatchState.Matched, Account, [Account]);

    [Fact]
    public void CandidateSetsAreDeterministicAndCarryTheAccountCustomerCode()
    {
        var review = new PostCallReview("Giulia Rossi", "+39 06 1234 5678", Started, "outbound", "Renewal agreed", 95,
            "rec.wav", "Send the offer", "2026-12-20", Match);
        var followUp = new QueuedFollowUp("Hotel Bellavista", "REN-1001", "+39 06 1234 5678", "Call back", "2026-12-20", "10:00",
            "Ask for the manager", Started, Match);
        var note = new QueuedCrmNote("Hotel Bellavista", "REN-1001", "+39 06 1234 5678", "Renewal agreed", Started, Match);

        var call = CrmCandidateFactory.ForCallReview(review);
        Assert.Equal(Ids(call), Ids(CrmCandidateFactory.ForCallReview(review)));
        Assert.Equal(Ids(CrmCandidateFactory.ForFollowUp(followUp)), Ids(CrmCandidateFactory.ForFollowUp(followUp)));
        Assert.Equal(Ids(CrmCandidateFactory.ForNote(note)), Ids(CrmCandidateFactory.ForNote(note)));

        Assert.Equal(("Hotel Bellavista", "REN-1001", "IT1001", "Matched"),
            (call.Binding.AccountName, call.Binding.AccountId, call.Binding.CustomerCode, call.Binding.MatchState));
        Assert.Equal("REN-1001", call.Note!.RecordId);
        Assert.Equal(call.Note.Id, call.Timeline.NoteId);
        // The note text joins the outcome, direction, duration in seconds, follow-up text and
        // follow-up date.
        Assert.Equal("Call outcome: Renewal agreed. Direction: outbound. Duration: 95 seconds. Send the offer Follow-up candidate: 2026-12-20.",
            call.Note.Text);
        Assert.Equal(("2026-12-20", "IT1001"), (call.Task!.DueDate, call.Task.CustomerCode));

        var planned = CrmCandidateFactory.ForFollowUp(followUp);
        Assert.Equal(("Call back", "2026-12-20 10:00", "IT1001"), (planned.Task!.Title, planned.Task.Due, planned.Task.CustomerCode));
        // The task id changes with the due time, and the note and timeline share one note id.
        Assert.NotEqual(planned.Task.Id, CrmCandidateFactory.ForFollowUp(followUp with { DueTime = "15:00" }).Task!.Id);
        Assert.Equal(planned.Note!.Id, planned.Timeline.NoteId);
        // A plain note has no task, a follow-up with an empty note has no note, and a review with
        // CreateTask false has no task.
        Assert.Null(CrmCandidateFactory.ForNote(note).Task);
        Assert.Null(CrmCandidateFactory.ForFollowUp(followUp with { Note = "" }).Note);
        Assert.Null(CrmCandidateFactory.ForCallReview(review with { CreateTask = false }).Task);

        // With a long account name, the note id still differs between two creation times an hour
        // apart.
        var longNote = note with { AccountName = "Hotel Bellavista Grand Resort and Spa on the Amalfi Coast" };
        Assert.NotEqual(CrmCandidateFactory.ForNote(longNote).Note!.Id,
            CrmCandidateFactory.ForNote(longNote with { CreatedAt = Started.AddHours(1) }).Note!.Id);
    }

    [Fact]
    public void UnmatchedReviewFallsBackToContactAndPhone()
    {
        var review = new PostCallReview("Giulia Rossi", "+39 06 1234 5678", Started, "inbound", "No answer", 0, "", "", "",
            new CrmMatchResult(CrmMatchState.Unmatched, null, []));
        var set = CrmCandidateFactory.ForCallReview(review);
        Assert.Equal(("Giulia Rossi", null, "", "Unmatched"),
            (set.Binding.AccountName, set.Binding.AccountId, set.Binding.CustomerCode, set.Binding.MatchState));
        // Without an account, the record id is built from the phone: dialer-phone- followed by its
        // digit groups joined by hyphens.
        Assert.Equal("dialer-phone-39-06-1234-5678", set.Note!.RecordId);
    }

    /// <summary>
    /// Gathers every id of a set, empty for a missing candidate, so two builds can be compared
    /// whole.
    /// </summary>
    static string[] Ids(CrmCandidateSet set) =>
        [set.Note?.Id ?? "", set.Note?.IdempotencyKey ?? "", set.Timeline.EventId, set.Timeline.IdempotencyKey, set.Task?.Id ?? ""];

    [Fact]
    public void ReviewedSummaryNeedsApprovalAndEvidence()
    {
        var job = new CallTranscriptionJob("OP-1", 2, CallTranscriptionStatus.Ready, "rec", "rec/audio.wav", "AB", "CALL-1",
            "REN-1001", "Hotel Bellavista", "CON-1", "Giulia", "+39 06 1234 5678", Started, Started, Started,
            "rec/transcript.json", "CD", Summary: "Renewal agreed", SummaryApproved: true);

        // The reviewed marker comes first, followed by the transcript path, its SHA-256 field, the
        // operation with its version, and a fixed confidence line.
        Assert.Equal("[Machine transcription · reviewed] Renewal agreed\nTranscript evidence: rec/transcript.json\n" +
            "Transcript SHA-256: CD\nOperation: OP-1 v2\nConfidence: Not provided by local Parakeet runtime",
            TranscriptionCrmProjection.ComposeReviewedSummary(job));
        // An unapproved summary and a missing transcript hash are each refused with their own
        // code.
        Assert.Equal("TRANSCRIPTION_SUMMARY_NOT_APPROVED", Assert.Throws<InvalidOperationException>(() =>
            TranscriptionCrmProjection.ComposeReviewedSummary(job with { SummaryApproved = false })).Message);
        Assert.Equal("TRANSCRIPTION_IDENTITY_OR_EVIDENCE_MISSING", Assert.Throws<InvalidOperationException>(() =>
            TranscriptionCrmProjection.ComposeReviewedSummary(job with { TranscriptEvidenceSha256 = null })).Message);
    }
}
