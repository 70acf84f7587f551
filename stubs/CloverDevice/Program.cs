// Stand-in of a Clover card terminal's REST API (/connect/v1/...) and of the shop's e-commerce refund service
// (/CloverInteraction_Refund.aspx), for Plugin.Clover's tests and example. It keeps its payments and refunds in memory,
// computes each answer from the request, and prints each request and what its screen shows.
// Options (command line): --token, --device (what the requests must carry), --tip (the customer's tip percent),
// --customer-seconds (how long the customer takes; a cancel ends the wait), --offline true, --declined true, --card.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var options = app.Configuration;
string card = options["card"] ?? "4111111111111111";
var payments = new ConcurrentDictionary<string, JsonObject>();
var refunded = new ConcurrentDictionary<string, long>();
var answered = new ConcurrentDictionary<string, JsonObject>();
var customer = new CancellationTokenSource();

void Screen(string text) => Console.WriteLine("SCREEN: " + text);
IResult Error(int status, string message, string code = null)
{
    var answer = new JsonObject { ["message"] = message };
    if (code != null) answer["code"] = code;
    return Results.Json(answer, statusCode: status);
}
JsonNode Body(HttpContext context) => (JsonNode)context.Items["body"];
long Cents(JsonNode amount) => amount == null ? 0 : (long)Math.Round(decimal.Parse(amount.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture));
string NewId() => Convert.ToHexString(Guid.NewGuid().ToByteArray())[..13];

// true when the customer is done; false when the POS cancelled the wait
async Task<bool> CustomerDone()
{
    var wait = customer = new CancellationTokenSource();
    try { await Task.Delay(TimeSpan.FromSeconds(options.GetValue("customer-seconds", 0)), wait.Token); return true; }
    catch (TaskCanceledException) { return false; }
}

IResult Refund(string paymentId, JsonNode request)
{
    if (paymentId == null || !payments.ContainsKey(paymentId)) return Error(404, "Payment " + paymentId + " not found");
    long left = Cents(payments[paymentId]["amount"]) + Cents(payments[paymentId]["tipAmount"]) - refunded.GetValueOrDefault(paymentId);
    long amount = request?["amount"] == null ? left : Cents(request["amount"]); // fullRefund, or the whole payment
    if (amount <= 0 || amount > left) return Error(400, "A refund of " + amount + " does not fit the " + left + " left of payment " + paymentId);
    refunded.AddOrUpdate(paymentId, amount, (_, before) => before + amount);
    Screen("Refunded " + amount + " of payment " + paymentId);
    return Results.Json(new JsonObject { ["refund"] = new JsonObject { ["id"] = NewId(), ["amount"] = amount, ["payment"] = new JsonObject { ["id"] = paymentId } } });
}

app.Use(async (context, next) =>
{
    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    Console.WriteLine(context.Request.Method + " " + context.Request.Path + " " + body);
    context.Items["body"] = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body);
    if (context.Request.Path.StartsWithSegments("/connect")
        && (context.Request.Headers.Authorization != "Bearer " + options["token"] || context.Request.Headers["X-Clover-Device-Id"] != options["device"]))
    {
        await Error(401, "Unauthorized: unknown token or device").ExecuteAsync(context);
        return;
    }
    await next();
});

app.MapPost("/connect/v1/device/ping", () => new JsonObject { ["connected"] = true });

app.MapPost("/connect/v1/device/read-tip", async (HttpContext context) =>
{
    decimal baseAmount = Cents(Body(context)["baseAmount"]);
    Screen("Add a tip to " + baseAmount + "?");
    if (!await CustomerDone()) return Error(409, "The tip screen was cancelled", "CANCELED");
    return Results.Json(new JsonObject { ["response"] = (int)Math.Round(baseAmount * options.GetValue("tip", 0m) / 100) });
});

app.MapPost("/connect/v1/payments", async (HttpContext context) =>
{
    string key = context.Request.Headers["Idempotency-Key"];
    if (key != null && answered.TryGetValue(key, out var again)) return Results.Json(again);
    JsonNode request = Body(context), deviceOptions = request["deviceOptions"];
    bool keyed = deviceOptions?["cardNotPresent"]?.GetValue<bool>() == true || deviceOptions?["cardEntryMethods"]?.AsArray().Any(m => (string)m == "MANUAL") == true;
    bool forcedOffline = deviceOptions?["offlineOptions"]?["forceOfflinePayment"]?.GetValue<bool>() == true;
    Screen((keyed ? "Key in the card for " : "Insert, swipe or tap a card for ") + request["amount"]);
    if (!await CustomerDone()) return Error(409, "The payment was cancelled", "CANCELED");
    if (options.GetValue("declined", false)) return Error(402, "The card was declined", "DECLINED");
    if (options.GetValue("offline", false) && !forcedOffline) return Results.Json(new JsonObject { ["issues"] = new JsonObject { ["offline"] = "The terminal is offline" } });
    string id = NewId();
    var payment = new JsonObject
    {
        ["id"] = id, ["amount"] = Cents(request["amount"]), ["tipAmount"] = Cents(request["tipAmount"]), ["taxAmount"] = Cents(request["taxAmount"]),
        ["externalPaymentId"] = (string)request["externalPaymentId"], ["result"] = "SUCCESS", ["offline"] = forcedOffline,
        ["cardTransaction"] = new JsonObject
        {
            ["cardType"] = "VISA", ["first6"] = card[..6], ["last4"] = card[^4..], ["entryType"] = keyed ? "KEYED" : "EMV_CONTACT",
            ["authCode"] = Random.Shared.Next(100000, 999999).ToString(), ["referenceId"] = NewId(),
        },
    };
    payments[id] = payment;
    var answer = new JsonObject { ["payment"] = payment.DeepClone() };
    if (key != null) answered[key] = answer;
    Screen("Approved " + payment["amount"] + " + tip " + payment["tipAmount"] + ", payment " + id);
    return Results.Json(answer);
});

app.MapPost("/connect/v1/payments/{id}/refunds", (string id, HttpContext context) => Refund(id, Body(context)));

app.MapPost("/connect/v1/payments/{id}/receipt", (string id) =>
{
    if (!payments.ContainsKey(id)) return Error(404, "Payment " + id + " not found");
    Screen("Printing the receipt of payment " + id);
    return Results.Json(new JsonObject());
});

app.MapPost("/connect/v1/device/welcome", () => { Screen("Welcome"); return new JsonObject(); });
app.MapPost("/connect/v1/device/thank-you", () => { Screen("Thank you"); return new JsonObject(); });
app.MapPut("/connect/v1/device/reset", () => { Screen("Reset"); return new JsonObject(); });
app.MapPost("/connect/v1/device/cancel", () => { customer.Cancel(); Screen("Cancelled"); return new JsonObject(); });
app.MapPost("/connect/v1/device/display", (HttpContext context) => { Screen((string)Body(context)?["text"]); return new JsonObject(); });

app.MapPost("/CloverInteraction_Refund.aspx", (HttpContext context) => Refund((string)Body(context)?["paymentId"], Body(context)));

app.Run();
