/*
 * Gives each test its own server and connector. The constructor loads and may edit the sample
 * data, finds a port, starts the server and points the connector at it. Set changes configuration
 * entries, Engine and Import build engines that all share one Logger, and the static readers pull
 * attribute values out of the model. Dispose stops the server, so instances belong in using
 * blocks.
 */
using ConnectorDeltek.Example;
using Contracts.Data.ImportModel;
using DeltekApi;
using Newtonsoft.Json.Linq;
using SynergyServerScripting.Connectors;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ConnectorDeltek.Tests
{
    /// <summary>
    /// Starts the Deltek API replacement on a free port with the sample data, changed as a test
    /// needs, and reads the sample connector file with its base URL pointed at that server.
    /// </summary>
    public sealed class SampleApi : IDisposable
    {
        private readonly DeltekApiServer _server;

        public SampleApi(Action<JObject> change_data = null)
        {
            var data = DeltekApiServer.LoadData("data.json");
            // The edit runs before the server starts, so it is in place from the first request.
            change_data?.Invoke(data);

            // Port 0 makes the system pick a free port. The listener is stopped at once so the
            // server can bind that port.
            var free_port = new TcpListener(IPAddress.Loopback, 0);
            free_port.Start();
            var port = ((IPEndPoint)free_port.LocalEndpoint).Port;
            free_port.Stop();

            _server = new DeltekApiServer(data, port);
            _server.Start();
            Connector = ConnectorFile.Load("connector.json");
            Set("Base URL", _server.BaseUrl);
        }

        public ConnectorFile Connector { get; }
        /// <summary>
        /// One logger is shared by every engine this instance creates, so messages from all runs
        /// collect in it.
        /// </summary>
        public ListLogger Logger { get; } = new ListLogger();

        /// <summary>
        /// Single throws if no entry or more than one entry has the name, so a misspelled setting
        /// fails the test.
        /// </summary>
        public void Set(string name, string value) => Connector.configuration.Single(c => c.name == name).value = value;

        public DeltekConnectorEngine Engine(ConnectorRunType run_type) => Connector.CreateEngine(Logger, run_type);

        public ModelRoot Import() => Engine(ConnectorRunType.Scheduled).ExtractData();

        public static object Value(AttributedImportEntity entity, string source_field)
            => entity.Attributes.Single(a => a.SourceField == source_field).Value;

        public static string[] ContactIds(ModelRoot model) => model.Contacts.Select(c => (string)Value(c, "Deltek Contact ID")).ToArray();

        public static string[] CompanyIds(ModelRoot model) => model.Companies.Select(c => (string)Value(c, "Deltek Company ID")).ToArray();

        public static string[] JobNumbers(ModelRoot model) => model.Projects.Select(p => (string)Value(p, "Job Number")).ToArray();

        public void Dispose() => _server.Dispose();
    }
}
