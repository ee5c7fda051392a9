/*
 * Holds the values the token calls read: app key and secret, authorization code, redirect address
 * and refresh token, plus an organization name.
 */
namespace ConnectorWFMV3
{
    public class WFMOAuthParameters
    {
        public string Key;
        public string Secret;
        public string Code;
        public string RedirectUri;
        public string RefreshToken;
        public string OrganizationName;
    }
}
