/*
 * Flattens an order's items into one list of basket lines for the update payload. Each item is
 * sent by its runtime kind to the product, compound or service mapper, and any other kind adds
 * nothing. If mapping one item fails, it is logged and skipped, so the remaining items are still
 * sent.
 */
using Resto.Front.Api.Data.Orders;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;
using System;
using System.Collections.Generic;
using Resto.Front.Api;

namespace SyrveSevenRooms.Services.BasketItemMapping
{
    internal static class BasketItemsBuilder
    {
        internal static List<BasketItem> Build(IOrder order)
        {
            var items = new List<BasketItem>();

            foreach (var item in order.Items)
            {
                try
                {
                    var mapped = item switch
                    {
                        IOrderProductItem product => ProductItemMapper.Map(product),
                        IOrderCompoundItem compound => CompoundItemMapper.Map(compound),
                        IOrderServiceItem service => ServiceItemMapper.Map(service),
                        _ => Array.Empty<BasketItem>()
                    };

                    // The mappers return lazy sequences, so AddRange is where they actually run,
                    // which keeps exceptions thrown while yielding inside this try.
                    items.AddRange(mapped);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.DebugWarn($"Failed to map order item {item.GetType().Name}: {ex.Message}", null);
                    // Не бросаем - пропускаем битый элемент, остальные отправляем
                }
            }

            return items;
        }
    }
}
