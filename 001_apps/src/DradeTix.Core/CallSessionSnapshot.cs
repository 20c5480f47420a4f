/*
 * Immutable view that pairs a contact with its current call and recording states.
 */
using DradeTix.Domain;

namespace DradeTix.Core;

public sealed record CallSessionSnapshot(
    ContactRecord Contact,
    PhoneCallState CallState,
    CallRecordingState RecordingState);
