/*
 * Value-equal token records; the Sequence value keeps two issues for the same account and revision
 * unequal.
 */
namespace DradeTix.Core;

public sealed record AccountConnectionToken(string AccountId, long Revision, long Sequence);

public sealed record AccountCallToken(string AccountId, long Sequence);

public sealed record AccountMicrophoneSampleToken(long Sequence);
