using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Application.Interfaces;

/// <summary>
/// The NOWPayments calls the gateway makes. A failed call throws NowPaymentsApiException.
/// </summary>
internal interface INowPaymentsApi
{
    /// <summary>Opens an invoice for the checkout, priced in the given currency.</summary>
    Task<NowPaymentsInvoice> CreateInvoiceAsync(
        PaymentInstruction instruction,
        NowPaymentsCurrency currency,
        string ipnCallbackUrl,
        NowPaymentsInvoiceOptions options,
        CancellationToken ct);

    /// <summary>The smallest payment in the coin, in the given fiat currency, or null when none is given.</summary>
    Task<decimal?> GetMinimumAmountAsync(string payCurrency, NowPaymentsCurrency currency, CancellationToken ct);

    Task<NowPaymentsPayment> GetPaymentAsync(string paymentId, CancellationToken ct);

    /// <summary>Completes when NOWPayments accepts the API key.</summary>
    Task CheckApiKeyAsync(CancellationToken ct);
}
