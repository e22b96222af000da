// Example host, not the POS: it sets the plug-in context, creates the plug-in as the POS does and
// turns each typed command into one event of the POS. It grants no licence.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.EvvaTor;
using Resto.Front.Api.EvvaTor.Helpers;
using Resto.Front.Api.OperationContexts;

namespace FrontHost
{
    public sealed class Host
    {
        public const string Help = "Commands: user NAME [admin] | buttons | press N | cash SUM | card SUM | close | refund ORDER | payin SUM | payout SUM | culture NAME | quit";

        public readonly ConsoleLog Log = new ConsoleLog();
        public readonly HostOperations Operations = new HostOperations();
        public readonly HostNotifications Notifications = new HostNotifications();
        public readonly ConsoleViewManager View = new ConsoleViewManager();
        public readonly CashRegister Register = new CashRegister();
        public readonly SolvanoPlugin Plugin;
        private readonly List<Payment> screen = new List<Payment>();

        public Host()
        {
            PluginContext.Log = Log;
            PluginContext.Operations = Operations;
            PluginContext.Notifications = Notifications;
            Plugin = new SolvanoPlugin();
            // Mono has no WPF: the window helper fails to load once here, so that later on only
            // the line that opens a window fails, not the whole method that holds it.
            try
            {
                RuntimeHelpers.RunClassConstructor(typeof(StaHelper).TypeHandle);
            }
            catch (TypeLoadException)
            {
            }
        }

        private IChequeTaskProcessor Processor => Operations.Processors.Single();
        private IUser User => Notifications.UserChanged.Value;

        public static void Main()
        {
            var host = new Host();
            Console.WriteLine(Help);
            string line;
            while ((line = Console.ReadLine()) != null && host.Execute(line))
            {
            }
        }

        /// <summary>
        /// Runs one command; an exception out of the plug-in is shown as the POS's error. Returns
        /// false after quit.
        /// </summary>
        public bool Execute(string line)
        {
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "user":
                        Notifications.UserChanged.OnNext(new HostUser(words[1], words.Length > 2 && words[2] == "admin"));
                        break;
                    case "buttons":
                        for (var i = 0; i < Operations.Buttons.Count; i++)
                            Console.WriteLine($"{i + 1}. {Operations.Buttons[i].Caption}");
                        break;
                    case "press":
                        Operations.Buttons[int.Parse(words[1]) - 1].Callback((View, Operations.Printer));
                        break;
                    case "cash":
                    case "card":
                        screen.Add(new Payment(words[0] == "cash" ? PaymentType.Cash : PaymentType.Card, Sum(words[1])));
                        Notifications.ScreenUpdated.OnNext((new PaymentScreenUpdatedContext(screen.ToList()), View));
                        break;
                    case "close":
                        var number = Operations.PastOrders.Count + 1;
                        // Close and refund call only BeforeDoCheckAction: no cheque is printed and
                        // AfterDoCheckAction is never called, where the POS prints the cheque
                        // between the two calls.
                        Processor.BeforeDoCheckAction(new ChequeTask { OrderId = Guid.NewGuid(), OrderNumber = number }, Register, new CashRegisterChequeExtensions(), View);
                        Operations.PastOrders.Add(new PastOrder(number, screen));
                        screen.Clear();
                        Console.WriteLine($"Cheque closed: order {number}");
                        break;
                    case "refund":
                        var order = Operations.PastOrders[int.Parse(words[1]) - 1];
                        Processor.BeforeDoCheckAction(new ChequeTask { OrderId = Guid.NewGuid(), OrderNumber = Operations.PastOrders.Count + 1, IsRefund = true }, Register, new CashRegisterChequeExtensions { PastOrderId = order.Id, PastOrderNumber = order.Number }, View);
                        Console.WriteLine($"Order {order.Number} refunded");
                        break;
                    case "payin":
                        // Pay-in and pay-out call only their Before methods, with no After call
                        // such as the POS makes, and the cashier stays null until a user command
                        // has been typed.
                        Processor.BeforePayIn(Register, Sum(words[1]), false, User, View);
                        Console.WriteLine("Pay-in done");
                        break;
                    case "payout":
                        var sum = Sum(words[1]);
                        Processor.BeforePayOut(Register, sum, ref sum, false, User, View);
                        Console.WriteLine($"Paid out {sum}");
                        break;
                    case "culture":
                        var culture = new CultureInfo(words[1]);
                        Notifications.CultureChanged.OnNext((culture, culture));
                        break;
                    case "quit":
                        Plugin.Dispose();
                        return false;
                    default:
                        Console.WriteLine(Help);
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"POS error: {e.GetType().Name}: {e.Message}");
                return words[0] != "quit";
            }
            return true;
        }

        private static decimal Sum(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);
    }
}
