/*
 * Names the registration states of an account, ending connected or failed.
 */
namespace DradeTix.Core;

public enum AccountRegistrationState
{
    Disconnected,
    Connecting,
    Connected,
    Failed
}
