/*
 * Immutable record describing one voicemail message within an account's mailbox.
 */
namespace DradeTix.Core;

public sealed record SharedVoicemailMessage(
    string AccountId,
    string MailboxId,
    string ProviderMessageId,
    string CallerNumber,
    DateTimeOffset ReceivedAt,
    int DurationSeconds,
    string AudioSha256,
    bool IsUnread);
