/*
 * Declares the contact storage port: load contacts, save personal ones, delete local ones, plus
 * renewal-queue members whose defaults return empty or null, so implementations may leave them
 * out.
 */
namespace DradeTix.Domain;

public interface IContactRepository
{
    Task<IReadOnlyList<ContactRecord>> LoadContactsAsync(CancellationToken cancellationToken = default);
    Task SavePersonalContactAsync(ContactRecord contact, CancellationToken cancellationToken = default);
    Task<bool> DeleteLocalContactAsync(ContactRecord contact, CancellationToken cancellationToken = default);

    /// <summary>Renewal queue. Empty unless an implementation provides one.</summary>
    Task<IReadOnlyList<ContactRecord>> LoadRenewalQueueAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<ContactRecord>>(Array.Empty<ContactRecord>());

    /// <summary>
    /// The default returns null, meaning no cached snapshot, so callers must handle null.
    /// </summary>
    Task<RenewalQueueSnapshot?> LoadCachedRenewalSnapshotAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<RenewalQueueSnapshot?>(null);

    /// <summary>
    /// The default also returns null without refreshing anything, so null need not signal failure.
    /// </summary>
    Task<RenewalQueueSnapshot?> RefreshRenewalQueueAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<RenewalQueueSnapshot?>(null);
}
