// Stand-in for the host server that loads the connector. The host is not on these machines and
// is not rebuilt: this holds only the contract and import-model members the connector calls, so
// the connector builds and runs. The host's own licence check is not part of it.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Contracts.Data
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }

    public enum AttributeType
    {
        Company,
        Dropdown,
        Flag,
        Person,
        Date,
        Double,
        Integer,
        Text
    }

    public interface ILogger
    {
        void LogMessage(string message, LogLevel level);
    }
}

namespace Contracts.Data.ImportModel
{
    public enum ImportMode
    {
        CreateOrUpdate,
        FindOnlyUsingMatchingRules
    }

    /// <summary>
    /// A source field's value, with the host attribute the field is mapped to, if any.
    /// </summary>
    public class Attribute
    {
        public string SourceField { get; set; }
        public object Value { get; set; }
        public int? AttributeId { get; set; }
    }

    public class AttributeList : List<Attribute>
    {
        public static AttributeList Create(IEnumerable<Attribute> attributes)
        {
            var list = new AttributeList();
            list.AddRange(attributes);
            return list;
        }
    }

    public class Address
    {
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string PostCode { get; set; }
        public string Country { get; set; }
    }

    /// <summary>
    /// Identity is made from the identifying rules in the order they were set, so two entities
    /// identified alike have the same Identity.
    /// </summary>
    public abstract class AttributedImportEntity
    {
        private readonly List<string> _identity_rules = new List<string>();

        public AttributeList Attributes { get; set; } = new AttributeList();
        public bool IncludedInTestMode { get; set; }
        public string Identity => string.Join("|", _identity_rules);

        /// <summary>
        /// A null attribute, such as one for an unmapped field, adds no rule.
        /// </summary>
        public void IdentifyByAttribute(Attribute attribute)
        {
            if (attribute == null) { return; }
            _identity_rules.Add($"attribute {attribute.AttributeId}={Convert.ToString(attribute.Value, CultureInfo.InvariantCulture)}");
        }

        public void IdentifyByProperty(string property_name)
        {
            var value = GetType().GetProperty(property_name).GetValue(this);
            _identity_rules.Add($"{property_name}={Convert.ToString(value, CultureInfo.InvariantCulture)}");
        }

        protected void AddIdentityRule(string rule) => _identity_rules.Add(rule);
    }

    public class Contact : AttributedImportEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public ImportMode ImportMode { get; set; }

        public void IdentifyByEntityID(int entity_id) => AddIdentityRule($"entity {entity_id}");
    }

    public class Company : AttributedImportEntity
    {
        public string Name { get; set; }
        public bool Active { get; set; }
        public List<Contact> StaffContacts { get; set; } = new List<Contact>();
    }

    public class Project : AttributedImportEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<Project> Projects { get; set; } = new List<Project>();
    }

    public class ModelRoot
    {
        public List<Contact> Contacts { get; set; } = new List<Contact>();
        public List<Company> Companies { get; set; } = new List<Company>();
        public List<Project> Projects { get; set; } = new List<Project>();
        public bool IsTestMode { get; set; }
    }
}
