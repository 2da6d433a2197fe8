/*
 * Decides how a reservation status change affects linking the reservation to an order, and in
 * silent mode picks which waiting reservation a newly opened table belongs to. DecideTransition
 * maps the stored reservation and the incoming status to a decision: cancel, clear a table wait,
 * open an order now in visible mode, or wait for an order on given tables until a TTL runs out.
 * TryMatchForTable later reads that table's waiting reservations, ignores those under an active
 * manual lock, and breaks ties by start time, then by first arrival. ExpireWaitingReservations and
 * the failed-ambiguity path write end states back through the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.DAL.Entities;
using SyrveSevenRooms.Enums;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.Services.Cfg;

namespace SyrveSevenRooms.Services
{
    internal sealed class MatchingEngine : IMatchingEngine
    {
        /// <summary>
        /// These statuses are compared case-insensitively and checked before the arrived set, so a
        /// status that appears in both sets counts as cancelled.
        /// </summary>
        private static readonly HashSet<string> CancelledStatuses =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "CANCELED", "NO_SHOW"
            };

        private readonly HashSet<string> _arrivedStatuses;
        private readonly ISettingsService _settings;
        private readonly IRepository _repo;
        private readonly ILog _log;

        public MatchingEngine(ISettingsService settings, IRepository repo, ILog log)
        {
            _settings = settings;
            _repo = repo;
            _log = log;
            // Arrived statuses are copied into the set once, at construction, so later changes to
            // settings are not seen here.
            _arrivedStatuses = new HashSet<string>(settings.ReservationArrivedStatuses, StringComparer.OrdinalIgnoreCase);
        }

        public StatusTransitionDecision DecideTransition(ReservationEntity? existing, string newStatus, List<string>? tableNumbers)
        {
            if (existing == null)
                return StatusTransitionDecision.NoAction;

            if (CancelledStatuses.Contains(newStatus))
                return StatusTransitionDecision.Cancelled;

            // A non-arrival status only clears a pending table wait; in every other state it does
            // nothing.
            if (!_arrivedStatuses.Contains(newStatus))
            {
                if (existing.MatchState == MatchState.WaitingTableOpen)
                    return StatusTransitionDecision.ClearWait;
                return StatusTransitionDecision.NoAction;
            }

            // A repeated arrival status does not restart the wait or reset the first-arrival time.
            if (existing.MatchState == MatchState.Matched || existing.MatchState == MatchState.WaitingTableOpen)
                return StatusTransitionDecision.NoAction;

            // An order id without a Matched or WaitingTableOpen state is logged and left alone
            // rather than linked again.
            if (!string.IsNullOrEmpty(existing.SyrveOrderId))
            {
                PluginLog.DebugWarn(_log,
                    $"Reservation {existing.ReservationId} has SyrveOrderId={existing.SyrveOrderId} " +
                    $"but MatchState={existing.MatchState}, skipping auto-link");
                return StatusTransitionDecision.NoAction;
            }

            var resolvedTables = ResolveTableNumbers(tableNumbers);
            var utcNow = DateTime.UtcNow;
            var firstArrivedAt = utcNow.ToSortable();

            if (_settings.Mode == IntegrationMode.Visible)
                return StatusTransitionDecision.OpenOrder(resolvedTables, firstArrivedAt);

            // For example, with a TTL of 30 minutes at 12:00 UTC, the wait expires at 12:30 UTC;
            // both times are stored through ToSortable.
            var expiresAt = utcNow.AddMinutes(_settings.SilentMatchTtlMinutes).ToSortable();
            return StatusTransitionDecision.WaitForOrderOn(resolvedTables, firstArrivedAt, expiresAt);
        }

        public ReservationEntity? TryMatchForTable(string tableNumber)
        {
            // Only silent mode matches tables to reservations; every other mode returns null.
            if (_settings.Mode != IntegrationMode.Silent)
                return null;

            var waiting = _repo.GetWaitingReservationsByTable(tableNumber);
            var utcNow = DateTime.UtcNow;

            // Reservations under an active manual lock are removed before counting, so a locked
            // reservation never causes ambiguity.
            var nonLocked = waiting.Where(r => !IsManualLockActive(r, utcNow)).ToList();

            if (nonLocked.Count == 0)
            {
                PluginLog.DebugInfo(_log, "Mode 3: No waiting reservation for table " + tableNumber);
                return null;
            }

            if (nonLocked.Count == 1)
                return nonLocked[0];

            return ResolveAmbiguity(tableNumber, nonLocked);
        }

        private ReservationEntity? ResolveAmbiguity(string tableNumber, List<ReservationEntity> candidates)
        {
            // Candidates whose start time parses win, and the nearest to now in either direction
            // is chosen. At 19:10, a 19:00 start (600 s away) beats a 19:30 start (1200 s away).
            var now = DateTime.Now;

            var withSrTime = candidates
                .Select(r => new { Reservation = r, HasTime = DateTime.TryParse(r.SrStartTimeUtc, out var t), Time = t })
                .Where(x => x.HasTime)
                .ToList();

            if (withSrTime.Count > 0)
            {
                var closest = withSrTime.OrderBy(x => Math.Abs((x.Time - now).TotalSeconds)).First();
                PluginLog.DebugInfo(_log,
                    $"Mode 3: Resolved ambiguity for table {tableNumber} by sr_start_time_utc, " +
                    $"picked {closest.Reservation.ReservationId}");
                return closest.Reservation;
            }

            var withArrived = candidates
                .Where(r => !string.IsNullOrEmpty(r.FirstArrivedAtUtc))
                .ToList();

            if (withArrived.Count > 0)
            {
                // Arrival values are ordered as text and the lowest is taken.
                var oldest = withArrived.OrderBy(r => r.FirstArrivedAtUtc!).First();
                PluginLog.DebugInfo(_log,
                    $"Mode 3: Resolved ambiguity for table {tableNumber} by first_arrived_at_utc, " +
                    $"picked {oldest.ReservationId}");
                return oldest;
            }

            // When no candidate has a usable time, every candidate is marked FailedAmbiguous, its
            // table wait is cleared, and null is returned.
            PluginLog.DebugWarn(_log,
                $"Mode 3: FAILED_AMBIGUOUS for table {tableNumber} ({candidates.Count} candidates, no resolvable times)");

            foreach (var c in candidates)
            {
                _repo.UpdateMatchState(c.ReservationId, MatchState.FailedAmbiguous, null, null);
                _repo.ClearTableWait(c.ReservationId);
            }

            return null;
        }

        public void ExpireWaitingReservations()
        {
            // The repository chooses which waiting reservations count as expired; each one is set
            // to Expired and its table wait is cleared.
            var expired = _repo.GetExpiredWaitingReservations();
            foreach (var r in expired)
            {
                _repo.UpdateMatchState(r.ReservationId, MatchState.Expired, null, null);
                _repo.ClearTableWait(r.ReservationId);
                PluginLog.DebugInfo(_log, $"Reservation {r.ReservationId} expired (TTL reached)");
            }
        }

        /// <summary>
        /// A lock with no end time, or with an end time that cannot be parsed, counts as active. A
        /// parsed end time is compared in UTC.
        /// </summary>
        private static bool IsManualLockActive(ReservationEntity r, DateTime utcNow)
        {
            if (!r.ManualLock)
                return false;
            if (string.IsNullOrEmpty(r.ManualLockUntilUtc))
                return true;
            if (DateTimeOffset.TryParse(r.ManualLockUntilUtc, out var lockUntil))
                return lockUntil.UtcDateTime > utcNow;
            return true;
        }

        private List<string> ResolveTableNumbers(List<string>? tableNumbers)
        {
            // A null or empty list falls back to one configured default table.
            if (tableNumbers == null || tableNumbers.Count == 0)
                return new List<string> { _settings.DefaultTableNumber };
            return tableNumbers;
        }
    }
}
