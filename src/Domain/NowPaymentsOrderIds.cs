using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal static class NowPaymentsOrderIds
{
    /// <summary>
    /// Empty ids and ids over 150 characters are rejected.
    /// </summary>
    public const int MaxLength = 150;

    // Culture-independent ASCII classes: char.IsLetter* accept non-ASCII letters
    // (a Polish invoice number would pass), and IsLetterOrDigit would allow more.
    public static bool IsValid([NotNullWhen(true)] string? orderNumber) =>
        orderNumber is { Length: > 0 and <= MaxLength } &&
        orderNumber.All(IsKeyCharacter);

    /// <summary>
    /// Besides ASCII letters and digits, only - _ . and : pass. Spaces, slashes and '#' fail.
    /// </summary>
    private static bool IsKeyCharacter(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':';
}
