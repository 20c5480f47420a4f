/*
 * Names the stages of a phone call from idle to disconnecting.
 */
namespace DradeTix.Core;

public enum PhoneCallState
{
    Idle,
    Dialing,
    Ringing,
    Connected,
    Disconnecting
}
