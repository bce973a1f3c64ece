using Microsoft.Extensions.Configuration;

namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// Where the rule sets of one environment are stored: the connection string and the schema.
/// </summary>
public sealed record RulesPersistenceOptions(string Environment, string ConnectionString, string Schema);

/// <summary>
/// Builds the rule-set persistence options from the "RulesEngine:Persistence" settings, where a
/// subsection named after the environment overrides the shared values.
/// </summary>
public static class RulesPersistenceConfigurationResolver
{
    private const string SectionName = "RulesEngine:Persistence";
    private const string DefaultSecretName = "MartenDB-ConnectionString";

    /// <summary>
    /// The connection string is the secret named by the SecretName setting, read with readSecret;
    /// without one, the default secret read with readDefaultSecret; then ConnectionStrings:RulesEngine.
    /// The schema defaults to "rules_" and the environment name in lower case.
    /// </summary>
    public static RulesPersistenceOptions Resolve(
        IConfiguration configuration,
        string environment,
        Func<string, string?> readSecret,
        Func<string, string?> readDefaultSecret)
    {
        string? Setting(string key) =>
            configuration[$"{SectionName}:{environment}:{key}"] ?? configuration[$"{SectionName}:{key}"];

        var secretName = Setting("SecretName");
        var connectionString = (secretName != null ? readSecret(secretName) : null)
            ?? readDefaultSecret(DefaultSecretName)
            ?? configuration.GetConnectionString("RulesEngine")
            ?? string.Empty;

        return new RulesPersistenceOptions(
            environment,
            connectionString,
            Setting("Schema") ?? $"rules_{environment.ToLowerInvariant()}");
    }
}
