/*
 * Maps a service order item to a single "service" basket line.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;

namespace SyrveSevenRooms.Services.BasketItemMapping
{
    internal static class ServiceItemMapper
    {
        internal static IEnumerable<BasketItem> Map(IOrderServiceItem item)
        {
            // A service has no amount here, so the quantity is fixed at 1 and the price is the
            // item's Cost.
            yield return new BasketItem
            {
                Name = item.Service?.Name ?? "Unknown service",
                Quantity = 1,
                Price = item.Cost,
                Type = "service",
            };
        }
    }
}
