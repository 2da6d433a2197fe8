/*
 * Persists the plugin's state through PluginDbContext: sync checkpoints per venue, reservations
 * with their link to a Syrve order, a table-wait index, an outbox of events with retry timing, and
 * an audit log. Each public method opens its own short-lived context from the factory and disposes
 * it before returning, and writing methods call SaveChanges once, so no tracking is shared between
 * calls and each method's changes commit together. Timestamps are strings from
 * DateTimeExtension.NowUtc, and the due and expiry queries compare them as text.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Newtonsoft.Json;
using SyrveSevenRooms.DAL;
using SyrveSevenRooms.DAL.Entities;
using SyrveSevenRooms.Enums;
using SyrveSevenRooms.Extensions;

namespace SyrveSevenRooms.Data
{
    public sealed class Repository : IRepository
    {
        // CreateContext - это фабрика новых контекстов, а не открытие одного контекста.
        private readonly Func<PluginDbContext> _contextFactory;

        /// <summary>
        /// All stored timestamps come through here, so the text comparisons in the expiry and
        /// outbox queries rely on one format.
        /// </summary>
        private static string NowUtc() { return DateTimeExtension.NowUtc(); }

        // DI-конструктор: каждый метод создает отдельный короткоживущий контекст.
        public Repository()
        {
            // Each call builds a context on the default database path under the host's data
            // directory.
            _contextFactory = () => new PluginDbContext();
        }

        // Внутренний конструктор с явной фабрикой контекстов.
        internal Repository(Func<PluginDbContext> contextFactory)
        {
            // A null factory is rejected at construction rather than on the first query.
            _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        }

        private PluginDbContext CreateContext()
        {
            return _contextFactory();
        }

        // --- Checkpoints ---

        public string GetLastSyncTime(string venueGroupId, string venueId)
        {
            using (var db = CreateContext())
            {
                // Arguments follow the composite key order (VenueGroupId, VenueId); the result is
                // null when the venue has never been checkpointed.
                var cp = db.Checkpoints.Find(venueGroupId, venueId);
                return cp?.LastSyncTime;
            }
        }

        /// <summary>
        /// Creates the checkpoint on first use; afterwards a null lastSyncUtc keeps the stored sync
        /// time, while cursor and error are always overwritten, so null clears them. E.g. (null,
        /// "c2", null) on a row holding time T and error E leaves T, sets cursor c2 and clears E.
        /// </summary>
        public void UpsertCheckpoint(string venueGroupId, string venueId, string lastSyncUtc, string cursor, string lastError)
        {
            var now = NowUtc();
            using (var db = CreateContext())
            {
                var cp = db.Checkpoints.Find(venueGroupId, venueId);
                if (cp == null)
                {
                    db.Checkpoints.Add(new SyncCheckpointEntity
                    {
                        VenueGroupId = venueGroupId,
                        VenueId = venueId,
                        LastSyncTime = lastSyncUtc,
                        InProgressCursor = cursor,
                        LastError = lastError,
                        UpdatedAtUtc = now
                    });
                }
                else
                {
                    if (lastSyncUtc != null)
                        cp.LastSyncTime = lastSyncUtc;
                    cp.InProgressCursor = cursor;
                    cp.LastError = lastError;
                    cp.UpdatedAtUtc = now;
                }
                db.SaveChanges();
            }
        }

        public string GetInProgressCursor(string venueGroupId, string venueId)
        {
            using (var db = CreateContext())
            {
                var cp = db.Checkpoints.Find(venueGroupId, venueId);
                // Null both when no checkpoint exists and when none is in progress.
                return cp?.InProgressCursor;
            }
        }

        // --- Reservations ---

        public ReservationEntity GetReservation(string reservationId)
        {
            // The entity comes from a context disposed here, so changes made to it are saved only
            // by passing it to one of this repository's update methods.
            using (var db = CreateContext())
                return db.Reservations.Find(reservationId);
        }

        public ReservationEntity GetReservationByOrderId(string syrveOrderId)
        {
            // With no ordering applied, which row comes back is unspecified if several share the
            // order id.
            using (var db = CreateContext())
                return db.Reservations.FirstOrDefault(r => r.SyrveOrderId == syrveOrderId);
        }
        public ReservationEntity GetReservationByCheckNumber(string checkNumber)
        {
            using (var db = CreateContext())
                return db.Reservations.FirstOrDefault(r => r.SyrveCheckNumber == checkNumber);
        }

        /// <summary>
        /// A new Id inserts the given entity as-is, keeping a caller-supplied UpdatedAtUtc; an
        /// existing row only gets fields copied onto it. Match and Syrve link fields such as
        /// SyrveOrderId, MatchState and SyncedCheckNumbersJson are not touched on update, so a
        /// re-synced reservation keeps its order link.
        /// </summary>
        public void UpsertReservation(ReservationEntity r)
        {
            var now = NowUtc();
            using (var db = CreateContext())
            {
                var existing = db.Reservations.Find(r.Id);
                if (existing == null)
                {
                    r.UpdatedAtUtc = r.UpdatedAtUtc ?? now;
                    db.Reservations.Add(r);
                }
                else
                {
                    // Update SR fields only
                    existing.SrStatus = r.SrStatus;
                    // Status, its timestamp, notes, dietary, tags and the VIP flag are always
                    // overwritten, so a null clears them; the other fields change only when the
                    // incoming value is non-null.
                    existing.SrUpdatedAtUtc = r.SrUpdatedAtUtc;
                    if (r.SrStartTimeUtc != null) existing.SrStartTimeUtc = r.SrStartTimeUtc;
                    if (r.PartySize.HasValue) existing.PartySize = r.PartySize;
                    if (r.SectionName != null) existing.SectionName = r.SectionName;
                    if (r.TablesJson != null) existing.TablesJson = r.TablesJson;
                    if (r.PrimaryTableNumber != null) existing.PrimaryTableNumber = r.PrimaryTableNumber;
                    if (r.GuestName != null) existing.GuestName = r.GuestName;
                    if (r.GuestPhone != null) existing.GuestPhone = r.GuestPhone;
                    if (r.GuestEmail != null) existing.GuestEmail = r.GuestEmail;
                    existing.Notes = r.Notes;
                    existing.Dietary = r.Dietary;
                    existing.TagsJson = r.TagsJson;
                    if (r.ReferenceCode != null) existing.ReferenceCode = r.ReferenceCode;
                    if (r.ClientReferenceCode != null) existing.ClientReferenceCode = r.ClientReferenceCode;
                    existing.IsVip = r.IsVip;
                    if (r.SlotDatetimeUtc != null) existing.SlotDatetimeUtc = r.SlotDatetimeUtc;
                    if (r.VenueSeatingAreaName != null) existing.VenueSeatingAreaName = r.VenueSeatingAreaName;
                    if (r.ArrivedGuests != null) existing.ArrivedGuests = r.ArrivedGuests;
                    if (r.DurationMinutes != null) existing.DurationMinutes = r.DurationMinutes;
                    if (r.PrepaymentAmount != null) existing.PrepaymentAmount = r.PrepaymentAmount;
                    if (r.CheckNumbers != null) existing.CheckNumbers = r.CheckNumbers;
                    existing.UpdatedAtUtc = now;
                }
                db.SaveChanges();
            }
        }

        // --- Matching ---

        private static List<string> DeserializeCheckNumbers(string json)
        {
            // Null, empty, malformed or JSON null input all yield an empty list, so callers never
            // get null; a malformed stored value is then replaced by whatever list the caller
            // saves next.
            if (string.IsNullOrEmpty(json)) return new List<string>();
            try { return JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>(); }
            catch (JsonException) { return new List<string>(); }
        }

        /// <summary>
        /// Loads one entity by primary key in a fresh context, applies the change and saves; a
        /// missing key returns without saving. Key values must be passed in the model's key order,
        /// e.g. the outbox's single long id.
        /// </summary>
        private void UpdateEntity<TEntity>(Action<TEntity> update, params object[] key) where TEntity : class
        {
            using (var db = CreateContext())
            {
                var entity = db.Set<TEntity>().Find(key);
                if (entity == null) return;
                update(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// A null syrveOrderId unlinks the reservation and clears MatchedAtUtc; a null arrivedAtUtc
        /// keeps any earlier first-arrival time, while check number and match state are always
        /// replaced.
        /// </summary>
        public void UpdateReservationLink(string reservationId, string syrveOrderId, string checkNumber,
                                          MatchState matchState, string arrivedAtUtc = null)
        {
            var now = NowUtc();
            UpdateEntity<ReservationEntity>(r =>
            {
                r.SyrveOrderId = syrveOrderId;
                r.SyrveCheckNumber = checkNumber;
                r.MatchState = matchState;
                r.MatchedAtUtc = syrveOrderId != null ? now : null;
                if (arrivedAtUtc != null) r.FirstArrivedAtUtc = arrivedAtUtc;
                r.UpdatedAtUtc = now;
            }, reservationId);
        }
        /// <summary>
        /// Keeps a JSON array of distinct check numbers: ["101"] plus "102" stores ["101","102"],
        /// and adding "101" again returns without saving.
        /// </summary>
        public void AddSyncedCheckNumber(string reservationId, string checkNumber)
        {
            using (var db = CreateContext())
            {
                var r = db.Reservations.Find(reservationId);
                if (r == null) return;
                var list = DeserializeCheckNumbers(r.SyncedCheckNumbersJson);
                if (list.Contains(checkNumber)) return;
                list.Add(checkNumber);
                r.SyncedCheckNumbersJson = JsonConvert.SerializeObject(list);
                r.UpdatedAtUtc = NowUtc();
                db.SaveChanges();
            }
        }

        /// <summary>
        /// List.Remove drops only the first match and returns false when the number is absent, in
        /// which case nothing is saved.
        /// </summary>
        public void RemoveSyncedCheckNumber(string reservationId, string checkNumber)
        {
            using (var db = CreateContext())
            {
                var r = db.Reservations.Find(reservationId);
                if (r == null) return;
                var list = DeserializeCheckNumbers(r.SyncedCheckNumbersJson);
                if (!list.Remove(checkNumber)) return;
                r.SyncedCheckNumbersJson = JsonConvert.SerializeObject(list);
                r.UpdatedAtUtc = NowUtc();
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Both values are always replaced, so unlocking with the default null also clears any
        /// earlier lock expiry.
        /// </summary>
        public void SetManualLock(string reservationId, bool locked, string lockUntilUtc = null)
        {
            var now = NowUtc();
            UpdateEntity<ReservationEntity>(r =>
            {
                r.ManualLock = locked;
                r.ManualLockUntilUtc = lockUntilUtc;
                r.UpdatedAtUtc = now;
            }, reservationId);
        }

        /// <summary>
        /// Null arrival or expiry arguments leave the stored values unchanged; only the state and
        /// UpdatedAtUtc always change.
        /// </summary>
        public void UpdateMatchState(string reservationId, MatchState matchState,
                                     string arrivedAtUtc = null, string expireAtUtc = null)
        {
            var now = NowUtc();
            UpdateEntity<ReservationEntity>(r =>
            {
                r.MatchState = matchState;
                if (arrivedAtUtc != null) r.FirstArrivedAtUtc = arrivedAtUtc;
                if (expireAtUtc != null) r.MatchExpireAtUtc = expireAtUtc;
                r.UpdatedAtUtc = now;
            }, reservationId);
        }

        /// <summary>
        /// Joins the wait index to reservations and keeps only those still in WaitingTableOpen, so
        /// index rows of reservations in another state are ignored.
        /// </summary>
        public List<ReservationEntity> GetWaitingReservationsByTable(string tableNumber)
        {
            using (var db = CreateContext())
                return db.TableWaitIndex.Where(w => w.TableNumber == tableNumber)
                    .Join(db.Reservations, w => w.ReservationId, r => r.Id, (w, r) => r)
                    .Where(r => r.MatchState == MatchState.WaitingTableOpen)
                    .ToList();
        }

        public List<ReservationEntity> GetReservationsByStatus(string status)
        {
            using (var db = CreateContext())
                return db.Reservations.Where(r => r.SrStatus == status).ToList();
        }

        public ReservationEntity FindByReferenceCode(string referenceCode)
        {
            using (var db = CreateContext())
                return db.Reservations.FirstOrDefault(r => r.ReferenceCode == referenceCode);
        }

        /// <summary>
        /// Case-insensitive substring match over reference code, client reference code and guest
        /// name, latest start time first, at most limit rows; query must be non-null because
        /// ToLower is called on it before the query runs.
        /// </summary>
        public List<ReservationEntity> SearchByReferenceCode(string query, int limit = 20)
        {
            var q = query.ToLower();
            using (var db = CreateContext())
                return db.Reservations
                    .Where(r => (r.ReferenceCode != null && r.ReferenceCode.ToLower().Contains(q))
                             || (r.ClientReferenceCode != null && r.ClientReferenceCode.ToLower().Contains(q))
                             || (r.GuestName != null && r.GuestName.ToLower().Contains(q)))
                    .OrderByDescending(r => r.SrStartTimeUtc)
                    .Take(limit)
                    .ToList();
        }

        /// <summary>
        /// The reservation and its table-wait rows go in one SaveChanges, so no index entry
        /// outlives it; an unknown id does nothing.
        /// </summary>
        public void DeleteReservation(string reservationId)
        {
            using (var db = CreateContext())
            {
                var r = db.Reservations.Find(reservationId);
                if (r == null) return;
                db.Reservations.Remove(r);
                var waits = db.TableWaitIndex.Where(w => w.ReservationId == reservationId).ToList();
                db.TableWaitIndex.RemoveRange(waits);
                db.SaveChanges();
            }
        }

        // --- Expiry / rematch ---

        public List<ReservationEntity> GetExpiredWaitingReservations()
        {
            // Expiry compares MatchExpireAtUtc with the current NowUtc string as text, so it
            // orders correctly only when both share the same sortable format; rows without an
            // expiry are never returned.
            var now = NowUtc();
            using (var db = CreateContext())
                return db.Reservations
                    .Where(r => r.MatchState == MatchState.WaitingTableOpen
                             && r.MatchExpireAtUtc != null
                             && r.MatchExpireAtUtc.CompareTo(now) <= 0)
                    .ToList();
        }

        public void UpdateSyrveTables(string reservationId, string syrveTablesJson)
        {
            var now = NowUtc();
            UpdateEntity<ReservationEntity>(r =>
            {
                r.SyrveTablesJson = syrveTablesJson;
                r.UpdatedAtUtc = now;
            }, reservationId);
        }

        /// <summary>
        /// One row per (reservation, table) pair: an existing row is kept with its original
        /// CreatedAtUtc and nothing is saved.
        /// </summary>
        public void InsertTableWait(string reservationId, string tableNumber)
        {
            using (var db = CreateContext())
            {
                var exists = db.TableWaitIndex.Find(reservationId, tableNumber);
                if (exists != null) return;
                db.TableWaitIndex.Add(new TableWaitEntity
                {
                    ReservationId = reservationId,
                    TableNumber = tableNumber,
                    CreatedAtUtc = NowUtc()
                });
                db.SaveChanges();
            }
        }

        public void ClearTableWait(string reservationId)
        {
            using (var db = CreateContext())
            {
                var waits = db.TableWaitIndex.Where(w => w.ReservationId == reservationId).ToList();
                // Skips SaveChanges when the reservation has no wait rows.
                if (waits.Count == 0) return;
                db.TableWaitIndex.RemoveRange(waits);
                db.SaveChanges();
            }
        }

        // --- Outbox ---

        public void EnqueueOutbox(OutboxEventType eventType, string reservationId,
                                  string checkNumber, string payloadJson)
        {
            // NextRetryAtUtc starts at now, so the item is due at once for GetPendingOutboxItems.
            var now = NowUtc();
            using (var db = CreateContext())
            {
                db.Outbox.Add(new OutboxEntity
                {
                    EventType = eventType,
                    ReservationId = reservationId,
                    CheckNumber = checkNumber,
                    PayloadJson = payloadJson,
                    Attempts = 0,
                    Status = OutboxStatus.New,
                    CreatedAtUtc = now,
                    NextRetryAtUtc = now
                });
                db.SaveChanges();
            }
        }
        /// <summary>
        /// Returns New or Pending items that are due (no retry time, or one at or before now),
        /// oldest first, capped at limit; other statuses are never returned. E.g. with limit 20 and
        /// 25 due items, the 5 newest wait for a later call.
        /// </summary>
        public List<OutboxEntity> GetPendingOutboxItems(int limit = 20)
        {
            var now = NowUtc();
            using (var db = CreateContext())
                return db.Outbox
                    .Where(o => (o.Status == OutboxStatus.New || o.Status == OutboxStatus.Pending)
                             && (o.NextRetryAtUtc == null || o.NextRetryAtUtc.CompareTo(now) <= 0))
                    .OrderBy(o => o.CreatedAtUtc)
                    .Take(limit)
                    .ToList();
        }

        public void MarkOutboxSent(long id)
        {
            // Only the status changes; attempts, retry time and last error keep their values from
            // the last failure.
            UpdateEntity<OutboxEntity>(item => item.Status = OutboxStatus.Sent, id);
        }

        /// <summary>
        /// The caller supplies the attempt count, retry time and resulting status: New or Pending
        /// with a future nextRetryUtc is picked up again once due, while any other status removes
        /// the item from GetPendingOutboxItems.
        /// </summary>
        public void MarkOutboxFailed(long id, int attempts, string nextRetryUtc, string error, OutboxStatus status)
        {
            UpdateEntity<OutboxEntity>(item =>
            {
                item.Status = status;
                item.Attempts = attempts;
                item.NextRetryAtUtc = nextRetryUtc;
                item.LastError = error;
            }, id);
        }

        // --- Audit ---

        public void LogAudit(AuditEntry entry)
        {
            // Each call appends a new row stamped with the current time; the database assigns its
            // Id on insert.
            using (var db = CreateContext())
            {
                db.AuditLog.Add(new AuditLogEntity
                {
                    Action = entry.Action,
                    ReservationId = entry.ReservationId,
                    ReferenceCode = entry.ReferenceCode,
                    OrderNumber = entry.OrderNumber,
                    CheckNumber = entry.CheckNumber,
                    EmployeeName = entry.EmployeeName,
                    EmployeeId = entry.EmployeeId,
                    Details = entry.Details,
                    CreatedAtUtc = NowUtc()
                });
                db.SaveChanges();
            }
        }
    }
}
