/*
 * Checks how WFMTokenManager.LoadAccessSettings behaves for different stored credentials, using a
 * fake auth service in place of the real one. Each test first writes five settings into the
 * manager's RequiredServerSettings and then calls LoadAccessSettings. It then checks which fake
 * calls were recorded, what came back and what was written to the settings. xUnit builds a new
 * class instance for each test, so the fake's call list and the manager start fresh every time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;

namespace ConnectorWFMV3.Tests
{
    public class TokenManagerTests
    {
        private const string DATE_FORMAT = "dd/MM/yyyy hh:mm:ss tt";

        // Answers token calls with fixed values and records what it was asked
        class FakeAuthService : IWFMOAuthService
        {
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Both token responses share this fixed UTC expiry, so the expiry the manager writes
            /// back can be checked exactly.
            /// </summary>
            public readonly DateTime Expiry = new DateTime(2030, 5, 6, 14, 30, 0, DateTimeKind.Utc);

            public WFMTokenResponse GetToken(WFMOAuthParameters parameters)
            {
                Calls.Add("GetToken " + parameters.Code);
                return new WFMTokenResponse { AccessToken = "new-access", RefreshToken = "new-refresh", ExpiryDate = Expiry };
            }

            public WFMTokenResponse RefreshToken(WFMOAuthParameters parameters)
            {
                Calls.Add("RefreshToken " + parameters.RefreshToken);
                return new WFMTokenResponse { AccessToken = "refreshed-access", RefreshToken = "refreshed-refresh", ExpiryDate = Expiry };
            }

            public string GetTenantId(string token, string tenant_name)
            {
                Calls.Add($"GetTenantId {token} {tenant_name}");
                return "looked-up-tenant";
            }
        }

        private readonly FakeAuthService _auth = new FakeAuthService();
        private readonly WFMTokenManager _manager;

        public TokenManagerTests()
        {
            // The object initializer puts the fake in place through AuthService before any test
            // calls the manager.
            _manager = new WFMTokenManager(new ListLogger(), new WFMOAuthParameters { OrganizationName = "Firm" }) { AuthService = _auth };
        }

        /// <summary>
        /// Empty or blank strings here mark values that are absent.
        /// </summary>
        private void Store(string code, string access, string expiry, string refresh, string tenant)
        {
            _manager.RequiredServerSettings["WFMRequestTokenCode"] = code;
            _manager.RequiredServerSettings["WFMAccessToken"] = access;
            _manager.RequiredServerSettings["WFMTokenExpiry"] = expiry;
            _manager.RequiredServerSettings["WFMRefreshToken"] = refresh;
            _manager.RequiredServerSettings["WFMTenantId"] = tenant;
        }

        [Fact]
        public void NoAccessTokenIsExchangedFromTheRequestCode()
        {
            // No access token but a request code: the code is exchanged through GetToken alone,
            // and the stored tenant is kept without a GetTenantId lookup.
            Store("code-1", "", "", "old-refresh", "tenant-1");

            string token, tenant;
            _manager.LoadAccessSettings(out token, out tenant);

            Assert.Equal(new[] { "GetToken code-1" }, _auth.Calls);
            Assert.Equal("new-access", token);
            Assert.Equal("tenant-1", tenant);
            Assert.Equal("new-refresh", _manager.RequiredServerSettings["WFMRefreshToken"]);
            // The fake's 6 May 2030 14:30 expiry is expected day first, on a 12-hour clock:
            // "06/05/2030 02:30:00 PM".
            Assert.Equal("06/05/2030 02:30:00 PM", _manager.RequiredServerSettings["WFMTokenExpiry"]);
        }

        [Fact]
        public void ExpiredWithoutRefreshTokenClearsTheSettingsAndThrows()
        {
            // An access token with an empty expiry counts as expired, and with no refresh token
            // nothing is called and the stored access token and tenant are cleared.
            Store("code-1", "old-access", "", "", "tenant-1");

            string token, tenant;
            var ex = Assert.Throws<Exception>(() => _manager.LoadAccessSettings(out token, out tenant));

            Assert.Contains("refresh access token is expired", ex.Message);
            Assert.Empty(_auth.Calls);
            Assert.Equal("", _manager.RequiredServerSettings["WFMAccessToken"]);
            Assert.Equal("", _manager.RequiredServerSettings["WFMTenantId"]);
        }

        [Fact]
        public void NoRequestCodeClearsTheSettingsAndThrows()
        {
            // A whitespace-only request code counts as missing even though tokens are stored, so
            // the refresh token is cleared and no service call is made.
            Store(" ", "old-access", "", "old-refresh", "tenant-1");

            string token, tenant;
            var ex = Assert.Throws<Exception>(() => _manager.LoadAccessSettings(out token, out tenant));

            Assert.Contains("Please login to WorkflowMax", ex.Message);
            Assert.Empty(_auth.Calls);
            Assert.Equal("", _manager.RequiredServerSettings["WFMRefreshToken"]);
        }
    }
}
