/*
 * Reads a shared mailbox snapshot and one message's audio bytes, both cancellable.
 */
namespace DradeTix.Core;

public interface ISharedVoicemailAdapter
{
    Task<SharedVoicemailSnapshot> ReadAsync(string accountId, string mailboxId, CancellationToken cancellationToken);

    Task<byte[]> ReadAudioAsync(SharedVoicemailMessage message, CancellationToken cancellationToken);
}
