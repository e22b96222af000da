/*
 * Exercises the plugin against a fake host and a fake cash device. It first checks what start-up
 * leaves behind: the registered processor, the loaded settings and the notification subscriptions.
 * It then drives the menu through host commands and Press, and observes button captions, popups,
 * operation messages and the requests the device received. Connect logs in, Device.Off makes the
 * device unreachable, and Device.Answers replaces one endpoint's reply. Token handling is checked
 * by comparing each request's path and token in order, and the settings test edits the config file
 * and restores it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.EvvaTor.Api;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace Resto.Front.Api.EvvaTor.Tests
{
    public class PluginTests : HostTest
    {
        /// <summary>
        /// Captions an admin sees, in display order; tests compare the whole sequence, so both
        /// order and count matter.
        /// </summary>
        private static readonly string[] AdminButtons =
        {
            "Solvano - Spegni", "Solvano - Il riavvio", "Solvano - Disattiva", "Solvano - Impostazioni", "Solvano - Controlla la connessione"
        };


        [Fact]
        public void StartRegistersProcessorLoadsSettingsAndSubscribes()
        {
            Assert.IsType<SolvanoProcessor>(Processor);
            // The endpoint comes from the config loaded at start, the same file
            // SettingsAreReadAsText edits and reloads.
            Assert.Equal("https://127.0.0.1:50301/api", APIGlobals.APIUrl);
            // Each host stream must have a subscriber, so start-up has wired the plugin to user,
            // culture and screen changes.
            Assert.True(Host.Notifications.UserChanged.HasObservers);
            Assert.True(Host.Notifications.CultureChanged.HasObservers);
            Assert.True(Host.Notifications.ScreenUpdated.HasObservers);
        }

        [Fact]
        public void ButtonsFollowTheUsersRights()
        {
            Host.Execute("user anna admin");
            Host.Execute("user bruno admin");
            // Two admins in a row still yield one set of five buttons, so a user change replaces
            // the buttons rather than adding to them.
            Assert.Equal(AdminButtons, Captions);

            // A user without the admin flag keeps only the connection check.
            Host.Execute("user carla");
            Assert.Equal(new[] { "Solvano - Controlla la connessione" }, Captions);
        }

        [Fact]
        public void DeactivatedPluginSkipsCashJobsUntilActivated()
        {
            Connect();
            Host.Execute("user anna admin");
            // Press is given the caption without its prefix; once deactivated, the five buttons
            // collapse into the single Attiva caption.
            Press("Disattiva");
            Assert.Equal(new[] { "Solvano - Attiva" }, Captions);

            Host.Execute("cash 5");
            Host.Execute("close");
            Host.Execute("payin 5");
            Host.Execute("payout 5");
            // None of the cheque, pay-in or pay-out jobs reached the device; each left an INFO
            // skip line in the log instead.
            Assert.Empty(Device.Requests);
            Assert.Contains("INFO Skip DoCheckAction operation", Host.Log.Lines);
            Assert.Contains("INFO Skip PayIn operation", Host.Log.Lines);
            Assert.Contains("INFO Skip PayOut operation", Host.Log.Lines);

            Press("Attiva");
            Assert.Equal(AdminButtons, Captions);
            // After reactivation a pay-out reaches the device again, and its first request reads
            // the note levels.
            Host.Execute("payout 5");
            Assert.Equal("/device/AllLevels", Device.Paths.First());
        }

        [Fact]
        public void CheckConnectionReportsTheDevice()
        {
            Connect();
            Host.Execute("user anna admin");
            Press("Controlla la connessione");
            // A reachable device yields exactly one notification and nothing else in the operation
            // messages.
            Assert.Equal(new[] { "[notification] Solvano - Connessione riuscita" }, Host.Operations.Messages);

            Device.Off = true;
            // With the device off, the check cancels the payment action rather than failing it,
            // after showing the offline popup and adding an error message.
            Assert.Throws<PaymentActionCancelledException>(() => Press("Controlla la connessione"));
            Assert.Equal(new[] { OfflinePopup }, Host.View.Shown);
            Assert.Contains("[error message] Solvano - Connessione persa", Host.Operations.Messages);
        }

        [Fact]
        public void RebootShowsProgressThenTheDevicesAnswer()
        {
            Connect();
            Host.Execute("user anna admin");
            Press("Il riavvio");
            // Progress is shown before the call and the device's answer after it, so the order of
            // the two entries is asserted.
            Assert.Equal(new[] { "[progress] Riavvio in corso...", "[popup] Solvano: Riavviato" }, Host.View.Shown);

            Host.View.Shown.Clear();
            // Replacing the reboot reply with a failure shows its text in an error popup after the
            // same progress entry.
            Device.Answers["/utility/Reboot"] = body => FakeDevice.Fail("Transaction open");
            Press("Il riavvio");
            Assert.Equal(new[] { "[progress] Riavvio in corso...", "[error popup] Transaction open" }, Host.View.Shown);
        }

        [Fact]
        public void PoweroffTurnsTheDeviceOff()
        {
            Connect();
            Host.Execute("user anna admin");
            Press("Spegni");
            Assert.Equal(new[] { "[progress] Spegnimento in corso...", "[popup] Solvano: Spento" }, Host.View.Shown);

            // Once powered off, the device stays unreachable for the connection check.
            Assert.Throws<PaymentActionCancelledException>(() => Press("Controlla la connessione"));
            Assert.Contains(OfflinePopup, Host.View.Shown);

            Host.Operations.Messages.Clear();
            Press("Spegni");
            // A second power-off adds only the offline error message to the operation messages.
            Assert.Equal(new[] { "[error message] " + Offline }, Host.Operations.Messages);
        }

        [Fact]
        public void LoginGivesTheTokenThatLaterCallsCarry()
        {
            JObject login = null;
            // The handler captures the login body so the credentials sent from the settings can be
            // checked.
            Device.Answers["/user/Login"] = body => { login = body; return FakeDevice.Ok(new { token = "token-9" }); };
            Connect();
            Assert.Equal("solvano", (string)login["username"]);
            Assert.Equal("YOUR_PASSWORD", (string)login["password"]);
            Assert.True(SolvanoProcessor.IsSolvanoConnected);

            Host.Execute("user anna admin");
            Press("Controlla la connessione");
            // Single shows the check produced exactly one recorded request, and it carries the
            // token the login returned.
            Assert.Equal(("/device/GetDeviceInfo", "token-9"), (Device.Requests.Single().Path, Device.Requests.Single().Token));
        }

        [Fact]
        public void FailedLoginLeavesThePluginDisconnected()
        {
            Connect();
            Device.Off = true;
            // A second Connect with the device unreachable clears the connected flag that the
            // first one set.
            APIConnect.Connect();
            Assert.False(SolvanoProcessor.IsSolvanoConnected);

            Device.Off = false;
            // A reachable device that rejects the credentials also leaves the flag false.
            Device.Answers["/user/Login"] = body => FakeDevice.Fail("Wrong user name or password");
            APIConnect.Connect();
            Assert.False(SolvanoProcessor.IsSolvanoConnected);
        }

        [Fact]
        public void OldTokenIsRenewedOnceBeforeTheNextCall()
        {
            Device.Answers["/device/RenewToken"] = body => FakeDevice.Ok(new { token = "token-2" });
            Connect();
            // Setting the token date one minute past the timeout makes the next call renew first;
            // the second press finds the fresh token and does not renew again.
            APIGlobals.TokenDate = DateTime.Now - APIGlobals.TokenTimeOut - TimeSpan.FromMinutes(1);
            Host.Execute("user anna admin");
            Press("Controlla la connessione");
            Press("Controlla la connessione");
            Assert.Equal(new[] { "/device/RenewToken", "/device/GetDeviceInfo", "/device/GetDeviceInfo" }, Device.Paths);
            // RenewToken itself goes out with the old token-1, and both later calls carry the
            // renewed token-2.
            Assert.Equal(new[] { "token-1", "token-2", "token-2" }, Device.Requests.Select(r => r.Token));
        }

        [Fact]
        public void SettingsAreReadAsText()
        {
            var config = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var saved = File.ReadAllText(config);
            try
            {
                // The config is XML, so escaped entities must come back decoded: a&amp;b&lt;c
                // reads as a&b<c.
                File.WriteAllText(config, saved.Replace("YOUR_PASSWORD", "a&amp;b&lt;c"));
                APIConfigurationLoader.LoadConfiguration();
                Assert.Equal("a&b<c", APIGlobals.Password);
            }
            finally
            {
                // Restoring and reloading run even when the assertion fails, so later tests see
                // the original password.
                File.WriteAllText(config, saved);
                APIConfigurationLoader.LoadConfiguration();
            }
        }
    }
}
