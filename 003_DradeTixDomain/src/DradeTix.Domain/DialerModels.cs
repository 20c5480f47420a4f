/*
 * Declares enumerations for the dialer workspace's call and screen states and for how far a phone
 * number has been matched to a CRM contact.
 */
namespace DradeTix.Domain;

public enum DialerWorkspaceState
{
    Ready,
    DialPadOpen,
    ContactSelected,
    Dialing,
    Ringing,
    Connected,
    Recording,
    Ended,
    PostCallReview,
    RecentLog,
    CrmMatchNeeded,
}

public enum CrmMatchState
{
    Unmatched,
    MatchNeeded,
    Matched,
}
