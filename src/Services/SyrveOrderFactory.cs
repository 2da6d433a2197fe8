/*
 * Creates a Syrve dine-in order for a reservation and returns its Id and check number as strings.
 * Requested table numbers are resolved against the host terminal group's restaurant sections. The
 * order is created with any tables found, given the first DineIn order type if one exists and a
 * guest named from the reservation, and then submitted. A second edit session, which needs the
 * order returned by the first submit, attaches the reservation ID as external data under the same
 * key the integration service reads. Exceptions are not caught here and reach the caller.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Security;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.Services.Cfg;

namespace SyrveSevenRooms.Services
{
    internal sealed class SyrveOrderFactory : ISyrveOrderCreator
    {
        private readonly IRepository _repo;
        private readonly ILog _log;

        public SyrveOrderFactory(IRepository repo, ILog log)
        {
            _repo = repo; _log = log;
        }

        public (string orderId, string checkNumber) CreateOrder(string reservationId, List<string> tableNumbers)
        {
            var credentials = PluginContext.Operations.GetCredentials();

            var sections = PluginContext.Operations.GetTerminalsGroupRestaurantSections(
                PluginContext.Operations.GetHostTerminalsGroup());

            var syrveTables = new List<ITable>();
            foreach (var tableNum in tableNumbers)
            {
                foreach (var section in sections)
                {
                    // Numbers are compared as strings and the search stops at the first section
                    // holding the table; unknown numbers are skipped. For example, ["4","99"]
                    // where only table 4 exists yields one table.
                    var syrveTable = section.Tables.FirstOrDefault(t => t.Number.ToString() == tableNum);
                    if (syrveTable != null) { syrveTables.Add(syrveTable); break; }
                }
            }

            var editSession = PluginContext.Operations.CreateEditSession();
            // With no table found the order is created without tables rather than with an empty
            // array.
            var tableArray = syrveTables.Count > 0 ? syrveTables.ToArray() : null;

            INewOrderStub newOrder = editSession.CreateOrder(
                tableArray, null, false, null);

            var dineInType = PluginContext.Operations.GetOrderTypes()
                .FirstOrDefault(ot => ot.OrderServiceType == OrderServiceTypes.DineIn);
            if (dineInType != null)
                editSession.SetOrderType(dineInType, newOrder);

            // Add guest name so Syrve shows who this check is for
            var reservation = _repo.GetReservation(reservationId);
            string guestName = reservation != null && !string.IsNullOrEmpty(reservation.GuestName)
                ? reservation.GuestName : null;
            // Called even when guestName is null, that is, when the reservation or guest name is
            // missing.
            editSession.AddOrderGuest(guestName, newOrder);

            var changeResult = PluginContext.Operations.SubmitChanges(editSession, credentials);
            // Retrieves the created order from the submit result, which the second session needs
            // for its external data.
            var order = changeResult.Get(newOrder);

            var externalDataSession = PluginContext.Operations.CreateEditSession();
            externalDataSession.AddOrderExternalData(SettingsService.ExternalDataKey,
                new ExternalDataItem(reservationId, false), order);
            PluginContext.Operations.SubmitChanges(externalDataSession, credentials);

            _log.DebugInfo($"Created Syrve order {order.Id} (check {order.Number}) for reservation {reservationId}");

            return (order.Id.ToString(), order.Number.ToString());
        }
    }
}
