/*
 * Pulls clients, staff, jobs, tasks, documents and invoices from the WorkflowMax API as XML and
 * turns them into one ModelRoot for import. MyExtractData fetches every XML set first, then builds
 * companies and contacts into lookup dictionaries, and the later parallel job pass reads those
 * dictionaries to link clients, managers, note authors and assigned staff. Slow per-entity work
 * (custom fields, document downloads, invoice PDFs) is not done inline: builders queue actions in
 * _threaded_requests, and MyExtractData runs them all at the end under a concurrency cap.
 * Callbacks that change project folders take _folders_lock. ApplyTestModeFiltering marks the
 * subset a test run keeps.
 */
using SynergyServerScripting.Connectors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Globalization;
using Contracts.Data.ImportModel;
using System.Xml.Linq;
using Contracts.Data;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using Contracts.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using SynergyServerScripting.Entities;
using Contracts.Databases;
using System.Collections.Concurrent;

namespace ConnectorWFMV3
{
    // This class is responsible for preloading attribute, retrieving and converting the data to a ModelRoot structure
    public class WFMConnectorEngine : BaseConnectorEngine
    {
        // Increment this every time the library is updated
        protected override int EngineRevision => 9;
		public override int MinClientRevision => 1;
        /// <summary>
        /// Client used for every API request. InjectWfmApiClient can replace it; MyExtractData,
        /// MyConnectionTest and MyExtractPreLoadAttributes configure whichever client is held at
        /// the time.
        /// </summary>
        WFMApiClient _wfm_api_client;
        /// <summary>
        /// Set only when both Username and Password settings exist; otherwise the constructor
        /// leaves it null.
        /// </summary>
        WFMWebClient _wfm_web_client;
        /// <summary>
        /// Contacts keyed by their WorkflowMax UUID; filled by GetOrCreateContact and read by job
        /// and assigned-staff lookups. A repeated contact's UUID is also mapped here, to the first
        /// contact with the same name and email.
        /// </summary>
        private Dictionary<string, Contracts.Data.ImportModel.Contact> _contacts_by_id = new Dictionary<string, Contracts.Data.ImportModel.Contact>();
        /// <summary>
        /// Keyed by the exact full name from the XML; the first contact with a given name keeps the
        /// slot. Note authors are resolved through this dictionary.
        /// </summary>
        private Dictionary<string, Contracts.Data.ImportModel.Contact> _contacts_by_name = new Dictionary<string, Contracts.Data.ImportModel.Contact>();
        /// <summary>
        /// Deduplication key is the lower-cased "name;email", so entries differing only in letter
        /// case fold into one contact.
        /// </summary>
        private Dictionary<string, Contracts.Data.ImportModel.Contact> _contacts_by_name_and_email = new Dictionary<string, Contracts.Data.ImportModel.Contact>();
        /// <summary>
        /// Keyed by the client name as read, before any sanitising; a second client with the same
        /// name is not built.
        /// </summary>
        private Dictionary<string, Contracts.Data.ImportModel.Company> _companies_by_name = new Dictionary<string, Contracts.Data.ImportModel.Company>();
        /// <summary>
        /// Keyed by client UUID. A duplicate-named client's UUID points to the first company of
        /// that name, so jobs referencing either UUID find the same company.
        /// </summary>
        private Dictionary<string, Contracts.Data.ImportModel.Company> _companies_by_id = new Dictionary<string, Contracts.Data.ImportModel.Company>();
        /// <summary>
        /// Model for the current run; invoice callbacks read its projects and may add the default
        /// project to it.
        /// </summary>
        Contracts.Data.ImportModel.ModelRoot _import_model;
        /// <summary>
        /// Run-as user, matched by external ID; set as CreatedBy on every task and always kept in
        /// test runs.
        /// </summary>
        Contracts.Data.ImportModel.Contact _admin_user;
        /// <summary>
        /// Pattern for the Earliest Note Date setting: day without leading zero, two-digit month,
        /// year, 12-hour time and an AM/PM marker, parsed with the invariant culture.
        /// </summary>
        readonly string _date_format = "d/MM/yyyy h:mm tt"; 
        bool gembox_init = false;
        /// <summary>
        /// Local contact ID mapped to its stored WorkflowMax GUID value; filled by
        /// GetExistingContacts and used to skip custom field requests for contacts that already
        /// exist locally.
        /// </summary>
        Dictionary<EntityID, string> _existing_contact_wfm_guids = new Dictionary<EntityID, string>();
        /// <summary>
        /// UUIDs returned by the modified-since client query; outside test runs only these clients
        /// get their custom fields requested.
        /// </summary>
        HashSet<string> _modified_client_wfm_guids = new HashSet<string>();
        /// <summary>
        /// Deferred API work queued while entities are built. It is a ConcurrentBag because
        /// CreateProject adds to it from Parallel.ForEach threads. Recreated per run and drained at
        /// the end of MyExtractData.
        /// </summary>
        ConcurrentBag<Action> _threaded_requests;
        readonly object _folders_lock = new object(); // guards the project and folder lists that request callbacks change
        /// <summary>
        /// States that drop a job before it is built; compared case-insensitively.
        /// </summary>
        List<string> _excluded_job_states;
        /// <summary>
        /// When set, jobs get update-only import mode, except in test runs.
        /// </summary>
        bool _update_jobs_only;
        /// <summary>
        /// Cap on queued actions running at once. The Custom_WFMMaxConcurrentRequests server
        /// setting replaces it when it parses as an integer, and the value is also given to the API
        /// client.
        /// </summary>
        int _max_concurrent_requests = 60; 

        /// <summary>
        /// Comma-separated StateToCity / CityToState moves applied by CreateAddress; read from a
        /// server setting on each run.
        /// </summary>
        string _address_mapping;

        /// <summary>
        /// Access token from the token manager; also appended to document download URLs.
        /// </summary>
        string _token;
        string _tenant_id;
        /// <summary>
        /// UTC lower bound for imported job notes; MinValue lets every note through.
        /// </summary>
        DateTime _earliest_note_date;
        /// <summary>
        /// Creation date window set by CheckIfEntityCreationDateRangeIsValid; both bounds stay
        /// MinValue when no window is configured.
        /// </summary>
        DateTime _earliest_entity_creation_date;
        DateTime _latest_entity_creation_date;

        WFMTokenManager _token_manager;

        EntityID _user_id;

        public WFMConnectorEngine(ConnectorInfo connector_instance, ILogger logger, ConnectorRunType connector_run_type, List<ConnectorManualModeSetting> manual_mode_settings = null, List<ConnectorMappingExclusion> mapping_exclusions = null)
              : base(connector_instance, logger, connector_run_type, manual_mode_settings, mapping_exclusions)
        {
            // Reads connector settings once. The credentials are optional: First throws when
            // either setting is missing, and the empty catch then leaves _wfm_web_client null.
            // "Update Existing Jobs Only" is read with First, so it must exist or construction
            // throws.
            _wfm_api_client = new WFMApiClient(connector_instance, logger, manual_mode_settings, connector_run_type);

            // CreateWFMAuthParameters reads _connector_instance, which the base constructor has
            // set before this body runs.
            _token_manager = new WFMTokenManager(logger, CreateWFMAuthParameters());

            try
            {
                string username = connector_instance.configuration.First(c => c.name == "Username").value;
                string password = connector_instance.configuration.First(c => c.name == "Password").value;
                _wfm_web_client = new WFMWebClient(username, password, logger);
            }
            catch(Exception)
            {
            }

            var excluded_states_setting = connector_instance.configuration.FirstOrDefault(c => c.name == "Excluded Job States");
            string excluded_states_value = "";

            // The newer Excluded Job States setting wins. Without it, the legacy setting's value
            // "1" maps to excluding Completed and Cancelled jobs; any other value excludes
            // nothing.
            if (excluded_states_setting == null)
            {
                var old_setting = connector_instance.configuration.FirstOrDefault(c => c.name == "Only import current jobs? [No = All jobs]");
                if(old_setting != null)
                {
                    if(old_setting.value == "1" )
                        excluded_states_value = "Completed;Cancelled";
                }
            }
            else
            {
                excluded_states_value = excluded_states_setting.value;
            }

            // An empty value splits into one empty entry, so then only jobs with an empty State
            // are excluded. Example: "Completed;Cancelled" gives the two entries Completed and
            // Cancelled.
            _excluded_job_states = excluded_states_value.Split(';').ToList();

            _update_jobs_only = connector_instance.configuration.First(c => c.name == "Update Existing Jobs Only").value == "1";

            // Run-as user, read here and again by MyExtractData when it builds _admin_user.
            _user_id = connector_instance.run_as_user_id;
        }

        /// <summary>
        /// Builds OAuth parameters from four required settings; a missing one makes First throw
        /// InvalidOperationException during construction.
        /// </summary>
        WFMOAuthParameters CreateWFMAuthParameters()
        {
            return new WFMOAuthParameters()
            {
                Key = _connector_instance.configuration.First(c => c.name == "Client ID").value,
                Secret = _connector_instance.configuration.First(c => c.name == "Client Secret").value,
                RedirectUri = _connector_instance.configuration.First(c => c.name == "Redirect Uri").value,
                OrganizationName = _connector_instance.configuration.First(c => c.name == "Organization Name").value
            };
        }

        // Override this and return a list of keys for data arguments required by your connector. The values of these keys can be retrieved from a running server.
        // If the server does not have the requested setting, it will create one, set the value to null, and report this back to the user so an administrator can set it
        public override Dictionary<string, string> RequiredServerSettings
        {
            get
            {
                // Returns null when no token manager exists; the setter has no such guard.
                return _token_manager?.RequiredServerSettings;
            }
            set
            {
                _token_manager.RequiredServerSettings = value;
            }
        }

        public void InjectWfmApiClient(WFMApiClient wfm_api_client)
        {
            // Swaps the API client used by every later call. Extraction and connection tests set
            // up whichever client is held, so the swap must come before them.
            this._wfm_api_client = wfm_api_client;
        }

        // Gembox is a library used to assist with converting HTML string to a pdf file
        void InitialiseGemBox()
        {
            // The flag makes the license call happen once per engine instance; ConvertHTMLToPDF
            // calls this before each conversion.
            if (gembox_init)
                return;
            GemBox.Document.ComponentInfo.SetLicense("YOUR-GEMBOX-LICENSE-KEY");
            gembox_init = true;
        }

