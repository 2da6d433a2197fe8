// Stand-in for the till's plug-in API (Resto.Front.Api): the types and members that the plug-in
// calls, with no more. The till itself is played by Till.cs in this folder.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api
{
    /// <summary>The till constructs a plug-in's public class with no arguments and disposes it at unload.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static ILog Log { get; private set; }
        public static IIntegrationService Integration { get; private set; }

        /// <summary>Done by the till before it constructs a plug-in.</summary>
        public static void Attach(Till till)
        {
            Operations = till;
            Notifications = till;
            Log = till.Log;
            Integration = till;
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<Tuple<IOrder>> BeforeDeleteOrder { get; }
    }

    public interface IOperationService
    {
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        ISubmittedEntitiesResult SubmitChanges(IEditSession session, ICredentials credentials);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup group);
        IReadOnlyList<IOrderType> GetOrderTypes();
    }
}

namespace Resto.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) { Entity = entity; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
        IUser User { get; }
    }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminalsGroup
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface ITable
    {
        int Number { get; }
    }

    public interface IRestaurantSection
    {
        string Name { get; }
        IReadOnlyList<ITable> Tables { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Closed, Deleted }

    public enum OrderServiceTypes { DineIn }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    /// <summary>What an edit session can change: an order already in the till or one made in the session.</summary>
    public interface IOrderStub
    {
    }

    public interface IOrder : IOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        DateTime OpenTime { get; }
        IUser Waiter { get; }
    }

    public interface IProduct
    {
        string Name { get; }
    }

    public interface IService
    {
        string Name { get; }
    }

    public interface IOrderItem
    {
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
    }

    public interface IOrderProductItem : IOrderItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderItem
    {
        IService Service { get; }
        decimal Cost { get; }
    }

    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic)
        {
            Value = value;
            IsPublic = isPublic;
        }

        public string Value { get; }
        public bool IsPublic { get; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>An order made in an edit session, before the session is submitted.</summary>
    public interface INewOrderStub : IOrderStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Editors.Stubs;

    public interface IEditSession
    {
        INewOrderStub CreateOrder(ITable[] tables, IUser waiter, bool isBanquet, IOrderType orderType);
        void SetOrderType(IOrderType orderType, IOrderStub order);
        void AddOrderGuest(string name, IOrderStub order);
        void AddOrderExternalData(string key, ExternalDataItem item, IOrderStub order);
    }

    public interface ISubmittedEntitiesResult
    {
        IOrder Get(INewOrderStub stub);
    }
}
