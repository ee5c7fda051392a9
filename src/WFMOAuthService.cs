/*
 * Exchanges an authorization code or a refresh token for tokens, and looks up a tenant id by name.
 * GetToken and RefreshToken send form-encoded bodies with a Basic header built from the key and
 * secret, then pass a successful response to GetWFMTokenResponse, which reads the tokens and
 * computes an expiry. GetTenantId uses an access token as a Bearer credential to list connections.
 * GetUrl lets a server setting replace either endpoint. Every call blocks on .Result and uses its
 * own HttpClient, which is disposed at the end.
 */
using Contracts.Data;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SynergyServerScripting.Entities;

namespace ConnectorWFMV3
{
    /// <summary>
    /// Shape of one entry in the connections list. Json.NET fills these public fields by matching
    /// JSON property names, ignoring case.
    /// </summary>
    public class Tenant
    {
        public string id;
        public string tenantId;
        public string tenantType;
        public string tenantName;
    }

    /// <summary>
    /// Holds no state; each method creates its own client and request.
    /// </summary>
    public class WFMOAuthService: IWFMOAuthService
    {
        /// <summary>
        /// Used unless the Custom_WFMAuthUrl or Custom_WFMConnectionsUrl server setting holds a
        /// non-blank address.
        /// </summary>
        private const string AUTH_URL = "https://identity.xero.com/connect/token";
        private const string CONNECTIONS_URL = "https://api.xero.com/connections";
        
        /// <summary>
        /// Returns null when parameters is null, throws on a null response or a failure status, and
        /// otherwise returns the parsed tokens.
        /// </summary>
        public WFMTokenResponse GetToken(WFMOAuthParameters parameters)
        {
            if (parameters == null)
            {
                return null;
            }

            using (var httpClient = new HttpClient())
            {
                // Authorization-code grant: the code and the redirect address go in the form body,
                // while the client credentials travel in the header.
                var encodedParams = new FormUrlEncodedContent(new Dictionary<string, string>
                                                                  {
                                                                      {"code", parameters.Code},
                                                                      {"grant_type", "authorization_code"},
                                                                      {"redirect_uri", parameters.RedirectUri}
                                                                  });

                // Example: Key abc and Secret xyz become the text abc:xyz, which is UTF-8 encoded
                // and then Base64 encoded, as HTTP Basic expects.
                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", Base64Encode(parameters.Key + ":" + parameters.Secret));

                // .Result blocks until the post completes, so a transport failure is thrown here
                // as an AggregateException rather than reaching the status checks below.
                var response = httpClient.PostAsync(GetUrl("Custom_WFMAuthUrl", AUTH_URL), encodedParams).Result;

                if (response == null)
                {
                    throw new Exception("Unable to get access token. Null response returned from Xero.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    // Only the status code and reason phrase go into the message; the error body
                    // is not read.
                    throw new Exception(string.Format("Unable to get access token. Error returned from Xero. {0} - {1}", response.StatusCode, response.ReasonPhrase));
                }


                return GetWFMTokenResponse(response);
            }
        }

        /// <summary>
        /// Same flow as GetToken but with the refresh-token grant. Parameters is dereferenced at
        /// once, so it must not be null.
        /// </summary>
        public WFMTokenResponse RefreshToken(WFMOAuthParameters parameters)
        {
            using (var httpClient = new HttpClient())
            {
                // Only the refresh token and the grant type are sent; OAuth 2.0 needs no redirect
                // address for this grant.
                var encodedParams = new FormUrlEncodedContent(new Dictionary<string, string>
                                                                  {
                                                                      {"refresh_token", parameters.RefreshToken },
                                                                      {"grant_type", "refresh_token"}
                                                                  });

                httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", Base64Encode(parameters.Key + ":" + parameters.Secret));

                var response = httpClient.PostAsync(GetUrl("Custom_WFMAuthUrl", AUTH_URL), encodedParams).Result;

                if (response == null)
                {
                    throw new Exception("Unable to Refresh access token. Null response returned from Xero.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("Unable to Refresh access token. Error returned from Xero. {0} - {1}", response.StatusCode, response.ReasonPhrase));
                }

                return GetWFMTokenResponse(response);
            }
        }

        /// <summary>
        /// Reads the body as a flat string-to-string map. The indexer throws KeyNotFoundException
        /// if id_token, refresh_token, access_token or expires_in is absent.
        /// </summary>
        private WFMTokenResponse GetWFMTokenResponse(HttpResponseMessage response)
        {
            var responseValue = response.Content.ReadAsStringAsync().Result;
            var content = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseValue);

            var tokenResponse = new WFMTokenResponse
            {
                IdToken = content["id_token"],
                RefreshToken = content["refresh_token"],
                AccessToken = content["access_token"]
            };

            int expiresIn;
            if (int.TryParse(content["expires_in"], out expiresIn))
            {
                // The expiry is set five seconds early so the stored time falls just before the
                // real one. For example, expires_in 1800 gives UtcNow plus 1795 seconds. If
                // expires_in is not an integer, ExpiryDate keeps its default value.
                tokenResponse.ExpiryDate = DateTime.UtcNow.AddSeconds(expiresIn - 5);
            }
            return tokenResponse;
        }

        /// <summary>
        /// Returns the tenantId of the first tenant whose name equals tenant_name ignoring case. If
        /// none matches, it returns the first tenant of type WORKFLOWMAX, and it returns null for
        /// an empty list or when neither test matches.
        /// </summary>
        public string GetTenantId(string token, string tenant_name)
        {
            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var response = httpClient.GetAsync(GetUrl("Custom_WFMConnectionsUrl", CONNECTIONS_URL)).Result;

                if (response == null)
                {
                    throw new Exception("Unable to Refresh access token. Null response returned from Xero.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception(string.Format("Unable to Refresh access token. Error returned from Xero. {0} - {1}", response.StatusCode, response.ReasonPhrase));
                }

                var responseValue = response.Content.ReadAsStringAsync().Result;
                var content = JsonConvert.DeserializeObject<List<Tenant>>(responseValue);

                if (content == null || content.Count == 0) { return null;  }

                // Example: with tenants Alpha (type ORGANISATION) and Beta (type WORKFLOWMAX), the
                // name alpha returns Alpha's id, while the name Gamma falls through to Beta's id.
                var tenant = content.FirstOrDefault(x => x.tenantName.Equals(tenant_name, StringComparison.InvariantCultureIgnoreCase));

                if (tenant == null)
                {
                    tenant = content.FirstOrDefault(x => x.tenantType.Equals("WORKFLOWMAX", StringComparison.InvariantCultureIgnoreCase));
                }

                return tenant?.tenantId;
            }
        }

        // A server custom setting can point a call at another address; blank keeps the fixed one
        private static string GetUrl(string setting_name, string fixed_url)
        {
            // A null, empty or whitespace-only value all count as blank here.
            var url = Server.GetSetting(setting_name);
            return string.IsNullOrWhiteSpace(url) ? fixed_url : url;
        }

        private static string Base64Encode(string plain_text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plain_text));
        }
    }


}
