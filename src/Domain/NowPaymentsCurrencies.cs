/*
 * Holds the fixed list of currencies, each an alphabetic code paired with a three-digit numeric
 * code, and looks entries up by either code. It also converts between decimal amounts and long
 * minor-unit amounts through the SDK's PluginMoney, keyed by the alphabetic code, with text passed
 * in the invariant culture both ways.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal static class NowPaymentsCurrencies
{
    internal static readonly IReadOnlyList<NowPaymentsCurrency> All =
    [
        new("AUD", "036"),
        new("BRL", "986"),
        new("CAD", "124"),
        new("CHF", "756"),
        new("CNY", "156"),
        new("CZK", "203"),
        new("DKK", "208"),
        new("EUR", "978"),
        new("GBP", "826"),
        new("HKD", "344"),
        new("INR", "356"),
        new("JPY", "392"),
        new("MXN", "484"),
        new("NOK", "578"),
        new("NZD", "554"),
        new("PLN", "985"),
        new("RUB", "643"),
        new("SEK", "752"),
        new("SGD", "702"),
        new("TRY", "949"),
        new("UAH", "980"),
        new("USD", "840"),
        new("ZAR", "710")
    ];

    private const int CodeLength = 3;

    /// <summary>
    /// Checks shape only, not membership: "XYZ" passes even though it is not in the list.
    /// </summary>
    public static bool IsCode(string? code) =>
        code is { Length: CodeLength } && code.All(char.IsAsciiLetter);

    public static NowPaymentsCurrency? FromAlpha(string alpha) =>
        All.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ordinal and exact: "36" does not match "036", and an unlisted code returns null.
    /// </summary>
    public static NowPaymentsCurrency? FromNumeric(string numeric) =>
        All.FirstOrDefault(c => string.Equals(c.Numeric, numeric, StringComparison.Ordinal));

    public static decimal ToAmount(long amountMinor, NowPaymentsCurrency currency)
    {
        ArgumentNullException.ThrowIfNull(currency);
        // Zero and negative amounts throw here, while ToMinor does not check the sign.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amountMinor);

        return decimal.Parse(
            global::Hostpanel.Sdk.Plugins.Payment.PluginMoney.ToDecimalText(amountMinor, currency.Alpha),
            System.Globalization.CultureInfo.InvariantCulture);
    }

    public static long? ToMinor(decimal amount, NowPaymentsCurrency currency)
    {
        ArgumentNullException.ThrowIfNull(currency);

        try
        {
            return global::Hostpanel.Sdk.Plugins.Payment.PluginMoney.ToMinorUnits(
                amount.ToString(System.Globalization.CultureInfo.InvariantCulture), currency.Alpha);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            // Only format and overflow failures become null; any other exception propagates.
            return null;
        }
    }
}
