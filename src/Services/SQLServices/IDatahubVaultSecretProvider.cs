using System;
using System.Collections.Concurrent;

namespace LanriNia.Services.SQLServices;

/// <summary>
/// Internal seam over the shared <see cref="VaultConnector.IVaultConnector"/> singleton.
/// Abstracted so tests can replace the real Vault HTTP client with a fake.
/// </summary>
internal interface IDatahubVaultSecretProvider
{
    /// <summary>Returns the secret value, ensuring it is at most <paramref name="refreshInterval"/> stale.</summary>
    string Get(string secretName, TimeSpan refreshInterval);
}
