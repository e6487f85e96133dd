namespace Renrelia.Hostpanel.Plugins.NowPayments.Application.Exceptions;

/// <summary>
/// Why a NOWPayments call failed.
/// </summary>
public enum NowPaymentsFailureKind
{
    /// <summary>NOWPayments could not be reached.</summary>
    Unreachable,

    /// <summary>NOWPayments did not answer in time.</summary>
    TimedOut,

    /// <summary>NOWPayments refused the API key (401 or 403).</summary>
    Refused,

    /// <summary>NOWPayments does not know the payment.</summary>
    PaymentNotFound,

    /// <summary>NOWPayments turned the call down with another error.</summary>
    Rejected,

    /// <summary>NOWPayments answered with something that cannot be used.</summary>
    UnreadableAnswer
}
