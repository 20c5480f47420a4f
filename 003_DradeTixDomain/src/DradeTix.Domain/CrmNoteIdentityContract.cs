/*
 * Result records for CRM note saving: one reports local persistence, CRM sync status and receipt
 * details; the other reports identity-version and payload-hash capture.
 */
namespace DradeTix.Domain;

public sealed record CrmNoteSyncResult(
    bool LocalPersisted,
    bool CrmSynced,
    string Status,
    string Reason,
    string OperationKey,
    string? ReceiptId = null,
    string? ReceiptPath = null,
    DateTimeOffset? ReceiptAt = null,
    bool ExistingReceipt = false,
    string? PayloadSha256 = null);

public sealed record CrmNoteIdentityCapture(
    bool Captured,
    string Reason,
    string? IdentityVersion = null,
    string? PayloadSha256 = null);
