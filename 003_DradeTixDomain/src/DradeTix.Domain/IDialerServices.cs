/*
 * Defines the contracts for matching phone numbers to CRM contacts, queueing post-call reviews,
 * follow-ups and CRM notes, syncing notes, copying text, and tracking call transcription jobs.
 * Every asynchronous member takes an optional cancellation token. The state enumerations marked
 * with a JSON converter serialize as member names rather than numbers.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DradeTix.Domain;

/// <summary>
/// With JsonStringEnumConverter, a value is written as its name, so renaming a member changes the
/// serialized text while reordering members leaves it unchanged.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LocalContactPersistenceState
{
    NotSaved,
    SavedLocal,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CrmContactLinkageState
{
    None,
    ReviewPending,
    Linked,
}

public interface ICrmMatcher
{
    /// <summary>
    /// Matching is synchronous and works only against the contact list passed in.
    /// </summary>
    CrmMatchResult MatchPhone(string phone, IReadOnlyList<ContactRecord> contacts);
}

public interface ICrmReviewQueue
{
    Task QueueReviewAsync(PostCallReview review, CancellationToken cancellationToken = default);
    Task QueueFollowUpAsync(QueuedFollowUp followUp, CancellationToken cancellationToken = default);
    Task UpsertFollowUpAsync(QueuedFollowUp followUp, string previousAction, CancellationToken cancellationToken = default);
    Task DeleteFollowUpAsync(QueuedFollowUp followUp, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a note, which callers can then pass to QueueNoteAsync.
    /// </summary>
    Task<QueuedCrmNote> BindCurrentIdentityAsync(QueuedCrmNote note, CancellationToken cancellationToken = default);
    Task<CrmNoteSyncResult> QueueNoteAsync(QueuedCrmNote note, CancellationToken cancellationToken = default);
    /// <summary>
    /// Yields one sync result per note it handles, so an empty list means none were processed.
    /// </summary>
    Task<IReadOnlyList<CrmNoteSyncResult>> RecoverPendingNotesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<QueuedFollowUp>> LoadFollowUpsAsync(CancellationToken cancellationToken = default);
}

public interface ICrmNoteSyncBridge
{
    Task<CrmNoteIdentityCapture> CaptureIdentityAsync(QueuedCrmNote note, CancellationToken cancellationToken = default);
    Task<CrmNoteSyncResult> SyncAsync(QueuedCrmNote note, CancellationToken cancellationToken = default);
}

public interface IClipboardService
{
    void CopyText(string text);
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CallTranscriptionStatus
{
    Queued,
    Transcribing,
    Paused,
    Ready,
    NeedsReview,
    Failed,
}

public interface ICallTranscriptionService
{
    /// <summary>
    /// Handlers receive the changed job; the event is nullable because no handler need be attached.
    /// </summary>
    event Action<CallTranscriptionJob>? JobUpdated;
    Task ResumePendingAsync(CancellationToken cancellationToken = default);
    Task<CallTranscriptionJob> EnqueueAsync(CallTranscriptionRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CallTranscriptionJob>> LoadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result covers a call relation with no job, while the methods below address jobs
    /// by operation id.
    /// </summary>
    Task<CallTranscriptionJob?> FindByCallRelationAsync(string callRelationId, CancellationToken cancellationToken = default);
    Task<CallTranscriptionJob> ApproveSummaryAsync(string operationId, string summary, CancellationToken cancellationToken = default);
    Task<CallTranscriptionJob> RecordCrmResultAsync(string operationId, CrmNoteSyncResult result, CancellationToken cancellationToken = default);
    Task<CallTranscriptionJob> CancelAsync(string operationId, CancellationToken cancellationToken = default);
    Task<CallTranscriptionJob> PauseAsync(string operationId, CancellationToken cancellationToken = default);
    Task<CallTranscriptionJob> ResumeAsync(string operationId, CancellationToken cancellationToken = default);
    Task<CallTranscriptionJob> RevalidateAsync(string operationId, CancellationToken cancellationToken = default);
}
