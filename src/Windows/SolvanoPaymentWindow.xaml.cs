/*
 * Runs one cash-machine payment for the current subtotal and shows its progress. On load it
 * connects and resets the shared amounts in SolvanoProcessor.SV. It then fills the fields and
 * starts ProcessTransaction, whose faults StaHelper.ReportFault routes to CloseMe.
 * ProcessTransaction sends the amount in cents, then polls once a second, copying APICalls' cent
 * strings into SV and the text boxes until the transaction finishes or Annulla sets IsCancelled.
 * On finish it reads the last transaction, stores its amounts in SV, picks full, partial or no
 * change and closes.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.EvvaTor.Api;
using Resto.Front.Api.EvvaTor.Helpers;

namespace Resto.Front.Api.EvvaTor.Windows
{
    /// <summary>
    /// Logica di interazione per SolvanoPaymentWindow.xaml
    /// </summary>
    public partial class SolvanoPaymentWindow : Window
    {
        /// <summary>
        /// Every amount field is formatted as currency in this culture.
        /// </summary>
        private static readonly CultureInfo Culture = new CultureInfo("it-IT");
        private const string Specifier = "C";
        /// <summary>
        /// Never assigned here, so this readonly decimal stays 0 and InitializeFields shows zero
        /// currency in the fields it fills.
        /// </summary>
        private readonly decimal _initValue;
        /// <summary>
        /// Amounts of the last transaction in currency units, set by LoadLastTransactionInfo;
        /// static, so each window overwrites the previous window's values, and null where the JSON
        /// lacks the key.
        /// </summary>
        private static decimal? _requested;
        private static decimal? _inserted;
        private static decimal? _dispensed;
        private static decimal? _notDispensed;

        private static readonly bool _actionCancel = false;

        public SolvanoPaymentWindow()
        {
            InitializeComponent();
        }

        private void SolvanoPaymentWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            CheckSolvanoConnectionStatus();
            if (SolvanoProcessor.IsSolvanoConnected)
            {
                StatusCircle.Background = new SolidColorBrush(Colors.Green);
                StatusText.Text = "Connesso...";
            }
            else
            {
                StatusCircle.Background = new SolidColorBrush(Colors.Red);
                StatusText.Text = "Disconnesso...";
            }
            // Resetting before filling the fields keeps leftovers from an earlier payment out of
            // the first display.
            ResetSessionVariables();
            InitializeFields();
            // The task is not awaited, so the Loaded handler returns at once and the window stays
            // responsive while the payment runs.
            StaHelper.ReportFault(ProcessTransaction(), CloseMe);
        }

        private void CheckSolvanoConnectionStatus()
        {
            // Connecting first makes the IsSolvanoConnected check below reflect this attempt.
            APIConnect.Connect();
            if (SolvanoProcessor.IsSolvanoConnected)
            {
                StatusCircle.Background = new SolidColorBrush(Colors.Green);
                StatusText.Text = "Connesso...";
            }
            else
            {
                StatusCircle.Background = new SolidColorBrush(Colors.Red);
                StatusText.Text = "Disconnesso...";
            }
        }

        private async Task ProcessTransaction()
        {
            await Task.Run(() =>
            {
                // Subtotale becomes whole cents, rounded to even: 12.345 gives 1234.5, which
                // rounds to 1234. The blocking call runs on a pool thread.
                APICalls.StartPayment((int)Math.Round(SolvanoProcessor.SV.Subtotale * 100));
            });

            // IsError is read only after StartPayment has returned.
            if (SolvanoProcessor.IsError == false)
            {
                do
                {
                    await Task.Run(() =>
                    {
                        return APICalls.ActiveTransaction();
                    });

                    // The one-second wait between polls leaves the UI thread free.
                    await Task.Delay(1000);

                    // SetSolvanoFieldValues goes through Dispatcher.Invoke, so it can also be
                    // called from a background thread.
                    SetSolvanoFieldValues();
                } while (!APICalls.IsTransactionFinished && !SolvanoProcessor.IsCancelled);

                // After Annulla, which has sent CancelPayment and closed the window, the cancel
                // stands.
                if (SolvanoProcessor.IsCancelled)
                    return;

                LoadLastTransactionInfo();

                // The flag is shared, so it is cleared here or the next payment's poll loop would
                // stop after its first pass.
                APICalls.IsTransactionFinished = false;

                TbLog.Text += "TRANSACTION FINISHED";
            }
            else
            {
                TbLog.Text += "TRANSACTION FAILED";

                CloseMe();
            }
        }

        private void LoadLastTransactionInfo()
        {
            // The JSON amounts are cents: requested 1250 becomes 12.50.
            const int divider = 100;

            var jsonObj = APICalls.LastTransaction();

            if (jsonObj != null)
            {
                var sb = new StringBuilder();

                // A missing key leaves null, and null / 100 stays null; if "data" itself is absent
                // the indexer chain throws and the exception leaves ProcessTransaction.
                _requested = jsonObj["data"]["requested"]?.ToObject<decimal>() / divider;
                _inserted = jsonObj["data"]["inserted"]?.ToObject<decimal>() / divider;
                _dispensed = jsonObj["data"]["dispensed"]?.ToObject<decimal>() / divider;
                _notDispensed = jsonObj["data"]["notDispensed"]?.ToObject<decimal>() / divider;

                if (_requested.HasValue)
                {
                    sb.AppendLine($"requested: {_requested.Value:F2}");
                }

                if (_inserted.HasValue)
                {
                    sb.AppendLine($"inserted: {_inserted.Value:F2}");
                }

                if (_dispensed.HasValue)
                {
                    sb.AppendLine($"dispensed: {_dispensed.Value:F2}");
                }

                if (_notDispensed.HasValue)
                {
                    sb.AppendLine($"notDispensed: {_notDispensed.Value:F2}");
                }

                // Replaces the log text, so earlier poll messages are cleared.
                TbLog.Text = sb.ToString();
                // This re-reads APICalls' strings into SV, so CheckPaymentStatus must come after
                // it for SV to end with the JSON values.
                SetSolvanoFieldValues();

                CheckPaymentStatus();
            }
        }

        /// <summary>
        /// The change due is inserted minus requested. With requested 12.50 and inserted 20.00,
        /// 7.50 is due. Dispensed 7.50 is full change; dispensed 5.00 with notDispensed 2.50 is
        /// partial; notDispensed 7.50 is none. Each case sets IsSuccess and closes; if no case
        /// matches, the window stays open.
        /// </summary>
        private void CheckPaymentStatus()
        {
            // SV keeps these after the window closes.
            if (_notDispensed.HasValue)
            {
                SolvanoProcessor.SV.NotDispensed = _notDispensed.Value;
            }

            if (_dispensed.HasValue)
            {
                SolvanoProcessor.SV.Dispensed = _dispensed.Value;
            }

            if (_inserted.HasValue)
            {
                SolvanoProcessor.SV.Pagato = _inserted.Value;
            }

            // Lifted operators: any null operand makes the subtraction null, and null == null is
            // true.
            if (_dispensed == _inserted - _requested)
            {
                SolvanoProcessor.IsSuccess = true;
                PluginContext.Log.Info("Il resto stato erogato completamente");
                TbLog.Text += "Il resto stato erogato completamente";
                Close();
                return;
            }

            //Checar si fue error o pago parcial
            if (_inserted - _requested > _dispensed && _inserted - _requested != _notDispensed)
            {
                SolvanoProcessor.IsSuccess = true;
                PluginContext.Log.Info("Il resto stato erogato parzialmente");
                PluginContext.Log.Info("La differenza: " + String.Format(Culture, "{0:C}", _notDispensed));
                TbLog.Text += "Il resto stato erogato parzialmente";
                TbLog.Text += "La differenza: " + String.Format(Culture, "{0:C}", _notDispensed);
                Close();
                return;
            }

            //Cheacar si fue unerror completo
            if (_inserted - _requested == _notDispensed)
            {
                SolvanoProcessor.IsSuccess = true;
                PluginContext.Log.Info("Il resto non stato erogato");
                PluginContext.Log.Info("Da erograre: " + String.Format(Culture, "{0:C}", _notDispensed));
                TbLog.Text += "Il resto non stato erogato";
                TbLog.Text += "Da erograre: " + String.Format(Culture, "{0:C}", _notDispensed);
                Close();
            }
        }

        /// <summary>
        /// Parsing runs on the calling thread; only the control updates are marshalled to the UI
        /// thread.
        /// </summary>
        private void SetSolvanoFieldValues()
        {
            SetSessionVariableValues();

            Dispatcher.Invoke(() =>
            {
                TbAcconto.Text = string.Format(Culture, "{0:" + Specifier + "}", SolvanoProcessor.SV.Inserted);
                TbErogato.Text = string.Format(Culture, "{0:" + Specifier + "}", SolvanoProcessor.SV.Dispensed);
                TbNonErogato.Text = string.Format(Culture, "{0:" + Specifier + "}",
                    SolvanoProcessor.SV.NotDispensed);

                // The remainder is clamped at zero: total 10.00 with 12.00 inserted shows 0.
                var remainingAmount = SolvanoProcessor.SV.TotalAmount - SolvanoProcessor.SV.Inserted;
                TbSubtotale.Text = string.Format(Culture, "{0:" + Specifier + "}",
                    (remainingAmount < 0 ? 0 : remainingAmount));

                SetAnnulButtonState();
            });
        }

        private void SetAnnulButtonState()
        {
            // Skips the update if the XAML button has not been created yet.
            if (BtnAnnulla == null)
                return;
            // With total 10.00 and inserted "500", 5.00 < 10.00 and is nonzero, so Annulla is
            // enabled; at "1000" it disables. decimal.Parse uses the current culture and throws on
            // null or non-numeric text.
            BtnAnnulla.IsEnabled =
                (decimal.Parse(APICalls.inserted) / 100 < SolvanoProcessor.SV.TotalAmount) &&
                (decimal.Parse(APICalls.inserted) != 0 || decimal.Parse(APICalls.requested)
                 != 0);
        }

        private void SetSessionVariableValues()
        {
            // APICalls holds cent strings: "1250" becomes 12.50.
            SolvanoProcessor.SV.Inserted = decimal.Parse(APICalls.inserted) / 100;
            SolvanoProcessor.SV.Dispensed = decimal.Parse(APICalls.dispensed) / 100;
            SolvanoProcessor.SV.NotDispensed = decimal.Parse(APICalls.notDispensed) / 100;
        }

        private void InitializeFields()
        {
            Dispatcher.Invoke(() =>
            {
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
        }

        /// <summary>
        /// Only the live amounts are reset; TotalAmount, Subtotale and Acconto are kept.
        /// </summary>
        private void ResetSessionVariables()
        {
            SolvanoProcessor.SV.NotDispensed = 0;
            SolvanoProcessor.SV.Dispensed = 0;
            SolvanoProcessor.SV.Inserted = 0;
        }

        private void SolvanoPaymentWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void SolvanoPaymentWindow_OnClosed(object sender, EventArgs e)
        {
        }

        private void SolvanoPaymentWindow_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F5 toggles between maximized and normal size.
            if (e.Key != System.Windows.Input.Key.F5) return;
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }

        private void BtnAnnulla_Click(object sender, RoutedEventArgs e)
        {
            // Set before cancelling, so the poll loop's next check returns without reading the
            // last transaction.
            SolvanoProcessor.IsCancelled = true;
            SolvanoProcessor.IsSuccess = false;

            Dispatcher.Invoke(() =>
            {
                TbLog.Text += "Annullamento transazione in corso...";
            });

            // A failed send is only logged; the window still closes.
            try
            {
                APICalls.CancelPayment();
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
                SolvanoProcessor.SV.NotDispensed = SolvanoProcessor.SV.Inserted - SolvanoProcessor.SV.Dispensed;
            }

            CloseMe();
        }

        private void TbLog_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the newest log text in view.
            TbLog.CaretIndex = TbLog.Text.Length;
            TbLog.ScrollToEnd();
        }

        internal void CloseMe()
        {
            // Dispatcher.Invoke lets this run from any thread, such as ReportFault's fault path.
            Dispatcher.Invoke(Close);
        }

        private void UIElement_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking this element opens the settings window.
            StaHelper.ShowSettings();
        }
    }
}
