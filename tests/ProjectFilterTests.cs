/*
 * Runs full imports against a local replacement of the API that holds sample jobs 1001 to 1004.
 * Each test checks which jobs, contacts and companies come out under the configuration filters. A
 * test builds a SampleApi, may first reshape its JSON data, sets configuration entries by their
 * display names and reads job numbers, contact IDs and company IDs from the returned model.
 * Settings stay on the same connector between imports within a test, so each later assertion
 * builds on the earlier Set calls.
 */
using Contracts.Data;
using Contracts.Data.ImportModel;
using Newtonsoft.Json.Linq;
using SynergyServerScripting.Connectors;
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;
using static ConnectorDeltek.Tests.SampleApi;

namespace ConnectorDeltek.Tests
{
    /// <summary>
    /// The rules a full import rests on: the job filters from configuration, the option that
    /// limits contacts and companies to those of the imported jobs, and duplicate records.
    /// </summary>
    public class ProjectFilterTests
    {
        [Fact]
        public void ActiveOnlyLeavesOutInactiveJobs()
        {
            using (var api = new SampleApi())
            {
                api.Set("Import active jobs only", "1");
                // Only job 1003 is left out, so the sample data must hold it as the inactive job.
                Assert.Equal(new[] { "1001", "1002", "1004" }, JobNumbers(api.Import()));
            }
        }

        [Fact]
        public void DateFiltersUseTheChosenColumnAndTheLaterOfTheDayCountAndTheLastRun()
        {
            // Jobs 1001 to 1004 were created 1, 400, 40 and 400 days ago; 1002 was changed 10 days ago.
            using (var api = new SampleApi(data => SetDates(data, (1, 1), (400, 10), (40, 40), (400, 400))))
            {
                api.Set("Only import the jobs created/updated after the last connector run", "0");
                api.Set("Only import jobs created/updated in the last (X) number of days", "30");
                api.Set("Include last updated date in date range filter", "0");
                // With the updated date off, only creation counts: job 1001 (1 day) is inside 30
                // days, and 1003 (40 days) is not.
                Assert.Equal(new[] { "1001" }, JobNumbers(api.Import()));

                api.Set("Include last updated date in date range filter", "1");
                // Job 1002, changed 10 days ago, now passes. Job 1003 (changed 40 days ago) and
                // job 1004 (400) still fail.
                Assert.Equal(new[] { "1001", "1002" }, JobNumbers(api.Import()));

                // A last run 5 days ago is later than 30 days ago; 5 days ago is later than a last
                // run 20 days ago. Either way job 1002, changed 10 days ago, is left out.
                api.Set("Only import the jobs created/updated after the last connector run", "1");
                Assert.Equal(new[] { "1001" }, JobNumbers(ImportAfterRun(api, 5)));
                api.Set("Only import jobs created/updated in the last (X) number of days", "5");
                // The window is now 5 days and the last run was 20 days ago, so the cut-off is 5
                // days ago.
                Assert.Equal(new[] { "1001" }, JobNumbers(ImportAfterRun(api, 20)));
            }
        }

