/*
 * Calls to the booking service's API: sign-in, reservation search and reads, and updates to a
 * reservation's checks, status, tables and basket.
 */
using System.Collections.Generic;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;
using SyrveSevenRooms.SevenRoomsApi.DTO.Reservations;

namespace SyrveSevenRooms.SevenRoomsApi
{
    internal interface ISevenRoomsClient
    {
        void Authenticate();
        /// <summary>
        /// SyncReservations passes a null updatedSince on its first run, the saved cursor to
        /// continue paging, and dates as yyyy-MM-dd.
        /// </summary>
        ReservationsResponse SearchReservations(string updatedSince, int limit = 400, string cursor = null, string fromDate = null, string toDate = null);
        Reservation GetReservation(string reservationId);
        void UpdateReservation(string reservationId, Dictionary<string, string> formFields);
        void AddCheckNumber(string reservationId, string checkNumber);
        void RemoveCheckNumber(string reservationId, string checkNumber);
        void UpdateReservationStatus(string reservationId, string status);
        void UpdateReservationTables(string reservationId, string tableNumbers);
        void UpdateBasket(BasketUpdatePayload payload);
    }
}
