/*
 * Names the recording states of a call, from idle through saved.
 */
namespace DradeTix.Core;

public enum CallRecordingState
{
    Idle,
    ConsentRequired,
    Active,
    Paused,
    Disabled,
    Failed,
    Incomplete,
    Saved
}
