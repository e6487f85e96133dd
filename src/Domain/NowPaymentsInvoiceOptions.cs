/*
 * Groups invoice choices and checks that a pay currency code is 2 to 20 lowercase ASCII letters or
 * digits: "btc" passes, "BTC" fails.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal sealed record NowPaymentsInvoiceOptions(
    bool FixedRate,
    bool FeePaidByUser,
    string? PayCurrency)
{
    private const int MinPayCurrencyLength = 2;
    private const int MaxPayCurrencyLength = 20;

    public static bool IsPayCurrencyCode(string? code) =>
        code is { Length: >= MinPayCurrencyLength and <= MaxPayCurrencyLength } &&
        code.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c));
}
