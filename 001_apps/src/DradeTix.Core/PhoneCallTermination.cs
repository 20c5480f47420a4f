/*
 * Names the ways a phone call can end.
 */
namespace DradeTix.Core;

public enum PhoneCallTermination
{
    AlreadyEnded,
    Declined,
    Cancelled,
    Ended
}
