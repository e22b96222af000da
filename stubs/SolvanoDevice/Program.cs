// Stand-in of the cash machine, not the device: an HTTPS/JSON server on 127.0.0.1 that holds
// notes and coins as levels and runs payments, deposits and withdrawals from what it is sent and
// from the cash typed at its console ("insert 2000" puts in one piece of 20.00). Amounts are cents.
// Start: dotnet SolvanoDevice.dll --user NAME --password PASSWORD [--port 50301]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

// Reads the user, password and port from the command line, loads the note and coin levels from
// float.json beside the program, and serves POST routes under /api over HTTPS on loopback with a
// freshly made self-signed certificate. Each route parses the JSON body and lets through Login, or
// a request whose bearer token is known and unexpired. It runs the handler under a lock on the
// single CashMachine and answers with a code, a message and data, where code 0 means success. A
// console thread feeds typed pieces to the same machine under the same lock, so requests and typed
// cash change one shared set of levels and one open transaction.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var user = builder.Configuration["user"];
var password = builder.Configuration["password"];
var port = int.Parse(builder.Configuration["port"] ?? "50301");
if (user == null || password == null)
{
    Console.WriteLine("usage: SolvanoDevice --user NAME --password PASSWORD [--port 50301]");
    return;
}
var levels = JsonSerializer.Deserialize<List<CurrencyLevel>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "float.json")), JsonSerializerOptions.Web);
var device = new CashMachine(user, password, levels);

using var rsa = RSA.Create(2048);
var certificate = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

// Every path but Login needs the bearer token that Login gave; the device is locked while it works.
// Once powered off it drops every connection, then stops.
var poweredOff = false;
void Route(string path, Func<JsonObject, string, Answer> handler, bool thenPowerOff = false) =>
    app.MapPost("/api" + path, async (HttpContext context) =>
    {
        if (poweredOff)
        {
            context.Abort();
            return Results.Empty;
        }
        var body = JsonNode.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject();
        var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        Answer answer;
        lock (device)
            answer = path == "/user/Login" || device.Knows(token) ? handler(body, token) : new Answer(2, "Not logged in", null);
        Console.WriteLine($"{path}: {answer.Code} {answer.Message}");
        poweredOff = thenPowerOff;
        if (thenPowerOff)
            context.Response.OnCompleted(() => { app.Lifetime.StopApplication(); return Task.CompletedTask; });
        return Results.Json(answer);
    });

int Amount(JsonObject body) => body["amount"]?.GetValue<int>() ?? 0;

Route("/user/Login", (body, _) => device.Login((string)body["username"], (string)body["password"]));
Route("/device/RenewToken", (_, token) => device.Renew(token));
Route("/device/AllLevels", (_, _) => CashMachine.Ok(levels));
Route("/device/ActiveTransaction", (_, _) => device.Active());
Route("/device/LastTransaction", (_, _) => device.Last());
// Model, serial number and currency are fixed values here, where a device reports its own.
Route("/device/GetDeviceInfo", (_, _) => CashMachine.Ok(new { model = "Cash recycler stand-in", serialNumber = "STANDIN-0001", currency = "EUR" }));
Route("/transaction/StartWithdrawal", (body, _) => device.Withdraw(Amount(body)));
Route("/transaction/StartPayment", (body, _) => device.StartPayment(Amount(body)));
Route("/transaction/CancelPayment", (_, _) => device.CancelPayment());
Route("/transaction/StartDeposit", (_, _) => device.StartDeposit());
Route("/transaction/StopDeposit", (_, _) => device.StopDeposit());
Route("/utility/Reboot", (_, _) => device.Reboot());
Route("/utility/Poweroff", (_, _) => CashMachine.Ok(null), thenPowerOff: true);

_ = Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (device)
            Console.WriteLine(words is ["insert", var text] && int.TryParse(text, out var value) ? device.Insert(value) : "Command: insert CENTS");
    }
});
Console.WriteLine($"Cash machine stand-in on https://127.0.0.1:{port}/api");
app.Run();

record Answer(int Code, string Message, object Data);

