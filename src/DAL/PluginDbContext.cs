/*
 * Sets up the Entity Framework 6 context over a SQL Server Compact 4.0 file kept in a
 * SyrveSevenRooms folder under the host's data storage directory, exposing the five sets the
 * repository works with. SqlCeConfiguration registers the Compact provider and connection factory,
 * and ConfigureForProduction installs an initializer that migrates the file to the latest schema
 * when the context is first used.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServerCompact;
using System.IO;
using Resto.Front.Api;
using SyrveSevenRooms.DAL.Entities;
using SyrveSevenRooms.Migrations;

namespace SyrveSevenRooms.DAL
{
    // SQL CE 4.0 DbConfiguration — prevents EF from auto-detecting full SQL Server in plugin context
    internal class SqlCeConfiguration : DbConfiguration
    {
        public SqlCeConfiguration()
        {
            SetProviderServices("System.Data.SqlServerCe.4.0", SqlCeProviderServices.Instance);
            SetDefaultConnectionFactory(new SqlCeConnectionFactory("System.Data.SqlServerCe.4.0"));
        }
    }

    internal class PluginDbContext : DbContext
    {
        /// <summary>
        /// Must run before the first PluginDbContext is created, because the initializer is applied
        /// when the context type is first used.
        /// </summary>
        internal static void ConfigureForProduction()
        {
            Database.SetInitializer(new MigrateDatabaseToLatestVersion<PluginDbContext, Configuration>());
        }

        private static string GetDbPath()
        {
            var dataDir = Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(),
                "SyrveSevenRooms");
            // CreateDirectory does nothing when the folder already exists, so this is safe on
            // every construction and lets the database file be created inside it.
            Directory.CreateDirectory(dataDir);
            return Path.Combine(dataDir, "sevenrooms.sdf");
        }

        /// <summary>
        /// Used by the repository's default factory, so every context it opens points at the same
        /// .sdf file.
        /// </summary>
        public PluginDbContext() : base("Data Source=" + GetDbPath())
        {
        }

        // Accept explicit connection string
        internal PluginDbContext(string connectionString) : base(connectionString)
        {
        }

        public DbSet<ReservationEntity> Reservations { get; set; }
        public DbSet<OutboxEntity> Outbox { get; set; }
        public DbSet<SyncCheckpointEntity> Checkpoints { get; set; }
        public DbSet<TableWaitEntity> TableWaitIndex { get; set; }
        public DbSet<AuditLogEntity> AuditLog { get; set; }

        protected override void OnModelCreating(DbModelBuilder mb)
        {
            mb.Conventions.Remove<System.Data.Entity.ModelConfiguration.Conventions.PluralizingTableNameConvention>();
            // Key order matters: Find on these sets takes values in this order, as the repository
            // does with (venueGroupId, venueId) and (reservationId, tableNumber).
            mb.Entity<SyncCheckpointEntity>().HasKey(e => new { e.VenueGroupId, e.VenueId });
            mb.Entity<TableWaitEntity>().HasKey(e => new { e.ReservationId, e.TableNumber });
        }
    }
}
