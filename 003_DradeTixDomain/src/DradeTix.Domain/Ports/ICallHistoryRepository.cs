/*
 * Declares the storage port for the local call register: load all entries, append one, and save
 * operator review edits, which by default fails with NotSupportedException.
 */
namespace DradeTix.Domain;

public interface ICallHistoryRepository
{
    Task<IReadOnlyList<CallHistoryEntry>> LoadAsync(CancellationToken cancellationToken = default);
    Task AppendAsync(CallHistoryEntry entry, CancellationToken cancellationToken = default);

    /// <summary>Persists operator edits to the local call register.</summary>
    Task SaveReviewAsync(string callSessionId, CallReviewEdits edits, CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("Local call review persistence unavailable"));
}
