/*
 * Tracks one current connection attempt per account alongside an AccountCallCoordinator model,
 * plus a set of older attempts that are still closing. All shared state is guarded by _sync, and
 * slow work such as preparing or closing adapters runs outside the lock, so ownership is checked
 * again afterwards. PrepareConnectionAsync replaces the account's current attempt, waits for older
 * attempts to close, then installs the new lease only if its attempt is still current.
 * DisconnectAsync and ShutdownAsync retire attempts through CloseAttemptAsync, which runs once per
 * attempt and gathers every cleanup error. After shutdown begins, every call that goes through
 * RequireRunning throws ACCOUNT_REGISTRY_STOPPED.
 */
using DradeTix.Domain;

namespace DradeTix.Core;

public sealed class OfflineAccountConnectionRegistry
{
    private readonly object _sync = new();
    private readonly AccountCallCoordinator _model = new();
    private readonly Dictionary<string, Attempt> _accounts =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Holds attempts that have left _accounts but are not fully closed; while it is non-empty,
    /// ReserveSample refuses.
    /// </summary>
    private readonly HashSet<Attempt> _retiring = [];
    /// <summary>
    /// Set by the first ShutdownAsync call; a non-null value means the registry is stopped, and its
    /// task completes when every attempt has closed.
    /// </summary>
    private TaskCompletionSource? _shutdown;

