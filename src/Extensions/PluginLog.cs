/*
 * Extension methods on the till's ILog that put "[SevenRooms] " before every line. Info and
 * warning lines can carry an object serialized to JSON, and error lines carry the exception's
 * text.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace SyrveSevenRooms.Extensions
{
    /// <summary>
    /// The plug-in's log lines, tagged with the plug-in's name; data is written as JSON after the
    /// message.
    /// </summary>
    public static class PluginLog
    {
        private const string Prefix = "[SevenRooms] ";

        public static void DebugInfo(this ILog log, string message, object data = null)
        {
            log.Info(Prefix + WithData(message, data));
        }

        public static void DebugWarn(this ILog log, string message, object data = null)
        {
            log.Warn(Prefix + WithData(message, data));
        }

        /// <summary>
        /// A null exception logs the message alone; otherwise the exception's ToString follows a
        /// colon.
        /// </summary>
        public static void DebugError(this ILog log, string message, Exception exception)
        {
            log.Error(Prefix + message + (exception == null ? "" : ": " + exception));
        }

        /// <summary>
        /// The compiler fills caller with the calling member's name, so a call from Tick logs "Tick
        /// started".
        /// </summary>
        public static void StartMethod(this ILog log, [CallerMemberName] string caller = null)
        {
            log.Info(Prefix + caller + " started");
        }

        public static void FinishMethod(this ILog log, [CallerMemberName] string caller = null)
        {
            log.Info(Prefix + caller + " finished");
        }

        private static string WithData(string message, object data)
        {
            // Null data leaves the message unchanged.
            return data == null ? message : message + " " + JsonConvert.SerializeObject(data);
        }
    }
}