class CurrencyLevel
{
    public int Value { get; set; }
    public string Currency { get; set; }
    public int Level { get; set; }
    public int FloatLevel { get; set; }
    public int MaxLevel { get; set; }
    public string Type { get; set; }
    public string Routing { get; set; }
}

class Transaction
{
    public string Operation { get; set; }
    public int Requested { get; set; }
    public int Inserted { get; set; }
    public int Dispensed { get; set; }
    public int NotDispensed { get; set; }
}

class CashMachine(string user, string password, List<CurrencyLevel> levels)
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(30);
    private readonly Dictionary<string, DateTime> tokens = new();
    private Transaction active;
    private Transaction last = new() { Operation = "idle" };

    public static Answer Ok(object data) => new(0, "OK", data);
    private static Answer Fail(int code, string message) => new(code, message, null);
    private Answer Busy() => Fail(4, $"A {active.Operation} is open");

    public bool Knows(string token) => tokens.TryGetValue(token, out var until) && until > DateTime.Now;

    public Answer Login(string userName, string userPassword)
    {
        if (userName != user || userPassword != password)
            return Fail(1, "Wrong user name or password");
        var token = Guid.NewGuid().ToString("N");
        tokens[token] = DateTime.Now + TokenLifetime;
        return Ok(new { token });
    }

    public Answer Renew(string token)
    {
        tokens[token] = DateTime.Now + TokenLifetime;
        return Ok(new { token });
    }

    public Answer Active() => Ok(active ?? new Transaction { Operation = "idle" });

    public Answer Last() => Ok(last);

    public Answer Withdraw(int amount)
    {
        if (amount <= 0)
            return Fail(3, "The amount must be more than zero");
        if (active != null)
            return Busy();
        last = new Transaction { Operation = "withdrawal", Requested = amount };
        Dispense(last, amount);
        return Ok(last);
    }

    public Answer StartPayment(int amount)
    {
        if (amount <= 0)
            return Fail(3, "The amount must be more than zero");
        if (active != null)
            return Busy();
        active = new Transaction { Operation = "payment", Requested = amount };
        return Ok(active);
    }

    /// <summary>Gives back what was put in.</summary>
    public Answer CancelPayment()
    {
        if (active?.Operation != "payment")
            return Fail(5, "No payment is open");
        Dispense(active, active.Inserted);
        return Finish();
    }

    public Answer StartDeposit()
    {
        if (active != null)
            return Busy();
        active = new Transaction { Operation = "deposit" };
        return Ok(active);
    }

    public Answer StopDeposit() => active?.Operation == "deposit" ? Finish() : Fail(5, "No deposit is open");

    public Answer Reboot()
    {
        active = null;
        return Ok(null);
    }

    /// <summary>A piece put in by the customer; a payment ends when enough is in, and its change is dispensed.</summary>
    public string Insert(int value)
    {
        var level = levels.FirstOrDefault(l => l.Value == value);
        if (active == null)
            return "Nothing is open to take cash";
        if (level == null)
            return $"No note or coin of {value}";
        level.Level++;
        active.Inserted += value;
        if (active.Operation == "payment" && active.Inserted >= active.Requested)
        {
            Dispense(active, active.Inserted - active.Requested);
            Finish();
            return $"Payment done: change {last.Dispensed} dispensed, {last.NotDispensed} not dispensed";
        }
        return $"Inserted {active.Inserted} of {active.Requested}";
    }

    /// <summary>Pays the amount from the recycle levels, largest first, as far as they go.</summary>
    private void Dispense(Transaction transaction, int amount)
    {
        var rest = amount;
        foreach (var level in levels.Where(l => l.Routing == "recycle").OrderByDescending(l => l.Value))
        {
            while (rest >= level.Value && level.Level > 0)
            {
                rest -= level.Value;
                level.Level--;
            }
        }
        transaction.Dispensed += amount - rest;
        transaction.NotDispensed += rest;
    }

    private Answer Finish()
    {
        last = active;
        active = null;
        return Ok(last);
    }
}
