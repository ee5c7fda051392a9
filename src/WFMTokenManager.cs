/*
 * Keeps OAuth token state in a dictionary of five string settings and turns it into a usable
 * access token and tenant id. The constructor seeds every key with an empty string, and the
 * dictionary can be read or replaced through RequiredServerSettings. LoadAccessSettings requires a
 * request code. It fetches a new token when none is stored, refreshes one that has expired, and
 * writes the new values back into the dictionary. It resolves the tenant id through the auth
 * service when it is blank. When no usable token can be produced, every setting is cleared before
 * the exception is thrown.
 */
using Contracts.Data;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ConnectorWFMV3
{
    public class WFMTokenManager
    {
        private const string REQUEST_TOKEN_CODE_SETTING = "WFMRequestTokenCode";
        private const string ACCESS_TOKEN_SETTING = "WFMAccessToken";
        private const string TOKEN_EXPIRY_SETTING = "WFMTokenExpiry";
        private const string REFRESH_TOKEN_SETTING = "WFMRefreshToken";
        private const string TENANT_ID_SETTING = "WFMTenantId";
        /// <summary>
        /// Twelve-hour clock with an AM/PM designator, parsed and written with the invariant
        /// culture; 14:30:00 is stored as 02:30:00 PM.
        /// </summary>
        private const string DATE_FORMAT = "dd/MM/yyyy hh:mm:ss tt";

        private IWFMOAuthService _auth_service;

        private readonly ILogger _logger;
        private readonly WFMOAuthParameters _parameters;
        private Dictionary<string, string> _server_settings = new Dictionary<string, string>();

        public WFMTokenManager(ILogger logger, WFMOAuthParameters auth_parameters)
        {
            this._logger = logger;
            this._parameters = auth_parameters;

            AddSettings();
        }

        public IWFMOAuthService AuthService
        {
            // Created lazily on first read, so assigning a service before the first
            // LoadAccessSettings call replaces the default used for every token request.
            get { return _auth_service ?? (_auth_service = new WFMOAuthService()); }

            set { this._auth_service = value; }
        }

        private void AddSettings()
        {
            _server_settings.Add(REQUEST_TOKEN_CODE_SETTING, string.Empty);
            _server_settings.Add(ACCESS_TOKEN_SETTING, string.Empty);
            _server_settings.Add(TOKEN_EXPIRY_SETTING, string.Empty);
            _server_settings.Add(REFRESH_TOKEN_SETTING, string.Empty);  
            _server_settings.Add(TENANT_ID_SETTING, string.Empty);
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so values written by LoadAccessSettings are
        /// visible to the caller; a replacement must contain all five keys or the reads in
        /// LoadAccessSettings throw KeyNotFoundException.
        /// </summary>
        public Dictionary<string, string> RequiredServerSettings
        {
            get { return _server_settings; }

            set { _server_settings = value; }
        }
        
        public void LoadAccessSettings(out string token, out string tenant_id)
        {
            _logger.LogMessage("Load Access settings started", LogLevel.Info);

            string request_token = _server_settings[REQUEST_TOKEN_CODE_SETTING];
            // Without the request code neither a new token nor a refresh is attempted, and all
            // stored token values are wiped.
            if ( string.IsNullOrWhiteSpace(request_token) )
            {
                _logger.LogMessage("Access Token Code is empty.", LogLevel.Info);
                ClearTokenSettings();
                throw new Exception("Unable to generate access token. Please login to WorkflowMax from oblazo Synergy Administrator before we can continue");
            }

            token = _server_settings[ACCESS_TOKEN_SETTING];
            tenant_id = _server_settings[TENANT_ID_SETTING];

            string refreshToken = _server_settings[REFRESH_TOKEN_SETTING];

            string strExpiryToken = _server_settings[TOKEN_EXPIRY_SETTING];
            DateTime expiryToken  = DateTime.MinValue;

            // An empty expiry stays at DateTime.MinValue and therefore counts as expired below; a
            // non-empty value not matching DATE_FORMAT makes ParseExact throw.
            if (string.IsNullOrWhiteSpace(strExpiryToken) == false)
            {
                // convert to datetime
                expiryToken = DateTime.ParseExact(strExpiryToken, DATE_FORMAT, CultureInfo.InvariantCulture);
            }

            // A stored token whose expiry is still later than DateTime.UtcNow is returned
            // unchanged, with no service call.
            if (string.IsNullOrWhiteSpace(token) || (expiryToken <= DateTime.UtcNow))
            {
                // A missing token always goes through the code exchange, even when an expiry is
                // stored.
                if (string.IsNullOrWhiteSpace(token))
                {
                    _logger.LogMessage("Acquiring access token!", LogLevel.Info);

                    // use access token code to retreive a new token
                    _parameters.Code = request_token;
                    WFMTokenResponse tokens = AuthService.GetToken(_parameters);

                    token = tokens.AccessToken;
                    refreshToken = tokens.RefreshToken;
                    strExpiryToken = tokens.ExpiryDate.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                }
                else if (string.IsNullOrWhiteSpace(refreshToken) == false)
                {
                    // Reached only when a token exists but has expired and a refresh token is
                    // stored.
                    _logger.LogMessage("Access token has expired, requesting refresh token!", LogLevel.Info);

                    // Refresh access token
                    _parameters.Code = request_token;
                    _parameters.RefreshToken = refreshToken;
                    WFMTokenResponse refreshedToken = AuthService.RefreshToken(_parameters);

                    token = refreshedToken.AccessToken;
                    refreshToken = refreshedToken.RefreshToken;
                    strExpiryToken = refreshedToken.ExpiryDate.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                }
                else
                {
                    // Expired token and no refresh token: the wipe includes the request code, so
                    // later calls fail at the first check until a new code is stored.
                    ClearTokenSettings();
                    throw new Exception("Unable to generate access token as the refresh access token is expired. Please login to WorkflowMax using the 'Authorise' button from oblazo Synergy Administrator before we can continue");
                }

                // Writing the new values back lets the next call reuse the token until its expiry
                // instead of contacting the service again.
                _server_settings[ACCESS_TOKEN_SETTING] = token;
                _server_settings[REFRESH_TOKEN_SETTING] = refreshToken;
                _server_settings[TOKEN_EXPIRY_SETTING] = strExpiryToken;
            }

            // Looked up with the current token and the configured organisation name only when no
            // tenant id is stored; the result goes to the out parameter.
            if (string.IsNullOrWhiteSpace(tenant_id))
            {
                tenant_id = AuthService.GetTenantId(token, _parameters.OrganizationName);
            }

            _logger.LogMessage("Load Access settings finished", LogLevel.Info);
        }

        private void ClearTokenSettings()
        {
            _server_settings[REQUEST_TOKEN_CODE_SETTING] = string.Empty;
            _server_settings[ACCESS_TOKEN_SETTING] = string.Empty;
            _server_settings[REFRESH_TOKEN_SETTING] = string.Empty;
            _server_settings[TOKEN_EXPIRY_SETTING] = string.Empty;
            _server_settings[TENANT_ID_SETTING] = string.Empty;
        }
    }
}
