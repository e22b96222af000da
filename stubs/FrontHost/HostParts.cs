// Example host, not the POS: the POS's side of the plug-in API, played on the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class HostUser : IUser
    {
        public HostUser(string name, bool isAdmin)
        {
            Name = name;
            IsAdmin = isAdmin;
        }

        public string Name { get; }
        public bool IsAdmin { get; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public static readonly PaymentType Cash = new PaymentType { Kind = PaymentTypeKind.Cash };
        public static readonly PaymentType Card = new PaymentType { Kind = PaymentTypeKind.Card };
        public PaymentTypeKind Kind { get; private set; }
    }

    public sealed class Payment : IPaymentItem, IPastOrderPayment
    {
        public Payment(IPaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public IPaymentType Type { get; }
        public IPaymentType PaymentType => Type;
        public decimal Sum { get; }
    }

    public sealed class PastOrder : IPastOrder
    {
        public PastOrder(int number, IEnumerable<IPastOrderPayment> payments)
        {
            Number = number;
            Payments = payments.ToList();
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public IEnumerable<IPastOrderPayment> Payments { get; }
    }

    public sealed class CashRegister : ICashRegisterInfo, IReceiptPrinter
    {
    }

    public sealed class ConsoleLog : ILog
    {
        public readonly List<string> Lines = new List<string>();

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", args.Length == 0 ? format : string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", args.Length == 0 ? format : string.Format(format, args));

        private void Write(string level, string message)
        {
            Lines.Add(level + " " + message);
            Console.Error.WriteLine("log " + level + " " + message);
        }
    }

    public sealed class HostNotifications : INotificationService
    {
        public readonly Subject<(CultureInfo, CultureInfo)> CultureChanged = new Subject<(CultureInfo, CultureInfo)>();
        public readonly BehaviorSubject<IUser> UserChanged = new BehaviorSubject<IUser>(null);
        public readonly Subject<(PaymentScreenUpdatedContext, IViewManager)> ScreenUpdated = new Subject<(PaymentScreenUpdatedContext, IViewManager)>();

        public IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged => CultureChanged;
        public IObservable<IUser> CurrentUserChanged => UserChanged;
        public IObservable<(PaymentScreenUpdatedContext context, IViewManager vm)> PaymentScreenUpdated => ScreenUpdated;
    }

    public sealed class MenuButton
    {
        public string Caption;
        public Action<(IViewManager vm, IReceiptPrinter printer)> Callback;
    }

    public sealed class HostOperations : IOperationService, IHostTerminalSettings, IRestaurant, ICurrencySettings
    {
        public readonly List<IChequeTaskProcessor> Processors = new List<IChequeTaskProcessor>();
        public readonly List<MenuButton> Buttons = new List<MenuButton>();
        public readonly List<string> Messages = new List<string>();
        public readonly List<XElement> Printed = new List<XElement>();
        public readonly List<PastOrder> PastOrders = new List<PastOrder>();
        public IReceiptPrinter Printer { get; set; } = new CashRegister();

        /// <summary>
        /// Culture is fixed to it-IT here, and UICulture is the same object, where the POS takes
        /// both from the terminal's settings.
        /// </summary>
        public CultureInfo Culture { get; } = new CultureInfo("it-IT");
        public CultureInfo UICulture => Culture;
        public ICurrencySettings Currency => this;
        public NumberFormatInfo FormatInfo => Culture.NumberFormat;

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            Processors.Add(processor);
            return Disposable.Create(() => Processors.Remove(processor));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = new MenuButton { Caption = caption, Callback = callback };
            Buttons.Add(button);
            return Disposable.Create(() => Buttons.Remove(button));
        }

        /// <summary>
        /// Only the code PS_ADM is ever granted, and only to a HostUser made as admin, where the
        /// POS checks any code against the user's rights; here an IUser of another class fails the
        /// cast.
        /// </summary>
        public bool CheckPermission(IUser user, string permissionCode) => permissionCode == "PS_ADM" && ((HostUser)user).IsAdmin;

        /// <summary>
        /// Source and timeout are ignored here, for notifications and error messages alike: the
        /// text is only kept and written to the console, where the POS shows it to the cashier.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan? timeout) => Keep("[notification] " + message);

        public void AddErrorMessage(string message, string source, TimeSpan? timeout) => Keep("[error message] " + message);

        public IHostTerminalSettings GetHostTerminalSettings() => this;

        public IRestaurant GetHostRestaurant() => this;

        public IPastOrder GetPastOrder(Guid orderId, int orderNumber) => PastOrders.Single(o => o.Id == orderId && o.Number == orderNumber);

        public IReceiptPrinter TryGetReceiptChequePrinter() => Printer;

        /// <summary>
        /// Prints the receipt document as text: a "pair" as its two sides, a "line" as a row of its
        /// symbols, "np" as a blank line and any other element as its text.
        /// </summary>
        public void Print(IReceiptPrinter printer, XElement document)
        {
            // The printer argument is ignored: every document is kept and written to the console
            // rather than sent to a device.
            Printed.Add(document);
            foreach (var element in document.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "pair": Console.WriteLine("{0,-20}{1,20}", (string)element.Attribute("left"), (string)element.Attribute("right")); break;
                    case "line": Console.WriteLine(new string(((string)element.Attribute("symbols"))[0], 40)); break;
                    default: Console.WriteLine(element.Value); break;
                }
            }
        }

        private void Keep(string message)
        {
            Messages.Add(message);
            Console.WriteLine(message);
        }
    }

    public sealed class ConsoleViewManager : IViewManager
    {
        public readonly List<string> Shown = new List<string>();

        public void ChangeProgressBarMessage(string message) => Show("[progress] " + message);

        public void ShowOkPopup(string title, string message) => Show($"[popup] {title}: {message}");

        public void ShowErrorPopup(string message) => Show("[error popup] " + message);

        /// <summary>
        /// Asks on the console: "y" is OK, anything else Cancel.
        /// </summary>
        public bool ShowOkCancelPopup(string title, string message)
        {
            Show($"[popup] {title}: {message} (y/n)");
            return Console.ReadLine()?.Trim() == "y";
        }

        private void Show(string text)
        {
            Shown.Add(text);
            Console.WriteLine(text);
        }
    }
}
