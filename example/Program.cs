// The host's part, and no more: reads a connector file, creates the engine with a logger that
// prints to the console, and runs one command. Server settings are kept in a file between runs.
using Contracts.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SynergyServerScripting.Connectors;
using System;
using System.Collections.Generic;
using System.IO;

namespace ConnectorDeltek.Example
{
    /// <summary>
    /// Each command is a single run. A failure of any kind is turned into an exit code and a
    /// message on standard error.
    /// </summary>
    public static class Program
    {
        private class ConsoleLogger : ILogger
        {
            public void LogMessage(string message, LogLevel level) => Console.Error.WriteLine($"[{level}] {message}");
        }

        /// <summary>
        /// Exit code 2 means a usage error or an unknown command, 1 means an engine call threw, and
        /// 0 means success.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length > 3)
            {
                Console.Error.WriteLine("usage: Example <test|fields|import|manual> <connector file> [server settings file, default server-settings.json]");
                return 2;
            }

            var command = args[0];
            var connector = ConnectorFile.Load(args[1]);
            // A relative default name, so the settings file is looked for in the current working
            // directory.
            var settings_file = args.Length == 3 ? args[2] : "server-settings.json";
            // Only "manual" gives a Manual run. Every other command, unknown ones included, gives
            // Scheduled. The connector file is loaded and the engine built before the command is
            // checked, so an unknown command still fails on a bad connector file first.
            var engine = connector.CreateEngine(new ConsoleLogger(), command == "manual" ? ConnectorRunType.Manual : ConnectorRunType.Scheduled);

            // With no settings file yet, the engine keeps whatever RequiredServerSettings it
            // starts with.
            if (File.Exists(settings_file))
            {
                // Set before any engine call, so the engine sees the values the last successful
                // run wrote back.
                engine.RequiredServerSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settings_file));
            }

            try
            {
                switch (command)
                {
                    case "test":
                        engine.ConnectionTest();
                        Console.WriteLine("Connection test passed.");
                        break;
                    case "fields":
                        Print(engine.ExtractPreLoadAttributes());
                        break;
                    case "import":
                    // Import and manual make the same call. They differ only by the run type given
                    // to the engine above.
                    case "manual":
                        Print(engine.ExtractData());
                        break;
                    default:
                        Console.Error.WriteLine($"Unknown command [{command}]");
                        return 2;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Failed: {e.Message}");
                return 1;
            }

            // This is reached only on success, after test, fields, import or manual. A failed or
            // unknown command returns earlier and leaves the file as it was.
            File.WriteAllText(settings_file, JsonConvert.SerializeObject(engine.RequiredServerSettings, Formatting.Indented));
            return 0;
        }

        /// <summary>
        /// Records that refer to each other are written once and referred to by $ref after.
        /// </summary>
        private static void Print(object value)
        {
            // Nulls are left out and enums are written by name, not number.
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                NullValueHandling = NullValueHandling.Ignore,
                Converters = { new StringEnumConverter() }
            };
            Console.WriteLine(JsonConvert.SerializeObject(value, settings));
        }
    }
}
