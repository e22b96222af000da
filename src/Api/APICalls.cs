/*
 * Sends JSON commands to the payment device's HTTP API and keeps the latest reply and transaction
 * progress in static fields. Each public command builds a body and goes through SendCommand.
 * SendCommand first makes sure a bearer token exists and is fresh, logging in or renewing as
 * needed. It then posts the request, parses the reply with GetResponse and stores it in
 * _responseBody. Device errors and connection failures are written into SolvanoProcessor flags,
 * and ActiveTransaction polls update the progress strings and IsTransactionFinished.
 */
using Newtonsoft.Json.Linq;
using Resto.Front.Api.EvvaTor.Resources;
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;

namespace Resto.Front.Api.EvvaTor.Api
{
    internal static class APICalls
    {
        /// <summary>
        /// Progress values copied as strings from the data object of the latest ActiveTransaction
        /// poll; they keep their previous values when a poll returns no body.
        /// </summary>
        public static string operation = "";
        public static string requested = "";
        public static string inserted = "";
        public static string dispensed = "";
        public static string notDispensed = "";
        /// <summary>
        /// Target stored by StartPayIn and compared as a string with inserted, so StartPayIn(500)
        /// stores "500" and a poll must report exactly "500" for the deposit to count as reached.
        /// </summary>
        public static string depositSum = "";
        /// <summary>
        /// Set to false by StartPayment and StartPayIn; only an ActiveTransaction poll sets it back
        /// to true.
        /// </summary>
        public static bool IsTransactionFinished = false;
        /// <summary>
        /// Shared by every command, so each call overwrites the previous reply, and most wrapper
        /// methods below return this field rather than their own result.
        /// </summary>
        private static HttpResponseMessage _response = null;
        private static JObject _responseBody = null;
        public static JObject ResponseBody => _responseBody;

