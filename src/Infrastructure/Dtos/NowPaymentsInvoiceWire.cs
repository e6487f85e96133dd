namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Dtos;

using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.NowPayments.Domain;

/// <summary>
/// Only the invoice URL is taken from the create response.
/// </summary>
internal sealed record NowPaymentsInvoiceWire(
    [property: JsonPropertyName("invoice_url")] string InvoiceUrl)
{
    public NowPaymentsInvoice ToDomain() => new(this.InvoiceUrl);
}
