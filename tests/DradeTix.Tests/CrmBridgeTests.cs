/*
 * Tests the CRM bridge and the local review queue. The checks cover a delta digest that includes
 * the change but not the idempotency key, note identities that are filled deterministically, and a
 * CRM base address that must be absolute HTTP. They also cover reviews, follow-ups and notes
 * written to local files, an unreadable file that is left as it is, and recovery of pending notes
 * that goes on when one sync throws.
 */
using System.Text.Json.Nodes;
using DradeTix.CrmBridge;
using DradeTix.Domain;
using DradeTix.Infrastructure;

namespace DradeTix.Tests;

public class CrmBridgeTests
{
    static readonly CrmMatchCandidate Account = new("REN-1001", "Hotel Bellavista", null, null, 1.0);
    static readonly QueuedCrmNote Note = new("Hotel Bellavista", "REN-1001", "+39 06 1234 5678", "Renewal agreed",
        new DateTime(2026, 12, 10, 9, 30, 0, DateTimeKind.Utc), new CrmMatchResult(CrmMatchState.Matched, Account, [Account]));

    [Fact]
    public void DeltaDigestCoversTheChangeButNotTheIdempotencyKey()
    {
        // The row carries guillemets, a less-than sign and a nested array, so the digest is
        // checked over characters that JSON writers may escape.
        var row = JsonNode.Parse("""{"id":"REN-1001","name":"Hotel «Bellavista»","updatedAt":"r1","notes":[{"text":"a<b"}]}""")!.AsObject();
        var first = CrmDeltaPayload.Create(row, "NOTE-OP-1", "r1");
        var second = CrmDeltaPayload.Create(row, "NOTE-OP-2", "r1");

        // Payloads that differ only in idempotency key share one 64-digit upper-case hex digest. A
        // different expected revision or a changed row field gives a different digest.
        Assert.Equal(first.PayloadSha256, second.PayloadSha256);
        Assert.Matches("^[0-9A-F]{64}$", first.PayloadSha256);
        Assert.Equal("NOTE-OP-1", first.Payload["idempotencyKey"]!.GetValue<string>());
        Assert.Equal("REN-1001", first.Payload["changes"]![0]!["recordId"]!.GetValue<string>());
        Assert.NotEqual(first.PayloadSha256, CrmDeltaPayload.Create(row, "NOTE-OP-1", "r2").PayloadSha256);
        row["name"] = "Hotel Bellavista";
        Assert.NotEqual(first.PayloadSha256, CrmDeltaPayload.Create(row, "NOTE-OP-1", "r1").PayloadSha256);
    }

    [Fact]
    public void NoteIdentityFillsMissingIdsDeterministicallyAndKeepsGivenOnes()
    {
        // Blank origin and author get defaults, and missing note and operation ids are derived, so
        // preparing the same note twice gives equal results. The operation key embeds the account
        // id.
        var prepared = CrmNoteIdentity.Prepare(Note with { Origin = " ", Author = "" }, "/data/crm-notes.json");
        Assert.Equal(prepared, CrmNoteIdentity.Prepare(Note with { Origin = " ", Author = "" }, "/data/crm-notes.json"));
        Assert.Matches("^DIALER-NOTE-[0-9A-F]{32}$", prepared.LocalNoteId);
        Assert.Matches("^NOTE-OP-REN-1001-[0-9A-F]{32}$", prepared.OperationKey);
        Assert.Equal(("/data/crm-notes.json", "DradeTix", "local_operator", "unsynced"),
            (prepared.SourcePath, prepared.Origin, prepared.Author, prepared.SyncStatus));
        Assert.NotEqual(prepared.LocalNoteId, CrmNoteIdentity.Prepare(Note with { Note = "Other" }, "x").LocalNoteId);

        // Ids and a source path already on the note are kept, with the local id trimmed, instead
        // of the path passed in.
        var given = CrmNoteIdentity.Prepare(Note with { LocalNoteId = " L-1 ", OperationKey = "OP-1", SourcePath = "old" }, "new");
        Assert.Equal(("L-1", "OP-1", "old"), (given.LocalNoteId, given.OperationKey, given.SourcePath));

        // Fingerprints stay equal despite case and spaces in the id, case and a trailing mark in
        // the name, and phone formatting. A different account id changes the fingerprint.
        Assert.Equal(CrmNoteIdentity.Fingerprint(" ren-1001", "Hotel Bellavista!", "+39 06 1234 5678"),
            CrmNoteIdentity.Fingerprint("REN-1001", "hotel bellavista", "390612345678"));
        Assert.NotEqual(CrmNoteIdentity.Fingerprint("REN-1001", "Hotel", "1"), CrmNoteIdentity.Fingerprint("REN-1002", "Hotel", "1"));
    }

    [Fact]
    public void CrmAuthorityBaseAddressMustBeAbsoluteHttp()
    {
        // A base address without a trailing slash gains one. An ftp scheme is rejected, and so is
        // a relative address given to the DialerDataPaths constructor.
        Assert.Equal("http://127.0.0.1:5080/crm/", DialerDataPaths.ValidateCrmAuthorityBaseUri("http://127.0.0.1:5080/crm").AbsoluteUri);
        Assert.Throws<ArgumentException>(() => DialerDataPaths.ValidateCrmAuthorityBaseUri("ftp://127.0.0.1/"));
        Assert.Throws<ArgumentException>(() => new DialerDataPaths("data", "crm/api"));
    }

