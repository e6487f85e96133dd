/*
 * Reads an identifier that may arrive as a JSON string or a bare number into a string, and always
 * writes it as a string.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Dtos;

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class NowPaymentsFlexibleStringConverter : JsonConverter<string>
{
    /// <summary>
    /// A number keeps its raw token bytes, so 5077 becomes "5077" without passing through a numeric
    /// type. Any other token kind throws.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number => Encoding.UTF8.GetString(reader.ValueSpan),
            _ => throw new JsonException("An identifier must be a string or a number."),
        };

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
