using System.Diagnostics.CodeAnalysis;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal static class NowPaymentsHosts
{
    private const string LiveHost = "nowpayments.io";
    private const string SandboxHost = "sandbox.nowpayments.io";

    // Match the exact host rather than a suffix: a suffix match would accept a
    // lookalike such as evil-nowpayments.io.
    public static bool IsInvoiceUrl([NotNullWhen(true)] string? url, NowPaymentsMode mode)
    {
        // An undefined mode throws rather than falling back to the live host.
        var host = mode switch
        {
            NowPaymentsMode.Sandbox => SandboxHost,
            NowPaymentsMode.Live => LiveHost,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown NOWPayments mode.")
        };

        // Requires an absolute https URL. The sandbox host is a subdomain of the live one, and
        // exact matching keeps them apart, so a live link fails in sandbox mode.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase);
    }
}
