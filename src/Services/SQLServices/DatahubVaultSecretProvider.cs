/*
 * Serves one secret value from a single-entry cache, calling IDatahubSecretReader only when the
 * entry is missing, belongs to another name or is past its refresh time. Callers take a lock-free
 * path through Volatile reads; refreshes run under one lock with a second check, so a caller that
 * waited on the lock reuses a value another thread just loaded. A failed refresh keeps serving the
 * earlier value for the same name and postpones the next attempt by one interval.
 */
using Microsoft.Extensions.Logging;

namespace LanriNia.Services.SQLServices;

/// <summary>
/// Caches values that the application reads from Datahub SecretsManagement.
/// </summary>
internal sealed class DatahubVaultSecretProvider : IDatahubVaultSecretProvider
{
    private readonly IDatahubSecretReader _secretReader;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<DatahubVaultSecretProvider> _logger;
    private readonly object _refreshLock = new();
    /// <summary>
    /// Holds at most one entry; asking for a different name replaces it on a successful read.
    /// </summary>
    private CachedDatahubSecret? _cachedSecret;

    public DatahubVaultSecretProvider(
        IDatahubSecretReader secretReader,
        TimeProvider timeProvider,
        ILogger<DatahubVaultSecretProvider> logger)
    {
        _secretReader = secretReader;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    public string Get(string secretName, TimeSpan refreshInterval)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(secretName);

        if (refreshInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(refreshInterval),
                refreshInterval,
                "The Datahub Vault refresh interval must be greater than zero.");
        }

        var utcNow = _timeProvider.GetUtcNow();
        var cachedSecret = Volatile.Read(ref _cachedSecret);

        // Fast path without the lock; both checks use the same snapshot held in cachedSecret.
        if (CanUseCachedSecret(cachedSecret, secretName, utcNow))
        {
            return cachedSecret!.Value;
        }

        lock (_refreshLock)
        {
            // Clock and cache are read again after waiting for the lock, because another thread
            // may have refreshed the entry meanwhile.
            utcNow = _timeProvider.GetUtcNow();
            cachedSecret = Volatile.Read(ref _cachedSecret);

            if (CanUseCachedSecret(cachedSecret, secretName, utcNow))
            {
                return cachedSecret!.Value;
            }

            try
            {
                // A secret with no value is a failed read, so cached credentials are kept.
                var secretValue = _secretReader.Read(secretName)
                    ?? throw new InvalidOperationException($"Vault secret {secretName} has no value.");
                // Time is taken after the read returns; with a 5-minute interval and a load at
                // 10:00:00, the entry is served until just before 10:05:00.
                var loadedAtUtc = _timeProvider.GetUtcNow();
                var refreshedSecret = new CachedDatahubSecret(
                    secretName,
                    secretValue,
                    loadedAtUtc,
                    loadedAtUtc.Add(refreshInterval));

                Volatile.Write(ref _cachedSecret, refreshedSecret);

                _logger.LogInformation(
                    "Loaded Datahub credentials from Vault secret {SecretName}. The next refresh is due after {RefreshAfterUtc}.",
                    secretName,
                    refreshedSecret.RefreshAfterUtc);

                return refreshedSecret.Value;
            }
            catch (Exception exception) when (IsForSecret(cachedSecret, secretName))
            {
                // Only reached when the old entry has the same name; a first load or a name change
                // lets the exception propagate. With a 5-minute interval and a failure at 10:06,
                // no retry happens before 10:11.
                var retryAfterUtc = _timeProvider.GetUtcNow().Add(refreshInterval);
                // LoadedAtUtc stays unchanged, so the warning shows how old the served value is.
                var staleSecret = cachedSecret! with
                {
                    RefreshAfterUtc = retryAfterUtc
                };

                Volatile.Write(ref _cachedSecret, staleSecret);

                _logger.LogWarning(
                    exception,
                    "Could not refresh Datahub credentials from Vault secret {SecretName}. Continuing with credentials loaded at {LoadedAtUtc}; the next refresh attempt is after {NextRefreshUtc}.",
                    secretName,
                    staleSecret.LoadedAtUtc,
                    retryAfterUtc);

                return staleSecret.Value;
            }
        }
    }

    private static bool CanUseCachedSecret(
        CachedDatahubSecret? cachedSecret,
        string secretName,
        DateTimeOffset utcNow)
    {
        // Strict less-than: at exactly RefreshAfterUtc the value is reloaded.
        return IsForSecret(cachedSecret, secretName) && utcNow < cachedSecret!.RefreshAfterUtc;
    }

    private static bool IsForSecret(CachedDatahubSecret? cachedSecret, string secretName)
    {
        // Ordinal comparison makes names case-sensitive.
        return cachedSecret is not null
            && string.Equals(
                cachedSecret.SecretName,
                secretName,
                StringComparison.Ordinal);
    }

    private sealed record CachedDatahubSecret(
        string SecretName,
        string Value,
        DateTimeOffset LoadedAtUtc,
        DateTimeOffset RefreshAfterUtc);
}
