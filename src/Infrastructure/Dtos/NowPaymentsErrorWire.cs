/*
 * Holds the "code" field of an error JSON body.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record NowPaymentsErrorWire(
    [property: JsonPropertyName("code")] string Code);
