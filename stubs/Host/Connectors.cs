// Stand-in for the host server's connector contracts: the connector settings the host hands in,
// and the base engine whose public calls the host makes. Only what the connector calls is here;
// the host's licence check is the host's and is not rebuilt.
using Contracts.Data;
using Contracts.Data.ImportModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Attribute = Contracts.Data.ImportModel.Attribute;

namespace SynergyServerScripting.Connectors
{
    public enum ConnectorRunType
    {
        Scheduled,
        Manual
    }

    public enum ConnectorMappingEntityType
    {
        Project,
        Contact,
        Company
    }

    public class ConnectorConfiguration
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class ConnectorMapping
    {
        public string source_field { get; set; }
        public int? attributeid { get; set; }
    }

    public class ConnectorCustomFieldDefaultMapping
    {
        public ConnectorMappingEntityType entity_type { get; set; }
        public string source_field { get; set; }
    }

    public class ConnectorInfo
    {
        public List<ConnectorConfiguration> configuration { get; set; }
        public int run_as_user_id { get; set; }
        public List<ConnectorMapping> mappings { get; set; }
        public List<ConnectorCustomFieldDefaultMapping> custom_field_default_mappings { get; set; }
    }

    /// <summary>
    /// A test-mode setting, such as a name or number picking the records a manual run fetches.
    /// </summary>
    public class ConnectorManualModeSetting
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ConnectorMappingExclusion
    {
        public ConnectorMappingEntityType entity_type { get; set; }
    }

    public class ConnectorCustomField
    {
        public ConnectorCustomField(ConnectorMappingEntityType entity_type, string display_name, string system_name, List<AttributeType> attribute_types)
        {
            EntityType = entity_type;
            DisplayName = display_name;
            SystemName = system_name;
            AttributeTypes = attribute_types;
        }

        public ConnectorMappingEntityType EntityType { get; }
        public string DisplayName { get; }
        public string SystemName { get; }
        public List<AttributeType> AttributeTypes { get; }
    }

    public class ConnectorLicenseDetail
    {
        public Guid ConnectorLicenseId { get; set; }
        public bool RequiresLicense { get; set; }
    }

    public abstract class BaseConnectorEngine
    {
        protected readonly ConnectorInfo _connector_instance;
        protected readonly ILogger _logger;
        protected readonly ConnectorRunType _connector_run_type;
        protected readonly List<ConnectorManualModeSetting> _manual_mode_settings;
        private readonly List<ConnectorMappingExclusion> _mapping_exclusions;

        protected BaseConnectorEngine(ConnectorInfo connector_instance, ILogger logger, ConnectorRunType connector_run_type, List<ConnectorManualModeSetting> manual_mode_settings, List<ConnectorMappingExclusion> mapping_exclusions)
        {
            _connector_instance = connector_instance;
            _logger = logger;
            _connector_run_type = connector_run_type;
            _manual_mode_settings = manual_mode_settings;
            _mapping_exclusions = mapping_exclusions;
        }

        protected abstract int EngineRevision { get; }
        public abstract Dictionary<string, string> RequiredServerSettings { get; set; }
        public abstract ModelRoot MyExtractData();
        protected abstract void MyConnectionTest();
        protected abstract List<ConnectorCustomField> MyExtractPreLoadAttributes();
        public abstract ConnectorLicenseDetail GetLicenseDetail();
        protected abstract void ApplyTestModeFiltering(ModelRoot data);

        public ModelRoot ExtractData()
        {
            var data = MyExtractData();
            ApplyTestModeFiltering(data);
            return data;
        }

        public void ConnectionTest() => MyConnectionTest();

        public List<ConnectorCustomField> ExtractPreLoadAttributes() => MyExtractPreLoadAttributes();

        /// <summary>
        /// The attribute carries the id of the host attribute its source field is mapped to, or
        /// none when the field is not mapped.
        /// </summary>
        protected Attribute CreateAttrib(string source_field, object value)
        {
            var mapping = _connector_instance.mappings?.FirstOrDefault(m => m.source_field == source_field && m.attributeid != null);
            return new Attribute { SourceField = source_field, Value = value, AttributeId = mapping?.attributeid };
        }

        /// <summary>
        /// The entity's attribute for the source field when that field is mapped, else null.
        /// </summary>
        protected Attribute ResolveMappedAttrib(AttributedImportEntity entity, string source_field)
            => entity.Attributes?.FirstOrDefault(a => a.SourceField == source_field && a.AttributeId != null);

        protected bool EntityIsExcluded(ConnectorMappingEntityType entity_type)
            => _mapping_exclusions != null && _mapping_exclusions.Any(e => e.entity_type == entity_type);

        protected void MarkFilterEntityIncluded<T>(IEnumerable<T> entities, Func<T, bool> predicate) where T : AttributedImportEntity
        {
            foreach (var entity in entities.Where(predicate))
            {
                entity.IncludedInTestMode = true;
            }
        }
    }
}
