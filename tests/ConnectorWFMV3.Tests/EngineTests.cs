/*
 * Runs WFMConnectorEngine against WfmApiServer and checks what it extracts. Most tests only read
 * the Scheduled extract that ApiFixture made once for the api collection, so they must not change
 * its model or settings. Tests that need other settings, another token or a call limit build their
 * own ConnectorRun or server. The expected names, ids and counts come from the server's data file,
 * filtered by the settings given in ApiFixture. Tests that set Server.Settings clear them in a
 * finally block so that later tests start without them.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Contracts.Data;
using Contracts.Data.ImportModel;
using SynergyServerScripting.Entities;
using Xunit;

namespace ConnectorWFMV3.Tests
{
    [Collection("api")]
    public class EngineTests
    {
        private readonly ApiFixture _api;
        private readonly ConnectorRun _run;
        private readonly ModelRoot _model;

        /// <summary>
        /// xUnit passes in the collection's single fixture, and the fields only shorten access to
        /// it.
        /// </summary>
        public EngineTests(ApiFixture api)
        {
            _api = api;
            _run = api.Run;
            _model = api.Model;
        }

        /// <summary>
        /// Single throws when no project, or more than one project, has the name, so a missing job
        /// fails the calling test.
        /// </summary>
        private Project Job(string name)
        {
            return _model.Projects.Single(p => p.Name == name);
        }

        [Fact]
        public void ConnectionTestPassesAndAWrongTokenFailsWithTheApiAnswer()
        {
            // Only the base URL is set, so every other setting keeps the describer's default.
            var run = new ConnectorRun(_api.Api.BaseUrl);
            run.Engine().ConnectionTest();

            // With a token other than TOKEN, WfmApiServer answers 401, and the engine's exception
            // carries that answer.
            var ex = Assert.Throws<Exception>(() => run.Engine(token: "wrong-token").ConnectionTest());
            Assert.Contains("error status code returned: Unauthorized", ex.Message);
        }

        [Fact]
        public void ExpiredTokenIsRefreshedAndAMissingTenantLookedUpAtTheSignInService()
        {
            // The sign-in service accepts only a Basic header holding "id:secret", so both Client
            // ID and Client Secret must be set; Organization Name is given for the tenant lookup.
            var run = new ConnectorRun(_api.Api.BaseUrl, "Client ID=client", "Client Secret=secret", "Organization Name=Firm Practice");
            var engine = run.Engine(token: "expired-access-token");
            // A blank expiry and a blank tenant make the engine refresh the token with
            // WFMRefreshToken and fetch the tenant from the connections route.
            engine.RequiredServerSettings["WFMTokenExpiry"] = "";
            engine.RequiredServerSettings["WFMRefreshToken"] = "refresh-1";
            engine.RequiredServerSettings["WFMTenantId"] = "";
            // Both URLs point at WfmApiServer's own listener, which sends connect/token and
            // connections to SignInService before it checks any token.
            Server.Settings["Custom_WFMAuthUrl"] = _api.Api.BaseUrl + "connect/token";
            Server.Settings["Custom_WFMConnectionsUrl"] = _api.Api.BaseUrl + "connections";
            try
            {
                engine.ConnectionTest();
            }
            finally
            {
                Server.Settings.Clear();
            }

            // A refresh is answered with the server's own access token and "refresh-" plus a new
            // Guid, so the stored access token becomes TOKEN and the refresh token changes.
            Assert.Equal(ConnectorRun.TOKEN, engine.RequiredServerSettings["WFMAccessToken"]);
            Assert.StartsWith("refresh-", engine.RequiredServerSettings["WFMRefreshToken"]);
            Assert.NotEqual("refresh-1", engine.RequiredServerSettings["WFMRefreshToken"]);
            // expires_in is 1800 s, and the expiry is kept 5 s early
            var expiry = DateTime.ParseExact(engine.RequiredServerSettings["WFMTokenExpiry"], "dd/MM/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture);
            // The range runs from 1780 s to 1800 s; the 15 s below the 1795 s mark covers the time
            // the refresh and the test call take.
            Assert.InRange(expiry, DateTime.UtcNow.AddSeconds(1780), DateTime.UtcNow.AddSeconds(1800));
        }

        [Fact]
        public void ApiLimitAnswerRaisesTheLimitMessageAndPausesBeforeTheRetry()
        {
            // With a call limit of 0, the first call that passes the token and tenant checks
            // increments the count to 1, which is above 0, so every such call gets 429.
            var limited = new WfmApi.WfmApiServer(ApiFixture.FreePort(), ConnectorRun.TOKEN, 0);
            limited.Start();
            try
            {
                var run = new ConnectorRun(limited.BaseUrl);
                var ex = Assert.Throws<Exception>(() => run.Engine().ConnectionTest());
                // The engine turns a 429 answer into this message.
                Assert.StartsWith("Due to changes to Workflow Max, the number of calls", ex.Message);

                // The jobs request is retried once, a second after the limit answer
                Server.Settings["CUSTOM_DelayInSecondsForWorkflowMaxThrottling"] = "1";
                // Requests made before this point, including the connection test's, are left out
                // of the count below.
                int before = limited.Requests.Count;
                var watch = Stopwatch.StartNew();
                ex = Assert.Throws<Exception>(() => run.Engine().ExtractData());
                // At least 1000 ms shows that the engine waited the configured one second before
                // retrying.
                Assert.True(watch.ElapsedMilliseconds >= 1000);
                Assert.StartsWith("Due to changes to Workflow Max", ex.Message);
                // Two job.api/list calls are the first try and one retry; both get 429, and then
                // the engine throws.
                Assert.Equal(2, limited.Requests.Skip(before).Count(r => r.Contains("job.api/list")));
            }
            finally
            {
                Server.Settings.Clear();
                limited.Stop();
            }
        }

        [Fact]
        public void PreloadGivesOneCustomFieldPerEntityTypeWithItsAttributeTypes()
        {
            var fields = _api.PreloadedFields;

            // Ten fields, with Hours Budget counted once for jobs and once for tasks, in that
            // order.
            Assert.Equal(10, fields.Count);
            Assert.DoesNotContain(fields, f => f.name == "Referrer");
            Assert.Equal(new[] { ConnectorMappingEntityType.Job, ConnectorMappingEntityType.Task }, fields.Where(f => f.name == "Hours Budget").Select(f => f.entity_type).ToArray());
            // The definition's own type comes first and Text second, as in every field checked
            // here.
            Assert.Equal(new[] { AttributeType.Integer, AttributeType.Text }, fields.First(f => f.name == "Hours Budget").valid_attribute_types.ToArray());
            var industry = fields.Single(f => f.name == "Industry");
            Assert.Equal(ConnectorMappingEntityType.Client, industry.entity_type);
            Assert.Equal(new[] { AttributeType.EnumList, AttributeType.Text }, industry.valid_attribute_types.ToArray());
            // List values are kept in this order; a field without a list, such as Rate, has null
            // rather than an empty array.
            Assert.Equal(new[] { "Construction", "Hospitality", "Retail" }, industry.list_values);
            Assert.Null(fields.Single(f => f.name == "Rate").list_values);
            Assert.Equal(new[] { AttributeType.DateTime, AttributeType.Text }, fields.Single(f => f.name == "Handover Date").valid_attribute_types.ToArray());
        }

        [Fact]
        public void ScheduledExtractImportsClientsWithContactsAndMappedAddresses()
        {
            Assert.Equal(new[] { "Acme Builders", "Harbour Cafe", "Old Mill Trust" }, _model.Companies.Select(c => c.Name));
            var acme = _model.Companies[0];
            Assert.Equal(new[] { "Jane", "Bob" }, acme.StaffContacts.Select(c => c.FirstName));
            Assert.Equal("Doe", acme.StaffContacts[0].LastName);
            // Contact Is Primary comes back as a bool, while custom-field values such as Priority
            // Client come back as strings like "true".
            Assert.Equal(true, _run.Value(acme.StaffContacts[0], "Contact Is Primary"));
            Assert.Equal("101", _run.Value(acme, "Client WorkflowMax ID"));
            Assert.Equal(false, _run.Value(acme, "Client is a Prospect"));

            // Custom_WFMAddressMapping=StateToCity moves the region into the suburb
            var address = (Address)_run.Value(acme, "Client Address");
            // The city and region are joined into Suburb as "Richmond, Victoria", and State is
            // left blank; the postal address gets "Melbourne, VIC" in the same way.
            Assert.Equal(new[] { "1 Main St", "Level 2", "Richmond, Victoria", "", "3121" }, new[] { address.Address1, address.Address2, address.Suburb, address.State, address.PostCode });
            var postal = (Address)_run.Value(acme, "Client Postal Address");
            Assert.Equal(new[] { "PO Box 5", "Melbourne, VIC", "" }, new[] { postal.Address1, postal.Suburb, postal.State });
        }

        [Fact]
        public void ScheduledExtractImportsStaffAndTheJobsInTheWindowWithNotesTasksAndStaff()
        {
            // The second staff member has no email, and the tasks and test-run checks below use
            // that entry too.
            Assert.Equal(new[] { "sam@firm.example", null }, _model.Contacts.Select(c => c.Email));
            // J002 is Completed (excluded), J003 starts before the window; J004 starts on its last day
            Assert.Equal(new[] { "Acme Office", "Warehouse Fitout" }, _model.Projects.Select(p => p.Name).OrderBy(n => n));
            // Update Existing Jobs Only=1 gives UpdateOnly; the test run below, which leaves it
            // unset, gets UpdateOrCreate.
            Assert.All(_model.Projects, p => Assert.Equal(ImportMode.UpdateOnly, p.ImportMode));

            var job = Job("Warehouse Fitout");
            // Assert.Same shows that link attributes hold the model objects themselves, not their
            // ids.
            Assert.Same(_model.Companies[0], _run.Value(job, "Job Client"));
            Assert.Same(_model.Contacts[0], _run.Value(job, "Job Manager"));
            Assert.Same(_model.Companies[0].StaffContacts[0], _run.Value(job, "Job Contact"));
            Assert.Equal("1 Main St", ((Address)_run.Value(job, "Job Client Address")).Address1);

            // The 2019 note is before the Earliest Note Date; an unknown author gets the placeholder
            Assert.Equal(new[] { "Kick-off", "Handover" }, job.Notes.Select(n => n.Subject));
            Assert.Same(_model.Contacts[0], job.Notes[0].From);
            // A note by an unknown author gets a From whose email is WorkflowMax@User.
            Assert.Equal("WorkflowMax@User", job.Notes[1].From.Email);

            Assert.Equal(new[] { "Design", "Build" }, job.Tasks.Select(t => t.Name));
            // Task Estimated Minutes holds an int, unlike the string custom-field values.
            Assert.Equal(600, _run.Value(job.Tasks[0], "Task Estimated Minutes"));
            // The task's assigned staff is the second staff contact, while the job's assigned
            // staff below is the first.
            Assert.Same(_model.Contacts[1], job.Tasks[0].Associations.Single().AssociatedEntity);
            Assert.Equal("Job Assigned Staff", job.Associations.Single().Description);
            Assert.Same(_model.Contacts[0], job.Associations.Single().AssociatedEntity);
        }

        [Fact]
        public void ScheduledExtractPutsCustomFieldValuesOnTheRightEntities()
        {
            var acme = _model.Companies[0];
            Assert.Equal("Construction", _run.Value(acme, "Industry"));
            Assert.Equal("true", _run.Value(acme, "Priority Client"));
            // Harbour Cafe was not modified since the earliest creation date
            Assert.Null(_run.Value(_model.Companies[1], "Industry"));
            Assert.Equal("Mornings", _run.Value(acme.StaffContacts[0], "Preferred Contact Time"));
            // Bob Stone is on the server already
            Assert.Null(_run.Value(acme.StaffContacts[1], "Preferred Contact Time"));
            // Requests holds only the extract's paths, so the absence of Bob's GUID shows that no
            // client.api/contact call was made for him.
            Assert.DoesNotContain(_api.Requests, r => r.Contains("bob000000002"));

            var job = Job("Warehouse Fitout");
            // A field name with an apostrophe, on a multi-line field
            Assert.Equal("Loading dock at rear Parking on street", _run.Value(job, "Foreman's Notes"));
            Assert.Equal("300", _run.Value(job, "Hours Budget"));
            Assert.Equal("10", _run.Value(job.Tasks[0], "Hours Budget"));
            Assert.Equal("95.50", _run.Value(job.Tasks[0], "Rate"));
            // A task without a Rate value gets null, not an empty string.
            Assert.Null(_run.Value(job.Tasks[1], "Rate"));
            // Priority Client also exists for jobs, and Acme Office has "false".
            Assert.Equal("false", _run.Value(Job("Acme Office"), "Priority Client"));
        }

        [Fact]
        public void ListAttributesComeFromTheEnumListImportPathsOfEachService()
        {
            // One attribute for each entry of Custom_WFMEnumListImportPaths, in that order, each
            // named by the text before its '='.
            Assert.Equal(new[] { "Project Statuses", "Referral Sources", "Termination Reasons" }, _model.Attributes.Select(a => a.Name));
            // Ordered here because the order of the job states is not fixed by the assertion.
            Assert.Equal(new[] { "Completed", "In Progress", "Planned" }, _model.Attributes[0].Items.Select(i => i.DisplayName).OrderBy(v => v));
            // One item for each client's referral source, in client order, with repeats kept, so
            // Referral appears twice.
            Assert.Equal(new[] { "Web", "Referral", "Referral" }, _model.Attributes[1].Items.Select(i => i.DisplayName));
            Assert.Equal(new[] { "Promotion", "Transfer" }, _model.Attributes[2].Items.Select(i => i.DisplayName));
            // An item's Value is the attribute name, "_" and its display name: "Termination
            // Reasons" + "_" + "Promotion".
            Assert.Equal("Termination Reasons_Promotion", _model.Attributes[2].Items[0].Value);
        }

        [Fact]
        public void EachClientContactStaffMemberAndJobGetsItsLink()
        {
            var acme = _model.Companies[0];
            // Each link is a fixed page for the entity's kind followed by its GUID: clientview for
            // clients, contactview for contacts, resourceedit for staff and jobview for jobs.
            Assert.Equal("https://my.workflowmax.com/client/clientview.aspx?id=c1a0e5b2-0001-4c1e-9a11-acme00000001", _run.Value(acme, "Client Hyperlink"));
            Assert.Equal("https://my.workflowmax.com/client/contactview.aspx?id=d0c0e5b2-0001-4c1e-9a11-jane00000001", _run.Value(acme.StaffContacts[0], "Contact Hyperlink"));
            Assert.Equal("https://my.workflowmax.com/admin/resourceedit.aspx?id=5a0f0000-0001-4c1e-9a11-sam000000001", _run.Value(_model.Contacts[0], "Contact Hyperlink"));
            Assert.Equal("https://my.workflowmax.com/job/jobview.aspx?id=70b00000-0001-4c1e-9a11-job000000001", _run.Value(Job("Warehouse Fitout"), "Job Hyperlink"));
        }

        [Fact]
        public void OnlyUnpaidInvoicesDatedInTheWindowAreFetchedInDetail()
        {
            // INV-002 is Paid, INV-003 Cancelled, INV-004 has no parseable date, INV-005 is before the window
            var fetched = _api.Requests.Where(r => r.Contains("invoice.api/get/")).Select(r => r.Substring(r.LastIndexOf('/') + 1)).Distinct().OrderBy(id => id);
            // The invoice id is taken after the last '/' of each invoice.api/get path, and
            // Distinct drops repeated calls.
            Assert.Equal(new[] { "INV-001", "INV-006" }, fetched);
            // INV-004 is skipped with this message instead of failing the extract.
            Assert.True(_run.Logger.Logged("Unable to retrieve invoice date for the invoice with ID of INV-004."));
        }

        [Fact]
        public void InvoicePdfConversionIsRefusedByTheLicenceCheckAndLogged()
        {
            // Each failed conversion is logged with the request path first, and the extract goes
            // on.
            Assert.True(_run.Logger.Logged("invoice.api/get/INV-001: Unable to convert html to pdf! Error :- The serial key 'YOUR-GEMBOX-LICENSE-KEY' is not valid."));
            Assert.True(_run.Logger.Logged("invoice.api/get/INV-006: Unable to convert html to pdf!"));
            // With no PDF, nothing is placed under Invoice Folder=Finance/Invoices, so no Finance
            // folder is made.
            Assert.DoesNotContain(Job("Warehouse Fitout").Folders, f => f.Name == "Finance");
            // Both jobs are still imported after the conversion failures.
            Assert.Equal(2, _model.Projects.Count);
        }

        [Fact]
        public void JobDocumentsAreDownloadedIntoTheDocumentsFolderPath()
        {
            // Documents Folder=Docs/Site makes a Docs folder holding a Site folder.
            var docs = Job("Warehouse Fitout").Folders.Single();
            Assert.Equal("Docs", docs.Name);
            // A folder's ID is the job number, "-Documents-", the folder name, "-" and its depth,
            // 0 for Docs; its GUID is built the same way from the job GUID, with 1 for Site.
            Assert.Equal("J001-Documents-Docs-0", _run.Value(docs, "Folder WorkflowMax ID"));
            var site = docs.Folders.Single();
            Assert.Equal("70b00000-0001-4c1e-9a11-job000000001-Documents-Site-1", _run.Value(site, "Folder WorkflowMax GUID"));

            Assert.Equal(new[] { "floor-plan.txt", "permit.txt" }, site.Files.Select(f => f.Name).OrderBy(n => n));
            var plan = site.Files.Single(f => f.Name == "floor-plan.txt");
            // ImportPath is a local file holding the content that the file/ route served.
            Assert.Equal("Ground floor: 1200 m2, loading dock at rear.", System.IO.File.ReadAllText(plan.ImportPath));
            Assert.Equal("Floor Plan", _run.Value(plan, "File Title"));
            Assert.Equal("Ground floor layout", _run.Value(plan, "File Description"));
            // A file's ID is the job number, "-Documents-", the folder path "Docs/Site", "-" and
            // the document title.
            Assert.Equal("J001-Documents-Docs/Site-Floor Plan", _run.Value(plan, "File WorkflowMax ID"));
            Assert.Same(_model.Contacts[0], _run.Value(plan, "File Created By"));
            // The file of Acme Office's one document is not found
            Assert.True(_run.Logger.Logged("job.api/documents/J004: Response status code does not indicate success: 404"));
            // A job whose document download fails gets no folders.
            Assert.Empty(Job("Acme Office").Folders);
        }

        [Fact]
        public void ManualRunImportsOnlyTheNamedJobAndItsClient()
        {
            var run = new ConnectorRun(_api.Api.BaseUrl);
            int before = _api.Api.Requests.Count;

            // J999 is not in the data, so only J001 is imported and the miss is logged.
            var model = run.Engine(ConnectorRunType.Manual, ConnectorRun.TOKEN, "Job Number=J001", "Job Number=J999").ExtractData();

            Assert.Equal("J001", run.Value(model.Projects.Single(), "Job WorkflowMax ID"));
            Assert.Equal("Acme Builders", model.Companies.Single().Name);
            // No staff is imported, as there is no Staff Email filter.
            Assert.Empty(model.Contacts);
            Assert.True(run.Logger.Logged("No match for test job number provided: J999"));
            // Documents Folder is blank by default
            Assert.DoesNotContain(_api.Api.Requests.Skip(before), r => r.Contains("job.api/list") || r.Contains("job.api/documents"));
        }

        [Fact]
        public void TestRunIncludesOnlyTheFilteredEntitiesAndWhatTheyPointTo()
        {
            // A blank Invoice Folder overrides ApiFixture's Finance/Invoices; Update Existing Jobs
            // Only is not set here.
            var run = new ConnectorRun(_api.Api.BaseUrl, "Earliest creation date=2024-01-01", "Latest creation date=2024-12-31", "Invoice Folder=");

            // Test mode loads everything but marks only the filtered job and client, and what they
            // point to, as included.
            var model = run.Engine(ConnectorRunType.Test, ConnectorRun.TOKEN, "Job Number=J001", "Client Name=Harbour Cafe").ExtractData();

            Assert.True(model.IsTestMode);
            // The first company is J001's client and the second is the named client, so both are
            // included, while the third company is not.
            Assert.Equal(new[] { true, true, false }, model.Companies.Select(c => c.IncludedInTestMode));
            Assert.All(model.Companies[0].StaffContacts.Concat(model.Companies[1].StaffContacts), c => Assert.True(c.IncludedInTestMode));
            // Staff have no filter here and are not included.
            Assert.All(model.Contacts, c => Assert.False(c.IncludedInTestMode));
            var job = model.Projects.Single(p => p.Name == "Warehouse Fitout");
            Assert.True(job.IncludedInTestMode);
            Assert.False(model.Projects.Single(p => p.Name == "Acme Office").IncludedInTestMode);
            Assert.All(job.Tasks, t => Assert.True(t.IncludedInTestMode));
            // Alex Ng is not included, so the task no longer points at him
            Assert.Empty(job.Tasks[0].Associations);
            // Without Update Existing Jobs Only, the job may be created as well as updated.
            Assert.Equal(ImportMode.UpdateOrCreate, job.ImportMode);
        }
    }
}
