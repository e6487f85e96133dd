// Stand-in of the NOWPayments API server: it serves the calls the plugin makes, on loopback, from its own
// in-memory invoices and payments, and posts signed IPN notifications when the buyer's side says a payment moved.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpClient();
var app = builder.Build();

var settings = app.Configuration.GetSection("NowPayments");
var coins = settings.GetSection("Coins").GetChildren().ToDictionary(
    c => c.Key,
    c => (Min: c.GetValue<decimal>("MinAmount"), PriceUsd: c.GetValue<decimal>("PriceUsd")));
var fiatToUsd = settings.GetSection("FiatToUsd").GetChildren().ToDictionary(c => c.Key, c => c.Get<decimal>());
var invoices = new Dictionary<string, JsonObject>();
var payments = new Dictionary<string, JsonObject>();
var nextId = 5_000_000_000L;
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

IResult Error(int status, string code, string message) =>
    Results.Json(new { status = false, statusCode = status, code, message }, statusCode: status);

string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

var v1 = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
    context.HttpContext.Request.Headers["x-api-key"] == settings["ApiKey"]
        ? await next(context)
        : Error(403, "INVALID_API_KEY", "Invalid api key"));

v1.MapGet("/merchant/coins", () => Results.Json(new { selectedCurrencies = coins.Keys }));

// This stub works out the minimum's fiat value from coin prices and fiat rates fixed in
// configuration, as Min * PriceUsd / rate rounded to 8 places; the real service quotes it at
// current market rates.
v1.MapGet("/min-amount", (string? currency_from, string? fiat_equivalent) =>
{
    if (currency_from is null || !coins.TryGetValue(currency_from.ToLowerInvariant(), out var coin)
        || fiat_equivalent is null || !fiatToUsd.TryGetValue(fiat_equivalent.ToLowerInvariant(), out var rate))
    {
        return Error(400, "INVALID_REQUEST_PARAMS", "Unknown currency_from or fiat_equivalent");
    }

    return Results.Json(new
    {
        currency_from,
        min_amount = coin.Min,
        fiat_equivalent = Math.Round(coin.Min * coin.PriceUsd / rate, 8)
    });
});

v1.MapPost("/invoice", (JsonObject body) =>
{
    var price = body["price_amount"]?.GetValue<decimal>() ?? 0;
    var fiat = body["price_currency"]?.GetValue<string>().ToLowerInvariant() ?? string.Empty;
    var callback = body["ipn_callback_url"]?.GetValue<string>();

    if (price <= 0 || !fiatToUsd.ContainsKey(fiat) || body["order_id"] is null
        || !Uri.TryCreate(callback, UriKind.Absolute, out _))
    {
        return Error(400, "INVALID_REQUEST_PARAMS", "price_amount, price_currency, order_id or ipn_callback_url is invalid");
    }

    lock (invoices)
    {
        var id = (++nextId).ToString(CultureInfo.InvariantCulture);
        var invoice = (JsonObject)body.DeepClone();
        invoice["id"] = id;
        invoice["created_at"] = Now();
        invoice["invoice_url"] = $"https://{settings["InvoiceHost"]}/payment/?iid={id}";
        invoices[id] = invoice;

        return Results.Json(invoice);
    }
});

v1.MapGet("/payment/{id}", (string id) =>
{
    lock (invoices)
    {
        return payments.TryGetValue(id, out var payment) ? Results.Json(payment) : Error(404, "NOT_FOUND", "Payment not found");
    }
});

// The buyer's side, which the real service does on its invoice page.
app.MapPost("/stub/invoices/{iid}/payment", async (string iid, JsonObject body, IHttpClientFactory factory) =>
{
    var status = body["status"]?.GetValue<string>();
    JsonObject payment;
    string callback;

    lock (invoices)
    {
        if (!invoices.TryGetValue(iid, out var invoice))
        {
            return Error(404, "NOT_FOUND", "Invoice not found");
        }

        if (string.IsNullOrEmpty(status))
        {
            return Error(400, "INVALID_REQUEST_PARAMS", "status is required");
        }

        var kept = payments.Values.FirstOrDefault(p => p["invoice_id"]!.GetValue<string>() == iid);

        if (kept is null)
        {
            var id = ++nextId;
            var coin = invoice["pay_currency"]?.GetValue<string>();
            var price = invoice["price_amount"]!.GetValue<decimal>();
            var fiat = invoice["price_currency"]!.GetValue<string>();
            kept = new JsonObject
            {
                ["payment_id"] = id,
                ["invoice_id"] = iid,
                ["order_id"] = invoice["order_id"]!.DeepClone(),
                ["order_description"] = invoice["order_description"]?.DeepClone(),
                ["price_amount"] = price,
                ["price_currency"] = fiat,
                ["pay_currency"] = coin,
                ["pay_amount"] = coin is not null && coins.TryGetValue(coin, out var c)
                    ? Math.Round(price * fiatToUsd[fiat.ToLowerInvariant()] / c.PriceUsd, 8)
                    : null,
                ["created_at"] = Now()
            };
            payments[id.ToString(CultureInfo.InvariantCulture)] = kept;
        }

        kept["payment_status"] = status;
        kept["updated_at"] = Now();
        // A copy with its keys sorted, as the notification is signed.
        payment = new JsonObject(kept.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
        callback = invoice["ipn_callback_url"]!.GetValue<string>();
    }

    if (body["notify"]?.GetValue<bool>() == false)
    {
        return Results.Json(new { payment, notification_status = (int?)null });
    }

    // The notification is the payment, signed with the IPN secret.
    var text = payment.ToJsonString(json);
    var signature = Convert.ToHexStringLower(
        HMACSHA512.HashData(Encoding.UTF8.GetBytes(settings["IpnSecret"]!), Encoding.UTF8.GetBytes(text)));
    var target = new Uri(callback);

    // When DeliverTo is set, the notification goes to that base with only the callback's path and
    // query kept, unlike the real service, which posts to the callback URL as given.
    if (!string.IsNullOrEmpty(settings["DeliverTo"]))
    {
        target = new Uri(new Uri(settings["DeliverTo"]!), target.PathAndQuery);
    }

    using var request = new HttpRequestMessage(HttpMethod.Post, target)
    {
        Content = new StringContent(text, Encoding.UTF8, "application/json")
    };
    request.Headers.Add("x-nowpayments-sig", signature);

    try
    {
        using var response = await factory.CreateClient().SendAsync(request);

        return Results.Json(new { payment, notification_status = (int)response.StatusCode });
    }
    catch (HttpRequestException failure)
    {
        return Results.Json(new { payment, notification_status = 0, notification_error = failure.Message });
    }
});

app.Run();
