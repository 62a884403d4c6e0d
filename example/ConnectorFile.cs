using Contracts.Data;
using Newtonsoft.Json;
using SynergyServerScripting.Connectors;
using System.Collections.Generic;
using System.IO;

namespace ConnectorDeltek.Example
{
    /// <summary>
    /// The connector settings a host hands the engine, read from a file: the ConnectorInfo, plus
    /// the test-mode settings and the mapping exclusions.
    /// </summary>
    public class ConnectorFile : ConnectorInfo
    {
        public List<ConnectorManualModeSetting> test_mode_settings { get; set; }
        public List<ConnectorMappingExclusion> mapping_exclusions { get; set; }

        public static ConnectorFile Load(string path) => JsonConvert.DeserializeObject<ConnectorFile>(File.ReadAllText(path));

        public DeltekConnectorEngine CreateEngine(ILogger logger, ConnectorRunType run_type)
            => new DeltekConnectorEngine(this, logger, run_type, test_mode_settings, mapping_exclusions);
    }
}
