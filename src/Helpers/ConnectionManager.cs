/*
 * Hands out database connections and shared stores. Each connection string is read from the
 * secrets connector once, when the class is first used; a missing secret becomes an empty string
 * and is only reported when the matching Get method is called. Each Get…Connection method builds
 * and opens a new connection under the shared lock and passes ownership to the caller, who must
 * dispose it. The Marten document store and the rule-set store resolver are created lazily on
 * first request, kept on the singleton Instance and returned to every later caller.
 */
using Marten;
using LanriNia.RulesEngine.Persistence;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using Microsoft.Extensions.Configuration;
using VaultConnector;
using Npgsql;

namespace LanriNia.Helpers
{

    public class ConnectionManager
    {
        /// <summary>
        /// One lock guards singleton creation, every connection factory and both lazy stores, so
        /// these calls run one at a time across threads, including the time spent opening a
        /// connection.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// A null secret is coalesced to empty, so each Get method can test it with
        /// IsNullOrWhiteSpace and throw InvalidOperationException naming the database.
        /// </summary>
        private static string DatahubConnectionConString = SecretsConnector.GetSecretValue("Datahub-Master-ConnectionString") ?? "";
        private static string C5ConnectionConString = SecretsConnector.GetSecretValue("C5-ConnectionString") ?? "";
        private static string ApportConnectionConString = SecretsConnector.GetSecretValue("Apport-ConnectionString") ?? "";
        private static string AutostoreEmanagerConnString = SecretsConnector.GetSecretValue("Autostore-EWCS-ConnectionString") ?? "";
        private static string AutostoreConnString = SecretsConnector.GetSecretValue("Autostore-ConnectionString") ?? "";
        private static string webApiDoDbConnString = SecretsConnector.GetSecretValue("WebAPI-DB-ConnectionString") ?? "";
        private static string MySQLConnString = SecretsConnector.GetSecretValue("VXMYSQL01-MYSQL-DBWriter") ?? "";
        private static string AGRConnString = SecretsConnector.GetSecretValue("AGR-ConnectionString") ?? "";
        private static string MartenDBConnString = SecretsConnector.GetSecretValue("MartenDB-ConnectionString") ?? "";


        /// <summary>
        /// Lazily created singleton whose only state is the two instance fields below, shared
        /// process-wide.
        /// </summary>
        private static ConnectionManager instance;
        private IDocumentStore _documentStore;
        private IRuleSetCollectionStoreResolver? _ruleSetCollectionStoreResolver;

        public static ConnectionManager Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both saw null from creating two
                // instances.
                if (instance == null)
                {
                    lock (_lock)
                    {
                        if (instance == null)
                        {
                            instance = new ConnectionManager();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns an open SqlConnection to the Datahub database; the caller owns it and must
        /// dispose it, as ClientStateHelper does with using.
        /// </summary>
        public static SqlConnection GetDatahubConnection()
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(DatahubConnectionConString))
                {
                    throw new InvalidOperationException("Datahub connection string is empty");
                }

                // A newly constructed connection starts closed, so it is opened before being
                // returned; any exception from Open reaches the caller.
                var datahubConnection = new SqlConnection(DatahubConnectionConString);
                if (datahubConnection.State != System.Data.ConnectionState.Open)
                {
                    datahubConnection.Open();
                }

                return datahubConnection;
            }
        }

        /// <summary>
        /// Same pattern as GetDatahubConnection, against the C5 connection string.
        /// </summary>
        public static SqlConnection GetC5Connection()
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(C5ConnectionConString))
                {
                    throw new InvalidOperationException("C5 connection string is empty");
                }

                var c5Connection = new SqlConnection(C5ConnectionConString);
                if (c5Connection.State != System.Data.ConnectionState.Open)
                {
                    c5Connection.Open();
                }

