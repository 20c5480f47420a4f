// Syncs one call note into the CRM authority as the dialer does.
// Arguments: CRM base address, data folder, account id, account name, phone, note text.
using DradeTix.CrmBridge;
using DradeTix.Domain;
using DradeTix.Infrastructure;

if (args.Length != 6)
{
    Console.Error.WriteLine("usage: NoteSync <crm-base-address> <data-folder> <account-id> <account-name> <phone> <note>");
    return 2;
}

var paths = new DialerDataPaths(args[1], args[0]);
using var authority = new CrmDeltaAuthorityClient(paths);
var queue = new CrmReviewQueue(paths, new CrmNoteSyncBridge(authority));
var account = new CrmMatchCandidate(args[2], args[3], args[3], null, 1.0);
var note = new QueuedCrmNote(
    args[3], args[2], args[4], args[5], DateTime.UtcNow,
    new CrmMatchResult(CrmMatchState.Matched, account, [account]),
    CallRelationId: Guid.NewGuid().ToString("N"));

var result = await queue.QueueNoteAsync(await queue.BindCurrentIdentityAsync(note));
Console.WriteLine($"Status: {result.Status}");
Console.WriteLine($"Reason: {result.Reason}");
Console.WriteLine($"ReceiptId: {result.ReceiptId}");
return 0;
