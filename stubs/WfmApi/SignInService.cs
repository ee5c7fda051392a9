// Plain stand-in for the WorkflowMax sign-in service, answered on the API replacement's listener:
// POST connect/token exchanges a request code or a refresh token for the access token that the
// API replacement accepts, and GET connections lists the tenants held in the data file. It checks
// the form of a request only; any client id and secret are taken.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace WfmApi
{
    public class SignInService
    {
        private const int EXPIRES_IN_SECONDS = 1800;

        private readonly string _access_token;
        private readonly XElement _tenants;

        public SignInService(string access_token, XElement tenants)
        {
            _access_token = access_token;
            _tenants = tenants;
        }

        // The JSON answer to a sign-in request, with 400 or 401 in status for one it refuses
        public string Answer(HttpListenerRequest request, string path, out int status)
        {
            status = 401;
            string authorization = request.Headers["Authorization"] ?? "";
            if (path == "connections")
            {
                if (request.HttpMethod != "GET" || authorization != "Bearer " + _access_token)
                    return Error("unauthorized_client");
                status = 200;
                return JsonConvert.SerializeObject(_tenants.Elements("Tenant").Select(t => new
                {
                    id = (string)t.Element("ID"),
                    tenantId = (string)t.Element("TenantId"),
                    tenantType = (string)t.Element("TenantType"),
                    tenantName = (string)t.Element("TenantName")
                }));
            }

            if (request.HttpMethod != "POST" || !IsClientCredentials(authorization))
                return Error("invalid_client");
            NameValueCollection form;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            string grant_type = form["grant_type"];
            string grant_field = grant_type == "authorization_code" ? "code" : grant_type == "refresh_token" ? "refresh_token" : null;
            status = 400;
            if (grant_field == null)
                return Error("unsupported_grant_type");
            if (string.IsNullOrWhiteSpace(form[grant_field]))
                return Error("invalid_grant");
            status = 200;
            return JsonConvert.SerializeObject(new
            {
                id_token = "id-" + Guid.NewGuid().ToString("N"),
                access_token = _access_token,
                expires_in = EXPIRES_IN_SECONDS,
                token_type = "Bearer",
                refresh_token = "refresh-" + Guid.NewGuid().ToString("N")
            });
        }

        // Whether a Basic header holds base64 of "client id:secret"
        private static bool IsClientCredentials(string authorization)
        {
            if (!authorization.StartsWith("Basic "))
                return false;
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).IndexOf(':') > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static string Error(string error)
        {
            return JsonConvert.SerializeObject(new { error });
        }
    }
}