        /// <summary>
        /// Returns the parsed reply, a body with a non-zero code unchanged, or null when the reply
        /// is not JSON or the request threw; a PaymentActionFailedException is rethrown instead.
        /// </summary>
        public static JObject SendCommand(string command_url, string content)
        {
            var requestContent = new StringContent(content, Encoding.UTF8, "application/json");
            
            // Login is the only call sent without a bearer token; checking the token here would
            // call Connect, which sends Login again and recurses. RenewToken skips the check too,
            // since CheckToken is what sends it.
            if (command_url != "/user/Login")
            {
                if (command_url != "/device/RenewToken")
                    CheckToken();
                // The token goes on the shared client's default headers, so it stays on every
                // later request made through that client, not just this one.
                APIGlobals.httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", APIGlobals.BearerToken);
            }
         
            try
            {
                PluginContext.Log.InfoFormat("Sending command to {0}{1}Request: {2}", APIGlobals.APIUrl + command_url, Environment.NewLine, command_url == "/user/Login" ? "***" : content);
                // Blocks on .Result until the reply arrives; the HTTP status is only logged by
                // GetResponse, so the outcome depends on the body alone.
                _response = APIGlobals.httpClient.PostAsync(APIGlobals.APIUrl + command_url, requestContent).Result;
                _responseBody = GetResponse(_response);

                // A parsed body with a non-zero "code" is a device-side failure; the message is
                // copied to SolvanoProcessor and the body is returned without further
                // processing.
                if (_responseBody != null && (int)_responseBody["code"] != 0)
                {
                    SolvanoProcessor.IsError = true;
                    SolvanoProcessor.ErrorText = (string)_responseBody["message"];
                    return _responseBody;
                }

                // This branch is only taken while SolvanoProcessor.IsError is false, and nothing
                // in this method clears that flag.
                if (command_url == "/device/ActiveTransaction" && !SolvanoProcessor.IsError)
                {

                    // The request is posted a second time with new content, and the progress
                    // fields are read from this second reply.
                    requestContent = new StringContent(content, Encoding.UTF8, "application/json");
                    _response = APIGlobals.httpClient.PostAsync(APIGlobals.APIUrl + command_url, requestContent).Result;
                    _responseBody = GetResponse(_response);
                    if (_responseBody != null)
                    {
                        operation = (string)_responseBody["data"]["operation"] ?? "";
                        requested = (string)_responseBody["data"]["requested"] ?? "";
                        inserted = (string)_responseBody["data"]["inserted"] ?? "";
                        dispensed = (string)_responseBody["data"]["dispensed"] ?? "";
                        notDispensed = (string)_responseBody["data"]["notDispensed"] ?? "";

                        PluginContext.Log.InfoFormat("operation: {0} requested: {1} inserted: {2} dispensed: {3} notDispensed: {4}", operation, requested, inserted, dispensed, notDispensed);
                    }

                    // Worked case: after StartPayIn(500), a poll with operation "deposit" and
                    // inserted "300" leaves IsTransactionFinished false, while inserted "500"
                    // falls through to the else branch and finishes it.
                    if (operation == "deposit" && depositSum != inserted)
                    {
                        PluginContext.Log.Info("Function SendCommand, condition: if(operation == \"deposit\" && depositSum != inserted) ");
                        PluginContext.Log.InfoFormat("operation: {0} requested: {1} inserted: {2} dispensed: {3} notDispensed: {4}", operation, requested, inserted, dispensed, notDispensed);
                    }
                    else if(operation != "deposit" && operation != "idle")
                    {
                        // Any operation other than deposit or idle keeps the transaction open;
                        // only "idle" or a deposit that matches depositSum reaches the else
                        // branch.
                        PluginContext.Log.Info("Function SendCommand, condition: if(operation != \"deposit\" && operation != \"idle\") ");
                        PluginContext.Log.InfoFormat("operation: {0} requested: {1} inserted: {2} dispensed: {3} notDispensed: {4}", operation, requested, inserted, dispensed, notDispensed);
                    }
                    else
                    {
                        PluginContext.Log.Info("Function SendCommand, condition else");
                        PluginContext.Log.InfoFormat("operation: {0} requested: {1} inserted: {2} dispensed: {3} notDispensed: {4}", operation, requested, inserted, dispensed, notDispensed);
                        IsTransactionFinished = true;
                        PluginContext.Log.InfoFormat("IsTransactionFinished: {0}", IsTransactionFinished);
                    }
                }
            }   
            catch (Exceptions.PaymentActionFailedException e)
            {
                // Marks the payment as failed, then lets the caller handle the same exception.
                PluginContext.Log.ErrorFormat(e.ToString());
                SolvanoProcessor.IsSuccess = false;
                throw;
            }
            catch (Exception e)
            {
                // Network errors and errors while reading the reply show a 15-second error notice
                // and mark the device as disconnected.
                PluginContext.Operations.AddErrorMessage(
                    "Solvano - " + Resource.ResourceManager.GetString("ConnectionFaildText", CultureInfo.CurrentCulture),
                    "Solvano",
                    TimeSpan.FromSeconds(15));
                PluginContext.Log.ErrorFormat(e.ToString());
                SolvanoProcessor.IsSuccess = false;
                SolvanoProcessor.IsSolvanoConnected = false;
                // A failed request answers null, not the previous call's body.
                _responseBody = null;
            }
          
            return _responseBody;
        }

        public static void StartPayment(int amount)
        {
            var content = new JObject { ["amount"] = amount };
            // A new transaction is not finished until a poll says so.
            IsTransactionFinished = false;
            // No result is returned here; callers read the reply through ResponseBody.
            SendCommand("/transaction/StartPayment", content.ToString());
        }

        public static void CancelPayment()
        {
            SendCommand("/transaction/CancelPayment", new JObject().ToString());
        }

        public static JObject ActiveTransaction()
        {
            return SendCommand("/device/ActiveTransaction", new JObject().ToString());
        }

