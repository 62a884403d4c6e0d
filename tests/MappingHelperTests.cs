/*
 * Checks the static mapping helpers by calling them directly. It covers which attribute types each
 * field type may map to, how status codes become words, and how date text is parsed into a value
 * of a given kind.
 */
using Contracts.Data;
using System;
using Xunit;
using static ConnectorDeltek.MappingHelper;

namespace ConnectorDeltek.Tests
{
    public class MappingHelperTests
    {
        [Fact]
        public void EachFieldTypeMapsToItsAttributeTypesWithTextLast()
        {
            Assert.Equal(new[] { AttributeType.Company, AttributeType.Text }, GetAttributeTypes(FieldType.Firm));
            Assert.Equal(new[] { AttributeType.Dropdown, AttributeType.Text }, GetAttributeTypes(FieldType.Dropdown));
            Assert.Equal(new[] { AttributeType.Flag, AttributeType.Text }, GetAttributeTypes(FieldType.Checkbox));
            Assert.Equal(new[] { AttributeType.Person, AttributeType.Text }, GetAttributeTypes(FieldType.Contact));
            Assert.Equal(new[] { AttributeType.Date, AttributeType.Text }, GetAttributeTypes(FieldType.Datetime));
            // Currency is the only case here with three targets: Double comes before Integer, and
            // Text is last as in every other case.
            Assert.Equal(new[] { AttributeType.Double, AttributeType.Integer, AttributeType.Text }, GetAttributeTypes(FieldType.Currency));
            Assert.Equal(new[] { AttributeType.Text }, GetAttributeTypes(FieldType.Memo));
        }

        [Fact]
        public void StatusCodesBecomeWordsBlankBecomesEmptyAndUnknownStays()
        {
            Assert.Equal("Active", GetStatusMessage("A"));
            Assert.Equal("Inactive", GetStatusMessage("I"));
            Assert.Equal("Terminated", GetStatusMessage("T"));
            Assert.Equal("Dormant", GetStatusMessage("D"));
            // A code made only of spaces gives an empty string, not "  ".
            Assert.Equal(string.Empty, GetStatusMessage("  "));
            // An unknown code comes back unchanged rather than as empty or an error.
            Assert.Equal("X", GetStatusMessage("X"));
        }

        [Fact]
        public void DatesKeepTheirTimeTakeTheGivenKindAndBadTextGivesNull()
        {
            var date = GetDate("2026-03-04T10:30:00", DateTimeKind.Utc);
            // DateTime equality compares ticks and ignores Kind, so the next line checks the kind
            // on its own.
            Assert.Equal(new DateTime(2026, 3, 4, 10, 30, 0), date);
            Assert.Equal(DateTimeKind.Utc, date.Value.Kind);
            // Both empty text and unparseable text give null instead of throwing.
            Assert.Null(GetDate("", DateTimeKind.Local));
            Assert.Null(GetDate("not a date", DateTimeKind.Local));
        }
    }
}
