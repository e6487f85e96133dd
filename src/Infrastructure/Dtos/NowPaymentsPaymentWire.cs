namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Dtos;

using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal sealed record NowPaymentsPaymentWire(
    [property: JsonPropertyName("payment_id")] [property: JsonConverter(typeof(NowPaymentsFlexibleStringConverter))] string PaymentId,
    [property: JsonPropertyName("payment_status")] string PaymentStatus,
    [property: JsonPropertyName("order_id")] [property: JsonConverter(typeof(NowPaymentsFlexibleStringConverter))] string OrderId,
    [property: JsonPropertyName("price_amount")] [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal? PriceAmount,
    [property: JsonPropertyName("price_currency")] string? PriceCurrency,
    [property: JsonPropertyName("updated_at")] string UpdatedAt)
{
    public NowPaymentsPayment? ToDomain()
    {
        // Timestamps without an offset are read as UTC rather than local time.
        // PaymentId must be non-empty ASCII digits; the currency is checked only when present.
        if (string.IsNullOrEmpty(this.PaymentId) || !this.PaymentId.All(char.IsAsciiDigit) ||
            !NowPaymentsOrderIds.IsValid(this.OrderId) || !NowPaymentsPayment.IsStatusWord(this.PaymentStatus) ||
            (this.PriceCurrency is not null && !NowPaymentsCurrencies.IsCode(this.PriceCurrency)) ||
            !DateTimeOffset.TryParse(this.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset updatedAt))
        {
            // One failed check is enough to make the whole record yield null, for example an order
            // id rejected by NowPaymentsOrderIds.IsValid or an unparsable updated_at.
            return null;
        }

        // The currency goes through ToUpperInvariant after the IsCode check, which normalises its
        // case. A null amount or currency stays null, and the last argument is always false on
        // this path.
        return new NowPaymentsPayment(this.OrderId, this.PaymentId, this.PaymentStatus, this.PriceAmount, this.PriceCurrency?.ToUpperInvariant(), updatedAt, false);
    }
}
