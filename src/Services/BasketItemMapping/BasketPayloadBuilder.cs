/*
 * Builds the basket update payload for an order. It takes the flattened item lines from
 * BasketItemsBuilder and adds the order number, tables, waiter and totals derived from the order.
 * The caller passes the status string, which also decides whether an end time is stamped.
 */
using System;
using System.Linq;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;
using SyrveSevenRooms.Extensions;
using Resto.Front.Api.Data.Orders;
using SyrveSevenRooms.Services;

namespace SyrveSevenRooms.Services.BasketItemMapping
{
    internal static class BasketPayloadBuilder
    {
        internal static BasketUpdatePayload Build(IOrder order, string status)
        {
            var items = BasketItemsBuilder.Build(order);

            // Multiple tables are joined without spaces, e.g. tables 5 and 12 give "5,12". A null
            // or empty table collection gives an empty string.
            var tableNo = order.Tables != null && order.Tables.Any()
                ? string.Join(",", order.Tables.Select(t => t.Number.ToString()))
                : "";

            var subtotal = order.FullSum;
            var total = order.ResultSum;
            // Tax is the surplus of the result sum over the full sum, floored at zero. For
            // example, full 100 and result 110 give tax 10, while a discounted result of 90 gives
            // 0 rather than -10.
            var tax = total - subtotal;
            if (tax < 0) tax = 0;

            // EndTime is filled only when status equals "CLOSED" exactly, using the current UTC
            // time. Tips and AdminFee are always sent as zero.
            return new BasketUpdatePayload
            {
                CheckNumber = order.Number.ToString(),
                Status = status,
                TableNo = tableNo,
                Items = items,
                Subtotal = subtotal,
                Tax = tax,
                Tips = 0,
                Total = total,
                AdminFee = 0,
                StartTime = order.OpenTime.ToSortable(),
                EndTime = status == "CLOSED" ? DateTime.UtcNow.ToSortable() : null,
                EmployeeName = order.Waiter?.Name,
                EmployeeId = order.Waiter?.Id.ToString(),
            };
        }
    }
}
