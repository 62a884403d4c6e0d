/*
 * Runs each connector job through the engine's public calls against a SampleApi that each test
 * creates and disposes. SampleApi also supplies the logger and the helpers ContactIds, CompanyIds,
 * JobNumbers and Value. The tests check sign-in and culture logging, the licence detail, the
 * custom field list, and full and test-mode imports. Assert.Same is used wherever a field holds
 * another record. The test fails if the value is an id or a copy rather than the loaded entity
 * itself.
 */
using ConnectorDeltek.Example;
using Contracts.Data;
using Contracts.Data.ImportModel;
using SynergyServerScripting.Connectors;
using System;
using System.Linq;
using Xunit;
using static ConnectorDeltek.Tests.SampleApi;

namespace ConnectorDeltek.Tests
{
    /// <summary>
    /// One test a job, through the engine's public calls as the example host makes them.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void ConnectionTestSignsInAndLogsTheCulturesAndAWrongPasswordFailsWithTheServersMessage()
        {
            using (var api = new SampleApi())
            {
                api.Engine(ConnectorRunType.Scheduled).ConnectionTest();
                Assert.Contains(("Available culture: en-US", LogLevel.Debug), api.Logger.Messages);
                Assert.Contains(("Available culture: en-AU", LogLevel.Debug), api.Logger.Messages);

                // A fresh engine is built after the change, so it signs in again with the wrong
                // password. The server answers 400 with its refusal text, and the engine's error
                // must carry both the status and that text.
                api.Set("Deltek Password", "wrong");
                var error = Assert.Throws<Exception>(() => api.Engine(ConnectorRunType.Scheduled).ConnectionTest());
                Assert.Contains("400 - Bad Request: Sign-in refused: the Password given is not valid.", error.Message);
            }
        }

        [Fact]
        public void LicenceDetailAsksTheHostForTheConnectorsLicence()
        {
            // No server is needed here; connector.json is read from the test's working directory.
            var licence = ConnectorFile.Load("connector.json").CreateEngine(new ListLogger(), ConnectorRunType.Scheduled).GetLicenseDetail();

            Assert.True(licence.RequiresLicense);
            Assert.Equal(new Guid("AD2502C5-A8FF-40EC-ABCE-A89D9320A075"), licence.ConnectorLicenseId);
        }

        [Fact]
        public void CustomFieldsAreListedPerEntityWithTheirAttributeTypes()
        {
            using (var api = new SampleApi())
            {
                var fields = api.Engine(ConnectorRunType.Scheduled).ExtractPreLoadAttributes();

                // Assert.Equal below compares in order. The list must come project fields first,
                // then contact, then company, each in metadata order. Every type except plain text
                // also offers Text as a second choice.
                var listed = fields.Select(f => $"{f.EntityType} {f.DisplayName} {f.SystemName}: {string.Join(",", f.AttributeTypes)}");
                Assert.Equal(new[]
                {
                    "Project Sector CustSector: Dropdown,Text",
                    "Project Lead CustLead: Person,Text",
                    "Project Joint Venture CustJointVenture: Company,Text",
                    "Project Tender CustTender: Flag,Text",
                    "Contact Skill CustSkill: Dropdown,Text",
                    "Contact First Aid Certified CustFirstAid: Flag,Text",
                    "Contact Mentor CustMentor: Person,Text",
                    "Contact Interest CustInterest: Text",
                    "Contact Newsletter CustNewsletter: Flag,Text",
                    "Contact Referred By CustReferredBy: Person,Text",
                    "Company Industry CustIndustry: Dropdown,Text",
                    "Company Partner Firm CustPartner: Company,Text",
                    "Company Client Since CustSince: Date,Text"
                }, listed);
            }
        }

