/*
 * Tokens from a token call, plus their UTC expiry time.
 */
using System;

namespace ConnectorWFMV3
{
    public class WFMTokenResponse
    {
        public string RefreshToken;
        public DateTime ExpiryDate;
        public string AccessToken;
        public string IdToken;
    }
}
