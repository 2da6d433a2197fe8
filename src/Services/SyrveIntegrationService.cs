/*
 * Hosted service that links Syrve front orders to reservations and forwards each order's basket to
 * the basket update service. On start it stores the configured PIN, records the IDs of orders
 * already present, then subscribes to order-changed and before-delete notifications. Each change
 * resolves the linked reservation, either from order external data or from the repository with a
 * write-back. It then records table changes, sends an OPEN or CLOSED basket, and on close releases
 * the manual lock. Deletion sends a VOID basket and marks the order so its later change events are
 * ignored. Stopping runs once, disposing subscriptions before flushing the basket service.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.Enums;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.Services.BasketItemMapping;
using SyrveSevenRooms.Services.Cfg;

namespace SyrveSevenRooms.Services
{
    internal sealed class SyrveIntegrationService : IHostedService, IDisposable
    {
        private readonly ISettingsService _settings;
        private readonly IRepository _repo;
        private readonly IMatchingEngine _matcher;
        private readonly IBasketUpdateService _basketService;
        private readonly ILog _log;
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Order IDs already seen, used as a set with an unused byte value; an order missing here
        /// with status New is the only kind that reaches Mode 3 matching.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _knownOrderIds = new ConcurrentDictionary<Guid, byte>();
        /// <summary>
        /// Once an order ID is added here during deletion, OnOrderChanged returns at once for it,
        /// so no OPEN or CLOSED basket follows the VOID.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _deletingOrderIds = new ConcurrentDictionary<Guid, byte>();
        /// <summary>
        /// 0 until the first stop; Interlocked.Exchange sets it to 1 so teardown runs only for the
        /// first caller, whether that is StopAsync or Dispose.
        /// </summary>
        private int _stopped;

        public SyrveIntegrationService(
            ISettingsService settings, IRepository repo,
            IMatchingEngine matcher, IBasketUpdateService basketService, ILog log)
        {
            _settings = settings;
            _repo = repo;
            _matcher = matcher;
            _basketService = basketService;
            _log = log;
        }

        public Task StartAsync(CancellationToken ct)
        {
            SyrveOperationServiceExtensions.SetPin(_settings.SyrveUserPin);

            // Pre-populate known order IDs to avoid Mode 3 matching existing old orders
            try
            {
                // If this load fails, the known set stays empty or partial, so older orders still
                // in status New can later be tried by Mode 3; startup continues and subscriptions
                // are still made.
                var existing = PluginContext.Operations.GetOrders(false, false);
                foreach (var o in existing)
                    _knownOrderIds.TryAdd(o.Id, 0);
            }
            catch (System.Runtime.Remoting.RemotingException ex)
            {
                _log.DebugWarn("Syrve connection lost while loading existing orders: " + ex.Message);
            }
            catch (Exception ex)
            {
                _log.DebugError("Failed to load existing orders", ex);
            }

            // Both subscriptions go into one composite so StopAsync can end them together with a
            // single Dispose.
            _subscriptions.Add(PluginContext.Notifications.OrderChanged
                .Subscribe(e => OnOrderChanged(e.Entity)));

            _subscriptions.Add(
                PluginContext.Notifications.BeforeDeleteOrder
                    .Subscribe(x => OnOrderDeleting(x.Item1)));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken ct)
        {
            if (Interlocked.Exchange(ref _stopped, 1) != 0)
                return Task.CompletedTask;

            // Subscriptions are disposed before the flush so no new notification starts a send
            // while pending items are flushed.
            _subscriptions.Dispose();
            _basketService.FlushAll();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Blocks on StopAsync, which completes synchronously; after an earlier StopAsync this call
        /// does nothing because of the _stopped flag.
        /// </summary>
        public void Dispose() => StopAsync(CancellationToken.None).GetAwaiter().GetResult();

        private void OnOrderChanged(IOrder order)
        {
            try
            {
                if (_settings.ExtendedLogs)
                    _log.DebugInfo($"[VERBOSE] OrderChanged: order={order.Number}, status={order.Status}, tables={order.Tables?.Count ?? 0}");

                // Skip orders being deleted (void sent from OnOrderDeleting already)
                if (_deletingOrderIds.ContainsKey(order.Id)) return;

                // Mode 3: Detect new orders created manually on a matching table
                if (!_knownOrderIds.ContainsKey(order.Id) && order.Status == OrderStatus.New)
                {
                    TryMode3Match(order);
                }

                // The reservation is looked up on every change event, so one event can cost an
                // external-data read, a repository query and possibly a write-back.
                var reservationId = GetLinkedReservationId(order);
                DetectTableChange(order, reservationId);
                // Every status other than Closed is reported as OPEN.
                var status = order.Status == OrderStatus.Closed ? "CLOSED" : "OPEN";
                // The basket is sent whether or not a reservation was found; an unlinked order
                // passes a null reservationId.
                _basketService.Send(
                    order.Number.ToString(),
                    BasketPayloadBuilder.Build(order, status),
                    reservationId);

                if (order.Status == OrderStatus.Closed)
                    HandleOrderClosed(order, reservationId);
            }
            catch (System.Runtime.Remoting.RemotingException ex)
            {
                _log.DebugWarn("Syrve connection lost in OnOrderChanged: " + ex.Message);
            }
            catch (Exception ex)
            { _log.DebugError("OnOrderChanged error", ex); }
        }

        private void TryMode3Match(IOrder order)
        {
            // Marked as known before any check, so an order with no table or no match is never
            // tried again.
            _knownOrderIds.TryAdd(order.Id, 0);

            // Only the first table in the order's list is used for matching.
            var table = order.Tables?.FirstOrDefault();
            if (table == null) return;

            var tableNumber = table.Number.ToString();
            _log.DebugInfo($"New order {order.Number} detected on table {tableNumber}");

            var match = _matcher.TryMatchForTable(tableNumber);
            if (match == null) return;

            // The repository records the order Id and check number with state Matched; the audit
            // entry below likewise puts the order Id in OrderNumber and the check number in
            // CheckNumber.
            _repo.UpdateReservationLink(
                match.ReservationId, order.Id.ToString(), order.Number.ToString(),
                MatchState.Matched, null);
            _repo.ClearTableWait(match.ReservationId);

            _repo.LogAudit(new AuditEntry
            {
                Action = "AUTO_LINK",
                ReservationId = match.ReservationId,
                OrderNumber = order.Id.ToString(),
                CheckNumber = order.Number.ToString(),
                Details = "mode=3,table=" + tableNumber,
                ReferenceCode = match.ReferenceCode
            });

            _basketService.EnqueueAddCheckNumber(match.ReservationId, order.Number.ToString());
            // Runs last; its own failures are caught inside, so the repository link, audit entry
            // and queued check number stay in place.
            SetExternalDataForMatch(order, match);

            _log.DebugInfo($"Mode 3: Matched reservation {match.ReservationId} to order {order.Number}");
        }

        private void SetExternalDataForMatch(IOrder order, SyrveSevenRooms.DAL.Entities.ReservationEntity match)
        {
            try
            {
                // A separate edit session is submitted only to attach the reservation ID under
                // ExternalDataKey, which GetLinkedReservationId reads first on later events.
                var creds = PluginContext.Operations.GetCredentials();
                var es = PluginContext.Operations.CreateEditSession();
                es.AddOrderExternalData(SettingsService.ExternalDataKey,
                    new ExternalDataItem(match.ReservationId, false), order);
                PluginContext.Operations.SubmitChanges(es, creds);

                _log.DebugInfo($"Mode 3: Set external data on order {order.Number} -> reservation {match.ReservationId}");

                // Sorted as in DetectTableChange, so the same tables later compare as unchanged.
                var tables = order.Tables?.Select(t => t.Number.ToString()).OrderBy(x => x).ToList();
                // False when Tables is null as well as when it is empty.
                if (tables?.Count > 0)
                    _repo.UpdateSyrveTables(match.ReservationId, JsonConvert.SerializeObject(tables));
            }
            catch (Exception ex)
            {
                _log.DebugWarn($"Mode 3: Failed to set external data on order {order.Number}: {ex.Message}");
            }
        }

        private void HandleOrderClosed(IOrder order, string reservationId)
        {
            // Unlinked orders need nothing more on close.
            if (reservationId == null) return;
            _repo.SetManualLock(reservationId, false, null);
            _log.DebugInfo($"Order {order.Number} closed, released manual lock for reservation {reservationId}");

            // COMPLETE is queued only when both ChangeReserveStatus and MakeLeft are enabled.
            if (_settings.ChangeReserveStatus && _settings.MakeLeft)
            {
                _basketService.EnqueueStatusUpdate(reservationId, "COMPLETE");
                _log.DebugInfo($"Order {order.Number} closed, enqueued COMPLETE status for reservation {reservationId}");
            }
        }

        private void OnOrderDeleting(IOrder order)
        {
            try
            {
                // Dropped from the known set so the ID no longer counts as seen.
                _knownOrderIds.TryRemove(order.Id, out _);

                // Mark as deleting → OrderChanged(Closed) won't send duplicate void
                _deletingOrderIds.TryAdd(order.Id, 0);

                var reservationId = GetLinkedReservationId(order);
                // An unlinked order is voided only when SendUnlinkedBaskets is enabled.
                if (reservationId == null && !_settings.SendUnlinkedBaskets) return;

                var payload = BasketPayloadBuilder.Build(order, "VOID");
                _basketService.SendVoid(order.Number.ToString(), payload, reservationId);
                if (reservationId != null)
                {
                    _repo.SetManualLock(reservationId, false, null);
                    _log.DebugInfo($"Order {order.Number} voided, released manual lock for reservation {reservationId}");
                }
            }
            catch (System.Runtime.Remoting.RemotingException ex)
            {
                _log.DebugWarn("Syrve connection lost in OnOrderDeleting: " + ex.Message);
            }
            catch (Exception ex)
            { _log.DebugError("OnOrderDeleting error", ex); }
        }

        private void DetectTableChange(IOrder order, string reservationId)
        {
            if (reservationId == null) return;

            // Sorted so that a different table order does not count as a change. For example,
            // tables [3, 12] and [12, 3] both serialize as ["12","3"] under default string
            // ordering.
            var tables = order.Tables?
                .Select(t => t.Number.ToString())
                .OrderBy(x => x)
                .ToList();

            // An empty or missing table list leaves the stored tables unchanged.
            if (tables == null || tables.Count == 0) return;

            var reservation = _repo.GetReservation(reservationId);
            if (reservation == null) return;

            var currentJson = JsonConvert.SerializeObject(tables);
            var prevJson = reservation.SyrveTablesJson;

            // The first time, the stored JSON is null, so any table list is saved and may be
            // synced.
            if (currentJson != prevJson)
            {
                _repo.UpdateSyrveTables(reservationId, currentJson);
                _log.DebugInfo($"Table change on order {order.Number}: {(prevJson ?? "null")} -> {currentJson}");

                if (_settings.SyncTablesToSevenRooms)
                    _basketService.EnqueueTableUpdate(reservationId, tables);
            }
        }

        private string GetLinkedReservationId(IOrder order)
        {
            try
            {
                // External data on the order takes precedence; the repository is consulted only
                // when it is null or empty.
                var externalData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, SettingsService.ExternalDataKey);
                if (!string.IsNullOrEmpty(externalData))
                    return externalData;

                // Fallback: check DB
                var match = _repo.GetReservationByOrderId(order.Id.ToString());
                if (match != null)
                {
                    try
                    {
                        var creds = PluginContext.Operations.GetCredentials();
                        var es = PluginContext.Operations.CreateEditSession();
                        // Writes the repository's reservation ID onto the order so the next lookup
                        // finds it directly; if this fails, the repository value is still
                        // returned.
                        es.AddOrderExternalData(SettingsService.ExternalDataKey,
                            new ExternalDataItem(match.ReservationId, false), order);
                        PluginContext.Operations.SubmitChanges(es, creds);
                        _log.DebugInfo($"Deferred external data set on order {order.Number} -> reservation {match.ReservationId}");
                    }
                    catch (Exception ex)
                    {
                        _log.DebugWarn($"Failed deferred external data for order {order.Number}: {ex.Message}");
                    }
                    return match.ReservationId;
                }

                return null;
            }
            catch (Exception ex)
            {
                _log.DebugWarn($"GetLinkedReservationId failed for order {order?.Number}: {ex.Message}");
                return null;
            }
        }

    }
}
