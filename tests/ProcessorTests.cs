/*
 * Tests the processor's cash hooks (cheque close, refund, pay-in and pay-out) and its polling
 * calls against a fake device. The constructor links the device's withdrawal and last-transaction
 * answers so that a withdrawal succeeds in full unless a test overrides it. Helpers set up each
 * scenario: ShowScreen pushes payments to the payment screen, CloseCheque runs the before-cheque
 * hook for a sale or a refund, and PayOut runs the pay-out hook on a 500.00 drawer. Levels sets
 * the note levels the device reports, and Poll feeds one active-transaction answer and reads
 * whether polling should stop. Assertions check requests sent, popups, operation messages and
 * printed slips.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FrontHost;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.EvvaTor.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Xunit;

namespace Resto.Front.Api.EvvaTor.Tests
{
    public class ProcessorTests : HostTest
    {
        /// <summary>
        /// Failure text raised when a pay-out cannot be covered; compared against exception
        /// messages.
        /// </summary>
        private const string NotEnoughCash = "Non sono sufficienti banconote nel Pinpad per erogare il resto.";
        private static readonly string NL = Environment.NewLine;

        public ProcessorTests()
        {
            // StartWithdrawal records the cents asked for, and LastTransaction reports that same
            // amount as requested and dispensed, so by default every withdrawal is paid in full.
            var amount = 0;
            Device.Answers["/transaction/StartWithdrawal"] = body => { amount = (int)body["amount"]; return FakeDevice.Ok(null); };
            Device.Answers["/device/LastTransaction"] = body => FakeDevice.Ok(new { requested = amount, dispensed = amount, notDispensed = 0 });
        }

        /// <summary>
        /// Cents of the latest withdrawal request; throws if none was sent.
        /// </summary>
        private int Withdrawn => (int)Device.Requests.Last(r => r.Path == "/transaction/StartWithdrawal").Body["amount"];

        /// <summary>
        /// Pushes a screen update, as the host would, so the processor learns which payments are
        /// currently entered.
        /// </summary>
        private static void ShowScreen(params Payment[] payments) => Host.Notifications.ScreenUpdated.OnNext((new PaymentScreenUpdatedContext(payments), Host.View));

        /// <summary>
        /// A non-null past order turns the cheque into a refund and passes its id and number in the
        /// cheque extensions.
        /// </summary>
        private static void CloseCheque(PastOrder refunded = null) =>
            Processor.BeforeDoCheckAction(new ChequeTask { OrderId = Guid.NewGuid(), OrderNumber = 99, IsRefund = refunded != null }, Host.Register,
                new CashRegisterChequeExtensions { PastOrderId = refunded?.Id, PastOrderNumber = refunded?.Number }, Host.View);

        /// <summary>The drawer holds 500.00; only the sum asked for is withdrawn.</summary>
        private static decimal PayOut(decimal sum)
        {
            // The hook takes the sum by ref and may lower it, so the returned value is the amount
            // actually paid out.
            var paid = sum;
            Processor.BeforePayOut(Host.Register, 500, ref paid, false, null, Host.View);
            return paid;
        }

        /// <summary>
        /// Each tuple becomes one EUR entry in the AllLevels reply, holding the value in cents, the
        /// note count and the routing.
        /// </summary>
        private void Levels(params (int Value, int Level, string Routing)[] levels) =>
            Device.Answers["/device/AllLevels"] = body => FakeDevice.Ok(levels.Select(l => new { value = l.Value, currency = "EUR", level = l.Level, routing = l.Routing }));

        /// <summary>
        /// Reads the right-hand text of the slip's one pair with the given left label; throws if
        /// the label is absent or repeated.
        /// </summary>
        private static string Figure(XElement slip, string left) => (string)slip.Elements("pair").Single(p => (string)p.Attribute("left") == left).Attribute("right");

        private bool Poll(string operation, int inserted)
        {
            // The flag is reset first so the result reflects only this answer.
            APICalls.IsTransactionFinished = false;
            Device.Answers["/device/ActiveTransaction"] = body => FakeDevice.Ok(new { operation, requested = 1000, inserted, dispensed = 0, notDispensed = 0 });
            APICalls.ActiveTransaction();
            return APICalls.IsTransactionFinished;
        }

        [Fact]
        public void ChequeWithNoNewCashGoesAheadWithoutTheDevice()
        {
            Connect();
            // A card payment and then an empty screen carry no cash, so neither cheque sends
            // anything to the device.
            ShowScreen(new Payment(PaymentType.Card, 10));
            CloseCheque();
            ShowScreen();
            CloseCheque();
            Assert.Empty(Device.Requests);
        }

        [Fact]
        public void CashPaymentWithDeviceOfflineIsCancelledForTheNewCashSum()
        {
            Connect(online: false);
            // Only the cash lines count toward the subtotal: 10 + 5.5 = 15.5, and the card 3 is
            // left out.
            ShowScreen(new Payment(PaymentType.Cash, 10), new Payment(PaymentType.Cash, 5.5m), new Payment(PaymentType.Card, 3));
            Assert.Throws<PaymentActionCancelledException>(() => CloseCheque());
            Assert.Equal(15.5m, SolvanoProcessor.SV.Subtotale);
            Assert.Equal(new[] { OfflinePopup }, Host.View.Shown);

            // The cancelled cash is new again on the next try.
            SolvanoProcessor.SV = null;
            Assert.Throws<PaymentActionCancelledException>(() => CloseCheque());
            Assert.Equal(15.5m, SolvanoProcessor.SV.Subtotale);
        }

        [Fact]
        public void FailedCashChequeSendsItsCashAgainOnTheNextTry()
        {
            Connect();
            ShowScreen(new Payment(PaymentType.Cash, 10));
            // The payment window cannot open here, so the cheque fails once the session is set up.
            Assert.ThrowsAny<Exception>(() => CloseCheque());
            // Clearing the session and retrying computes the same 10 again, so the failed attempt
            // did not mark that cash as sent.
            SolvanoProcessor.SV = null;
            Assert.ThrowsAny<Exception>(() => CloseCheque());
            Assert.Equal(10m, SolvanoProcessor.SV.Subtotale);
        }

        [Fact]
        public void RefundWithdrawsThePastOrdersCashInCents()
        {
            Connect();
            // The refund takes only the cash part, 12.345, which becomes 1234 cents, dropping the
            // half cent; the card 5 is ignored.
            var order = new PastOrder(1, new[] { new Payment(PaymentType.Cash, 12.345m), new Payment(PaymentType.Card, 5) });
            Host.Operations.PastOrders.Add(order);
            CloseCheque(order);
            Assert.Equal(1234, Withdrawn);

            Device.Answers["/transaction/StartWithdrawal"] = body => FakeDevice.Fail("Not enough notes");
            // A refused withdrawal fails the cheque with the device's own text as the message.
            Assert.Equal("Not enough notes", Assert.Throws<PaymentActionFailedException>(() => CloseCheque(order)).Message);
        }

        [Fact]
        public void PayOutWithEnoughCashWithdrawsItAndPrintsTheSlip()
        {
            Connect();
            // Recycle holds 20.00 + 10.00 + 2 x 2.00 + 0.50 = 34.50, enough to cover 12.50.
            Levels((2000, 1, "recycle"), (1000, 1, "recycle"), (200, 2, "recycle"), (50, 1, "recycle"));
            Assert.Equal(12.5m, PayOut(12.5m));
            Assert.Equal(1250, Withdrawn);
            // The popup reports the asked, dispensed and not-dispensed amounts with two decimals.
            Assert.Equal($"[popup] Prelievo eseguito: di 12.50 Eseguito{NL}L'importo erogato correttamente: 12.50{NL}L'importo non erogato: 0.00", Host.View.Shown.Single());
            var slip = Host.Operations.Printed.Single();
            Assert.Equal("SOLVANO: Success", slip.Element("center").Value);
            Assert.Equal("12.50", Figure(slip, "Erogato:"));
        }

        [Fact]
        public void PayOutBeyondTheRecycleLevelsOffersWhatTheyHold()
        {
            Connect();
            // Recycle levels that hold something, largest first: 500 + 3 x 200 of 1250.
            Levels((1000, 4, "cashbox"), (1000, 0, "recycle"), (200, 3, "recycle"), (500, 1, "recycle"));
            // The offer of 11 € is answered from console input; y accepts the lower sum, so the
            // hook returns 11 and withdraws 1100 cents.
            Console.SetIn(new StringReader("y"));
            Assert.Equal(11m, PayOut(12.5m));
            Assert.Equal("[popup] Attenzione: Impossibile erogare il subtotale: 11 € (y/n)", Host.View.Shown.First());
            Assert.Equal(1100, Withdrawn);

            Console.SetIn(new StringReader("n"));
            // Answering n refuses the offer: the pay-out fails and a Cancelled slip lists the 1.50
            // missing from 12.50.
            Assert.Equal(NotEnoughCash, Assert.Throws<PaymentActionFailedException>(() => PayOut(12.5m)).Message);
            Assert.Equal("SOLVANO: Cancelled", Host.Operations.Printed.Last().Element("center").Value);
            Assert.Equal("1.50", Figure(Host.Operations.Printed.Last(), "Non erogato:"));

            // With no levels there is nothing to offer, so the pay-out fails at once without a
            // popup.
            Levels();
            Host.View.Shown.Clear();
            Assert.Equal(NotEnoughCash, Assert.Throws<PaymentActionFailedException>(() => PayOut(12.5m)).Message);
            Assert.Empty(Host.View.Shown);
        }

        [Fact]
        public void PayOutWithDeviceOfflineFails()
        {
            Connect(online: false);
            // Offline pay-out fails with a settings message, whereas offline pay-in is cancelled.
            Assert.Equal("Per favore verificate le impostazioni della connessione.", Assert.Throws<PaymentActionFailedException>(() => PayOut(10)).Message);
        }

        [Fact]
        public void PayInWithDeviceOfflineIsCancelled()
        {
            Connect(online: false);
            // Offline pay-in is cancelled after the offline popup, the same way as a cash cheque.
            Assert.Throws<PaymentActionCancelledException>(() => Processor.BeforePayIn(Host.Register, 20, false, null, Host.View));
            Assert.Equal(new[] { OfflinePopup }, Host.View.Shown);
        }

        [Fact]
        public void PollingEndsWhenTheDepositIsInOrTheDeviceIsIdle()
        {
            Connect();
            SolvanoProcessor.IsError = false;
            // StartPayIn sets up a deposit of 500; polling stops when inserted reaches that sum or
            // the device reports idle.
            APICalls.StartPayIn(500);
            Assert.False(Poll("deposit", 300));
            Assert.True(Poll("deposit", 500));
            // A payment answer with 1500 inserted does not stop polling, because only a deposit
            // compares inserted with the sum.
            Assert.False(Poll("payment", 1500));
            Assert.True(Poll("idle", 0));
            // requested keeps, as text, the value from the last answer, 1000.
            Assert.Equal("1000", APICalls.requested);
        }

        [Fact]
        public void DeviceErrorCodeIsKeptForTheWindows()
        {
            Connect();
            SolvanoProcessor.IsError = false;
            Device.Answers["/device/ActiveTransaction"] = body => FakeDevice.Fail("Note jam");
            // A failed poll sets the error flag and keeps the device's text for the windows to
            // show.
            APICalls.ActiveTransaction();
            Assert.True(SolvanoProcessor.IsError);
            Assert.Equal("Note jam", SolvanoProcessor.ErrorText);
        }

        [Fact]
        public void SlipWithNoPrinterIsLoggedNotPrinted()
        {
            Connect();
            Levels((1000, 1, "recycle"));
            // Without a printer the slip is logged as a warning instead of printed; finally
            // restores the register as printer for later tests.
            Host.Operations.Printer = null;
            try
            {
                PayOut(10);
            }
            finally
            {
                Host.Operations.Printer = Host.Register;
            }
            Assert.Empty(Host.Operations.Printed);
            Assert.Contains("WARN Printer not found", Host.Log.Lines);
        }
    }
}
