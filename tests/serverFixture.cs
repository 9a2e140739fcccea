using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Holo.Tests
{
    /// <summary>
    /// Starts the server once, as Eucalypt's Main does, against the database that ./run test
    /// makes fresh (holo_test, or $HOLO_TEST_DB), on ports the system picks.
    /// </summary>
    public class serverFixture
    {
        private static bool Started;

        public serverFixture()
        {
            lock (typeof(serverFixture))
            {
                if (Started)
                    return;
                string Settings = Path.GetTempFileName();
                string Source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini");
                File.WriteAllText(Settings, File.ReadAllText(Source)
                    .Replace("db.name=holo\n", "db.name=" + (Environment.GetEnvironmentVariable("HOLO_TEST_DB") ?? "holo_test") + "\n")
                    .Replace("game.port=21000", "game.port=0").Replace("mus.port=21001", "mus.port=0").Replace("web.port=21002", "web.port=0"));
                Eucalypt.Server.Start(Settings);
                Started = true;
            }
        }
    }

    [CollectionDefinition("server")]
    public class serverCollection : ICollectionFixture<serverFixture>
    {
    }
}
