/*
 * Lazily turns modifier entries into "modifier" basket lines that carry their own amount and
 * price. An entry whose line cannot be built is logged and dropped, and the remaining entries are
 * still yielded.
 */
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;

namespace SyrveSevenRooms.Services.BasketItemMapping
{
    internal static class ModifierMapper
    {
        internal static IEnumerable<BasketItem> Map(IEnumerable<IOrderModifierItem> modifiers)
        {
            foreach (var m in modifiers)
            {
                BasketItem result;
                // The line is built inside the try and yielded after it because C# does not allow
                // yield return inside a try block that has a catch clause.
                try
                {
                    result = new BasketItem
                    {
                        Name = m.Product?.Name ?? "Unknown modifier",
                        Quantity = m.Amount,
                        Price = m.Price,
                        Type = "modifier",
                    };
                }
                catch (System.Exception ex)
                {
                    PluginContext.Log.DebugWarn($"Failed to map modifier: {ex.Message}", null);
                    // Only the failing modifier is skipped. An exception raised by the modifiers
                    // sequence itself while advancing is not caught here.
                    continue;
                }
                yield return result;
            }
        }
    }
}
