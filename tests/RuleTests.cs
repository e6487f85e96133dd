/*
 * Checks the rules below the gateway's jobs. The ledger record kept per order in the plugin store
 * must take, order and carry over updates correctly. The IPN verifier must sign in the expected
 * form, the parser must read a notification, and the API client must map each failure to its kind.
 * The client tests build NowPaymentsApiClient directly through Client, with live options and the
 * key live-key, over a TestGateway holding answers or over FailingHandler.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.NowPayments.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;
using Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure;
using Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Webhooks;
using Xunit;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Tests;

/// <summary>
/// The rules the jobs rest on: the ledger, the notification's signature and body, and the client's failures.
/// </summary>
public sealed class RuleTests
{
    private const string Key = "nowpayments:payment:order-1";

    [Fact]
    public async Task Ledger_KeepsAFinishedPaymentAgainstLateAndOlderUpdates()
    {
        var test = new TestGateway();
        // Finished at 10:00 is kept even though confirming arrives later at 11:00 and failed
        // carries an older 09:00 time. The host reads the order only once.
        await test.NotifyAsync(TestGateway.Ipn("finished", "2026-12-01T10:00:00Z"));
        await test.NotifyAsync(TestGateway.Ipn("confirming", "2026-12-01T11:00:00Z"));
        await test.NotifyAsync(TestGateway.Ipn("failed", "2026-12-01T09:00:00Z"));

        var status = await test.Gateway.GetStatusAsync("order-1", CancellationToken.None);

        Assert.Equal((GatewayPaymentState.Paid, "finished"), (status.State, status.RawStatus));
        Assert.Single(test.OrdersRead);
    }

    [Fact]
    public async Task Ledger_CarriesAFinishedPaymentOverToItsRefund()
    {
        var paid = new TestGateway();
        await paid.NotifyAsync(TestGateway.Ipn("finished", "2026-12-01T10:00:00Z"));
        await paid.NotifyAsync(TestGateway.Ipn("refunded", "2026-12-02T10:00:00Z"));
        var unpaid = new TestGateway();
        await unpaid.NotifyAsync(TestGateway.Ipn("refunded"));

        Assert.Equal(GatewayPaymentState.Reversed, (await paid.Gateway.GetStatusAsync("order-1", CancellationToken.None)).State);
        // After the refund the record ends in ;1, a seventh field that carries the earlier
        // finished payment over. A refund with no finished payment before it is Refused, not
        // Reversed.
        Assert.EndsWith(";1", await paid.Store.GetAsync(Key, CancellationToken.None));
        Assert.Equal(GatewayPaymentState.Refused, (await unpaid.Gateway.GetStatusAsync("order-1", CancellationToken.None)).State);
    }

    [Theory]
    [InlineData("order-1;5077125051;refunded;12.34;USD;2026-12-01T10:00:00.0000000+00:00", "refunded")]
    [InlineData("order-1;5077125051;refunded;12.34;USD;2026-12-01T10:00:00.0000000+00:00;2", "awaiting-notification")]
    public async Task Ledger_ReadsSixFieldRecordsAndDropsUnreadableOnes(string record, string rawStatus)
    {
        var store = new InMemoryPluginStore();
        await store.SetAsync(Key, record, CancellationToken.None);

        var status = await new TestGateway(store: store).Gateway.GetStatusAsync("order-1", CancellationToken.None);

        Assert.Equal(rawStatus, status.RawStatus);
        Assert.NotEqual(GatewayPaymentState.Reversed, status.State);
    }

    [Fact]
    public async Task Ledger_AsksForTheNotificationAgainWhenTheStoreIsFull()
    {
        var test = new TestGateway(store: new InMemoryPluginStore(maxEntries: 0));

        var reply = await test.NotifyAsync(TestGateway.Ipn("finished"));

        // A store that holds no entries cannot save the notification. The reply is 503, asking for
        // the notification again, and the host is not asked to read the order.
        Assert.Equal(503, reply.Status);
        Assert.Empty(test.OrdersRead);
    }

    [Fact]
    public void Verifier_SignsTheBodyWithSortedKeysAsJavaScriptWritesIt()
    {
        var body = "{\n  \"payment_status\": \"finished\",\n  \"fee\": {\"depositFee\": 0.1, \"currency\": \"btc\"},\n"
            + "  \"order_description\": \"Serveur \\u00e9t\\u00e9 / 1 \\\"x\\\"\\n\",\n  \"payment_id\": 5077125051\n}";
        const string Sorted = """{"fee":{"currency":"btc","depositFee":0.1},"order_description":"Serveur été / 1 \"x\"\n","payment_id":5077125051,"payment_status":"finished"}""";
        var verifier = new NowPaymentsIpnVerifier();

        Assert.True(verifier.IsAuthentic(TestGateway.Secret, TestGateway.Sign(Sorted), body));
        Assert.False(verifier.IsAuthentic("other-secret", TestGateway.Sign(Sorted), body));
        Assert.False(verifier.IsAuthentic(TestGateway.Secret, null, body));
        Assert.False(verifier.IsAuthentic(TestGateway.Secret, "not hex", body));
        // A body that is not JSON fails even with a correct signature over it.
        Assert.False(verifier.IsAuthentic(TestGateway.Secret, TestGateway.Sign("not json"), "not json"));
    }

    [Fact]
    public void Parser_ReadsAPaymentAndRefusesMalformedOnes()
    {
        var parser = new NowPaymentsIpnParser();

        var payment = parser.Parse(TestGateway.Ipn("partially_paid"));

        Assert.Equal(("order-1", "5077125051", NowPaymentsPaymentStatus.PartiallyPaid, 12.34m, "USD"),
            (payment!.OrderId, payment.PaymentId, payment.Status, payment.PriceAmount, payment.PriceCurrency));
        Assert.Null(parser.Parse("{\"payment_id\":"));
        // An order id with a space and # makes Parse give null, as truncated JSON does.
        Assert.Null(parser.Parse(TestGateway.Ipn("finished", order: "order #1")));
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, """{"code":"INVALID_API_KEY"}""", NowPaymentsFailureKind.Refused)]
    [InlineData(HttpStatusCode.NotFound, """{"status":false,"code":"NOT_FOUND"}""", NowPaymentsFailureKind.PaymentNotFound)]
    [InlineData(HttpStatusCode.BadRequest, """{"code":"BAD_REQUEST"}""", NowPaymentsFailureKind.Rejected)]
    [InlineData(HttpStatusCode.OK, "<html>", NowPaymentsFailureKind.UnreadableAnswer)]
    [InlineData(HttpStatusCode.OK, """{"payment_id":"1","payment_status":"finished"}""", NowPaymentsFailureKind.UnreadableAnswer)]
    public async Task Client_MapsEachFailureToItsKindWithoutTheKey(HttpStatusCode status, string answer, NowPaymentsFailureKind kind)
    {
        var client = Client(new TestGateway().Answer("payment/1", answer, status));

        var failure = await Assert.ThrowsAsync<NowPaymentsApiException>(() => client.GetPaymentAsync("1", CancellationToken.None));

        Assert.Equal(kind, failure.Kind);
        Assert.DoesNotContain("live-key", failure.Message);
    }

    [Fact]
    public async Task Client_TellsAnUnreachableServiceFromTheCallersCancellation()
    {
        var client = Client(new TestGateway().Answer("merchant/coins", "[]"));
        var unreachable = Client(new FailingHandler());

        // A token already cancelled surfaces as a plain OperationCanceledException, not a
        // NowPaymentsApiException. FailingHandler's HttpRequestException becomes Unreachable.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => client.CheckApiKeyAsync(new CancellationToken(canceled: true)));
        Assert.Equal(NowPaymentsFailureKind.Unreachable,
            (await Assert.ThrowsAsync<NowPaymentsApiException>(() => unreachable.CheckApiKeyAsync(CancellationToken.None))).Kind);
    }

    /// <summary>
    /// Live mode, so every request resolves against the live base.
    /// </summary>
    private static NowPaymentsApiClient Client(HttpMessageHandler handler) =>
        new(new HttpClient(handler), new NowPaymentsClientOptions(NowPaymentsMode.Live, "live-key"), NullLogger.Instance, TimeProvider.System);

    private sealed class FailingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            throw new HttpRequestException("No route to host");
    }
}
