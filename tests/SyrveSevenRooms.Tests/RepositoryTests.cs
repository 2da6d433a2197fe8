/*
 * Exercises Repository against the test database. It covers reservation upserts, links to till
 * orders, match states, table waits, synced check numbers, sync checkpoints and the outbox. Each
 * test builds a fresh TestTill and Repository, so rows never carry over between tests. The
 * Reservation helper fixes party size, prepayment, VIP flag and tables, so an update can be
 * checked for which columns it keeps.
 */
using System.Linq;
using SyrveSevenRooms.DAL;
using SyrveSevenRooms.DAL.Entities;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.Enums;
using Xunit;

namespace SyrveSevenRooms.Tests
{
    public sealed class RepositoryTests : System.IDisposable
    {
        private readonly TestTill _till = new TestTill();
        private readonly Repository _repo = new Repository();

        public void Dispose() => _till.Dispose();

        /// <summary>
        /// Only the id, the reference, the guest name and the start time vary, so later reads
        /// compare against known values.
        /// </summary>
        private static ReservationEntity Reservation(string id, string reference = null, string guest = null, string start = null)
        {
            return new ReservationEntity
            {
                Id = id, SrStatus = "BOOKED", ReferenceCode = reference, GuestName = guest, SrStartTimeUtc = start,
                PartySize = 4, PrepaymentAmount = 12.5m, IsVip = true, TablesJson = "[\"5\"]"
            };
        }

        [Fact]
        public void InsertStoresAllAndUpdateKeepsLinksStateLocksAndSyncedChecks()
        {
            _repo.UpsertReservation(Reservation("r1", "ABC", "Ann"));
            var stored = _repo.GetReservation("r1");
            Assert.Equal(4, stored.PartySize);
            Assert.Equal(12.5m, stored.PrepaymentAmount);
            Assert.True(stored.IsVip);
            // A fresh insert starts with no match state.
            Assert.Equal(MatchState.None, stored.MatchState);

            // The link, the lock and a synced check are each written by their own method, and the
            // next upsert must leave all three alone.
            _repo.UpdateReservationLink("r1", "order-1", "7", MatchState.Matched, "2026-01-01T10:00:00.000Z");
            _repo.SetManualLock("r1", true, "2026-01-01T12:00:00.000Z");
            _repo.AddSyncedCheckNumber("r1", "7");

            var update = Reservation("r1", "ABC", "Ann Lee");
            update.SrStatus = "ARRIVED";
            // A null PartySize in the update keeps the stored 4, as asserted below. Non-null
            // fields such as status and guest name are replaced.
            update.PartySize = null;
            _repo.UpsertReservation(update);

            var after = _repo.GetReservation("r1");
            Assert.Equal("ARRIVED", after.SrStatus);
            Assert.Equal("Ann Lee", after.GuestName);
            Assert.Equal(4, after.PartySize);
            Assert.Equal("order-1", after.SyrveOrderId);
            Assert.Equal("7", after.SyrveCheckNumber);
            Assert.Equal(MatchState.Matched, after.MatchState);
            Assert.True(after.ManualLock);
            Assert.Equal("[\"7\"]", after.SyncedCheckNumbersJson);
            // The link makes the row findable both by order id and by check number.
            Assert.Equal("r1", _repo.GetReservationByOrderId("order-1").ReservationId);
            Assert.Equal("r1", _repo.GetReservationByCheckNumber("7").ReservationId);
        }

        [Fact]
        public void ADatabaseMadeByAnEarlierStartOpensAgain()
        {
            _repo.UpsertReservation(Reservation("r1"));
            // Another spelling of the same file, so that EF migrates it again as a new start does.
            var file = System.IO.Path.Combine(_till.Directory, "SyrveSevenRooms", ".", "sevenrooms.sdf");
            // The factory overload gives this Repository its own context and connection string.
            // Reading back party size 4 shows the earlier row survived the reopen.
            var reopened = new Repository(() => new PluginDbContext("Data Source=" + file));

            Assert.Equal(4, reopened.GetReservation("r1").PartySize);
        }

        [Fact]
        public void SearchByReferenceCodeIsCaseInsensitiveNewestFirstAndLimited()
        {
            _repo.UpsertReservation(Reservation("r1", "XYZ-1", "Bob", "2026-01-01T10:00:00.000Z"));
            _repo.UpsertReservation(Reservation("r2", null, "Roxy", "2026-01-03T10:00:00.000Z"));
            var byClientRef = Reservation("r3", null, null, "2026-01-02T10:00:00.000Z");
            byClientRef.ClientReferenceCode = "client-xy";
            _repo.UpsertReservation(byClientRef);
            _repo.UpsertReservation(Reservation("r4", "OTHER", "Zed", "2026-01-04T10:00:00.000Z"));

            // "xY" matches regardless of case: r1 through ReferenceCode, r3 through
            // ClientReferenceCode, and r2 through its guest name; r4 matches nothing. Results run
            // latest start first, so r2, then r3, then r1.
            Assert.Equal(new[] { "r2", "r3", "r1" }, _repo.SearchByReferenceCode("xY").Select(r => r.ReservationId));
            // A limit of 2 keeps only the two latest starts.
            Assert.Equal(new[] { "r2", "r3" }, _repo.SearchByReferenceCode("XY", 2).Select(r => r.ReservationId));
            Assert.Equal("r1", _repo.FindByReferenceCode("XYZ-1").ReservationId);
        }

