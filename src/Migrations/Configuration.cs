using System.Data.Entity.Migrations;
using SyrveSevenRooms.DAL;

namespace SyrveSevenRooms.Migrations
{
    /// <summary>
    /// The database follows the model through automatic migrations; a change that would lose data
    /// is refused.
    /// </summary>
    internal sealed class Configuration : DbMigrationsConfiguration<PluginDbContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = false;
        }
    }
}
