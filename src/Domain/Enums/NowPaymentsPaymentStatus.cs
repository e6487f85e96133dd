namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;

/// <summary>
/// One member for each status word NOWPayments sends; Unknown for any other word.
/// </summary>
internal enum NowPaymentsPaymentStatus
{
    Unknown,
    Waiting,
    Confirming,
    Confirmed,
    Sending,
    PartiallyPaid,
    Finished,
    Failed,
    Refunded,
    Expired
}
