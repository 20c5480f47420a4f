/*
 * Contract for a CRM authority that reads renewal rows by account id, looks up delta receipts by
 * operation key and submits renewal-note deltas.
 */
using System.Text.Json.Nodes;
using DradeTix.Infrastructure;

namespace DradeTix.CrmBridge;
public interface ICrmDeltaAuthority
{
    Task<IReadOnlyList<JsonObject>> LoadRenewalsByExactIdAsync(string accountId, CancellationToken cancellationToken = default);
    Task<CrmDeltaReceipt?> GetReceiptAsync(string operationKey, string expectedPayloadSha256, CancellationToken cancellationToken = default);
    Task<CrmDeltaReceipt> QueueRenewalNoteDeltaAsync(CrmDeltaSubmission submission, CancellationToken cancellationToken = default);
}
