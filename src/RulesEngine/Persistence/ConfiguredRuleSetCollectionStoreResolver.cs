namespace LanriNia.RulesEngine.Persistence;

/// <summary>
/// Tells where the rule-set collections of the running environment are stored.
/// </summary>
public interface IRuleSetCollectionStoreResolver
{
    RulesPersistenceOptions Options { get; }
}

/// <summary>
/// Keeps the options resolved once from configuration.
/// </summary>
public sealed class ConfiguredRuleSetCollectionStoreResolver(RulesPersistenceOptions options) : IRuleSetCollectionStoreResolver
{
    public RulesPersistenceOptions Options { get; } = options;
}
