/*
 * Starts a call session for a contact and ends it, returning snapshots.
 */
using DradeTix.Domain;

namespace DradeTix.Core;

public interface ICallSessionService
{
    CallSessionSnapshot StartCallSession(ContactRecord contact);

    CallSessionSnapshot EndCallSession();
}
