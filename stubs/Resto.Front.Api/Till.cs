// Stands in for the till (Syrve Front): one plain in-memory till with a hall of tables, orders with
// their items, sums, waiter, open time and external data. Staff actions are public methods; each
// change raises OrderChanged, as the till notifies its plug-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api
{
    public sealed class Till : IOperationService, INotificationService, IIntegrationService
    {
        private readonly object _sync = new object();
        private readonly string _dataDir;
        private readonly List<Order> _orders = new List<Order>();
        private readonly Section _hall;
        private readonly Group _group = new Group();
        private readonly IOrderType[] _orderTypes = { new OrderType("Dine in", OrderServiceTypes.DineIn) };
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<Tuple<IOrder>> _beforeDelete = new Subject<Tuple<IOrder>>();
        private int _lastNumber;

        public Till(string dataStorageDirectory, int tableCount = 20)
        {
            _dataDir = dataStorageDirectory;
            _hall = new Section("Hall", Enumerable.Range(1, tableCount).Select(n => (ITable)new Table(n)).ToList());
        }

        public ILog Log { get; } = new ConsoleLog();

        /// <summary>The waiter that staff actions open orders under.</summary>
        public IUser Waiter { get; } = new User("Waiter");

        // --- What the plug-in calls ---

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public IObservable<Tuple<IOrder>> BeforeDeleteOrder => _beforeDelete;

        public string GetDataStorageDirectoryPath() => _dataDir;

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed)
        {
            lock (_sync)
                return _orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted)
                                       && (includeClosed || o.Status != OrderStatus.Closed)).ToList<IOrder>();
        }

        public ICredentials AuthenticateByPin(string pin)
        {
            if (string.IsNullOrEmpty(pin))
                throw new UnauthorizedAccessException("A PIN is required to sign in");
            return new Credentials(new User("PIN " + pin));
        }

        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntitiesResult SubmitChanges(IEditSession session, ICredentials credentials)
        {
            if (credentials == null) throw new UnauthorizedAccessException("Changes need credentials");
            var edit = (EditSession)session;
            var created = new Dictionary<INewOrderStub, Order>();
            var changed = new List<Order>();
            lock (_sync)
            {
                foreach (var change in edit.Changes)
                {
                    var order = change.Stub is NewOrder stub
                        ? (created.TryGetValue(stub, out var made) ? made : created[stub] = Open(stub.Tables, stub.Waiter ?? credentials.User))
                        : (Order)change.Stub;
                    change.Apply(order);
                    if (!changed.Contains(order)) changed.Add(order);
                }
            }
            foreach (var order in changed) Raise(order);
            return new SubmitResult(created);
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key)
        {
            lock (_sync)
                return ((Order)order).ExternalData.TryGetValue(key, out var item) ? item.Value : null;
        }

        public ITerminalsGroup GetHostTerminalsGroup() => _group;

        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group) => new[] { _hall };

        public IReadOnlyList<IOrderType> GetOrderTypes() => _orderTypes;

        // --- What the staff does ---

        public IOrder OpenOrder(params int[] tables)
        {
            Order order;
            lock (_sync) order = Open(FindTables(tables), Waiter);
            return Raise(order);
        }

        public IOrder AddProduct(IOrder order, string name, decimal price, decimal amount = 1,
                                 string modifier = null, decimal modifierPrice = 0)
        {
            var mods = modifier == null
                ? new List<IOrderModifierItem>()
                : new List<IOrderModifierItem> { new ModifierItem(new Named(modifier), amount, modifierPrice) };
            return Change(order, o => o.Items.Add(new ProductItem(new Named(name), amount, price, mods)));
        }

        public IOrder AddCombo(IOrder order, string primary, decimal primaryPrice, string secondary,
                               decimal secondaryPrice, decimal amount = 1)
        {
            var item = new CompoundItem(amount,
                new Component(new Named(primary), primaryPrice),
                secondary == null ? null : new Component(new Named(secondary), secondaryPrice));
            return Change(order, o => o.Items.Add(item));
        }

        public IOrder AddService(IOrder order, string name, decimal cost)
        {
            return Change(order, o => o.Items.Add(new ServiceItem(new Named(name), cost)));
        }

        public IOrder MoveOrder(IOrder order, params int[] tables)
        {
            return Change(order, o => o.Tables = FindTables(tables));
        }

        public IOrder CloseOrder(IOrder order)
        {
            return Change(order, o => o.Status = OrderStatus.Closed);
        }

        /// <summary>Plug-ins hear BeforeDeleteOrder first, then the order changes to Deleted.</summary>
        public void DeleteOrder(IOrder order)
        {
            _beforeDelete.OnNext(Tuple.Create(order));
            Change(order, o => o.Status = OrderStatus.Deleted);
        }

        // --- The till's own workings ---

        private Order Open(IReadOnlyList<ITable> tables, IUser waiter)
        {
            var order = new Order(++_lastNumber, tables ?? new List<ITable>(), waiter);
            _orders.Add(order);
            return order;
        }

        private List<ITable> FindTables(int[] numbers)
        {
            return numbers.Select(n => _hall.Tables.FirstOrDefault(t => t.Number == n)
                                       ?? throw new ArgumentException("No table " + n + " in the hall")).ToList();
        }

        private IOrder Change(IOrder order, Action<Order> change)
        {
            var o = (Order)order;
            lock (_sync)
            {
                if (o.Status != OrderStatus.New)
                    throw new InvalidOperationException("Order " + o.Number + " is " + o.Status);
                change(o);
            }
            return Raise(o);
        }

        private IOrder Raise(Order order)
        {
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            return order;
        }

        private sealed class ConsoleLog : ILog
        {
            public void Info(string message) => Write("INFO", message);
            public void Warn(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);
            private static void Write(string level, string message) =>
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
        }

        private sealed class Order : IOrder
        {
            public Order(int number, IReadOnlyList<ITable> tables, IUser waiter)
            {
                Number = number;
                Tables = tables;
                Waiter = waiter;
            }

            public Guid Id { get; } = Guid.NewGuid();
            public int Number { get; }
            public OrderStatus Status { get; set; } = OrderStatus.New;
            public IReadOnlyList<ITable> Tables { get; set; }
            public List<IOrderItem> Items { get; } = new List<IOrderItem>();
            IReadOnlyList<IOrderItem> IOrder.Items => Items.ToList();
            public decimal FullSum => Items.Sum(Cost);
            public decimal ResultSum => FullSum;
            public DateTime OpenTime { get; } = DateTime.Now;
            public IUser Waiter { get; }
            public IOrderType OrderType { get; set; }
            public List<string> Guests { get; } = new List<string>();
            public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();

            private static decimal Cost(IOrderItem item)
            {
                switch (item)
                {
                    case ProductItem p: return p.Amount * p.Price + Modifiers(p.AssignedModifiers);
                    case CompoundItem c:
                        return c.Amount * (c.PrimaryComponent.Price + (c.SecondaryComponent?.Price ?? 0));
                    case ServiceItem s: return s.Cost;
                    default: return 0;
                }
            }

            private static decimal Modifiers(IEnumerable<IOrderModifierItem> mods) => mods.Sum(m => m.Amount * m.Price);
        }

        private sealed class Named : IProduct, IService
        {
            public Named(string name) { Name = name; }
            public string Name { get; }
        }

        private sealed class ModifierItem : IOrderModifierItem
        {
            public ModifierItem(IProduct product, decimal amount, decimal price) { Product = product; Amount = amount; Price = price; }
            public IProduct Product { get; }
            public decimal Amount { get; }
            public decimal Price { get; }
        }

        private sealed class ProductItem : IOrderProductItem
        {
            public ProductItem(IProduct product, decimal amount, decimal price, IReadOnlyList<IOrderModifierItem> modifiers)
            { Product = product; Amount = amount; Price = price; AssignedModifiers = modifiers; }
            public IProduct Product { get; }
            public decimal Amount { get; }
            public decimal Price { get; }
            public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        }

        private sealed class Component : IOrderCompoundItemComponent
        {
            public Component(IProduct product, decimal price) { Product = product; Price = price; }
            public IProduct Product { get; }
            public decimal Price { get; }
            public IReadOnlyList<IOrderModifierItem> Modifiers { get; } = new List<IOrderModifierItem>();
        }

        private sealed class CompoundItem : IOrderCompoundItem
        {
            public CompoundItem(decimal amount, IOrderCompoundItemComponent primary, IOrderCompoundItemComponent secondary)
            { Amount = amount; PrimaryComponent = primary; SecondaryComponent = secondary; }
            public decimal Amount { get; }
            public IOrderCompoundItemComponent PrimaryComponent { get; }
            public IOrderCompoundItemComponent SecondaryComponent { get; }
            public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; } = new List<IOrderModifierItem>();
        }

        private sealed class ServiceItem : IOrderServiceItem
        {
            public ServiceItem(IService service, decimal cost) { Service = service; Cost = cost; }
            public IService Service { get; }
            public decimal Cost { get; }
        }

        private sealed class Table : ITable
        {
            public Table(int number) { Number = number; }
            public int Number { get; }
        }

        private sealed class Section : IRestaurantSection
        {
            public Section(string name, IReadOnlyList<ITable> tables) { Name = name; Tables = tables; }
            public string Name { get; }
            public IReadOnlyList<ITable> Tables { get; }
        }

        private sealed class Group : ITerminalsGroup
        {
            public Guid Id { get; } = Guid.NewGuid();
        }

        private sealed class OrderType : IOrderType
        {
            public OrderType(string name, OrderServiceTypes type) { Name = name; OrderServiceType = type; }
            public string Name { get; }
            public OrderServiceTypes OrderServiceType { get; }
        }

        private sealed class User : IUser
        {
            public User(string name) { Name = name; }
            public Guid Id { get; } = Guid.NewGuid();
            public string Name { get; }
        }

        private sealed class Credentials : ICredentials
        {
            public Credentials(IUser user) { User = user; }
            public IUser User { get; }
        }

        private sealed class NewOrder : INewOrderStub
        {
            public NewOrder(IReadOnlyList<ITable> tables, IUser waiter) { Tables = tables; Waiter = waiter; }
            public IReadOnlyList<ITable> Tables { get; }
            public IUser Waiter { get; }
        }

        private sealed class Edit
        {
            public Edit(IOrderStub stub, Action<Order> apply) { Stub = stub; Apply = apply; }
            public IOrderStub Stub { get; }
            public Action<Order> Apply { get; }
        }

        /// <summary>Records changes; nothing reaches the till until SubmitChanges.</summary>
        private sealed class EditSession : IEditSession
        {
            public List<Edit> Changes { get; } = new List<Edit>();

            public INewOrderStub CreateOrder(ITable[] tables, IUser waiter, bool isBanquet, IOrderType orderType)
            {
                var stub = new NewOrder(tables?.ToList() ?? new List<ITable>(), waiter);
                Changes.Add(new Edit(stub, o => o.OrderType = orderType));
                return stub;
            }

            public void SetOrderType(IOrderType orderType, IOrderStub order) =>
                Changes.Add(new Edit(order, o => o.OrderType = orderType));

            public void AddOrderGuest(string name, IOrderStub order) =>
                Changes.Add(new Edit(order, o => o.Guests.Add(name)));

            public void AddOrderExternalData(string key, ExternalDataItem item, IOrderStub order) =>
                Changes.Add(new Edit(order, o => o.ExternalData[key] = item));
        }

        private sealed class SubmitResult : ISubmittedEntitiesResult
        {
            private readonly Dictionary<INewOrderStub, Order> _created;
            public SubmitResult(Dictionary<INewOrderStub, Order> created) { _created = created; }
            public IOrder Get(INewOrderStub stub) => _created[stub];
        }
    }
}
