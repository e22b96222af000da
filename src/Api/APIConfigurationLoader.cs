/*
 * Reads the connection settings from the running executable's applicationSettings section into
 * APIGlobals and builds the API base URL from them. This must run before any command is sent,
 * because SendCommand prefixes every path with APIGlobals.APIUrl and Login sends the stored user
 * name and password.
 */
using System;
using System.Configuration;

namespace Resto.Front.Api.EvvaTor.Api
{
    internal static class APIConfigurationLoader
    {
        private const string DefaultIpAddress = "127.0.0.1";
        private const string DefaultPortNumber = "50301";
        private const string DefaultUserName = "solvano";
        private const string DefaultPassword = "admin";

        public static void LoadConfiguration()
        {
            try
            {
                // If the section group or the settings section is absent, a null access throws on
                // the next lines, and the catch below logs and rethrows it.
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var settingsSection = (ClientSettingsSection)
                    configuration.GetSectionGroup("applicationSettings").Sections["Resto.Front.Api.EvvaTor.Settings"];

                PluginContext.Log.Info($"Loading configuration");
                // The ?? default only applies when InnerText is null; a missing setting throws on
                // Get(...).Value before that point, and an empty value is kept as empty.
                APIGlobals.Ip = settingsSection.Settings.Get("IpAddress").Value.ValueXml.InnerText ?? DefaultIpAddress;
                PluginContext.Log.Info($"Ip: {APIGlobals.Ip}");
                APIGlobals.PortNumber = settingsSection.Settings.Get("PortNumber").Value.ValueXml.InnerText ?? DefaultPortNumber;
                PluginContext.Log.Info($"PortNumber: {APIGlobals.PortNumber}");
                APIGlobals.UserName = settingsSection.Settings.Get("UserName").Value.ValueXml.InnerText ?? DefaultUserName;
                PluginContext.Log.Info($"UserName: {APIGlobals.UserName}");
                APIGlobals.Password = settingsSection.Settings.Get("Password").Value.ValueXml.InnerText ?? DefaultPassword;
                PluginContext.Log.Info($"Password: ***");
                APIGlobals.APIUrl = $"https://{APIGlobals.Ip}:{APIGlobals.PortNumber}/api";
                PluginContext.Log.Info($"API URL: {APIGlobals.APIUrl}");
                PluginContext.Log.Info($"App configuration loaded");
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so a configuration failure reaches the caller rather than
                // leaving the URL unset silently.
                PluginContext.Log.Error($"Error loading configuration: {ex.Message}");
                throw;
            }
        }
    }
}
