/*
 * Enumerations shared by the settings, the storage and the sync services.
 */
namespace SyrveSevenRooms.Enums
{
    public enum IntegrationMode
    {
        TableAutoOpen = 1,
        /// <summary>
        /// OpenOrder's audit entry records this mode as mode=2.
        /// </summary>
        Visible = 2,
        /// <summary>Mode 3: a reservation waits for an order opened on its table.</summary>
        Silent = 3
    }

    public enum MatchState
    {
        None = 0,
        /// <summary>
        /// Set while a reservation waits for an order on its tables, and set back to None when the
        /// wait is withdrawn.
        /// </summary>
        WaitingTableOpen,
        Matched,
        FailedAmbiguous,
        Expired
    }

    public enum OutboxEventType
    {
        UpdateReservationAddCheck,
        UpdateReservationRemoveCheck,
        UpdateReservationStatus,
        UpdateBasket,
        UpdateReservationTables
    }

    public enum OutboxStatus
    {
        New,
        Pending,
        Sent,
        Failed
    }

    public enum NameMaskingMode
    {
        None
    }

    public enum PhoneMaskingMode
    {
        None
    }
}
