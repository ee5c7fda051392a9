/*
 * Sets up the shared state for the engine tests. ConnectorRun does the loading server's work for
 * one connector and builds WFMConnectorEngine objects with stored token settings. ApiFixture
 * starts one WfmApiServer on a free loopback port, runs a preload and then a Scheduled extract
 * against it, and keeps the results for the tests to read. The preloaded custom fields are mapped
 * before the extract so it has attributes to fill. Server.Settings and Databases.Contacts are
 * filled only for that extract and emptied afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Contracts.Data;
using Contracts.Data.ImportModel;
using SynergyServerScripting.Entities;
using WfmApi;
using Xunit;

namespace ConnectorWFMV3.Tests
{
    // Does the loading server's part for one connector: settings from the describer's defaults,
    // every default source field mapped to a new attribute, a stored token that has not expired
    public class ConnectorRun
    {
        /// <summary>
        /// WfmApiServer is started with this token, and Engine stores it as WFMAccessToken by
        /// default, so API calls pass the Bearer check; any other token gets 401.
        /// </summary>
        public const string TOKEN = "test-access-token";
        // The WORKFLOWMAX tenant in the API replacement's data file
        public const string TENANT = "7e0a0000-0002-4b2c-9d3e-wfm000000002";

        public readonly ConnectorInfo Connector;
        public readonly ListLogger Logger = new ListLogger();

        /// <summary>
        /// Each setting is "name=value", split at the first '=' only, so "Earliest Note
        /// Date=01/01/2020 12:00 AM" sets Earliest Note Date to "01/01/2020 12:00 AM". The name
        /// must be one of the describer's default settings, or First throws. Base API URL is
        /// applied after the given settings, so it wins over any value given for it.
        /// </summary>
        public ConnectorRun(string base_url, params string[] settings)
        {
            var describer = new WFMDescriber();
            Connector = new ConnectorInfo { configuration = describer.GetDefaultConfig().ToList(), run_as_user_id = EntityID.NewID() };
            foreach (var setting in settings.Concat(new[] { "Base API URL=" + base_url }))
            {
                var pair = setting.Split(new[] { '=' }, 2);
                Connector.configuration.First(c => c.name == pair[0]).value = pair[1];
            }
            // Control rows among the default mappings have no source field, so only the other rows
            // get an attribute.
            foreach (var mapping in describer.GetDefaultMappings().Where(m => m.source_field != null))
                Map(mapping.source_field);
        }

        public WFMConnectorEngine Engine(ConnectorRunType run_type = ConnectorRunType.Scheduled, string token = TOKEN, params string[] manual_settings)
        {
            // A manual setting such as "Job Number=J001" becomes Name "Job Number" and Value
            // "J001"; with no settings given the list is empty.
            var manual = manual_settings.Select(s => s.Split('=')).Select(p => new ConnectorManualModeSetting { Name = p[0], Value = p[1] }).ToList();
            var engine = new WFMConnectorEngine(Connector, Logger, run_type, manual);
            engine.RequiredServerSettings["WFMRequestTokenCode"] = "request-code";
            engine.RequiredServerSettings["WFMAccessToken"] = token;
            // A day past UtcNow, written as dd/MM/yyyy hh:mm:ss tt, the format EngineTests uses to
            // read WFMTokenExpiry back after a refresh.
            engine.RequiredServerSettings["WFMTokenExpiry"] = DateTime.UtcNow.AddDays(1).ToString("dd/MM/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture);
            // WfmApiServer answers 403 to an API call whose Xero-tenant-id header is not its
            // WORKFLOWMAX tenant id, so this must match the data file.
            engine.RequiredServerSettings["WFMTenantId"] = TENANT;
            return engine;
        }

        // Maps the preloaded custom fields, as the mapping grid would
        public void MapCustomFields(IEnumerable<ConnectorCustomField> fields)
        {
            foreach (var field in fields)
            {
                // Every preloaded field gets a default mapping keyed by its entity type and source
                // field.
                Connector.custom_field_default_mappings.Add(new ConnectorDefaultMapping(field.entity_type, field.source_field, field.name));
                // A source field shared by two entity types, as Hours Budget is for jobs and
                // tasks, gets one attribute, so both kinds of entity fill it and Value finds it
                // for either.
                if (!Connector.mappings.Any(m => m.source_field == field.source_field))
                    Map(field.source_field);
            }
        }

        private void Map(string source_field)
        {
            Connector.mappings.Add(new ConnectorMappingInfo { source_field = source_field, attributeid = EntityID.NewID() });
        }

        // The value of the entity's attribute mapped from source_field; null when it has none
        public object Value(AttributedImportEntity entity, string source_field)
        {
            // First throws when no mapping has the source field, so a misspelt name fails the test
            // instead of passing as a null value.
            var id = Connector.mappings.First(m => m.source_field == source_field).attributeid;
            return entity.Attributes.FirstOrDefault(a => a.AttributeID == id)?.Value;
        }
    }

    // One API replacement for the tests, and one Scheduled extract from it that several tests read
    public class ApiFixture : IDisposable
    {
        public readonly WfmApiServer Api;
        public readonly ConnectorRun Run;
        public readonly List<ConnectorCustomField> PreloadedFields;
        public readonly ModelRoot Model;
        public readonly List<string> Requests;

        public ApiFixture()
        {
            // With the default call limit, the fixture's extract is never answered 429.
            Api = new WfmApiServer(FreePort(), ConnectorRun.TOKEN);
            Api.Start();

            Run = new ConnectorRun(Api.BaseUrl, "Earliest creation date=2024-01-01", "Latest creation date=2024-12-31",
                "Excluded Job States=Completed", "Earliest Note Date=01/01/2020 12:00 AM", "Update Existing Jobs Only=1",
                "Invoice Folder=Finance/Invoices", "Documents Folder=Docs/Site");
            Server.Settings["Custom_WFMAddressMapping"] = "StateToCity";
            Server.Settings["Custom_WFMEnumListImportPaths"] = "Project Statuses=Jobs.State,Referral Sources=Clients.ReferralSource,Termination Reasons=Staff.ChangeFromDetail";
            // Bob Stone is on the server already, so his custom fields are not asked for
            Databases.Contacts.Add(new ContactInfo { id = EntityID.NewID(), attributes = { new AttributeInfo { id = Run.Connector.mappings.First(m => m.source_field == "Contact WorkflowMax GUID").attributeid.Value, value = new AttributeValueInfo { Value = "d0c0e5b2-0002-4c1e-9a11-bob000000002" } } } });
            try
            {
                var engine = Run.Engine();
                // The preload runs first so that MapCustomFields can add its fields' mappings
                // before ExtractData reads them.
                PreloadedFields = engine.ExtractPreLoadAttributes();
                Run.MapCustomFields(PreloadedFields);
                // Counting after the preload leaves Requests with only the extract's paths, which
                // EngineTests searches for invoice and contact calls.
                int before = Api.Requests.Count;
                Model = engine.ExtractData();
                Requests = Api.Requests.Skip(before).ToList();
            }
            finally
            {
                // Cleared in finally, even when the extract throws, so tests that build their own
                // engines start with no custom server settings and no known contacts.
                Server.Settings.Clear();
                Databases.Contacts.Clear();
            }
        }

        /// <summary>
        /// Port 0 makes the system pick an unused loopback port; the listener is stopped at once so
        /// WfmApiServer can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Stopping the HttpListener ends the server's accept loop, whose pending GetContext call
        /// then throws and is caught.
        /// </summary>
        public void Dispose()
        {
            Api.Stop();
        }
    }

    /// <summary>
    /// xUnit builds one ApiFixture for all test classes marked Collection("api"), passes it to
    /// their constructors and disposes it after them; classes in that collection do not run in
    /// parallel with each other.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