        [Fact]
        public void FullImportBringsEveryRecordWithItsLinksAndCustomFieldsAndStoresTheRunDate()
        {
            using (var api = new SampleApi())
            {
                var engine = api.Engine(ConnectorRunType.Scheduled);
                // Taken one second early, so a stored run date rounded down to the whole second
                // still falls in range.
                var started = DateTime.UtcNow.AddSeconds(-1);
                var model = engine.ExtractData();

                Assert.False(model.IsTestMode);
                // Employees come before contacts, and E002 before E001. The picks by index below
                // rely on that order: index 0 is Ben, 1 is Alice, 2 is Cara and 3 is Dan.
                Assert.Equal(new[] { "E002", "E001", "E003", "C001", "C002", "C003" }, ContactIds(model));
                Assert.Equal(new[] { "F001", "F002", "F003" }, CompanyIds(model));
                Assert.Equal(new[] { "1001", "1002", "1003", "1004" }, JobNumbers(model));

                var ben = model.Contacts[0];
                var alice = model.Contacts[1];
                var cara = model.Contacts[2];
                var dan = model.Contacts[3];
                Assert.Same(alice, Value(ben, "Employee Supervisor"));
                Assert.Same(ben, Value(cara, "Employee Supervisor"));
                Assert.Equal(new DateTime(2015, 2, 1), Value(alice, "Employee Hire Date"));
                Assert.Equal("Structural", Value(alice, "Skill"));
                Assert.Same(ben, Value(dan, "Referred By"));

                var northwind = model.Companies[0];
                var contoso = model.Companies[1];
                Assert.Same(alice, Value(northwind, "Owner"));
                // The staff list holds the same contact objects as the model: Dan and the fifth
                // contact, C002.
                Assert.Equal(new[] { dan, model.Contacts[4] }, northwind.StaffContacts);
                Assert.Equal("Construction", Value(northwind, "Industry"));
                Assert.Same(contoso, Value(northwind, "Partner Firm"));

                var school = model.Projects[0];
                Assert.Same(ben, Value(school, "Project Manager"));
                Assert.Same(alice, Value(school, "Principal"));
                Assert.Same(cara, Value(school, "Supervisor"));
                Assert.Same(northwind, Value(school, "Client"));
                Assert.Same(contoso, Value(school, "Billing Client"));
                Assert.Same(dan, Value(school, "Billing Contact"));
                Assert.Equal("New Build", Value(school, "Type"));
                Assert.Equal("Education", Value(school, "Sector"));
                Assert.Same(ben, Value(school, "Lead"));

                // The run date ends up in the server settings, which the example host writes back
                // to its file for the next run.
                var last_run = DateTime.Parse(engine.RequiredServerSettings["DeltekLastUpdatedDate"]);
                Assert.InRange(last_run, started, DateTime.UtcNow);
            }
        }

        [Fact]
        public void TestModeImportBringsOnlyTheSelectedRecordsAndWhatTheyReferToAllIncluded()
        {
            using (var api = new SampleApi())
            {
                // The sample selects Northwind Builders, its contact Dan Diaz and job 1001.
                var model = api.Engine(ConnectorRunType.Manual).ExtractData();

                Assert.True(model.IsTestMode);
                Assert.Equal(new[] { "E002", "E001", "E003", "C001", "C002" }, ContactIds(model));
                Assert.Equal(new[] { "F001", "F002" }, CompanyIds(model));
                Assert.Equal(new[] { "1001" }, JobNumbers(model));
                // Referenced records count too. Every entity left in the model must be flagged,
                // not only the three selected ones.
                Assert.All(model.Contacts.Concat<AttributedImportEntity>(model.Companies).Concat(model.Projects), e => Assert.True(e.IncludedInTestMode));

                var ben = model.Contacts[0];
                // Custom field links still resolve to the same loaded objects after the test-mode
                // filtering.
                Assert.Same(ben, Value(model.Projects[0], "Lead"));
                Assert.Same(ben, Value(model.Contacts[3], "Referred By"));
            }
        }
    }
}
