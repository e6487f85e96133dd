/*
 * Carries the create-invoice request body, mapping each property to its snake_case JSON name for
 * System.Text.Json.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Dtos;

using System.Text.Json.Serialization;

/// <summary>
/// Order description, pay currency and the two flags are left out of the JSON when null. The
/// partially paid URL has no such attribute, so under default serializer options a null is written
/// as an explicit null. The amount, currency, order id and other three URLs are always written.
/// </summary>
internal sealed record NowPaymentsCreateInvoiceWire(
    [property: JsonPropertyName("price_amount")] decimal PriceAmount,
    [property: JsonPropertyName("price_currency")] string PriceCurrency,
    [property: JsonPropertyName("order_id")] string OrderId,
    [property: JsonPropertyName("order_description")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OrderDescription,
    [property: JsonPropertyName("ipn_callback_url")] string IpnCallbackUrl,
    [property: JsonPropertyName("success_url")] string SuccessUrl,
    [property: JsonPropertyName("cancel_url")] string CancelUrl,
    [property: JsonPropertyName("partially_paid_url")] string? PartiallyPaidUrl,
    [property: JsonPropertyName("pay_currency")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PayCurrency,
    [property: JsonPropertyName("is_fixed_rate")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? IsFixedRate,
    [property: JsonPropertyName("is_fee_paid_by_user")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? IsFeePaidByUser);
