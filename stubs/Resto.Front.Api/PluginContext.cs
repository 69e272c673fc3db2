// Stand-in for the POS host's plug-in API (Resto.Front.Api): only the types and members the Logus plug-in
// uses. PluginContext hands the plug-in the in-memory host (InMemoryHost.cs) that the host program sets up.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface ICredentials
    {
    }

    public interface IEditSession
    {
        void AddDiscount(IDiscountType discountType, IOrder order);
        void DeleteDiscount(IDiscountItem discountItem, IOrder order);
    }

    public interface IOperationService
    {
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IDiscountType GetDiscountTypeById(Guid id);
        IDiscountType TryGetDiscountTypeById(Guid id);
        IEditSession CreateEditSession();
        ICredentials AuthenticateByPin(string pin);
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<Tuple<IOrder, IOperationService, IViewManager>> callback);
        void AddErrorMessage(string message, string title);
        void AddErrorMessage(string message, string title, TimeSpan timeout);
        void AddNotificationMessage(string message, string title, TimeSpan timeout);
    }

    public static class PluginContext
    {
        /// <summary>
        /// Set by the host program before it creates the plug-in.
        /// </summary>
        public static InMemoryHost Host { get; set; }

        public static ILog Log => Host;
        public static IOperationService Operations => Host;
        public static INotificationService Notifications => Host;
        public static IIntegrationService Integration => Host;

        public static void Shutdown() => Host.Shutdown();
    }
}

namespace Resto.Front.Api.Attributes
{
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    public sealed class NotNullAttribute : Attribute
    {
    }
}
