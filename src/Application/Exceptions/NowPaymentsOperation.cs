namespace Renrelia.Hostpanel.Plugins.NowPayments.Application.Exceptions;

/// <summary>
/// The NOWPayments call that failed.
/// </summary>
public enum NowPaymentsOperation
{
    CreateInvoice,
    GetMinimumAmount,
    GetPayment,
    CheckApiKey
}
