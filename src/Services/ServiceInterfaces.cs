/*
 * Contracts of the matching engine, the basket update queue and the till order creator that
 * ReservationSyncService drives.
 */
using System.Collections.Generic;
using SyrveSevenRooms.DAL.Entities;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;

namespace SyrveSevenRooms.Services
{
    internal interface IMatchingEngine
    {
        /// <summary>
        /// ReservationSyncService passes the row it read back after its upsert, so existing carries
        /// the stored link and match state.
        /// </summary>
        StatusTransitionDecision DecideTransition(ReservationEntity? existing, string newStatus, List<string>? tableNumbers);
        ReservationEntity? TryMatchForTable(string tableNumber);
        /// <summary>
        /// Called once per tick, after each sync attempt.
        /// </summary>
        void ExpireWaitingReservations();
    }

    internal interface IBasketUpdateService
    {
        void Send(string checkKey, BasketUpdatePayload basket, string? reservationId);
        void SendVoid(string checkKey, BasketUpdatePayload basket, string? reservationId);
        void FlushAll();
        void EnqueueAddCheckNumber(string reservationId, string checkNumber);
        void EnqueueRemoveCheckNumber(string reservationId, string checkNumber);
        void EnqueueBasketUpdate(string? reservationId, BasketUpdatePayload basket);
        void EnqueueTableUpdate(string reservationId, List<string> tableNumbers);
        void EnqueueStatusUpdate(string reservationId, string status);
    }

    /// <summary>
    /// CreateOrder returns the new order's id and check number, and OpenOrder links both to the
    /// reservation.
    /// </summary>
    internal interface ISyrveOrderCreator
    {
        (string orderId, string checkNumber) CreateOrder(string reservationId, List<string> tableNumbers);
    }
}
