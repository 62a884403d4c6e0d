/*
 * Static helpers that translate Deltek metadata and values into the connector's terms: the entity
 * and field-type enums, the attribute types a custom field may map to, status code labels and date
 * parsing.
 */
using Contracts.Data;
using System;
using System.Collections.Generic;

namespace ConnectorDeltek
{

    public static class MappingHelper
    {
        /// <summary>
        /// The four entity kinds that APIService resolves custom fields and dropdowns for; any
        /// value outside them makes those calls throw.
        /// </summary>
        public enum DeltekEntityType
        {
            Employee,
            Contact,
            Company,
            Project
        }

        /// <summary>
        /// Member names must match the metadata FieldType text, case aside, because GetCustomFields
        /// parses it with Enum.TryParse and skips fields that do not match.
        /// </summary>
        public enum FieldType
        {
            Checkbox,
            String,
            Firm,
            Contact,
            Currency,
            Date,
            Datetime,
            Dropdown,
            Employee,
            Memo,
            Phone,
            URL,
            Numeric
        }

        /// <summary>
        /// Text is added last for every type, so any field can map to a text attribute. Example:
        /// Currency gives Double, Integer, Text; String or Memo give Text alone.
        /// </summary>
        public static List<AttributeType> GetAttributeTypes(FieldType field_type)
        {
            var res = new List<AttributeType>();
            switch (field_type)
            {
                case FieldType.Firm:
                    res.Add(AttributeType.Company);
                    break;
                case FieldType.Dropdown:
                    res.Add(AttributeType.Dropdown);
                    break;
                case FieldType.Checkbox:
                    res.Add(AttributeType.Flag);
                    break;
                case FieldType.Contact:
                case FieldType.Employee:
                    res.Add(AttributeType.Person);
                    break;
                case FieldType.Date:
                case FieldType.Datetime:
                    res.Add(AttributeType.Date);
                    break;
                case FieldType.Currency:
                case FieldType.Numeric:
                    res.AddRange(new[] { AttributeType.Double, AttributeType.Integer });
                    break;
            }

            res.Add(AttributeType.Text);

            return res;
        }

        /// <summary>
        /// Blank input gives an empty string, and unknown codes pass through unchanged. Example: T
        /// gives Terminated, while X gives X.
        /// </summary>
        public static string GetStatusMessage(string status_code)
        {
            if (string.IsNullOrWhiteSpace(status_code))
            {
                return string.Empty;
            }

            switch (status_code)
            {
                case "A":
                    return "Active";
                case "I":
                    return "Inactive";
                case "T":
                    return "Terminated";
                case "D":
                    return "Dormant";
            }

            return status_code;
        }

        /// <summary>
        /// Parses with the current culture and stamps the given kind on the result without shifting
        /// the clock value.
        /// </summary>
        public static DateTime? GetDate(string date_str, DateTimeKind date_type)
        {
            if (string.IsNullOrWhiteSpace(date_str)) { return null; }

            if (DateTime.TryParse(date_str, out var date))
            {
                return DateTime.SpecifyKind(date, date_type);
            }

            return null;
        }

    }
}
