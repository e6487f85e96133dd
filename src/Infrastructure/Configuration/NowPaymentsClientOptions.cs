/*
 * Holds the mode and API key for the client, rejecting a null, empty or whitespace key at
 * construction.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Infrastructure.Configuration;

using Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;

internal sealed class NowPaymentsClientOptions
{
    public NowPaymentsClientOptions(
        NowPaymentsMode mode,
        string apiKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);

        this.Mode = mode;
        this.ApiKey = apiKey;
    }

    public NowPaymentsMode Mode { get; }

    public string ApiKey { get; }

    /// <summary>
    /// The key is masked so that printing or logging the options never shows it.
    /// </summary>
    public override string ToString() => $"NowPaymentsClientOptions {{ Mode = {this.Mode}, ApiKey = *** }}";
}
