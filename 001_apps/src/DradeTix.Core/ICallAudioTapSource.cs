/*
 * Raises an event whenever a call audio frame becomes available.
 */
namespace DradeTix.Core;

public interface ICallAudioTapSource
{
    event Action<CallAudioFrame> AudioFrameAvailable;
}