        [Fact]
        public void WaitingByTableReturnsOnlyWaitingReservationsAndExpiryIsPastDue()
        {
            _repo.UpsertReservation(Reservation("wait"));
            _repo.UpsertReservation(Reservation("matched"));
            _repo.UpsertReservation(Reservation("late"));
            // The last argument is the wait's expiry: "wait" gets a far-future one and "late" an
            // already past one.
            _repo.UpdateMatchState("wait", MatchState.WaitingTableOpen, null, "2999-01-01T00:00:00.000Z");
            _repo.UpdateMatchState("late", MatchState.WaitingTableOpen, null, "2000-01-01T00:00:00.000Z");
            _repo.UpdateMatchState("matched", MatchState.Matched);
            _repo.InsertTableWait("wait", "5");
            // The duplicate wait row still yields "wait" only once.
            _repo.InsertTableWait("wait", "5");
            // "matched" has a wait on table 5 but is left out because its state is not
            // WaitingTableOpen.
            _repo.InsertTableWait("matched", "5");
            _repo.InsertTableWait("late", "6");

            Assert.Equal(new[] { "wait" }, _repo.GetWaitingReservationsByTable("5").Select(r => r.ReservationId));
            // Only "late" is both waiting and past its expiry.
            Assert.Equal(new[] { "late" }, _repo.GetExpiredWaitingReservations().Select(r => r.ReservationId));
        }

        [Fact]
        public void SyncedCheckNumbersStayUniqueAndSurviveMalformedJson()
        {
            _repo.UpsertReservation(Reservation("r1"));
            _repo.AddSyncedCheckNumber("r1", "1");
            // A second add of "1" is ignored, and the list keeps insertion order.
            _repo.AddSyncedCheckNumber("r1", "1");
            _repo.AddSyncedCheckNumber("r1", "2");
            Assert.Equal("[\"1\",\"2\"]", _repo.GetReservation("r1").SyncedCheckNumbersJson);
            _repo.RemoveSyncedCheckNumber("r1", "1");
            Assert.Equal("[\"2\"]", _repo.GetReservation("r1").SyncedCheckNumbersJson);

            var broken = Reservation("r2");
            // A stored list that is not valid JSON is treated as empty, so adding "9" yields a
            // one-element list instead of an error.
            broken.SyncedCheckNumbersJson = "{not json";
            _repo.UpsertReservation(broken);
            _repo.AddSyncedCheckNumber("r2", "9");
            Assert.Equal("[\"9\"]", _repo.GetReservation("r2").SyncedCheckNumbersJson);
        }

        [Fact]
        public void CheckpointKeepsLastSyncTimeWhenGivenNull()
        {
            Assert.Null(_repo.GetLastSyncTime("g", "v"));
            // Checkpoints are keyed by the first two arguments. The rest are the last sync time,
            // the in-progress cursor and an error text.
            _repo.UpsertCheckpoint("g", "v", "2026-01-01T00:00:00.000Z", null, null);
            // A null last sync time keeps the earlier value, while the cursor is replaced.
            _repo.UpsertCheckpoint("g", "v", null, "cursor-2", "boom");

            Assert.Equal("2026-01-01T00:00:00.000Z", _repo.GetLastSyncTime("g", "v"));
            Assert.Equal("cursor-2", _repo.GetInProgressCursor("g", "v"));
            // The same first key paired with another second key has no checkpoint.
            Assert.Null(_repo.GetLastSyncTime("g", "other"));
        }

        [Fact]
        public void DeleteReservationRemovesItsTableWaits()
        {
            _repo.UpsertReservation(Reservation("r1"));
            _repo.UpdateMatchState("r1", MatchState.WaitingTableOpen);
            _repo.InsertTableWait("r1", "3");
            // Deleting must also drop the reservation's table waits. Recreating r1 as waiting
            // below shows that no stale wait on table 3 comes back.
            _repo.DeleteReservation("r1");

            Assert.Null(_repo.GetReservation("r1"));
            _repo.UpsertReservation(Reservation("r1"));
            _repo.UpdateMatchState("r1", MatchState.WaitingTableOpen);
            Assert.Empty(_repo.GetWaitingReservationsByTable("3"));
        }

        [Fact]
        public void OutboxComesBackOldestFirstLimitedAndOnlyWhenDue()
        {
            _repo.EnqueueOutbox(OutboxEventType.UpdateBasket, "r1", "1", "{}");
            _repo.EnqueueOutbox(OutboxEventType.UpdateBasket, "r1", "2", "{}");
            _repo.EnqueueOutbox(OutboxEventType.UpdateBasket, "r1", "3", "{}");

            // The limit returns the two oldest rows in Id order.
            var first = _repo.GetPendingOutboxItems(2);
            Assert.Equal(new[] { "1", "2" }, first.Select(o => o.CheckNumber));
            Assert.True(first[0].Id < first[1].Id);

            // The failed item stays Pending but is not due until a far-future time, and the sent
            // one leaves the pending set, so only "3" remains.
            _repo.MarkOutboxFailed(first[0].Id, 1, "2999-01-01T00:00:00.000Z", "later", OutboxStatus.Pending);
            _repo.MarkOutboxSent(first[1].Id);
            Assert.Equal(new[] { "3" }, _repo.GetPendingOutboxItems().Select(o => o.CheckNumber));
        }
    }
}
