/*
 * Maps the API's status words to NowPaymentsPaymentStatus by exact, case-sensitive match, so any
 * other word, such as "Finished" or "partially-paid", becomes Unknown rather than failing.
 */
using Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal static class NowPaymentsStatusWords
{
    /// <summary>
    /// NowPaymentsPayment.Status calls this on every read, so the raw word must be passed
    /// unaltered.
    /// </summary>
    public static NowPaymentsPaymentStatus ParseStatus(string raw) => raw switch
    {
        "waiting" => NowPaymentsPaymentStatus.Waiting,
        "confirming" => NowPaymentsPaymentStatus.Confirming,
        "confirmed" => NowPaymentsPaymentStatus.Confirmed,
        "sending" => NowPaymentsPaymentStatus.Sending,
        "partially_paid" => NowPaymentsPaymentStatus.PartiallyPaid,
        "finished" => NowPaymentsPaymentStatus.Finished,
        "failed" => NowPaymentsPaymentStatus.Failed,
        "refunded" => NowPaymentsPaymentStatus.Refunded,
        "expired" => NowPaymentsPaymentStatus.Expired,
        _ => NowPaymentsPaymentStatus.Unknown
    };
}
