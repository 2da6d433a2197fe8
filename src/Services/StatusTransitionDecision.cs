/*
 * A decision value passed from the matching engine to ReservationSyncService: a kind plus the
 * tables and times that kind needs. It can be built only through the shared instances and the two
 * factories.
 */
using System.Collections.Generic;

namespace SyrveSevenRooms.Services
{
    internal enum TransitionKind
    {
        NoAction,
        Cancelled,
        ClearWait,
        OpenOrder,
        WaitForOrderOn
    }

    /// <summary>
    /// What a reservation's new status asks for: nothing, an order opened on its tables, or a wait
    /// for an order on them; times are sortable UTC text.
    /// </summary>
    internal sealed class StatusTransitionDecision
    {
        /// <summary>
        /// Shared instances for the kinds that carry no data; their Tables is one empty list shared
        /// by every use.
        /// </summary>
        public static readonly StatusTransitionDecision NoAction = new StatusTransitionDecision(TransitionKind.NoAction);
        public static readonly StatusTransitionDecision Cancelled = new StatusTransitionDecision(TransitionKind.Cancelled);
        public static readonly StatusTransitionDecision ClearWait = new StatusTransitionDecision(TransitionKind.ClearWait);

        private StatusTransitionDecision(TransitionKind kind, List<string> tables = null,
                                         string firstArrivedAt = null, string expiresAt = null)
        {
            Kind = kind;
            // Never null, so callers can loop over or join Tables without a check.
            Tables = tables ?? new List<string>();
            FirstArrivedAt = firstArrivedAt;
            ExpiresAt = expiresAt;
        }

        public TransitionKind Kind { get; }
        public List<string> Tables { get; }
        public string FirstArrivedAt { get; }
        public string ExpiresAt { get; }

        /// <summary>
        /// No expiry time, since the order is opened at once.
        /// </summary>
        public static StatusTransitionDecision OpenOrder(List<string> tables, string firstArrivedAt)
        {
            return new StatusTransitionDecision(TransitionKind.OpenOrder, tables, firstArrivedAt);
        }

        /// <summary>
        /// ApplyReservation stores both times along with the WaitingTableOpen state.
        /// </summary>
        public static StatusTransitionDecision WaitForOrderOn(List<string> tables, string firstArrivedAt, string expiresAt)
        {
            return new StatusTransitionDecision(TransitionKind.WaitForOrderOn, tables, firstArrivedAt, expiresAt);
        }
    }
}
