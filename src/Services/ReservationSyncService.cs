/*
 * Keeps the local reservation table in step with the booking service and turns status changes into
 * till actions. StartAsync launches a background loop. On each tick the loop signs in once, pages
 * through reservations changed since the last checkpoint, and then lets the matching engine expire
 * stale waits. Each fetched reservation is upserted, read back and passed to DecideTransition. The
 * decision either opens and links an order, records a wait on the reservation's tables, or
 * withdraws a wait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Resto.Front.Api;
using SyrveSevenRooms.DAL.Entities;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.Enums;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.Services.Cfg;
using SyrveSevenRooms.SevenRoomsApi;
using SyrveSevenRooms.SevenRoomsApi.DTO.Reservations;

namespace SyrveSevenRooms.Services
{
    /// <summary>
    /// Background service that polls the reservation API, stores what changed and acts on each
    /// reservation's new status: opens a till order (Visible mode) or waits for one on its tables.
    /// </summary>
    internal sealed class ReservationSyncService : IHostedService
    {
        private readonly ISettingsService _settings;
        private readonly ISevenRoomsClient _api;
        private readonly IRepository _repo;
        private readonly IMatchingEngine _matcher;
        private readonly ISyrveOrderCreator _orderCreator;
        private readonly IBasketUpdateService _basketService;
        private readonly ILog _log;
        /// <summary>
        /// Linked to the host's token in StartAsync, so either the host or StopAsync can end the
        /// loop.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set after the first successful sign-in; the client signs in again by itself on a 401.
        /// </summary>
        private bool _authenticated;

        private const int PageSize = 400;

        public ReservationSyncService(ISettingsService settings, ISevenRoomsClient api, IRepository repo,
            IMatchingEngine matcher, ISyrveOrderCreator orderCreator, IBasketUpdateService basketService, ILog log)
        {
            _settings = settings;
            _api = api;
            _repo = repo;
            _matcher = matcher;
            _orderCreator = orderCreator;
            _basketService = basketService;
            _log = log;
        }

        public Task StartAsync(CancellationToken ct)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Started without awaiting, so the host's start is not held up; the loop catches its
            // own exceptions, so none reach this discarded task.
            _ = RunLoopAsync(_cts.Token);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken ct)
        {
            // Cancelling ends the loop at its next delay. A tick already running is not
            // interrupted, because Tick takes no token, and StopAsync returns without waiting for
            // it.
            _cts?.Cancel();
            return Task.CompletedTask;
        }

        private async Task RunLoopAsync(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // A failed sign-in is logged here and tried again on the next tick.
                        Tick();
                    }
                    catch (Exception ex)
                    {
                        _log.DebugError("Reservation sync error", ex);
                    }

                    // Waits the polling interval after every tick, failed or not; the default is
                    // 60 seconds. Cancellation throws OperationCanceledException here, which ends
                    // the loop quietly.
                    await Task.Delay(TimeSpan.FromSeconds(_settings.PollingIntervalSec), ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        internal void Tick()
        {
            if (!_authenticated)
            {
                _api.Authenticate();
                _authenticated = true;
            }

            SyncReservations();
            // Runs after every sync, even a failed one, because SyncReservations catches its own
            // errors.
            _matcher.ExpireWaitingReservations();
        }

        /// <summary>
        /// Pages through the reservations changed since the last sync. The cursor is saved after
        /// each page, so a failed sync resumes where it stopped on the next tick.
        /// </summary>
        private void SyncReservations()
        {
            var groupId = _settings.VenueGroupId;
            var venueId = _settings.VenueId;
            // Taken before the first request, so anything changed while the pages are fetched
            // falls after the stored sync time and is fetched again on the next tick.
            var syncStart = DateTimeExtension.NowUtc();

            var lastSync = _repo.GetLastSyncTime(groupId, venueId);
            // Null on the first sync means no updated-since filter; otherwise a stored 10:00:00
            // with a 120 s overlap gives 09:58:00.
            var updatedSince = lastSync == null
                ? null
                : DateTime.Parse(lastSync, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal)
                    .AddSeconds(-_settings.UpdatedSinceOverlapSec).ToSortable();
            // DateTime.Today is the local date, and both ends are sent as yyyy-MM-dd.
            var fromDate = DateTime.Today.AddDays(-_settings.ReservesCheckDaysAheadAgo).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var toDate = DateTime.Today.AddDays(_settings.ReservesCheckDaysAheadAgo).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A cursor left by an interrupted run resumes paging there, while updatedSince still
            // comes from the last completed sync.
            var cursor = _repo.GetInProgressCursor(groupId, venueId);

            try
            {
                do
                {
                    var page = _api.SearchReservations(updatedSince, PageSize, cursor, fromDate, toDate);
                    foreach (var reservation in page?.Data?.Results ?? new List<Reservation>())
                        ApplyReservation(reservation);

                    // The cursor is saved only after the whole page has been applied and is sent
                    // with no sync time, so a failure resumes at the first page whose cursor was
                    // not yet saved.
                    cursor = page?.Data?.Cursor;
                    if (!string.IsNullOrEmpty(cursor))
                        _repo.UpsertCheckpoint(groupId, venueId, null, cursor, null);
                }
                while (!string.IsNullOrEmpty(cursor));

                // Only a run that throws nothing clears the cursor and moves the last sync time to
                // syncStart.
                _repo.UpsertCheckpoint(groupId, venueId, syncStart, null, null);
            }
            catch (Exception ex)
            {
                // If SearchReservations throws, cursor still holds the page being requested, so
                // the next tick asks for that page again.
                _repo.UpsertCheckpoint(groupId, venueId, null, cursor, ex.Message);
                _log.DebugError("Reservation sync failed, resuming from the saved cursor next time", ex);
            }
        }

        /// <summary>
        /// A failure here is logged and does not stop the other reservations of the page.
        /// </summary>
        private void ApplyReservation(Reservation reservation)
        {
            try
            {
                // Upsert first and then read back, so the decision sees the stored link and match
                // state as well as the fresh data.
                _repo.UpsertReservation(ToEntity(reservation));
                var stored = _repo.GetReservation(reservation.Id);
                var decision = _matcher.DecideTransition(stored, reservation.Status, reservation.TableNumbers);

                // NoAction has no case below and leaves the reservation as it is stored.
                switch (decision.Kind)
                {
                    case TransitionKind.OpenOrder:
                        OpenOrder(stored, decision);
                        break;

                    case TransitionKind.WaitForOrderOn:
                        // Records the wait with the decision's arrival and expiry times, then adds
                        // one wait row per table.
                        _repo.UpdateMatchState(stored.ReservationId, MatchState.WaitingTableOpen,
                            decision.FirstArrivedAt, decision.ExpiresAt);
                        foreach (var table in decision.Tables)
                            _repo.InsertTableWait(stored.ReservationId, table);
                        _log.DebugInfo($"Reservation {stored.ReservationId} waits for an order on tables {string.Join(",", decision.Tables)}");
                        break;

                    case TransitionKind.ClearWait:
                    case TransitionKind.Cancelled:
                        // A matched reservation keeps its link; only a pending wait is withdrawn.
                        _repo.ClearTableWait(stored.ReservationId);
                        // Tests the state read back after the upsert; any other state is left
                        // unchanged.
                        if (stored.MatchState == MatchState.WaitingTableOpen)
                            _repo.UpdateMatchState(stored.ReservationId, MatchState.None);
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.DebugError($"Failed to apply reservation {reservation?.Id}", ex);
            }
        }

        private void OpenOrder(ReservationEntity reservation, StatusTransitionDecision decision)
        {
            // If CreateOrder throws, nothing is linked or queued, and ApplyReservation logs the
            // failure.
            var (orderId, checkNumber) = _orderCreator.CreateOrder(reservation.ReservationId, decision.Tables);
            _repo.UpdateReservationLink(reservation.ReservationId, orderId, checkNumber, MatchState.Matched, decision.FirstArrivedAt);
            _basketService.EnqueueAddCheckNumber(reservation.ReservationId, checkNumber);

            // Details records mode=2, the Visible mode, together with the tables the order was
            // opened on.
            _repo.LogAudit(new AuditEntry
            {
                Action = "AUTO_LINK",
                ReservationId = reservation.ReservationId,
                OrderNumber = orderId,
                CheckNumber = checkNumber,
                Details = "mode=2,tables=" + string.Join(",", decision.Tables),
                ReferenceCode = reservation.ReferenceCode
            });
        }

        private static ReservationEntity ToEntity(Reservation r)
        {
            // Interpolating null gives empty text. A first name of Ann alone therefore yields
            // "Ann" after Trim, and no names at all yield empty text, which is stored as null.
            var guestName = $"{r.FirstName} {r.LastName}".Trim();
            return new ReservationEntity
            {
                Id = r.Id,
                SrStatus = r.Status,
                SrUpdatedAtUtc = r.Updated,
                SrStartTimeUtc = r.Date != null && r.ArrivalTime != null ? r.Date + "T" + r.ArrivalTime : null,
                PartySize = r.MaxGuests,
                TablesJson = r.TableNumbers == null ? null : JsonConvert.SerializeObject(r.TableNumbers),
                PrimaryTableNumber = r.TableNumbers?.FirstOrDefault(),
                GuestName = guestName.Length > 0 ? guestName : null,
                GuestPhone = r.PhoneNumber,
                GuestEmail = r.Email,
                Notes = r.Notes,
                TagsJson = r.Tags == null ? null : JsonConvert.SerializeObject(r.Tags),
                ReferenceCode = r.ReferenceCode,
                ClientReferenceCode = r.ClientReferenceCode,
                IsVip = r.IsVip,
                SlotDatetimeUtc = r.RealDatetimeOfSlot,
                VenueSeatingAreaName = r.VenueSeatingAreaName,
                ArrivedGuests = r.ArrivedGuests,
                DurationMinutes = r.Duration,
                PrepaymentAmount = r.Prepayment,
                CheckNumbers = r.CheckNumbers == null ? null : JsonConvert.SerializeObject(r.CheckNumbers)
            };
        }
    }
}
