/*
 * Builds the absolute URL for a callback route, either from the panel address's scheme, host and
 * port plus the plugin callback path, or appended to a configured base URL that must be https with
 * no user info, query or fragment.
 */
namespace Renrelia.Hostpanel.Plugins.NowPayments.Domain;

internal static class NowPaymentsCallbackUrls
{
    public static string For(string? callbackBaseUrl, Uri panelAddress, string pluginId, string route)
    {
        ArgumentNullException.ThrowIfNull(panelAddress);

        if (callbackBaseUrl is null)
        {
            return $"{panelAddress.GetLeftPart(UriPartial.Authority)}/api/plugins/{pluginId}/callback{route}";
        }

        if (!Uri.TryCreate(callbackBaseUrl, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
        {
            throw new ArgumentException(
                "The callback base URL must be an absolute https address without user info, query or fragment.",
                nameof(callbackBaseUrl));
        }

        // Trailing slashes are trimmed so the route follows the base directly, as it does in the
        // panel form.
        return callbackBaseUrl.TrimEnd('/') + route;
    }
}
