using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Application;

/// <summary>
/// Tells the host where a recorded payment stands.
/// </summary>
internal static class NowPaymentsPaymentStatusMapper
{
    /// <summary>
    /// Finished is paid; a refund of a finished payment is a reversal, any other refund a refusal; failed and
    /// expired are refused; every other word, partially_paid and unknown ones included, is pending.
    /// </summary>
    public static GatewayPaymentStatus Map(NowPaymentsPayment payment)
    {
        var state = payment.Status switch
        {
            NowPaymentsPaymentStatus.Finished => GatewayPaymentState.Paid,
            NowPaymentsPaymentStatus.Refunded => payment.IsReversal ? GatewayPaymentState.Reversed : GatewayPaymentState.Refused,
            NowPaymentsPaymentStatus.Failed or NowPaymentsPaymentStatus.Expired => GatewayPaymentState.Refused,
            _ => GatewayPaymentState.Pending
        };

        // An amount or currency that is missing, unknown or not whole in minor units is left out.
        var currency = payment.PriceCurrency is null ? null : NowPaymentsCurrencies.FromAlpha(payment.PriceCurrency);
        var amountMinor = currency is not null && payment.PriceAmount is { } amount
            ? NowPaymentsCurrencies.ToMinor(amount, currency)
            : null;

        return new GatewayPaymentStatus(
            state,
            payment.PaymentId,
            payment.RawStatus,
            amountMinor,
            currency?.Numeric,
            payment.UpdatedAt);
    }
}
