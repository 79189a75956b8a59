namespace BeltaRen;

public sealed class TokenManager : IAsyncDisposable
{
    /// <summary>
    /// Minimum wait before retrying a failed background refresh that is still due.
    /// </summary>
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromSeconds(30);

    private readonly BeltaRenOptions _options;
    private readonly ITokenStore _store;
    private readonly IRefreshLock _lock;
    private readonly Func<TokenSet, DPoPKey?, CancellationToken, Task<(TokenSet Tokens, UserProfile? Profile)>> _refresher;
    private readonly Internal.Logger _log;
    private readonly EventDispatcher _events;
    /// <summary>
    /// Guards _timer and _disposed.
    /// </summary>
    private readonly object _timerSync = new();

    /// <summary>
    /// Serialises in-process changes to _session, _dpopKey and _storeFingerprint. It is not
    /// reentrant.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    // Replaced as a whole on every mutation and read without locking — readers never
    // observe a half-updated session, and the fields can't drift out of sync.
    private volatile StoredSession _session = new();

    private DPoPKey? _dpopKey;
    /// <summary>
    /// Fingerprint of the tokens last read from or written to the store.
    /// </summary>
    private string? _storeFingerprint;
    private volatile bool _loaded;
    private ITimer? _timer;
    private bool _disposed;

    internal TokenManager(BeltaRenOptions options, ITokenStore store, IRefreshLock refreshLock,
        Func<TokenSet, DPoPKey?, CancellationToken, Task<(TokenSet Tokens, UserProfile? Profile)>> refresher,
        Internal.Logger log, EventDispatcher events)
    {
        _options = options; _store = store; _lock = refreshLock; _refresher = refresher; _log = log; _events = events;
    }

    /// <summary>Raised after tokens are stored, refreshed, or cleared.</summary>
    public event EventHandler<TokensChangedEventArgs>? TokensChanged;

    /// <summary>Raised when the session can no longer be refreshed (refresh token rejected).</summary>
    public event EventHandler<SessionExpiredEventArgs>? SessionExpired;

    /// <summary>Raised when a token refresh brought a different or newer profile version from the server.</summary>
    internal event Action<UserProfile>? ProfileFromTokens;

    /// <summary>The current tokens, or <see langword="null"/> if not signed in. No network I/O.</summary>
    public TokenSet? Current => _session.Tokens;

    /// <summary>The cached user profile (not refreshed over the network). Used for offline UI.</summary>
    public UserProfile? Profile => _session.Profile;

    /// <summary>The <c>ETag</c> validator of the cached profile (or <c>null</c>).</summary>
    internal string? ProfileETag => _session.ProfileETag;

    /// <summary>Whether a session is stored (which may already be expired).</summary>
    public bool IsSignedIn => _session.Tokens is not null;

    private DateTimeOffset Now => _options.TimeProvider.GetUtcNow();

    /// <summary>
    /// Loads tokens from the store into memory and decides whether a refresh is needed.
    /// Idempotent; safe to call at startup, but not required — the other methods call it.
    /// </summary>
    public async Task<bool> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (_loaded)
        {
            return IsSignedIn;
        }

