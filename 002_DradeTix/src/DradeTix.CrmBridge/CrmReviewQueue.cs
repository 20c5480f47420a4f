/*
 * Keeps CRM-bound work in local JSON list files: post-call reviews, follow-ups and notes, with
 * notes also pushed through an ICrmNoteSyncBridge. Each write reads the whole list, edits it in
 * memory, puts the newest item first and replaces the file through a temp file and move. Note
 * queueing and recovery share a static semaphore, so they run one at a time across all instances;
 * follow-up and review writes are not gated. A note is saved as unsynced before its sync attempt
 * and then rewritten with the bridge result, so a failure between the two steps leaves it for
 * RecoverPendingNotesAsync to retry.
 */
using System.Linq;
using System.Text.Json;
using DradeTix.Domain;
using DradeTix.Infrastructure;

namespace DradeTix.CrmBridge;

public sealed class CrmReviewQueue(DialerDataPaths paths, ICrmNoteSyncBridge noteBridge) : ICrmReviewQueue
{
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Static, so every instance in the process shares one gate over the note file.
    /// </summary>
    static readonly SemaphoreSlim NoteGate = new(1, 1);

    /// <summary>
    /// Used by the single-argument constructor. It never captures an identity and reports every
    /// note as review_required without contacting any CRM.
    /// </summary>
    private sealed class ReviewOnlyNoteBridge : ICrmNoteSyncBridge
    {
        public Task<CrmNoteIdentityCapture> CaptureIdentityAsync(QueuedCrmNote note, CancellationToken cancellationToken = default)
            => Task.FromResult(new CrmNoteIdentityCapture(false, "CRM_BRIDGE_NOT_CONFIGURED", null, null));

        /// <summary>
        /// Returns a review_required result with reason CRM_BRIDGE_NOT_CONFIGURED, echoing the
        /// operation key or an empty string.
        /// </summary>
        public Task<CrmNoteSyncResult> SyncAsync(QueuedCrmNote note, CancellationToken cancellationToken = default)
            => Task.FromResult(new CrmNoteSyncResult(
                true,
                false,
                "review_required",
                "CRM_BRIDGE_NOT_CONFIGURED",
                note.OperationKey ?? string.Empty,
                null,
                null,
                null));
    }

    public CrmReviewQueue(DialerDataPaths paths) : this(paths, new ReviewOnlyNoteBridge()) { }

    public async Task QueueReviewAsync(PostCallReview review, CancellationToken cancellationToken = default)
        => await AppendAsync(paths.CrmCallEventsPath, review, cancellationToken);

    public async Task QueueFollowUpAsync(QueuedFollowUp followUp, CancellationToken cancellationToken = default)
        => await PersistFollowUpAsync(paths.CrmFollowUpsPath, followUp, null, cancellationToken);

    public async Task UpsertFollowUpAsync(QueuedFollowUp followUp, string previousAction, CancellationToken cancellationToken = default)
        => await PersistFollowUpAsync(paths.CrmFollowUpsPath, followUp, previousAction, cancellationToken);

