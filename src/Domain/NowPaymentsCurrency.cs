/*
 * Pairs a currency's alphabetic code with its numeric code.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal sealed record NowPaymentsCurrency(string Alpha, string Numeric);
