/*
 * Registers DatahubConnectionOptions so that the connection string comes either from the "Datahub"
 * connection string in configuration or from a secret fetched through IDatahubVaultSecretProvider,
 * depending on Datahub:Vault:Enabled. AddDatahubConnectionOptions adds a non-empty check, the
 * secret reader, provider and TimeProvider singletons (each kept if already registered), and the
 * DatahubVaultConfigureOptions step. The options system then runs Configure whenever the options
 * are built and validates the result.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VaultConnector;

namespace LanriNia.Services.SQLServices
{
    internal sealed class DatahubVaultSecretReader : IDatahubSecretReader
    {
        public string? Read(string secretName)
        {
            // A null name throws ArgumentNullException; an empty or whitespace name throws
            // ArgumentException.
            ArgumentException.ThrowIfNullOrWhiteSpace(secretName);

            return SecretsConnector.GetSecretValue(secretName);
        }
    }

    internal sealed class DatahubVaultConfigureOptions : IConfigureOptions<DatahubConnectionOptions>
    {
        private const string VaultSectionName = "Datahub:Vault";
        private const string DefaultSecretName = "Datahub-Master-ConnectionString";
        private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromMinutes(30);

        private readonly IConfiguration _configuration;
        private readonly IDatahubVaultSecretProvider _secretProvider;

        public DatahubVaultConfigureOptions(
            IConfiguration configuration,
            IDatahubVaultSecretProvider secretProvider)
        {
            _configuration = configuration;
            _secretProvider = secretProvider;
        }

        public void Configure(DatahubConnectionOptions options)
        {
            // A missing Enabled key counts as true, so the secret path is the default. Only an
            // explicit false reads the configured "Datahub" connection string, and if that is
            // missing the empty string fails validation.
            var enabled = _configuration.GetValue<bool?>($"{VaultSectionName}:Enabled") ?? true;
            if (!enabled)
            {
                options.ConnectionString = _configuration.GetConnectionString("Datahub") ?? string.Empty;
                return;
            }

            var secretName = _configuration[$"{VaultSectionName}:SecretName"] ?? DefaultSecretName;
            // Parsed as a TimeSpan, for example "00:05:00" for five minutes; when the key is
            // absent, 30 minutes is used.
            var refreshInterval = _configuration.GetValue<TimeSpan?>($"{VaultSectionName}:RefreshInterval") ?? DefaultRefreshInterval;

            options.ConnectionString = _secretProvider.Get(secretName, refreshInterval);
        }
    }

    internal static class DatahubConnectionServiceCollectionExtensions
    {
        internal static IServiceCollection AddDatahubConnectionOptions(this IServiceCollection services)
        {
            services.AddOptions<DatahubConnectionOptions>()
                .Validate(
                    options => !string.IsNullOrWhiteSpace(options.ConnectionString),
                    "The Datahub connection string is required.");

            services.AddLogging();
            // TryAdd keeps any registration made earlier, such as a test TimeProvider.
            services.TryAddSingleton<TimeProvider>(_ => TimeProvider.System);
            services.TryAddSingleton<IDatahubSecretReader, DatahubVaultSecretReader>();
            services.TryAddSingleton<IDatahubVaultSecretProvider, DatahubVaultSecretProvider>();
            // AddTransient appends, so calling this extension twice registers Configure twice.
            services.AddTransient<IConfigureOptions<DatahubConnectionOptions>, DatahubVaultConfigureOptions>();

            return services;
        }
    }
}
