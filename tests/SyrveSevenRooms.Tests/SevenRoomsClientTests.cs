/*
 * Exercises SevenRoomsClient through an HttpClient whose handler is the in-memory Api, so each
 * request's path, token and body is recorded. Api issues a new numbered token on every auth call.
 * Other paths are answered by checking, in order, the rate-limit counter, expired tokens, a forced
 * failure status, and finally success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SyrveSevenRooms.Services.Cfg;
using SyrveSevenRooms.SevenRoomsApi;
using Xunit;

namespace SyrveSevenRooms.Tests
{
    public sealed class SevenRoomsClientTests : IDisposable
    {
        private readonly TestTill _till = new TestTill();
        private readonly Api _api = new Api();
        private readonly SevenRoomsClient _client;

        public SevenRoomsClientTests()
        {
            // The base address ends in the API path, which Api strips from every request URI.
            _client = new SevenRoomsClient(new SettingsService(), _till.Till.Log,
                new HttpClient(_api) { BaseAddress = new Uri("http://api.test/api-ext/2_2/") });
        }

        public void Dispose() => _till.Dispose();

        [Fact]
        public void SignsInAndReauthenticatesOnceOn401()
        {
            // Before any sign-in, the call fails without sending a request, since the recorded
            // calls begin with the explicit auth.
            Assert.Throws<SevenRoomsApiException>(() => _client.GetReservation("r1"));

            _client.Authenticate();
            _api.ExpiredTokens.Add("token-1");
            // The client gets a 401 for token-1, signs in again for token-2 and repeats the
            // request once.
            var reservation = _client.GetReservation("r1");

            Assert.Equal("r1", reservation.Id);
            Assert.Equal(new[] { "auth", "reservations/r1 token-1", "auth", "reservations/r1 token-2" }, _api.Calls);
            // The sign-in sends client_id and client_secret from settings as a form body.
            Assert.Equal("client_id=client&client_secret=secret", _api.AuthForms[0]);
        }

        [Fact]
        public void ErrorStatusesThrow()
        {
            _client.Authenticate();
            _api.ExpiredTokens.Add("token-1");
            _api.ExpiredTokens.Add("token-2");
            // Both tokens are expired, so the single retry also gets 401 and the client throws
            // instead of retrying again.
            Assert.Throws<SevenRoomsApiException>(() => _client.GetReservation("r1"));

            _api.ExpiredTokens.Clear();
            _api.FailWith = HttpStatusCode.InternalServerError;
            var ex = Assert.Throws<SevenRoomsApiException>(() => _client.AddCheckNumber("r1", "7"));
            // The status code appears in the exception message.
            Assert.Contains("500", ex.Message);

            _api.WrongSecret = true;
            // A 401 from auth itself surfaces as an exception.
            Assert.Throws<SevenRoomsApiException>(() => _client.Authenticate());
        }

        [Fact]
        public void ARateLimitedRequestIsSentAgainAfterTheBackoff()
        {
            _client.Authenticate();
            // The first request gets a 429 and the resend succeeds.
            _api.RateLimited = 1;
            var clock = Stopwatch.StartNew();

            _client.AddCheckNumber("r1", "7");

            // At least about two seconds pass before the resend, and the upper bound keeps the
            // test from hanging.
            Assert.InRange(clock.Elapsed.TotalSeconds, 1.9, 10);
            var sent = "reservations/r1 token-1 add_check_numbers=7";
            // The identical request, with the same token, is sent twice without a new sign-in.
            Assert.Equal(new[] { "auth", sent, sent }, _api.Calls);
        }

        /// <summary>Answers as the reservation API does: tokens from auth, 401 for an expired one.</summary>
        private sealed class Api : HttpMessageHandler
        {
            /// <summary>
            /// Token counter, incremented before use, so the first token is token-1.
            /// </summary>
            private int _tokens;
            public List<string> Calls { get; } = new List<string>();
            public List<string> AuthForms { get; } = new List<string>();
            public HashSet<string> ExpiredTokens { get; } = new HashSet<string>();
            public HttpStatusCode? FailWith { get; set; }
            public bool WrongSecret { get; set; }
            public int RateLimited { get; set; }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                // Calls record paths relative to the API base.
                var path = request.RequestUri.AbsolutePath.Substring("/api-ext/2_2/".Length);
                if (path == "auth")
                {
                    Calls.Add("auth");
                    AuthForms.Add(await request.Content.ReadAsStringAsync());
                    return WrongSecret
                        ? Json(HttpStatusCode.Unauthorized, "{\"status\":401,\"msg\":\"bad client\"}")
                        : Json(HttpStatusCode.OK, "{\"status\":200,\"data\":{\"token\":\"token-" + ++_tokens + "\"}}");
                }
                // The typed header is used when it parses; otherwise the raw header values are
                // joined.
                var token = request.Headers.Authorization?.ToString() ?? string.Join("", request.Headers.GetValues("Authorization"));
                Calls.Add(path + " " + token + (request.Content == null ? "" : " " + await request.Content.ReadAsStringAsync()));
                // The rate limit is checked first, so a 429 is returned even for an expired token.
                if (RateLimited > 0)
                {
                    RateLimited--;
                    return Json((HttpStatusCode)429, "{\"status\":429,\"msg\":\"slow down\"}");
                }
                if (ExpiredTokens.Contains(token))
                    return Json(HttpStatusCode.Unauthorized, "{\"status\":401,\"msg\":\"expired\"}");
                if (FailWith != null)
                    return Json(FailWith.Value, "{\"status\":500,\"msg\":\"down\"}");
                // Any other request succeeds with reservation r1.
                return Json(HttpStatusCode.OK, "{\"status\":200,\"data\":{\"id\":\"r1\"}}");
            }

            private static HttpResponseMessage Json(HttpStatusCode code, string body) =>
                new HttpResponseMessage(code) { Content = new StringContent(body) };
        }
    }
}
