/*
 * Typed settings the services read, under the same names as Settings. Mode becomes
 * IntegrationMode, the status and PIN text become lists, the masking mode names become enums, and
 * BaseUrl is added.
 */
using System.Collections.Generic;
using SyrveSevenRooms.Attributes;
using SyrveSevenRooms.Enums;

namespace SyrveSevenRooms.Services.Cfg
{
    public interface ISettingsService
    {
        /// <summary>
        /// Marked RequiredSetting; the client secret and the user PIN are also marked Sensitive, as
        /// is ManagerPins.
        /// </summary>
        [RequiredSetting] string ServerAddress { get; }
        [RequiredSetting] string ClientId { get; }
        [RequiredSetting, Sensitive] string ClientSecret { get; }
        [RequiredSetting] string VenueGroupId { get; }
        [RequiredSetting] string VenueId { get; }
        [RequiredSetting] string PosId { get; }
        [RequiredSetting, Sensitive] string SyrveUserPin { get; }
        string PaymentType { get; }
        string PhoneNumberDefault { get; }
        string DefaultTableNumber { get; }
        int SilentMatchTtlMinutes { get; }
        IntegrationMode Mode { get; }
        List<string> ReservationArrivedStatuses { get; }
        /// <summary>
        /// ReservationSyncService waits this many seconds between ticks. It also subtracts
        /// UpdatedSinceOverlapSec from the last sync time, and uses ReservesCheckDaysAheadAgo for
        /// the date window on each side of today.
        /// </summary>
        int PollingIntervalSec { get; }
        int UpdatedSinceOverlapSec { get; }
        int ReservesCheckDaysAheadAgo { get; }
        bool ChangeReserveStatus { get; }
        bool MakeLeft { get; }
        bool ExtendedLogs { get; }
        bool SendUnlinkedBaskets { get; }
        bool AllowRemoveCheckNumberOnUnlink { get; }
        bool SyncTablesToSevenRooms { get; }
        int BasketDebounceMs { get; }
        int ManualLockHours { get; }
        int OutboxMaxRetries { get; }
        int OutboxBaseDelaySec { get; }
        [Sensitive] List<string> ManagerPins { get; }
        bool MaskGuestName { get; }
        bool MaskGuestPhone { get; }
        bool MaskGuestEmail { get; }
        NameMaskingMode NameMasking { get; }
        PhoneMaskingMode PhoneMasking { get; }
        string BaseUrl { get; }
    }
}
