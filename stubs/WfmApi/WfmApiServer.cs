// Replacement for the WorkflowMax XML API, for running and testing the connector here: an
// HttpListener on 127.0.0.1 that answers the calls WFMApiClient makes, each computed from the
// data file. It wants the Bearer token it was given and the id of the data file's WORKFLOWMAX
// tenant, and answers 429 once its call limit is used. It also answers the sign-in stand-in's routes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace WfmApi
{
    public class WfmApiServer
    {
        private readonly XElement _data;
        private readonly string _token;
        private readonly int _call_limit;
        private readonly HttpListener _listener = new HttpListener();
        private readonly SignInService _sign_in;
        private readonly string _tenant_id;
        private int _call_count = 0;

        // Path and query of every request received, in order
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public WfmApiServer(int port, string token, int call_limit = int.MaxValue, string data_path = null)
        {
            _data = XElement.Load(data_path ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.xml"));
            _token = token;
            _call_limit = call_limit;
            _sign_in = new SignInService(token, _data.Element("Tenants"));
            _tenant_id = (string)_data.Elements("Tenants").Elements("Tenant").First(t => (string)t.Element("TenantType") == "WORKFLOWMAX").Element("TenantId");
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; private set; }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception)
                    {
                        // the listener was stopped
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Requests.Enqueue(request.Url.PathAndQuery);
            string path = request.Url.AbsolutePath.Trim('/');
            int status = 200;
            string body;
            string content_type = "text/xml; charset=utf-8";
            try
            {
                bool is_file = path.StartsWith("file/");
                string token = is_file ? request.QueryString["access-token"] : (request.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                if (path == "connect/token" || path == "connections")
                {
                    body = _sign_in.Answer(request, path, out status);
                    content_type = "application/json";
                }
                else if (token != _token)
                {
                    status = 401;
                    body = "Unauthorized";
                }
                else if (!is_file && request.Headers["Xero-tenant-id"] != _tenant_id)
                {
                    status = 403;
                    body = "Forbidden";
                }
                else if (Interlocked.Increment(ref _call_count) > _call_limit)
                {
                    status = 429;
                    body = "Too Many Requests";
                }
                else if (is_file)
                {
                    body = GetDocumentContent(path.Split('/'));
                    content_type = "application/octet-stream";
                    if (body == null)
                    {
                        status = 404;
                        body = "Not found";
                    }
                }
                else
                {
                    var content = Answer(path.Split('/'), request.QueryString["from"], request.QueryString["to"], request.QueryString["modifiedsince"], request.QueryString["query"]);
                    body = content == null ? Response("ERROR", new XElement("ErrorDescription", "Not found: " + path)) : Response("OK", content);
                }
            }
            catch (Exception ex)
            {
                status = 500;
                body = ex.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = content_type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Response(string status, params object[] content)
        {
            return new XDocument(new XElement("Response", new XElement("Status", status), content)).ToString();
        }

        // The answer's content for one API path, or null for an unknown path or id
        private object Answer(string[] path, string from, string to, string modified_since, string query)
        {
            string route = string.Join("/", path.Take(2));
            string id = path.Length > 2 ? path[2] : null;
            switch (route)
            {
                case "job.api/list":
                    var from_date = ParseDay(from);
                    var to_date = ParseDay(to);
                    return new XElement("Jobs", Jobs().Where(j => Date(j, "StartDate").Date >= from_date && Date(j, "StartDate").Date <= to_date).Select(Summary));
                case "job.api/get":
                    var job = FindJob(id);
                    if (job == null)
                        return null;
                    return path.Length > 3 ? CustomFields(job) : Summary(job);
                case "job.api/documents":
                    job = FindJob(id);
                    if (job == null)
                        return null;
                    return new XElement("Documents", job.Elements("Documents").Elements("Document").Select((d, i) => new XElement("Document",
                        d.Elements().Where(e => e.Name != "Content"),
                        new XElement("URL", $"{BaseUrl}file/{id}/{i}?name={Uri.EscapeDataString((string)d.Element("FileName"))}"))));
                case "job.api/task":
                    return CustomFields(Jobs().SelectMany(j => j.Elements("Tasks").Elements("Task")).FirstOrDefault(t => (string)t.Element("UUID") == id));
                case "client.api/list":
                    var since = modified_since == null ? DateTime.MinValue : DateTime.Parse(modified_since, CultureInfo.InvariantCulture);
                    return new XElement("Clients", Clients().Where(c => Date(c, "Modified") >= since).Select(Summary));
                case "client.api/search":
                    return new XElement("Clients", Clients().Where(c => ((string)c.Element("Name")).IndexOf(query ?? "", StringComparison.OrdinalIgnoreCase) >= 0).Select(Summary));
                case "client.api/get":
                    return CustomFields(Clients().FirstOrDefault(c => (string)c.Element("UUID") == id));
                case "client.api/contact":
                    return CustomFields(Clients().SelectMany(c => c.Elements("Contacts").Elements("Contact")).FirstOrDefault(c => (string)c.Element("UUID") == id));
                case "staff.api/list":
                    return _data.Element("StaffList");
                case "customfield.api/definition":
                    return _data.Element("CustomFieldDefinitions");
                case "invoice.api/current":
                    return new XElement("Invoices", Invoices().Select(Summary));
                case "invoice.api/job":
                    if (FindJob(id) == null)
                        return null;
                    return new XElement("Invoices", Invoices().Where(i => i.Elements("Jobs").Elements("Job").Any(j => (string)j.Element("ID") == id)).Select(Summary));
                case "invoice.api/get":
                    return Invoices().FirstOrDefault(i => (string)i.Element("ID") == id);
            }
            return null;
        }

        private IEnumerable<XElement> Jobs()
        {
            return _data.Elements("Jobs").Elements("Job");
        }

        private IEnumerable<XElement> Clients()
        {
            return _data.Elements("Clients").Elements("Client");
        }

        private IEnumerable<XElement> Invoices()
        {
            return _data.Elements("Invoices").Elements("Invoice");
        }

        private XElement FindJob(string job_number)
        {
            return Jobs().FirstOrDefault(j => (string)j.Element("ID") == job_number);
        }

        // A copy without what the API serves at other endpoints: custom-field values, documents
        // and invoice details
        private static XElement Summary(XElement entity)
        {
            var copy = new XElement(entity);
            copy.Descendants().Where(e => e.Name == "CustomFields" || e.Name == "Documents" || e.Name == "Modified" || (e.Name == "Jobs" && entity.Name == "Invoice")).ToList().ForEach(e => e.Remove());
            return copy;
        }

        private static XElement CustomFields(XElement entity)
        {
            return entity == null ? null : new XElement("CustomFields", entity.Elements("CustomFields").Elements());
        }

        private string GetDocumentContent(string[] path)
        {
            var job = FindJob(path.Length > 1 ? path[1] : null);
            int index;
            var document = job == null || path.Length < 3 || !int.TryParse(path[2], out index) ? null : job.Elements("Documents").Elements("Document").ElementAtOrDefault(index);
            return (string)document?.Element("Content");
        }

        private static DateTime Date(XElement entity, string name)
        {
            var value = (string)entity.Element(name);
            return string.IsNullOrWhiteSpace(value) ? DateTime.MinValue : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        private static DateTime ParseDay(string value)
        {
            return DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }
}
