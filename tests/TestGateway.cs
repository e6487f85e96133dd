using System.Net;
using System.Security.Cryptography;
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.NowPayments.Application;

namespace Renrelia.Hostpanel.Plugins.NowPayments.Tests;

/// <summary>
/// The gateway as the host joins it: its settings section, the host's in-memory store, and an HTTP client whose
/// handler answers as NOWPayments would.
/// </summary>
internal sealed class TestGateway : HttpMessageHandler, IPluginHostPaymentApi
{
    public const string Secret = "ipn-secret";

    private readonly Dictionary<string, (HttpStatusCode Status, string Body)> _answers = new();

    public TestGateway(Dictionary<string, string?>? settings = null, IPluginStore? store = null)
    {
        var values = new Dictionary<string, string?> { ["api_key"] = "test-key", ["ipn_secret"] = Secret };

        foreach (var (key, value) in settings ?? new())
        {
            values[key] = value;
        }

        Store = store ?? new InMemoryPluginStore();
        Gateway = new NowPaymentsPaymentGateway(
            new ConfigurationBuilder().AddInMemoryCollection(values).Build(),
            NullLogger<NowPaymentsPaymentGateway>.Instance,
            new HttpClient(this),
            Store,
            TimeProvider.System);
    }

    public NowPaymentsPaymentGateway Gateway { get; }

    public IPluginStore Store { get; }

    /// <summary>The requests NOWPayments received, with their bodies.</summary>
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    /// <summary>The orders the plugin asked the host to read.</summary>
    public List<string> OrdersRead { get; } = new();

    /// <summary>Sets the answer to requests whose path and query start with the given text.</summary>
    public TestGateway Answer(string pathStart, string body, HttpStatusCode status = HttpStatusCode.OK)
    {
        _answers[pathStart] = (status, body);

        return this;
    }

    public Task RequestOrderReadAsync(string orderNumber, CancellationToken ct)
    {
        OrdersRead.Add(orderNumber);

        return Task.CompletedTask;
    }

    /// <summary>Posts a notification to the webhook, signed over the given sorted form unless a signature is given.</summary>
    public Task<PluginReply> NotifyAsync(string body, string? signature = null, string route = "/webhook")
    {
        var headers = new Dictionary<string, IReadOnlyList<string>>
        {
            ["X-NowPayments-Sig"] = [signature ?? Sign(body)]
        };

        return Gateway.HandleAsync(
            new PluginCall(PluginArea.Api, PluginRouteMethod.POST, route, headers, Encoding.UTF8.GetBytes(body), this),
            CancellationToken.None);
    }

    /// <summary>A notification body for the order, its keys already sorted.</summary>
    public static string Ipn(string status, string updatedAt = "2026-12-01T10:00:00.000Z", string order = "order-1") =>
        $$"""{"order_id":"{{order}}","payment_id":5077125051,"payment_status":"{{status}}","price_amount":12.34,"price_currency":"usd","updated_at":"{{updatedAt}}"}""";

    public static string Sign(string sortedBody) =>
        Convert.ToHexStringLower(HMACSHA512.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(sortedBody)));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add((request, request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(ct)));

        var path = request.RequestUri!.PathAndQuery;
        var answer = _answers.FirstOrDefault(a => path.StartsWith("/v1/" + a.Key, StringComparison.Ordinal));

        return answer.Key is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            {
                Content = new StringContent("""{"status":false,"statusCode":404,"code":"NOT_FOUND","message":"Not found"}""")
            }
            : new HttpResponseMessage(answer.Value.Status) { Content = new StringContent(answer.Value.Body) };
    }
}
