namespace Renrelia.Hostpanel.Plugins.NowPayments.Application.Interfaces;

/// <summary>
/// Checks that a notification was signed with the IPN secret.
/// </summary>
internal interface INowPaymentsIpnVerifier
{
    bool IsAuthentic(string secret, string? signature, string body);
}
