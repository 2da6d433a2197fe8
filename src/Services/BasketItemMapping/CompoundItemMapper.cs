/*
 * Expands a compound order item into basket lines. Each present component produces a "compound"
 * line followed by that component's own modifiers, and then the item's common modifiers come last,
 * in that order.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;

namespace SyrveSevenRooms.Services.BasketItemMapping
{
    internal static class CompoundItemMapper
    {
        internal static IEnumerable<BasketItem> Map(IOrderCompoundItem item)
        {
            var results = new List<BasketItem>();

            // Each component line takes the compound item's Amount as its quantity, so two halves
            // of a compound ordered twice each show quantity 2 with their own component price.
            results.AddRange(MapComponent(item.PrimaryComponent, item.Amount));

            if (item.SecondaryComponent != null)
                results.AddRange(MapComponent(item.SecondaryComponent, item.Amount));

            // Common modifiers apply to the whole compound, so they are appended once after both
            // components rather than per component.
            if (item.CommonModifiers != null)
                results.AddRange(ModifierMapper.Map(item.CommonModifiers));

            return results;
        }

        /// <summary>
        /// This is a lazy iterator, so nothing here runs until Map's AddRange enumerates it.
        /// </summary>
        private static IEnumerable<BasketItem> MapComponent(IOrderCompoundItemComponent component, decimal parentAmount)
        {
            yield return new BasketItem
            {
                Name = component.Product?.Name ?? "Unknown",
                Quantity = parentAmount,
                Price = component.Price,
                Type = "compound",
            };

            if (component.Modifiers != null)
                foreach (var mod in ModifierMapper.Map(component.Modifiers))
                    yield return mod;
        }
    }
}
