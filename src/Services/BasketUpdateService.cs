/*
 * Buffers basket updates per check key and turns them into outbox entries through the repository,
 * using a one-shot timer per check to merge rapid changes into one send. Send stores the newest
 * basket and reservation id in two dictionaries and arms or re-arms that check's timer. When the
 * timer fires, FlushBasket removes the pending pair and enqueues it; with a delay of zero or less
 * it runs at once instead. Closed and voided baskets skip the buffer, and a void also makes Send
 * drop updates for that key for ten seconds. Reservation check numbers, tables and status are
 * serialized and enqueued directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.Enums;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;
using SyrveSevenRooms.Services.Cfg;

namespace SyrveSevenRooms.Services
{
    internal sealed class BasketUpdateService : IBasketUpdateService
    {
        private readonly IRepository _repo;
        private readonly ILog _log;
        private readonly ISettingsService _settings;

        /// <summary>
        /// Check keys voided in the last ten seconds; only the keys are read, so the dictionary
        /// serves as a concurrent set. Both Send and FlushBasket consult it so that no ordinary
        /// basket follows a VOID.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _voidedChecks = new ConcurrentDictionary<string, byte>();
        private readonly ConcurrentDictionary<string, Timer> _debounceTimers
            = new ConcurrentDictionary<string, Timer>();
        private readonly ConcurrentDictionary<string, BasketUpdatePayload> _pendingBaskets
            = new ConcurrentDictionary<string, BasketUpdatePayload>();
        /// <summary>
        /// A null reservation id is stored here as an empty string, and FlushBasket turns it back
        /// into null.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _pendingReservationIds
            = new ConcurrentDictionary<string, string>();

        public BasketUpdateService(IRepository repo, ILog log, ISettingsService settings)
        {
            _repo = repo;
            _log = log;
            _settings = settings;
        }

        public void Send(string checkKey, BasketUpdatePayload basket, string? reservationId)
        {
            // Any update for a recently voided check is dropped, whatever its status.
            if (_voidedChecks.ContainsKey(checkKey))
                return;

            // A basket with no linked reservation is dropped unless settings allow unlinked
            // baskets.
            if (reservationId == null && !_settings.SendUnlinkedBaskets)
                return;

            // A closed basket is final and skips the debounce. Cancelling the timer and dropping the
            // pending basket keep an older debounced basket from being sent after the final one.
            if (basket.Status == "CLOSED")
            {
                CancelDebounceTimer(checkKey);
                _pendingBaskets.TryRemove(checkKey, out _);
                _pendingReservationIds.TryRemove(checkKey, out _);
                EnqueueBasketUpdate(reservationId, basket);
                return;
            }

            // Each call overwrites the previous pending basket, so only the newest basket per
            // check survives the debounce.
            _pendingBaskets[checkKey] = basket;
            _pendingReservationIds[checkKey] = reservationId ?? string.Empty;

            int delayMs = _settings.BasketDebounceMs;
            // A delay of zero or less turns debouncing off, and the basket is flushed immediately.
            if (delayMs <= 0)
            {
                FlushBasket(checkKey);
                return;
            }

            if (_debounceTimers.TryGetValue(checkKey, out var existing))
            {
                // Re-arming pushes the send back by the full delay from this call. For example,
                // with 500 ms and updates at 0, 300 and 600 ms, a single basket (the last one) is
                // sent at about 1100 ms. Timeout.Infinite as the period makes the timer fire only
                // once.
                existing.Change(delayMs, Timeout.Infinite);
                if (_settings.ExtendedLogs)
                    PluginLog.DebugInfo(_log, $"[VERBOSE] Debounce reset for check {checkKey} ({delayMs}ms)");
            }
            else
            {
                // The check key is the timer state, which is how OnDebounceElapsed knows which
                // check to flush.
                var t = new Timer(OnDebounceElapsed, checkKey, delayMs, Timeout.Infinite);
                _debounceTimers[checkKey] = t;
                if (_settings.ExtendedLogs)
                    PluginLog.DebugInfo(_log, $"[VERBOSE] Debounce started for check {checkKey} ({delayMs}ms)");
            }
        }

        public void SendVoid(string checkKey, BasketUpdatePayload basket, string? reservationId)
        {
            // The flag is set before anything else, so a timer flush or Send running at the same
            // moment sees it and discards its basket instead of sending it after the VOID.
            _voidedChecks.TryAdd(checkKey, 0);

            CancelDebounceTimer(checkKey);
            _pendingBaskets.TryRemove(checkKey, out _);
            _pendingReservationIds.TryRemove(checkKey, out _);

            // The VOID basket goes straight to the outbox even when the reservation id is null,
            // regardless of SendUnlinkedBaskets.
            EnqueueBasketUpdate(reservationId, basket);

            PluginLog.DebugInfo(_log,
                $"Check {checkKey} voided, sent VOID basket" +
                (reservationId != null ? $" for reservation {reservationId}" : ""));

            // After 10 seconds the key is released so the check can be sent again; nothing waits
            // on this.
            Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(t => _voidedChecks.TryRemove(checkKey, out _));
        }

        public void FlushAll()
        {
            // Iterates over a snapshot because FlushBasket removes entries from the dictionary. A
            // failing check is logged and skipped so the rest are still flushed.
            foreach (var checkKey in new List<string>(_pendingBaskets.Keys))
            {
                try { FlushBasket(checkKey); }
                catch (Exception ex) { PluginLog.DebugWarn(_log, $"Flush error for check {checkKey}: {ex.Message}"); }
            }

            // Disposal errors are swallowed so the dictionary is always cleared afterwards.
            foreach (var kvp in _debounceTimers)
            {
                try { kvp.Value.Dispose(); } catch { }
            }
            _debounceTimers.Clear();
        }

        /// <summary>
        /// Runs on a timer thread, so a failed flush is caught and logged there instead of escaping
        /// the callback.
        /// </summary>
        private void OnDebounceElapsed(object? state)
        {
            var checkKey = (string?)state;

            try
            {
                FlushBasket(checkKey!);
            }
            catch (Exception ex)
            {
                PluginLog.DebugWarn(_log, $"Debounce flush error for check {checkKey}: {ex.Message}");
            }
        }

        private void FlushBasket(string checkKey)
        {
            // Removing the timer first stops it from firing again for a basket that is already
            // being sent. When called from the timer callback, this disposes the timer that just
            // fired.
            CancelDebounceTimer(checkKey);

            // For a voided check, pending data is thrown away without being enqueued.
            if (_voidedChecks.ContainsKey(checkKey))
            {
                _pendingBaskets.TryRemove(checkKey, out _);
                _pendingReservationIds.TryRemove(checkKey, out _);
                return;
            }

            // TryRemove makes the send happen only once. If a timer flush and a direct flush race,
            // only the one that removes the basket enqueues it.
            if (_pendingBaskets.TryRemove(checkKey, out var basket))
            {
                _pendingReservationIds.TryRemove(checkKey, out var reservationId);
                var resolvedReservationId = string.IsNullOrEmpty(reservationId) ? null : reservationId;
                EnqueueBasketUpdate(resolvedReservationId, basket);
            }
        }

        private void CancelDebounceTimer(string checkKey)
        {
            if (_debounceTimers.TryRemove(checkKey, out var timer))
                timer.Dispose();
        }

        public void EnqueueAddCheckNumber(string reservationId, string checkNumber)
        {
            // The add is skipped when the check number already appears in the reservation's stored
            // synced list. JSON that cannot be parsed is logged and treated as an empty list, so
            // the add is still enqueued.
            var entity = _repo.GetReservation(reservationId);
            if (entity != null && !string.IsNullOrEmpty(entity.SyncedCheckNumbersJson))
            {
                List<string>? syncedNumbers;
                try
                {
                    syncedNumbers = JsonConvert.DeserializeObject<List<string>>(entity.SyncedCheckNumbersJson);
                }
                catch (JsonException ex)
                {
                    PluginLog.DebugWarn(_log,
                        $"Failed to parse synced_check_numbers_json for reservation {reservationId}: {ex.Message}");
                    syncedNumbers = null;
                }

                if (syncedNumbers != null && syncedNumbers.Contains(checkNumber))
                {
                    PluginLog.DebugInfo(_log,
                        $"Skipping add_check_numbers for reservation {reservationId}, check {checkNumber} (already synced)");
                    return;
                }
            }

            var payload = new Outbox.CheckNumberPayload { ReservationId = reservationId, CheckNumber = checkNumber };
            var json = JsonConvert.SerializeObject(payload);

            _repo.EnqueueOutbox(OutboxEventType.UpdateReservationAddCheck, reservationId, checkNumber, json);

            PluginLog.DebugInfo(_log,
                $"Enqueued add_check_numbers for reservation {reservationId}, check {checkNumber}");
        }

        /// <summary>
        /// Unlike the add, a removal is enqueued without checking the synced list.
        /// </summary>
        public void EnqueueRemoveCheckNumber(string reservationId, string checkNumber)
        {
            var payload = new Outbox.CheckNumberPayload { ReservationId = reservationId, CheckNumber = checkNumber };
            var json = JsonConvert.SerializeObject(payload);

            _repo.EnqueueOutbox(OutboxEventType.UpdateReservationRemoveCheck, reservationId, checkNumber, json);

            PluginLog.DebugInfo(_log,
                $"Enqueued remove_check_numbers for reservation {reservationId}, check {checkNumber}");
        }

        /// <summary>
        /// Called by the CLOSED path in Send, by SendVoid and by FlushBasket. It serializes the
        /// whole basket and passes its CheckNumber along with the reservation id, which may be
        /// null.
        /// </summary>
        public void EnqueueBasketUpdate(string? reservationId, BasketUpdatePayload basket)
        {
            var json = JsonConvert.SerializeObject(basket);
            _repo.EnqueueOutbox(OutboxEventType.UpdateBasket, reservationId, basket.CheckNumber, json);
        }

        public void EnqueueTableUpdate(string reservationId, List<string> tableNumbers)
        {
            // Table numbers are joined with commas, so ["4","5"] becomes "4,5" and an empty list
            // becomes an empty string.
            var payload = new Outbox.TableUpdatePayload
            {
                ReservationId = reservationId,
                TableNumbers = string.Join(",", tableNumbers)
            };
            var json = JsonConvert.SerializeObject(payload);

            _repo.EnqueueOutbox(OutboxEventType.UpdateReservationTables, reservationId, null, json);

            PluginLog.DebugInfo(_log,
                $"Enqueued table update for reservation {reservationId}, tables: {string.Join(",", tableNumbers)}");
        }

        public void EnqueueStatusUpdate(string reservationId, string status)
        {
            var payload = new Outbox.StatusUpdatePayload { ReservationId = reservationId, Status = status };
            var json = JsonConvert.SerializeObject(payload);

            _repo.EnqueueOutbox(OutboxEventType.UpdateReservationStatus, reservationId, null, json);
        }
    }
}
