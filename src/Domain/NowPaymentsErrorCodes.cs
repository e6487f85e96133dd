/*
 * Returns an error code unchanged if it is 1 to 64 uppercase ASCII letters, digits or underscores,
 * otherwise null.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal static class NowPaymentsErrorCodes
{
    public const string PaymentNotFound = "NOT_FOUND";
    private const int MaxLength = 64;

    public static string? Normalize(string? code)
    {
        return code is { Length: > 0 and <= MaxLength } &&
               code.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_')
            ? code
            : null;
    }
}
