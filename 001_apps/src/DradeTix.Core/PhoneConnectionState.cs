/*
 * Names the phone connection states: disconnected, connecting or connected.
 */
namespace DradeTix.Core;

public enum PhoneConnectionState
{
    Disconnected,
    Connecting,
    Connected
}
