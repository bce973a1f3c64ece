// Stand-in for the shop's secrets vault client (VaultConnector), which is not served here.
// A secret is read from the environment variable named exactly as the secret.
namespace VaultConnector;

public static class SecretsConnector
{
    /// <summary>Returns the value of the environment variable named <paramref name="secretName"/>, or null.</summary>
    public static string? GetSecretValue(string secretName)
    {
        return Environment.GetEnvironmentVariable(secretName);
    }
}
