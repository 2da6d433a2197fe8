/*
 * Exposes the plugin's configuration as typed properties that read the application settings on
 * every access. Comma-separated strings become trimmed lists, and enum names become values with
 * fallbacks when parsing fails. Constructing the service runs Validate, which logs a snapshot of
 * all settings with sensitive values masked and then fails construction if any required string
 * setting is blank. BaseUrl is derived from ServerAddress and gets the API version suffix appended
 * only when it is not already there.
 */
using SyrveSevenRooms.Attributes;
using SyrveSevenRooms.Enums;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SyrveSevenRooms.Services.Cfg
{
    internal class SettingsService : ISettingsService
    {
        internal const int ModuleId = 21009108;
        internal const string ExternalDataKey = "SevenRoomsPlugin";
        internal static readonly TimeSpan TrialPeriod = TimeSpan.FromDays(7);

        public string ServerAddress => Settings.Default.ServerAddress;

        public string ClientId => Settings.Default.ClientId;

        public string ClientSecret => Settings.Default.ClientSecret;

        public string VenueGroupId => Settings.Default.VenueGroupId;

        public string VenueId => Settings.Default.VenueId;

        public string PosId => Settings.Default.PosId;

        public string SyrveUserPin => Settings.Default.SyrveUserPin;

        public string PaymentType => Settings.Default.PaymentType;

        public string PhoneNumberDefault => Settings.Default.PhoneNumberDefault;

        public string DefaultTableNumber => Settings.Default.DefaultTableNumber;

        public int SilentMatchTtlMinutes => Settings.Default.SilentMatchTtlMinutes;

        /// <summary>
        /// Enum.TryParse is case-sensitive here, so any value that does not match a member name or
        /// number falls back to TableAutoOpen.
        /// </summary>
        public IntegrationMode Mode =>
            Enum.TryParse<IntegrationMode>(Settings.Default.Mode, out var m) ? m : IntegrationMode.TableAutoOpen;

        /// <summary>
        /// Empty entries and whitespace are removed, e.g. "Arrived, Seated,," becomes ["Arrived",
        /// "Seated"]. A new list is built on each access.
        /// </summary>
        public List<string> ReservationArrivedStatuses =>
            Settings.Default.ReservationArrivedStatuses
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToList();

        public int PollingIntervalSec => Settings.Default.PollingIntervalSec;
        public int UpdatedSinceOverlapSec => Settings.Default.UpdatedSinceOverlapSec;
        public int ReservesCheckDaysAheadAgo => Settings.Default.ReservesCheckDaysAheadAgo;

        public bool ChangeReserveStatus => Settings.Default.ChangeReserveStatus;
        public bool MakeLeft => Settings.Default.MakeLeft;

        public bool ExtendedLogs => Settings.Default.ExtendedLogs;
        public bool SendUnlinkedBaskets => Settings.Default.SendUnlinkedBaskets;
        public bool AllowRemoveCheckNumberOnUnlink => Settings.Default.AllowRemoveCheckNumberOnUnlink;
        public bool SyncTablesToSevenRooms => Settings.Default.SyncTablesToSevenRooms;

        /// <summary>
        /// Задержка перед отправкой BasketUpdate после изменения заказа.
        /// Debounce: каждое новое изменение сбрасывает таймер.
        /// </summary>
        public int BasketDebounceMs => Settings.Default.BasketDebounceMs;

        /// <summary>
        /// Сколько часов блокировать автоматическую перепривязку резервации после ручного отсоединения стола.
        /// </summary>
        public int ManualLockHours => Settings.Default.ManualLockHours;

        /// <summary>
        /// Максимальное число попыток доставки записи из outbox до того, как транзиентная ошибка становится перманентной.
        /// </summary>
        public int OutboxMaxRetries => Settings.Default.OutboxMaxRetries;

        /// <summary>
        /// Базовая задержка (в секундах) перед первым повтором успешно поставленной в
        /// очередь записи outbox. Каждая следующая попытка удваивается, начиная с этого значения.
        /// </summary>
        public int OutboxBaseDelaySec => Settings.Default.OutboxBaseDelaySec;

        /// <summary>
        /// PIN-коды менеджеров, которым разрешено снимать защиту печати (через админку Syrve).
        /// В конфигурации хранятся через запятую.
        /// </summary>
        public List<string> ManagerPins =>
            (Settings.Default.ManagerPins ?? string.Empty)
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

        public bool MaskGuestName => Settings.Default.MaskGuestName;
        public bool MaskGuestPhone => Settings.Default.MaskGuestPhone;
        public bool MaskGuestEmail => Settings.Default.MaskGuestEmail;
        /// <summary>
        /// The name and phone masking modes fall back to None when the configured text does not
        /// parse.
        /// </summary>
        public NameMaskingMode NameMasking =>
            Enum.TryParse<NameMaskingMode>(Settings.Default.NameMaskMode, out var nm) ? nm : NameMaskingMode.None;
        public PhoneMaskingMode PhoneMasking =>
            Enum.TryParse<PhoneMaskingMode>(Settings.Default.PhoneMaskMode, out var pm) ? pm : PhoneMaskingMode.None;

        /// <summary>
        /// Базовый URL с суффиксом версии API (/api-ext/2_2).
        /// Если в конфиге указан полный URL (.../2_2) - суффикс не добавляется.
        /// Вычисляется при каждом обращении через ServerAddress из конфига.
        /// </summary>
        public string BaseUrl
        {
            get
            {
                // Any access to BaseUrl throws while ServerAddress is empty, including the
                // reflective read during validation and logging.
                if (string.IsNullOrEmpty(ServerAddress))
                    throw new InvalidOperationException("ServerAddress is required in app.config");

                var b = ServerAddress.TrimEnd('/');
                if (!b.EndsWith("/api-ext/2_2") && !b.EndsWith("/2_2"))
                    b += "/api-ext/2_2";

                return b;
            }
        }

        /// <summary>
        /// Validation runs during construction, so a caller never receives an instance whose
        /// required settings are blank. The exception message lists every missing setting.
        /// </summary>
        public SettingsService()
        {
            var validate = new Validate(this);
            if (!validate.IsValidConfig(out var error))
                throw new Exception($"[SevenRooms] Invalid configuration: {error}");
        }
    }

    /// <summary>
    /// Checks and logs an ISettingsService instance through reflection over the interface's
    /// properties, driven by the RequiredSetting and Sensitive attributes.
    /// </summary>
    internal class Validate
    {
        private readonly ISettingsService _settings;
        private readonly Resto.Front.Api.ILog _log = Resto.Front.Api.PluginContext.Log;

        internal Validate(ISettingsService settings) { _settings = settings; }

        public bool IsValidConfig(out string error)
        {
            _log.StartMethod();
            // The snapshot is logged before the required-settings check, so even a failing
            // configuration shows up in the log.
            _log.DebugInfo("Current settings:", BuildLogSafeView());
            var result = CheckRequiredSettings(out error);
            _log.FinishMethod();

            return result;
        }

        private bool CheckRequiredSettings(out string error)
        {
            var errorBuilder = new StringBuilder();
            var result = true;

            // The attributes are read from the interface's property declarations, not from
            // SettingsService. GetProperties on an interface returns only the properties declared
            // on that interface itself.
            foreach (var prop in typeof(ISettingsService).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (prop.GetCustomAttribute<RequiredSettingAttribute>() == null)
                    continue;

                string value = null;

                // Only string values count here. A getter that throws, or a property of another
                // type, leaves the value null and is reported as empty.
                try { value = prop.GetValue(_settings) as string; } catch { }

                if (string.IsNullOrWhiteSpace(value))
                {
                    var message = $"Required setting '{prop.Name}' is empty. Check app.config.";
                    _log.DebugWarn(message, null);
                    errorBuilder.AppendLine(message);
                    result = false;
                }
            }

            // The error text holds one line per missing setting and is empty when every required
            // setting has a value.
            error = errorBuilder.ToString();
            return result;
        }

        private Dictionary<string, object> BuildLogSafeView()
        {
            var view = new Dictionary<string, object>();

            foreach (var prop in typeof(ISettingsService).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                object value;
                // A getter that throws, such as BaseUrl without a server address, is shown as
                // "<unavailable>" instead of breaking the log output.
                try { value = prop.GetValue(_settings); } catch { value = "<unavailable>"; }

                // Properties marked Sensitive always appear as "***", whatever their value.
                view[prop.Name] = prop.GetCustomAttribute<SensitiveAttribute>() != null
                    ? "***"
                    : value;
            }

            return view;
        }
    }
}
