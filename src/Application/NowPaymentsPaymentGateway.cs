using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.NowPayments.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.NowPayments.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;
using Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure;
using Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Webhooks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Application;

/// <summary>
/// Takes cryptocurrency payments through NOWPayments: the plugin opens an invoice there and hands the buyer to
/// its payment page, which lives on the gateway's site, not in the plugin.
///
/// <para>An invoice is priced in a fiat currency, by default the configured one, and the buyer pays it in a
/// cryptocurrency NOWPayments supports.</para>
///
/// <para>Where the payment stands is learnt from NOWPayments' signed IPN notifications, which are recorded per
/// order. A payment that is not final yet is asked about again at NOWPayments when the host asks for its
/// status.</para>
///
/// <para>Sandbox is the default environment; a site is taken live by setting sandbox to false.</para>
/// </summary>
public sealed class NowPaymentsPaymentGateway : PaymentGatewayBase, IPaymentPlugin, IPluginEndpoints, IPluginStatus
{
    /// <summary>The id the plugin is installed under.</summary>
    public const string PluginId = "nowpayments";

    /// <summary>
    /// The route NOWPayments posts the notifications to, below the plugin's own endpoints.
    /// </summary>
    public const string WebhookRoute = "/webhook";

    /// <summary>
    /// The fiat currency an invoice is priced in when none is saved.
    /// </summary>
    private const string DefaultCurrency = "USD";

    /// <summary>
    /// The currency code declared when no currency is configured.
    /// </summary>
    private const string NoCurrency = "";

    /// <summary>The content type of both plain text answers.</summary>
    private const string TextPlain = "text/plain; charset=utf-8";

    /// <summary>The body a handled notification is acknowledged with.</summary>
    private const string Acknowledged = "OK";

    /// <summary>Returned when a notification's signature does not match the body.</summary>
    private const string Refused = "Invalid signature";

    /// <summary>Returned when the IPN secret has not been saved.</summary>
    private const string NotConfigured = "IPN secret is not configured";

    /// <summary>The raw status reported for an order whose notification has not arrived yet.</summary>
    private const string AwaitingNotification = "awaiting-notification";

    /// <summary>The raw status reported for an order the gateway has never heard of.</summary>
    private const string NotFoundRawStatus = "not-found";

    /// <summary>
    /// Status for any call that is not a POST to the webhook route in the API area.
    /// </summary>
    private const int NotFoundStatus = 404;

    /// <summary>Why a refund is refused.</summary>
    private const string RefundNotSupported = "NOWPayments payments are not refunded by this plugin: a crypto refund is a "
        + "manual payout from the merchant's wallet, made in the NOWPayments dashboard.";

    private const int OkStatus = 200;

    private const int BadRequestStatus = 400;

    /// <summary>Asks NOWPayments to post the notification again, since it could not be kept.</summary>
    private const int ServiceUnavailableStatus = 503;

    /// <summary>
    /// Body of the 503 answer sent when the store refuses the record.
    /// </summary>
    private const string StoreFull = "Try again later";

    /// <summary>The problem code for a call this plugin has no route for.</summary>
    private const string RouteNotFoundCode = "route_not_found";

    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly INowPaymentsIpnVerifier _verifier;
    private readonly INowPaymentsIpnParser _parser;
    private readonly NowPaymentsPaymentLedger _ledger;

