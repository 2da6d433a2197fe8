/*
 * Storage contract for the plug-in: sync checkpoints, reservations with their till links and match
 * state, table waits, the outbox of changes for the booking service, and audit entries.
 */
using System.Collections.Generic;
using SyrveSevenRooms.DAL.Entities;
using SyrveSevenRooms.Enums;

namespace SyrveSevenRooms.Data
{
    public interface IRepository
    {
        /// <summary>
        /// Null means no sync has completed, and ReservationSyncService then fetches without an
        /// updated-since filter.
        /// </summary>
        string GetLastSyncTime(string venueGroupId, string venueId);
        /// <summary>
        /// Called three ways. After each page it gets a cursor and a null time. After a full run it
        /// gets the start time and a null cursor. After a failure it gets the cursor and the error
        /// text.
        /// </summary>
        void UpsertCheckpoint(string venueGroupId, string venueId, string lastSyncUtc, string cursor, string lastError);
        string GetInProgressCursor(string venueGroupId, string venueId);

        ReservationEntity GetReservation(string reservationId);
        ReservationEntity GetReservationByOrderId(string syrveOrderId);
        ReservationEntity GetReservationByCheckNumber(string checkNumber);
        void UpsertReservation(ReservationEntity r);

        /// <summary>
        /// OpenOrder calls this with Matched and the decision's first arrival time.
        /// </summary>
        void UpdateReservationLink(string reservationId, string syrveOrderId, string checkNumber,
                                   MatchState matchState, string arrivedAtUtc = null);
        void AddSyncedCheckNumber(string reservationId, string checkNumber);
        void RemoveSyncedCheckNumber(string reservationId, string checkNumber);
        void SetManualLock(string reservationId, bool locked, string lockUntilUtc = null);
        /// <summary>
        /// Also called with only None to withdraw a pending wait.
        /// </summary>
        void UpdateMatchState(string reservationId, MatchState matchState,
                              string arrivedAtUtc = null, string expireAtUtc = null);
        List<ReservationEntity> GetWaitingReservationsByTable(string tableNumber);
        List<ReservationEntity> GetReservationsByStatus(string status);
        ReservationEntity FindByReferenceCode(string referenceCode);
        List<ReservationEntity> SearchByReferenceCode(string query, int limit = 20);
        void DeleteReservation(string reservationId);

        List<ReservationEntity> GetExpiredWaitingReservations();
        void UpdateSyrveTables(string reservationId, string syrveTablesJson);
        /// <summary>
        /// Called once for each table of a waiting reservation.
        /// </summary>
        void InsertTableWait(string reservationId, string tableNumber);
        void ClearTableWait(string reservationId);

        void EnqueueOutbox(OutboxEventType eventType, string reservationId, string checkNumber, string payloadJson);
        List<OutboxEntity> GetPendingOutboxItems(int limit = 20);
        void MarkOutboxSent(long id);
        void MarkOutboxFailed(long id, int attempts, string nextRetryUtc, string error, OutboxStatus status);

        void LogAudit(AuditEntry entry);
    }
}
