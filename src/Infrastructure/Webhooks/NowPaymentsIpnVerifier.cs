namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Webhooks;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.NowPayments.Application.Interfaces;

/// <summary>
/// Checks a notification's x-nowpayments-sig header: the hex HMAC-SHA512, keyed with the IPN secret, of the
/// body written again with its keys sorted at every level, compact, as JavaScript's JSON.stringify writes it.
/// </summary>
internal sealed class NowPaymentsIpnVerifier : INowPaymentsIpnVerifier
{
    /// <summary>
    /// A missing or malformed signature, or a body that is not JSON, is never authentic. The signatures are
    /// compared in fixed time.
    /// </summary>
    public bool IsAuthentic(string secret, string? signature, string body)
    {
        byte[] expected;

        try
        {
            expected = Convert.FromHexString(signature ?? string.Empty);
        }
        catch (FormatException)
        {
            return false;
        }

        var sorted = new StringBuilder();

        try
        {
            using var document = JsonDocument.Parse(body);
            WriteSorted(document.RootElement, sorted);
        }
        catch (Exception failure) when (failure is JsonException or InvalidOperationException)
        {
            return false;
        }

        var actual = HMACSHA512.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(sorted.ToString()));

        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// Writes a value compactly with object keys in ordinal order. Numbers keep the body's own text.
    /// </summary>
    private static void WriteSorted(JsonElement element, StringBuilder output)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                output.Append('{');
                var first = true;

                foreach (var property in element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    output.Append(first ? string.Empty : ",");
                    first = false;
                    WriteString(property.Name, output);
                    output.Append(':');
                    WriteSorted(property.Value, output);
                }

                output.Append('}');
                break;

            case JsonValueKind.Array:
                output.Append('[');
                var index = 0;

                foreach (var item in element.EnumerateArray())
                {
                    output.Append(index++ == 0 ? string.Empty : ",");
                    WriteSorted(item, output);
                }

                output.Append(']');
                break;

            case JsonValueKind.String:
                WriteString(element.GetString()!, output);
                break;

            default:
                output.Append(element.GetRawText());
                break;
        }
    }

    /// <summary>
    /// Escapes only what JSON.stringify escapes: quotes, backslashes and control characters.
    /// </summary>
    private static void WriteString(string value, StringBuilder output)
    {
        output.Append('"');

        foreach (var c in value)
        {
            output.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\b' => "\\b",
                '\f' => "\\f",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                < ' ' => "\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture),
                _ => c.ToString()
            });
        }

        output.Append('"');
    }
}
