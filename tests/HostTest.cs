using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FrontHost;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Devices;
using Resto.Front.Api.EvvaTor.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.EvvaTor.Tests
{
    /// <summary>
    /// Test helper: answers the plug-in's calls in place of the cash machine, from the answers a
    /// test gives it, and keeps what it was sent. Once off, every call fails as an unreachable host.
    /// </summary>
    public sealed class FakeDevice : HttpMessageHandler
    {
        public readonly List<(string Path, JObject Body, string Token)> Requests = new List<(string, JObject, string)>();
        public readonly Dictionary<string, Func<JObject, JObject>> Answers;
        public bool Off;

        public FakeDevice()
        {
            Answers = new Dictionary<string, Func<JObject, JObject>>
            {
                ["/user/Login"] = body => Ok(new { token = "token-1" }),
                ["/utility/Poweroff"] = body => { Off = true; return Ok(null); }
            };
        }

        public static JObject Ok(object data) => new JObject { ["code"] = 0, ["message"] = "OK", ["data"] = data == null ? null : JToken.FromObject(data) };

        public static JObject Fail(string message) => new JObject { ["code"] = 7, ["message"] = message };

        public IEnumerable<string> Paths => Requests.Select(r => r.Path);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (Off)
                return Task.FromException<HttpResponseMessage>(new HttpRequestException("Connection refused"));
            var path = request.RequestUri.AbsolutePath.Substring("/api".Length);
            var body = JObject.Parse(request.Content.ReadAsStringAsync().Result);
            Requests.Add((path, body, request.Headers.Authorization?.Parameter));
            var answer = Answers.TryGetValue(path, out var answerFor) ? answerFor(body) : Ok(null);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer.ToString()) });
        }
    }

    /// <summary>
    /// The example host creates the plug-in once, as the POS does; every test drives that plug-in
    /// against its own fake device.
    /// </summary>
    public abstract class HostTest
    {
        protected static readonly Host Host = new Host();
        protected static readonly string Offline = "Il dispositivo non disponibile" + Environment.NewLine + "Per favore verificate le impostazioni della connessione.";
        protected static readonly string OfflinePopup = "[popup] Errore: " + Offline;
        protected readonly FakeDevice Device = new FakeDevice();

        protected HostTest()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Host.Log.Lines.Clear();
            Host.Operations.Messages.Clear();
            Host.Operations.Printed.Clear();
            Host.View.Shown.Clear();
        }

        protected static IChequeTaskProcessor Processor => Host.Operations.Processors.Single();

        protected static IEnumerable<string> Captions => Host.Operations.Buttons.Select(b => b.Caption);

        /// <summary>Plugs the device in and lets the plug-in log in, as it does at start.</summary>
        protected void Connect(bool online = true)
        {
            Device.Off = !online;
            APIGlobals.httpClient = new HttpClient(Device);
            APIConnect.Connect();
            Device.Requests.Clear();
        }

        protected static void Press(string caption) => Host.Operations.Buttons.Single(b => b.Caption == "Solvano - " + caption).Callback((Host.View, Host.Operations.Printer));
    }
}
