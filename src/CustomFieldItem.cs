using Contracts.Data.ImportModel;

namespace ConnectorDeltek
{
    /// <summary>
    /// A custom field from the Deltek metadata: its caption, its field name and its type.
    /// </summary>
    public class CustomFieldItem
    {
        public string DisplayName { get; set; }
        public string SystemName { get; set; }
        public MappingHelper.FieldType Type { get; set; }
    }

    /// <summary>
    /// A custom field value that holds the id of another record, queued on its entity until
    /// every record is loaded and the id can be resolved.
    /// </summary>
    public class EntityCustomField
    {
        public EntityCustomField(CustomFieldItem item, string id, AttributedImportEntity entity)
        {
            Item = item;
            Id = id;
            Entity = entity;
        }

        public CustomFieldItem Item { get; }
        public string Id { get; }
        public AttributedImportEntity Entity { get; }
    }
}
