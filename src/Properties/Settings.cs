/*
 * Typed, read-only access to the plug-in's application-scoped settings. Each value is read from
 * the config file under its property name and falls back to its DefaultSettingValue when the file
 * does not set it. Values are kept here as text, numbers or flags. ISettingsService is the typed
 * view the services use, in which mode names and list text become enums and lists.
 */
using System.Configuration;

namespace SyrveSevenRooms.Properties
{
    /// <summary>
    /// The plug-in's settings, read from SyrveSevenRooms.dll.config (src/app.config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance for the process; Synchronized wraps it so that reads from several
        /// threads go through a lock.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string ServerAddress => (string)this["ServerAddress"];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string ClientId => (string)this["ClientId"];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string ClientSecret => (string)this["ClientSecret"];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string VenueGroupId => (string)this["VenueGroupId"];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string VenueId => (string)this["VenueId"];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string PosId => (string)this["PosId"];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string SyrveUserPin => (string)this["SyrveUserPin"];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string PaymentType => (string)this["PaymentType"];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string PhoneNumberDefault => (string)this["PhoneNumberDefault"];

        [ApplicationScopedSetting, DefaultSettingValue("1")]
        public string DefaultTableNumber => (string)this["DefaultTableNumber"];

        [ApplicationScopedSetting, DefaultSettingValue("30")]
        public int SilentMatchTtlMinutes => (int)this["SilentMatchTtlMinutes"];

        /// <summary>
        /// A mode name as text; ISettingsService exposes it as IntegrationMode, whose names are
        /// TableAutoOpen, Visible and Silent.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("TableAutoOpen")]
        public string Mode => (string)this["Mode"];

        /// <summary>
        /// Comma-separated reservation statuses; ISettingsService exposes them as a list.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("ARRIVED,SEATED")]
        public string ReservationArrivedStatuses => (string)this["ReservationArrivedStatuses"];

        /// <summary>
        /// Seconds that ReservationSyncService waits after each tick, whether the tick succeeded or
        /// failed.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("60")]
        public int PollingIntervalSec => (int)this["PollingIntervalSec"];

        /// <summary>
        /// Seconds taken off the last sync time before asking for changes. A last sync at 10:00:00
        /// with 120 asks for changes since 09:58:00, so changes near the boundary are fetched twice
        /// instead of being missed.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("120")]
        public int UpdatedSinceOverlapSec => (int)this["UpdatedSinceOverlapSec"];

        /// <summary>
        /// Number of days on each side of today in the reservation date window; 1 covers yesterday,
        /// today and tomorrow.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("1")]
        public int ReservesCheckDaysAheadAgo => (int)this["ReservesCheckDaysAheadAgo"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool ChangeReserveStatus => (bool)this["ChangeReserveStatus"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool MakeLeft => (bool)this["MakeLeft"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool ExtendedLogs => (bool)this["ExtendedLogs"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool SendUnlinkedBaskets => (bool)this["SendUnlinkedBaskets"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool AllowRemoveCheckNumberOnUnlink => (bool)this["AllowRemoveCheckNumberOnUnlink"];

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool SyncTablesToSevenRooms => (bool)this["SyncTablesToSevenRooms"];

        [ApplicationScopedSetting, DefaultSettingValue("500")]
        public int BasketDebounceMs => (int)this["BasketDebounceMs"];

        [ApplicationScopedSetting, DefaultSettingValue("12")]
        public int ManualLockHours => (int)this["ManualLockHours"];

        [ApplicationScopedSetting, DefaultSettingValue("5")]
        public int OutboxMaxRetries => (int)this["OutboxMaxRetries"];

        [ApplicationScopedSetting, DefaultSettingValue("10")]
        public int OutboxBaseDelaySec => (int)this["OutboxBaseDelaySec"];

        /// <summary>
        /// Text that ISettingsService turns into a list of PINs and marks Sensitive.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string ManagerPins => (string)this["ManagerPins"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool MaskGuestName => (bool)this["MaskGuestName"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool MaskGuestPhone => (bool)this["MaskGuestPhone"];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool MaskGuestEmail => (bool)this["MaskGuestEmail"];

        /// <summary>
        /// Mode names mapped to NameMaskingMode and PhoneMaskingMode, whose only value is None.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("None")]
        public string NameMaskMode => (string)this["NameMaskMode"];

        [ApplicationScopedSetting, DefaultSettingValue("None")]
        public string PhoneMaskMode => (string)this["PhoneMaskMode"];
    }
}
