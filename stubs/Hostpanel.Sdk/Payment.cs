// Stand-in of the host's plugin SDK: the payment plugin contract and its records.
using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

public interface IPaymentPlugin
{
    /// <summary>The numeric ISO 4217 code of the plugin's currency, or empty.</summary>
    string CurrencyCode { get; }

    bool AcceptsCurrency(string currencyNumeric);

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>A checkout the host asks the plugin to take; Currency is a numeric ISO code, or null.</summary>
public sealed record PaymentInstruction(
    string OrderNumber,
    long AmountMinor,
    string? Currency,
    string ReturnUrl,
    string? CallbackBaseUrl,
    string? Description);

/// <summary>Where the buyer is sent, and the id the host asks about the order under.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? GatewayPaymentId,
    string RawStatus,
    long? AmountMinor,
    string? Currency,
    DateTimeOffset? UpdatedAt);

public sealed record RefundInstruction(string GatewayOrderId);

/// <summary>
/// Converts between minor units and decimal text in the invariant culture, with the currency's minor-unit
/// digits: JPY has none, the others two.
/// </summary>
public static class PluginMoney
{
    public static string ToDecimalText(long minor, string alpha)
    {
        var digits = Digits(alpha);

        return (minor / Scale(digits)).ToString("F" + digits, CultureInfo.InvariantCulture);
    }

    /// <summary>Throws FormatException for malformed text or too many decimals, OverflowException when too large.</summary>
    public static long ToMinorUnits(string text, string alpha)
    {
        var amount = decimal.Parse(
            text,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture);
        var minor = amount * Scale(Digits(alpha));

        if (minor != decimal.Truncate(minor))
        {
            throw new FormatException($"'{text}' has more decimals than {alpha} has minor units.");
        }

        return decimal.ToInt64(minor);
    }

    private static int Digits(string alpha) =>
        string.Equals(alpha, "JPY", StringComparison.OrdinalIgnoreCase) ? 0 : 2;

    private static decimal Scale(int digits) => digits == 0 ? 1m : 100m;
}
