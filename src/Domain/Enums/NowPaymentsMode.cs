namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain.Enums;

/// <summary>
/// The NOWPayments environment the plugin talks to.
/// </summary>
internal enum NowPaymentsMode
{
    Sandbox,
    Live
}
