// Stands in for SQL Server Compact's EF6 provider services; the same database is kept in SQLite.
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.Migrations.Sql;
using System.Data.SQLite;
using System.IO;

namespace System.Data.Entity.SqlServerCompact
{
    public sealed class SqlCeProviderServices : DbProviderServices
    {
        internal const string InvariantName = "System.Data.SqlServerCe.4.0";
        private const string ManifestToken = "4.0";

        public static SqlCeProviderServices Instance { get; } = new SqlCeProviderServices();

        private SqlCeProviderServices()
        {
        }

        /// <summary>
        /// Answers EF's questions about the provider by its invariant name, so that the
        /// registration by name alone is enough.
        /// </summary>
        public override object GetService(Type type, object key)
        {
            if (type == typeof(IProviderInvariantName) && key is SQLiteFactory)
                return new ProviderName();
            // For this invariant name EF gets SQLite's factory, where SQL Server Compact's
            // provider gives its own.
            if (type == typeof(DbProviderFactory) && InvariantName.Equals(key))
                return SQLiteFactory.Instance;
            if (type == typeof(Func<MigrationSqlGenerator>) && InvariantName.Equals(key))
                return (Func<MigrationSqlGenerator>)(() => new SqliteMigrationSqlGenerator());
            return base.GetService(type, key);
        }

        protected override string GetDbProviderManifestToken(DbConnection connection) => ManifestToken;

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken) => SqliteManifest.Instance;

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return CreateCommandDefinition(SqlGenerator.CreateCommand(commandTree));
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, Lazy<StoreItemCollection> storeItemCollection)
        {
            return File.Exists(FilePath(connection));
        }

        /// <summary>An empty database file; the migrations make its tables.</summary>
        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            // commandTimeout and storeItemCollection are not used, unlike SQL Server Compact's
            // provider, which also runs the DDL for the store items; opening the SQLite connection
            // makes the file.
            using (var created = new SQLiteConnection(connection.ConnectionString))
                created.Open();
        }

        private static string FilePath(DbConnection connection)
        {
            return new SQLiteConnectionStringBuilder(connection.ConnectionString).DataSource;
        }

        private sealed class ProviderName : IProviderInvariantName
        {
            public string Name => InvariantName;
        }
    }
}
