// Stand-in of the host's plugin SDK: the enums the plugin uses.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum PluginArea
{
    Api
}

public enum PluginRouteMethod
{
    GET,
    POST
}

public enum PluginHealth
{
    Healthy,
    SetupRequired,
    ConfigurationError
}

public enum GatewayPaymentState
{
    Pending,
    Paid,
    Refused,
    Reversed
}
