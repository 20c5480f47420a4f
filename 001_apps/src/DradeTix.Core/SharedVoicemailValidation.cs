/*
 * Checks a voicemail snapshot against the requested account and mailbox, throwing
 * InvalidDataException at the first failure and returning nothing when all checks pass.
 */
namespace DradeTix.Core;

public static class SharedVoicemailValidation
{
    public static void Validate(
        SharedVoicemailSnapshot snapshot,
        string accountId,
        string mailboxId)
    {
        // Blank identifiers, a snapshot for another account or mailbox, a blank revision, or more
        // than 1000 messages all fail here.
        if (string.IsNullOrWhiteSpace(accountId) ||
            string.IsNullOrWhiteSpace(mailboxId) ||
            snapshot.AccountId != accountId ||
            snapshot.MailboxId != mailboxId ||
            string.IsNullOrWhiteSpace(snapshot.Revision) ||
            snapshot.Messages.Count > 1000)
        {
            throw new InvalidDataException("VOICEMAIL_AUTHORITY_MISMATCH");
        }

        // An ordinal set makes provider message ids case-sensitive, so only exact repeats count as
        // duplicates.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in snapshot.Messages)
        {
            // Duration must be 1 to 600 seconds, the hash 64 hex digits in either case, and the
            // receive time set and no more than five minutes ahead of UTC now.
            if (message.AccountId != accountId ||
                message.MailboxId != mailboxId ||
                string.IsNullOrWhiteSpace(message.ProviderMessageId) ||
                !identifiers.Add(message.ProviderMessageId) ||
                message.DurationSeconds is < 1 or > 600 ||
                message.AudioSha256.Length != 64 ||
                message.AudioSha256.Any(character => !Uri.IsHexDigit(character)) ||
                message.ReceivedAt == default ||
                message.ReceivedAt > DateTimeOffset.UtcNow.AddMinutes(5))
            {
                throw new InvalidDataException("VOICEMAIL_MESSAGE_INVALID");
            }
        }
    }
}
