using System;
using System.IO;
using Resto.Front.Api;
using SyrveSevenRooms.DAL;
using SyrveSevenRooms.Properties;
using Xunit;

// The till's plug-in context and the settings are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyrveSevenRooms.Tests
{
    /// <summary>
    /// A fresh stand-in till with its own data storage folder, so each test starts on a new
    /// database, and the settings a filled config would give.
    /// </summary>
    public sealed class TestTill : IDisposable
    {
        public TestTill()
        {
            Directory = Path.Combine(Path.GetTempPath(), "srtest-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            Till = new Till(Directory);
            PluginContext.Attach(Till);
            PluginDbContext.ConfigureForProduction();
            Settings.Default.Reload();
            Set("ServerAddress", "http://127.0.0.1:1");
            Set("ClientId", "client");
            Set("ClientSecret", "secret");
            Set("VenueGroupId", "group-1");
            Set("VenueId", "venue-1");
            Set("PosId", "pos-1");
            Set("SyrveUserPin", "1111");
        }

        public string Directory { get; }
        public Till Till { get; }

        public static void Set(string name, object value) => Settings.Default[name] = value;

        public void Dispose()
        {
            Settings.Default.Reload();
            try { System.IO.Directory.Delete(Directory, true); } catch (IOException) { }
        }
    }
}
