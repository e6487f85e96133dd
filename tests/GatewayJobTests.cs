/*
 * Drives the gateway through TestGateway, one test per job the host uses, then the inputs the
 * gateway refuses. The jobs are reporting and accepting currencies, opening a payment, taking a
 * notification, reading a payment's state, reporting health and refusing refunds. test.Requests
 * holds each outbound call with its body, so an empty or single-entry list shows which calls were
 * never made. test.OrdersRead lists the orders the host was asked to read.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.NowPayments.Application.Exceptions;
using Xunit;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Tests;

/// <summary>
/// One test for each job the plugin offers its host, then the gateway's refusals.
/// </summary>
public sealed class GatewayJobTests
{
    private const string InvoiceAnswer = """{"id":"42","invoice_url":"https://sandbox.nowpayments.io/payment/?iid=42"}""";

    /// <summary>
    /// 1234 minor units under numeric code 840; the create test expects them to go out as 12.34
    /// usd.
    /// </summary>
    private static PaymentInstruction Checkout(string returnUrl = "https://shop.example/orders/1", string order = "order-1") =>
        new(order, 1234, "840", returnUrl, null, "Hosting plan");

    /// <summary>
    /// With no configured currency the code falls back to 840. An unknown code, XXX, yields an
    /// empty numeric code rather than an error.
    /// </summary>
    [Theory]
    [InlineData(null, "840")]
    [InlineData("eur", "978")]
    [InlineData("XXX", "")]
    public void CurrencyCode_IsTheConfiguredCurrencysNumericCode(string? currency, string expected)
    {
        var test = new TestGateway(new() { ["currency"] = currency });

        Assert.Equal(expected, test.Gateway.CurrencyCode);
    }

    /// <summary>
    /// With accept_any_currency the gateway still turns down 999, a code it cannot map. Without
    /// that setting, only the configured 978 passes.
    /// </summary>
    [Fact]
    public void AcceptsCurrency_TakesTheConfiguredOneOrAnyKnownOneWhenAllowed()
    {
        var strict = new TestGateway(new() { ["currency"] = "EUR" }).Gateway;
        var open = new TestGateway(new() { ["currency"] = "EUR", ["accept_any_currency"] = "true" }).Gateway;

        Assert.True(strict.AcceptsCurrency("978"));
        Assert.False(strict.AcceptsCurrency("840"));
        Assert.True(open.AcceptsCurrency("840"));
        Assert.False(open.AcceptsCurrency("999"));
    }

    [Fact]
    public async Task CreatePayment_OpensAnInvoiceAndSendsTheBuyerToIt()
    {
        // The configured coin BTC goes out lowercased in both the min-amount query and the invoice
        // body. The minimum's fiat value, 5.5, is below the 12.34 price, so the invoice is opened.
        var test = new TestGateway(new() { ["pay_currency"] = "BTC", ["fixed_rate"] = "true" })
            .Answer("min-amount", """{"currency_from":"btc","min_amount":0.0001,"fiat_equivalent":5.5}""")
            .Answer("invoice", InvoiceAnswer);

        var session = await test.Gateway.CreatePaymentAsync(Checkout(), CancellationToken.None);

        Assert.Equal(new PaymentSession("order-1", "https://sandbox.nowpayments.io/payment/?iid=42"), session);
        // The min-amount call comes first, so the minimum is checked before any invoice is
        // created.
        Assert.Equal("/v1/min-amount?currency_from=btc&fiat_equivalent=usd", test.Requests[0].Request.RequestUri!.PathAndQuery);
        var (request, body) = test.Requests[1];
        Assert.Equal("https://api-sandbox.nowpayments.io/v1/invoice", request.RequestUri!.ToString());
        Assert.Equal("test-key", Assert.Single(request.Headers.GetValues("x-api-key")));
        var invoice = JsonDocument.Parse(body).RootElement;
        Assert.Equal(12.34m, invoice.GetProperty("price_amount").GetDecimal());
        Assert.Equal("usd", invoice.GetProperty("price_currency").GetString());
        Assert.Equal("order-1", invoice.GetProperty("order_id").GetString());
        Assert.Equal("btc", invoice.GetProperty("pay_currency").GetString());
        Assert.True(invoice.GetProperty("is_fixed_rate").GetBoolean());
        // The IPN callback is built from the return URL's scheme and host plus the plugin's
        // webhook path.
        Assert.Equal("https://shop.example/api/plugins/nowpayments/callback/webhook",
            invoice.GetProperty("ipn_callback_url").GetString());
    }

    [Fact]
    public async Task HandleNotification_RecordsThePaymentAndAsksTheHostToReadTheOrder()
    {
        var test = new TestGateway();

        var reply = await test.NotifyAsync(TestGateway.Ipn("finished"));
        var status = await test.Gateway.GetStatusAsync("order-1", CancellationToken.None);

        Assert.Equal(200, reply.Status);
        Assert.Equal("OK", Encoding.UTF8.GetString(reply.Body));
        Assert.Equal(["order-1"], test.OrdersRead);
        // The state comes from the stored notification alone, with amount 1234 and code 840 back
        // in the host's units. Requests staying empty shows that no lookup was made.
        Assert.Equal(
            new GatewayPaymentStatus(GatewayPaymentState.Paid, "5077125051", "finished", 1234, "840",
                DateTimeOffset.Parse("2026-12-01T10:00:00Z")),
            status);
        Assert.Empty(test.Requests);

        // A repeat is acknowledged without asking the host again.
        Assert.Equal(200, (await test.NotifyAsync(TestGateway.Ipn("finished"))).Status);
        Assert.Single(test.OrdersRead);
    }

    [Fact]
    public async Task GetStatus_AsksNowPaymentsAgainWhileThePaymentIsNotFinal()
    {
        var test = new TestGateway();
        await test.NotifyAsync(TestGateway.Ipn("waiting"));
        // Only a payment that is not yet final, here waiting, makes GetStatus ask NowPayments, and
        // the answer for payment/5077125051 turns it into Paid. An order with no notification
        // reports Pending and awaiting-notification.
        test.Answer("payment/5077125051", TestGateway.Ipn("finished", "2026-12-01T11:00:00Z"));

        var status = await test.Gateway.GetStatusAsync("order-1", CancellationToken.None);
        var unknown = await new TestGateway().Gateway.GetStatusAsync("order-2", CancellationToken.None);

        Assert.Equal(GatewayPaymentState.Paid, status.State);
        Assert.Equal((GatewayPaymentState.Pending, "awaiting-notification"), (unknown.State, unknown.RawStatus));
    }

    [Fact]
    public async Task GetStatus_ReportsAPaymentNowPaymentsNoLongerKnowsAsRefused()
    {
        var test = new TestGateway();
        await test.NotifyAsync(TestGateway.Ipn("confirming"));

        // No answer is set for the lookup; the expected result is Refused with raw status
        // not-found rather than a thrown failure.
        var status = await test.Gateway.GetStatusAsync("order-1", CancellationToken.None);

        Assert.Equal((GatewayPaymentState.Refused, "not-found"), (status.State, status.RawStatus));
    }

    [Fact]
    public async Task PluginStatus_ChecksTheApiKeyAndTheIpnSecret()
    {
        var healthy = new TestGateway().Answer("merchant/coins", """{"selectedCurrencies":["btc"]}""");
        var noSecret = new TestGateway(new() { ["ipn_secret"] = " " }).Answer("merchant/coins", "{}");
        var refused = new TestGateway().Answer("merchant/coins", """{"code":"INVALID_API_KEY"}""", HttpStatusCode.Forbidden);
        var noKey = new TestGateway(new() { ["api_key"] = null });

        // A working key with a blank IPN secret is SetupRequired. A key refused with 403 and a
        // missing key are both ConfigurationError.
        Assert.Equal(PluginHealth.Healthy, (await healthy.Gateway.GetStatusAsync(CancellationToken.None)).Health);
        Assert.Equal(PluginHealth.SetupRequired, (await noSecret.Gateway.GetStatusAsync(CancellationToken.None)).Health);
        Assert.Equal(PluginHealth.ConfigurationError, (await refused.Gateway.GetStatusAsync(CancellationToken.None)).Health);
        Assert.Equal(PluginHealth.ConfigurationError, (await noKey.Gateway.GetStatusAsync(CancellationToken.None)).Health);
    }

    [Fact]
    public async Task Refund_IsRefusedWithTheReason()
    {
        var failure = await Assert.ThrowsAsync<NotSupportedException>(
            () => new TestGateway().Gateway.RefundAsync(new RefundInstruction("order-1"), CancellationToken.None));

        Assert.Contains("manual payout", failure.Message);
    }

    /// <summary>
    /// Each row must be refused with ArgumentException before any request leaves: an http return
    /// URL, a relative one, or an order number with a space and #.
    /// </summary>
    [Theory]
    [InlineData("http://shop.example/orders/1", "order-1")]
    [InlineData("/orders/1", "order-1")]
    [InlineData("https://shop.example/orders/1", "order #1")]
    public async Task CreatePayment_RefusesABadReturnUrlOrOrderNumberBeforeAnyCall(string returnUrl, string order)
    {
        var test = new TestGateway();

        await Assert.ThrowsAsync<ArgumentException>(
            () => test.Gateway.CreatePaymentAsync(Checkout(returnUrl, order), CancellationToken.None));
        Assert.Empty(test.Requests);
    }

    [Fact]
    public async Task CreatePayment_RefusesAnAmountBelowTheCoinsMinimum()
    {
        var test = new TestGateway(new() { ["pay_currency"] = "btc" })
            .Answer("min-amount", """{"min_amount":0.001,"fiat_equivalent":20}""")
            .Answer("invoice", InvoiceAnswer);

        await Assert.ThrowsAsync<InvalidOperationException>(
            () => test.Gateway.CreatePaymentAsync(Checkout(), CancellationToken.None));
        // The single request is the min-amount call: a minimum worth 20 against a 12.34 price
        // stops the payment before the invoice.
        Assert.Single(test.Requests);
    }

    [Fact]
    public async Task CreatePayment_RefusesAnInvoiceOnAnotherHost()
    {
        // The host only begins with nowpayments.io, so the invoice URL is refused and reported as
        // an unreadable answer.
        var test = new TestGateway().Answer("invoice", """{"invoice_url":"https://nowpayments.io.evil.example/payment/?iid=42"}""");

        var failure = await Assert.ThrowsAsync<NowPaymentsApiException>(
            () => test.Gateway.CreatePaymentAsync(Checkout(), CancellationToken.None));

        Assert.Equal(NowPaymentsFailureKind.UnreadableAnswer, failure.Kind);
    }

    [Fact]
    public async Task HandleNotification_RefusesAWrongRouteABadSignatureAndAMissingSecret()
    {
        var test = new TestGateway();
        var noSecret = new TestGateway(new() { ["ipn_secret"] = "" });
        var body = TestGateway.Ipn("finished");

        Assert.Equal(404, (await test.NotifyAsync(body, route: "/other")).Status);
        // A signature over the body plus a trailing space no longer matches and is refused with
        // 400; with an empty secret, every notification is refused the same way.
        Assert.Equal(400, (await test.NotifyAsync(body, TestGateway.Sign(body + " "))).Status);
        Assert.Equal(400, (await noSecret.NotifyAsync(body)).Status);
        Assert.Empty(test.OrdersRead);
        // After the refusals, nothing is stored under the order's ledger key and no order has been
        // read.
        Assert.Null(await test.Store.GetAsync("nowpayments:payment:order-1", CancellationToken.None));
    }
}
