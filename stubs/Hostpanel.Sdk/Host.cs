// Stand-in of the host's plugin SDK: what the host offers a plugin to call back.
namespace Hostpanel.Sdk.Plugins.Host;

public interface IPluginHostApi
{
}

public interface IPluginHostPaymentApi : IPluginHostApi
{
    /// <summary>Asks the host to read the order's payment status again.</summary>
    Task RequestOrderReadAsync(string orderNumber, CancellationToken ct);
}
