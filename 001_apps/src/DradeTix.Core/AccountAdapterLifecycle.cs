/*
 * Holds one adapter connection while it stays current. PrepareAsync checks that the offered
 * capabilities cover every required one, opens the resource through the caller's factory, and
 * wraps it with a cancellation source linked to the caller's token. TryInvokeCurrent runs a
 * callback only while the given token equals the lease's token and the lease has not been stopped.
 * CloseAsync cancels, disposes the source and then disposes the resource.
 */
namespace DradeTix.Core;

/// <summary>One adapter connection's lease: its token, its resource and its cancellation.</summary>
public sealed class AccountAdapterLifecycle
{
    private readonly AccountConnectionToken _token;
    private readonly IAsyncDisposable? _resource;
    private readonly CancellationTokenSource _stop;
    /// <summary>
    /// The first CloseAsync sets this to 1, so later or concurrent calls return without cancelling
    /// or disposing again.
    /// </summary>
    private int _closed;

    private AccountAdapterLifecycle(
        AccountConnectionToken token,
        IAsyncDisposable? resource,
        CancellationToken cancellation)
    {
        _token = token;
        _resource = resource;
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        Cancellation = _stop.Token;
    }

    public CancellationToken Cancellation { get; }

    public static void RequireCapabilities(
        AccountAdapterRequirements requirements,
        AccountAdapterCapabilities capabilities)
    {
        // A required flag that is missing from the offered set survives the mask. Requiring
        // CallSessions against CallSessions|CallAudioTap gives zero and passes, while requiring
        // SharedVoicemail gives nonzero and throws.
        if ((requirements.Capabilities & ~capabilities) != 0)
            throw new InvalidOperationException("ACCOUNT_ADAPTER_CAPABILITY_MISSING");
    }

    public static async Task<AccountAdapterLifecycle> PrepareAsync(
        AccountConnectionToken token,
        AccountAdapterRequirements requirements,
        AccountAdapterCapabilities capabilities,
        Func<AccountConnectionToken, CancellationToken, Task<IAsyncDisposable?>> open,
        CancellationToken cancellationToken)
    {
        RequireCapabilities(requirements, capabilities);
        cancellationToken.ThrowIfCancellationRequested();
        var lease = new AccountAdapterLifecycle(
            token,
            await open(token, cancellationToken).ConfigureAwait(false),
            cancellationToken);
        // A cancellation that arrives while open is running still leaves a resource opened, so the
        // lease is closed here before throwing rather than returned.
        if (cancellationToken.IsCancellationRequested)
        {
            await lease.CloseAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
        }
        return lease;
    }

    public async Task CloseAsync()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _stop.Cancel();
        _stop.Dispose();
        if (_resource is not null) await _resource.DisposeAsync().ConfigureAwait(false);
    }

    public bool TryInvokeCurrent(AccountConnectionToken token, Action callback)
    {
        if (token != _token || _stop.IsCancellationRequested) return false;
        callback();
        return true;
    }
}
