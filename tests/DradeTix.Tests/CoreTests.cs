/*
 * Tests the offline account connection registry. Accounts are added, connected through a factory
 * that receives the connection token, and then disconnected or shut down, with each resource
 * disposed once. The tests pin the codes for unknown, duplicate, stale and unconnected accounts
 * and the rule of one call or microphone sample at a time. They also check that reconnecting
 * retires the old token, that factory and dispose failures reach the caller, and how shared
 * voicemail is validated.
 */
using DradeTix.Core;

namespace DradeTix.Tests;

public class CoreTests
{
    /// <summary>
    /// Requires only call sessions, which Offered covers, so connections made with these pass the
    /// capability check.
    /// </summary>
    static readonly AccountAdapterRequirements NeedsCalls = new(AccountAdapterCapabilities.CallSessions);
    const AccountAdapterCapabilities Offered = AccountAdapterCapabilities.CallSessions | AccountAdapterCapabilities.CallAudioTap;

    /// <summary>
    /// Counts its disposals and records the token the factory received. A given failure is returned
    /// from each dispose.
    /// </summary>
    sealed class Resource(Exception? failure = null) : IAsyncDisposable
    {
        public int Disposed;
        public AccountConnectionToken? Token;

        public ValueTask DisposeAsync()
        {
            Disposed++;
            return failure is null ? ValueTask.CompletedTask : ValueTask.FromException(failure);
        }
    }

    /// <summary>
    /// Stores the token on the resource so a test can later invoke with it. The revision defaults
    /// to 1.
    /// </summary>
    static Task<bool> Connect(OfflineAccountConnectionRegistry registry, string id, Resource resource, long revision = 1) =>
        registry.PrepareConnectionAsync(id, revision, NeedsCalls, Offered, (token, _) =>
        {
            resource.Token = token;
            return Task.FromResult<IAsyncDisposable?>(resource);
        });

    static string Code(Action action) => Assert.Throws<InvalidOperationException>(action).Message;

    [Fact]
    public async Task RegistryConnectsAccountsReservesACallAndClosesResources()
    {
        var registry = new OfflineAccountConnectionRegistry();
        registry.AddAccount("sales");
        registry.AddAccount("support");
        Resource sales = new(), support = new();

        Assert.True(await Connect(registry, "sales", sales));
        Assert.True(await Connect(registry, "support", support));
        Assert.True(registry.IsConnected("support"));
        // Sales, added and connected first, is the default until another account is selected
        // explicitly.
        Assert.Equal("sales", registry.DefaultAccountId);

        // With no account named, the call goes to the default account, and releasing it a second
        // time returns false.
        var call = registry.ReserveCall();
        Assert.Equal("sales", call.AccountId);
        Assert.True(registry.ReleaseCall(call));
        Assert.False(registry.ReleaseCall(call));

        registry.SelectDefaultExplicitly("support");
        Assert.Equal("support", registry.DefaultAccountId);
        var ran = false;
        Assert.True(registry.TryInvokeCurrent(support.Token!, () => ran = true));
        Assert.True(ran);

        // Disconnecting one account disposes only its resource. Shutdown disposes the rest, and
        // afterwards the registry refuses new accounts.
        await registry.DisconnectAsync("sales");
        Assert.Equal((1, 0), (sales.Disposed, support.Disposed));
        Assert.False(registry.IsConnected("sales"));
        await registry.ShutdownAsync();
        Assert.Equal((1, 1), (sales.Disposed, support.Disposed));
        Assert.Equal("ACCOUNT_REGISTRY_STOPPED", Code(() => registry.AddAccount("late")));
    }

