/*
 * Runs OutboxProcessor against the plug-in database and a reservation API that is down, to check
 * the retry rules. A failing send is tried again after a delay that doubles each time, is marked
 * Failed once the retry limit is reached, writes one audit row per failure and is then no longer
 * pending. Settings go in through TestTill.Set before the SettingsService and the processor are
 * made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using SyrveSevenRooms.DAL;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.Enums;
using SyrveSevenRooms.Services;
using SyrveSevenRooms.Services.Cfg;
using SyrveSevenRooms.Services.Outbox;
using SyrveSevenRooms.SevenRoomsApi;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;
using SyrveSevenRooms.SevenRoomsApi.DTO.Reservations;
using Xunit;

namespace SyrveSevenRooms.Tests
{
    public sealed class OutboxProcessorTests : IDisposable
    {
        private readonly TestTill _till = new TestTill();

        public void Dispose() => _till.Dispose();

        [Fact]
        public void FailingItemIsRetriedWithDoublingDelayUntilFailed()
        {
            // A base delay of 1 s and a limit of 2 attempts keep the test to a few seconds.
            TestTill.Set("OutboxBaseDelaySec", 1);
            TestTill.Set("OutboxMaxRetries", 2);
            var repo = new Repository();
            var api = new FailingApi();
            var settings = new SettingsService();
            new BasketUpdateService(repo, _till.Till.Log, settings).EnqueueAddCheckNumber("r1", "7");
            // A second item whose payload is not JSON, queued straight into the outbox under check
            // 8.
            repo.EnqueueOutbox(OutboxEventType.UpdateBasket, "r1", "8", "not json");

            var processor = new OutboxProcessor(settings, api, repo, _till.Till.Log);
            processor.StartAsync(CancellationToken.None).Wait();
            // Polls until check 7 reaches Failed, which needs both attempts to have failed.
            var item = Wait(() => Items().FirstOrDefault(o => o.CheckNumber == "7" && o.Status == OutboxStatus.Failed));
            var failedAt = DateTime.UtcNow;

            Assert.Equal(2, item.Attempts);
            Assert.Equal("API down", item.LastError);
            // The second retry waits twice the base delay.
            var wait = DateTime.Parse(item.NextRetryAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) - failedAt;
            // After the second failure the next retry lies 2 s after the failure, but failedAt is
            // read only when a poll sees the row, a little later, so the gap can fall below 2 s;
            // hence the range from 1.0 to 2.1.
            Assert.InRange(wait.TotalSeconds, 1.0, 2.1);
            // Check 8 ends Sent, although the call list below has no basket call for it.
            Assert.Equal(OutboxStatus.Sent, Items().Single(o => o.CheckNumber == "8").Status);
            Assert.Equal(new[] { "add r1 7", "add r1 7" }, api.Calls);
            using (var db = new PluginDbContext())
                Assert.Equal(2, db.AuditLog.Count(a => a.Action == "API_ERROR" && a.CheckNumber == "7"));

            // Waits past the 2 s retry time, then checks that the failed item is still not handed
            // out as pending.
            Thread.Sleep(2500);
            Assert.Empty(repo.GetPendingOutboxItems());
            processor.StopAsync(CancellationToken.None).Wait();
        }

        /// <summary>
        /// A new context on each call, so every poll reads the rows as they stand.
        /// </summary>
        private static List<DAL.Entities.OutboxEntity> Items()
        {
            using (var db = new PluginDbContext())
                return db.Outbox.ToList();
        }

        /// <summary>
        /// Calls the probe every 200 ms for up to 30 s and returns its first non-null result,
        /// throwing TimeoutException when none comes.
        /// </summary>
        private static T Wait<T>(Func<T> probe) where T : class
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                var found = probe();
                if (found != null) return found;
                Thread.Sleep(200);
            }
            throw new TimeoutException();
        }

        /// <summary>A reservation API that is down: every send throws.</summary>
        private sealed class FailingApi : ISevenRoomsClient
        {
            public List<string> Calls { get; } = new List<string>();
            public void Authenticate() { }
            public ReservationsResponse SearchReservations(string updatedSince, int limit = 400, string cursor = null, string fromDate = null, string toDate = null) => throw new NotSupportedException();
            public Reservation GetReservation(string reservationId) => throw new NotSupportedException();
            public void UpdateReservation(string reservationId, Dictionary<string, string> formFields) => throw new NotSupportedException();
            /// <summary>
            /// Records the call and then throws SevenRoomsApiException; UpdateBasket only records,
            /// and every other member throws NotSupportedException.
            /// </summary>
            public void AddCheckNumber(string reservationId, string checkNumber)
            {
                Calls.Add("add " + reservationId + " " + checkNumber);
                throw new SevenRoomsApiException("API down");
            }
            public void RemoveCheckNumber(string reservationId, string checkNumber) => throw new NotSupportedException();
            public void UpdateReservationStatus(string reservationId, string status) => throw new NotSupportedException();
            public void UpdateReservationTables(string reservationId, string tableNumbers) => throw new NotSupportedException();
            public void UpdateBasket(BasketUpdatePayload payload) => Calls.Add("basket " + payload.CheckNumber);
        }
    }
}