        [Fact]
        public void AJobChangedAfterItsPageWasReadIsFetchedByTheNextRun()
        {
            // Captures the data object passed to the server so the logger hook below can edit job
            // 1002 in it during the run.
            JObject served = null;
            using (var api = new SampleApi(data => served = data))
            {
                // Job 1002 changes once its page is read, in a later second than the run's start.
                api.Logger.OnMessage = message =>
                {
                    if (message != "Import projects finished") { return; }
                    // Sleeps to just past the next whole second. At millisecond 300 it sleeps 710
                    // ms. Stamps are written to the second, so the new ModDate must fall in a
                    // later second than the run's start.
                    Thread.Sleep(1010 - DateTime.UtcNow.Millisecond);
                    // Index 1 is the second job, 1002.
                    served["project"][1]["ModDate"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss");
                };
                var engine = api.Engine(ConnectorRunType.Scheduled);
                engine.ExtractData();
                // Clears the hook so the next run does not change the data again.
                api.Logger.OnMessage = null;

                var next = api.Engine(ConnectorRunType.Scheduled);
                // Hands over the server settings the first run left behind, so the second run
                // starts from that run's time and finds only the changed job.
                next.RequiredServerSettings = engine.RequiredServerSettings;
                Assert.Equal(new[] { "1002" }, JobNumbers(next.ExtractData()));
            }
        }

        [Fact]
        public void ADayCountThatIsNotAWholeNumberAboveZeroStopsTheRun()
        {
            using (var api = new SampleApi())
            {
                // Zero, a negative number and a non-number are each rejected with the same
                // message.
                foreach (var days in new[] { "0", "-3", "seven" })
                {
                    api.Set("Only import jobs created/updated in the last (X) number of days", days);
                    // Assert.Throws requires exactly Exception, not a subclass.
                    var error = Assert.Throws<Exception>(() => api.Import());
                    Assert.Equal("The input [Only import jobs created/updated in the last (X) number of days] must be set to a valid number greater than zero, or empty", error.Message);
                }
            }
        }

        [Fact]
        public void TheCustomFilterTurnsADropdownOrCodeTableTextIntoItsCode()
        {
            // Copies the CFGProjectType code table under ProjectType, so the ProjectType filter
            // has a table to convert its text through.
            using (var api = new SampleApi(data => data["codeTables"]["ProjectType"] = data["codeTables"]["CFGProjectType"]))
            {
                api.Set("Convert filter field dropdown value?", "1");
                api.Set("Filter field name", "CustSector");
                api.Set("Filter field value", "Education");
                // The dropdown text Education is matched through its code on CustSector.
                Assert.Equal(new[] { "1001", "1004" }, JobNumbers(api.Import()));

                api.Set("Filter field name", "ProjectType");
                api.Set("Filter field value", "Refurbishment");
                // The filter fields above persist, so only the name and value change for the
                // code-table case.
                Assert.Equal(new[] { "1002", "1003" }, JobNumbers(api.Import()));
            }
        }

        [Fact]
        public void TheAssociatedOptionKeepsOnlyThePeopleAndCompaniesOfTheImportedJobs()
        {
            using (var api = new SampleApi())
            {
                // Combined with the WBSNumber filter, this narrows the import to job 1002 and its
                // own contacts and company.
                api.Set("Only import Companies/Contacts associated with imported jobs", "1");
                api.Set("Filter field name", "WBSNumber");
                api.Set("Filter field value", "1002");

                var model = api.Import();

                Assert.Equal(new[] { "1002" }, JobNumbers(model));
                Assert.Equal(new[] { "E002", "C003" }, ContactIds(model));
                Assert.Equal(new[] { "F002" }, CompanyIds(model));
            }
        }

        [Fact]
        public void ADuplicateCompanyNameKeepsTheFirstAndADuplicateJobIdDropsEveryCopy()
        {
            using (var api = new SampleApi(data =>
            {
                ((JArray)data["firm"]).Add(new JObject { ["ClientID"] = "F009", ["Name"] = "Northwind Builders" });
                var projects = (JArray)data["project"];
                projects.Add(projects[1].DeepClone());
                // Two clones of job 1002 give three records with the same job ID.
                projects.Add(projects[1].DeepClone());
            }))
            {
                var model = api.Import();

                // F009 is dropped: the first company with the name is kept.
                Assert.Equal(new[] { "F001", "F002", "F003" }, CompanyIds(model));
                // Unlike companies, all three copies of job 1002 are dropped.
                Assert.Equal(new[] { "1001", "1003", "1004" }, JobNumbers(model));
                Assert.Contains(("Duplicate company name found [Northwind Builders]. Please review", LogLevel.Error), api.Logger.Messages);
                Assert.Contains(("Duplicate deltek job id found [P002]. Please review", LogLevel.Error), api.Logger.Messages);
            }
        }

        /// <summary>
        /// The pairs apply to the first jobs in order, so the first pair sets job 1001.
        /// </summary>
        private static void SetDates(JObject data, params (int, int)[] created_and_changed_days_ago)
        {
            for (var i = 0; i < created_and_changed_days_ago.Length; i++)
            {
                var (created, changed) = created_and_changed_days_ago[i];
                // The format drops fractions and time zone, matching the API's date text.
                data["project"][i]["CreateDate"] = DateTime.UtcNow.AddDays(-created).ToString("yyyy-MM-ddTHH:mm:ss");
                data["project"][i]["ModDate"] = DateTime.UtcNow.AddDays(-changed).ToString("yyyy-MM-ddTHH:mm:ss");
            }
        }

        /// <summary>
        /// Imports as the host does after a run the given number of days ago.
        /// </summary>
        private static ModelRoot ImportAfterRun(SampleApi api, int days_ago)
        {
            var engine = api.Engine(ConnectorRunType.Scheduled);
            // "G" writes the date in the current culture's general format.
            engine.RequiredServerSettings = new Dictionary<string, string> { { "DeltekLastUpdatedDate", DateTime.UtcNow.AddDays(-days_ago).ToString("G") } };
            return engine.ExtractData();
        }
    }
}
