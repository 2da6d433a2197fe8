/*
 * Drives the reservation poll and the till integration together. Start wires one MatchingEngine
 * and one BasketUpdateService into both services, then starts the integration so till order events
 * reach it. Each test queues pages on the in-memory Api and calls Tick. It then checks till
 * orders, stored reservations and outbox rows. Api also counts sign-ins and records every search,
 * so paging, cursors and date windows can be asserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using SyrveSevenRooms.DAL;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.Enums;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.Services;
using SyrveSevenRooms.Services.Cfg;
using SyrveSevenRooms.SevenRoomsApi;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;
using SyrveSevenRooms.SevenRoomsApi.DTO.Reservations;
using Xunit;

namespace SyrveSevenRooms.Tests
{
    /// <summary>
    /// The sync and the till integration joined as the plug-in joins them, over a test's own
    /// reservation API.
    /// </summary>
    public sealed class ReservationSyncTests : IDisposable
    {
        private readonly TestTill _till = new TestTill();
        private readonly Api _api = new Api();
        private readonly Repository _repo = new Repository();
        /// <summary>
        /// Set only by Start. _integration stays null in a test that never calls Start, which
        /// Dispose allows for.
        /// </summary>
        private ReservationSyncService _sync;
        private SyrveIntegrationService _integration;

        public void Dispose()
        {
            // The integration that reacts to the till's order events is disposed before the till.
            _integration?.Dispose();
            _till.Dispose();
        }

        private void Start(IntegrationMode mode)
        {
            // Mode is written before any service is built.
            TestTill.Set("Mode", mode.ToString());
            var settings = new SettingsService();
            var log = _till.Till.Log;
            var matcher = new MatchingEngine(settings, _repo, log);
            var baskets = new BasketUpdateService(_repo, log, settings);
            _integration = new SyrveIntegrationService(settings, _repo, matcher, baskets, log);
            _sync = new ReservationSyncService(settings, _api, _repo, matcher, new SyrveOrderFactory(_repo, log), baskets, log);
            // Waiting here means the integration is already running before the first poll or till
            // action.
            _integration.StartAsync(CancellationToken.None).Wait();
        }

        /// <summary>
        /// An arrived booking for two guests, with a reference built from its id and table numbers
        /// given as strings.
        /// </summary>
        private static Reservation Arrived(string id, params string[] tables) => new Reservation
        {
            Id = id, Status = "ARRIVED", FirstName = "Ann", LastName = "Lee", ReferenceCode = "REF-" + id,
            TableNumbers = tables.ToList(), MaxGuests = 2
        };

        [Fact]
        public void VisibleModeOpensALinkedOrderOnTheTables()
        {
            Start(IntegrationMode.Visible);
            // In Visible mode the arrival opens one order on tables 7 and 8. It links the order by
            // external data, stores the order id and guest name, queues an add-check event with
            // the order number, and signs in once.
            Poll(Arrived("r1", "7", "8"));

            var order = PluginContext.Operations.GetOrders(false, false).Single();
            Assert.Equal(new[] { 7, 8 }, order.Tables.Select(t => t.Number));
            Assert.Equal("r1", Linked(order));
            var stored = _repo.GetReservation("r1");
            Assert.Equal(MatchState.Matched, stored.MatchState);
            Assert.Equal(order.Id.ToString(), stored.SyrveOrderId);
            Assert.Equal("Ann Lee", stored.GuestName);
            var add = Outbox().Single(o => o.EventType == OutboxEventType.UpdateReservationAddCheck);
            Assert.Equal(order.Number.ToString(), add.CheckNumber);
            Assert.Equal(1, _api.SignIns);

            // A repeated arrival opens nothing more.
            Poll(Arrived("r1", "7", "8"));
            Assert.Single(PluginContext.Operations.GetOrders(false, false));
            // The client signs in only once across both polls.
            Assert.Equal(1, _api.SignIns);
        }

        [Fact]
        public void SilentModeWaitsAndAnOrderOpenedOnTheTableLinks()
        {
            Start(IntegrationMode.Silent);
            Poll(Arrived("r1", "6"));

            // Silent mode opens no order; the booking waits for its table instead.
            Assert.Empty(PluginContext.Operations.GetOrders(false, false));
            Assert.Equal(MatchState.WaitingTableOpen, _repo.GetReservation("r1").MatchState);

            // Opening any order on table 6 at the till links the waiting booking and removes its
            // wait row.
            var order = _till.Till.OpenOrder(6);

            var stored = _repo.GetReservation("r1");
            Assert.Equal(MatchState.Matched, stored.MatchState);
            Assert.Equal(order.Number.ToString(), stored.SyrveCheckNumber);
            Assert.Equal("r1", Linked(order));
            Assert.Empty(_repo.GetWaitingReservationsByTable("6"));

            // A cancelled booking that is already linked keeps its order.
            Poll(new Reservation { Id = "r1", Status = "CANCELED" });
            // The CANCELED status on this later page leaves the match state Matched.
            Assert.Equal(MatchState.Matched, _repo.GetReservation("r1").MatchState);
        }

        [Fact]
        public void ASecondPageResumesFromTheSavedCursorAndAFinishedSyncStoresItsStart()
        {
            Start(IntegrationMode.Silent);
            // Page one carries cursor "page-2", and the null entry makes the next request fail.
            // The retry of page-2 returns r2 with no cursor, and the last page is empty for the
            // following incremental poll.
            _api.Pages.Enqueue(new ReservationsData { Results = new List<Reservation> { Arrived("r1", "1") }, Cursor = "page-2" });
            _api.Pages.Enqueue(null);
            _api.Pages.Enqueue(new ReservationsData { Results = new List<Reservation> { Arrived("r2", "2") } });
            _api.Pages.Enqueue(new ReservationsData { Results = new List<Reservation>() });

            // The first tick stores page one, then fails on the page-2 request. The cursor is kept
            // for resuming, and no last sync time is written because the sync did not finish.
            _sync.Tick();
            Assert.Equal("page-2", _repo.GetInProgressCursor("group-1", "venue-1"));
            Assert.Null(_repo.GetLastSyncTime("group-1", "venue-1"));

            // The time is taken before the second tick, and the stored value must fall between one
            // second before it and now.
            var started = DateTime.UtcNow;
            _sync.Tick();
            Assert.Null(_repo.GetInProgressCursor("group-1", "venue-1"));
            var lastSync = DateTime.Parse(_repo.GetLastSyncTime("group-1", "venue-1")).ToUniversalTime();
            Assert.InRange(lastSync, started.AddSeconds(-1), DateTime.UtcNow);
            Assert.NotNull(_repo.GetReservation("r2"));

            // A third tick starts a new incremental sync with no cursor.
            _sync.Tick();
            // Each search is shown as "-" or "overlap" for updatedSince, then the cursor. The
            // failed page-2 request appears once and its resume once.
            Assert.Equal(new[] { "- null", "- page-2", "- page-2", "overlap null" },
                         _api.Searches.Select(s => (s.UpdatedSince == null ? "-" : "overlap") + " " + (s.Cursor ?? "null")));
            // The incremental window starts 120 seconds before the last sync time, so the windows
            // overlap.
            Assert.Equal(lastSync.AddSeconds(-120), DateTime.Parse(_api.Searches[3].UpdatedSince).ToUniversalTime());
            // The first search covers local yesterday through local tomorrow.
            Assert.Equal(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), _api.Searches[0].FromDate);
            Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), _api.Searches[0].ToDate);
        }

        [Fact]
        public void AWaitPastItsTtlExpires()
        {
            // A TTL of zero minutes makes the wait expire within the same poll.
            TestTill.Set("SilentMatchTtlMinutes", 0);
            Start(IntegrationMode.Silent);
            Poll(Arrived("r1", "9"));

            Assert.Equal(MatchState.Expired, _repo.GetReservation("r1").MatchState);
            _till.Till.OpenOrder(9);
            // Once expired, the booking is not linked by a later order on its table.
            Assert.Null(_repo.GetReservation("r1").SyrveOrderId);
        }

        [Fact]
        public void AMovedOrderStoresItsSortedTablesAndSendsThemOnce()
        {
            Start(IntegrationMode.Visible);
            var order = OpenLinked("r1", "7");
            // The count is taken after linking, so only rows caused by the move are examined.
            var before = Outbox(OutboxEventType.UpdateReservationTables).Count;

            _till.Till.MoveOrder(order, 9, 10);
            // Adding a product after the move must not queue a second tables event.
            _till.Till.AddProduct(order, "Tea", 2m);

            // Tables are stored sorted as strings, so "10" comes before "9"; the event sends them
            // comma-joined.
            Assert.Equal("[\"10\",\"9\"]", _repo.GetReservation("r1").SyrveTablesJson);
            var moved = Outbox(OutboxEventType.UpdateReservationTables).Skip(before).Single();
            Assert.Equal("r1", moved.ReservationId);
            Assert.Contains("\"table_numbers\":\"10,9\"", moved.PayloadJson);

            // With table sync off, a move still updates the stored tables but queues no event.
            TestTill.Set("SyncTablesToSevenRooms", false);
            _till.Till.MoveOrder(order, 11);
            Assert.Equal("[\"11\"]", _repo.GetReservation("r1").SyrveTablesJson);
            Assert.Equal(before + 1, Outbox(OutboxEventType.UpdateReservationTables).Count);
        }

        [Fact]
        public void ClosingALinkedOrderSendsItsBasketAtOnceReleasesTheLockAndCompletesWhenBothSettingsAreOn()
        {
            // The long debounce means the basket row below can only come from closing, which sends
            // it at once.
            TestTill.Set("BasketDebounceMs", 60000);
            TestTill.Set("ChangeReserveStatus", true);
            TestTill.Set("MakeLeft", true);
            Start(IntegrationMode.Visible);
            var order = OpenLinked("r1", "7");
            // The lock is set so the test can see that closing releases it.
            _repo.SetManualLock("r1", true);

            _till.Till.AddProduct(order, "Steak", 20m);
            _till.Till.CloseOrder(order);

            var basket = Outbox(OutboxEventType.UpdateBasket).Single();
            Assert.Equal("r1", basket.ReservationId);
            Assert.Contains("\"status\":\"CLOSED\"", basket.PayloadJson);
            Assert.Contains("\"name\":\"Steak\"", basket.PayloadJson);
            Assert.False(_repo.GetReservation("r1").ManualLock);
            // With both ChangeReserveStatus and MakeLeft on, closing a linked order queues a
            // COMPLETE status.
            var complete = Outbox(OutboxEventType.UpdateReservationStatus).Single();
            Assert.Equal("r1", complete.ReservationId);
            Assert.Contains("\"status\":\"COMPLETE\"", complete.PayloadJson);

            TestTill.Set("MakeLeft", false);
            // With MakeLeft off, the close still sends a basket but queues no second status event.
            _till.Till.CloseOrder(OpenLinked("r2", "3"));
            Assert.Equal(2, Outbox(OutboxEventType.UpdateBasket).Count);
            Assert.Single(Outbox(OutboxEventType.UpdateReservationStatus));
        }

        [Fact]
        public void DeletingALinkedOrderSendsOneVoidAndReleasesTheLock()
        {
            // With no debounce, baskets from opening are written before the count, so Skip(before)
            // leaves only what the delete adds.
            TestTill.Set("BasketDebounceMs", 0);
            Start(IntegrationMode.Visible);
            var order = OpenLinked("r1", "7");
            _repo.SetManualLock("r1", true);
            var before = Outbox(OutboxEventType.UpdateBasket).Count;

            _till.Till.DeleteOrder(order);

            var voided = Outbox(OutboxEventType.UpdateBasket).Skip(before).Single();
            Assert.Equal("r1", voided.ReservationId);
            Assert.Contains("\"status\":\"VOID\"", voided.PayloadJson);
            Assert.False(_repo.GetReservation("r1").ManualLock);

            // Unlinked baskets are off by default: an unlinked order's delete sends nothing.
            _till.Till.DeleteOrder(_till.Till.OpenOrder(4));
            Assert.Equal(before + 1, Outbox(OutboxEventType.UpdateBasket).Count);
        }

        [Fact]
        public void Mode3LinksTheBookingNearestItsStartTimeElseTheFirstToArrive()
        {
            Start(IntegrationMode.Silent);
            // rA started 180 minutes ago and rB starts in 20 minutes, so rB, being nearer to now,
            // is linked.
            Poll(StartingIn(Arrived("rA", "3"), -180), StartingIn(Arrived("rB", "3"), 20));
            Assert.Equal("rB", Linked(_till.Till.OpenOrder(3)));

            Poll(Arrived("rD", "4"));
            // The pause makes rD arrive strictly before rC. Neither has a start time, so the first
            // to arrive, rD, is linked.
            Thread.Sleep(20);
            Poll(Arrived("rC", "4"));
            Assert.Equal("rD", Linked(_till.Till.OpenOrder(4)));
        }

        [Fact]
        public void Mode3LinksNoBookingUnderAManualLockUntilTheLockEnds()
        {
            Start(IntegrationMode.Silent);
            Poll(Arrived("r1", "5"));

            _repo.SetManualLock("r1", true);
            // Each OpenOrder opens a new order on table 5. A lock with no end blocks the link, and
            // so does one ending in an hour; one that ended a minute ago no longer blocks it.
            Assert.Null(Linked(_till.Till.OpenOrder(5)));
            _repo.SetManualLock("r1", true, DateTime.UtcNow.AddHours(1).ToSortable());
            Assert.Null(Linked(_till.Till.OpenOrder(5)));
            _repo.SetManualLock("r1", true, DateTime.UtcNow.AddMinutes(-1).ToSortable());
            Assert.Equal("r1", Linked(_till.Till.OpenOrder(5)));
        }

        /// <summary>Serves one page of these reservations to the next poll and runs it.</summary>
        private void Poll(params Reservation[] reservations)
        {
            _api.Pages.Enqueue(new ReservationsData { Results = reservations.ToList() });
            _sync.Tick();
        }

        private IOrder OpenLinked(string id, params string[] tables)
        {
            Poll(Arrived(id, tables));
            // Picks the order whose external data holds this reservation id.
            return PluginContext.Operations.GetOrders(false, false).Single(o => Linked(o) == id);
        }

        private static string Linked(IOrder order) =>
            PluginContext.Operations.TryGetOrderExternalDataByKey(order, "SevenRoomsPlugin");

        private static Reservation StartingIn(Reservation r, int minutes)
        {
            // Built from local time, since Date and ArrivalTime are set as local date and time
            // strings.
            var start = DateTime.Now.AddMinutes(minutes);
            r.Date = start.ToString("yyyy-MM-dd");
            r.ArrivalTime = start.ToString("HH:mm:ss");
            return r;
        }

        private static List<DAL.Entities.OutboxEntity> Outbox(OutboxEventType? type = null)
        {
            using (var db = new PluginDbContext())
                return db.Outbox.Where(o => type == null || o.EventType == type).OrderBy(o => o.Id).ToList();
        }

        private sealed class Search
        {
            public string UpdatedSince, Cursor, FromDate, ToDate;
        }

        /// <summary>Serves queued pages; a null page stands for a failed request.</summary>
        private sealed class Api : ISevenRoomsClient
        {
            /// <summary>
            /// When the queue is empty, SearchReservations serves an empty page.
            /// </summary>
            public Queue<ReservationsData> Pages { get; } = new Queue<ReservationsData>();
            public List<Search> Searches { get; } = new List<Search>();
            public int SignIns { get; private set; }

            public void Authenticate() => SignIns++;

            public ReservationsResponse SearchReservations(string updatedSince, int limit = 400, string cursor = null, string fromDate = null, string toDate = null)
            {
                // Every call is recorded, including failed ones, before its page is taken.
                Searches.Add(new Search { UpdatedSince = updatedSince, Cursor = cursor, FromDate = fromDate, ToDate = toDate });
                var page = Pages.Count > 0 ? Pages.Dequeue() : new ReservationsData { Results = new List<Reservation>() };
                // A queued null becomes an API exception, as a failed request would be.
                if (page == null) throw new SevenRoomsApiException("API error: HTTP 503");
                return new ReservationsResponse { Status = 200, Data = page };
            }

            /// <summary>
            /// The remaining operations throw, so any unexpected call fails the test.
            /// </summary>
            public Reservation GetReservation(string reservationId) => throw new NotSupportedException();
            public void UpdateReservation(string reservationId, Dictionary<string, string> formFields) => throw new NotSupportedException();
            public void AddCheckNumber(string reservationId, string checkNumber) => throw new NotSupportedException();
            public void RemoveCheckNumber(string reservationId, string checkNumber) => throw new NotSupportedException();
            public void UpdateReservationStatus(string reservationId, string status) => throw new NotSupportedException();
            public void UpdateReservationTables(string reservationId, string tableNumbers) => throw new NotSupportedException();
            public void UpdateBasket(BasketUpdatePayload payload) => throw new NotSupportedException();
        }
    }
}
