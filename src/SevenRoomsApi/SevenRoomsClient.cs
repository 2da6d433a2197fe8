/*
 * Synchronous client for the reservation and basket endpoints, built on an injected HttpClient
 * that must already carry the base address, since every request uses a relative path. Authenticate
 * must succeed first: it posts the configured credentials and stores the token, and every other
 * public call checks for that token, builds a request carrying it, and hands it to Execute.
 * Execute sends, re-authenticates once on 401, retries 429 replies with growing delays, and throws
 * SevenRoomsApiException on any status still failing. All async HTTP calls are blocked on, so each
 * public method holds the calling thread until the reply arrives.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.SevenRoomsApi.DTO.Auth;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;
using SyrveSevenRooms.SevenRoomsApi.DTO.Reservations;
using SyrveSevenRooms.Services.Cfg;

namespace SyrveSevenRooms.SevenRoomsApi
{
    internal sealed class SevenRoomsClient : ISevenRoomsClient
    {
        internal const int HttpTimeoutSeconds = 30;
        /// <summary>
        /// Caps 429 retries; with delays of 2^(attempt+1) seconds the waits are 2, 4 and 8 seconds,
        /// at most 14 seconds per call.
        /// </summary>
        private const int MaxRetries = 3;
        private const int HttpStatusTooManyRequests = 429;

        private readonly HttpClient _http;
        private readonly ISettingsService _settings;
        private readonly ILog _log;

        /// <summary>
        /// Written by Authenticate and read when building each request; every access goes through
        /// _tokenLock, so threads sharing this client see a whole value.
        /// </summary>
        private string _token;
        private readonly object _tokenLock = new object();

        public SevenRoomsClient(ISettingsService settings, ILog log, HttpClient httpClient)
        {
            _settings = settings;
            _log = log;
            _http = httpClient;
        }

        /// <summary>
        /// Posts ClientId and ClientSecret as form fields to the auth path, and on success replaces
        /// any earlier token. Execute also calls this on a 401, so a credential failure there
        /// surfaces as this method's exception.
        /// </summary>
        public void Authenticate()
        {
            var formContent = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("client_id", _settings.ClientId),
                new KeyValuePair<string, string>("client_secret", _settings.ClientSecret)
            });

            var response = _http.PostAsync("auth", formContent).GetAwaiter().GetResult();
            // The body is read before the status check so a failure message can include it.
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            if (!response.IsSuccessStatusCode)
            {
                throw new SevenRoomsApiException(
                    $"Auth failed: HTTP {(int)response.StatusCode} - {body}");
            }

            var authResponse = JsonConvert.DeserializeObject<AuthResponse>(body);
            // A null body, data or token each counts as failure; an empty-string token passes here
            // but is rejected later by EnsureToken.
            if (authResponse?.Data?.Token == null)
                throw new SevenRoomsApiException($"Auth returned no token: {body}");

            lock (_tokenLock) { _token = authResponse.Data.Token; }
            PluginLog.DebugInfo(_log, "Authenticated successfully");
        }

        /// <summary>
        /// Checks only that a token is stored; expiry is not checked here but handled by Execute
        /// reacting to a 401.
        /// </summary>
        private void EnsureToken()
        {
            lock (_tokenLock)
            {
                if (string.IsNullOrEmpty(_token))
                    throw new SevenRoomsApiException("Not authenticated. Call Authenticate() first.");
            }
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string url)
        {
            var request = new HttpRequestMessage(method, url);
            // The stored token is sent as the whole header value, with no scheme prefix and
            // without header-format validation.
            lock (_tokenLock) { request.Headers.TryAddWithoutValidation("Authorization", _token); }
            return request;
        }

        /// <summary>
        /// Sends a request and returns the body of the final reply. The content is buffered into
        /// bytes first because one HttpRequestMessage cannot be sent twice, so every retry is a
        /// fresh message rebuilt from those bytes and the saved content type.
        /// </summary>
        private string Execute(HttpRequestMessage request)
        {
            byte[] contentBytes = null;
            MediaTypeHeaderValue contentType = null;
            if (request.Content != null)
            {
                // Read before the first send, as the original content is never reused once that
                // send has happened.
                contentBytes = request.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                contentType = request.Content.Headers.ContentType;
            }

            var (response, body) = DoSend(request);

            // Only one re-authentication per call: if the rebuilt request also gets 401, it falls
            // through to the error below. The retry picks up the new token through
            // CreateRetryRequest.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                PluginLog.DebugWarn(_log, "Token expired, re-authenticating");
                Authenticate();
                (response, body) = DoSend(CreateRetryRequest(request.Method, request.RequestUri, contentBytes, contentType));
            }

            (response, body) = ApplyRateLimitBackoff(response, body, request.Method, request.RequestUri, contentBytes, contentType);

            // Reached after the 401 and 429 handling, so a second 401, a 429 after three retries,
            // or any other error status all end here with status and body in the message.
            if (!response.IsSuccessStatusCode)
                throw new SevenRoomsApiException($"API error: HTTP {(int)response.StatusCode} - {body}");

            return body;
        }

        /// <summary>
        /// Always reads the body, even for error statuses, so Execute can put it in an exception.
        /// </summary>
        private (HttpResponseMessage, string) DoSend(HttpRequestMessage request)
        {
            var response = _http.SendAsync(request).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return (response, body);
        }

        /// <summary>
        /// Resends while the reply is 429, up to MaxRetries extra sends. Example: 429, 429, 200
        /// waits 2 s then 4 s and returns the 200; four 429 in a row wait 2, 4 and 8 s and return
        /// the last 429. A first reply other than 429 comes back unchanged, and a 401 during these
        /// retries is not re-authenticated.
        /// </summary>
        private (HttpResponseMessage, string) ApplyRateLimitBackoff(HttpResponseMessage response, string body, HttpMethod method, Uri uri, byte[] contentBytes, MediaTypeHeaderValue contentType)
        {
            for (var attempt = 0; attempt < MaxRetries && response.StatusCode == (HttpStatusCode)HttpStatusTooManyRequests; attempt++)
            {
                var delay = (int)Math.Pow(2, attempt + 1);
                PluginLog.DebugWarn(_log, $"Rate limited (429), retrying in {delay}s (attempt {attempt + 1}/{MaxRetries})");
                // Sleeps the calling thread for the whole delay.
                Task.Delay(TimeSpan.FromSeconds(delay)).GetAwaiter().GetResult();
                (response, body) = DoSend(CreateRetryRequest(method, uri, contentBytes, contentType));
            }
            return (response, body);
        }

        /// <summary>
        /// Rebuilds a request from the saved method, URI, bytes and content type, reading the
        /// current token so a resend after Authenticate carries the new one. Of the content headers
        /// only Content-Type is copied.
        /// </summary>
        private HttpRequestMessage CreateRetryRequest(HttpMethod method, Uri uri, byte[] contentBytes, MediaTypeHeaderValue contentType)
        {
            var msg = new HttpRequestMessage(method, uri);
            lock (_tokenLock) { msg.Headers.TryAddWithoutValidation("Authorization", _token); }
            if (contentBytes != null)
            {
                msg.Content = new ByteArrayContent(contentBytes);
                msg.Content.Headers.ContentType = contentType;
            }
            return msg;
        }

        /// <summary>
        /// Fetches one page of reservations for the configured venue group and venue, adding each
        /// optional filter only when it is non-empty, and returns the parsed reply. To read further
        /// pages, pass the previous page's Data.Cursor as cursor.
        /// </summary>
        public ReservationsResponse SearchReservations(string updatedSince, int limit = 400, string cursor = null, string fromDate = null, string toDate = null)
        {
            EnsureToken();
            // Setting values are escaped; a null VenueGroupId or VenueId makes
            // Uri.EscapeDataString throw ArgumentNullException.
            var url = $"reservations?venue_group_id={Uri.EscapeDataString(_settings.VenueGroupId)}&venue_id={Uri.EscapeDataString(_settings.VenueId)}&limit={limit}";
            if (!string.IsNullOrEmpty(updatedSince))
                url += $"&updated_since={Uri.EscapeDataString(updatedSince)}";
            if (!string.IsNullOrEmpty(fromDate))
                url += $"&from_date={Uri.EscapeDataString(fromDate)}";
            if (!string.IsNullOrEmpty(toDate))
                url += $"&to_date={Uri.EscapeDataString(toDate)}";
            if (!string.IsNullOrEmpty(cursor))
                url += $"&cursor={Uri.EscapeDataString(cursor)}";

            var request = CreateRequest(HttpMethod.Get, url);
            var body = Execute(request);
            return JsonConvert.DeserializeObject<ReservationsResponse>(body);
        }

        /// <summary>
        /// Returns the reply's Data, or null when the body is null; a null reservationId throws
        /// from Uri.EscapeDataString.
        /// </summary>
        public Reservation GetReservation(string reservationId)
        {
            EnsureToken();
            var request = CreateRequest(HttpMethod.Get, $"reservations/{Uri.EscapeDataString(reservationId)}");
            var body = Execute(request);
            var response = JsonConvert.DeserializeObject<ReservationResponse>(body);
            return response?.Data;
        }

        /// <summary>
        /// Posts formFields as a form body to the reservation's path; only the keys supplied are
        /// sent, and the reply body is discarded, so success means only a 2xx status after retries.
        /// </summary>
        public void UpdateReservation(string reservationId, Dictionary<string, string> formFields)
        {
            EnsureToken();
            var formContent = new FormUrlEncodedContent(formFields);
            var request = CreateRequest(HttpMethod.Post, $"reservations/{Uri.EscapeDataString(reservationId)}");
            request.Content = formContent;
            Execute(request);
        }

        /// <summary>
        /// Each helper below sends exactly one form field through UpdateReservation, so separate
        /// changes cost separate requests.
        /// </summary>
        public void AddCheckNumber(string reservationId, string checkNumber)
        {
            var fields = new Dictionary<string, string> { { "add_check_numbers", checkNumber } };
            UpdateReservation(reservationId, fields);
        }

        public void RemoveCheckNumber(string reservationId, string checkNumber)
        {
            var fields = new Dictionary<string, string> { { "remove_check_numbers", checkNumber } };
            UpdateReservation(reservationId, fields);
        }

        public void UpdateReservationStatus(string reservationId, string status)
        {
            var fields = new Dictionary<string, string> { { "status", status } };
            UpdateReservation(reservationId, fields);
        }

        /// <summary>
        /// tableNumbers goes out as one string field, so any joining of several tables is left to
        /// the caller.
        /// </summary>
        public void UpdateReservationTables(string reservationId, string tableNumbers)
        {
            var fields = new Dictionary<string, string> { { "table_numbers", tableNumbers } };
            UpdateReservation(reservationId, fields);
        }

        /// <summary>
        /// Posts the payload as UTF-8 JSON to a path built from VenueId and PosId; like
        /// UpdateReservation it ignores the reply body.
        /// </summary>
        public void UpdateBasket(BasketUpdatePayload payload)
        {
            EnsureToken();
            // A null payload becomes the JSON text null and is still posted.
            var json = JsonConvert.SerializeObject(payload);
            var url = $"venues/{Uri.EscapeDataString(_settings.VenueId)}/webhooks/{Uri.EscapeDataString(_settings.PosId)}/basket/updates";
            var request = CreateRequest(HttpMethod.Post, url);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            Execute(request);
        }
    }
}