    public async Task DeleteFollowUpAsync(QueuedFollowUp followUp, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(paths.CrmFollowUpsPath)!);
        var current = await ReadListAsync<QueuedFollowUp>(paths.CrmFollowUpsPath, cancellationToken);
        var key = FollowUpKey(followUp);
        // Matching uses the normalized key, so entries differing only in case or punctuation are
        // removed too. When nothing matches, the method returns without rewriting the file.
        if (current.RemoveAll(entry => string.Equals(FollowUpKey(entry), key, StringComparison.OrdinalIgnoreCase)) == 0) return;
        await WriteAtomicAsync(paths.CrmFollowUpsPath, current, cancellationToken);
    }

    public async Task<QueuedCrmNote> BindCurrentIdentityAsync(QueuedCrmNote note, CancellationToken cancellationToken = default)
    {
        var prepared = CrmNoteIdentity.Prepare(note, paths.CrmNotesPath);
        var capture = await noteBridge.CaptureIdentityAsync(prepared, cancellationToken);
        // The identity version and hash are kept only when the bridge captured them, so a failed
        // capture clears stale values. The reason is always recorded.
        return prepared with
        {
            IdentityVersion = capture.Captured ? capture.IdentityVersion : null,
            IdentityBindingReason = capture.Reason,
            CrmPayloadSha256 = capture.Captured ? capture.PayloadSha256 : null
        };
    }

    public async Task<CrmNoteSyncResult> QueueNoteAsync(QueuedCrmNote note, CancellationToken cancellationToken = default)
    {
        await NoteGate.WaitAsync(cancellationToken);
        try
        {
            // The note is first stored as unsynced with an attempt time, so a crash before the
            // sync finishes leaves it eligible for recovery.
            var prepared = CrmNoteIdentity.Prepare(note, paths.CrmNotesPath) with
            {
                SyncStatus = "unsynced",
                SyncReason = null,
                LastSyncAttemptAt = DateTimeOffset.UtcNow
            };

            try
            {
                await UpsertNoteAsync(prepared, cancellationToken);
            }
            catch
            {
                // A failed local save returns save_failed before any CRM sync, so nothing is sent
                // that the local queue does not hold.
                return new CrmNoteSyncResult(false, false, "save_failed", "LOCAL_QUEUE_WRITE_FAILED", prepared.OperationKey ?? string.Empty);
            }

            var result = await SyncOrHoldForReviewAsync(prepared, cancellationToken);
            // A non-synced result maps to needs_review and review_required; the receipt hash from
            // the bridge wins over the prepared one when present.
            var updated = prepared with
            {
                ReviewStatus = result.CrmSynced ? "synced" : "needs_review",
                SyncStatus = result.CrmSynced ? "synced" : "review_required",
                SyncReason = result.Reason,
                CrmReceiptId = result.ReceiptId,
                CrmReceiptPath = result.ReceiptPath,
                CrmReceiptAt = result.ReceiptAt,
                CrmPayloadSha256 = result.PayloadSha256 ?? prepared.CrmPayloadSha256,
                LastSyncAttemptAt = DateTimeOffset.UtcNow
            };
            // Only a synced result is caught below. Otherwise a write failure propagates, and the
            // earlier unsynced record stays on disk for recovery.
            try
            {
                await UpsertNoteAsync(updated, cancellationToken);
            }
            catch when (result.CrmSynced)
            {
                // CRM accepted the delta. If Dialer cannot persist that receipt locally,
                // report reconciliation-needed instead of erasing delivery knowledge.
                return result with { Status = "receipt_pending_local_ack", Reason = "LOCAL_QUEUE_WRITE_FAILED_AFTER_CRM_RECEIPT" };
            }
            return result;
        }
        finally { NoteGate.Release(); }
    }

    public async Task<IReadOnlyList<CrmNoteSyncResult>> RecoverPendingNotesAsync(CancellationToken cancellationToken = default)
    {
        await NoteGate.WaitAsync(cancellationToken);
        try
        {
            List<QueuedCrmNote> current;
            try
            {
                // The strict read makes a corrupt file block recovery rather than read as empty,
                // which would let the next write replace the whole queue.
                current = await ReadNoteListStrictAsync(cancellationToken);
            }
            catch
            {
                return [new CrmNoteSyncResult(false, false, "recovery_blocked", "LOCAL_QUEUE_READ_FAILED", string.Empty)];
            }
            var results = new List<CrmNoteSyncResult>();
            // The list is copied before the loop so the queue can be rewritten inside it. Every
            // note whose status is not "synced" (case-insensitive) is retried, including
            // review_required ones.
            foreach (var note in current.Where(item => !string.Equals(item.SyncStatus, "synced", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // Unlike QueueNoteAsync, the stored sync status is not reset to unsynced before
                // the attempt.
                var prepared = CrmNoteIdentity.Prepare(note, paths.CrmNotesPath) with { LastSyncAttemptAt = DateTimeOffset.UtcNow };
                var result = await SyncOrHoldForReviewAsync(prepared, cancellationToken);
                var updated = prepared with
                {
                    ReviewStatus = result.CrmSynced ? "synced" : "needs_review",
                    SyncStatus = result.CrmSynced ? "synced" : "review_required",
                    SyncReason = result.Reason,
                    CrmReceiptId = result.ReceiptId,
                    CrmReceiptPath = result.ReceiptPath,
                    CrmReceiptAt = result.ReceiptAt,
                    CrmPayloadSha256 = result.PayloadSha256 ?? prepared.CrmPayloadSha256
                };
                // A write failure here propagates and ends the loop; notes already processed stay
                // saved.
                await UpsertNoteAsync(updated, cancellationToken);
                results.Add(result);
            }
            return results;
        }
        finally { NoteGate.Release(); }
    }

    private async Task<CrmNoteSyncResult> SyncOrHoldForReviewAsync(QueuedCrmNote prepared, CancellationToken cancellationToken)
    {
        try
        {
            // Any exception from the bridge, cancellation included, becomes a review_required
            // result, so callers never see a bridge failure thrown.
            return await noteBridge.SyncAsync(prepared, cancellationToken);
        }
        catch
        {
            return new CrmNoteSyncResult(true, false, "review_required", "CRM_BRIDGE_UNEXPECTED_FAILURE", prepared.OperationKey ?? string.Empty);
        }
    }

    public async Task<IReadOnlyList<QueuedFollowUp>> LoadFollowUpsAsync(CancellationToken cancellationToken = default)
        => await ReadListAsync<QueuedFollowUp>(paths.CrmFollowUpsPath, cancellationToken, tolerateUnreadable: true);

    private async Task UpsertNoteAsync(QueuedCrmNote note, CancellationToken cancellationToken)
    {
        var current = await ReadNoteListStrictAsync(cancellationToken);
        // Replacement is by exact, case-sensitive operation key; two notes with null keys count as
        // the same note.
        current.RemoveAll(item => string.Equals(item.OperationKey, note.OperationKey, StringComparison.Ordinal));
        current.Insert(0, note);
        await WriteAtomicAsync(paths.CrmNotesPath, current, cancellationToken);
    }

    private async Task<List<QueuedCrmNote>> ReadNoteListStrictAsync(CancellationToken cancellationToken)
    {
        // A missing file is an empty queue, but a file holding JSON null throws.
        if (!File.Exists(paths.CrmNotesPath)) return [];
        await using var stream = new FileStream(paths.CrmNotesPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var items = await JsonSerializer.DeserializeAsync<List<QueuedCrmNote>>(stream, JsonOptions, cancellationToken);
        return items ?? throw new InvalidDataException("Dialer CRM note queue is empty or invalid.");
    }

    private static async Task AppendAsync<T>(string path, T item, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Reviews are never deduplicated; each call adds one more entry at the front.
        var current = await ReadListAsync<T>(path, cancellationToken);
        current.Insert(0, item);
        await WriteAtomicAsync(path, current, cancellationToken);
    }

    private static async Task PersistFollowUpAsync(string path, QueuedFollowUp item, string? previousAction, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var current = await ReadListAsync<QueuedFollowUp>(path, cancellationToken);
        var key = FollowUpKey(item);
        current.RemoveAll(entry => string.Equals(FollowUpKey(entry), key, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(previousAction))
        {
            // The same follow-up under its old action is also removed, so changing the action
            // replaces the entry instead of leaving both.
            var previousKey = FollowUpKey(item with { Action = previousAction });
            current.RemoveAll(entry => string.Equals(FollowUpKey(entry), previousKey, StringComparison.OrdinalIgnoreCase));
        }
        current.Insert(0, item);
        await WriteAtomicAsync(path, current, cancellationToken);
    }

    private static async Task WriteAtomicAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temp name beside the target keeps the later move on the same directory and
        // stops concurrent writers from colliding.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew fails if the temp name already exists. WriteThrough and the disk flush get
            // the bytes onto storage before the move makes them visible.
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                stream.Flush(flushToDisk: true);
            }
            // The overwrite flag lets the move replace the existing list file.
            File.Move(temp, path, true);
        }
        finally
        {
            // This removes the temp file whenever the move did not happen, such as on a
            // serialization failure or cancellation.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static async Task<List<T>> ReadListAsync<T>(string path, CancellationToken cancellationToken, bool tolerateUnreadable = false)
    {
        if (!File.Exists(path)) return [];
        try
        {
            await using var stream = File.OpenRead(path);
            var items = await JsonSerializer.DeserializeAsync<List<T>>(stream, JsonOptions, cancellationToken);
            // A file containing JSON null reads as an empty list.
            return items ?? [];
        }
        catch when (tolerateUnreadable)
        {
            return [];
        }
    }

    private static string FollowUpKey(QueuedFollowUp followUp)
    {
        // AccountId is used when present, with AccountName as the fallback for a blank id.
        var accountKey = string.IsNullOrWhiteSpace(followUp.AccountId) ? Normalize(followUp.AccountName) : Normalize(followUp.AccountId);
        // For example, "ACC-12", "(555) 010-2000" and "Call Back" give
        // "acc12|5550102000|callback".
        return $"{accountKey}|{Normalize(followUp.Phone)}|{Normalize(followUp.Action)}";
    }

    private static string Normalize(string value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
