// Stands in for SQL Server Compact's migration SQL generator: the tables of a new database and its
// migration history rows, in SQLite.
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Linq;

namespace System.Data.Entity.SqlServerCompact
{
    internal sealed class SqliteMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            return migrationOperations.SelectMany(Generate).Select(sql => new MigrationStatement { Sql = sql }).ToList();
        }

        private static IEnumerable<string> Generate(MigrationOperation operation)
        {
            switch (operation)
            {
                case CreateTableOperation table:
                    return new[] { CreateTable(table) };
                case HistoryOperation history:
                    return history.CommandTrees.Select(SqlGenerator.Literal);
                default:
                    // Only table creation and history rows become SQL; adding a column, dropping a
                    // table and every other operation throw, where SQL Server Compact's generator
                    // writes them.
                    throw new NotSupportedException(operation.GetType().Name + " is not supported by the SQLite store");
            }
        }

        private static string CreateTable(CreateTableOperation table)
        {
            var key = table.PrimaryKey?.Columns ?? new List<string>();
            // A single identity key becomes SQLite's own row id.
            var rowIdKey = key.Count == 1 && table.Columns.Single(c => c.Name == key[0]).IsIdentity;
            var lines = table.Columns.Select(c => Quote(c.Name) + " "
                + (rowIdKey && c.Name == key[0] ? "INTEGER PRIMARY KEY AUTOINCREMENT" : Type(c) + (c.IsNullable == false ? " NOT NULL" : "")))
                .ToList();
            if (!rowIdKey && key.Count > 0)
                lines.Add("PRIMARY KEY (" + string.Join(", ", key.Select(Quote)) + ")");
            return "CREATE TABLE " + Quote(Name(table.Name)) + " (\n  " + string.Join(",\n  ", lines) + "\n)";
        }

        private static string Type(ColumnModel column)
        {
            return column.StoreType ?? SqliteManifest.StoreTypeName(column.Type);
        }

        /// <summary>SQLite has no schemas, so "dbo.name" is kept as "name".</summary>
        private static string Name(string name) => name.Substring(name.LastIndexOf('.') + 1);

        private static string Quote(string name) => "\"" + name + "\"";
    }
}
