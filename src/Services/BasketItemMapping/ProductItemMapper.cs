/*
 * Maps a product order item to one "product" line carrying its amount and price, followed
 * immediately by one line per assigned modifier.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;

namespace SyrveSevenRooms.Services.BasketItemMapping
{
    internal static class ProductItemMapper
    {
        internal static IEnumerable<BasketItem> Map(IOrderProductItem item)
        {
            yield return new BasketItem
            {
                Name = item.Product?.Name ?? "Unknown",
                Quantity = item.Amount,
                Price = item.Price,
                Type = "product",
            };

            // Modifier lines follow their product directly, so the output order mirrors the
            // product-then-modifiers structure of the order.
            if (item.AssignedModifiers != null)
                foreach (var mod in ModifierMapper.Map(item.AssignedModifiers))
                    yield return mod;
        }
    }
}
