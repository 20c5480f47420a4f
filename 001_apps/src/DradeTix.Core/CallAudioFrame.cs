/*
 * One chunk of raw PCM audio bytes, tagged with its direction in the call.
 */
namespace DradeTix.Core;

public sealed record CallAudioFrame(CallAudioDirection Direction, byte[] Pcm);
