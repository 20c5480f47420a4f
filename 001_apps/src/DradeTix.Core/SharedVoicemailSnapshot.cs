/*
 * Holds one mailbox read: account, mailbox, revision and its messages.
 */
namespace DradeTix.Core;

public sealed record SharedVoicemailSnapshot(
    string AccountId,
    string MailboxId,
    string Revision,
    IReadOnlyList<SharedVoicemailMessage> Messages);
