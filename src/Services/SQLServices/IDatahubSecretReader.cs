namespace LanriNia.Services.SQLServices;

/// <summary>
/// Internal seam for reading a Vault secret by name. The production implementation,
/// <see cref="DatahubVaultSecretReader"/>, reads it through <c>SecretsConnector.GetSecretValue</c>;
/// tests inject a fake.
/// </summary>
internal interface IDatahubSecretReader
{
    /// <summary>
    /// Returns the secret value for the given name.
    /// </summary>
    string Read(string secretName);
}
