namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Webhooks;

using System.Text.Json;
using Renrelia.Hostpanel.Plugins.NowPayments.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain;
using Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Dtos;

/// <summary>
/// Reads a notification's body as the payment it reports. Malformed JSON, or a payment ToDomain refuses,
/// gives null.
/// </summary>
internal sealed class NowPaymentsIpnParser : INowPaymentsIpnParser
{
    public NowPaymentsPayment? Parse(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<NowPaymentsPaymentWire>(body)?.ToDomain();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
