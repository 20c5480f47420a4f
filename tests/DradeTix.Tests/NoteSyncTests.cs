/*
 * Exercises CRM note sync end to end against a separately launched CRM authority process. Each
 * test builds a review queue over its own temp data directory, binds a note to the account's
 * current identity, queues it, and checks the returned status and reason, the local notes file and
 * the CRM's boot view. One server process serves every test in the class through IClassFixture,
 * while each test instance keeps its own local paths. Binding has to come before queuing, because
 * the stale case depends on what identity was bound.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DradeTix.CrmBridge;
using DradeTix.Domain;
using DradeTix.Infrastructure;

namespace DradeTix.Tests;

/// <summary>Runs the CRM authority stand-in from stubs/ on a free 127.0.0.1 port for the note sync tests.</summary>
public sealed class CrmAuthorityServer : IDisposable
{
    readonly Process _process;
    /// <summary>
    /// The port is chosen once, and the same URI is passed to the process and used by every test.
    /// </summary>
    public string BaseUri { get; } = $"http://127.0.0.1:{FreePort()}/";

    public CrmAuthorityServer()
    {
        var bin = AppContext.BaseDirectory;
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(bin, "CrmAuthority.dll"), Path.Combine(bin, "renewals.json"), "--urls", BaseUri,
                "--queue", Directory.CreateTempSubdirectory().FullName, "--Logging:LogLevel:Default=Warning" }
        })!;
        using var http = new HttpClient();
        // Polls the root every 100 ms and returns on the first success. After 300 attempts, or
        // once the process has exited, the exception filter is false and the failure escapes the
        // constructor.
        for (var attempt = 0; ; attempt++)
        {
            try { http.GetAsync(BaseUri).Result.EnsureSuccessStatusCode(); return; }
            catch when (attempt < 300 && !_process.HasExited) { Thread.Sleep(100); }
        }
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port. The port is read back and then released
        // so the server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Kills the whole process tree so nothing started by the dotnet host outlives the test class.
    /// </summary>
    public void Dispose() => _process.Kill(entireProcessTree: true);
}

public class NoteSyncTests(CrmAuthorityServer crm) : IClassFixture<CrmAuthorityServer>
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own notes directory, yet all of
    /// them point at the shared server.
    /// </summary>
    readonly DialerDataPaths _paths = new(Directory.CreateTempSubdirectory().FullName, crm.BaseUri);

    /// <summary>
    /// The queue, bridge and client are all built from the same paths, so a queue built with other
    /// paths talks to another URI.
    /// </summary>
    static CrmReviewQueue Queue(DialerDataPaths paths) =>
        new(paths, new CrmNoteSyncBridge(new CrmDeltaAuthorityClient(paths)));

    static QueuedCrmNote Note(string text, string accountName = "Hotel Bellavista")
    {
        // The candidate, with score 1.0, is both the chosen match and the only candidate, so the
        // note starts Matched to REN-1001.
        var account = new CrmMatchCandidate("REN-1001", accountName, null, null, 1.0);
        return new(accountName, "REN-1001", "+39 06 1234 5678", text, DateTime.UtcNow,
            new CrmMatchResult(CrmMatchState.Matched, account, [account]),
            ContactId: "CON-1001-1", CallRelationId: Guid.NewGuid().ToString("N"));
    }

    async Task<JsonObject> CrmRow()
    {
        using var http = new HttpClient();
        // Single throws if REN-1001 is missing from the renewals view or appears twice.
        var boot = JsonNode.Parse(await http.GetStringAsync(crm.BaseUri + "api/crm-boot?view=renewals"))!;
        return boot["renewals"]!.AsArray().Single(row => row!["id"]!.GetValue<string>() == "REN-1001")!.AsObject();
    }

    [Fact]
    public async Task BoundNoteIsSyncedWithADurableReceipt()
    {
        var queue = Queue(_paths);
        var note = await queue.BindCurrentIdentityAsync(Note("Renewal agreed for 2027"));
        var result = await queue.QueueNoteAsync(note);

        Assert.Equal(("synced", "CRM_RECEIPT_DURABLE", false), (result.Status, result.Reason, result.ExistingReceipt));
        Assert.StartsWith("CRM-DELTA-", result.ReceiptId);
        Assert.True(File.Exists(result.ReceiptPath));
        var stored = JsonNode.Parse(await File.ReadAllTextAsync(_paths.CrmNotesPath))![0]!;
        Assert.Equal(("synced", result.ReceiptId), (stored["syncStatus"]!.GetValue<string>(), stored["crmReceiptId"]!.GetValue<string>()));

        var row = await CrmRow();
        // The CRM note is found by an idempotency key equal to the note's OperationKey, and the
        // timeline check then links it by note id.
        var crmNote = row["notes"]!.AsArray().Single(item => item!["idempotencyKey"]!.GetValue<string>() == note.OperationKey)!;
        Assert.Equal("Renewal agreed for 2027", crmNote["text"]!.GetValue<string>());
        Assert.Contains(row["timeline"]!.AsArray(), item => item!["noteId"]!.GetValue<string>() == crmNote["id"]!.GetValue<string>());

        // Queuing the same bound note again reports the existing receipt with the same id instead
        // of syncing again.
        var again = await queue.QueueNoteAsync(note);
        Assert.Equal(("synced", "CRM_RECEIPT_ALREADY_DURABLE", true, result.ReceiptId),
            (again.Status, again.Reason, again.ExistingReceipt, again.ReceiptId));
    }

    [Fact]
    public async Task NoteBoundBeforeTheRowChangedIsStale()
    {
        var queue = Queue(_paths);
        // Both notes bind the same row state before either is sent. Syncing the first changes the
        // row, so the second is stale.
        var first = await queue.BindCurrentIdentityAsync(Note("First note"));
        var second = await queue.BindCurrentIdentityAsync(Note("Second note"));
        Assert.Equal("synced", (await queue.QueueNoteAsync(first)).Status);

        var stale = await queue.QueueNoteAsync(second);
        Assert.Equal(("review_required", "IDENTITY_STALE"), (stale.Status, stale.Reason));
    }

    [Fact]
    public async Task DifferentAccountNameIsRefused()
    {
        var queue = Queue(_paths);
        // The note's account name differs from the CRM row's, so it is held for review instead of
        // synced.
        var result = await queue.QueueNoteAsync(await queue.BindCurrentIdentityAsync(Note("Wrong hotel", "Hotel Bella")));
        Assert.Equal(("review_required", "IDENTITY_ACCOUNT_NAME_MISMATCH"), (result.Status, result.Reason));
    }

    [Fact]
    public async Task NoteQueuedWhileTheCrmIsUnreachableIsRecoveredLater()
    {
        var note = await Queue(_paths).BindCurrentIdentityAsync(Note("Call back after the holidays"));
        // Same data directory, but a freshly freed port with no listener, so the CRM cannot be
        // reached.
        var offline = new DialerDataPaths(Path.GetDirectoryName(_paths.CrmNotesPath)!, $"http://127.0.0.1:{CrmAuthorityServer.FreePort()}/");

        var kept = await Queue(offline).QueueNoteAsync(note);
        Assert.Equal(("review_required", "CRM_AUTHORITY_UNAVAILABLE"), (kept.Status, kept.Reason));
        // The reason is written to the shared notes file, which lets a later queue on the original
        // URI find the note and retry it.
        Assert.Contains("CRM_AUTHORITY_UNAVAILABLE", await File.ReadAllTextAsync(_paths.CrmNotesPath));

        var recovered = Assert.Single(await Queue(_paths).RecoverPendingNotesAsync());
        Assert.Equal(("synced", "CRM_RECEIPT_DURABLE"), (recovered.Status, recovered.Reason));
    }
}
