/*
 * Implements the voicemail adapter so that every read fails with SHARED_VOICEMAIL_NOT_CONNECTED.
 */
namespace DradeTix.Core;

public sealed class UnconfiguredVoicemailAdapter : ISharedVoicemailAdapter
{
    /// <summary>
    /// Returns a faulted task instead of throwing, so the error surfaces when the caller awaits.
    /// </summary>
    public Task<SharedVoicemailSnapshot> ReadAsync(string accountId, string mailboxId, CancellationToken cancellationToken) =>
        Task.FromException<SharedVoicemailSnapshot>(new InvalidOperationException("SHARED_VOICEMAIL_NOT_CONNECTED"));

    public Task<byte[]> ReadAudioAsync(SharedVoicemailMessage message, CancellationToken cancellationToken) =>
        Task.FromException<byte[]>(new InvalidOperationException("SHARED_VOICEMAIL_NOT_CONNECTED"));
}
