/*
 * Downloads files over HTTP after a one-time form login whose session cookies are kept in a shared
 * CookieContainer. DownloadFile saves each file in its own random folder under the temp path and
 * returns the local path, or null on any failure. Login runs under a lock and posts the configured
 * user name and password. It treats the login as successful only when the response sets a specific
 * cookie. A failed login sets a flag that makes every later DownloadFile return null at once.
 * CookiesAwareWebClient attaches the container to each request, controls redirects and records the
 * cookies of the latest response.
 */
using Contracts;
using Contracts.Data;
using Contracts.IO;
using HtmlAgilityPack;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace ConnectorWFMV3
{
    public class WFMWebClient
    {
        private const string LOGIN_URL = "https://login.xero.com/identity/user/login";

        private readonly string _username;
        private readonly string _password;
        private readonly ILogger _logger;
        /// <summary>
        /// Guards the login flags so that only one thread performs the login at a time and others
        /// see its outcome.
        /// </summary>
        private readonly object _locker = new object();

        private CookieContainer _cookie_container;
        private bool _is_logged_in;
        private bool _login_failed;

        public WFMWebClient(string username, string password, ILogger logger)
        {
            _username = username;
            _password = password;
            _logger = logger;
            _is_logged_in = false;
            _cookie_container = new CookieContainer();
        }

        public string DownloadFile(string file_url)
        {
            lock (_locker)
            {
                // Once a login has failed, no further login or download is attempted for the life
                // of this instance.
                if (_login_failed)
                {
                    return null;
                }
            }

            try
            {
                // Each download gets a fresh GUID folder and GUID file name, so downloads of the
                // same URL do not write to the same file; the saved file has no extension.
                var folder_path = Path.Combine(TempPathHelper.Instance.TempPath, Guid.NewGuid().ToString());

                if (!Directory.Exists(folder_path))
                {
                    Directory.CreateDirectory(folder_path);
                }

                var file_path = Path.Combine(folder_path, Guid.NewGuid().ToString());

                // Returns at once after the first successful login; a login exception is handled
                // by the outer catch below.
                Login(file_url);

                using (var webClient = new CookiesAwareWebClient(_cookie_container))
                {
                    try
                    {
                        // Redirects are followed here, unlike during login, so a download URL that
                        // redirects still yields the file.
                        webClient.AllowRedirect = true;
                        webClient.DownloadFile(file_url, file_path);

                        _logger.LogMessage("Downloaded file " + file_url, LogLevel.Info);

                        return file_path;
                    }
                    catch ( Exception ex )
                    {
                        var sb = new StringBuilder();
                        // Joins the messages of the whole exception chain, so an error A wrapping
                        // B is logged as " A B".
                        while ( ex != null )
                        {
                            sb.AppendFormat(" {0}", ex.Message);
                            ex = ex.InnerException;
                        }       
                        _logger.LogMessage(string.Format("Error - Failed to download file at {0}. {1}", file_url, sb), LogLevel.Error);
                        // A failed download is only logged; unlike a login failure it does not
                        // stop later downloads.
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers login and folder-creation errors; after a login failure the flag set in
                // Login makes later calls return null immediately.
                var sb = new StringBuilder();
                while (ex != null)
                {
                    sb.AppendFormat(" {0}", ex.Message);
                    ex = ex.InnerException;
                }
                _logger.LogMessage(string.Format("Error - Failed to download file at {0}. {1}. All file downloads will be skipped. ", file_url, sb), LogLevel.Error);
                return null;
            }
        }

        private void Login(string file_url)
        {
            lock (_locker)
            {
                if (_is_logged_in)
                {
                    return;
                }

                // This throw sits outside the try block, so missing credentials do not set
                // _login_failed and each later call checks them again.
                if (string.IsNullOrWhiteSpace(_username) || string.IsNullOrWhiteSpace(_password))
                {
                    throw new Exception("'Username' and 'Password' must both be provided in the connector configuration.");
                }

                using ( var webClient = new CookiesAwareWebClient(_cookie_container) )
                { 
                    try
                    {
                        // Redirects are disabled so ResponseCookies holds the cookies of the login
                        // response itself rather than those of a page it redirects to.
                        webClient.AllowRedirect = false;
                        // The login page is fetched first through the shared container, so any
                        // cookies it sets are sent along with the posted form.
                        var login_result = webClient.DownloadString(LOGIN_URL);
                        var form_data = GetFormData(login_result);
                        webClient.UploadValues(LOGIN_URL, form_data);
                        var logged_in = false;
                        // ResponseCookies is replaced on every response, so after UploadValues it
                        // holds only the cookies set by the form post; the name match ignores
                        // case.
                        foreach (Cookie cookie in webClient.ResponseCookies)
                        {
                            if (cookie.Name.Equals("WorkflowMax", StringComparison.InvariantCultureIgnoreCase))
                            {
                                logged_in = true;
                            }
                        }

                        if (!logged_in)
                        {
                            throw new Exception("Login not successful. Check your connector Username and Password");
                        }

                        _is_logged_in = true;
                        _cookie_container = webClient.CookieContainer;
                    }
                    catch ( Exception )
                    {                        
                        // Any failure here, including a missing session cookie, disables all later
                        // downloads before the exception is rethrown.
                        _login_failed = true;                        
                        throw;
                    }
                }
            }
        }

        private NameValueCollection GetFormData(string response_html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(response_html);

            // The posted form carries only these two fields.
            return new NameValueCollection
            {
                {"UserName", _username},
                {"Password", _password}
            };
        }
    }

    class CookiesAwareWebClient : WebClient
    {
        public CookieContainer CookieContainer { get; set; }
        public CookieCollection ResponseCookies { get; set; }
        public bool AllowRedirect { get; set; } // default is false
        /// <summary>
        /// When true, a 302 Found response makes GetWebResponse throw instead of returning it.
        /// </summary>
        public bool ErrorOnRedirect { get; set; }

        public CookiesAwareWebClient (CookieContainer cookie_container)
        {
            CookieContainer = cookie_container;
            ResponseCookies = new CookieCollection();
            AllowRedirect = false;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            // Sharing one container makes cookies from every response available to later requests;
            // HttpWebRequest fills response.Cookies only when a container is set.
            request.CookieContainer = CookieContainer;
            request.AllowAutoRedirect = AllowRedirect;

            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            var response = (HttpWebResponse)base.GetWebResponse(request);

            if ( ErrorOnRedirect )
            {
                if ( response.StatusCode == HttpStatusCode.Found )
                {
                    throw new Exception("Received redirect when not allowed");
                }
            }

            // Overwritten on each response rather than merged with earlier cookies.
            ResponseCookies = response.Cookies;

            return response;
        }
    }

    public class FormDataException : Exception
    {
        /// <summary>
        /// The argument is the field name and is placed into a fixed sentence.
        /// </summary>
        public FormDataException ( string message )
            : base(string.Format("Unable to get the form data field named '{0}' from the http response.", message))
        {
        }
    }
}
