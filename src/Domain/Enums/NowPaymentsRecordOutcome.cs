namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;

/// <summary>
/// What became of a payment the ledger was asked to record.
/// </summary>
internal enum NowPaymentsRecordOutcome
{
    Written,
    Unchanged,
    StoreFull
}
