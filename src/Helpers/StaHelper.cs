using Resto.Front.Api.EvvaTor.Windows;
using System;
using System.Threading;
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
        /// These fields are shared by all dialogs, so starting a new dialog replaces the thread and
        /// token that Stop or StopDeposit will later target.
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
            // keeps the thread's dispatcher running afterwards.
            _thread = new Thread(() =>
            {
                _window = new SolvanoPaymentWindow();
                _window.Closed += (sender, args) => _cancellationTokenSource.Cancel();
                _window.ShowDialog();
                Dispatcher.Run();
            });

            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>
        /// Close is called from a thread other than the window's own thread, which WPF rejects with
        /// an exception; that exception is logged and rethrown.
        /// </summary>
        public static void Stop()
        {
            PluginContext.Log.Info("StaHelper function Stop: Started ");
            try
            {
                _window?.Close();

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
            _cancellationTokenSource = new CancellationTokenSource();

            _thread = new Thread(() =>
            {
                _settingsWindow = new SolvanoSettingsWindow();
                _settingsWindow.Closed += (sender, args) => _cancellationTokenSource.Cancel();
                _settingsWindow.ShowDialog();
                Dispatcher.Run();
            });

            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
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
                _depositWindow?.Close();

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
    }
}
