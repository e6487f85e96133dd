/*
 * Makes the NOWPayments calls the plugin needs and turns each wire answer into a domain value:
 * opening an invoice, reading a coin's minimum, reading a payment and testing the API key. Every
 * call goes through SendAsync, which picks the live or sandbox base, adds the key, bounds the call
 * by a timer and sorts each failure into a kind. Fail logs that failure and builds the exception
 * that the call sites throw.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using global::Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.NowPayments.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.NowPayments.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;
using Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Dtos;

/// <summary>
/// Calls the NOWPayments API of the configured environment, with the API key in the x-api-key header of each
/// request. Every failure but the caller's own cancellation ends as NowPaymentsApiException.
/// </summary>
internal sealed class NowPaymentsApiClient : INowPaymentsApi
{
    private const string ApiKeyHeader = "x-api-key";

    /// <summary>
    /// Both bases end in a slash, so a relative path such as "invoice" resolves to /v1/invoice;
    /// without it, new Uri(base, path) would replace the v1 segment.
    /// </summary>
    private static readonly Uri LiveBase = new("https://api.nowpayments.io/v1/");

    private static readonly Uri SandboxBase = new("https://api-sandbox.nowpayments.io/v1/");

    /// <summary>How long one call may take before it counts as timed out.</summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient http;
    private readonly NowPaymentsClientOptions options;
    private readonly ILogger logger;
    private readonly TimeProvider time;

    public NowPaymentsApiClient(HttpClient http, NowPaymentsClientOptions options, ILogger logger, TimeProvider time)
    {
        this.http = http;
        this.options = options;
        this.logger = logger;
        this.time = time;
    }

    /// <summary>
    /// Inside this method the name options means the invoice options parameter, so the client's own
    /// settings are reachable only as this.options. The amount goes out in major units: 1234 minor
    /// units under code 840 become price_amount 12.34 with price_currency "usd".
    /// </summary>
    public async Task<NowPaymentsInvoice> CreateInvoiceAsync(
        PaymentInstruction instruction,
        NowPaymentsCurrency currency,
        string ipnCallbackUrl,
        NowPaymentsInvoiceOptions options,
        CancellationToken ct)
    {
        // The buyer comes back to the return URL whether the payment succeeds, is cancelled or is partial.
        var body = new NowPaymentsCreateInvoiceWire(
            NowPaymentsCurrencies.ToAmount(instruction.AmountMinor, currency),
            currency.Alpha.ToLowerInvariant(),
            instruction.OrderNumber,
            instruction.Description,
            ipnCallbackUrl,
            instruction.ReturnUrl,
            instruction.ReturnUrl,
            instruction.ReturnUrl,
            options.PayCurrency,
            options.FixedRate,
            options.FeePaidByUser);

        // The invoice URL is checked by the gateway against NOWPayments' own hosts.
        var invoice = await this.SendAsync<NowPaymentsInvoiceWire>(
            NowPaymentsOperation.CreateInvoice, HttpMethod.Post, "invoice", JsonContent.Create(body), ct);

        return invoice.ToDomain();
    }

    public async Task<decimal?> GetMinimumAmountAsync(string payCurrency, NowPaymentsCurrency currency, CancellationToken ct)
    {
        // The coin is sent as given and only the fiat code is lowercased, so lowercasing the coin
        // is left to the caller. btc and USD give
        // min-amount?currency_from=btc&fiat_equivalent=usd. Escaping keeps either value from
        // adding further query parameters.
        var path = "min-amount?currency_from=" + Uri.EscapeDataString(payCurrency)
            + "&fiat_equivalent=" + Uri.EscapeDataString(currency.Alpha.ToLowerInvariant());
        var minimum = await this.SendAsync<NowPaymentsMinAmountWire>(
            NowPaymentsOperation.GetMinimumAmount, HttpMethod.Get, path, null, ct);

        return minimum.FiatEquivalent;
    }

    public async Task<NowPaymentsPayment> GetPaymentAsync(string paymentId, CancellationToken ct)
    {
        var payment = await this.SendAsync<NowPaymentsPaymentWire>(
            NowPaymentsOperation.GetPayment, HttpMethod.Get, "payment/" + Uri.EscapeDataString(paymentId), null, ct);

        return payment.ToDomain()
            ?? throw this.Fail(NowPaymentsOperation.GetPayment, NowPaymentsFailureKind.UnreadableAnswer, 200, null, null);
    }

    /// <summary>
    /// The body is read as a JsonElement, so any well-formed JSON, even [] or {}, counts as
    /// success; only the status and whether the body parses decide the outcome.
    /// </summary>
    public Task CheckApiKeyAsync(CancellationToken ct)
        => this.SendAsync<JsonElement>(NowPaymentsOperation.CheckApiKey, HttpMethod.Get, "merchant/coins", null, ct);

    /// <summary>
    /// Sends one request and reads a successful answer as T. A call that cannot be made or runs out of time,
    /// an error answer and an answer that cannot be read each throw their own kind of failure.
    /// </summary>
    private async Task<T> SendAsync<T>(
        NowPaymentsOperation operation,
        HttpMethod method,
        string path,
        HttpContent? content,
        CancellationToken ct)
    {
        var baseAddress = this.options.Mode == NowPaymentsMode.Live ? LiveBase : SandboxBase;

        using var request = new HttpRequestMessage(method, new Uri(baseAddress, path)) { Content = content };
        request.Headers.Add(ApiKeyHeader, this.options.ApiKey);

        // The timer runs on the injected TimeProvider. The linked token fires on either the
        // caller's token or the timer, and the catches below tell the two apart.
        using var timeout = new CancellationTokenSource(CallTimeout, this.time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);

        try
        {
            using var response = await this.http.SendAsync(request, linked.Token);
            var status = (int)response.StatusCode;

            if (!response.IsSuccessStatusCode)
            {
                var code = await ReadErrorCodeAsync(response, linked.Token);
                // The status decides first and the code second. 401 or 403 is Refused whatever the
                // code, and 404 with NOT_FOUND is PaymentNotFound. Anything else, such as 400 with
                // BAD_REQUEST or a 404 without that code, is Rejected.
                var kind = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? NowPaymentsFailureKind.Refused
                    : code == NowPaymentsErrorCodes.PaymentNotFound
                        ? NowPaymentsFailureKind.PaymentNotFound
                        : NowPaymentsFailureKind.Rejected;

                throw this.Fail(operation, kind, status, code, null);
            }

            try
            {
                // A literal JSON null reads as null, and a body such as <html> throws
                // JsonException; both end as UnreadableAnswer with the status that came back.
                var answer = await response.Content.ReadFromJsonAsync<T>(linked.Token);

                return answer ?? throw this.Fail(operation, NowPaymentsFailureKind.UnreadableAnswer, status, null, null);
            }
            catch (JsonException failure)
            {
                throw this.Fail(operation, NowPaymentsFailureKind.UnreadableAnswer, status, null, failure);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException failure)
        {
            throw this.Fail(operation, NowPaymentsFailureKind.TimedOut, 0, null, failure);
        }
        catch (HttpRequestException failure)
        {
            throw this.Fail(operation, NowPaymentsFailureKind.Unreachable, 0, null, failure);
        }
    }

    /// <summary>The normalized code of an error answer, or null when it has none that can be read.</summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<NowPaymentsErrorWire>(ct);

            return NowPaymentsErrorCodes.Normalize(error?.Code);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fail returns the exception instead of throwing it, so each call site writes throw
    /// this.Fail(...) and the compiler sees that path end. The log line carries operation, kind,
    /// status and code but not the key or the inner exception.
    /// </summary>
    private NowPaymentsApiException Fail(
        NowPaymentsOperation operation,
        NowPaymentsFailureKind kind,
        int status,
        string? code,
        Exception? inner)
    {
        this.logger.LogWarning("NOWPayments {Operation} failed: {Kind}, HTTP {Status}, code {Code}", operation, kind, status, code);

        return new NowPaymentsApiException(operation, kind, status, code, inner);
    }
}
