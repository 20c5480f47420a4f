/*
 * Immutable receipt carrying its id, queue file path, time, durability and reuse flags, and
 * optional payload hash and operation key.
 */
namespace DradeTix.Infrastructure;

public sealed record CrmDeltaReceipt(
    bool Durable,
    string ReceiptId,
    string QueuePath,
    DateTimeOffset ReceivedAt,
    bool Existing,
    string? PayloadSha256,
    string? OperationKey);
