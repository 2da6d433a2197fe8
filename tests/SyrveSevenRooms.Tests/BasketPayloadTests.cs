/*
 * Checks that BasketPayloadBuilder turns a till order into a basket update: one line per product,
 * modifier, combo part and service, the table numbers joined, the sums, and a tax taken as the
 * result sum over the full sum, never below zero. xUnit makes a new instance for each test, so
 * each test gets its own TestTill, released through Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using SyrveSevenRooms.Services.BasketItemMapping;
using Xunit;

namespace SyrveSevenRooms.Tests
{
    public sealed class BasketPayloadTests : IDisposable
    {
        private readonly TestTill _till = new TestTill();

        public void Dispose() => _till.Dispose();

        [Fact]
        public void TillOrderMapsToBasketLines()
        {
            var till = _till.Till;
            // Opened at tables 12 and 3, which the basket joins with a comma.
            var order = till.OpenOrder(12, 3);
            till.AddProduct(order, "Steak", 20m, 2, "Pepper sauce", 1.5m);
            till.AddCombo(order, "Burger", 8m, "Fries", 3m);
            till.AddService(order, "Corkage", 5m);

            var basket = BasketPayloadBuilder.Build(order, "OPEN");

            Assert.Equal(order.Number.ToString(), basket.CheckNumber);
            Assert.Equal("12,3", basket.TableNo);
            Assert.Equal(new[] { "Steak:product:2:20", "Pepper sauce:modifier:2:1.5", "Burger:compound:1:8",
                                 "Fries:compound:1:3", "Corkage:service:1:5" },
                         basket.Items.Select(i => $"{i.Name}:{i.Type}:{i.Quantity}:{i.Price}"));
            // Subtotal traced: 2 × 20 for the steak, 2 × 1.5 for the sauce, which follows the
            // steak's amount, 8 + 3 for the combo parts and 5 for corkage, so 40 + 3 + 11 + 5 =
            // 59.
            Assert.Equal(59m, basket.Subtotal);
            Assert.Equal(59m, basket.Total);
            // Tax is zero here because the result sum does not exceed the full sum.
            Assert.Equal(0m, basket.Tax);
            Assert.Equal(till.Waiter.Name, basket.EmployeeName);
            Assert.Null(basket.EndTime);
            // EndTime stays null for OPEN and is set for CLOSED.
            Assert.NotNull(BasketPayloadBuilder.Build(order, "CLOSED").EndTime);

            // A weighed or fractional amount is sent as it stands, not cut to a whole number.
            var weighed = till.OpenOrder(5);
            till.AddProduct(weighed, "Rice", 4m, 0.25m, "Butter", 2m);
            till.AddCombo(weighed, "Burger", 8m, null, 0m, 0.5m);
            Assert.Equal(new[] { "Rice:0.25", "Butter:0.25", "Burger:0.5" },
                         BasketPayloadBuilder.Build(weighed, "OPEN").Items.Select(i => $"{i.Name}:{i.Quantity}"));
        }

        [Fact]
        public void TaxIsResultOverFullSumAndNeverNegative()
        {
            // Tax is ResultSum minus FullSum: 12 − 10 = 2.
            Assert.Equal(2m, BasketPayloadBuilder.Build(new SumsOnly(10m, 12m), "OPEN").Tax);
            var discounted = BasketPayloadBuilder.Build(new SumsOnly(10m, 8m), "OPEN");
            // Here 8 − 10 = −2 is raised to 0, while Total still takes the result sum of 8.
            Assert.Equal(0m, discounted.Tax);
            Assert.Equal(8m, discounted.Total);
            // An order with no tables gives an empty TableNo.
            Assert.Equal("", discounted.TableNo);
        }

        /// <summary>An order that has only sums, as after a discount or a surcharge.</summary>
        private sealed class SumsOnly : IOrder
        {
            public SumsOnly(decimal full, decimal result) { FullSum = full; ResultSum = result; }
            public Guid Id { get; } = Guid.NewGuid();
            public int Number => 1;
            public OrderStatus Status => OrderStatus.New;
            public IReadOnlyList<ITable> Tables { get; } = new List<ITable>();
            public IReadOnlyList<IOrderItem> Items { get; } = new List<IOrderItem>();
            public decimal FullSum { get; }
            public decimal ResultSum { get; }
            public DateTime OpenTime => DateTime.Now;
            public IUser Waiter => null;
        }
    }
}
