/*
 * Tracks each added account's connection state and guards two mutually exclusive reservations, a
 * call or a microphone sample, of which at most one exists at a time. A connection starts with
 * BeginConnection, which issues a token, and ends with CompleteConnection, which takes effect only
 * for that same token while the account is still Connecting. A later BeginConnection or
 * DisconnectAccount replaces or clears the stored token, so older tokens stop working. Every token
 * takes the next value of one shared sequence counter, so tokens issued at different times never
 * compare equal. After StopWhenIdle, new connections and reservations throw, while completions,
 * disconnects and releases still work.
 */
namespace DradeTix.Core;

/// <summary>Account states, connection tokens and the single call or microphone sample; callers hold the lock.</summary>
public sealed class AccountCallCoordinator
{
    private sealed class Account
    {
        public AccountRegistrationState State = AccountRegistrationState.Disconnected;
        public long? HighestRevision;
        public AccountConnectionToken? Token;
    }

    private readonly Dictionary<string, Account> _accounts = new(StringComparer.Ordinal);
    private string? _firstAccountId;
    private string? _explicitDefaultId;
    private long _sequence;
    private AccountCallToken? _call;
    private AccountMicrophoneSampleToken? _sample;
    private bool _stopped;

    /// <summary>
    /// An explicit choice wins; otherwise the first account ever added is the default; with no
    /// accounts the result is an empty string.
    /// </summary>
    public string DefaultAccountId => _explicitDefaultId ?? _firstAccountId ?? "";

    public void AddAccount(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("ACCOUNT_ID_REQUIRED");
        if (!_accounts.TryAdd(id, new Account()))
            throw new InvalidOperationException("ACCOUNT_ALREADY_ADDED");
        // Only the first successful add sets the fallback default, because a duplicate id has
        // already thrown above.
        _firstAccountId ??= id;
    }

    public AccountRegistrationState State(string id) =>
        _accounts.TryGetValue(id, out var account) ? account.State : AccountRegistrationState.Disconnected;

    public AccountConnectionToken BeginConnection(string id, long revision)
    {
        RequireRunning();
        var account = Require(id);
        // HighestRevision starts null, and comparing with null is false, so the first connection
        // accepts any revision. With 5 stored, revision 4 throws, while 5 or 6 is accepted.
        if (revision < account.HighestRevision)
            throw new InvalidOperationException("ACCOUNT_REVISION_STALE");
        account.HighestRevision = revision;
        account.State = AccountRegistrationState.Connecting;
        // Storing the new token makes any earlier token for this account fail in
        // CompleteConnection.
        return account.Token = new AccountConnectionToken(id, revision, ++_sequence);
    }

    public bool CompleteConnection(AccountConnectionToken token, bool succeeded)
    {
        // Returns false rather than throwing for an unknown account or a stale token. Record
        // equality compares account, revision and sequence. Completion also needs the Connecting
        // state, so a second completion with the same token returns false.
        if (!_accounts.TryGetValue(token.AccountId, out var account) ||
            account.Token != token ||
            account.State != AccountRegistrationState.Connecting)
            return false;
        account.State = succeeded ? AccountRegistrationState.Connected : AccountRegistrationState.Failed;
        return true;
    }

    public void DisconnectAccount(string id)
    {
        var account = Require(id);
        // HighestRevision is left as it is, so a later BeginConnection still cannot go back to an
        // older revision.
        account.State = AccountRegistrationState.Disconnected;
        account.Token = null;
    }

    public void SelectDefaultExplicitly(string id)
    {
        Require(id);
        _explicitDefaultId = id;
    }

    public AccountCallToken ReserveCall(string id)
    {
        RequireRunning();
        // State reports Disconnected for unknown ids, so an unknown account fails here with
        // ACCOUNT_NOT_CONNECTED rather than ACCOUNT_UNKNOWN.
        if (State(id) != AccountRegistrationState.Connected)
            throw new InvalidOperationException("ACCOUNT_NOT_CONNECTED");
        RequireNoReservation();
        return _call = new AccountCallToken(id, ++_sequence);
    }

    public bool ReleaseCall(AccountCallToken token)
    {
        // Only the token currently held releases the reservation; a stale or repeated release
        // returns false.
        if (_call is null || _call != token) return false;
        _call = null;
        return true;
    }

    public AccountMicrophoneSampleToken ReserveMicrophoneSample()
    {
        RequireRunning();
        RequireNoReservation();
        return _sample = new AccountMicrophoneSampleToken(++_sequence);
    }

    public bool ReleaseMicrophoneSample(AccountMicrophoneSampleToken token)
    {
        if (_sample is null || _sample != token) return false;
        _sample = null;
        return true;
    }

    /// <summary>
    /// Only sets the flag; an existing call or sample stays reserved until released.
    /// </summary>
    public void StopWhenIdle() => _stopped = true;

    private Account Require(string id) =>
        _accounts.TryGetValue(id, out var account)
            ? account
            : throw new InvalidOperationException("ACCOUNT_UNKNOWN");

    private void RequireRunning()
    {
        if (_stopped) throw new InvalidOperationException("ACCOUNT_COORDINATOR_STOPPED");
    }

    private void RequireNoReservation()
    {
        if (_call is not null) throw new InvalidOperationException("CALL_ALREADY_ACTIVE");
        if (_sample is not null) throw new InvalidOperationException("MICROPHONE_SAMPLE_ACTIVE");
    }
}
