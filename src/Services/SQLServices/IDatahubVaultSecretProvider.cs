using System;
using System.Collections.Concurrent;

namespace LanriNia.Services.SQLServices;

/// <summary>
/// Internal seam over <see cref="IDatahubSecretReader"/> that caches the secret it reads.
/// Abstracted so tests can replace it with a fake.
/// </summary>
internal interface IDatahubVaultSecretProvider
{
    /// <summary>Returns the secret value, ensuring it is at most <paramref name="refreshInterval"/> stale.</summary>
    string Get(string secretName, TimeSpan refreshInterval);
}
