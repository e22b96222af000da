using Resto.Front.Api.EvvaTor.Windows;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Resto.Front.Api.EvvaTor.Helpers
{
    /// <summary>
    /// Runs each WPF dialog on its own STA thread, because WPF windows need STA and must not block
    /// the caller's thread.
    /// </summary>
    public abstract class StaHelper
    {
        /// <summary>
        /// These fields are shared by the payment and deposit dialogs, so starting one replaces the
        /// thread and token that Stop or StopDeposit will later target.
        /// </summary>
        static SolvanoPaymentWindow _window;
        static SolvanoDepositWindow _depositWindow;
        static SolvanoSettingsWindow _settingsWindow;
        static Thread _thread;
        static CancellationTokenSource _cancellationTokenSource;

        public static void Start()
        {
            _cancellationTokenSource = new CancellationTokenSource();

            // ShowDialog runs its own message loop until the window closes; Dispatcher.Run then
            // runs what is still queued, until the shutdown asked for before it ends the thread.
            _thread = new Thread(() =>
            {
                _window = new SolvanoPaymentWindow();
                _window.Closed += (sender, args) => _cancellationTokenSource.Cancel();
                _window.ShowDialog();
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                Dispatcher.Run();
            });

            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>
        /// The window is closed on its own thread; an exception is logged and rethrown.
        /// </summary>
        public static void Stop()
        {
            PluginContext.Log.Info("StaHelper function Stop: Started ");
            try
            {
                _window?.CloseMe();

                _cancellationTokenSource?.Cancel();
                // Join blocks until the STA thread ends, so Stop cannot return while that thread
                // is still running.
                _thread?.Join();
            }
            catch (Exception e)
            {
                PluginContext.Log.ErrorFormat(e.Message + "\r" + e.Source + "\r" + e.HelpLink);
                throw;
            }
            PluginContext.Log.Info("StaHelper function Stop: End");
        }

        public static void ShowSettings()
        {
            // The settings dialog keeps its thread and token to itself, so that Stop and StopDeposit
            // still reach the payment or deposit dialog it was opened from.
            var cancellationTokenSource = new CancellationTokenSource();

            var thread = new Thread(() =>
            {
                _settingsWindow = new SolvanoSettingsWindow();
                _settingsWindow.Closed += (sender, args) => cancellationTokenSource.Cancel();
                _settingsWindow.ShowDialog();
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                Dispatcher.Run();
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void StartDeposit()
        {
            PluginContext.Log.Info("Start StartDeposit");
            _cancellationTokenSource = new CancellationTokenSource();

            _thread = new Thread(() =>
            {
                _depositWindow = new SolvanoDepositWindow();
                _depositWindow.Closed += (sender, args) => _cancellationTokenSource.Cancel();
                _depositWindow.ShowDialog();
                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                Dispatcher.Run();
            });

            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            PluginContext.Log.Info("End StartDeposit");
        }

        /// <summary>
        /// Same as Stop but closes the deposit window; it joins whichever thread was started last.
        /// </summary>
        public static void StopDeposit()
        {
            PluginContext.Log.Info("Start StopDeposit");
            try
            {
                _depositWindow?.CloseMe();

                _cancellationTokenSource?.Cancel();
                _thread?.Join();
            }
            catch (Exception e)
            {
                PluginContext.Log.ErrorFormat(e.Message + "\r" + e.Source + "\r" + e.HelpLink);
                throw;
            }
            PluginContext.Log.Info("End StopDeposit");
        }

        /// <summary>
        /// A fault in a window's polling is logged and handed to the processor as a device error,
        /// and the window closes.
        /// </summary>
        internal static void ReportFault(Task polling, Action closeWindow)
        {
            polling.ContinueWith(task =>
            {
                PluginContext.Log.Error(task.Exception.ToString());
                if (!SolvanoProcessor.IsError)
                    SolvanoProcessor.ErrorText = task.Exception.GetBaseException().Message;
                SolvanoProcessor.IsError = true;
                closeWindow();
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
