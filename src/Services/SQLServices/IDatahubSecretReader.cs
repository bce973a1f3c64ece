namespace LanriNia.Services.SQLServices;

/// <summary>
/// Internal seam for reading a Vault secret by name. The production implementation is the
/// thin <c>secret =&gt; DatahubVault.ReadSecret(secret)</c> delegate; tests inject a fake.
/// </summary>
internal interface IDatahubSecretReader
{
    /// <summary>
    /// Returns the secret value for the given name.
    /// </summary>
    string Read(string secretName);
}
