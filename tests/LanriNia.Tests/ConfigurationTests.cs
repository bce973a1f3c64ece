/*
 * Checks where connection settings come from. The rule-set store resolver is built from
 * environment variables. The Datahub options come from configuration plus a secret read through
 * the vault connector, which looks the secret up as an environment variable of the same name. The
 * nested WithEnvironment calls set several variables around the innermost callback.
 */
using LanriNia.Helpers;
using LanriNia.RulesEngine.Persistence;
using LanriNia.Services.SQLServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;

namespace LanriNia.Tests;

public class ConfigurationTests
{
    [Fact]
    public void RuleSetStoreResolverFollowsTheEnvironment()
    {
        // null! only satisfies definite assignment, and the innermost callback fills it in.
        RulesPersistenceOptions staging = null!;
        TestSetup.WithEnvironment("DOTNET_ENVIRONMENT", "Staging", () =>
        TestSetup.WithEnvironment("RulesEngine__Persistence__Staging__SecretName", "Rules-Staging-Db", () =>
        TestSetup.WithEnvironment("Rules-Staging-Db", "Host=staging", () =>
            staging = ConnectionManager.GetRuleSetCollectionStoreResolver().Options)));
        // The connection string comes from the secret named by the Staging-specific SecretName.
        // rules_staging is set nowhere here, so it comes from the resolver's own handling of the
        // Staging environment.
        Assert.Equal(new RulesPersistenceOptions("Staging", "Host=staging", "rules_staging"), staging);
        // The same instance on every call means the resolver is built once and kept, so later
        // changes to the variables don't reach it.
        Assert.Same(ConnectionManager.GetRuleSetCollectionStoreResolver(), ConnectionManager.GetRuleSetCollectionStoreResolver());

        TestSetup.WithEnvironment("DOTNET_ENVIRONMENT", null, () =>
        TestSetup.WithEnvironment("ASPNETCORE_ENVIRONMENT", "Development", () =>
        TestSetup.WithEnvironment("RulesEngine__Persistence__Schema", "rules", () =>
        TestSetup.WithEnvironment("MartenDB-ConnectionString", "Host=dev", () =>
        {
            // Because the resolver is kept after its first build, the Development case loads the
            // library afresh to get one built under these variables. The result is read through
            // dynamic since it comes from that separate copy.
            dynamic resolver = TestSetup.CallInFreshLibrary("LanriNia.Helpers.ConnectionManager", "GetRuleSetCollectionStoreResolver")!;
            // With DOTNET_ENVIRONMENT unset, ASPNETCORE_ENVIRONMENT decides the environment. The
            // connection string comes from MartenDB-ConnectionString and the schema from
            // RulesEngine__Persistence__Schema.
            Assert.Equal(("Development", "Host=dev", "rules"), ((string)resolver.Options.Environment, (string)resolver.Options.ConnectionString, (string)resolver.Options.Schema));
        }))));
    }

    /// <summary>
    /// AddSQLServices registers its services against this in-memory configuration and the given
    /// clock, so a test controls both.
    /// </summary>
    private static ServiceProvider Services(Dictionary<string, string?> settings, TimeProvider clock)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        services.AddSingleton(clock);
        return services.AddSQLServices().BuildServiceProvider();
    }

    /// <summary>
    /// IOptionsSnapshot computes its value once per scope, so each call opens a new scope to make
    /// the options be worked out again.
    /// </summary>
    private static string ConnectionStringInNewScope(ServiceProvider provider)
    {
        using var scope = provider.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IOptionsSnapshot<DatahubConnectionOptions>>().Value.ConnectionString;
    }

    [Fact]
    public void DatahubOptionsRereadTheVaultSecretOnlyAfterTheRefreshInterval()
    {
        // The fake clock moves only when Advance is called, which lets the test step across the
        // five-minute refresh interval exactly.
        var clock = new FakeTimeProvider();
        using var provider = Services(new()
        {
            ["Datahub:Vault:SecretName"] = "Test-Datahub",
            ["Datahub:Vault:RefreshInterval"] = "00:05:00"
        }, clock);

        TestSetup.WithEnvironment("Test-Datahub", "Server=first", () => Assert.Equal("Server=first", ConnectionStringInNewScope(provider)));
        TestSetup.WithEnvironment("Test-Datahub", "Server=second", () =>
        {
            clock.Advance(TimeSpan.FromMinutes(4));
            // Four minutes is inside the interval, so the secret is not read again and the first
            // value stays.
            Assert.Equal("Server=first", ConnectionStringInNewScope(provider));
            clock.Advance(TimeSpan.FromMinutes(2));
            // Six minutes in total is past the interval, so the changed secret is picked up.
            Assert.Equal("Server=second", ConnectionStringInNewScope(provider));
            // A refresh that finds no value keeps the credentials it has.
            TestSetup.WithEnvironment("Test-Datahub", null, () =>
            {
                // Six more minutes passes the next interval too, but with the variable unset the
                // refresh finds nothing.
                clock.Advance(TimeSpan.FromMinutes(6));
                Assert.Equal("Server=second", ConnectionStringInNewScope(provider));
            });
            using var scope = provider.CreateScope();
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<DatahubConn>());
        });
    }

    [Fact]
    public void DatahubOptionsWithoutTheVaultUseTheConnectionStringAndRejectAnEmptyOne()
    {
        // With the vault disabled, the value comes straight from ConnectionStrings:Datahub.
        var settings = new Dictionary<string, string?> { ["Datahub:Vault:Enabled"] = "false", ["ConnectionStrings:Datahub"] = "Server=plain" };
        using (var provider = Services(settings, TimeProvider.System))
            Assert.Equal("Server=plain", ConnectionStringInNewScope(provider));

        // A whitespace-only string counts as empty, and validation fails when the options are read
        // in a scope.
        settings["ConnectionStrings:Datahub"] = " ";
        using (var provider = Services(settings, TimeProvider.System))
            Assert.Throws<OptionsValidationException>(() => ConnectionStringInNewScope(provider));
    }
}
