/*
 * Checks that a bad connector setting makes ConnectionTest throw a plain Exception whose message
 * is also logged at Error level. The cases cover an empty required field, a Base URL still holding
 * its {domain} placeholder, and a culture not in xx-XX form. ListLogger, which the job tests use
 * too, records each message with its level and can hand it to a callback.
 */
using Contracts.Data;
using SynergyServerScripting.Connectors;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ConnectorDeltek.Tests
{
    /// <summary>
    /// The configuration checks stop the connection test with their message before any request;
    /// nothing listens on the base URL, so a request would fail with another message.
    /// </summary>
    public class AccessSettingsTests
    {
        [Theory]
        [InlineData("Deltek Password", "", "The required configuration field [Deltek Password] has not been filled. Connector will not run.")]
        [InlineData("Base URL", "https://{domain}.deltekfirst.com/{domain}/api", "Domain has not been configured for the Deltek Connector's base url configuration")]
        [InlineData("Language/Culture", "english", "Culture must be in the format 'xx-XX' (e.g. en-AU, en-GB etc.)")]
        public void ABadSettingStopsTheConnectionTestWithItsMessage(string name, string value, string message)
        {
            var configuration = new Dictionary<string, string>
            {
                { "Base URL", "http://localhost:1/api" },
                { "Database", "DEMO" },
                { "Consumer Key", "key" },
                { "Consumer Secret", "secret" },
                { "Deltek Username", "user" },
                { "Deltek Password", "password" },
                { "Language/Culture", "" }
            };
            // Only the setting under test is replaced; every other stays valid. Any failure
            // therefore comes from that one setting, and an empty culture on its own must pass.
            configuration[name] = value;
            var connector = new ConnectorInfo
            {
                configuration = configuration.Select(c => new ConnectorConfiguration { name = c.Key, value = c.Value }).ToList(),
                mappings = new List<ConnectorMapping>()
            };
            var logger = new ListLogger();

            // Built directly with three arguments: no test-mode settings or mapping exclusions.
            var error = Assert.Throws<Exception>(() => new DeltekConnectorEngine(connector, logger, ConnectorRunType.Scheduled).ConnectionTest());

            Assert.Equal(message, error.Message);
            Assert.Contains((message, LogLevel.Error), logger.Messages);
        }
    }

    public class ListLogger : ILogger
    {
        public List<(string, LogLevel)> Messages { get; } = new List<(string, LogLevel)>();

        /// <summary>
        /// When this is null, messages are still recorded and no callback is made.
        /// </summary>
        public Action<string> OnMessage { get; set; }

        public void LogMessage(string message, LogLevel level)
        {
            // Recorded before the callback runs, so a callback that throws still leaves the
            // message in the list.
            Messages.Add((message, level));
            OnMessage?.Invoke(message);
        }
    }
}
