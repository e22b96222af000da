// Stand-in of the POS plug-in API: the plug-in's entry points, set by whoever plays the host.
using System;
using System.Globalization;
using System.Xml.Linq;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// All three are null until someone sets them, so a host must set them before it creates the
    /// plug-in; the POS fills the context itself.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Error(string message);
        void ErrorFormat(string format, params object[] args);
    }

    public interface INotificationService
    {
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
        IObservable<IUser> CurrentUserChanged { get; }
        IObservable<(PaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenUpdated { get; }
    }

    public interface IOperationService
    {
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        bool CheckPermission(IUser user, string permissionCode);
        void AddNotificationMessage(string message, string source, TimeSpan? timeout);
        void AddErrorMessage(string message, string source, TimeSpan? timeout);
        IHostTerminalSettings GetHostTerminalSettings();
        IRestaurant GetHostRestaurant();
        IPastOrder GetPastOrder(Guid orderId, int orderNumber);
        IReceiptPrinter TryGetReceiptChequePrinter();
        void Print(IReceiptPrinter printer, XElement document);
    }

    public interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
        CultureInfo UICulture { get; }
    }
}
