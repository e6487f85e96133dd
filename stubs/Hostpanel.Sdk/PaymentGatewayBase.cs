// Stand-in of the host's plugin SDK: the base class a payment plugin derives from.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>
/// Holds the plugin's own settings section and its logger.
/// </summary>
public abstract class PaymentGatewayBase
{
    private readonly IConfiguration _configuration;

    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _configuration = configuration;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>A setting of the plugin's own section, or null when it is not set.</summary>
    protected string? GetConfig(string key) => _configuration[key];
}