                return c5Connection;
            }
        }

        /// <summary>
        /// Same pattern as GetDatahubConnection, against the Apport connection string.
        /// </summary>
        public static SqlConnection GetApportConnection()
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(ApportConnectionConString))
                {
                    throw new InvalidOperationException("Apport connection string is empty");
                }

                var apportConnection = new SqlConnection(ApportConnectionConString);
                if (apportConnection.State != System.Data.ConnectionState.Open)
                {
                    apportConnection.Open();
                }

                return apportConnection;
            }
        }

        /// <summary>
        /// Same pattern but returns an Npgsql connection. The check here tests for Closed rather
        /// than not-Open, which for a fresh connection leads to the same Open call.
        /// </summary>
        public static NpgsqlConnection GetWebapiConnection()
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(webApiDoDbConnString))
                {
                    throw new InvalidOperationException("Webapi connection string is empty");
                }

                var webApiDoDb = new NpgsqlConnection(webApiDoDbConnString);
                if (webApiDoDb.State == System.Data.ConnectionState.Closed)
                {
                    webApiDoDb.Open();
                }

                return webApiDoDb;
            }


        }

        /// <summary>
        /// Same pattern as GetDatahubConnection, against the Autostore Emanager connection string.
        /// </summary>
        public static SqlConnection GetAutostoreEmanagerConnection()
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(AutostoreEmanagerConnString))
                {
                    throw new InvalidOperationException("Autostore Emanager connection string is empty");
                }

                var autostoreConnection = new SqlConnection(AutostoreEmanagerConnString);
                if (autostoreConnection.State == System.Data.ConnectionState.Closed)
                {
                    autostoreConnection.Open();
                }

                return autostoreConnection;
            }

        }

        /// <summary>
        /// Same pattern as GetDatahubConnection, against the Autostore connection string.
        /// </summary>
        public static SqlConnection GetAutostoreConnection()
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(AutostoreConnString))
                {
                    throw new InvalidOperationException("Autostore connection string is empty");
                }

                var autostoreConnection = new SqlConnection(AutostoreConnString);
                if (autostoreConnection.State == System.Data.ConnectionState.Closed)
                {
                    autostoreConnection.Open();
                }

                return autostoreConnection;
            }

        }

        /// <summary>
        /// Same pattern, returning an opened MySqlConnection.
        /// </summary>
        public static MySqlConnection GetMySQLConnection()
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(MySQLConnString))
                {
                    throw new InvalidOperationException("MySQL connection string is empty");
                }

                var mySqlConnection = new MySqlConnection(MySQLConnString);
                if (mySqlConnection.State == System.Data.ConnectionState.Closed)
                {
                    mySqlConnection.Open();
                }

                return mySqlConnection;
            }

        }

        /// <summary>
        /// Same pattern as GetDatahubConnection, against the AGR connection string.
        /// </summary>
        public static SqlConnection GetAGRSQLConnection()
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(AGRConnString))
                {
                    throw new InvalidOperationException("AGRSQL connection string is empty");
                }

                var sqlConnection = new SqlConnection(AGRConnString);
                if (sqlConnection.State == System.Data.ConnectionState.Closed)
                {
                    sqlConnection.Open();
                }

                return sqlConnection;
            }
        }

        /// <summary>
        /// Returns the process-wide Marten document store, creating it from the MartenDB connection
        /// string on first call; later calls return the same instance. The connection string is
        /// still checked on every call.
        /// </summary>
        public static IDocumentStore GetMartenDocumentStore()
        {
            lock (_lock)
            {
                if (string.IsNullOrWhiteSpace(MartenDBConnString))
                {
                    throw new InvalidOperationException("MartenDB connection string is empty");
                }

                // Reading Instance here may take _lock again on the same thread; C# locks are
                // reentrant, so this does not deadlock.
                if (Instance._documentStore == null)
                {
                    Instance._documentStore = DocumentStore.For(MartenDBConnString);
                }

                return Instance._documentStore;
            }

        }

        /// <summary>
        /// Builds the rule-set store resolver once and caches it on Instance. Configuration comes
        /// only from environment variables. The environment name is DOTNET_ENVIRONMENT, then
        /// ASPNETCORE_ENVIRONMENT, then "Production", so with neither variable set Resolve receives
        /// "Production".
        /// </summary>
        public static IRuleSetCollectionStoreResolver GetRuleSetCollectionStoreResolver()
        {
            lock (_lock)
            {
                if (Instance._ruleSetCollectionStoreResolver == null)
                {
                    var configuration = new ConfigurationManager();
                    configuration.AddEnvironmentVariables();

                    var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                        ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")
                        ?? "Production";

                    // The secrets connector's lookup is passed for both delegate parameters of
                    // Resolve.
                    var resolvedPersistenceOptions = RulesPersistenceConfigurationResolver.Resolve(
                        configuration,
                        environment,
                        SecretsConnector.GetSecretValue,
                        SecretsConnector.GetSecretValue);

                    Instance._ruleSetCollectionStoreResolver = new ConfiguredRuleSetCollectionStoreResolver(resolvedPersistenceOptions);
                }

                return Instance._ruleSetCollectionStoreResolver;
            }
        }
    }
}