        public static JObject LastTransaction()
        {
            SendCommand("/device/LastTransaction", new JObject().ToString());
            return _responseBody;
        }

        public static JObject Reboot()
        {
            SendCommand("/utility/Reboot", new JObject().ToString());
            return _responseBody;
        }

        public static JObject Poweroff()
        {
            SendCommand("/utility/Poweroff", new JObject().ToString());
            return _responseBody;
        }

        public static JObject StartPayIn(int amount)
        {
            PluginContext.Log.InfoFormat("Start StartPayIn, amount: {0}", amount);
            // The amount is not sent with StartDeposit; it is only kept as the target that
            // ActiveTransaction polls compare against.
            depositSum = amount.ToString();
            IsTransactionFinished = false;
            SendCommand("/transaction/StartDeposit", new JObject().ToString());
            return _responseBody;
        }
        public static JObject StopPayIn()
        {
            SendCommand("/transaction/StopDeposit", new JObject().ToString());
            return _responseBody;
        }
        public static JObject StartWithdrawal(int amount)
        {
            var content = new JObject { ["amount"] = amount };
            // Unlike StartPayment and StartPayIn, this does not reset IsTransactionFinished.
            SendCommand("/transaction/StartWithdrawal", content.ToString());
            return _responseBody;
        }
        public static JObject GetDeviceInfo()
        {
            SendCommand("/device/GetDeviceInfo", new JObject().ToString());
            return _responseBody;
        }

        public static JObject RenewToken()
        {
            // RenewToken goes through SendCommand, which does not check the token for it; the
            // renewed token and its time are stored, so the next call does not renew again.
            var renewed = SendCommand("/device/RenewToken", new JObject().ToString());
            if (renewed != null && (int)renewed["code"] == 0)
            {
                APIGlobals.BearerToken = (string)renewed["data"]["token"];
                APIGlobals.TokenDate = DateTime.Now;
            }
            return _responseBody;
        }

        /// <summary>
        /// Runs before every command except Login and RenewToken. Without a token or a token time,
        /// it logs in through APIConnect.Connect. Otherwise it renews once the token is at least 15
        /// minutes old: a token stored 15 minutes ago is renewed, and one stored 14 minutes ago is
        /// reused.
        /// </summary>
        private static void CheckToken()
        {
            if (string.IsNullOrEmpty(APIGlobals.BearerToken) || !APIGlobals.TokenDate.HasValue)
            {
                APIConnect.Connect();
                return;
            }

            if (APIGlobals.TokenDate.Value.AddMinutes(APIGlobals.TokenTimeOut.Minutes) <= DateTime.Now)
            {
                RenewToken();
            }
        }

        private static JObject GetResponse(HttpResponseMessage response)
        {

            var responseContent = response.Content.ReadAsStringAsync().Result;
            JObject responseBody = null;
            // An empty or non-JSON body makes JObject.Parse throw JsonReaderException; the raw
            // text is then logged and the method returns null.
            try
            {
                responseBody = JObject.Parse(responseContent);
                if (responseBody == null)
                {
                    PluginContext.Log.ErrorFormat("Failed sending the request");
                }

                PluginContext.Log.InfoFormat("Response status code: {0}{1}Response body:{1}{2}", response.StatusCode, Environment.NewLine, responseBody.ToString());

                return responseBody;

            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                PluginContext.Log.ErrorFormat("Invalid JSON string");
                PluginContext.Log.InfoFormat("Response status code: {0}{1}Response content:{1}{2}", response.StatusCode, Environment.NewLine, responseContent);
            }

            return responseBody;

        }

        public static JObject GetCountability()
        {
            return SendCommand("/report/GetCountability", new JObject().ToString());
        }
        public static JObject AllLevels()
        {
            return SendCommand("/device/AllLevels", new JObject().ToString());
        }
    }
    
}
