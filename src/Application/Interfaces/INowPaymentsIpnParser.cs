using Renrelia.Hostpanel.Plugins.NowPayments.Domain;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Application.Interfaces;

/// <summary>
/// Reads a notification's body as a payment; null when it cannot be read.
/// </summary>
internal interface INowPaymentsIpnParser
{
    NowPaymentsPayment? Parse(string body);
}