    [Fact]
    public async Task ConnectionsRefuseMissingCapabilitiesStaleRevisionsAndAccountsNotConnected()
    {
        var registry = new OfflineAccountConnectionRegistry();
        registry.AddAccount("sales");
        registry.AddAccount("support");
        Assert.Equal("ACCOUNT_ALREADY_ADDED", Code(() => registry.AddAccount("sales")));
        Assert.Equal("ACCOUNT_ADAPTER_CAPABILITY_MISSING", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            registry.PrepareConnectionAsync("sales", 1, new(AccountAdapterCapabilities.SharedVoicemail), Offered,
                (_, _) => Task.FromResult<IAsyncDisposable?>(null)))).Message);
        Assert.Equal("ACCOUNT_UNKNOWN", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Connect(registry, "nobody", new()))).Message);

        // Asking for revision 1 after revision 2 is refused as stale and leaves the revision 2
        // connection in place.
        Assert.True(await Connect(registry, "sales", new(), revision: 2));
        Assert.Equal("ACCOUNT_REVISION_STALE", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Connect(registry, "sales", new(), revision: 1))).Message);
        Assert.True(registry.IsConnected("sales"));
        Assert.Equal("ACCOUNT_NOT_CONNECTED", Code(() => registry.ReserveCall("support")));
        Assert.Equal("ACCOUNT_NOT_CONNECTED", Code(() => registry.SelectDefaultExplicitly("support")));
    }

    [Fact]
    public async Task OneCallOrMicrophoneSampleAtATime()
    {
        var registry = new OfflineAccountConnectionRegistry();
        registry.AddAccount("sales");
        await Connect(registry, "sales", new());

        // A reserved call blocks both a sample and a second call. Once the call is released, a
        // sample in turn blocks calls.
        var call = registry.ReserveCall("sales");
        Assert.Equal("CALL_ALREADY_ACTIVE", Code(() => registry.ReserveSample()));
        Assert.Equal("CALL_ALREADY_ACTIVE", Code(() => registry.ReserveCall("sales")));
        registry.ReleaseCall(call);
        var sample = registry.ReserveSample();
        Assert.Equal("MICROPHONE_SAMPLE_ACTIVE", Code(() => registry.ReserveCall("sales")));
        Assert.True(registry.ReleaseSample(sample));
        Assert.False(registry.ReleaseSample(sample));
    }

    [Fact]
    public async Task ReconnectClosesThePreviousResourceAndRetiresItsToken()
    {
        var registry = new OfflineAccountConnectionRegistry();
        registry.AddAccount("sales");
        Resource first = new(), second = new();
        await Connect(registry, "sales", first);
        await Connect(registry, "sales", second);

        // The second connect disposed the first resource, and the first token no longer runs
        // callbacks.
        Assert.Equal((1, 0), (first.Disposed, second.Disposed));
        Assert.False(registry.TryInvokeCurrent(first.Token!, () => Assert.Fail("stale token ran")));
        Assert.True(registry.TryInvokeCurrent(second.Token!, () => { }));
    }

    [Fact]
    public async Task FactoryAndDisposeFailuresReachTheCaller()
    {
        var registry = new OfflineAccountConnectionRegistry();
        registry.AddAccount("sales");
        // A factory that throws passes its own exception through and leaves the account not
        // connected.
        var refused = await Assert.ThrowsAsync<IOException>(() => registry.PrepareConnectionAsync("sales", 1, NeedsCalls, Offered,
            (_, _) => Task.FromException<IAsyncDisposable?>(new IOException("ADAPTER_OFFLINE"))));
        Assert.Equal("ADAPTER_OFFLINE", refused.Message);
        Assert.False(registry.IsConnected("sales"));
        Assert.Equal("ACCOUNT_NOT_CONNECTED", Code(() => registry.ReserveCall("sales")));

        var failure = new IOException("DISPOSE_FAILED");
        await Connect(registry, "sales", new(failure));
        // A dispose failure surfaces from DisconnectAsync as an AggregateException holding exactly
        // that exception.
        var error = await Assert.ThrowsAsync<AggregateException>(() => registry.DisconnectAsync("sales"));
        Assert.Same(failure, Assert.Single(error.InnerExceptions));
    }

    /// <summary>
    /// Builds a message for the sales account in the given mailbox, received an hour ago, with a
    /// 64-character string field.
    /// </summary>
    static SharedVoicemailMessage Message(string id, string mailbox = "front-desk") =>
        new("sales", mailbox, id, "+39 06 1234 5678", DateTimeOffset.UtcNow.AddHours(-1), 30, new string('a', 64), true);

    [Fact]
    public async Task SharedVoicemailIsValidatedAndRefusedUntilConnected()
    {
        // Distinct ids pass. A duplicate id or a message from another mailbox gives
        // VOICEMAIL_MESSAGE_INVALID, while a snapshot for another mailbox than requested gives
        // VOICEMAIL_AUTHORITY_MISMATCH.
        SharedVoicemailValidation.Validate(new("sales", "front-desk", "r1", [Message("m1"), Message("m2")]), "sales", "front-desk");
        Assert.Equal("VOICEMAIL_MESSAGE_INVALID", Assert.Throws<InvalidDataException>(() => SharedVoicemailValidation.Validate(
            new("sales", "front-desk", "r1", [Message("m1"), Message("m1")]), "sales", "front-desk")).Message);
        Assert.Equal("VOICEMAIL_MESSAGE_INVALID", Assert.Throws<InvalidDataException>(() => SharedVoicemailValidation.Validate(
            new("sales", "front-desk", "r1", [Message("m1", "billing")]), "sales", "front-desk")).Message);
        Assert.Equal("VOICEMAIL_AUTHORITY_MISMATCH", Assert.Throws<InvalidDataException>(() => SharedVoicemailValidation.Validate(
            new("sales", "billing", "r1", []), "sales", "front-desk")).Message);

        // Without configuration, both reading the mailbox and reading audio throw the
        // not-connected code.
        var adapter = new UnconfiguredVoicemailAdapter();
        Assert.Equal("SHARED_VOICEMAIL_NOT_CONNECTED", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            adapter.ReadAsync("sales", "front-desk", CancellationToken.None))).Message);
        Assert.Equal("SHARED_VOICEMAIL_NOT_CONNECTED", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            adapter.ReadAudioAsync(Message("m1"), CancellationToken.None))).Message);
    }
}
