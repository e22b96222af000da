/*
 * Entry point of the front plug-in. The constructor sets up the Solvano connection, registers a
 * cheque task processor and subscribes to culture, user and payment-screen notifications, pushing
 * each registration onto a stack that Dispose pops and disposes. When no WPF Application exists,
 * it starts one on its own STA thread and shuts it down on Dispose. Static helpers called from the
 * plug-in menu check the connection and reboot or power off the device through SolvanoProcessor,
 * reporting results as notifications or popups.
 */
using Resto.Front.Api.Attributes;
using Resto.Front.Api.EvvaTor.Helpers;
using Resto.Front.Api.EvvaTor.Resources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Linq;
using System.Threading;
using System.Windows;

namespace Resto.Front.Api.EvvaTor
{
	[PluginLicenseModuleId(21016318)]
	public class SolvanoPlugin : IFrontPlugin
	{
		public SolvanoPlugin()
		{
			// A setup failure is logged and the constructor returns normally; registrations
			// already pushed stay on the stack for Dispose.
			try
			{
				subscriptions = new Stack<IDisposable>();
				SolvanoFactory.CreateInstance();
				subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new SolvanoProcessor()));
				// The notification carries the culture as Item1 and the UI culture as Item2,
				// applied to the current thread and as defaults for new threads.
				subscriptions.Push(PluginContext.Notifications.CurrentCultureChanged.Subscribe(xc => { ReinitializeCultureSubscribe(xc.Item1, xc.Item2); }));
				// Null users are filtered out and consecutive repeats suppressed, so buttons are
				// added only when the logged-in user changes.
				subscriptions.Push(PluginContext.Notifications.CurrentUserChanged.Where(user => user != null).DistinctUntilChanged().Subscribe(user =>
				{
					MenuButtonsHelper.AddButtonsToPluginMenu(user);
				}));
				subscriptions.Push(PluginContext.Notifications.PaymentScreenUpdated.Subscribe(SolvanoProcessor.PaymentScreenUpdated));
				InitializeUiDispatcher();
			}
			catch (Exception exception)
			{
				PluginContext.Log.Error(exception.ToString());
			}
		}

		public void Dispose()
		{
			// Popping disposes in reverse registration order, payment-screen subscription first
			// and cheque processor last.
			while(subscriptions.Count > 0)
			{
				subscriptions.Pop().Dispose();
			}
			// Only a dispatcher that this plug-in started is shut down.
			if (ownsUiDispatcher)
				ShutdownUiDispatcher();
		}
		
		/// <summary>
		/// Функция вызывает показ окна настроек
		/// </summary>
		internal static void ShowSolvanoSettings()
		{
			StaHelper.ShowSettings();
		}

		/// <summary>
		/// Проверка соединения с кассоматом
		/// </summary>
		internal static void CheckConnection(UI.IViewManager vm)
		{
			PluginContext.Log.Info("Starting check connection...");
			if (SolvanoProcessor.CheckConnection(vm))
			{
				PluginContext.Operations.AddNotificationMessage($"Solvano - {Resource.ResourceManager.GetString("ConnectionSuccessfullyText", CultureInfo.CurrentCulture)}", "Solvano", TimeSpan.FromSeconds(15));
			}
			else
			{
				PluginContext.Operations.AddErrorMessage($"Solvano - {Resource.ResourceManager.GetString("ConnectionFaildText", CultureInfo.CurrentCulture)}", "Solvano", TimeSpan.FromSeconds(15));
			}
			PluginContext.Log.Info("End check connection");
		}

		/// <summary>
		/// Вызов перезагрузки устройства
		/// </summary>
		internal static void Reboot(UI.IViewManager vm)
		{
			PluginContext.Log.Info("Starting device reboot...");
			vm.ChangeProgressBarMessage(Resource.ResourceManager.GetString("RebootWaitingText", CultureInfo.CurrentCulture));
			var result = SolvanoProcessor.ProcessReboot(vm);
			if ((int)result["code"] != 0)
			{
				vm.ShowErrorPopup((string)result["message"]);
			}
			else
			{
				PluginContext.Log.Info("Device has been rebooted");
				vm.ShowOkPopup("Solvano", Resource.ResourceManager.GetString("RebootedText", CultureInfo.CurrentCulture));
			}
		}

		/// <summary>
		/// Вызов выключения устройства
		/// </summary>
		internal static void Poweroff(UI.IViewManager vm) 
		{
			PluginContext.Log.Info("Starting device switching off...");
			vm.ChangeProgressBarMessage(Resource.ResourceManager.GetString("PoweroffWaitingText", CultureInfo.CurrentCulture));
			var result = SolvanoProcessor.ProcessPoweroff(vm);
			// An empty result means the device is unreachable; it is reported as a terminal error
			// message and code is never read.
			if (!result.HasValues)
			{
				PluginContext.Operations.AddErrorMessage($"{Resource.ResourceManager.GetString("IsOfflineText", CultureInfo.CurrentCulture)}{Environment.NewLine}{Resource.ResourceManager.GetString("CheckConnectionSettingsText", CultureInfo.CurrentCulture)}", "Solvano", TimeSpan.FromSeconds(15));
				return;
			}
			if ((int)result["code"] != 0)
			{
				vm.ShowErrorPopup((string)result["message"]);
			}
			else
			{
				PluginContext.Log.Info("Device has switched off");
				vm.ShowOkPopup("Solvano", Resource.ResourceManager.GetString("TurnetOffText", CultureInfo.CurrentCulture));
			}
		}

		private void ReinitializeCultureSubscribe(CultureInfo culture = null, CultureInfo uiCulture = null)
		{
			// Host terminal settings are used only when both arguments are null.
			if (culture == null && uiCulture == null)
			{
				var settings = PluginContext.Operations.GetHostTerminalSettings();
				culture = settings.Culture;
				uiCulture = settings.UICulture;
			}
			CultureInfo.CurrentCulture = culture;
			CultureInfo.CurrentUICulture = uiCulture;
			CultureInfo.DefaultThreadCurrentCulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
		}

		private static void InitializeUiDispatcher()
		{
			// An existing Application means a dispatcher already runs, so none is started and
			// ownsUiDispatcher stays false.
			if (Application.Current != null) return;

			using (var uiThreadStartedSignal = new ManualResetEvent(false))
			{
				var thread = new Thread(() =>
				{
					// OnExplicitShutdown keeps the dispatcher alive with no windows open until
					// ShutdownUiDispatcher runs.
					var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
					StartupEventHandler startupHandler = null;
					startupHandler = (s, e) =>
					{
						uiThreadStartedSignal.Set();
						app.Startup -= startupHandler;
					};
					app.Startup += startupHandler;
					app.Run();
				});
				thread.SetApartmentState(ApartmentState.STA);
				thread.Start();
				// Blocks until Startup fires, so the dispatcher loop is running before the
				// constructor continues.
				uiThreadStartedSignal.WaitOne();
				ownsUiDispatcher = true;
			}
		}

		private static void ShutdownUiDispatcher()
		{
			// Queues the shutdown on the UI thread and returns without waiting for it.
			Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
		}

		private readonly Stack<IDisposable> subscriptions;
		private static bool ownsUiDispatcher;
		internal static bool IsActive { get; set; } = true;
	}
}