        await _loadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_loaded)
            {
                return IsSignedIn;
            }

            StoredSession? stored = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);

            // The store read happens before taking _gate, so slow store I/O never blocks callers
            // that only need the gate. _loadGate alone keeps this to one load.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (stored is not null)
                {
                    _session = stored;
                    _dpopKey = ImportKey(stored.DPoPKey);
                }

                // Recorded even when nothing is stored, so a later sync sees any session another
                // process writes as a change.
                _storeFingerprint = Fingerprint(stored?.Tokens);
                _loaded = true;
            }
            finally
            {
                _gate.Release();
            }

            ScheduleTimer();
            return IsSignedIn;
        }
        finally
        {
            _loadGate.Release();
        }
    }

    /// <summary>
    /// Returns a usable access token, refreshing it if it is within the refresh window.
    /// </summary>
    /// <exception cref="NotSignedInException">There is no session.</exception>
    /// <exception cref="SessionExpiredException">The refresh token was rejected. The session is cleared.</exception>
    /// <exception cref="BeltaRenException">Validation, network, or pinned-key errors.</exception>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        await LoadAsync(cancellationToken).ConfigureAwait(false);

        TokenSet t = _session.Tokens ?? throw new NotSignedInException();

        if (!NeedsRefresh(t))
        {
            return t.AccessToken;
        }

        try
        {
            // Falls back to the current token only for transient errors and only while it has not
            // expired.
            return (await RefreshCoreAsync(t.AccessToken, force: false, cancellationToken).ConfigureAwait(false)).AccessToken;
        }
        catch (BeltaRenException ex) when (ex.IsTransient && !IsExpired(t))
        {
            // The access token is still valid. Using it beats failing a request.
            _log.Warning($"Token refresh failed transiently ({ex.Error}); using the current access token until it expires.");
            return t.AccessToken;
        }
    }

    /// <summary>Forces a refresh, even if the access token still looks valid.</summary>
    public async Task<TokenSet> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await LoadAsync(cancellationToken).ConfigureAwait(false);
        TokenSet t = _session.Tokens ?? throw new NotSignedInException();
        return await RefreshCoreAsync(t.AccessToken, force: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Called after an API rejected <paramref name="rejectedAccessToken"/> with 401. Adopts a
    /// newer token from the store if one exists; otherwise refreshes. Prevents two refreshes
    /// from racing when a handler retries a request.
    /// </summary>
    public async Task<TokenSet> RefreshAfterRejectionAsync(string rejectedAccessToken, CancellationToken cancellationToken = default)
    {
        await LoadAsync(cancellationToken).ConfigureAwait(false);
        return await RefreshCoreAsync(rejectedAccessToken, force: true, cancellationToken).ConfigureAwait(false);
    }

    private async Task<TokenSet> RefreshCoreAsync(string? staleAccessToken, bool force, CancellationToken ct)
    {
        var pending = new List<Action>();

        // Events and timer changes queued in pending run in the finally block only after _gate is
        // released, so nothing they set off runs while this method holds the gate.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            TokenSet current = _session.Tokens ?? throw new NotSignedInException();

            // Another caller already refreshed past `staleAccessToken` while we waited.
            if (staleAccessToken is not null && !current.AccessToken.Equals(staleAccessToken, StringComparison.Ordinal) && !NeedsRefresh(current))
            {
                return current;
            }

            if (!force && !NeedsRefresh(current))
            {
                return current;
            }

            // Serialise across processes that share this token store.
            await using (await AcquireLockAsync(ct).ConfigureAwait(false))
            {
                // Another process may have refreshed (or signed out) while we waited for the lock.
                bool externalChange = await SyncFromStoreLockedAsync(pending, ct).ConfigureAwait(false);
                // SyncFromStoreLockedAsync has already queued the signed-out events for this case.
                current = _session.Tokens ?? throw new SessionExpiredException("The session was ended by another process.");

                // Adopt the other process's tokens only if they are fresh and are not the token
                // the API just rejected. Otherwise refresh anyway.
                if (externalChange && !NeedsRefresh(current) && (staleAccessToken is null || !current.AccessToken.Equals(staleAccessToken, StringComparison.Ordinal)))
                {
                    _log.Debug("Adopted tokens refreshed by another process.");
                    return current;
                }

                // Without a refresh token, a valid token is returned as is, unless the call is
                // forced. An expired or forced one ends the session.
                if (current.RefreshToken is null)
                {
                    if (!IsExpired(current) && !force)
                    {
                        return current;
                    }

                    await ExpireLockedAsync("No refresh token is available.", pending).ConfigureAwait(false);
                    throw new SessionExpiredException("No refresh token is available.");
                }

                DPoPKey? key = _options.DPoPEnabled ? EnsureKeyLocked() : null;

                (TokenSet Tokens, UserProfile? Profile) result;
                try
                {
                    result = await _refresher(current, key, ct).ConfigureAwait(false);
                }
                catch (SessionExpiredException ex)
                {
                    await ExpireLockedAsync(ex.ErrorDescription ?? ex.Error, pending).ConfigureAwait(false);
                    throw;
                }

                // The refresh response may omit the refresh and ID tokens, so the previous ones
                // are kept when they are absent.
                TokenSet merged = result.Tokens with
                {
                    RefreshToken = result.Tokens.RefreshToken ?? current.RefreshToken,
                    IdToken = result.Tokens.IdToken ?? current.IdToken
                };

                // Read from _session, not the earlier snapshot, because the store sync may have
                // replaced it.
                UserProfile? profile = MergeProfile(_session.Profile, result.Profile);
                bool profileChanged = !Equals(profile, _session.Profile);

                _session = _session with
                {
                    Tokens = merged,
                    Profile = profile,
                    DPoPKey = key?.Export() ?? _session.DPoPKey,
                };
                // A failed save is logged, not thrown. The refreshed tokens stay in memory either
                // way.
                await PersistLockedAsync().ConfigureAwait(false);
                _log.Debug("Tokens refreshed.");

                pending.Add(() => _events.Raise(() => TokensChanged?.Invoke(this, new TokensChangedEventArgs(merged))));
                if (profileChanged)
                {
                    pending.Add(() => ProfileFromTokens?.Invoke(profile!));
                }

                return merged;
            }
        }
        finally
        {
            _gate.Release();
            // Runs on every exit, including early returns and failures, so the timer always
            // matches the session left in place.
            ScheduleTimer();

            foreach (Action a in pending)
            {
                a();
            }
        }
    }

    internal async Task SetSessionAsync(TokenSet tokens, UserProfile? profile, DPoPKey? key, CancellationToken ct)
    {
        await LoadAsync(ct).ConfigureAwait(false);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using (await AcquireLockAsync(ct).ConfigureAwait(false))
            {
                if (key is not null)
                {
                    _dpopKey = key;
                }

                // Replaces the whole session, so any ETag is dropped. The existing key is kept
                // unless a new one is given.
                _session = new StoredSession
                {
                    Tokens = tokens,
                    Profile = profile,
                    DPoPKey = _dpopKey?.Export() ?? _session.DPoPKey,
                };
                // Sign-in fails if the session can't be saved, unlike refreshes.
                await PersistLockedAsync(throwOnFailure: true).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        ScheduleTimer();
        _events.Raise(() => TokensChanged?.Invoke(this, new TokensChangedEventArgs(tokens)));
    }

    internal async Task SetProfileAsync(UserProfile profile, string? etag, CancellationToken ct)
    {
        var pending = new List<Action>();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using (await AcquireLockAsync(ct).ConfigureAwait(false))
            {
                // Sync first, so this write does not overwrite tokens another process stored.
                await SyncFromStoreLockedAsync(pending, ct).ConfigureAwait(false);

                // Signed out (possibly by another process): don't cache a profile without a session.
                if (_session.Tokens is null)
                {
                    return;
                }

                _session = _session with
                {
                    Profile = profile,
                    ProfileETag = etag,
                };
                await PersistLockedAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();

            foreach (Action a in pending)
            {
                a();
            }
        }
    }

    internal async Task<TokenSet?> ClearAsync(CancellationToken ct)
    {
        await LoadAsync(ct).ConfigureAwait(false);

        TokenSet? previous;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await using (await AcquireLockAsync(ct).ConfigureAwait(false))
            {
                previous = _session.Tokens;

                // The DPoP key survives sign-out.
                _session = new StoredSession { DPoPKey = _session.DPoPKey };
                await PersistLockedAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        CancelTimer();

        // Clearing with no session raises no event. The return value is the previous tokens, or
        // null.
        if (previous is not null)
        {
            _events.Raise(() => TokensChanged?.Invoke(this, new TokensChangedEventArgs(null)));
        }

        return previous;
    }

    internal async Task<DPoPKey> GetOrCreateDPoPKeyAsync(CancellationToken ct)
    {
        await LoadAsync(ct).ConfigureAwait(false);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return EnsureKeyLocked();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Caller must hold _gate. A new key is only placed in _session here and reaches the store with
    /// the next PersistLockedAsync.
    /// </summary>
    private DPoPKey EnsureKeyLocked()
    {
        if (_dpopKey is null)
        {
            _dpopKey = DPoPKey.Generate();
            _session = _session with { DPoPKey = _dpopKey.Export() };
        }

        return _dpopKey;
    }

    /// <summary>
    /// Cancellation propagates unchanged and BeltaRenExceptions pass through. Any other lock failure
    /// becomes "lock_timeout". Disposing the returned handle releases the lock.
    /// </summary>
    private async Task<IAsyncDisposable> AcquireLockAsync(CancellationToken ct)
    {
        try
        {
            return await _lock.AcquireAsync(ct).ConfigureAwait(false);
        }
        catch (BeltaRenException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new BeltaRenException("lock_timeout", "Could not acquire the token refresh lock.", innerException: ex);
        }
    }

    /// <returns><see langword="true"/> if another process has made changes since we last looked.</returns>
    private async Task<bool> SyncFromStoreLockedAsync(List<Action> pending, CancellationToken ct)
    {
        StoredSession? stored;
        try
        {
            stored = await _store.LoadAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warning($"Could not read the token store ({ex.GetType().Name}); using in-memory tokens.");
            return false;
        }

        string? fp = Fingerprint(stored?.Tokens);
        // Tokens unchanged in the store. Only a profile with a strictly higher ProfileVersion is
        // adopted, so an equal version leaves the cached one and its ETag.
        if (fp == _storeFingerprint)
        {
            // No token change, but the cached profile may have been updated by another process.
            if (stored?.Profile is { } p && (_session.Profile is null || p.ProfileVersion > _session.Profile.ProfileVersion))
            {
                _session = _session with { Profile = p, ProfileETag = stored.ProfileETag };
            }

            return false;
        }

        _storeFingerprint = fp;
        bool wasSignedIn = _session.Tokens is not null;

        if (stored?.Tokens is null)
        {
            _session = new StoredSession { DPoPKey = stored?.DPoPKey ?? _session.DPoPKey };
            // An invalid or missing stored key leaves the current in-memory key in use.
            _dpopKey = ImportKey(_session.DPoPKey) ?? _dpopKey;

            if (wasSignedIn)
            {
                _log.Info("Session was ended by another process sharing the token store.");
                pending.Add(() => _events.Raise(() => TokensChanged?.Invoke(this, new TokensChangedEventArgs(null))));
                pending.Add(() => _events.Raise(() => SessionExpired?.Invoke(this, new SessionExpiredEventArgs("signed out in another process"))));
            }

            return true;
        }

        // A stored session without a key keeps the key already held here.
        _session = stored with { DPoPKey = stored.DPoPKey ?? _session.DPoPKey };
        _dpopKey = ImportKey(_session.DPoPKey) ?? _dpopKey;
        pending.Add(() => _events.Raise(() => TokensChanged?.Invoke(this, new TokensChangedEventArgs(stored.Tokens))));
        return true;
    }

    private async Task ExpireLockedAsync(string? reason, List<Action> pending)
    {
        _log.Info("Session expired (refresh token rejected).");

        _session = new StoredSession { DPoPKey = _session.DPoPKey };
        await PersistLockedAsync().ConfigureAwait(false);

        pending.Add(CancelTimer);
        pending.Add(() => _events.Raise(() => TokensChanged?.Invoke(this, new TokensChangedEventArgs(null))));
        pending.Add(() => _events.Raise(() => SessionExpired?.Invoke(this, new SessionExpiredEventArgs(reason))));
    }

    private async Task PersistLockedAsync(bool throwOnFailure = false)
    {
        try
        {
            // Not cancellable: _session has already been replaced, and an abandoned save would
            // leave the store behind memory.
            await _store.SaveAsync(_session, CancellationToken.None).ConfigureAwait(false);
            // Updated only after a successful save. After a failure the store still holds what was
            // last seen, and the next sync treats it as unchanged.
            _storeFingerprint = Fingerprint(_session.Tokens);
        }
        catch (Exception ex)
        {
            _log.Error($"Could not persist the session ({ex.GetType().Name}: {ex.Message}).");
            if (throwOnFailure)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// The token "fingerprint" is refresh token, newline, then access token. For example, refresh
    /// "r1" and access "a1" give "r1\na1", and a missing refresh token gives "\na1". No tokens
    /// gives null, which differs from every string.
    /// </summary>
    private static string? Fingerprint(TokenSet? t) => t is null ? null : t.RefreshToken + "\n" + t.AccessToken;

    private DPoPKey? ImportKey(DPoPKeyData? data)
    {
        if (data is null)
        {
            return null;
        }

        // Reuse the in-memory key if the coordinate matches — signing is not deterministic,
        // and the server may already have pinned this key.
        if (_dpopKey is not null)
        {
            DPoPKeyData current = _dpopKey.Export();
            if (current.X == data.X && current.Y == data.Y)
            {
                return _dpopKey;
            }
        }

        try
        {
            return DPoPKey.Import(data);
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.Cryptography.CryptographicException or FormatException)
        {
            // Do not include the key material in anything logged.
            _log.Warning("Stored DPoP key is invalid; a new key will be generated.");
            return null;
        }
    }

    /// <summary>
    /// The cached profile wins unless the token profile has the same Sub and a strictly higher
    /// ProfileVersion. A token profile with an empty Sub is ignored. A different Sub also keeps the
    /// cached profile.
    /// </summary>
    private static UserProfile? MergeProfile(UserProfile? cached, UserProfile? fromToken)
    {
        if (fromToken is null || string.IsNullOrEmpty(fromToken.Sub))
        {
            return cached;
        }

        if (cached is null)
        {
            return fromToken;
        }

        if (fromToken.Sub == cached.Sub && fromToken.ProfileVersion > cached.ProfileVersion)
        {
            // Tokens carry a subset of claims; keep anything we learned from /me.
            return fromToken with { TotpEnabled = cached.TotpEnabled };
        }

        return cached;
    }

    /// <summary>
    /// The refresh point is a fraction of the lifetime after issue. For example, a 60-minute
    /// lifetime with a threshold of 0.8 refreshes 48 minutes after IssuedAt.
    /// </summary>
    internal DateTimeOffset RefreshAt(TokenSet t) => t.IssuedAt + TimeSpan.FromTicks((long)(t.Lifetime.Ticks * _options.RefreshThreshold));
    internal bool NeedsRefresh(TokenSet t) => Now >= RefreshAt(t);
    private bool IsExpired(TokenSet t) => Now >= t.ExpiresAt;

    private void ScheduleTimer(TimeSpan? minimumDelay = null)
    {
        if (!_options.AutoRefresh)
        {
            return;
        }

        lock (_timerSync)
        {
            _timer?.Dispose();
            _timer = null;

            TokenSet? t = _session.Tokens;
            if (_disposed || t is null || t.RefreshToken is null)
            {
                return;
            }

            // A due time in the past or under one second becomes one second. Anything over a day
            // is capped, and the timer then reschedules without refreshing.
            TimeSpan due = RefreshAt(t) - Now;
            if (minimumDelay is { } min && due < min)
            {
                due = min;
            }

            // Clamp to something TimeProvider timers accept.
            if (due < TimeSpan.FromSeconds(1))
            {
                due = TimeSpan.FromSeconds(1);
            }
            if (due > TimeSpan.FromDays(1))
            {
                due = TimeSpan.FromDays(1);
            }

            // The static callback gets the manager as state. The returned task is discarded, and
            // OnTimerAsync catches every exception itself.
            _timer = _options.TimeProvider.CreateTimer(static s => _ = ((TokenManager)s!).OnTimerAsync(), this, due, Timeout.InfiniteTimeSpan);
        }
    }

    private void CancelTimer()
    {
        lock (_timerSync)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    // Runs on the thread pool.
    private async Task OnTimerAsync()
    {
        try
        {
            TokenSet? t = _session.Tokens;
            if (t is null || _disposed)
            {
                return;
            }

            // A timer capped at one day can fire before the refresh point, so this check decides
            // whether any refresh happens.
            if (NeedsRefresh(t))
            {
                await RefreshCoreAsync(t.AccessToken, force: false, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (SessionExpiredException)
        {
            // Already raised SessionExpired; nothing more to do.
            return;
        }
        catch (NotSignedInException)
        {
            // Signed out while the timer was queued.
            return;
        }
        catch (Exception ex)
        {
            _log.Warning($"Background token refresh failed ({(ex as BeltaRenException)?.Error ?? ex.GetType().Name}); retrying in {RetryAfterFailure.TotalSeconds:0} s.");
        }

        // We must not leave the session without a timer while a token is still about to
        // expire. Otherwise the next API call has to wait on a lock and do a full refresh
        // round-trip.
        if (_session.Tokens is { } tokens && NeedsRefresh(tokens))
        {
            ScheduleTimer(minimumDelay: RetryAfterFailure);
        }
        else
        {
            ScheduleTimer();
        }
    }

    /// <summary>
    /// _disposed is set under _timerSync, so no later ScheduleTimer call creates a timer. A
    /// callback already running may still finish its refresh.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_timerSync)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
        return ValueTask.CompletedTask;
    }
}
