/*
 * Wraps an invoice's URL as a single value.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal sealed record NowPaymentsInvoice(string Url);
