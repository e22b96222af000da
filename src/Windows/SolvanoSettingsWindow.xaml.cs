/*
 * Edits the connection settings and writes them into the executable's applicationSettings section.
 * On load the fields show APIGlobals values or built-in defaults, and only then are the
 * TextChanged handlers attached, so typing an address or port updates APIGlobals at once and
 * rebuilds the shown URL. Save trims the fields, writes all four settings, reloads the
 * configuration and reconnects. Cancel just closes, but address and port edits have already
 * reached APIGlobals.
 */
#region using

using System;
using System.Configuration;
using System.Windows;
using Resto.Front.Api.EvvaTor.Api;

#endregion

namespace Resto.Front.Api.EvvaTor.Windows
{
    public partial class SolvanoSettingsWindow : Window
    {
        /// <summary>
        /// Used only when the APIGlobals value is null; an empty string is kept.
        /// </summary>
        private const string DefaultIpAddress = "127.0.0.1";
        private const string DefaultPortNumber = "50301";
        private const string DefaultUserName = "solvano";
        private const string DefaultPassword = "admin";

        /// <summary>
        /// Static, so values saved in one window remain for later instances.
        /// </summary>
        private static string _ipAddress;

        private static string _portNumber;

        private static string _userName;

        private static string _password;

        public SolvanoSettingsWindow()
        {
            InitializeComponent();
            // Loading here fills APIGlobals before the Loaded handler reads it.
            APIConfigurationLoader.LoadConfiguration();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            _ipAddress = IpAddress.Text.Trim();
            _portNumber = PortNumber.Text.Trim();
            _userName = UserName.Text.Trim();
            _password = Password.Password.Trim();

            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var sectionGroup = configuration.GetSectionGroup("applicationSettings");
            // If the section is missing or is not a ClientSettingsSection, the lines below throw
            // NullReferenceException.
            ConfigurationSection configurationSection =
                sectionGroup.Sections["Resto.Front.Api.EvvaTor.Settings"];
            ClientSettingsSection settingsSection = configurationSection as ClientSettingsSection;
            settingsSection.Settings.Get("IpAddress").Value.ValueXml.InnerText = _ipAddress;
            settingsSection.Settings.Get("PortNumber").Value.ValueXml.InnerText = _portNumber;
            settingsSection.Settings.Get("UserName").Value.ValueXml.InnerText = _userName;
            settingsSection.Settings.Get("Password").Value.ValueXml.InnerText = _password;
            // ForceSave with Modified mode writes the section even when no change is detected.
            configurationSection.SectionInformation.ForceSave = true;
            configuration.Save(ConfigurationSaveMode.Modified);

            // Reloading before connecting makes the connection use the saved values.
            APIConfigurationLoader.LoadConfiguration();
            APIConnect.Connect();

            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SolvanoSettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            IpAddress.Text = APIGlobals.Ip ?? DefaultIpAddress;
            PortNumber.Text = APIGlobals.PortNumber ?? DefaultPortNumber;
            UserName.Text = APIGlobals.UserName ??  DefaultUserName;
            Password.Password = APIGlobals.Password ?? DefaultPassword;
            ApiConnection.Content = APIGlobals.APIUrl;
            // Attached after the initial text is set, so filling the fields does not rewrite
            // APIGlobals.
            IpAddress.TextChanged += IpAddress_TextChanged;
            PortNumber.TextChanged += PortNumber_TextChanged;
        }

        private void IpAddress_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            APIGlobals.Ip = IpAddress.Text.Trim();
            UpdateApiConnection();
        }

        private void PortNumber_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            APIGlobals.PortNumber = PortNumber.Text.Trim();
            UpdateApiConnection();
        }

        private void UpdateApiConnection()
        {
            // Only updates the displayed URL from the current address and port.
            ApiConnection.Content = "https://" + APIGlobals.Ip + ":" + APIGlobals.PortNumber + "/api";
        }
    }
}