    /// <summary>
    /// Stop is linked to the caller's token, so either the caller or the registry can cancel the
    /// attempt. Done completes when PrepareConnectionAsync's finally block has run, and Closing is
    /// the close task shared by all closers.
    /// </summary>
    private sealed class Attempt(
        AccountConnectionToken token,
        CancellationToken cancellation)
    {
        public AccountConnectionToken Token { get; } = token;
        public CancellationTokenSource Stop { get; } =
            CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        public AccountAdapterLifecycle? Lease;
        public TaskCompletionSource Done { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource? Closing;
        public List<Exception> CleanupErrors { get; } = [];
    }

    /// <summary>
    /// Records a disposal failure into the owning attempt's CleanupErrors before rethrowing it, so
    /// CloseAttemptAsync can report it even if a caller higher up swallows it.
    /// </summary>
    private sealed class ObservedResource(
        IAsyncDisposable resource,
        Action<Exception> record) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            try { await resource.DisposeAsync().ConfigureAwait(false); }
            catch (Exception error) { record(error); throw; }
        }
    }

    public string DefaultAccountId
    {
        get { lock (_sync) return _model.DefaultAccountId; }
    }

    public void AddAccount(string accountId)
    {
        lock (_sync)
        {
            RequireRunning();
            _model.AddAccount(accountId);
        }
    }

    public bool IsConnected(string accountId)
    {
        lock (_sync)
            return _shutdown is null && Ready(accountId);
    }

    /// <summary>
    /// The account counts as ready only if the model says Connected and a lease is installed whose
    /// cancellation has not been requested.
    /// </summary>
    private bool Ready(string id) =>
        _model.State(id) == AccountRegistrationState.Connected &&
        _accounts.TryGetValue(id, out var a) && a.Lease is not null &&
        !a.Lease.Cancellation.IsCancellationRequested;

    public async Task<bool> PrepareConnectionAsync(
        string accountId,
        long revision,
        AccountAdapterRequirements requirements,
        AccountAdapterCapabilities capabilities,
        Func<AccountConnectionToken, CancellationToken, Task<IAsyncDisposable?>>
            factory,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(factory);
        AccountAdapterLifecycle.RequireCapabilities(requirements, capabilities);
        AccountConnectionToken accepted;
        Attempt owner;
        Attempt[] expired = [];
        lock (_sync)
        {
            RequireRunning();
            accepted = _model.BeginConnection(accountId, revision);
            // Attempts for this account that are still retiring are awaited as well, so the new
            // adapter never overlaps an old one; Distinct drops the previous attempt if it was
            // already retiring.
            var all = _retiring.Where(a => a.Token.AccountId == accountId).ToList();
            if (_accounts.TryGetValue(accountId, out var previous))
            {
                all.Add(previous);
                _retiring.Add(previous);
            }
            expired = all.Distinct().ToArray();
            // The new owner is installed before any await, so an earlier PrepareConnectionAsync
            // for the same account fails its IsOwner check.
            _accounts[accountId] = owner = new(accepted, cancellation);
        }
        AccountAdapterLifecycle? active = null;
        try
        {
            // CloseAttemptAsync cancels each old attempt's Stop token and waits for its Done, so
            // the old preparations settle first.
            await Task.WhenAll(expired.Select(CloseAttemptAsync)).ConfigureAwait(false);
            active = await AccountAdapterLifecycle.PrepareAsync(
                accepted,
                requirements,
                capabilities,
                (token, stop) => Open(token, stop),
                owner.Stop.Token).ConfigureAwait(false);
            lock (_sync)
            {
                // Conditions are checked again under the lock: shutdown, replacement, cancellation
                // or a rejection by the model returns false, and the finally block closes the
                // unused lease.
                if (_shutdown is null && IsOwner(owner) &&
                    !owner.Stop.IsCancellationRequested &&
                    _model.CompleteConnection(accepted, true))
                {
                    owner.Lease = active;
                    // Clearing the local hands ownership of the lease to the attempt, so the
                    // finally block does not close it.
                    active = null;
                    return true;
                }
            }
            return false;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported to the model only while this attempt is still current and
            // is turned into false rather than rethrown.
            FailIfCurrent(owner);
            return false;
        }
        catch
        {
            FailIfCurrent(owner);
            throw;
        }
        finally
        {
            // Done is set even when closing throws, so a CloseAttemptAsync waiting on it is never
            // stuck.
            try { if (active is not null) await active.CloseAsync().ConfigureAwait(false); }
            catch (Exception error)
            { lock (_sync) owner.CleanupErrors.Add(error); throw; }
            finally { owner.Done.TrySetResult(); }
        }

        async Task<IAsyncDisposable?> Open(
            AccountConnectionToken token,
            CancellationToken stop)
        {
            var resource = await factory(token, stop).ConfigureAwait(false);
            if (resource is null) return null;
            return new ObservedResource(resource, error =>
            {
                lock (_sync) owner.CleanupErrors.Add(error);
            });
        }
    }

    public AccountCallToken ReserveCall(string? accountId = null)
    {
        lock (_sync)
        {
            RequireRunning();
            var id = accountId ?? _model.DefaultAccountId;
            if (!Ready(id)) throw new InvalidOperationException("ACCOUNT_NOT_CONNECTED");
            return _model.ReserveCall(id);
        }
    }

    public bool ReleaseCall(AccountCallToken token)
    {
        lock (_sync) return _model.ReleaseCall(token);
    }

    public AccountMicrophoneSampleToken ReserveSample()
    {
        lock (_sync)
        {
            RequireRunning();
            // A sample cannot be reserved while any attempt is still being closed.
            if (_retiring.Count != 0)
                throw new InvalidOperationException("ACCOUNT_RESOURCE_RETIRING");
            return _model.ReserveMicrophoneSample();
        }
    }

    public bool ReleaseSample(AccountMicrophoneSampleToken token)
    {
        lock (_sync) return _model.ReleaseMicrophoneSample(token);
    }

    public void SelectDefaultExplicitly(string id)
    {
        lock (_sync)
        {
            RequireRunning();
            if (!Ready(id)) throw new InvalidOperationException("ACCOUNT_NOT_CONNECTED");
            _model.SelectDefaultExplicitly(id);
        }
    }

    /// <summary>
    /// The token must equal the current attempt's token exactly, so callbacks from a replaced
    /// attempt are ignored.
    /// </summary>
    public bool TryInvokeCurrent(AccountConnectionToken token, Action callback)
    {
        lock (_sync)
            return _shutdown is null && _accounts.TryGetValue(
                token.AccountId, out var a) && a.Token == token &&
                a.Lease?.TryInvokeCurrent(token, callback) == true;
    }

    public async Task DisconnectAsync(string accountId)
    {
        Attempt? target;
        lock (_sync)
        {
            RequireRunning();
            // The attempt moves to _retiring in the same lock, so ReserveSample sees it before the
            // close begins.
            _model.DisconnectAccount(accountId);
            _accounts.Remove(accountId, out target);
            if (target is not null) _retiring.Add(target);
        }
        if (target is not null) await CloseAttemptAsync(target).ConfigureAwait(false);
    }

    public async Task ShutdownAsync()
    {
        Attempt[] all = [];
        TaskCompletionSource done;
        bool first;
        lock (_sync)
        {
            // Only the first caller collects and closes the attempts; later callers wait on the
            // same task.
            first = _shutdown is null;
            if (first)
            {
                _model.StopWhenIdle();
                all = [.. _accounts.Values.Concat(_retiring).Distinct()];
                _accounts.Clear();
            }
            done = _shutdown ??= new(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
        if (first)
        {
            var cleanup = Task.WhenAll(all.Select(CloseAttemptAsync));
            try { await cleanup.ConfigureAwait(false); done.TrySetResult(); }
            catch (Exception error) { done.TrySetException(cleanup.Exception ?? error); }
        }
        await done.Task.ConfigureAwait(false);
    }

    private bool IsOwner(Attempt owner)
    {
        return _accounts.TryGetValue(owner.Token.AccountId, out var current) &&
               ReferenceEquals(owner, current);
    }

    private void FailIfCurrent(Attempt owner)
    {
        lock (_sync)
        {
            if (IsOwner(owner))
                _model.CompleteConnection(owner.Token, false);
        }
    }

    private void RequireRunning()
    {
        if (_shutdown is not null) throw new InvalidOperationException("ACCOUNT_REGISTRY_STOPPED");
    }

    private async Task CloseAttemptAsync(Attempt owner)
    {
        bool first;
        TaskCompletionSource done;
        lock (_sync)
        {
            // Closing is created only once, so concurrent closers share a single run and its
            // outcome.
            first = owner.Closing is null;
            done = owner.Closing ??= new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            if (first) _retiring.Add(owner);
        }
        if (first)
        {
            var errors = new List<Exception>();
            try { owner.Stop.Cancel(); } catch (Exception error) { errors.Add(error); }
            // Waiting for Done makes sure Lease is settled before deciding whether it needs
            // closing.
            try { await owner.Done.Task.ConfigureAwait(false); }
            catch (Exception error) { errors.Add(error); }
            try
            {
                if (owner.Lease is not null)
                    await owner.Lease.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception error) { errors.Add(error); }
            finally { owner.Stop.Dispose(); }
            lock (_sync)
            {
                errors.AddRange(owner.CleanupErrors);
                // Nested aggregates are flattened, and an exception object reached by two paths is
                // kept only once.
                var observed = errors
                    .SelectMany(error => error is AggregateException aggregate
                        ? aggregate.Flatten().InnerExceptions.AsEnumerable()
                        : new[] { error })
                    .Distinct(ReferenceEqualityComparer.Instance)
                    .Cast<Exception>().ToArray();
                if (observed.Length == 0) done.TrySetResult();
                else done.TrySetException(new AggregateException(observed));
                // The attempt leaves _retiring only after its outcome is published, which unblocks
                // ReserveSample.
                _retiring.Remove(owner);
            }
        }
        await done.Task.ConfigureAwait(false);
    }
}
