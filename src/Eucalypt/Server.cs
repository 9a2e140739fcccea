/*
 * Starts the server in a fixed order. Main picks the settings path, and Start parses the key=value
 * settings and points dbManager at a DatabaseManager. It then proves that a connection opens, runs
 * each manager's Init, and only after that opens the game, MUS and web ports. Every later query
 * goes through the static dbManager, so Init must run before any GetClient call. Any exception
 * during start ends the process with exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Holo;
using Holo.Managers;
using Holo.Socketservers;
using Ion.Storage;

namespace Eucalypt
{
    /// <summary>
    /// The database every query takes its client from.
    /// </summary>
    public static class dbManager
    {
        /// <summary>
        /// Null until Init runs, so a GetClient call before that throws NullReferenceException.
        /// </summary>
        private static DatabaseManager Manager;

        internal static void Init(DatabaseManager Manager)
        {
            dbManager.Manager = Manager;
        }

        public static DatabaseClient GetClient()
        {
            return Manager.GetClient();
        }
    }

    /// <summary>
    /// The start of the server: reads the settings file, loads what the managers need from the
    /// database and opens the game, MUS and web ports.
    /// </summary>
    public static class Server
    {
        public static void Main(string[] args)
        {
            // With no argument the file is settings.ini beside the executable, not in the working
            // directory.
            string settingsFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.ini");
            try
            {
                Start(settingsFile);
            }
            catch (Exception e)
            {
                // A missing key (KeyNotFoundException), a bad number (FormatException) or a failed
                // database connection in Start all end up here.
                Out.WriteError("The server could not start: " + e.Message);
                Environment.Exit(1);
            }
            // Keeps the main thread from returning once start has succeeded.
            Thread.Sleep(Timeout.Infinite);
        }

        internal static void Start(string settingsFile)
        {
            Dictionary<string, string> Settings = readSettings(settingsFile);
            Out.WriteLine("Settings read from " + settingsFile + ".", Out.logFlags.ImportantAction);

            Database Database = new Database(Settings["db.name"], uint.Parse(Settings["db.pool.minsize"]), uint.Parse(Settings["db.pool.maxsize"]));
            dbManager.Init(new DatabaseManager(Settings["db.host"], uint.Parse(Settings["db.port"]), Settings["db.username"], Settings["db.password"], Database));
            // Opening and disposing one client makes an unreachable database throw here, before
            // any manager loads.
            using (DatabaseClient dbClient = dbManager.GetClient())
                Out.WriteLine("Connected to database " + Database.Name + ".", Out.logFlags.ImportantAction);

            Config.Init();
            stringManager.Init();
            catalogueManager.Init();
            cameraManager.Init();
            petManager.Init();

            string bindIP = Settings["server.bind"];
            // The ports open last, after every manager's Init has returned.
            gameSocketServer.Init(bindIP, int.Parse(Settings["game.port"]));
            musSocketServer.Init(bindIP, int.Parse(Settings["mus.port"]));
            webSocketServer.Init(bindIP, int.Parse(Settings["web.port"]));
            Out.WriteLine("Server ready.", Out.logFlags.ImportantAction);
        }

        /// <summary>
        /// key=value lines; empty lines and lines starting with # are skipped.
        /// </summary>
        private static Dictionary<string, string> readSettings(string settingsFile)
        {
            Dictionary<string, string> Settings = new Dictionary<string, string>();
            foreach (string Line in File.ReadAllLines(settingsFile))
            {
                string Entry = Line.Trim();
                // The line is split at the first '=' only, so "a=b=c" gives key "a" and value
                // "b=c". A repeated key keeps its last value.
                int Equals = Entry.IndexOf('=');
                if (Entry.Length == 0 || Entry.StartsWith("#") || Equals < 0)
                    continue;
                Settings[Entry.Substring(0, Equals).Trim()] = Entry.Substring(Equals + 1).Trim();
            }
            return Settings;
        }
    }
}