    /// <summary>
    /// Uses the HTTP client registered under the plugin id, and the system clock.
    /// </summary>
    public NowPaymentsPaymentGateway(
        IConfiguration configuration,
        ILogger<NowPaymentsPaymentGateway> logger,
        IHttpClientFactory httpClientFactory,
        IPluginStore store)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), store, TimeProvider.System)
    {
    }

    /// <summary>Builds the gateway around a given HTTP client and clock.</summary>
    internal NowPaymentsPaymentGateway(
        IConfiguration configuration,
        ILogger<NowPaymentsPaymentGateway> logger,
        HttpClient httpClient,
        IPluginStore store,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _http = httpClient;
        _time = time;
        _ledger = new NowPaymentsPaymentLedger(store);
        _verifier = new NowPaymentsIpnVerifier();
        _parser = new NowPaymentsIpnParser();
    }

    /// <summary>
    /// Empty when the configured currency code is not one the plugin knows.
    /// </summary>
    public string CurrencyCode => ConfiguredCurrency()?.Numeric ?? NoCurrency;

    /// <summary>
    /// Accepts the configured currency and, when accepting any currency is enabled, every currency the plugin
    /// knows.
    /// </summary>
    public bool AcceptsCurrency(string currencyNumeric)
    {
        var configured = ConfiguredCurrency();

        // When the configured currency is unknown, nothing is accepted, even with
        // accept_any_currency on.
        return configured is not null
            && (configured.Numeric == currencyNumeric
                || (AcceptsAnyCurrency() && NowPaymentsCurrencies.FromNumeric(currencyNumeric) is not null));
    }

    /// <summary>
    /// Opens an invoice and hands the buyer to it.
    /// </summary>
    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // A relative, malformed or plain http return URL is refused before any call to
        // NOWPayments.
        if (!Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUri)
            || returnUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));
        }

        // The order number is also the ledger's store key and the id notifications are matched on,
        // so it is checked here.
        if (!NowPaymentsOrderIds.IsValid(instruction.OrderNumber))
        {
            throw new ArgumentException(
                "The order number must be 1 to 150 ASCII letters, digits, dots, hyphens, underscores or colons.",
                nameof(instruction));
        }

        // All settings are read before any network call, so a bad setting throws
        // InvalidOperationException and no invoice is opened.
        var mode = ConfiguredMode();
        var currency = InvoiceCurrency(instruction);
        var options = ConfiguredInvoiceOptions();
        var client = CreateClient(mode);

        // Refused locally when the amount is below the chosen coin's minimum. A minimum that cannot be read is
        // not a reason to refuse.
        await RefuseBelowMinimumAsync(client, instruction, currency, options, ct);

        // The notification URL is built from the host's callback base, the plugin id and the
        // webhook route; HandleAsync only answers on that route.
        var callbacks = NowPaymentsCallbackUrls.For(instruction.CallbackBaseUrl, returnUri, PluginId, WebhookRoute);
        var invoice = await client.CreateInvoiceAsync(instruction, currency, callbacks, options, ct);

        // The buyer is only sent to an invoice page on NOWPayments' own host for the configured environment.
        if (!NowPaymentsHosts.IsInvoiceUrl(invoice.Url, mode))
        {
            // Nothing is returned to the host, so the buyer is never sent to an unexpected
            // address.
            throw new NowPaymentsApiException(NowPaymentsOperation.CreateInvoice,
                NowPaymentsFailureKind.UnreadableAnswer, 0, null);
        }

        // Keyed by the order number, which the notifications carry as well.
        return new PaymentSession(instruction.OrderNumber, invoice.Url);
    }

    /// <summary>
    /// Refuses a checkout whose amount is below the smallest payment of the configured coin. Nothing is checked
    /// when no coin is configured, and a minimum that cannot be read is logged, not a reason to stop the payment.
    /// </summary>
    private async Task RefuseBelowMinimumAsync(
        INowPaymentsApi client,
        PaymentInstruction instruction,
        NowPaymentsCurrency currency,
        NowPaymentsInvoiceOptions options,
        CancellationToken ct)
    {
        // With no pay_currency saved there is no single coin to ask a minimum for.
        if (options.PayCurrency is null)
        {
            return;
        }

        decimal? minimum;

        try
        {
            // Only gateway failures are caught; a cancellation or any other exception still ends
            // the checkout.
            minimum = await client.GetMinimumAmountAsync(options.PayCurrency, currency, ct);
        }
        catch (NowPaymentsApiException failure)
        {
            Logger.LogWarning(
                "The minimum payment of {Coin} could not be read ({Kind}), so the amount of order {OrderId} was not checked against it",
                options.PayCurrency,
                failure.Kind,
                instruction.OrderNumber);

            return;
        }

        // A null minimum also means no check. The minor-unit amount is converted with the invoice
        // currency before it is compared.
        if (minimum is { } amount && NowPaymentsCurrencies.ToAmount(instruction.AmountMinor, currency) < amount)
        {
            throw new InvalidOperationException(
                $"NOWPayments: the amount is below the smallest payment of '{options.PayCurrency}', "
                + $"which is {amount.ToString(CultureInfo.InvariantCulture)} {currency.Alpha}.");
        }
    }

    /// <summary>
    /// The currency the invoice is priced in: the instruction's, when this plugin accepts it, otherwise the
    /// configured currency when the instruction names none.
    /// </summary>
    private NowPaymentsCurrency InvoiceCurrency(PaymentInstruction instruction)
    {
        // A missing currency falls back to the configured one, which throws
        // InvalidOperationException when that code is unknown.
        if (instruction.Currency is null)
        {
            return RequireCurrency();
        }

        // A currency that is not accepted, or accepted but unknown to FromNumeric, ends as
        // ArgumentException.
        var currency = AcceptsCurrency(instruction.Currency) ? NowPaymentsCurrencies.FromNumeric(instruction.Currency) : null;

        return currency ?? throw new ArgumentException(
            "The invoice currency is not one this plugin accepts.",
            nameof(instruction));
    }

    /// <summary>
    /// Unlike ConfiguredFlag, a malformed value does not throw here. Anything other than a value
    /// bool.TryParse reads as true, in any case, means off.
    /// </summary>
    private bool AcceptsAnyCurrency()
        => bool.TryParse(GetConfig("accept_any_currency")?.Trim(), out var enabled) && enabled;

    /// <summary>
    /// Reports where an order's payment stands from what the notifications have said. A payment that is not
    /// final yet is asked about at NOWPayments, and the answer is recorded when it names this order.
    /// </summary>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        // Checked before the id is used in a store key.
        if (!NowPaymentsOrderIds.IsValid(gatewayOrderId))
        {
            throw new ArgumentException(
                "The gateway order id is not an order number this plugin created.",
                nameof(gatewayOrderId));
        }

        var payment = await _ledger.FindAsync(gatewayOrderId, ct);

        // With no record yet there is no payment id to ask about, so no call is made.
        if (payment is null)
        {
            return new GatewayPaymentStatus(
                GatewayPaymentState.Pending,
                null,
                AwaitingNotification,
                null,
                null,
                null);
        }

        // Only an answer about this order is recorded.
        if (!payment.IsFinal)
        {
            try
            {
                // CreateClient throws InvalidOperationException when api_key is missing. Gateway
                // failures other than PaymentNotFound propagate to the caller.
                var current = await CreateClient(ConfiguredMode()).GetPaymentAsync(payment.PaymentId, ct);

                // If the answer is for another order, unchanged or not kept, the stored record is
                // reported as it is.
                if (current.OrderId == gatewayOrderId && await _ledger.RecordAsync(current, ct) == NowPaymentsRecordOutcome.Written)
                {
                    payment = current;
                }
            }
            catch (NowPaymentsApiException failure) when (failure.Kind == NowPaymentsFailureKind.PaymentNotFound)
            {
                // A payment id NOWPayments no longer knows is reported as refused, not left
                // pending.
                return new GatewayPaymentStatus(
                    GatewayPaymentState.Refused,
                    null,
                    NotFoundRawStatus,
                    null,
                    null,
                    null);
            }
        }

        return NowPaymentsPaymentStatusMapper.Map(payment);
    }

    /// <summary>
    /// Checks the configuration: that the API key is accepted and that the IPN secret is saved.
    /// </summary>
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        NowPaymentsMode mode;
        INowPaymentsApi client;

        try
        {
            // A malformed sandbox flag or a missing api_key is reported as a configuration error,
            // not thrown.
            mode = ConfiguredMode();
            client = CreateClient(mode);
        }
        catch (InvalidOperationException failure)
        {
            return new PluginStatusReport(PluginHealth.ConfigurationError, failure.Message);
        }

        try
        {
            await client.CheckApiKeyAsync(ct);
        }
        catch (NowPaymentsApiException failure) when (failure.Kind == NowPaymentsFailureKind.Refused)
        {
            return new PluginStatusReport(PluginHealth.ConfigurationError,
                $"NOWPayments rejected the API key for the {mode} environment.");
        }
        catch (NowPaymentsApiException failure)
        {
            return new PluginStatusReport(PluginHealth.ConfigurationError, "NOWPayments could not be asked: " + failure.Message);
        }

        // A working API key without an IPN secret confirms no payment.
        return string.IsNullOrWhiteSpace(GetConfig("ipn_secret"))
            ? new PluginStatusReport(PluginHealth.SetupRequired,
                "The API key works, but the IPN secret is not saved, so payments cannot be confirmed.")
            : new PluginStatusReport(PluginHealth.Healthy,
                $"NOWPayments accepted the API key for the {mode} environment.");
    }

    /// <summary>
    /// Refunds are not supported: a crypto refund is a manual payout made in the NOWPayments dashboard.
    /// </summary>
    public Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // A null instruction throws at once, because the method is not async; refusal otherwise
        // comes as a faulted task.
        return Task.FromException<string>(new NotSupportedException(RefundNotSupported));
    }

    /// <summary>
    /// The notification receiver. A notification is recorded only once its signature is verified; a repeat of a
    /// recorded state is acknowledged without being written again.
    /// </summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Any other area, method or route gets a 404 problem, before the secret is even read.
        if (call.Area != PluginArea.Api || call.Method != PluginRouteMethod.POST || call.Route != WebhookRoute)
        {
            return PluginReply.Problem(NotFoundStatus, RouteNotFoundCode, null);
        }

        var secret = GetConfig("ipn_secret")?.Trim();

        if (string.IsNullOrEmpty(secret))
        {
            Logger.LogWarning("A NOWPayments notification arrived but {Setting} is not set, so it cannot be verified",
                "ipn_secret");

            // A 400, not a 503, when the secret is missing.
            return Text(BadRequestStatus, NotConfigured);
        }

        // The signature is checked over the body as received, before it is parsed.
        var body = Encoding.UTF8.GetString(call.Body.Span);

        // A missing header reaches the verifier as null.
        if (!_verifier.IsAuthentic(secret, HeaderValue(call.Headers, "x-nowpayments-sig"), body))
        {
            Logger.LogWarning("A NOWPayments notification failed signature verification and was ignored");

            return Text(BadRequestStatus, Refused);
        }

        var payment = _parser.Parse(body);

        // Acknowledged with 200 like a handled notification; only a full store gets the 503.
        if (payment is null)
        {
            Logger.LogWarning("A verified NOWPayments notification could not be tied to an order and was dropped");

            return Text(OkStatus, Acknowledged);
        }

        switch (await _ledger.RecordAsync(payment, ct))
        {
            // 503 so that NOWPayments posts the same notification again.
            case NowPaymentsRecordOutcome.StoreFull:
                Logger.LogError(
                    "The plugin store is full, so NOWPayments payment {PaymentId} of order {OrderId} was not kept",
                    payment.PaymentId,
                    payment.OrderId);

                return Text(ServiceUnavailableStatus, StoreFull);

            case NowPaymentsRecordOutcome.Written:
                LogRecorded(payment);
                // The host is asked to read the order only after a write, so a repeated
                // notification does not trigger it.
                await RequestOrderReadAsync(call.Host, payment, ct);

                break;

            case NowPaymentsRecordOutcome.Unchanged:
                break;

            default:
                // Guards against a new outcome being added without being handled here.
                throw new InvalidOperationException("Unmapped record outcome.");
        }

        return Text(OkStatus, Acknowledged);
    }

    /// <summary>
    /// Asks the host to read the order the notification names, when the host offers that. A failure is logged,
    /// not passed on.
    /// </summary>
    private async Task RequestOrderReadAsync(IPluginHostApi? host, NowPaymentsPayment payment, CancellationToken ct)
    {
        // A null host, or one that cannot be asked to read orders, is skipped without logging.
        if (host is not IPluginHostPaymentApi refreshable)
        {
            return;
        }

        try
        {
            await refreshable.RequestOrderReadAsync(payment.OrderId, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on rather than logged as a failed request.
            throw;
        }
        catch (Exception failure)
        {
            Logger.LogWarning(failure,
                "The host could not be asked to read order {OrderId} after NOWPayments payment {PaymentId}",
                payment.OrderId,
                payment.PaymentId);
        }
    }

    /// <summary>
    /// Called only after a record was written, so each state is logged once.
    /// </summary>
    private void LogRecorded(NowPaymentsPayment payment)
    {
        // A partial payment stays unpaid and is settled by hand, so it gets a warning.
        if (payment.Status == NowPaymentsPaymentStatus.PartiallyPaid)
        {
            Logger.LogWarning(
                "NOWPayments payment {PaymentId} of order {OrderId} was only partly paid and stays unpaid until it is settled in the NOWPayments dashboard",
                payment.PaymentId,
                payment.OrderId);
        }
        else
        {
            Logger.LogInformation(
                "NOWPayments payment {PaymentId} of order {OrderId} is {Status}",
                payment.PaymentId,
                payment.OrderId,
                payment.Status);
        }
    }

    /// <summary>The first value of a header, its name compared without regard to case.</summary>
    private static string? HeaderValue(IReadOnlyDictionary<string, IReadOnlyList<string>> headers, string name)
    {
        foreach (var (key, values) in headers)
        {
            // The first key that matches and has values wins. A matching key with an empty list is
            // passed over.
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && values.Count > 0)
            {
                return values[0];
            }
        }

        return null;
    }

    private static PluginReply Text(int status, string body)
        => PluginReply.Raw(status, Encoding.UTF8.GetBytes(body), TextPlain);

    /// <summary>
    /// A new client is built on each call, with api_key read again, so a changed key takes effect
    /// without a restart.
    /// </summary>
    private INowPaymentsApi CreateClient(NowPaymentsMode mode)
    {
        var options = new NowPaymentsClientOptions(mode, Require("api_key"));

        return new NowPaymentsApiClient(_http, options, Logger, _time);
    }

    /// <summary>Which environment this plugin is pointed at: Sandbox unless it is set explicitly to false.</summary>
    private NowPaymentsMode ConfiguredMode()
        => ConfiguredFlag("sandbox", whenEmpty: true) ? NowPaymentsMode.Sandbox : NowPaymentsMode.Live;

    /// <summary>
    /// Reads a true/false setting; an empty one means the given default, any other value is an error.
    /// </summary>
    private bool ConfiguredFlag(string key, bool whenEmpty)
    {
        // bool.TryParse ignores case, so "True" and "FALSE" are accepted.
        var value = GetConfig(key)?.Trim();

        if (string.IsNullOrEmpty(value))
        {
            return whenEmpty;
        }

        if (!bool.TryParse(value, out var flag))
        {
            throw new InvalidOperationException($"NOWPayments: the '{key}' setting must be 'true' or 'false'.");
        }

        return flag;
    }

    /// <summary>
    /// The invoice options from the plugin's settings: fixed rate, fee paid by the buyer and the coin to pay
    /// in. A missing flag is off.
    /// </summary>
    private NowPaymentsInvoiceOptions ConfiguredInvoiceOptions()
    {
        // Lowercased, so the coin code is checked and sent in one spelling.
        var payCurrency = GetConfig("pay_currency")?.Trim().ToLowerInvariant();

        if (string.IsNullOrEmpty(payCurrency))
        {
            payCurrency = null;
        }
        else if (!NowPaymentsInvoiceOptions.IsPayCurrencyCode(payCurrency))
        {
            throw new InvalidOperationException(
                "NOWPayments: the 'pay_currency' setting must be a coin code such as 'btc'.");
        }

        return new NowPaymentsInvoiceOptions(
            ConfiguredFlag("fixed_rate", whenEmpty: false),
            ConfiguredFlag("fee_paid_by_user", whenEmpty: false),
            payCurrency);
    }

    private string ConfiguredCurrencyCode()
    {
        var configured = GetConfig("currency");

        // A blank setting means USD. A code that is set but unknown is not replaced, and later
        // makes ConfiguredCurrency null.
        return string.IsNullOrWhiteSpace(configured) ? DefaultCurrency : configured.Trim();
    }

    private NowPaymentsCurrency? ConfiguredCurrency()
        => NowPaymentsCurrencies.FromAlpha(ConfiguredCurrencyCode());

    private NowPaymentsCurrency RequireCurrency()
        => ConfiguredCurrency()
           ?? throw new InvalidOperationException(
               $"NOWPayments: '{ConfiguredCurrencyCode()}' is not a currency this plugin prices invoices in.");

    private string Require(string key)
    {
        var value = GetConfig(key);

        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"NOWPayments: '{key}' setting is required.");
        }

        return value.Trim();
    }
}
