/*
 * Logs in to the device API with the configured user name and password, and stores the returned
 * bearer token and its time in APIGlobals. Connect wraps Login so that any exception is only
 * logged and marks the device as disconnected. Connect is also what CheckToken calls when no token
 * exists.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Resto.Front.Api.EvvaTor.Api
{
    class APIConnect
    {
        public static void Connect()
        {
            try
            {
                PluginContext.Log.Info("Trying to login...");
                Login();

            }
            catch (Exception ex)
            {
                PluginContext.Log.ErrorFormat("Failed to connect: {0}", ex.Message);
                SolvanoProcessor.IsSolvanoConnected = false;
            }
           
        }

        private static void Login()
        {
            var jsonObject = new JObject
            {
                ["username"] = APIGlobals.UserName,
                ["password"] = APIGlobals.Password
            };
            var loginResult = APICalls.SendCommand("/user/Login", jsonObject.ToString());
            if (loginResult == null)
            {
                SolvanoProcessor.IsSolvanoConnected = false;
                return;
            }

            SolvanoProcessor.IsSolvanoConnected = true;
            APIGlobals.BearerToken = loginResult["data"]["token"].ToString();
            APIGlobals.TokenDate = DateTime.Now;
        }
    }
}
