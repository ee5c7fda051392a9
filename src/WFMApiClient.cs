/*
 * Fetches data from the job-management XML API over one shared HttpClient and returns LINQ to XML
 * documents, either directly through the blocking GetApiXml or through callbacks from
 * GetApiXmlAsync, which retries a failed call once. InitialiseHttpClient must run before any
 * fetch, and CloseHttpClient ends use of the client. Every request first passes through
 * PrepareForApiCall, which waits on the process-wide RequestThrottler and adds to this instance's
 * per-run counter. In manual runs, the job, client and invoice methods fetch only the named items
 * and merge the responses into one document; otherwise jobs are split into date ranges that are
 * fetched concurrently, and other data comes from list endpoints. Each response is repaired by
 * PreprocessXml, parsed, and rejected by CheckXDoc unless its status is OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Contracts.Data;
using System.IO;
using System.Xml.XPath;
using System.Collections.Concurrent;
using System.Threading;
using SynergyServerScripting.Connectors;

namespace ConnectorWFMV3
{
    public class WFMApiClient
    {
        /// <summary>
        /// Service names are relative paths resolved against the client's BaseAddress; their {0}
        /// and {1} placeholders are filled by string.Format in the methods below.
        /// </summary>
        private const string CURRENT_JOBS_SERVICE                    = "job.api/current?detailed=true"; // does not return the history of the current open job
        /// <summary>
        /// Only TestConnection uses this, passing the current local year.
        /// </summary>
        private const string ALL_JOBS_SERVICE                        = "job.api/list?detailed=true&from={0}0101&to={0}1231"; // yyyy0101 to yyyy1231
        private const string JOBS_SERVICE_DATE_RANGE                 = "job.api/list?detailed=true&from={0}&to={1}"; // yyyyMMdd format
        private const string SINGLE_JOB_SERVICE                      = "job.api/get/{0}";
        private const string ALL_CLIENTS_SERVICE                     = "client.api/list?detailed=true";
        /// <summary>
        /// GetClientsXml formats the value as yyyy-MM-dd'T'HH:mm:ss and inserts it without
        /// escaping.
        /// </summary>
        private const string MODIFIED_SINCE_CLIENTS_SERVICE          = "client.api/list?detailed=true&modifiedsince={0}";
        private const string CLIENT_SEARCH_SERVICE                   = "client.api/search?detailed=true&query={0}";
        private const string STAFF_SERVICE                           = "staff.api/list";
        private const string CUSTOM_FIELDS_SERVICE                   = "customfield.api/definition";
        private const string CURRENT_INVOICES_SERVICE                = "invoice.api/current";
        private const string JOB_INVOICE_SERVICE                     = "invoice.api/job/{0}";
        private const string INVOICE_DETAILS_SERVICE                 = "invoice.api/get/{0}";
        private const string JOB_DOCUMENTS_SERVICE                   = "job.api/documents/{0}";
        private const string JOB_CUSTOM_FIELDS_SERVICE               = "job.api/get/{0}/customfield";
        private const string CLIENT_CUSTOM_FIELDS_SERVICE            = "client.api/get/{0}/customfield";
        private const string CONTACT_CUSTOM_FIELDS_SERVICE           = "client.api/contact/{0}/customfield";
        private const string TASK_CUSTOM_FIELDS_SERVICE              = "job.api/task/{0}/customfield";

        /// <summary>
        /// This is compared with the response's numeric status code as a string, because
        /// HttpStatusCode's name for 429 differs between runtimes (none on .NET Framework,
        /// TooManyRequests on Mono).
        /// </summary>
        private const string API_LIMIT_EXCEEDED_ERROR_CODE = "429";
        /// <summary>
        /// Used both as the exception text and as a marker: GetApiXmlAsync recognises a limit
        /// failure by comparing an exception message with this exact string.
        /// </summary>
        private const string API_LIMIT_EXCEEDED_ERROR_MESSAGE = "Due to changes to Workflow Max, the number of calls oblazo Synergy can make to retrieve your data is extremely limited. \r\n" + 
                                                                    "                                                                    You have now reached that limit and will not be able to read data from Workflow Max for 24 hours.\r\n" +
                                                                    "                                                                    Please consider reconfiguring your connector or contact Workflow Max support to inquire as to whether or not they can increase your API limit.";

        /// <summary>
        /// Supplies configuration values looked up by name, such as Base API URL and Job Call Size.
        /// </summary>
        private ConnectorInfo _connector_instance;
        private readonly ILogger _logger;
        
        /// <summary>
        /// May be null; IsTestMode picks values out of it by setting name and skips entries whose
        /// value is null.
        /// </summary>
        private readonly List<ConnectorManualModeSetting> _test_mode_settings;
        /// <summary>
        /// Only Manual runs use the restricted test-mode fetching.
        /// </summary>
        private readonly ConnectorRunType _connector_run_type;

        /// <summary>
        /// Incremented under _lock by every request that passes PrepareForApiCall, retries
        /// included; StartRequestCountForConnectorRun resets it and EndRequestCountForConnectorRun
        /// reads it.
        /// </summary>
        private int _request_number_per_run = 0;
        private readonly object _lock = new object(); // update request number per connector run

        /// <summary>
        /// Does not create the HttpClient, so InitialiseHttpClient must be called before any fetch.
        /// The security protocol set below goes through ServicePointManager, so it applies to every
        /// connection the application domain opens afterwards, not just this client's.
        /// </summary>
        public WFMApiClient(ConnectorInfo connector_instance, ILogger logger, 
                                List<ConnectorManualModeSetting> test_mode_settings, ConnectorRunType connector_run_type)
        {
            // Set protocol to Tls1.2 explicitly, otherwise errors connecting to WFM, see QIK-1990 (06/07/2017, officially decommissioning TLS 1.0)
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _connector_instance = connector_instance;
            _logger = logger;

             _test_mode_settings = test_mode_settings;
            _connector_run_type = connector_run_type;
        }

        // http client that will be used to connect to the source system
        private HttpClient HttpClient { get; set; }

        // how many seconds to wait before retrying once the API limit has been exceeded
        public int DelayInSecondsForWorkflowMaxThrottling { get; set; }
        /// <summary>
        /// Passed as the limit of the scheduler that runs the job date-range requests; it is read
        /// when GetAllJobsXmlInChunks runs, so it must be set before jobs are fetched.
        /// </summary>
        public int MaxConcurrentRequests { get; set; }

        // XML RETRIEVAL METHODS

        // Jobs

        public virtual XDocument GetJobsXml(DateTime earliest_date, DateTime latest_date)
        {
            List<string> test_job_numbers;
            // A manual run always takes this branch, even with no job numbers; in that case it
            // returns an empty document with no root and makes no API call.
            if (IsTestMode("Job Number", out test_job_numbers)) // otherwise get all jobs
            {
                XDocument jobs_xml_doc = new XDocument();

                foreach (string job_number in test_job_numbers)
                {
                    if (!String.IsNullOrWhiteSpace(job_number))
                    {
                        try
                        {
                            XDocument job_xml = GetSingleJobXml(job_number); // get single job

                            if (job_xml == null || job_xml.Root == null)
                                continue;

                            // The first response is kept whole, root and status included; later
                            // responses only add their root's children, so the result keeps a
                            // single root.
                            if (jobs_xml_doc.Root == null) // first response
                            {
                                jobs_xml_doc = job_xml;
                                continue;
                            }

                            jobs_xml_doc.Root.Add(job_xml.Root.Elements()); // add all underlying elements to root
                        }
                        catch (NotOKException)
                        {
                            // NotOKException comes from CheckXDoc when the API answers with a
                            // status other than OK; other failures, such as HTTP errors, are not
                            // caught here and end the whole fetch.
                            _logger.LogMessage(string.Format("No match for test job number provided: {0}", job_number), LogLevel.WARNING);
                        }
                    }
                }
                
                return jobs_xml_doc;
            }
            else
                return GetAllJobsXmlInChunks(earliest_date, latest_date);
        }

        /// <summary>
        /// Returns true for every Manual run whatever the settings hold; the out list is empty,
        /// never null, when no setting has this name and a non-null value.
        /// </summary>
        private bool IsTestMode(string test_mode_setting_name, out List<string> test_mode_setting_values)
        {
            test_mode_setting_values = new List<string>();

            if (_test_mode_settings != null)
                test_mode_setting_values = _test_mode_settings.Where(s => s.Name == test_mode_setting_name && s.Value != null).Select(s => s.Value).ToList();

            // test mode is when the connector is manually run and test jobs/clients/staff are manually provided
            return _connector_run_type == ConnectorRunType.Manual;
        }

        private XDocument GetSingleJobXml(string job_number)
        {
            // EscapeUriString escapes spaces and similar characters but leaves reserved ones such
            // as '/' and '&' as they are.
            string service_name = string.Format(SINGLE_JOB_SERVICE, Uri.EscapeUriString(job_number));
            return GetApiXml(service_name);
        }

        private XDocument GetClientSearchXml(string search_string)
        {
            // EscapeDataString escapes reserved characters too, so a client name containing '&' or
            // '=' stays inside the query value.
            string service_name = string.Format(CLIENT_SEARCH_SERVICE, Uri.EscapeDataString(search_string));
            return GetApiXml(service_name);
        }

        // utilises threading with limited concurrency to avoid API throttling issues when getting lots of jobs (max API calls = 60 per minute)
        // each API call covers the configured number of months ("Job Call Size", default 12)

        private XDocument GetAllJobsXmlInChunks(DateTime earliest_date, DateTime latest_date)
        {
            var date_ranges = new List<string>(); // queue'd thread requests
            XDocument all_jobs_xml = null; 

            var responses = new ConcurrentQueue<XDocument>(); // thread safe
            var job_call_size_setting = _connector_instance.configuration.FirstOrDefault(c => c.name == "Job Call Size");
            
            // Months per request; a non-integer setting throws rather than falling back, while a
            // blank or missing setting keeps 12.
            int api_call_size = 12; // default to 12 months
            if(job_call_size_setting != null && !string.IsNullOrWhiteSpace(job_call_size_setting.value))
            {
                if (!int.TryParse(job_call_size_setting.value, out api_call_size))
                    throw new Exception(string.Format("The '{0}' configuration value of '{1}' was unable to be converted to an integer value. Skipping jobs for now, otherwise leave blank to use default value.", 
                        "Job Call Size", job_call_size_setting.value));
            }                                                        
                
            // loop to get all the API call size date ranges we need and load their service names into the date_ranges list
            DateTime date_range_start_seed = earliest_date; // gets updated on each iteration
            const string LIST_SERVICE_DATE_STRING_FORMAT = "yyyyMMdd";
            // Ranges include both ends and never overlap. Example with size 12: a range starting
            // on the 1st of a month ends on the 1st of the same month a year later, the next range
            // starts on the 2nd, and the last one is clipped to latest_date. If earliest_date is
            // after latest_date there are no ranges and the method returns null.
            while(date_range_start_seed <= latest_date)
            {  
                DateTime date_range_end = date_range_start_seed.AddMonths(api_call_size);
                if (date_range_end > latest_date)
                    date_range_end = latest_date;

                string service_name = string.Format(JOBS_SERVICE_DATE_RANGE, date_range_start_seed.ToString(LIST_SERVICE_DATE_STRING_FORMAT), date_range_end.ToString(LIST_SERVICE_DATE_STRING_FORMAT));
                date_ranges.Add(service_name);

                date_range_start_seed = date_range_end.AddDays(1); // next range starts at +1 day from last end range
            }                                                       

            // runs our service names with limited concurrency
            var scheduler = new LimitedConcurrencyLevelTaskScheduler(MaxConcurrentRequests); 
            // Tasks from this factory run on the scheduler built from MaxConcurrentRequests, and
            // each one still blocks in the shared throttler before sending its request.
            TaskFactory factory = new TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, scheduler);

            // each task calls the API for one date range (throttled and retried in GetApiXmlAsync)
            // and puts the parsed response in the thread safe queue
            Task.WaitAll(date_ranges.Select(t => factory.StartNew(obj =>
                {
                    // Only exceptions raised before the request is sent reach this catch, such as
                    // those from the base-URL lookup or throttling. HTTP and parse failures are
                    // handled and logged inside GetApiXmlAsync, so a failed range simply leaves
                    // its jobs out.
                    try
                    {
                        var service_name = obj.ToString();

                        // GetApiXmlAsync creates its continuations AttachedToParent while this
                        // task runs, so this task, and with it Task.WaitAll, does not finish until
                        // the response has been parsed and enqueued or its retry has finished.
                        GetApiXmlAsync(service_name, delegate(XDocument this_response_xml)
                        {
                            responses.Enqueue(this_response_xml);
                        },1);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogMessage("Error while running a task: " + ex.Message, LogLevel.WARNING);
                    }
                }, t)).ToArray());

            // put all responses from the thread safe queue in one xdocument
            XDocument nextXDoc;
            // Responses come out in completion order, so jobs in the merged document are not
            // sorted by date range.
            while(responses.TryDequeue(out nextXDoc))
            {
                // The first dequeued document becomes the result, keeping its root and status;
                // null is returned when no range produced a response.
                if (all_jobs_xml == null)
                    all_jobs_xml = nextXDoc;
                else
                    all_jobs_xml = AssembleJobsXDocument(all_jobs_xml, nextXDoc);
            }
            return all_jobs_xml;
        } // end GetAllJobsXmlInChunks()

        private XDocument AssembleJobsXDocument(XDocument main_xdocument, XDocument latest_xdocument)
        {
            // All Job elements at any depth of the later document are taken; Add copies elements
            // that already belong to another tree, so latest_xdocument is left as it was.
            IEnumerable<XElement> latest_job_elements = latest_xdocument.Descendants("Job");

           XElement main_xdocument_element = main_xdocument.Descendants("Jobs").FirstOrDefault(); //  We only want children beneath this element!
            // If the first document has no Jobs element, the later jobs are dropped and
            // main_xdocument is returned unchanged.
            if(main_xdocument_element != null)
                main_xdocument_element.Add(latest_job_elements);

            return main_xdocument;
        }

        // Clients

        public virtual XDocument GetClientsXml(DateTime modified_since)
        {
            // Passes a non-null date, so outside test mode this overload always uses the
            // modified-since endpoint.
            return GetClientsXml(null, modified_since);
        }

        // in test mode, the client names of the jobs in jobs_xml are searched for as well as the provided test client names

        public virtual XDocument GetClientsXml(XDocument jobs_xml, DateTime? modified_since)
        {
            List<string> test_client_names;
            // Manual runs always take this branch; with no names and no jobs it returns an empty
            // document without calling the API.
            if (IsTestMode("Client Name", out test_client_names)) // otherwise get all clients
            {

                // Each job's client name is appended without removing duplicates, so a client
                // shared by several jobs is searched once per job, and each search costs an API
                // call.
                if(jobs_xml != null)
                {
                    foreach (XElement job_element in jobs_xml.Descendants("Job"))
                        test_client_names.Add(job_element.GetValue<string>("Client/Name"));
                }
                
                XDocument clients_xml_doc = new XDocument();
                
                foreach (string client_name in test_client_names)
                {
                    try
                    {
                        // Merged the same way as test jobs: the first response is kept whole and
                        // later ones contribute their root's children.
                        XDocument client_xml = GetClientSearchXml(client_name); // get single client
                        if (client_xml == null || client_xml.Root == null)
                            continue;

                        if (clients_xml_doc.Root == null) // first response
                        {
                            clients_xml_doc = client_xml;
                            continue;
                        }

                        clients_xml_doc.Root.Add(client_xml.Root.Elements()); // add all underlying elements to root
                    }
                    catch (NotOKException)
                    {
                        _logger.LogMessage(string.Format("Could not retrieve client for test client name provided: {0}", client_name), LogLevel.WARNING);
                    }
                }

                return clients_xml_doc;
            }
            else{
                // jobs_xml not used here, the client API endpoints return all client data

                string service_name = modified_since == null ? ALL_CLIENTS_SERVICE : string.Format(MODIFIED_SINCE_CLIENTS_SERVICE, modified_since.Value.ToString("yyyy-MM-dd'T'HH:mm:ss"));
                // The nullable date is sent as its own clock value, without any time-zone
                // conversion.
                return GetApiXml(service_name);
            }
        } // end GetClientsXml()           

        // Staff

        public virtual XDocument GetStaffXml()
        {
            List<string> test_staff_email;
            if (IsTestMode("Staff Email", out test_staff_email)) // otherwise get all staff
            {
                // All returns true on an empty list, so a manual run with no staff email settings,
                // or only blank ones, returns an empty document without a call. Any non-blank
                // email fetches the full staff list, not just the named staff.
                if (test_staff_email.All(s => string.IsNullOrWhiteSpace(s)))
                    return new XDocument();
            }

            return GetApiXml(STAFF_SERVICE);
        }

        // Data

        public virtual void GetJobCustomFieldsXmlAsync(string job_id, Action<XDocument> callback)
        {
            // Ids are inserted without escaping. The callback receives the parsed document from a
            // task continuation after this method has returned, and it is never called if both
            // attempts fail.
            string service_name = string.Format(JOB_CUSTOM_FIELDS_SERVICE, job_id);

            GetApiXmlAsync(service_name, callback);
        }

        public virtual void GetClientCustomFieldsXmlAsync(string client_id, Action<XDocument> callback)
        {
            string service_name = string.Format(CLIENT_CUSTOM_FIELDS_SERVICE, client_id);

            GetApiXmlAsync(service_name, callback);
        }

        public virtual void GetContactCustomFieldsXmlAsync(string contact_id, Action<XDocument> callback)
        {
            string service_name = string.Format(CONTACT_CUSTOM_FIELDS_SERVICE, contact_id);
            GetApiXmlAsync(service_name, callback);
        }

        public virtual void GetTaskCustomFieldsXmlAsync(string task_id, Action<XDocument> callback)
        {
            string service_name = string.Format(TASK_CUSTOM_FIELDS_SERVICE, task_id);
            GetApiXmlAsync(service_name, callback);
        }

        public virtual XDocument GetCustomFieldsXml()
        {
            // No test-mode filtering applies; the full definition list is always fetched.
            return GetApiXml(CUSTOM_FIELDS_SERVICE);
        }

        public virtual XDocument GetInvoicesXml()
        {
            List<string> test_job_numbers;
            // Manual runs use the per-job invoice endpoint and merge responses as GetJobsXml does;
            // other runs fetch only the current-invoices list.
            if (IsTestMode("Job Number", out test_job_numbers)) // otherwise get all invoices
            {
                XDocument invoices_xml_doc = new XDocument();

                foreach (string job_number in test_job_numbers)
                {
                    if (!String.IsNullOrWhiteSpace(job_number))
                    {
                        try
                        {
                            string service_name = string.Format(JOB_INVOICE_SERVICE, Uri.EscapeUriString(job_number));
                            XDocument invoice_xml = GetApiXml(service_name);

                            if (invoice_xml == null || invoice_xml.Root == null)
                                continue;

                            if (invoices_xml_doc.Root == null) // first response
                            {
                                invoices_xml_doc = invoice_xml;
                                continue;
                            }

                            invoices_xml_doc.Root.Add(invoice_xml.Root.Elements()); // add all underlying elements to root
                        }
                        catch (NotOKException)
                        {
                            _logger.LogMessage(string.Format("No match for test job number provided: {0}", job_number), LogLevel.WARNING);
                        }
                    }                    
                }

                return invoices_xml_doc;
            }
            else
                return GetApiXml(CURRENT_INVOICES_SERVICE);
        }

        public virtual void GetDocumentsXmlAsync(string job_id, Action<XDocument> callback)
        {
            string service_name = string.Format(JOB_DOCUMENTS_SERVICE, job_id);
            GetApiXmlAsync(service_name, callback);
        }

        public virtual void GetInvoiceDetailsXmlAsync(string invoice_id, Action<XDocument> callback)
        {
            string service_name = string.Format(INVOICE_DETAILS_SERVICE, invoice_id);
            GetApiXmlAsync(service_name, callback);
        }      
         
        // HTTP CLIENT METHODS

        private XDocument GetApiXml(string service_name)
        {
            // The base URL is read only for error and log messages; First throws if the setting is
            // missing.
            string base_url = _connector_instance.configuration.First(c => c.name == "Base API URL").value;
            if (HttpClient == null)
                throw new Exception("Unable to call WorkflowMax API " + base_url + service_name + ", HttpClient has not been initialized or has been closed.");

            // before each request, wait if needed so we stay within the API limit (60 calls per minute)
            PrepareForApiCall();

            Task<HttpResponseMessage> response = null;
            try
            {
                // The request resolves against BaseAddress. Transport failures and the 10-minute
                // timeout usually surface when Result is read below, as an AggregateException that
                // this catch does not see.
                response = HttpClient.GetAsync(service_name);
            }
            catch(Exception ex)
            {
                throw new Exception("Unable to call WorkflowMax API " + base_url + service_name + ", request has timed out. Exception message: " + ex.Message);
            }

            // Reading Result blocks the calling thread until the response headers arrive or the
            // request fails.
            if (response == null || response.Result == null)
                throw new Exception("Unable to call WorkflowMax API " + base_url + service_name + ". Request has timed out.");
            
            var resp_message = response.Result;
            if(!resp_message.IsSuccessStatusCode)
            {
                // A limit response is logged and then raised with the fixed message; this blocking
                // path never retries.
                if (((int)resp_message.StatusCode).ToString().Equals(API_LIMIT_EXCEEDED_ERROR_CODE))
                {
                    _logger.LogMessage(string.Format("Unable to call WorkflowMax API {0}{1} , error status code returned: {2} ({3})", 
                            base_url, service_name, resp_message.StatusCode, resp_message.ReasonPhrase), LogLevel.WARNING);
                    throw new Exception(API_LIMIT_EXCEEDED_ERROR_MESSAGE);
                }
                else
                    throw new Exception(string.Format("Unable to call WorkflowMax API {0}{1} , error status code returned: {2} ({3})", 
                        base_url, service_name, resp_message.StatusCode, resp_message.ReasonPhrase));
            }

            // Blocks until the whole body has been read.
            string text = resp_message.Content.ReadAsStringAsync().Result; // get http response content as string to parse into XML

            _logger.LogMessage("Called " + base_url + service_name, LogLevel.INFO);
            XDocument xdoc = ParseXml(text); // parse http response into XML

            // May throw NotOKException, which the test-mode loops catch so that one item is
            // skipped.
            CheckXDoc(xdoc);

            return xdoc;
        }

        private void PrepareForApiCall()
        {
            // Blocks here when the minute's quota is used up, and the call is counted only after
            // that.
            RequestThrottler.Instance.AllowNewRequest();

            // The counter is locked because concurrent chunk tasks and continuations all call this
            // method.
            lock(_lock)
            {
                _request_number_per_run++;
            }        
        }    

        // get API Response as an XML Document (minimal error checking)

        public void GetApiXmlAsync(string service_name, Action<XDocument> callback, int attempt=1)
        {
            // Throws immediately, before any request is made, if the base URL setting is missing.
            string base_url = _connector_instance.configuration.First(c => c.name == "Base API URL").value;
            
            // before each request, wait if needed so we stay within the API limit (60 calls per minute)
            PrepareForApiCall();

            // Returns as soon as the request has started, and everything after this runs in the
            // continuation. A retry calls this method again with attempt + 1, so the throttler and
            // the counter apply to retries too.
            HttpClient.GetAsync(service_name).ContinueWith(request_task =>
                {
                    try
                    {
                        // Result throws AggregateException when the request failed, timed out or
                        // was cancelled; the outer catch treats that as a retryable failure.
                        var resp_message = request_task.Result;

                        if(!resp_message.IsSuccessStatusCode)
                        {
                            if (((int)resp_message.StatusCode).ToString().Equals(API_LIMIT_EXCEEDED_ERROR_CODE))
                            {
                                throw new Exception(API_LIMIT_EXCEEDED_ERROR_MESSAGE);
                            }
                            else
                                throw new Exception(string.Format("Unable to call WorkflowMax API {0}{1}, error status code returned: {2} ({3})", base_url, service_name, resp_message.StatusCode, resp_message.ReasonPhrase));
                        }
                        
                        // Reading the body is its own continuation, attached to the outer one, so
                        // the outer task completes only after the body has been handled.
                        resp_message.Content.ReadAsStringAsync().ContinueWith(read_task =>
                        {  
                            try
                            {
                                string response_text = read_task.Result;
                                _logger.LogMessage("Called " + base_url + service_name, LogLevel.INFO);
                                XDocument xml = ParseXml(response_text);

                                CheckXDoc(xml);

                                // An exception thrown by the callback is caught below like a read
                                // failure, so it triggers a new request and the callback can run
                                // again for the same service.
                                callback.Invoke(xml);

                                return;
                            }
                            catch (AggregateException ex)
                            {
                                // attempt starts at 1: the first failure reissues the call with 2,
                                // and a second failure is only logged, so the callback is never
                                // invoked for that service.
                                if(attempt <= 1) // stop at 2 attempts
                                    GetApiXmlAsync(service_name, callback, attempt + 1);
                                else
                                    _logger.LogMessage(string.Format("Errors while running task (failed after retry attempts) in reading API HTTP response for {0}{1}: {2}", base_url, service_name, GetAggregateExceptionMessages(ex)), LogLevel.WARNING);  
                            }
                            catch (Exception read_ex)
                            {
                                if(attempt <= 1) // stop at 2 attempts
                                {
                                    // The extra pause happens only before the second attempt and
                                    // only when the configured delay is positive; Thread.Sleep
                                    // blocks the continuation's thread for that long.
                                    if(read_ex.Message.Equals(API_LIMIT_EXCEEDED_ERROR_MESSAGE) && DelayInSecondsForWorkflowMaxThrottling > 0 && attempt == 1)
                                    {
                                        Thread.Sleep(DelayInSecondsForWorkflowMaxThrottling * 1000);
                                    }

                                    GetApiXmlAsync(service_name, callback, attempt + 1);
                                }
                                else
                                    _logger.LogMessage(string.Format("Error while running task (failed after retry attempts) in reading API HTTP response for {0}{1}: {2}", base_url, service_name, read_ex.Message), LogLevel.WARNING);
                            }
                        }, TaskContinuationOptions.AttachedToParent);

                    }
                    catch (AggregateException ex)
                    {
                        // The same two-attempt rule applies to failures of the request itself and
                        // to non-success status codes.
                        if(attempt <= 1) // stop at 2 attempts
                            GetApiXmlAsync(service_name, callback, attempt + 1);
                        else
                            _logger.LogMessage(string.Format("Errors while running task (failed after retry attempts) in calling API HTTP request for {0}{1}: {2}", base_url, service_name, GetAggregateExceptionMessages(ex)), LogLevel.WARNING);  
                    }
                    catch (Exception ex)
                    {
                        // The limit message is raised above, in this continuation, so the pause
                        // before the second attempt is made here.
                        if(ex.Message.Equals(API_LIMIT_EXCEEDED_ERROR_MESSAGE) && DelayInSecondsForWorkflowMaxThrottling > 0 && attempt == 1)
                            Thread.Sleep(DelayInSecondsForWorkflowMaxThrottling * 1000);
                        if(attempt <= 1) // stop at 2 attempts
                            GetApiXmlAsync(service_name, callback, attempt + 1);
                        else
                            _logger.LogMessage(string.Format("Error while running task (failed after retry attempts) in calling API HTTP request for {0}{1}: {2}", base_url, service_name, ex.Message), LogLevel.WARNING);                
                    }               
            }, TaskContinuationOptions.AttachedToParent);
        }
  
        // download file (minimal error checking)
        public void Download(string file_url, string filename)
        {
            // Downloads bypass PrepareForApiCall, so they neither wait on the throttler nor add to
            // the per-run count. A relative file_url is resolved against BaseAddress, and the
            // target file is created or overwritten while each step blocks. An error status throws
            // before the file is created.
            using (var request_msg = new HttpRequestMessage(HttpMethod.Get, file_url))
            {
                using (Stream responsestream = HttpClient.SendAsync(request_msg).Result.EnsureSuccessStatusCode().Content.ReadAsStreamAsync().Result)
                using (Stream outputstream = new FileStream(filename, FileMode.Create))
                    responsestream.CopyToAsync(outputstream).Wait();
            }
        }
        
        //Miscellaneous Methods
        private static string GetAggregateExceptionMessages(AggregateException ex)
        {
            // Example: two inner exceptions with messages A and B give "2 inner exceptions: 1. A
            // 2. B ".
            StringBuilder stringBuilder = new StringBuilder(ex.InnerExceptions.Count + " inner exceptions: ");
            for (int i = 0; i < ex.InnerExceptions.Count; i++)
            {
                stringBuilder.AppendFormat("{0}. {1} ", i + 1, ex.InnerExceptions[i].Message);
            }

            return stringBuilder.ToString();
        }

        private static void CheckXDoc(XDocument xdoc)
        {
            // The root-name check ignores case, but the XPath below is case-sensitive, so a Status
            // is found only under a root named exactly Response.
            if (!xdoc.Root.Name.LocalName.Equals("response", StringComparison.InvariantCultureIgnoreCase))
                throw new Exception("WFM API web request did not return a valid response");

            var statusCode = xdoc.XPathSelectElement("Response/Status");
            
            if (statusCode == null)
                throw new Exception("WFM API web request did not receive a response status");
            
            // Throwing NotOKException rather than a plain Exception lets callers tell an API-level
            // refusal apart from transport or format failures.
            if (!statusCode.Value.Equals("OK", StringComparison.InvariantCultureIgnoreCase))
                throw new NotOKException("WFM API web request status was not OK");
        }

        public static XDocument ParseXml(string text)
        {
            // Preprocessing has to come first because XDocument.Parse throws on a bare '&' or on a
            // '<' that does not start valid markup.
            text = PreprocessXml(text);
            return XDocument.Parse(text);
        }

        // replaces certain characters/sequences to make valid XML
        public static string PreprocessXml(string text)
        {
            // Escape unescaped ampersands (character references such as &#39; stay) and <mailto:...> / <http://...> sequences that are not XML tags
            // e.g. <Comment>Email:email_address@domain.com<mailto:email_address@domain.com></Comment> 
            // should read:
            // <Comment>Email:email_address@domain.com&lt;mailto:email_address@domain.com&gt;</Comment>

            text = Regex.Replace(text, @"&(?!amp;|lt;|gt;|quot;|apos;|#[0-9]+;|#x[0-9a-fA-F]+;)", "&amp;");
            text = Regex.Replace(text, @"<mailto:(.*?)>", "&lt;mailto:$1&gt;");
            text = Regex.Replace(text, @"<http://(.*?)>", "&lt;http://$1&gt;");

            return text;
        }

        public void TestConnection()
        {
            // Uses the blocking path, so any HTTP, parse or status failure throws from GetApiXml
            // before the null check is reached.
            XDocument xdoc = GetApiXml(string.Format(ALL_JOBS_SERVICE, DateTime.Now.Year)); //attempts to get all jobs for the current year

            if (xdoc == null || xdoc.Root == null)
                throw new Exception("Could not retrieve WorkflowMax data. See log for details.");
        }            
        
        public void CloseHttpClient()
        {
            if (HttpClient != null)
            {
                // Outstanding async requests are cancelled before disposal; InitialiseHttpClient
                // must run again before any further call.
                HttpClient.CancelPendingRequests();
                HttpClient.Dispose();
            }
        }

        public virtual void InitialiseHttpClient(string access_token, string tenant_id)
        {
            // BaseAddress combines with the relative service names by Uri rules, so the configured
            // base URL needs a trailing '/' for its last path segment to be kept.
            var base_url = _connector_instance.configuration.First(c => c.name == "Base API URL").value;

            // Create HttpClient instance
            HttpClient?.Dispose();
            HttpClient = new HttpClient() { BaseAddress = new Uri(base_url) };
            // Applies to every request, including the blocking ones, which can therefore wait up
            // to this long.
            HttpClient.Timeout = TimeSpan.FromMinutes(10);

            // The bearer token and tenant id header go out on every request; using a new token
            // means calling this method again, which disposes the client and replaces it.
            HttpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", access_token);
            HttpClient.DefaultRequestHeaders.Add("Xero-tenant-id", tenant_id);
        }

        public void StartRequestCountForConnectorRun()
        {
            // Call this at the start of a run; the count covers only this instance, while the
            // throttler counts all instances together.
            lock(_lock)
                _request_number_per_run = 0;
        }

        public int EndRequestCountForConnectorRun()
        {
            // Includes retries and every throttled call made since the last reset.
            return _request_number_per_run;
        }
    }

    // Not_OK exception - API errors 
    class NotOKException : Exception
    {
        /// <summary>
        /// Only CheckXDoc throws this, and only when the response status is not OK.
        /// </summary>
        public NotOKException(string message)
            : base(message)
        {
        }
    }
}
