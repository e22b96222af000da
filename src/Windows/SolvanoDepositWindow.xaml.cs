/*
 * Runs one cash pay-in on the Solvano device from a WPF window. On load it connects, shows the
 * connection state, clears the shared session counters and fills the fields. It then starts an
 * unawaited task that asks the device to take the subtotal in cents and polls the active
 * transaction once a second, refreshing the amounts, until APICalls reports it finished or the
 * Stop button sets SolvanoProcessor.IsCancelled. When the loop ends normally, the final figures
 * are read again, stored in SolvanoProcessor.SV and compared to decide whether change was given
 * fully, partly or not at all, and the pay-in is then stopped. State is shared through static
 * members of SolvanoProcessor, APICalls and this class, with device amounts in cents divided by
 * 100.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.EvvaTor.Api;
using Resto.Front.Api.EvvaTor.Helpers;

namespace Resto.Front.Api.EvvaTor.Windows
{
    /// <summary>
    /// Interaction logic for SolvanoDepositWindow.xaml.
    /// </summary>
    public partial class SolvanoDepositWindow
    {
        #region Fields
        /// <summary>
        /// Italian culture for every amount shown or logged; with the "C" specifier a value of 12.5
        /// renders as "12,50 €".
        /// </summary>
        private static readonly CultureInfo Culture = new CultureInfo("it-IT");
        const string Specifier = "C";

        /// <summary>
        /// Never assigned here, so it stays 0 and every field InitializeFields sets from it shows
        /// zero.
        /// </summary>
        private readonly decimal _initValue;
        /// <summary>
        /// Final amounts of the last read transaction, in currency units after dividing the
        /// device's cents by 100, or null when the response lacks the field. Being static, they are
        /// shared by all instances of the window.
        /// </summary>
        static decimal? _requested;
        static decimal? _inserted;
        static decimal? _dispensed;
        static decimal? _notDispensed;

        // Constructor
        public SolvanoDepositWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Read only in BtnStop_Click, where it decides whether the not-dispensed amount is
        /// recomputed on cancel.
        /// </summary>
        private static bool _actionCancel = false;
        #endregion

        #region Event Handlers
        private void SolvanoDepositWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs first so the status indicator shows the connection state before the transaction
            // begins.
            CheckSolvanoConnectionStatus();

            // Zeroes the inserted, dispensed and not-dispensed counters in SV so values from an
            // earlier session don't carry over.
            ResetSessionVariables();
            InitializeFields();

            // Not awaited, so Loaded returns at once. Polling carries on through the task's
            // continuations; a fault in it is reported as a device error.
            StaHelper.ReportFault(ProcessTransaction(), CloseMe);
        }

        private void CheckSolvanoConnectionStatus()
        {
            APIConnect.Connect();

            // Update StatusCircle and StatusText based on connection status
            if (SolvanoProcessor.IsSolvanoConnected)
            {
                // Set circle color to green and text to "Connesso..." for connected
                StatusCircle.Background = new SolidColorBrush(Colors.Green);
                StatusText.Text = "Connesso...";
            }
            else
            {
                // Set circle color to red and text to "Disconnesso..." for disconnected
                StatusCircle.Background = new SolidColorBrush(Colors.Red);
                StatusText.Text = "Disconnesso...";
            }
        }

        private async Task ProcessTransaction()
        {
            PluginContext.Log.Info("Start ProcessTransaction");

            // The amount goes to the device in cents: a Subtotale of 12.50 becomes 1250, and
            // 12.345 becomes 1234.5, which Math.Round's default round-half-to-even turns into
            // 1234.
            await Task.Run(() => APICalls.StartPayIn(
                (int)Math.Round(SolvanoProcessor.SV.Subtotale * 100)));

            // we monitor the state of the transaction
            do
            {
                // Each pass queries the device off the UI thread, waits a second, then refreshes
                // the fields. The flags are checked only after a full pass, so a Stop takes effect
                // at the end of the current pass.
                await Task.Run(APICalls.ActiveTransaction);
                await Task.Delay(1000);
                SetSolvanoFieldValues();
            } while (!APICalls.IsTransactionFinished && !SolvanoProcessor.IsCancelled);

            // After Stop, which has sent StopPayIn and closed the window, the cancel stands.
            if (SolvanoProcessor.IsCancelled)
                return;

            // Reads the final figures and may close the window through CheckDepositStatus before
            // StopPayIn is sent.
            LoadLastTransactionInfo();
            // Reset so that the next transaction's loop doesn't end on its first pass.
            APICalls.IsTransactionFinished = false;

            // finish the transaction
            APICalls.StopPayIn();

            TbLog.Text += "TRANSACTION FINISHED";
            PluginContext.Log.Info("End ProcessTransaction");
        }

        private void LoadLastTransactionInfo()
        {
            var divideBy = 100; // the  Solvano-Server return value with no coma, a aalso used for payout amount

            // Queries the device once more for the final state; on null nothing is updated and
            // this method leaves the window open.
            var transaction = APICalls.ActiveTransaction();

            if (transaction != null)
            {
                var logMessages = new StringBuilder();

                // Only the last lookup is null-guarded; a missing field gives null through lifted
                // division instead of a value, e.g. 2000 becomes 20.00.
                _requested = transaction["data"]["requested"]?.ToObject<decimal>() / divideBy;
                _inserted = transaction["data"]["inserted"]?.ToObject<decimal>() / divideBy;
                _dispensed = transaction["data"]["dispensed"]?.ToObject<decimal>() / divideBy;
                _notDispensed = transaction["data"]["notDispensed"]?.ToObject<decimal>() / divideBy;

                if (_requested != null) logMessages.AppendLine($"requested: {_requested.Value:F2}");
                if (_inserted != null) logMessages.AppendLine($"inserted: {_inserted.Value:F2}");
                if (_dispensed != null) logMessages.AppendLine($"dispensed: {_dispensed.Value:F2}");
                if (_notDispensed != null) logMessages.AppendLine($"notDispensed: {_notDispensed.Value:F2}");

                TbLog.Text = logMessages.ToString();

                SetSolvanoFieldValues();

                CheckDepositStatus();
            }
        }

        private void CheckDepositStatus()
        {
            if (_notDispensed != null)
            {
                SolvanoProcessor.SV.NotDispensed = _notDispensed.Value;
            }

            if (_dispensed != null)
            {
                SolvanoProcessor.SV.Dispensed = _dispensed.Value;
            }

            if (_inserted != null)
            {
                SolvanoProcessor.SV.Pagato = _inserted.Value;
            }

            // The change due is inserted minus requested. With requested 12.50 and inserted 20.00
            // it is 7.50: dispensed 7.50 takes this branch; dispensed 5.00 with 2.50 not dispensed
            // takes the next; dispensed 0 with 7.50 not dispensed fails the next branch's
            // inequality and takes the third. Each branch marks success and closes the window;
            // when none matches, the window stays open.
            if ((_inserted - _requested) == _dispensed)
            {
                SolvanoProcessor.IsSuccess = true;
                PluginContext.Log.Info("Il resto stato erogato completamente");

                TbLog.Text += "Il resto stato erogato completamente";

                Close();
            }
            else if ((_inserted - _requested) > _dispensed && (_inserted - _requested) != _notDispensed)
            {
                SolvanoProcessor.IsSuccess = true;
                PluginContext.Log.Info("Il resto stato erogato parzialmente");
                PluginContext.Log.Info("La differenza: " + string.Format(Culture, "{0:C}", _notDispensed));

                TbLog.Text += "Il resto stato erogato parzialmente";
                TbLog.Text += "La differenza: " + string.Format(Culture, "{0:C}", _notDispensed);

                Close();
            }
            else if ((_inserted - _requested) == _notDispensed)
            {
                SolvanoProcessor.IsSuccess = true;
                PluginContext.Log.Info("Il resto non stato erogato");
                PluginContext.Log.Info("Da erograre: " + string.Format(Culture, "{0:C}", _notDispensed));

                TbLog.Text += "Il resto non stato erogato";
                TbLog.Text += "Da erograre: " + string.Format(Culture, "{0:C}", _notDispensed);

                Close();
            }
        }

        /// <summary>
        /// Called from the polling loop and from LoadLastTransactionInfo. It first copies the last
        /// polled amounts into SV, then writes the text boxes on the UI thread through
        /// Dispatcher.Invoke.
        /// </summary>
        private void SetSolvanoFieldValues()
        {
            PluginContext.Log.Info("Start SetSolvanoFieldValues");

            SetSessionVariableValues();

            Dispatcher.Invoke(() =>
            {
                TbAcconto.Text = string.Format(Culture, "{0:C}", SolvanoProcessor.SV.Inserted);
                TbErogato.Text = string.Format(Culture, "{0:C}", SolvanoProcessor.SV.Dispensed);
                TbNonErogato.Text = string.Format(Culture, "{0:C}", SolvanoProcessor.SV.NotDispensed);

                // The remaining amount is clamped at zero for display: a total of 12.50 with 20.00
                // inserted gives -7.50, shown as 0.
                var remainingAmount = SolvanoProcessor.SV.TotalAmount - SolvanoProcessor.SV.Inserted;

                TbSubtotale.Text = string.Format(Culture, "{0:C}", remainingAmount < 0 ? 0 : remainingAmount);
            });

            PluginContext.Log.InfoFormat("TbAcconto: {0}, TbErogato: {1},TbNonErogato.Text{2}, TbSubtotale: {3},remainingAmount: {4}",
                TbAcconto.Text,
                TbErogato.Text,
                TbNonErogato.Text,
                TbSubtotale.Text,
                SolvanoProcessor.SV.TotalAmount - SolvanoProcessor.SV.Inserted);

            PluginContext.Log.Info("End SetSolvanoFieldValues");
        }

        private void SetSessionVariableValues()
        {
            // The APICalls values are strings in cents, parsed with the current culture. A missing
            // or malformed value throws, which faults ProcessTransaction and reaches the fault
            // handler set in OnLoaded.
            SolvanoProcessor.SV.Inserted = decimal.Parse(APICalls.inserted) / 100;
            SolvanoProcessor.SV.Dispensed = decimal.Parse(APICalls.dispensed) / 100;

            SolvanoProcessor.SV.NotDispensed = decimal.Parse(APICalls.notDispensed) / 100;
        }

        private void InitializeFields()
        {
            PluginContext.Log.Info("Start InitializeFields");

            Dispatcher.Invoke(() =>
            {
                // Subtotal, total and deposit come from SV; every other amount box starts at
                // _initValue.
                TbSubtotale.Text = SolvanoProcessor.SV.Subtotale.ToString(Specifier, Culture);

                TbNonErogato.Text = _initValue.ToString(Specifier, Culture);
                TbErogato.Text = _initValue.ToString(Specifier, Culture);
                TbErogazione.Text = _initValue.ToString(Specifier, Culture);
                TbResto.Text = _initValue.ToString(Specifier, Culture);
                TbPagato.Text = _initValue.ToString(Specifier, Culture);
                TbSaldato.Text = _initValue.ToString(Specifier, Culture);
                TbDaSaldare.Text = _initValue.ToString(Specifier, Culture);

                TbImporto.Text = SolvanoProcessor.SV.TotalAmount.ToString(Specifier, Culture);
                TbAcconto.Text = SolvanoProcessor.SV.Acconto.ToString(Specifier, Culture);
            });

            PluginContext.Log.InfoFormat("TbSubtotale: {0}, TbNonErogato: {1} ,TbErogato: {2},TbErogazione: {3}, TbResto {4}, TbPagato: {5},TbSaldato: {6}, TbDaSaldare: {7}, TbImporto: {8}, TbAcconto: {9}",
                 TbSubtotale.Text,
                 TbNonErogato.Text,
                 TbErogato.Text,
                 TbErogazione.Text,
                 TbResto.Text,
                 TbPagato.Text,
                 TbSaldato.Text,
                 TbDaSaldare.Text,
                 TbImporto.Text,
                 TbAcconto.Text);

            PluginContext.Log.Info("End InitializeFields");
        }

        private void ResetSessionVariables()
        {
            SolvanoProcessor.SV.NotDispensed = 0;
            SolvanoProcessor.SV.Dispensed = 0;
            SolvanoProcessor.SV.Inserted = 0;
        }

        private void SolvanoDepositWindow_OnClosing(object sender, CancelEventArgs e)
        {
        }

        private void SolvanoDepositWindow_OnClosed(object sender, System.EventArgs e)
        {
        }

        private void SolvanoDepositWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only F5 acts, toggling between maximized and normal.
            if (e.Key != Key.F5) return;

            if (WindowState == WindowState.Normal) WindowState = WindowState.Maximized;
            else WindowState = WindowState.Normal;
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsCancelled ends the polling loop after its current pass. ProcessTransaction
            // then returns without reading final figures or sending StopPayIn again.
            SolvanoProcessor.IsCancelled = true;
            SolvanoProcessor.IsSuccess = false;

            Dispatcher.Invoke(() =>
            {
                TbLog.Text += "Annullamento transazione in corso...";
            });

            // A failed stop command is written to the log box but does not keep the window open;
            // the cancel message and closing follow either way.
            try
            {
                APICalls.StopPayIn();
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    TbLog.Text += "Errore d'invio del commando di anullamento: " + ex.Message;
                });
            }

            Dispatcher.Invoke(() =>
            {
                TbLog.Text += "Transazione anullata...";
            });


            if (_actionCancel)
            {
                SolvanoProcessor.IsCancelled = true;
                // For example, 20.00 inserted and 5.00 dispensed leaves 15.00 not dispensed.
                SolvanoProcessor.SV.NotDispensed = SolvanoProcessor.SV.Inserted - SolvanoProcessor.SV.Dispensed;
            }

            CloseMe();
        }

        private void TbLog_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Moves the caret to the end so the newest log text stays in view.
            TbLog.CaretIndex = TbLog.Text.Length;
            TbLog.ScrollToEnd();
        }
        #endregion


        #region Helpers
        internal void CloseMe()
        {
            // Goes through the dispatcher so it can be called from any thread, as the fault
            // callback passed in OnLoaded may be.
            Dispatcher.Invoke(Close);
        }

        #endregion

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A mouse press on the element opens the settings through StaHelper.
            StaHelper.ShowSettings();
        }
    }
}
