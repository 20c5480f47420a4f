/*
 * Marks whether call audio is outbound or inbound.
 */
namespace DradeTix.Core;

public enum CallAudioDirection
{
    Outbound,
    Inbound
}
