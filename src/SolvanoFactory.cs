/*
 * Loads the API configuration, puts a new shared HTTP client with a 15-second timeout into
 * APIGlobals, then connects. Any exception in these steps is logged and swallowed, so the caller
 * continues even when setup fails.
 */
using System;
using System.Net.Http;
using Resto.Front.Api.EvvaTor.Api;

namespace Resto.Front.Api.EvvaTor
{
    internal sealed class SolvanoFactory
    {
        internal static void CreateInstance()
        {
            PluginContext.Log.Info("Creating Solvano instance");
            try
            {
                APIConfigurationLoader.LoadConfiguration();

                APIGlobals.httpClient = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
                APIGlobals.httpClient.Timeout = TimeSpan.FromSeconds(15);
                // Connect runs only after the shared client has been assigned just above.
                APIConnect.Connect();
                PluginContext.Log.Info("Solvano instance created successfully");
            }
            catch (Exception e)
            {
                PluginContext.Log.ErrorFormat("Faild to create Solvano instance: {0}", e.Message);
            }
        }
    }
}