    [Fact]
    public async Task ReviewQueueKeepsReviewsFollowUpsAndNotesLocally()
    {
        var paths = new DialerDataPaths(Directory.CreateTempSubdirectory().FullName, "http://127.0.0.1:5080/");
        var queue = new CrmReviewQueue(paths);

        var review = new PostCallReview("Giulia", "+39 06 1234 5678", Note.CreatedAt, "outbound", "Agreed", 60, "", "", "", Note.Match);
        await queue.QueueReviewAsync(review);
        Assert.Contains("\"Outcome\": \"Agreed\"", await File.ReadAllTextAsync(paths.CrmCallEventsPath));

        var followUp = new QueuedFollowUp("Hotel Bellavista", "REN-1001", "+39 06 1234 5678", "Call back", "2026-12-20", "10:00",
            "Ask for the manager", Note.CreatedAt, Note.Match, CrmCandidates: CrmCandidateFactory.ForNote(Note));
        // After three queue calls and an upsert that renames the Call back entry, exactly two
        // follow-ups load, in this order. The match and candidate binding survive the round trip.
        await queue.QueueFollowUpAsync(followUp);
        await queue.QueueFollowUpAsync(followUp with { Note = "Ask again" });
        await queue.QueueFollowUpAsync(followUp with { Action = "Send offer" });
        await queue.UpsertFollowUpAsync(followUp with { Action = "Call back Monday" }, "Call back");
        var loaded = await queue.LoadFollowUpsAsync();
        Assert.Equal(["Call back Monday", "Send offer"], loaded.Select(item => item.Action));
        Assert.Equal(Note.Match.Primary, loaded[0].Match.Primary);
        Assert.Equal(followUp.CrmCandidates!.Binding, loaded[0].CrmCandidates!.Binding);

        // Deletion matches the action regardless of case.
        await queue.DeleteFollowUpAsync(followUp with { Action = "send OFFER" });
        Assert.Equal(["Call back Monday"], (await queue.LoadFollowUpsAsync()).Select(item => item.Action));

        // With no bridge supplied, the note is persisted locally only and marked review_required
        // with the not-configured reason. Identity binding reports the same reason.
        var result = await queue.QueueNoteAsync(Note);
        Assert.Equal((true, false, "review_required", "CRM_BRIDGE_NOT_CONFIGURED"),
            (result.LocalPersisted, result.CrmSynced, result.Status, result.Reason));
        Assert.Contains("\"syncStatus\": \"review_required\"", await File.ReadAllTextAsync(paths.CrmNotesPath));
        Assert.Equal("CRM_BRIDGE_NOT_CONFIGURED", (await queue.BindCurrentIdentityAsync(Note)).IdentityBindingReason);
    }

    [Fact]
    public async Task ReviewQueueLeavesAnUnreadableFileAsItIs()
    {
        var paths = new DialerDataPaths(Directory.CreateTempSubdirectory().FullName, "http://127.0.0.1:5080/");
        var queue = new CrmReviewQueue(paths);
        // A truncated JSON array makes queuing throw without rewriting the file, and loading then
        // yields no follow-ups.
        await File.WriteAllTextAsync(paths.CrmFollowUpsPath, "[{\"Action\": \"Call back\"");
        var followUp = new QueuedFollowUp("Hotel Bellavista", "REN-1001", "+39 06 1234 5678", "Send offer", "2026-12-20", "",
            "", Note.CreatedAt, Note.Match);

        await Assert.ThrowsAnyAsync<Exception>(() => queue.QueueFollowUpAsync(followUp));
        Assert.Equal("[{\"Action\": \"Call back\"", await File.ReadAllTextAsync(paths.CrmFollowUpsPath));
        Assert.Empty(await queue.LoadFollowUpsAsync());
    }

    /// <summary>
    /// Throws an HTTP error for one note text and reports a durable sync for any other. Identity
    /// capture is not supported.
    /// </summary>
    sealed class BridgeFailingOn(string text) : ICrmNoteSyncBridge
    {
        public Task<CrmNoteIdentityCapture> CaptureIdentityAsync(QueuedCrmNote note, CancellationToken cancellationToken = default)
            => throw new NotSupportedException();

        public Task<CrmNoteSyncResult> SyncAsync(QueuedCrmNote note, CancellationToken cancellationToken = default)
            => note.Note == text ? throw new HttpRequestException() : Task.FromResult(new CrmNoteSyncResult(true, true, "synced", "CRM_RECEIPT_DURABLE", note.OperationKey!));
    }

    [Fact]
    public async Task RecoveryGoesOnPastANoteWhoseSyncThrows()
    {
        var paths = new DialerDataPaths(Directory.CreateTempSubdirectory().FullName, "http://127.0.0.1:5080/");
        // Both notes are queued without a bridge, and a third queue then recovers them with the
        // fake bridge.
        await new CrmReviewQueue(paths).QueueNoteAsync(Note);
        await new CrmReviewQueue(paths).QueueNoteAsync(Note with { Note = "Network down" });

        var results = await new CrmReviewQueue(paths, new BridgeFailingOn("Network down")).RecoverPendingNotesAsync();
        // The throwing note is reported as an unexpected bridge failure, and the next note still
        // syncs.
        Assert.Equal(["CRM_BRIDGE_UNEXPECTED_FAILURE", "CRM_RECEIPT_DURABLE"], results.Select(result => result.Reason));
    }
}
