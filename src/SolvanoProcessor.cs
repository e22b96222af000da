/*
 * Connects the host's cheque and cash-drawer hooks to a cash-handling device reached through
 * APICalls and StaHelper. Sales and refunds arrive at BeforeDoCheckAction, which works out the
 * cash amount not yet handled and then either runs a payment session or starts a withdrawal.
 * Pay-ins and pay-outs arrive at BeforePayIn and BeforePayOut. Payment and pay-in sessions reset a
 * set of public static flags, start the device, then poll those flags once a second until success,
 * cancel, error or loss of connection. SV, also static, holds the session figures shown in popups
 * and printed on slips, and amounts cross to the device API multiplied by Multiplier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Resto.Front.Api.EvvaTor.Api;
using Resto.Front.Api.EvvaTor.Api.Models;
using Resto.Front.Api.EvvaTor.Helpers;
using Resto.Front.Api.EvvaTor.Resources;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.EvvaTor
{
    public class SolvanoProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        /// <summary>
        /// Static, so it is shared by every instance and by the static CheckConnection.
        /// ProcessPayment and ProcessPayIn set it to null at their start, and their polling loops
        /// throw it once it is set.
        /// </summary>
        private static Exception _pendingException;
        /// <summary>
        /// IsError, ErrorText, IsSuccess and IsCancelled are the session outcome flags polled by
        /// the payment and pay-in loops. Those loops reset all four at their start and never set
        /// them afterwards, so a loop ends only when another writer changes them or one of its
        /// checks throws.
        /// </summary>
        public static bool IsError;
        public static string ErrorText;
        public static bool IsSuccess { get; set; }
        public static bool IsCancelled;
        /// <summary>
        /// Every device path checks this first. When it is false, payments and pay-ins are
        /// cancelled, withdrawals fail, and reboot or power-off return an empty JObject.
        /// </summary>
        public static bool IsSolvanoConnected;

        private decimal _amountToPay = 0;
        private decimal _prepaidAmount = 0;
        private decimal _resultSum;
        /// <summary>
        /// Read once, when the instance is created. It is used only to add the currency symbol to
        /// the withdrawal-agreement popup.
        /// </summary>
        private ICurrencySettings Currency = PluginContext.Operations.GetHostRestaurant().Currency;

        /// <summary>
        /// Static figures of the current or last session. It is replaced at the start of each
        /// payment and pay-in, and again when a pay-out finishes or is refused. The loops read
        /// NotDispensed, Inserted, Dispensed and Pagato from it to decide which popup to show and
        /// whether to print a slip.
        /// </summary>
        public static SessionVariables SV;
        /// <summary>
        /// Scale between display amounts and the integer amounts used by the device API. For
        /// example, 12.50 becomes 1250 on the way out, and 4500 read back becomes 45.00.
        /// </summary>
        private const int Multiplier = 100;

        public bool IsPrimary
        {
            get
            {
                return true;
            }
        }

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, Data.Device.ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterPayIn(Data.Device.ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(Data.Device.ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(Data.Device.ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(Data.Device.ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        private static class StateModel
        {
            //Is required to write processed payments to new ones
            public static List<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
            //Is required to have info about  payments we already paid
            public static List<IPaymentItem> OldPayments { get; set; } = new List<IPaymentItem>();
        }

        /// <summary>
        /// Replaces the stored list with a snapshot of the screen's current payments.
        /// GetSumToProcess later compares that snapshot with OldPayments to find the cash payments
        /// not yet sent to the device.
        /// </summary>
        public static void PaymentScreenUpdated((PaymentScreenUpdatedContext paymentScreenUpdatedContext, IViewManager viewManager) xs)
        {
            StateModel.Payments = xs.paymentScreenUpdatedContext.Payments.ToList();
        }

        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, Data.Device.ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // When the plugin is inactive, the cheque goes ahead with no device work and no change
            // to the payment lists.
            if (!SolvanoPlugin.IsActive)
            {
                PluginContext.Log.Info("Skip DoCheckAction operation");
                return new BeforeDoCheckActionResult();
            }
            try
            {
                PluginContext.Log.Info("Start BeforeDoCheckAction");
                PluginContext.Log.InfoFormat("OrderId: {0}, OrderNumber: {1}", chequeTask.OrderId, chequeTask.OrderNumber);
                var sumToProcess = GetSumToProcess(chequeTask, chequeExtensions);
                // A zero sum covers cheques with no new cash payment, such as card-only ones, so
                // the device is not touched.
                if (sumToProcess == 0)
                {
                    PluginContext.Log.InfoFormat("Sum is {0}", sumToProcess);
                    PluginContext.Log.Info("End BeforeDoCheckAction");
                    return new BeforeDoCheckActionResult();
                }
                // Picks the direction from the sign and the refund flag. A sale of 15 gives 15 >
                // 0, so it is a payment. A refund whose past cash totals 20 gives 20 < 0 as false,
                // so it is a withdrawal. A refund with a negative sum counts as a payment.
                var isPayment = chequeTask.IsRefund ? sumToProcess < 0 : sumToProcess > 0;

                PluginContext.Log.InfoFormat("Operation type: {0}, sum is {1}", isPayment ? "Payment" : "Refund", sumToProcess);
                if (isPayment)
                {
                    ProcessPayment(chequeTask, sumToProcess, viewManager);
                }
                else
                {
                    ProcessReturnSum(chequeTask, sumToProcess, viewManager);
                }
                PluginContext.Log.Info("End BeforeDoCheckAction");
                return new BeforeDoCheckActionResult();

            }
            catch (PaymentActionFailedException e)
            {
                // Every failure path clears OldPayments before rethrowing, so the same cash lines
                // count as new on the next try. Rethrowing lets the host stop the cheque.
                PluginContext.Log.Error(e.ToString());
                StateModel.OldPayments.Clear();
                throw e;
            }
            catch (PaymentActionCancelledException e)
            {
                PluginContext.Log.Info(e.ToString());
                // Clearing the processed list on cancel or failure means the same cash payments are
                // sent to the machine again on the next attempt, and are not skipped as already paid.
                StateModel.OldPayments.Clear();
                throw e;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                StateModel.OldPayments.Clear();
                throw e;
            }
        }

        private decimal GetSumToProcess(ChequeTask chequeTask, CashRegisterChequeExtensions chequeExtensions)
        {
            PluginContext.Log.Info("Start GetSumToProcess");

            decimal sumToProcess;
            if (chequeTask.IsRefund)
            {
                // A refund may point at an earlier order through the extensions. The order number
                // is taken from the same source as the id, so the pair always matches. If the
                // chosen number is null, .Value throws InvalidOperationException.
                var orderId = chequeExtensions.PastOrderId ?? chequeTask.OrderId;
                var orderNumber = (chequeExtensions.PastOrderId != null ? chequeExtensions.PastOrderNumber : chequeTask.OrderNumber);
                // Only cash payments of the past order count, so card parts of a refund never
                // reach the device.
                sumToProcess = PluginContext.Operations.GetPastOrder(orderId, orderNumber.Value).Payments
                    .Where(pt => pt.PaymentType.Kind == PaymentTypeKind.Cash)
                    .Sum(s => s.Sum);
                PluginContext.Log.InfoFormat("OrderId: {0}, OrderNumber: {1}, sumToProcess: {2}", orderId, orderNumber, sumToProcess);
            }
            else
            {
                // Except also drops repeated items, so a payment present twice counts once. For
                // example, Payments [cash 10, card 5, cash 7] with OldPayments [cash 10] gives
                // [cash 7] and a sum of 7.
                var newAddedPayments = StateModel.Payments
                    .Except(StateModel.OldPayments)
                    .Where(p => p.Type.Kind == PaymentTypeKind.Cash);
                sumToProcess = newAddedPayments.Sum(i => i.Sum);
                // The new payments are recorded as processed before the machine is asked to take
                // them. A cancel or a failure undoes this by clearing the list.
                StateModel.OldPayments.AddRange(newAddedPayments);
            }
            PluginContext.Log.InfoFormat("Sum to process: {0}", sumToProcess);
            PluginContext.Log.Info("End GetSumToProcess");
            return sumToProcess;
        }

        /// <summary>
        /// Like the other Before hooks, it does nothing while the plugin is inactive. Exceptions
        /// from ProcessPayIn are not caught here, so they reach the host.
        /// </summary>
        public void BeforePayIn(Data.Device.ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            if (!SolvanoPlugin.IsActive)
            {
                PluginContext.Log.Info("Skip PayIn operation");
                return;
            }
            PluginContext.Log.Info("Start PayIn operation");
            PluginContext.Log.InfoFormat("Sum to PayIn - {0}", sumToPayIn);
            ProcessPayIn(viewManager, sumToPayIn);
            PluginContext.Log.Info("End PayIn operation");
        }

        /// <summary>
        /// Shows the smaller amount the device can pay with the currency symbol, for example "30
        /// €". It returns true only when the user presses OK.
        /// </summary>
        private bool UserWithdrawAgreement(IViewManager viewManager, decimal availableCash)
        {
            return viewManager.ShowOkCancelPopup(Resource.ResourceManager.GetString("Attention", CultureInfo.CurrentCulture), string.Format(Resource.ResourceManager.GetString("CashDrawerExceedsAmountAvail", CultureInfo.CurrentCulture), $"{availableCash} {Currency.FormatInfo.CurrencySymbol}"));
        }

        /// <summary>
        /// Checks whether the device's recycle stock can cover the pay-out, taking the largest
        /// denominations first. It returns whether the full sum is covered and how much could be
        /// paid. It throws when the device is offline, before any API call.
        /// </summary>
        private (bool, decimal) CheckCashSum(decimal sumToPayOut)
        {
            if (!IsSolvanoConnected)
                throw new PaymentActionFailedException(Resource.ResourceManager.GetString("CheckConnectionSettingsText", CultureInfo.CurrentCulture));
            // Level is reduced once for each unit taken, so it acts as the count left of each
            // Value. The reductions change only these downloaded objects, not the device.
            var levels = APICalls.AllLevels()["data"].ToObject<List<CurrencyLevel>>();
            var sum = sumToPayOut * Multiplier;
            var filteredLevels =
                levels
                    .Where(l => l.Level > 0 && l.Routing.Equals("recycle"))
                    .OrderByDescending(l => l.Value)
                    .ToList();
            decimal availableCash = 0;
            foreach (var level in filteredLevels)
            {
                // Greedy loop, traced for a 0.35 pay-out: sum is 35. With levels 20×1 and 10×2, it
                // takes 20 to leave 15, then 10 to leave 5. The loop ends with 5 left, so the
                // result is (false, 0.30).
                while (sum >= level.Value && level.Level > 0 && sum > 0)
                {
                    sum -= level.Value;
                    availableCash += level.Value;
                    level.Level--;
                }
                if (sum == 0) break;
            }
            // Converts the collected hundredths back to display units before returning.
            availableCash /= Multiplier;
            return (sum == 0, availableCash);
        }

        private void CheckRecycleContent(decimal availableCash, IViewManager viewManager, ref decimal availableSum, ref decimal sumToPayOut)
        {

            // When the device holds some cash and the user accepts, both ref values shrink to that
            // amount. BeforePayOut then withdraws only that much.
            if (availableCash > 0 && UserWithdrawAgreement(viewManager, availableCash))
            {
                availableSum = availableCash;
                sumToPayOut = availableCash;
                return;
            }

            PluginContext.Log.InfoFormat("Unable to PayOut: not enough cache.");
            // The cancel slip shows this payout, not the figures of an earlier session.
            SV = new SessionVariables
            {
                Subtotale = sumToPayOut,
                Acconto = _prepaidAmount,
                TotalAmount = _prepaidAmount - sumToPayOut,
                NotDispensed = sumToPayOut - availableCash
            };

            PrintHelper.PrintSolvanoCancel(SV);
            // Thrown after the cancel slip has printed, so the slip exists even though the pay-out
            // is refused.
            throw new PaymentActionFailedException(Resource.ResourceManager.GetString("CashDrawerExceedsAmount", CultureInfo.CurrentCulture));
        }

        public void BeforePayOut(Data.Device.ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            if (!SolvanoPlugin.IsActive)
            {
                PluginContext.Log.Info("Skip PayOut operation");
                return;
            }

            // When offline, the stock check is skipped and ProcessPayOut throws at once.
            if (IsSolvanoConnected)
            {
                // CheckCashSum may throw when the API call fails. That exception is not caught
                // here and aborts the pay-out before anything is printed.
                var (isEnough, availableCash) = CheckCashSum(sumToPayOut);
                if (!isEnough)
                    CheckRecycleContent(availableCash, viewManager, ref availableSum, ref sumToPayOut);
            }

            PluginContext.Log.Info("Start PayOut operation");
            PluginContext.Log.InfoFormat("Sum to PayOut - {0}", sumToPayOut);
            // sumToPayOut is the amount withdrawn: the requested sum, or the reduced one the user
            // accepted. availableSum is the cash in the drawer.
            ProcessPayOut(sumToPayOut, viewManager, ref sumToPayOut);
            PluginContext.Log.Info("End PayOut operation");
        }
        #region O/Z

        public void BeforeXReport(Data.Device.ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(Data.Device.ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        #endregion
        #region Utils
        /// <summary>
        /// Reboot and power-off send their command only while connected. Otherwise they return an
        /// empty JObject with no "code", which the caller has to allow for.
        /// </summary>
        internal static JObject ProcessReboot(IViewManager viewManager)
        {
            JObject res = new JObject();
            if (IsSolvanoConnected)
            {
                res = APICalls.Reboot();
            }
            return res;

        }
        internal static JObject ProcessPoweroff(IViewManager viewManager)
        {
            JObject res = new JObject();
            if (IsSolvanoConnected)
            {
                res = APICalls.Poweroff();
            }
            return res;
        }
        /// <summary>
        /// Queries the device before checking the flag, so the API call is made even when offline.
        /// On success it returns true, because IsSolvanoConnected must be true to get that far.
        /// </summary>
        internal static bool CheckConnection(IViewManager viewManager)
        {
            var res = APICalls.GetDeviceInfo();
            // The (int) cast on res["code"] throws if the reply has no numeric code.
            if (!IsSolvanoConnected || ((int)res["code"]) != 0)
            {
                // Also stored in the shared _pendingException. The next payment or pay-in resets
                // it to null before it could be thrown again.
                _pendingException = new PaymentActionCancelledException();
                viewManager.ShowOkPopup(Resource.ResourceManager.GetString("ErrorText", CultureInfo.CurrentCulture), Resource.ResourceManager.GetString("IsOfflineText", CultureInfo.CurrentCulture) + Environment.NewLine + Resource.ResourceManager.GetString("CheckConnectionSettingsText", CultureInfo.CurrentCulture));
                PluginContext.Log.Error("ErrorText connection: " + Resource.ResourceManager.GetString("IsOfflineText", CultureInfo.CurrentCulture));
                throw _pendingException;
            }
            return IsSolvanoConnected;
        }
        #endregion
        #region Payment
        private void ProcessPayment(ChequeTask chequeTask, decimal sum, IViewManager viewManager)
        {
            _pendingException = null;
            IsSuccess = false;
            IsCancelled = false;
            IsError = false;
            ErrorText = string.Empty;
            // _amountToPay and _resultSum both get sum, so _prepaidAmount works out to 0. For
            // example, a sum of 12 gives Subtotale 12, Acconto 0 and TotalAmount 12.
            _amountToPay = sum;
            _resultSum = sum;
            _prepaidAmount = _resultSum - _amountToPay;
            SV = new SessionVariables()
            {
                Subtotale = _amountToPay,
                Acconto = _prepaidAmount,
                TotalAmount = _amountToPay + _prepaidAmount,
            };

            if (!IsSolvanoConnected)
            {
                _pendingException = new PaymentActionCancelledException();
                viewManager.ShowOkPopup(Resource.ResourceManager.GetString("ErrorText", CultureInfo.CurrentCulture), Resource.ResourceManager.GetString("IsOfflineText", CultureInfo.CurrentCulture) + Environment.NewLine + Resource.ResourceManager.GetString("CheckConnectionSettingsText", CultureInfo.CurrentCulture));
                throw _pendingException;
            }
            // Starts the device session. Everything after this point only watches the static
            // flags, once a second.
            StaHelper.Start();
            do
            {
                Thread.Sleep(1000);
                // A lost connection stops the session and cancels the cheque, since the cash was
                // not collected.
                if (!IsSolvanoConnected)
                {
                    StaHelper.Stop();
                    viewManager.ShowOkPopup(Resource.ResourceManager.GetString("ErrorText", CultureInfo.CurrentCulture), Resource.ResourceManager.GetString("IsOfflineText", CultureInfo.CurrentCulture) + Environment.NewLine + Resource.ResourceManager.GetString("CheckConnectionSettingsText", CultureInfo.CurrentCulture));
                    throw new PaymentActionCancelledException();
                }

                // IsError is turned into a failure that the very next check throws. So a device
                // error ends the session in the same pass, with ErrorText added to the message.
                if (IsError)
                {
                    _pendingException = new PaymentActionFailedException(Resource.ResourceManager.GetString("DeviceErrorText", CultureInfo.CurrentCulture) + ": " + ErrorText);
                }
                if (_pendingException != null)
                    throw _pendingException;
                if (IsCancelled)
                {
                    _pendingException = new PaymentActionCancelledException();
                    // A nonzero NotDispensed means change or inserted money was not fully handed
                    // back. The cashier then gets the breakdown popup and a cancel slip instead of
                    // the plain cancel message.
                    if (SV.NotDispensed != 0)
                    {
                        viewManager.ShowOkPopup(Resource.ResourceManager.GetString("PaymentCanceledText", CultureInfo.CurrentCulture), $"{Resource.ResourceManager.GetString("PaymentOfText", CultureInfo.CurrentCulture)} {SV.Subtotale:F2} {Resource.ResourceManager.GetString("HasBeenCancelledText", CultureInfo.CurrentCulture)}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("AmountBeforeCancelText", CultureInfo.CurrentCulture)} {SV.Inserted:F2}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("AmountDispencedText", CultureInfo.CurrentCulture)} {SV.Dispensed:F2}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("NotDispencedAmountText", CultureInfo.CurrentCulture)} {SV.NotDispensed:F2}");

                        PrintHelper.PrintSolvanoCancel(SV);
                    }
                    else
                    {
                        viewManager.ShowOkPopup(Resource.ResourceManager.GetString("PaymentCanceledText", CultureInfo.CurrentCulture), Resource.ResourceManager.GetString("PaymentHasBeenCanceledText", CultureInfo.CurrentCulture));
                    }
                }
            } while (!IsSuccess);
            // After success, the detailed popup and success slip appear only when some money was
            // not dispensed. When everything balanced, the method returns silently.
            if (SV.NotDispensed != 0)
            {
                //Message with all parameters after POS Operation
                viewManager.ShowOkPopup(Resource.ResourceManager.GetString("PaymentExecutedText", CultureInfo.CurrentCulture), $"{Resource.ResourceManager.GetString("PaymentOfText", CultureInfo.CurrentCulture)} {SV.Subtotale:F2} {Resource.ResourceManager.GetString("ExecutedText", CultureInfo.CurrentCulture)}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("AmountPaidText", CultureInfo.CurrentCulture)} {SV.Pagato:F2}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("AmountDispencedText", CultureInfo.CurrentCulture)} {SV.Dispensed:F2}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("NotDispencedAmountText", CultureInfo.CurrentCulture)} {SV.NotDispensed:F2}");
                PrintHelper.PrintSolvanoSuccess(SV);
            }
        }
        /// <summary>
        /// Used for refunds and negative sums. It withdraws the sum from the device directly, with
        /// no polling, popup or slip.
        /// </summary>
        private void ProcessReturnSum(ChequeTask chequeTask, decimal sumToProcess, IViewManager viewManager)
        {
            JObject res = new JObject();
            if (IsSolvanoConnected)
            {
                // TransformSum truncates beyond hundredths and keeps the sign of sumToProcess.
                res = APICalls.StartWithdrawal(TransformSum(sumToProcess));
            }
            // When offline, the withdrawal is skipped and this throws before res is read, so the
            // empty JObject never reaches the code check.
            if (!IsSolvanoConnected)
                throw new PaymentActionFailedException(Resource.ResourceManager.GetString("CheckConnectionSettingsText", CultureInfo.CurrentCulture));
            if (((int)res["code"]) != 0)
            {
                throw new PaymentActionFailedException((string)res["message"]);
            }
        }
        #endregion
        #region PayIn
        /// <summary>
        /// Same polling pattern as ProcessPayment, but it starts a deposit session with no fixed
        /// amount. sumToPayIn only feeds SV for the popups and slips.
        /// </summary>
        private void ProcessPayIn(IViewManager viewManager, decimal sumToPayIn)
        {
            PluginContext.Log.Info("Start ProcessPayIn");
            _pendingException = null;
            IsSuccess = false;
            IsCancelled = false;
            IsError = false;
            ErrorText = string.Empty;
            SV = new SessionVariables()
            {
                Subtotale = sumToPayIn,
                Acconto = _prepaidAmount,
                TotalAmount = sumToPayIn + _prepaidAmount
            };
            PluginContext.Log.InfoFormat("SessionVariables Subtotale: {0}, Acconto: {1}, TotalAmount: {2}", SV.Subtotale, SV.Acconto, SV.TotalAmount);
            if (!IsSolvanoConnected)
            {
                PluginContext.Log.InfoFormat("Solvano device is connected Error : ErrorText: {0}", Resource.ResourceManager.GetString("ErrorText", CultureInfo.CurrentCulture));
                _pendingException = new PaymentActionCancelledException();
                viewManager.ShowOkPopup(Resource.ResourceManager.GetString("ErrorText", CultureInfo.CurrentCulture), Resource.ResourceManager.GetString("IsOfflineText", CultureInfo.CurrentCulture) + Environment.NewLine + Resource.ResourceManager.GetString("CheckConnectionSettingsText", CultureInfo.CurrentCulture));
                throw _pendingException;
            }
            // StartDeposit pairs with StopDeposit on a disconnect, just as Start pairs with Stop
            // in ProcessPayment.
            StaHelper.StartDeposit();
            do
            {
                Thread.Sleep(1000);
                // As in ProcessPayment, a disconnect cancels the pay-in.
                if (!IsSolvanoConnected)
                {
                    PluginContext.Log.InfoFormat("ProcessPayIn, IsSolvanoConnected: {0}", IsSolvanoConnected);

                    StaHelper.StopDeposit();
                    viewManager.ShowOkPopup(Resource.ResourceManager.GetString("ErrorText", CultureInfo.CurrentCulture), Resource.ResourceManager.GetString("IsOfflineText", CultureInfo.CurrentCulture) + Environment.NewLine + Resource.ResourceManager.GetString("CheckConnectionSettingsText", CultureInfo.CurrentCulture));
                    PluginContext.Log.Info("End ProcessPayIn");
                    throw new PaymentActionCancelledException();
                }

                if (IsError)
                {
                    _pendingException = new PaymentActionFailedException(Resource.ResourceManager.GetString("DeviceErrorText", CultureInfo.CurrentCulture) + ": " + ErrorText);
                    PluginContext.Log.InfoFormat("DeviceErrorText: {0}, ErrorText{1}: ", Resource.ResourceManager.GetString("DeviceErrorText", CultureInfo.CurrentCulture), ErrorText);
                }
                if (_pendingException != null)
                {
                    PluginContext.Log.InfoFormat("If there was an exception during PayIn,_pendingException is not null: {0},", _pendingException);
                    throw _pendingException;
                }
                // As in ProcessPayment, a cancel stores the exception after showing its popup, and
                // the next iteration throws it.
                if (IsCancelled)
                {
                    _pendingException = new PaymentActionCancelledException();
                    if (SV.NotDispensed != 0)
                    {
                        PluginContext.Log.InfoFormat("If there was non-dispensed money, SessionVariables NotDispensed: {0},", SV.NotDispensed);
                        viewManager.ShowOkPopup(Resource.ResourceManager.GetString("PaymentCanceledText", CultureInfo.CurrentCulture), $"{Resource.ResourceManager.GetString("PaymentOfText", CultureInfo.CurrentCulture)} {SV.Subtotale:F2} {Resource.ResourceManager.GetString("HasBeenCancelledText", CultureInfo.CurrentCulture)}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("AmountBeforeCancelText", CultureInfo.CurrentCulture)} {SV.Inserted:F2}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("AmountDispencedText", CultureInfo.CurrentCulture)} {SV.Dispensed:F2}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("NotDispencedAmountText", CultureInfo.CurrentCulture)} {SV.NotDispensed:F2}");

                        PrintHelper.PrintSolvanoCancel(SV);
                    }
                    else
                    {
                        PluginContext.Log.InfoFormat("PaymentCanceledText: {0}", Resource.ResourceManager.GetString("PaymentCanceledText", CultureInfo.CurrentCulture));
                        viewManager.ShowOkPopup(Resource.ResourceManager.GetString("PaymentCanceledText", CultureInfo.CurrentCulture), Resource.ResourceManager.GetString("PaymentHasBeenCanceledText", CultureInfo.CurrentCulture));
                    }
                }
            } while (!IsSuccess);
            // As with payments, a successful pay-in shows the breakdown and prints a slip only
            // when NotDispensed is nonzero.
            if (SV.NotDispensed != 0)
            {
                PluginContext.Log.InfoFormat("PayIn was successful, PaymentExecutedText: {0}", Resource.ResourceManager.GetString("PaymentOfText", CultureInfo.CurrentCulture));
                viewManager.ShowOkPopup(Resource.ResourceManager.GetString("PaymentExecutedText", CultureInfo.CurrentCulture), $"{Resource.ResourceManager.GetString("PaymentOfText", CultureInfo.CurrentCulture)} {SV.Subtotale:F2} {Resource.ResourceManager.GetString("ExecutedText", CultureInfo.CurrentCulture)}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("AmountPaidText", CultureInfo.CurrentCulture)} {SV.Pagato:F2}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("AmountDispencedText", CultureInfo.CurrentCulture)} {SV.Dispensed:F2}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("NotDispencedAmountText", CultureInfo.CurrentCulture)} {SV.NotDispensed:F2}");

                PrintHelper.PrintSolvanoSuccess(SV);
            }
            PluginContext.Log.Info("End ProcessPayIn");
        }

        #endregion
        #region PayOut
        /// <summary>
        /// The device pays out sum, and the amount it actually dispensed is written back through
        /// sumToPayOut. BeforePayOut passes the same variable as both arguments, so the host sees
        /// the dispensed amount.
        /// </summary>
        private void ProcessPayOut(decimal sum, IViewManager viewManager, ref decimal sumToPayOut)
        {
            if (!IsSolvanoConnected)
                throw new PaymentActionFailedException(Resource.ResourceManager.GetString("CheckConnectionSettingsText", CultureInfo.CurrentCulture));
            //Process payout
            var res = APICalls.StartWithdrawal(TransformSum(sum));

            //If error
            if ((int)res["code"] != 0)
            {
                // On a device error, a cancel slip carrying only the requested amount is printed
                // before the failure is thrown.
                PrintHelper.PrintSolvanoCancel(new SessionVariables { Subtotale = sumToPayOut });
                throw new PaymentActionFailedException((string)res["message"]);
            }

            //Take transaction info
            var trInfo = APICalls.LastTransaction();
            SV = new SessionVariables
            {
                Subtotale = (trInfo["data"]["requested"]).ToObject<decimal>() / Multiplier,
                Dispensed = (trInfo["data"]["dispensed"]).ToObject<decimal>() / Multiplier,
                NotDispensed = (trInfo["data"]["notDispensed"]).ToObject<decimal>() / Multiplier
            };
            PluginContext.Log.InfoFormat("PayOut executed, Requested: {0}, Dispensed: {1}, Not dispenced: {2}", SV.Subtotale, SV.Dispensed, SV.NotDispensed);
            viewManager.ShowOkPopup(Resource.ResourceManager.GetString("WithdrawExecutedText", CultureInfo.CurrentCulture), $"{Resource.ResourceManager.GetString("PaymentOfText", CultureInfo.CurrentCulture)} {SV.Subtotale:F2} {Resource.ResourceManager.GetString("ExecutedText", CultureInfo.CurrentCulture)}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("AmountDispencedText", CultureInfo.CurrentCulture)} {SV.Dispensed:F2}" + Environment.NewLine + $"{Resource.ResourceManager.GetString("NotDispencedAmountText", CultureInfo.CurrentCulture)} {SV.NotDispensed:F2}");

            PrintHelper.PrintSolvanoSuccess(SV);
            sumToPayOut = SV.Dispensed;
        }

        /// <summary>
        /// Converts to integer hundredths for the API. The cast truncates toward zero, so 12.345
        /// becomes 1234, and a result outside the int range throws OverflowException.
        /// </summary>
        private int TransformSum(decimal sum)
        {

            return (int)(sum * Multiplier);

        }
        #endregion
    }
}
