/*
 * Declares the token service contract: exchange a code for a token, refresh a token, and resolve a
 * tenant id by name.
 */
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json.Linq;
using System.Web;

namespace ConnectorWFMV3
{
    public interface IWFMOAuthService
    {

        WFMTokenResponse GetToken(WFMOAuthParameters parameters);
        WFMTokenResponse RefreshToken(WFMOAuthParameters parameters);

        string GetTenantId(string token, string tenant_name);
    }
}
