/*
 * Reads the optional fiat_equivalent amount, which is null when absent or JSON null.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Dtos;

using System.Text.Json.Serialization;

internal sealed record NowPaymentsMinAmountWire(
    [property: JsonPropertyName("fiat_equivalent")] decimal? FiatEquivalent);
