// Stand-in of the host's plugin SDK: the calls the host routes to a plugin's own endpoints.
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;

namespace Hostpanel.Sdk.Plugins.Endpoints;

public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One request to the plugin; Route is the path below the plugin's endpoints, with a leading slash.</summary>
public sealed record PluginCall(
    PluginArea Area,
    PluginRouteMethod Method,
    string Route,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Headers,
    ReadOnlyMemory<byte> Body,
    IPluginHostApi? Host);

/// <summary>What the host writes back to the caller as it is.</summary>
public sealed class PluginReply
{
    private PluginReply(int status, byte[] body, string contentType)
    {
        Status = status;
        Body = body;
        ContentType = contentType;
    }

    public int Status { get; }

    public string ContentType { get; }

    public byte[] Body { get; }

    /// <summary>A problem details answer with the given code.</summary>
    public static PluginReply Problem(int status, string code, string? detail) =>
        new(status, JsonSerializer.SerializeToUtf8Bytes(new { status, code, detail }), "application/problem+json");

    public static PluginReply Raw(int status, byte[] body, string contentType) => new(status, body, contentType);
}