        DateTime GetEarliestNoteDate()
        {
            // Returns the Earliest Note Date setting as UTC. The parsed value carries no time
            // zone, so ToUniversalTime treats it as local time. A missing setting, or text not
            // matching _date_format, returns MinValue, which keeps every note.
            var earliest_note_setting = _connector_instance.configuration.FirstOrDefault(c => c.name == "Earliest Note Date");

            if( earliest_note_setting != null)
            {
                DateTime ret;
                if( DateTime.TryParseExact(earliest_note_setting.value, _date_format, CultureInfo.InvariantCulture, DateTimeStyles.AllowInnerWhite, out ret ))
                {
                    return ret.ToUniversalTime();
                }
            }
            return DateTime.MinValue;
        }

        // This is the main routine for extracting data from the data source and must return a ModelRoot Instance populated with the imported data
        public override ModelRoot MyExtractData()
        {
            // Both checks run before any request. The date check throws on conflicting settings,
            // which stops the run before the API is touched.
            CheckIfGUIDAttributeMappingIsDone();
            CheckIfEntityCreationDateRangeIsValid();

            // Cleared so GUIDs from an earlier run on this instance don't suppress requests. It
            // stays empty when contacts are excluded, so every client contact with a GUID is then
            // eligible for a custom field request.
            _existing_contact_wfm_guids.Clear();
            if (!EntityIsExcluded(ConnectorMappingEntityType.Contact))
                GetExistingContacts();
            _address_mapping = Server.GetSetting("Custom_WFMAddressMapping");
            // A blank or non-numeric value keeps the current cap. Example: "20" lets twenty queued
            // actions run at once.
            var max_concurrent_setting = Server.GetSetting("Custom_WFMMaxConcurrentRequests");
            if (!string.IsNullOrWhiteSpace(max_concurrent_setting))
            {
                int max_concurrent;
                if (int.TryParse(max_concurrent_setting, out max_concurrent))
                {
                    _max_concurrent_requests = max_concurrent;
                }
            }

            // Token and tenant are passed to the API client; the token is also kept for document
            // download URLs.
            string token, tenant_id;
            _token_manager.LoadAccessSettings(out token, out tenant_id);
            _token = token;
            _tenant_id = tenant_id;
            // Fresh bag per run: the builders called below add to it, and the end of this method
            // drains it.
            _threaded_requests = new ConcurrentBag<Action>();
            _wfm_api_client.StartRequestCountForConnectorRun();
            _wfm_api_client.MaxConcurrentRequests = _max_concurrent_requests;
            _wfm_api_client.InitialiseHttpClient(token, tenant_id);

            _earliest_note_date = GetEarliestNoteDate();

            // Throttling delay from a server setting, limited to 0 to 60 seconds by
            // GetDelaySetting.
            _wfm_api_client.DelayInSecondsForWorkflowMaxThrottling = GetDelaySetting();

            // Identify this connector's run-as user
            _admin_user = new Contracts.Data.ImportModel.Contact() { ImportMode = ImportMode.MatchByExternalId };
            _admin_user.IdentifyByEntityID(_connector_instance.run_as_user_id);

            // Definitions are loaded once per run and cached. GetCustomFieldValueElement and
            // IsMultiLineTextField read them from queued callbacks. When an entity-specific check
            // passes, this untyped check passes too, so the cache exists whenever those callbacks
            // run.
            if (CustomFieldsAreMapped())
                CustomFieldXml = _wfm_api_client.GetCustomFieldsXml();

            // Excluded entity types get an empty XDocument, so the loops below find nothing to
            // build. Clients are fetched twice: all clients, with the jobs XML passed in, and
            // those modified since the earliest creation date.
            var jobs_xml = this.EntityIsExcluded(ConnectorMappingEntityType.Job) ?  new XDocument() : _wfm_api_client.GetJobsXml(_earliest_entity_creation_date.ToUniversalTime(), _latest_entity_creation_date.ToUniversalTime());
            var clients_xml = EntityIsExcluded(ConnectorMappingEntityType.Contact) && EntityIsExcluded(ConnectorMappingEntityType.Client) ? new XDocument() : _wfm_api_client.GetClientsXml(jobs_xml: jobs_xml, modified_since: null);
            var modified_clients_xml = EntityIsExcluded(ConnectorMappingEntityType.Contact) && EntityIsExcluded(ConnectorMappingEntityType.Client) ? new XDocument() : _wfm_api_client.GetClientsXml(jobs_xml: jobs_xml, modified_since: _earliest_entity_creation_date.ToUniversalTime());
            var staff_xml = EntityIsExcluded(ConnectorMappingEntityType.Contact) ? new XDocument() : _wfm_api_client.GetStaffXml();
            var invoices_xml = EntityIsExcluded(ConnectorMappingEntityType.Invoice) ? new XDocument() : _wfm_api_client.GetInvoicesXml();

            _import_model = new ModelRoot();


            // Each type of data is processed independently inside its own try/catch,
            // so a problem with one type of data does not prevent the others from being imported.

            GetModifiedClients(modified_clients_xml);

            // Clients and staff are built before jobs because CreateProject resolves clients,
            // managers, partners, contacts and note authors only from the dictionaries these loops
            // fill.
            try
            {
                foreach (var client_xml in clients_xml.Descendants("Client"))
                {
                    // Null means a client with the same name was already built.
                    var contact = CreateCompany(client_xml);
                    if(contact != null)
                        _import_model.Companies.Add(contact);
                }
            } catch (Exception ex)
            {
                _logger.LogMessage("Error importing Clients: " + ex.Message + ". Skipping all Client records", LogLevel.Error);
            }

  
            try
            {
                foreach (var contact_xml in staff_xml.Descendants("Staff"))
                {
                    bool contact_created;
                    // A staff member already seen as a client contact (same name and email) comes
                    // back with contact_created false, so it is not added to Contacts a second
                    // time.
                    var contact = GetOrCreateContact(contact_xml, true, out contact_created);
                     if(contact_created)
                        _import_model.Contacts.Add(contact);
                }
            } catch (Exception ex)
            {
                _logger.LogMessage("Error importing Staff: " + ex.Message + ". Skipping all Staff records", LogLevel.Error);
            }

            try
            {
                // The Documents Folder setting must exist; a missing one throws here and skips
                // every job.
                var folder_path = _connector_instance.configuration.First(c => c.name == "Documents Folder").value;

                // Jobs and attachments can be huge, so we run this query in parallel
                ConcurrentQueue<Exception> exceptions = new ConcurrentQueue<Exception>();
                ConcurrentBag<Contracts.Data.ImportModel.Project> project_data_bag = new ConcurrentBag<Contracts.Data.ImportModel.Project>();

                // Jobs are built on several threads: CreateProject adds to the shared
                // _threaded_requests bag and only reads the contact and company dictionaries.
                Parallel.ForEach (jobs_xml.Descendants("Job"), job_xml =>
                {
                    // An exception from one job is queued and the loop continues; all of them are
                    // rethrown together afterwards.
                    try
                    {
                        var jobState = job_xml.GetValue<string>("State");
                        if (!_excluded_job_states.Contains(jobState, StringComparer.CurrentCultureIgnoreCase))
                        {
                            project_data_bag.Add(CreateProject(job_xml, folder_path));
                        }
                    } catch (Exception ex)
                    {
                        exceptions.Enqueue(ex);
                    }
                });

                // Any job failure discards every built project, because the throw skips the
                // AddRange and the handler only logs each error. Actions those projects already
                // queued remain in _threaded_requests and still run.
                if (exceptions.Count > 0)
                    throw new AggregateException(exceptions);

                _import_model.Projects.AddRange(project_data_bag);

            }
            catch (AggregateException ae)
            {
                ae.Handle(e => { _logger.LogMessage("Error importing Jobs: " + e.Message + ". Skipping all Job records", LogLevel.Error); return true; });
            } catch (Exception ex)
            {
                _logger.LogMessage("Error importing Jobs: " + ex.Message + ". Skipping all Job records", LogLevel.Error);
            }

            try
            {
                // Entries take the form name=Service.path and are split on commas. Example:
                // "Project Statuses=Jobs.State" gives the list name "Project Statuses", service
                // "Jobs" and path "State". Only the second dot-separated part is used as the path,
                // so "Jobs.Client.Name" selects "Client".
                var list_att_paths = Server.GetSetting("Custom_WFMEnumListImportPaths");
                if(!string.IsNullOrWhiteSpace(list_att_paths))
                {
                    //comma separated list: Termination Reasons=Staff.ChangeFromDetail;Project Statuses=Jobs.State;
                    foreach (var list in list_att_paths.Split(','))
                    {
                        string[] name_service_pair = list.Split('=').Select(l => l.Trim()).ToArray();

                        // An entry without '=' is logged and skipped, and the remaining entries
                        // still run.
                        if(name_service_pair.Length < 2)
                        {
                            _logger.LogMessage("Error importing list attribute: " + list + ". The name and source of the list is not in the correct format. Check your custom server setting for WFMEnumListImportPaths", LogLevel.Error);
                            continue;
                        }

                        string list_name = name_service_pair[0];

                        string[] service_and_path = name_service_pair[1].Split('.');

                        if (service_and_path.Length < 2 )
                        {
                            _logger.LogMessage("Error importing list attribute: " + list + ". The source of the list doesn't contain a service type and any elements or it is not in the correct format. Check your custom server setting for WFMEnumListImportPaths", LogLevel.Error);
                            continue;
                        }

                        // Service names are matched exactly and case-sensitively; any other
                        // service is ignored without a log.
                        switch (service_and_path[0])
                        {
                            case "Jobs":
                                // Each service names its item element, so "Jobs.State" selects
                                // the relative path "State" beneath each Job.
                                _import_model.Attributes.Add(CreateEnumListFromXmlSnippet(list_name, jobs_xml, "Job", service_and_path[1] ));
                                break;
                            case "Clients":
                                _import_model.Attributes.Add(CreateEnumListFromXmlSnippet(list_name, clients_xml, "Client", service_and_path[1]));
                                break;
                            case "Staff":
                                // Here the service name itself is the element name, since staff
                                // items are <Staff> elements.
                                _import_model.Attributes.Add(CreateEnumListFromXmlSnippet(list_name, staff_xml, service_and_path[0], service_and_path[1]));
                                break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error importing custom List Attributes: " + ex.Message + ". Skipping all List Attributes. Check your custom server setting for WFMEnumListImportPaths", LogLevel.Error);
            }

            try
            {
                // A blank Invoice Folder turns invoice PDFs off entirely; otherwise the value is
                // the folder path created under each job. The setting must exist, or First throws
                // and the catch logs it.
                string invoice_folder_path = _connector_instance.configuration.First(c => c.name == "Invoice Folder").value;
                if (!string.IsNullOrWhiteSpace(invoice_folder_path))
                {
                    // For each invoice create a pdf In HTML/XML format
                    foreach (var invoice_xml in invoices_xml.Descendants("Invoice"))
                    {
                        CreateInvoice(invoice_xml, invoice_folder_path);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error importing Invoices in PDF format: " + ex.Message + ". Skipping all Invoice records", LogLevel.Error);
            }

            try
            {
                // Run HTTP requests
                LimitedConcurrencyLevelTaskScheduler scheduler = new LimitedConcurrencyLevelTaskScheduler(_max_concurrent_requests);
                TaskFactory factory = new TaskFactory(System.Threading.CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, scheduler);
                System.Threading.Tasks.Task.WaitAll(_threaded_requests.Select(t => factory.StartNew(a => { try { t(); } catch (Exception ex) { _logger.LogMessage("Error while running a task: " + ex.Message, LogLevel.Error); } }, null)).ToArray());
            }
            catch(Exception ex)
            {
                _logger.LogMessage("Error running threaded request queue: " + ex.Message, LogLevel.Error);
            }

            // Closed only after all queued actions have returned, since those actions issue their
            // requests through this client.
            _wfm_api_client.CloseHttpClient();

            // Ends the count started at the top of this method; the total is logged below.
            var endRequestCount = _wfm_api_client.EndRequestCountForConnectorRun();

            _logger.LogMessage("ExtractData complete", LogLevel.Info);
            _logger.LogMessage($"The number of API calls used in this connector run : {endRequestCount}",LogLevel.Info);
            return _import_model;
        }

        protected override void ApplyTestModeFiltering(ModelRoot data)
        {
            // Keeps a client by name, a staff member by email and a job by its mapped WorkflowMax
            // ID, each compared trimmed and case-insensitively. Then everything under an included
            // job (folders, files, tasks) and every staff contact of an included client is marked
            // as well. Non-test runs return at once.
            if (_connector_run_type != ConnectorRunType.Test)
                return;

            data.IsTestMode = true;

            var company_name_filter = GetTestModeSetting("Client Name").Trim();
            var contact_email_filter = GetTestModeSetting("Staff Email").Trim();
            var project_id_filter = GetTestModeSetting("Job Number").Trim();
            // Every project must carry this mapped attribute, or the First call below throws.
            var unique_project_attribute_id = ResolveMappedAttribID("Job WorkflowMax ID");

            MarkFilterEntityIncluded(data.Companies, c => !string.IsNullOrWhiteSpace(c.Name) && c.Name.Trim().Equals(company_name_filter, StringComparison.InvariantCultureIgnoreCase));
            MarkFilterEntityIncluded(data.Contacts, c => !string.IsNullOrWhiteSpace(c.Email) && c.Email.Trim().Equals(contact_email_filter, StringComparison.InvariantCultureIgnoreCase));
            MarkFilterEntityIncluded(data.Projects, p => p.Attributes.First(a => a.AttributeID == unique_project_attribute_id).Value.ToString().Trim().Equals(project_id_filter, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrWhiteSpace(p.Name), new List<string> { "Job Client", "Job Contact" });

            var folders = from p in data.Projects
                          from f in p.Folders
                          where p.IncludedInTestMode
                          select f;
            MarkFolderTreesIncluded(folders);

            // All associations from included tasks should be marked included
            foreach(var task in from p in data.Projects
                                from t in p.Tasks
                                where p.IncludedInTestMode
                                select t)
            {
                task.IncludedInTestMode = true;

                // Iterates backwards so that removing an association doesn't shift the ones still
                // to be checked. Only contact associations are pruned; associations to other
                // entities stay.
                for(int j = task.Associations.Count - 1; j >= 0; j--)
                {
                    var association = task.Associations[j];
                    if(association.AssociatedEntity is Contracts.Data.ImportModel.Contact && !association.AssociatedEntity.IncludedInTestMode)
                    {
                        task.Associations.Remove(association);
                    }
                }
            }
        
            // Clients send us all their staff and that's it, so staff are always transferred
            foreach (var contact in from company in data.Companies
                                    from contact in company.StaffContacts
                                    where company.IncludedInTestMode
                                    select contact)

            {
                contact.IncludedInTestMode = true;
            }

            // Background Task assumes Wfm is the current user
            _admin_user.IncludedInTestMode = true;
        }

        void MarkFolderTreesIncluded(IEnumerable<Folder> folders)
        {
            // Recursive: marks each folder and its files, then its subfolders, down to every
            // depth.
            foreach(var folder in folders)
            {
                folder.IncludedInTestMode = true;

                foreach(var file in folder.Files)
                {
                    file.IncludedInTestMode = true;
                }

                MarkFolderTreesIncluded(folder.Folders);
            }
        }

        // Create a company from a client response xml snippet
        Contracts.Data.ImportModel.Company CreateCompany(XElement client_xml)
        {
            // Builds a company and its contacts from a <Client> element. Contacts go through
            // GetOrCreateContact first, even for a client that turns out to be a duplicate, so the
            // contact dictionaries are filled either way. A contact error stops the rest of this
            // client's contacts, but the company is still built.
            List<Contracts.Data.ImportModel.Contact> contacts = new List<Contracts.Data.ImportModel.Contact>();

            try
            {
                foreach (var contact_xml in client_xml.Descendants("Contact"))
                {
                    bool contact_created;
                    // The created flag is ignored: a contact already seen elsewhere is still
                    // listed under this client.
                    contacts.Add(GetOrCreateContact(contact_xml, false, out contact_created));
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error importing Contacts: " + ex.Message + ". Skipping all Contact records", LogLevel.Error);
            }

            string client_id = client_xml.GetValue<string>("ID");
            string client_guid = client_xml.GetValue<string>("UUID");

            string client_name = client_xml.GetValue<string>("Name");

            

            // Duplicate names: the first client wins and later ones return null. Their UUID still
            // maps to the first company, so a job pointing at a later client resolves to the
            // surviving one.
            if (_companies_by_name.ContainsKey(client_name))
            {
                if(!string.IsNullOrWhiteSpace(client_guid) && !_companies_by_id.ContainsKey(client_guid))
                {
                    _companies_by_id.Add(client_guid, _companies_by_name[client_name]);
                }
                return null;
            }

            var company = new Contracts.Data.ImportModel.Company
            {
                Name = client_name
            };
            company.Attributes = AttributeList.Create(new[]
            {
                CreateAttrib("Client WorkflowMax GUID", client_guid),
                CreateAttrib("Client WorkflowMax ID", client_id),
                CreateAttrib("Client Address", CreateAddress(client_xml)),
                CreateAttrib("Client Postal Address", CreateAddress(client_xml, "Postal")),
                CreateAttrib("Client Phone", client_xml.GetValue<string>("Phone")),
                CreateAttrib("Client Fax", client_xml.GetValue<string>("Fax")),
                CreateAttrib("Client Website", client_xml.GetValue<string>("Website")),
                CreateAttrib("Client Referral Source", client_xml.GetValue<string>("ReferralSource")),
                CreateAttrib("Client Export Code", client_xml.GetValue<string>("ExportCode")),
                CreateAttrib("Client is a Prospect", client_xml.GetValue<bool?>("IsProspect")),
                CreateAttrib("Client Email", client_xml.GetValue<string>("Email")),
                CreateAttrib("Client Hyperlink", GetClientLink(client_guid))
            });
            company.StaffContacts = contacts;

            // Matching order: GUID, then ID when present, then name.
            company.IdentifyByAttribute(ResolveMappedAttrib(company, "Client WorkflowMax GUID"));
            if(!string.IsNullOrWhiteSpace(client_id))
                company.IdentifyByAttribute(ResolveMappedAttrib(company, "Client WorkflowMax ID"));
            company.IdentifyByProperty("Name");

            if(_connector_instance != null && _connector_instance.configuration != null)
            {
                // Sanitising happens after the duplicate check, and the dictionary key below uses
                // the unsanitised name.
                var sanitise = _connector_instance.configuration.FirstOrDefault(c => c.name == "Sanitise Client Names");
                if (sanitise != null && sanitise.value == "1")
                {
                    company.Name = RemoveInvalidWindowsCharacters(company.Name);
                }
            }

            

            if (CustomFieldsAreMapped(ConnectorMappingEntityType.Client))
            {
                // Outside test runs only clients in the modified-since result get their custom
                // fields requested; the request runs at the end of MyExtractData.
                if(_modified_client_wfm_guids.Contains(client_guid) || _connector_run_type == ConnectorRunType.Test)
                {
                    Action t = () =>
                    {
                        _wfm_api_client.GetClientCustomFieldsXmlAsync(client_guid, (custom_fields_xml) =>
                        {
                            AddCustomFieldValuesToTarget(company, custom_fields_xml);
                        });
                    };
                    _threaded_requests.Add(t);
                }
            }
            
            _companies_by_name.Add(client_name, company);

            // Clients without a UUID can only be found by name.
            if (!string.IsNullOrWhiteSpace(client_guid) && !_companies_by_id.ContainsKey(client_guid))
            {
                _companies_by_id.Add(client_guid, company);
            }
            
            return company;
        }

        string GetClientLink(string id)
        {
            return $"https://my.workflowmax.com/client/clientview.aspx?id={id}";
        }

        // Creates an Address object from a client response xml snippet using the supplied prefix string
        Contracts.Data.ImportModel.Address CreateAddress(XElement client_xml, string prefix = "")
        {
            // The prefix picks the field set: "" reads City, Region and Address; "Postal" reads
            // PostalCity, PostalRegion and so on. Mapping entries apply in order and are compared
            // whole, case-insensitively and untrimmed, so in "StateToCity, CityToState" only the
            // first matches. Example: City A, Region B and "StateToCity,CityToState": the first
            // step gives city "A, B" and region ""; the second moves that into region and leaves
            // city "".
            string city_or_suburb = client_xml.GetValue<string>(prefix + "City");
            string state_or_region = client_xml.GetValue<string>(prefix + "Region");
            if (!string.IsNullOrWhiteSpace(_address_mapping))
            {
                foreach (var field_transfer in _address_mapping.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(state_or_region) && string.Compare(field_transfer, "StateToCity", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        if (string.IsNullOrWhiteSpace(city_or_suburb))
                        {
                            city_or_suburb = state_or_region;
                        }
                        else
                        {
                            city_or_suburb = city_or_suburb + ", " + state_or_region;
                        }
                        state_or_region = "";
                    }
                    else if (!string.IsNullOrWhiteSpace(city_or_suburb) && string.Compare(field_transfer, "CityToState", StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        if (string.IsNullOrWhiteSpace(state_or_region))
                        {
                            state_or_region = city_or_suburb;
                        }
                        else
                        {
                            state_or_region = city_or_suburb + ", " + state_or_region;
                        }
                        city_or_suburb = "";
                    }
                }
            }

            string line1 = "";
            string line2 = "";
            var combined_address = client_xml.GetValue<string>(prefix + "Address");
            // Splits only at the first line break: "X\nY\nZ" gives Address1 "X" and Address2
            // "Y\nZ".
            if (!string.IsNullOrWhiteSpace(combined_address))
            {
                var parts = combined_address.Split(new[] { "\n", Environment.NewLine }, 2 , StringSplitOptions.None);

                if (parts.Length > 0)
                    line1 = parts[0];

                if (parts.Length > 1)
                    line2 = parts[1];
            }

            var address = new Contracts.Data.ImportModel.Address
            {
                Address1 = line1,
                Address2 = line2,
                Suburb = city_or_suburb,
                State = state_or_region,
                Country = client_xml.GetValue<string>(prefix + "Country"),
                PostCode = client_xml.GetValue<string>(prefix + "PostCode")
            };

            return address;
        }

        // Creates a Contact from a staff response xml snippet
        Contracts.Data.ImportModel.Contact GetOrCreateContact(XElement contact_xml, bool is_staff, out bool contact_created)
        {
            // Splits the name at the first space: "A B C" gives first name "A" and last name "B
            // C"; a one-word name leaves the last name empty.
            string[] name_parts = contact_xml.GetValue<string>("Name").Split(new[] { ' ' }, 2);
            string firstName = name_parts[0];
            string lastname = name_parts.Length > 1 ? name_parts[1] : "";
            string contact_id = contact_xml.GetValue<string>("ID");
            string contact_guid = contact_xml.GetValue<string>("UUID");

            bool custom_fields_are_mapped = CustomFieldsAreMapped(ConnectorMappingEntityType.Contact);

            string email = contact_xml.GetValue<string>("Email");
            string full_name = contact_xml.GetValue<string>("Name");

            // Repeats are found by lower-cased "name;email", so the same person in a client's
            // contacts and in staff becomes one contact. The first XML seen decides every
            // attribute, including which kind of hyperlink it gets.
            string key = full_name + ";" + email;
            key = key.ToLower();

            if(_contacts_by_name_and_email.ContainsKey(key))
            {
                // A repeat sets contact_created false so the staff loop doesn't add it twice; a
                // UUID not yet mapped is pointed at the existing contact.
                if (!string.IsNullOrWhiteSpace(contact_guid) && !_contacts_by_id.ContainsKey(contact_guid))
                {
                    _contacts_by_id.Add(contact_guid, _contacts_by_name_and_email[key]);
                }
                contact_created = false;
                return _contacts_by_name_and_email[key];
            }

            contact_created = true;

            string link;
            if (is_staff)
                link = GetStaffLink(contact_guid);
            else
                link = GetContactLink(contact_guid);

            var contact = new Contracts.Data.ImportModel.Contact
            {
                FirstName = firstName,
                LastName = lastname,
                Email = email,
            };
            contact.Attributes = AttributeList.Create(new[]
            {
                CreateAttrib("Contact WorkflowMax GUID", contact_guid),
                CreateAttrib("Contact WorkflowMax ID", contact_id),
                CreateAttrib("Contact Phone", contact_xml.GetValue<string>("Phone")),
                CreateAttrib("Contact Mobile", contact_xml.GetValue<string>("Mobile")),
                CreateAttrib("Contact Address", contact_xml.GetValue<string>("Address")),
                CreateAttrib("Contact Position", contact_xml.GetValue<string>("Position")),
                CreateAttrib("Contact Salutation", contact_xml.GetValue<string>("Salutation")),
                CreateAttrib("Contact Addressee", contact_xml.GetValue<string>("Addressee")),
                CreateAttrib("Contact Is Primary", contact_xml.GetValue<bool?>("IsPrimary")),
                CreateAttrib("Contact Hyperlink", link),
            });

            // Matching order: GUID, then ID when present, then first name, last name and email
            // together.
            contact.IdentifyByAttribute(ResolveMappedAttrib(contact, "Contact WorkflowMax GUID"));
            if(!string.IsNullOrWhiteSpace(contact_id))
                contact.IdentifyByAttribute(ResolveMappedAttrib(contact, "Contact WorkflowMax ID"));
            contact.IdentifyByProperty("FirstName|LastName|Email");

            // Test runs always qualify; otherwise only a contact whose GUID is not already stored
            // on a local contact. Staff never get custom field requests here.
            if (_connector_run_type == ConnectorRunType.Test || (!string.IsNullOrWhiteSpace(contact_guid) && !_existing_contact_wfm_guids.ContainsValue(contact_guid)))
            {
                // Only request custom fields in test mode or for contacts that don't exist locally yet
                if (!is_staff && custom_fields_are_mapped)
                {
                    Action t = () =>
                    {
                        _wfm_api_client.GetContactCustomFieldsXmlAsync(contact_guid, (custom_fields_xml) =>
                        {
                            AddCustomFieldValuesToTarget(contact, custom_fields_xml);
                        });
                    };
                    _threaded_requests.Add(t);
                }

            }

            _contacts_by_name_and_email.Add(key, contact);
            if (!string.IsNullOrWhiteSpace(contact_guid) && !_contacts_by_id.ContainsKey(contact_guid))
            {
                _contacts_by_id.Add(contact_guid, contact);
            }
            // The first contact with a given full name keeps this slot; note authors resolve by
            // this name.
            if (!_contacts_by_name.ContainsKey(full_name))
            {
                _contacts_by_name.Add(full_name, contact);
            }

            return contact;
        }

        string GetStaffLink(string id)
        {
            return $"https://my.workflowmax.com/admin/resourceedit.aspx?id={id}";
        }

        string GetContactLink(string id)
        {
            return $"https://my.workflowmax.com/client/contactview.aspx?id={id}";
        }

        // Creates a Project from a job response xml snippet
        Contracts.Data.ImportModel.Project CreateProject(XElement job_xml, string documents_folder_path = null)
        {
            // Runs on Parallel.ForEach threads, so it only reads the shared dictionaries and adds
            // deferred work to the concurrent bag.
            string job_id = job_xml.GetValue<string>("ID");
            string job_guid = job_xml.GetValue<string>("UUID");
            // The trimmed ID is used in the ID attribute, the custom field and document requests,
            // and the document IDs.
            job_id = job_id.TrimEnd(' ');

            var notes = new List<Contracts.Data.ImportModel.ProjectNote>();
            foreach(var note in job_xml.Descendants("Note"))
            {
                var date = note.GetValue<DateTime>("Date");
                var utcdate = date.ToUniversalTime();

                // Notes older than _earliest_note_date are dropped; each note date is converted to
                // UTC before the comparison.
                if(utcdate >= _earliest_note_date)
                { 

                    var author = note.GetEntityFromDict<Contracts.Data.ImportModel.Contact>("CreatedBy", _contacts_by_name);
                    // When no contact matches the author's name, a fixed placeholder contact is
                    // made for this note and always kept in test runs. A new instance is made for
                    // each note; all of them share the fixed GUID and ID attributes they are
                    // matched by.
                    if(author == null)
                    {
                        author = new Contracts.Data.ImportModel.Contact
                        {
                            FirstName = "WorkflowMax",
                            LastName = "User",
                            Email = "WorkflowMax@User",
                            Attributes = AttributeList.Create(new[]
                            {
                                CreateAttrib("Contact WorkflowMax ID", "-9876"),
                                CreateAttrib("Contact WorkflowMax GUID", "cfc480cd-365d-4ad7-a8c9-1c1a0983ff67")
                            }),
                            IncludedInTestMode = true
                        };
                        author.IdentifyByAttribute(ResolveMappedAttrib(author, "Contact WorkflowMax GUID"));
                        author.IdentifyByAttribute(ResolveMappedAttrib(author, "Contact WorkflowMax ID"));
                    }

                    var project_note = new Contracts.Data.ImportModel.ProjectNote
                    {
                        Subject = note.GetValue<string>("Title"),
                        Body = note.GetValue<string>("Text"),
                        From = author,
                        ExternalID = note.GetValue<string>("UUID"),
                        CreatedDate = utcdate,
                        IncludedInTestMode = true
                    };
                    project_note.IdentifyByProperty("ExternalID");
                    notes.Add(project_note);
                }
            }

            var job_name = job_xml.GetValue<string>("Name");
            // Characters invalid in file names become spaces and the result is trimmed; this name
            // is used both as the project name and as the Job Name attribute.
            job_name = RemoveInvalidWindowsCharacters(job_name).Trim(); 

            // The client is resolved by UUID only. A missing client leaves Job Client and Job
            // Client Address null and is logged at Info level.
            var client = job_xml.GetEntityFromDict<Contracts.Data.ImportModel.Company>("Client/UUID", _companies_by_id);
            Contracts.Data.ImportModel.Address job_address = null;
            if (client == null)
            {
                var elt = job_xml.XPathSelectElement("Client/Name");
                if (elt != null)
                {
                    _logger.LogMessage($"The client '{elt.Value}' referenced in job '{job_name}' no longer exists in WorkflowMax. Client attribute will be skipped for this job.", LogLevel.Info);
                }
                else
                {
                    _logger.LogMessage($"The client referenced in job '{job_name}' no longer exists in WorkflowMax. Client attribute will be skipped for this job.", LogLevel.Info);
                }
            }
            else
            {
                // The job address is the client's own Client Address value, not read from the job
                // XML.
                job_address = (Contracts.Data.ImportModel.Address)ResolveMappedAttrib(client, "Client Address").Value;
            }

            string description = job_xml.GetValue<string>("Description");           

            var project = new Contracts.Data.ImportModel.Project
            {
                Name = job_name,
                Description = description,
                Attributes = AttributeList.Create(new[]
                {
                    CreateAttrib("Job WorkflowMax GUID", job_guid),
                    CreateAttrib("Job WorkflowMax ID", job_id),
                    CreateAttrib("Job Description", description),
                    CreateAttrib("Job Type", job_xml.GetValue<string>("Type")),
                    CreateAttrib("Job Client", client ),
                    CreateAttrib("Job Client Order Number", job_xml.GetValue<string>("ClientOrderNumber")),
                    CreateAttrib("Job State", job_xml.GetValue<string>("State")),
                    CreateAttrib("Job Start Date", job_xml.GetValue<DateTime>("StartDate")),
                    CreateAttrib("Job Due Date", job_xml.GetValue<DateTime>("DueDate")),
                    CreateAttrib("Job Manager", job_xml.GetEntityFromDict<Contracts.Data.ImportModel.Contact>("Manager/UUID", _contacts_by_id) ),
                    CreateAttrib("Job Partner", job_xml.GetEntityFromDict<Contracts.Data.ImportModel.Contact>("Partner/UUID", _contacts_by_id)),
                    CreateAttrib("Job Contact", job_xml.GetEntityFromDict<Contracts.Data.ImportModel.Contact>("Contact/UUID", _contacts_by_id)),
                    CreateAttrib("Job Name", job_name),
                    CreateAttrib("Job Client Name", job_xml.GetValue<string>("Client/Name")),
                    CreateAttrib("Job Client Address", job_address),
                    CreateAttrib("Job Budget", job_xml.GetValue<string>("Budget")),
                    CreateAttrib("Job Hyperlink", GetJobLink(job_guid))
                }),
                Notes = notes
            };
            // Matching order: GUID, then ID, then name.
            project.IdentifyByAttribute(ResolveMappedAttrib(project, "Job WorkflowMax GUID"));
            project.IdentifyByAttribute(ResolveMappedAttrib(project, "Job WorkflowMax ID"));
            project.IdentifyByProperty("Name");
            
            // Test runs ignore the Update Existing Jobs Only setting.
            if(_update_jobs_only && _connector_run_type != ConnectorRunType.Test)
            {
                project.ImportMode = ImportMode.UpdateOnly;
            }

            project.Associations = CreateStaffAssociations(job_xml);

            // Job custom fields are requested by the trimmed job ID, whereas clients, contacts and
            // tasks use UUIDs.
            if (CustomFieldsAreMapped(ConnectorMappingEntityType.Job))
            {
                Action t = () =>
                {
                    _wfm_api_client.GetJobCustomFieldsXmlAsync(job_id, (custom_fields_xml) =>
                    {
                        AddCustomFieldValuesToTarget(project, custom_fields_xml);
                    });
                };
                _threaded_requests.Add(t);
            }

            // The job's documents are downloaded into the "Documents Folder" path within the job
            if (!string.IsNullOrWhiteSpace(documents_folder_path))
            {
                // Deferred: when the documents reply arrives, every document is downloaded, and
                // the files go into a Documents-kind folder at the Documents Folder path. The lock
                // is needed because invoice callbacks for the same job change its folders too. A
                // job with no documents gets no folder.
                Action d = () =>
                {
                    _wfm_api_client.GetDocumentsXmlAsync(job_id, (documents_xml) =>
                    {
                        var files = documents_xml.Descendants("Document").Select(document_xml => CreateDocumentFile(document_xml, job_id, job_guid, documents_folder_path)).ToList();
                        if (files.Count > 0)
                            lock (_folders_lock)
                                GetOrCreateJobFolder(project, documents_folder_path, "Documents").Files.AddRange(files);
                    });
                };
                _threaded_requests.Add(d);
            }
            
            if(!this.EntityIsExcluded(ConnectorMappingEntityType.Task))
            {  
                // A task error drops all tasks of this job, leaving Tasks as the constructor set
                // it, but the project is still returned.
                try
                {
                    var task_list = new List<Contracts.Data.ImportModel.Task>();
                    foreach (var task_xml in job_xml.XPathSelectElements("Tasks/Task"))
                    {
                        task_list.Add(CreateTask(task_xml));
                    }
                    project.Tasks = task_list;
                } catch (Exception ex)
                {
                    _logger.LogMessage("Error importing Tasks: " + ex.Message + ". Skipping all Tasks records for this job", LogLevel.Error);
                }
            }

            return project;
        }

        // Removes characters that are invalid for Windows file naming
        string RemoveInvalidWindowsCharacters(string name)
        {
            // Each character in the union of Path's invalid path and file-name sets becomes a
            // space, so the length is unchanged.
            foreach (var c in Path.GetInvalidPathChars().Union(Path.GetInvalidFileNameChars()))
            {
                name = name.Replace(c , ' ');
            }
            return name;
        }

        // Returns true if custom fields are mapped
        // Custom field requests only need to be run if there is an attribute mapped for the custom fields
        bool CustomFieldsAreMapped(ConnectorMappingEntityType? entity_type = null)
        {
            // True when some default custom field mapping exists for the entity type (or for any
            // type when none is given) and some connector mapping with an attribute shares a
            // source field with a default mapping. The second check runs over every default
            // mapping, so the type only narrows the first check.
            if(_connector_instance.custom_field_default_mappings != null)
            {
                var filtered_defaults = entity_type.HasValue ? _connector_instance.custom_field_default_mappings.Where(m => m.entity_type == entity_type.Value) : _connector_instance.custom_field_default_mappings;

                if (filtered_defaults.Any())
                {
                    if((from m in _connector_instance.mappings from f in _connector_instance.custom_field_default_mappings where m.source_field == f.source_field && m.attributeid != null select f).Any())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Cache custom field XML once per run
        XDocument CustomFieldXml { get; set; }

        // Returns the Value Element Xml Element Name used by the specific source field for a particular entity
        string GetCustomFieldValueElement(string source_field)
        {

            // The field name is compared outside the XPath, so a name may hold any character. The
            // method needs CustomFieldXml, which is only loaded when custom fields are mapped.
            string req = "/Response/CustomFieldDefinitions/CustomFieldDefinition";
            // Takes the first definition with this exact name and returns its ValueElement text,
            // which names the child of a <CustomField> that holds the value. Returns null when no
            // definition matches.
            var elts = CustomFieldXml.XPathSelectElements(req).Where(d => (string)d.Element("Name") == source_field).Elements("ValueElement");
            var elt = elts.FirstOrDefault();
            if (elt == null)
                return null;
            return elt.Value;
        }

        // Create an attachment file from a Job Attachment xml snippet
        Contracts.Data.ImportModel.File CreateDocumentFile(XElement document_xml, string job_id, string job_guid, string folder)
        {
            // Runs inside a documents callback. The ID and GUID are composed from the job, the
            // folder path and the title: job "J1", folder "Docs" and title "Plan" give
            // "J1-Documents-Docs-Plan". Two documents with the same title in one job therefore get
            // the same ID.
            string url = document_xml.GetValue<string>("URL");
            string title = document_xml.GetValue<string>("Title");
            string document_id = $"{job_id}-Documents-{folder}-{title}";
            string document_guid = $"{job_guid}-Documents-{folder}-{title}";
            DateTime create_date = document_xml.GetValue<DateTime>("Date");
            DateTime create_date_utc = create_date.ToUniversalTime();

            // The creator is found by rebuilding "First Last" and comparing it with CreatedBy,
            // only among _import_model.Contacts, which holds staff but not client contacts. A
            // one-word name rebuilds with a trailing space and doesn't match.
            var creator_match = _import_model.Contacts.FirstOrDefault(c => c.FirstName + " " + c.LastName == document_xml.GetValue<string>("CreatedBy"));

            // Each download gets a new folder and file name under the temp path, so parallel
            // downloads write to separate paths.
            string download_folder = Path.Combine(Contracts.TempPathHelper.Instance.TempPath, Guid.NewGuid().ToString());
            if (!Directory.Exists(download_folder)) Directory.CreateDirectory(download_folder);
            string local_path = Path.Combine(download_folder, Guid.NewGuid().ToString());

            string download_url = url + "&access-token=" + _token;
                
            // The download runs synchronously inside the callback, before the file entry is built.
            _wfm_api_client.Download(download_url, local_path);

            var file = new Contracts.Data.ImportModel.File()
            {
                CreatedDateUtc = create_date_utc,
                Name = document_xml.GetValue<string>("FileName"),
                ImportPath = local_path,
                DeleteAfterImport = true,
                Attributes = AttributeList.Create(new[]
                {
                    CreateAttrib("File WorkflowMax GUID", document_guid),
                    CreateAttrib("File WorkflowMax ID", document_id),
                    CreateAttrib("File Title", title),
                    CreateAttrib("File Description", document_xml.GetValue<string>("Text")),
                    CreateAttrib("File Created By", creator_match)
                })
            };
            // Matched only by the composed ID attribute.
            file.IdentifyByAttribute(ResolveMappedAttrib(file, "File WorkflowMax ID"));

            return file;
        }

        // Create a list of associations for a particular entity
        List<Contracts.Data.ImportModel.Association> CreateStaffAssociations(XElement parent)
        {
            // Links each Assigned/Staff entry whose UUID is in _contacts_by_id; unknown UUIDs are
            // skipped. The description uses the parent element name, giving "Job Assigned Staff"
            // or "Task Assigned Staff".
            var associations = new List<Contracts.Data.ImportModel.Association>();
            foreach(var staff_xml in parent.XPathSelectElements("Assigned/Staff"))
            {
                var contact = staff_xml.GetEntityFromDict<Contracts.Data.ImportModel.Contact>("UUID", _contacts_by_id);
                if (contact != null)
                {
                    var association = new Contracts.Data.ImportModel.Association
                    {
                        AssociatedEntity = contact,
                        Description = $"{parent.Name} Assigned Staff"
                    };
                    associations.Add(association);
                }
            }
            return associations;
        }

        // Create a task entity from a task xml snippet
        Contracts.Data.ImportModel.Task CreateTask(XElement task_xml)
        {
            // Builds a generic task in update-or-create mode, created by the run-as user, with its
            // assigned staff as associations.
            string task_id = task_xml.GetValue<string>("ID");
            string task_guid = task_xml.GetValue<string>("UUID");
            var task = new Contracts.Data.ImportModel.Task()
            {
                ImportMode = ImportMode.UpdateOrCreate,
                Name = task_xml.GetValue<string>("Name"),
                Description = task_xml.GetValue<string>("Description"),
                TaskTypeName = "Generic",
                CreatedBy = _admin_user,
                Associations = CreateStaffAssociations(task_xml),
                Attributes = AttributeList.Create(new[]
                {
                    CreateAttrib("Task WorkflowMax ID", task_id),
                    CreateAttrib("Task WorkflowMax GUID", task_guid),
                    CreateAttrib("Task Billable", task_xml.GetValue<bool>("Billable")),
                    CreateAttrib("Task Estimated Minutes", task_xml.GetValue<int>("EstimatedMinutes")),
                    CreateAttrib("Task Actual Minutes", task_xml.GetValue<int>("ActualMinutes"))
                })
            };
            task.IdentifyByAttribute(ResolveMappedAttrib(task, "Task WorkflowMax GUID"));
            if(!string.IsNullOrWhiteSpace(task_id))
                task.IdentifyByAttribute(ResolveMappedAttrib(task, "Task WorkflowMax ID"));

            // Dates are set only when the element exists; a task without them keeps its defaults.
            if (task_xml.Element("StartDate") != null)
                task.StartDate = task_xml.GetValue<DateTime>("StartDate").ToUniversalTime();

            if (task_xml.Element("DueDate") != null)
                task.DueDate = task_xml.GetValue<DateTime>("DueDate").ToUniversalTime();

            // Unlike clients, contacts and jobs, task custom fields are never requested in test
            // runs.
            if (CustomFieldsAreMapped(ConnectorMappingEntityType.Task) && _connector_run_type != ConnectorRunType.Test)
            {
                Action t = () =>
                {
                    _wfm_api_client.GetTaskCustomFieldsXmlAsync(task_guid, (xml) =>
                    {
                        AddCustomFieldValuesToTarget(task, xml);
                    });
                };
                _threaded_requests.Add(t);
            }
           
            return task;
        }

        // Takes all custom fields from a custom_fields_xml snippet, creates attributes from them on a specified target 
        void AddCustomFieldValuesToTarget(Contracts.Data.ImportModel.AttributedImportEntity target, XDocument custom_fields_xml)
        {
            // A null reply adds nothing.
            if (custom_fields_xml == null)
                return;

            foreach(var custom_field in custom_fields_xml.XPathSelectElements("/Response/CustomFields/CustomField"))
            {
                string source_field = custom_field.GetValue<string>("Name");
                // Fields without a definition or a ValueElement are skipped.
                string value_element = GetCustomFieldValueElement(source_field);
                if(!string.IsNullOrWhiteSpace(value_element))
                {
                    bool is_multi_line = IsMultiLineTextField(source_field);

                    string value = custom_field.GetValue<string>(value_element);
                    // Each \r and each \n becomes a space, so "a\r\nb" gives "a  b" with two
                    // spaces. Only multi-line fields are changed.
                    if (is_multi_line && value != null)
                        value = Regex.Replace(value , @"[\r\n]" , " ");
                    var attribute = CreateAttrib(source_field, value);
                    // A null result from CreateAttrib is skipped.
                    if(attribute != null)
                        target.Attributes.Add(attribute);
                }
            }
        }

        // If a Custom Field contains newline characters, we must strip them or the importer will break
        bool IsMultiLineTextField(string source_field)
        {
            // Same lookup as GetCustomFieldValueElement but on Type; a field without a definition
            // counts as single-line.
            string req = "/Response/CustomFieldDefinitions/CustomFieldDefinition";
            var elts = CustomFieldXml.XPathSelectElements(req).Where(d => (string)d.Element("Name") == source_field).Elements("Type");
            var elt = elts.FirstOrDefault();
            if (elt == null)
                return false;
            return elt.Value.Equals( "Multi-line Text" , StringComparison.InvariantCultureIgnoreCase);
        }

        // Get Custom Fields Xml and convert to a list of ConnectorCustomFields for use by the UI
        // These Are loaded to facilitate mapping of custom fields
        private List<ConnectorCustomField> CreateCustomFieldAttributes(XDocument custom_xml)
        {
            // Turns each named definition into mapping-grid entries. The type decides which
            // attribute types the field may map to; unlisted types give an empty list and are
            // dropped. A definition yields one entry for each of client, contact, job and task
            // that its Use flags enable, so up to four. An error is logged and skips only that
            // definition.
            var ret = new List<ConnectorCustomField>();
            foreach(var cfd in custom_xml.Descendants("CustomFieldDefinition"))
            {
                var name = "";
                try
                {
                    name = cfd.GetValue<string>("Name");
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        List<AttributeType> valid_attribute_types = new List<AttributeType>();
                        List<string> list_values = null;
                        switch (cfd.GetValue<string>("Type"))
                        {
                            case "Dropdown List":
                                valid_attribute_types.AddRange(new[] { AttributeType.EnumList, AttributeType.Text });
                                // Drop-down options become the list values; null when there are no
                                // options.
                                list_values = CreateEnumListFromCustomField(name, cfd);
                                break;
                            case "Text":
                            case "Link":
                            case "Contact Link":
                            case "Value Link":
                            case "Heading":
                            case "Multi-line Text":
                                valid_attribute_types.AddRange(new[] { AttributeType.Text, AttributeType.EnumList, AttributeType.RichText });
                                break;
                            case "Decimal":
                                valid_attribute_types.AddRange(new[] { AttributeType.Number, AttributeType.Text });
                                break;
                            case "Number":
                                valid_attribute_types.AddRange(new[] { AttributeType.Integer, AttributeType.Text });
                                break;
                            case "Checkbox":
                                valid_attribute_types.AddRange(new[] { AttributeType.Boolean, AttributeType.Text, AttributeType.EnumList });
                                break;
                            case "Date":
                                valid_attribute_types.AddRange(new[] { AttributeType.DateTime, AttributeType.Text });
                                break;
                            default:
                                /* Do Not Import Non-Primitive Types */
                                break;
                        }

                        // Ignore attributes that will not work with attribute mapping
                        if(valid_attribute_types.Any())
                        {
                            bool use_client = cfd.GetValue<bool>("UseClient");
                            bool use_contact = cfd.GetValue<bool>("UseContact");
                            bool use_job = cfd.GetValue<bool>("UseJob");
                            bool use_task = cfd.GetValue<bool>("UseJobTask");

                            if (use_client) ret.Add(new ConnectorCustomField(ConnectorMappingEntityType.Client, name, name, valid_attribute_types, list_values));
                            if (use_contact) ret.Add(new ConnectorCustomField(ConnectorMappingEntityType.Contact, name, name, valid_attribute_types, list_values));
                            if (use_job) ret.Add(new ConnectorCustomField(ConnectorMappingEntityType.Job, name, name, valid_attribute_types, list_values));
                            if (use_task) ret.Add(new ConnectorCustomField(ConnectorMappingEntityType.Task, name, name, valid_attribute_types, list_values));
                        }
                    }
                } catch(Exception ex)
                {
                    _logger.LogMessage($"Error importing Custom Field Attribute ({name}): {ex.Message}. Skipping Attribute", LogLevel.Error);
                }
            }
            return ret;
        }

        // Create an enumeration list from a snippet of the API XML
        Contracts.Data.ImportModel.EnumAttributeEntity CreateEnumListFromXmlSnippet(string name, XDocument xml, string service, string xpath)
        {
            // Collects every element the relative path selects under each service element. Values
            // are prefixed with the list name: list "Statuses" and text "Open" give Value
            // "Statuses_Open" and DisplayName "Open". Repeats are kept, so ten jobs in the same
            // state give ten items with the same value.
            var list_items = new List<Contracts.Data.ImportModel.EnumItem>();
            foreach(var service_xml in xml.Descendants(service))
            {
                foreach (var element_xml in service_xml.XPathSelectElements(xpath))
                {
                    var val = element_xml.Value;

                    var item = new Contracts.Data.ImportModel.EnumItem()
                    {
                        Value = $"{name}_{val}",
                        DisplayName = val
                    };
                    item.IdentifyByProperty("Value");
                    list_items.Add(item);
                }
            }

            var ret = new Contracts.Data.ImportModel.EnumAttributeEntity
            {
                Name = name,
                DisplayName = name,
                Items = list_items
            };

            // The list is matched by name and its items by their prefixed value.
            ret.IdentifyByProperty("Name");

            return ret;
        }

        // Create a list of values from the options of a drop-down custom field
        List<string> CreateEnumListFromCustomField(string name, XElement custom_field_xml)
        {
            // Options are split on \n with empty lines dropped: "A\n\nB" gives A and B. A \r
            // before a \n stays in the value.
            var values = new List<string>();

            string custom_list_options = custom_field_xml.GetValue<string>("Options");

            // Returns null, not an empty list, when the name or the options are blank.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(custom_list_options))
            {
                return null;
            }

            foreach (var value in custom_list_options.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                values.Add(value);
            }

            return values;
        }

        // Create an invoice in PDF format
        // The pdf file will be saved to a specified directory to enable different editions of an invoice to be transferred.
        void CreateInvoice(XElement invoice_xml, string job_folder_path)
        {
            // Filters an invoice from the list XML, then queues one deferred action that fetches
            // its details, renders them as HTML, converts that to PDF and attaches the file to the
            // job's invoice folder or to the default project.
            string invoice_id = invoice_xml.GetValue<string>("ID");
            string invoice_guid = invoice_xml.GetValue<string>("UUID");

            string invoice_date_string = invoice_xml.GetValue<string>("Date");
            string invoice_status_value = invoice_xml.GetValue<string>("Status");
            // Paid and Cancelled invoices are skipped, compared case-insensitively; every other
            // status continues.
            if (!string.IsNullOrWhiteSpace(invoice_status_value))
            {
                if (invoice_status_value.Equals("Paid", StringComparison.InvariantCultureIgnoreCase) ||
                    invoice_status_value.Equals("Cancelled", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Do not import Paid or Cancelled invoices
                    return;
                }
            }

            DateTime invoice_date;
            // The date must match yyyy-MM-ddTHH:mm:ss exactly; otherwise the invoice is logged and
            // skipped.
            if (string.IsNullOrWhiteSpace(invoice_date_string) || !DateTime.TryParseExact(invoice_date_string, "yyyy-MM-ddTHH:mm:ss",
            new DateTimeFormatInfo(), DateTimeStyles.None, out invoice_date))
            {
                _logger.LogMessage("Unable to retrieve invoice date for the invoice with ID of " + invoice_id + ".", LogLevel.Error);
                return;
            }

            // Outside test runs the date must fall in the creation window, whose lower bound is
            // taken from the start of its day. With no window configured both bounds are MinValue,
            // so any later invoice date exceeds the upper bound and returns here.
            if(_connector_run_type != ConnectorRunType.Test)
            {
                if(invoice_date < _earliest_entity_creation_date.Date ||
                   invoice_date > _latest_entity_creation_date)
                {
                    return;
                }
            }

             Action t = () =>
                {
                    _wfm_api_client.GetInvoiceDetailsXmlAsync(invoice_id, (xml) =>
                    {

                        // In the details reply, the first <Invoice> element carries the job, costs
                        // and tasks.
                        XElement invoice_element = xml.Descendants("Invoice").FirstOrDefault();

                        if (invoice_element == null)
                        {
                            _logger.LogMessage($"Unable to retrieve details for the invoice with ID of {invoice_id}", LogLevel.Error);
                            return;

                        }

                        // The invoice's job is found among built projects by matching its ID
                        // against the mapped Job WorkflowMax ID. The lookup is locked because
                        // another callback may add the default project to Projects meanwhile. A
                        // job element with no built project skips the invoice; an invoice with no
                        // job goes to the default project.
                        EntityID unique_project_attribute_id = ResolveMappedAttribID("Job WorkflowMax ID");
                        Contracts.Data.ImportModel.Project job = null;
                        XElement job_xml = invoice_element.XPathSelectElement("Jobs/Job");
                        if (job_xml != null)
                        {
                            lock (_folders_lock)
                                job = job_xml.GetEntityByAttribute<Contracts.Data.ImportModel.Project>("ID", _import_model.Projects, unique_project_attribute_id);
                            if (job == null)
                            {
                                string jobId = job_xml.GetValue<string>("ID");
                                _logger.LogMessage($"Unable to retrieve job details of job with ID of " + jobId + " for the invoice with ID of " + invoice_id + ". Sync the job manually to get the invoice synced.", LogLevel.Error);
                                return;
                            }

                        }

                        // Build the html file containing invoice details
                        StringBuilder html_builder = new StringBuilder();
                        html_builder.AppendLine("<HTML>");
                        html_builder.AppendLine("<style>\r\nth {text-align: left;}\r\n</style>");
                        html_builder.AppendLine("<BODY>");
                        html_builder.AppendLine("<h3>Invoice Information</h3>"); // Invoice Information

                        html_builder.AppendLine("<TABLE WIDTH=\"75%\">");

                        AddInfoTableRow(html_builder, new List<string> { "Invoice No.:", invoice_id });
                        // Header rows read the list-level invoice_xml captured by this closure,
                        // not the details reply.
                        AddInfoTableRow(html_builder, new List<string> { "Date:", invoice_xml.GetValue<DateTime>("Date").ToLongDateString(), "Type:", invoice_xml.GetValue<string>("Type") });
                        AddInfoTableRow(html_builder, new List<string> { "Due Date:", invoice_xml.GetValue<DateTime>("DueDate").ToLongDateString() });

                        var client = invoice_xml.Element("Client");
                        var contact = invoice_xml.Element("Contact");

                        AddInfoTableRow(html_builder, new List<string> { "Client:", client != null ? client.GetValue<string>("Name") : "", "Contact:", contact != null ? contact.GetValue<string>("Name") : "" });

                        AddInfoTableRow(html_builder, new List<string> { "Description:", invoice_xml.GetValue<string>("Description") });

                        var amount_paid = invoice_xml.GetValue<float>("AmountPaid");
                        // Paid shows "Yes" when AmountPaid is above zero.
                        AddInfoTableRow(html_builder, new List<string> { "Paid:", amount_paid > 0 ? "Yes" : "No", "Date Paid:", invoice_xml.GetValue<DateTime>("DatePaid").ToLongDateString() });
                        html_builder.AppendLine("</TABLE>");

                        if (job != null)
                        {
                            html_builder.AppendLine("<h3>Job Information</h3>"); // Job Information
                            html_builder.AppendLine("<TABLE class='info' width=\"75%\">");
                            AddInfoTableRow(html_builder, new List<string> { "Name:", job.Name }); // Name
                            AddInfoTableRow(html_builder, new List<string> { "Description:", job.Description }); // Description
                            AddInfoTableRow(html_builder, new List<string> { "Client Order No.:", job_xml.GetValue<string>("ClientOrderNumber") }); // Client Order No
                            html_builder.AppendLine("</TABLE>");
                        }

                        html_builder.AppendLine("<h3>Costs</h3>"); // Costs

                        html_builder.AppendLine("<TABLE class='costs' width=\"90%\">");
                        html_builder.Append(String.Format("<TR><TD><b>{0}</b></TD><TD><b>{1}</b></TD><TD><b>{2}</b></TD><TD><b>{3}</b></TD><TD><b>{4}</b></TD><TD><b>{5}</b></TD></TR>", "Description", "Quantity", "Unit Cost", "Cost", "Unit Price", "Total"));

                        // Costs and tasks sit under the job element when the invoice has a job,
                        // otherwise directly under the invoice.
                        string cost_path = job != null ? "Jobs/Job/Costs/Cost" : "Costs/Cost";

                        foreach (var cost_xml in invoice_element.XPathSelectElements(cost_path))
                        {
                            float quantity = cost_xml.GetValue<float>("Quantity");
                            float unit_cost = cost_xml.GetValue<float>("UnitCost");
                            float unit_price = cost_xml.GetValue<float>("UnitPrice");
                            // The Cost column is quantity times unit cost: 2 and 15.5 give 31.
                            // Quantity, unit cost, unit price and amount are written as raw XML
                            // text; only descriptions and names are HTML-encoded.
                            float total = quantity * unit_cost;

                            html_builder.Append(String.Format("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD>{4}</TD><TD>{5}</TD></TR>", WebUtility.HtmlEncode(cost_xml.GetValue<string>("Description")), cost_xml.GetValue<string>("Quantity"), cost_xml.GetValue<string>("UnitCost"), total, cost_xml.GetValue<string>("UnitPrice"), cost_xml.GetValue<string>("Amount")));
                        }
                        html_builder.AppendLine("</TABLE>");

                        html_builder.AppendLine("<h3>Tasks</h3>"); // Tasks

                        html_builder.AppendLine("<TABLE width=\"90%\">");

                        string task_path = job != null ? "Jobs/Job/Tasks/Task" : "Tasks/Task";
                        html_builder.Append(String.Format("<TR><TD><b>{0}</b></TD><TD><b>{1}</b></TD><TD><b>{2}</b></TD><TD><b>{3}</b></TD></TR>", "Name", "Description", "Minutes", "Amount"));
                        foreach (var task_xml in invoice_element.XPathSelectElements(task_path))
                        {
                            html_builder.Append(String.Format("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD></TR>", WebUtility.HtmlEncode(task_xml.GetValue<string>("Name")), WebUtility.HtmlEncode(task_xml.GetValue<string>("Description")), task_xml.GetValue<string>("Minutes"), task_xml.GetValue<string>("Amount")));
                        }
                        html_builder.AppendLine("</TABLE>");

                        html_builder.AppendLine("</BODY></HTML>");

                        // Each invoice uses a new temp folder. The HTML is deleted after
                        // conversion, and a missing PDF is logged and skips the invoice.
                        // ConvertHTMLToPDF throws on failure, which ends this callback.
                        string download_folder = Path.Combine(Contracts.TempPathHelper.Instance.TempPath, Guid.NewGuid().ToString());
                        if (!Directory.Exists(download_folder)) Directory.CreateDirectory(download_folder);
                        string local_html_path = Path.Combine(download_folder, Guid.NewGuid().ToString()) + ".html";

                        // Save to html
                        Contracts.IO.File.WriteAllText(local_html_path, html_builder.ToString());

                        string pdfFilePath = Path.Combine(download_folder, Guid.NewGuid().ToString()) + ".pdf";
                        ConvertHTMLToPDF(local_html_path, pdfFilePath);
                        Contracts.IO.File.Delete(local_html_path, false);

                        if (!Contracts.IO.File.Exists(pdfFilePath))
                        {
                            _logger.LogMessage($"Unable to create PDF file for the invoice with ID of {invoice_id}", LogLevel.Error);
                            return;
                        }
                        // Save to pdf
                        var file = new Contracts.Data.ImportModel.File()
                        {
                            ImportMode = ImportMode.CreateOnly,
                            CreatedDateUtc = DateTime.UtcNow,
                            Name = "Invoice-" + invoice_id + ".pdf" ,  // Needs to be .pdf to work on client side
                            ImportPath = pdfFilePath,
                            DeleteAfterImport = true,
                            Attributes = AttributeList.Create(new[]
                        {
                        CreateAttrib("File WorkflowMax ID", invoice_id),
                        CreateAttrib("File WorkflowMax GUID", invoice_guid)
                    })
                        };
                        // Matched by GUID, then by ID.
                        file.IdentifyByAttribute(ResolveMappedAttrib(file, "File WorkflowMax GUID"));
                        file.IdentifyByAttribute(ResolveMappedAttrib(file, "File WorkflowMax ID"));


                        // Invoice and document callbacks run at once and change the same project and
                        // folder lists
                        lock (_folders_lock)
                        {
                            if (job != null)
                            {
                                Folder folder = GetOrCreateJobFolder(job, job_folder_path, "Invoices");

                                if (folder != null)
                                {
                                    if (folder.Files == null)
                                    {
                                        folder.Files = new List<Contracts.Data.ImportModel.File>();
                                    }

                                    folder.Files.Add(file);
                                }
                                else
                                {
                                    _logger.LogMessage($"Unable to add invoice to folder using invoice folder path {job_folder_path}", LogLevel.Error);
                                }

                            }
                            else
                            {
                                AddFileToDefaultProject(file, "Invoices");
                            }
                        }

                    });
                };
            _threaded_requests.Add(t);
        }

        // Finds or creates each level of a '/'-separated folder path under the job, for example
        // "Finance/Invoices", and returns the last one. Each new folder's WorkflowMax ID and GUID
        // are made from the job's, the kind of folder ("Invoices", "Documents"), its name and level.
        Folder GetOrCreateJobFolder(Contracts.Data.ImportModel.Project job, string folder_path, string kind)
        {
            // Split always yields at least one name, so the loop runs at least once and the
            // returned folder is not null; an empty path gives one folder named "".
            var folder_names = folder_path.Split('/');
            var folders = job.Folders;
            Folder folder = null;
            // Several invoice and document callbacks for the same job can run at once, so callers
            // hold _folders_lock while they change job.Folders and folder.Files.
            for (int i = 0; i < folder_names.Length; i++)
            {
                folder = folders.FirstOrDefault(f => f.Name == folder_names[i]);
                if (folder == null)
                {
                    // The job must carry both mapped ID and GUID attributes, or First throws.
                    // Example: job ID "J1", kind "Invoices" and path "Finance/Invoices" give
                    // "J1-Invoices-Finance-0" for the first level and then
                    // "J1-Invoices-Invoices-1".
                    var attributeList = AttributeList.Create(new[]
                    {
                        CreateAttrib("Folder WorkflowMax ID", $"{job.Attributes.First(a => a == ResolveMappedAttrib(job, "Job WorkflowMax ID")).Value}-{kind}-{folder_names[i]}-{i}"),
                        CreateAttrib("Folder WorkflowMax GUID", $"{job.Attributes.First(a => a == ResolveMappedAttrib(job, "Job WorkflowMax GUID")).Value}-{kind}-{folder_names[i]}-{i}"),
                    });
                    folder = CreateFolder(folder_names[i], new List<Contracts.Data.ImportModel.File>(), attributeList);
                    folder.ImportMode = ImportMode.UpdateOrCreate;
                    folder.IdentifyByAttribute(ResolveMappedAttrib(folder, "Folder WorkflowMax GUID"));
                    folder.IdentifyByAttribute(ResolveMappedAttrib(folder, "Folder WorkflowMax ID"));
                    folders.Add(folder);
                }
                // The next level is searched among this folder's subfolders.
                folders = folder.Folders;
            }
            return folder;
        }

        void AddInfoTableRow(StringBuilder html_builder, List<string> entries)
        {
            // Each label/value pair becomes a bold label cell followed by a value cell in the same
            // row.
            html_builder.AppendLine("<TR>");
            for (int i = 0; i < entries.Count; i += 2)
            {
                // Entries are read as label/value pairs, so the list must have an even count. An
                // odd count makes entries[i + 1] go past the end. Values are encoded as HTML text.
                html_builder.Append(String.Format("<TD><b>{0}</b></TD><TD>{1}</TD>", entries[i], WebUtility.HtmlEncode(entries[i + 1])));
            }

            html_builder.AppendLine("</TR>");
        }

        void AddFileToDefaultProject(Contracts.Data.ImportModel.File file, string folder_name)
        {
            // The setting must exist, or First throws; a blank value falls back to
            // "DefaultProject". The project is found by name among built projects, or created with
            // ID and GUID "<name>-PROJECT". The caller holds _folders_lock, since this changes
            // Projects.
            string project_name = _connector_instance.configuration.First(c => c.name == "Default Job").value;
            if (string.IsNullOrWhiteSpace(project_name))
            {
                project_name = "DefaultProject";
            }

            Contracts.Data.ImportModel.Project proj = _import_model.Projects.FirstOrDefault(p => p.Name == project_name);
            if (proj == null)
            {
                proj = new Contracts.Data.ImportModel.Project()
                {
                    Name = project_name,
                    Attributes = AttributeList.Create(new[]
                         {
                               CreateAttrib("Job WorkflowMax ID", project_name + "-PROJECT"),
                               CreateAttrib("Job WorkflowMax GUID", project_name + "-PROJECT"),
                           })
                };
                proj.IdentifyByAttribute(ResolveMappedAttrib(proj, "Job WorkflowMax GUID"));
                proj.IdentifyByAttribute(ResolveMappedAttrib(proj, "Job WorkflowMax ID"));
                proj.IdentifyByProperty("Name");
                _import_model.Projects.Add(proj);
            }

            // Looked up by folder_name but created as "Invoices" with "<name>-INVOICES" IDs; the
            // only caller passes "Invoices", so the two agree.
            Contracts.Data.ImportModel.Folder folder = proj.Folders.FirstOrDefault(f => f.Name == folder_name);
            if (folder == null)
            {
                var attributeList = AttributeList.Create(new[]
                {
                    CreateAttrib("Folder WorkflowMax ID", $"{project_name}-INVOICES"),
                    CreateAttrib("Folder WorkflowMax GUID", $"{project_name}-INVOICES"),
                });

                folder = CreateFolder("Invoices", new List<Contracts.Data.ImportModel.File>(), attributeList);
                folder.IdentifyByAttribute(ResolveMappedAttrib(folder, "Folder WorkflowMax GUID"));
                folder.IdentifyByAttribute(ResolveMappedAttrib(folder, "Folder WorkflowMax ID"));
                proj.Folders.Add(folder);
            }

            folder.Files.Add(file);
        }

        // Use GemBox library to convert a HTML file to a PDF file
        void ConvertHTMLToPDF(string in_file, string out_file)
        {
            // Any error is rethrown as a plain Exception that carries only the message, without
            // the inner exception.
            try
            {
                InitialiseGemBox();

                // Load all types of documents.
                GemBox.Document.DocumentModel document = GemBox.Document.DocumentModel.Load(in_file);

                using (System.IO.FileStream outputFile = System.IO.File.OpenWrite(out_file))
                    document.Save(outputFile, GemBox.Document.SaveOptions.PdfDefault);
            }
            catch (Exception e)
            {
                throw new Exception("Unable to convert html to pdf! Error :- " + e.Message);
            }
        }

        // Return the URL of a specified job
        string GetJobLink(string internal_id)
        {
            return $"https://my.workflowmax.com/job/jobview.aspx?id={internal_id}";
        }



        // Return a licensing structure that defines whether a license is required, and if so what ID to use.
        public override ConnectorLicenseDetail GetLicenseDetail()
        {
            // A license is required and is identified by this fixed GUID.
            return new ConnectorLicenseDetail() { ConnectorLicenseId = Guid.Parse("3EB1AB11-9700-47C4-ACC3-DBAF16616CDB"), RequiresLicense = true };
        }

        // This method is called before Extract Data on the client and allows custom fields to be populated into the mapping grid
        protected override List<ConnectorCustomField> MyExtractPreLoadAttributes()
        {
            // Runs before extraction to fill the mapping grid, so it sets up the HTTP client
            // itself.
            string token, tenant_id;
            _token_manager.LoadAccessSettings(out token, out tenant_id);
            _wfm_api_client.InitialiseHttpClient(token, tenant_id);
            XDocument xml = _wfm_api_client.GetCustomFieldsXml();
            return CreateCustomFieldAttributes(xml);
        }

        protected override void MyConnectionTest()
        {
            // Sets up the HTTP client from the stored token and tenant, then issues the client's
            // test request.
            string token, tenant_id;
            _token_manager.LoadAccessSettings(out token, out tenant_id);
            _wfm_api_client.InitialiseHttpClient(token, tenant_id);
            _wfm_api_client.TestConnection();
        }


        void CheckIfGUIDAttributeMappingIsDone()
        {
            // Resolves the mapped GUID attribute ID for each non-excluded entity type. The results
            // are not kept; only the calls matter, and they run before any API request.
            if (!EntityIsExcluded(ConnectorMappingEntityType.Job))
                ResolveMappedAttribID("Job WorkflowMax GUID");

            if (!EntityIsExcluded(ConnectorMappingEntityType.Contact))
                ResolveMappedAttribID("Contact WorkflowMax GUID");

            if (!EntityIsExcluded(ConnectorMappingEntityType.Client))
                ResolveMappedAttribID("Client WorkflowMax GUID");

            if (!EntityIsExcluded(ConnectorMappingEntityType.Task))
                ResolveMappedAttribID("Task WorkflowMax GUID");
        }


        void CheckIfEntityCreationDateRangeIsValid()
        {
            // Sets the creation window in local time. "Last X days" with X=7 gives now minus seven
            // days up to now. An earliest date with no usable latest date runs to now; a valid
            // latest date runs to the last tick of its day, so day D ends at 23:59:59.9999999.
            // Setting both the days filter and an earliest date throws, as does earliest after
            // latest. With neither setting, both bounds stay MinValue.
            _earliest_entity_creation_date = DateTime.MinValue;
            _latest_entity_creation_date  = DateTime.MinValue;

            var nowDate = DateTime.Now;
            int daysFilter = 0;

            var entityDaysCreationConfig = _connector_instance.configuration.FirstOrDefault(c => c.name == "Only Sync Entities created in the last X days");
            if(entityDaysCreationConfig != null)
            {
                if(int.TryParse(entityDaysCreationConfig.value, out daysFilter) && daysFilter > 0)
                {
                    _earliest_entity_creation_date = nowDate.AddDays(-1 * daysFilter);
                    _latest_entity_creation_date   = nowDate;
                }
            }

            var earliestCreationDateConfigSetting = _connector_instance.configuration.FirstOrDefault(c => c.name == "Earliest creation date");
            if(earliestCreationDateConfigSetting != null)
            {
                DateTime earliestDate;
                // TryParse uses the current culture, unlike the note date setting, which uses a
                // fixed pattern.
                if(DateTime.TryParse(earliestCreationDateConfigSetting.value, out earliestDate) && earliestDate > DateTime.MinValue)
                {
                    if(daysFilter > 0)
                    {
                        throw new Exception("Unable to determine the dates to extract data from API. Please specify only 'Earliest creation date' and  'Latest creation date' OR 'Only Sync Entities Created in the Last X Days'");
                    }

                    var latestCreationDateConfigSetting = _connector_instance.configuration.FirstOrDefault(c => c.name == "Latest creation date");
                    if(latestCreationDateConfigSetting != null)
                    {
                        DateTime latestDate;
                        if(DateTime.TryParse(latestCreationDateConfigSetting.value, out latestDate) && latestDate > DateTime.MinValue)
                        {
                            // Compares the full earliest value with the latest as parsed, before
                            // the latest is extended to the end of its day.
                            if(earliestDate > latestDate)
                            {
                                throw new Exception("Unable to determine the date range to extract data from API. 'Earliest creation date' cannot be greater than 'Latest creation date'");
                            }
                            _latest_entity_creation_date = latestDate.Date.AddDays(1).AddTicks(-1);
                        }
                        else
                        {
                            // InValid value, so setting latest date to now
                            _latest_entity_creation_date = nowDate;
                        }

                    }
                    else
                    {
                        _latest_entity_creation_date = nowDate;
                    }

                    // Setting date values
                    _earliest_entity_creation_date = earliestDate;

                }
            }
        }

        void GetExistingContacts() 
        {
            // Loads all local contacts and keeps, by contact ID, the value of the mapped Contact
            // WorkflowMax GUID attribute. Contacts without that attribute or value are skipped.
            var attribute_id = ResolveMappedAttribID("Contact WorkflowMax GUID");

            using (IDatabase database = SynergyServerScripting.Entities.Databases.Create())
            {
                ListContactGatherer contact_gatherer = new ListContactGatherer();
                SynergyServerScripting.Entities.Contact.GetAllContactInfo(contact_gatherer, database);

                foreach (var contact in contact_gatherer.Contacts) 
                {
                    var existingGuid = contact?.attributes?.FirstOrDefault(x => x.id == attribute_id);
                    if (existingGuid?.value?.Value != null) 
                    {
                        _existing_contact_wfm_guids[contact.id] = ((object)existingGuid.value.Value).ToString();
                    }

                }
            }
        }

        void GetModifiedClients(XDocument clients_xml)
        {
            try
            {
                // Collects UUIDs from the modified-since client query; blank UUIDs are skipped. An
                // error is logged and leaves the set partly filled.
                _modified_client_wfm_guids.Clear();
                foreach (var client_xml in clients_xml.Descendants("Client"))
                {
                    string client_guid = client_xml.GetValue<string>("UUID");

                    if(!string.IsNullOrWhiteSpace(client_guid))
                    {
                        _modified_client_wfm_guids.Add(client_guid);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogMessage("Error importing modified Clients: " + ex.Message + ". Skipping modified Client records", LogLevel.Error);
            }
        }

        int GetDelaySetting()
        {
            // Positive integers are capped at 60: "90" gives 60 and "15" gives 15. Blank,
            // non-numeric, zero or negative values give 0.
            var delay_setting = Server.GetSetting("CUSTOM_DelayInSecondsForWorkflowMaxThrottling");
            int ret;
            if(!string.IsNullOrWhiteSpace(delay_setting))
            {
                if(int.TryParse(delay_setting, out ret))
                {
                    if (ret > 0)
                    {
                        return ret <= 60? ret: 60;
                    }
                }
            }
            return 0;
        }
    }
}
