/*
 * Bit-flag capability values that combine with bitwise OR, plus a record that carries one such
 * combination.
 */
namespace DradeTix.Core;

[Flags]
public enum AccountAdapterCapabilities
{
    None = 0,
    CallSessions = 1,
    CallAudioTap = 2,
    SharedVoicemail = 4
}

public sealed record AccountAdapterRequirements(AccountAdapterCapabilities Capabilities);
