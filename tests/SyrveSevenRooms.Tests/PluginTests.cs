/*
 * Checks the plug-in end to end, from construction to disposal. Constructing it validates the
 * settings written through TestTill.Set. Once running, it turns till order events into
 * UpdateBasket rows, which Baskets reads straight from the database. Each test gets its own
 * TestTill, which is disposed when the test ends.
 */
using System;
using System.Linq;
using SyrveSevenRooms.DAL;
using SyrveSevenRooms.Enums;
using Xunit;

namespace SyrveSevenRooms.Tests
{
    public sealed class PluginTests : IDisposable
    {
        private readonly TestTill _till = new TestTill();

        public void Dispose() => _till.Dispose();

        [Fact]
        public void UnfilledConfigIsRefusedWithTheEmptySettings()
        {
            // An empty value and a whitespace-only value both count as unfilled, and one exception
            // must name both settings. VenueId is left untouched, so it must not be named.
            TestTill.Set("ClientId", "");
            TestTill.Set("SyrveUserPin", " ");

            // ThrowsAny accepts any exception type, so only the message is pinned.
            var ex = Assert.ThrowsAny<Exception>(() => new SevenRoomsPlugin());

            Assert.Contains("Required setting 'ClientId' is empty", ex.Message);
            Assert.Contains("Required setting 'SyrveUserPin' is empty", ex.Message);
            Assert.DoesNotContain("VenueId", ex.Message);
        }

        [Fact]
        public void OrderChangesReachTheOutboxAndDisposeFlushesPendingBaskets()
        {
            // A one-minute debounce holds the open order's basket in memory, so only closing or
            // disposing can write it. SendUnlinkedBaskets lets orders with no reservation produce
            // baskets at all.
            TestTill.Set("BasketDebounceMs", 60000);
            TestTill.Set("SendUnlinkedBaskets", true);
            var till = _till.Till;
            var plugin = new SevenRoomsPlugin();

            var closed = till.OpenOrder(4);
            till.AddProduct(closed, "Soup", 6m);
            till.CloseOrder(closed);
            var open = till.OpenOrder(5);
            till.AddProduct(open, "Tea", 2m, 2);

            // Only the closed order has a row so far, because closing sends its basket at once
            // while Tea is still debouncing.
            Assert.Equal(new[] { closed.Number.ToString() }, Baskets().Select(b => b.CheckNumber));
            Assert.Contains("\"name\":\"Soup\"", Baskets()[0].PayloadJson);
            Assert.Contains("\"status\":\"CLOSED\"", Baskets()[0].PayloadJson);

            // Disposing must flush the still-debounced Tea basket.
            plugin.Dispose();

            // The Soup basket still waiting when the order closed is not sent after its CLOSED one.
            Assert.Single(Baskets(), b => b.CheckNumber == closed.Number.ToString());
            var flushed = Baskets().Single(b => b.CheckNumber == open.Number.ToString());
            Assert.Contains("\"name\":\"Tea\",\"quantity\":2.0,\"price\":2.0", flushed.PayloadJson);
            Assert.Contains("\"table_no\":\"5\"", flushed.PayloadJson);
        }

        /// <summary>
        /// A fresh context is used on every call, and ordering by Id makes insertion order the
        /// asserted order.
        /// </summary>
        private static DAL.Entities.OutboxEntity[] Baskets()
        {
            using (var db = new PluginDbContext())
                return db.Outbox.Where(o => o.EventType == OutboxEventType.UpdateBasket).OrderBy(o => o.Id).ToArray();
        }
    }
}
