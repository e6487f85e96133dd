// Stand-in of the host's plugin SDK: the plugin's key-value store, and the in-memory one a host hands a plugin.
namespace Hostpanel.Sdk.Plugins.Store;

public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);
}

/// <summary>A store that also writes atomically and with a time to live.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    /// <summary>Writes the value only when the key holds none, and says whether it did.</summary>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);

    Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);
}

public static class PluginStoreLimits
{
    /// <summary>The longest time an entry is kept.</summary>
    public static readonly TimeSpan MaxTimeToLive = TimeSpan.FromDays(365);
}

/// <summary>Thrown when the store holds as many entries as it may.</summary>
public sealed class PluginStoreQuotaException : Exception
{
    public PluginStoreQuotaException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Keeps entries in memory until their time to live runs out. With an entry limit, a new key beyond it throws
/// PluginStoreQuotaException.
/// </summary>
public sealed class InMemoryPluginStore : IPluginStoreAdvanced
{
    private readonly Dictionary<string, (string Value, DateTimeOffset Expires)> _entries = new(StringComparer.Ordinal);
    private readonly int? _maxEntries;

    public InMemoryPluginStore(int? maxEntries = null)
    {
        _maxEntries = maxEntries;
    }

    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            return Task.FromResult(Live(key) ? _entries[key].Value : null);
        }
    }

    public Task SetAsync(string key, string value, CancellationToken ct) =>
        SetAsync(key, value, PluginStoreLimits.MaxTimeToLive, ct);

    public Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct)
    {
        lock (_entries)
        {
            Write(key, value, timeToLive);
        }

        return Task.CompletedTask;
    }

    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct)
    {
        lock (_entries)
        {
            if (Live(key))
            {
                return Task.FromResult(false);
            }

            Write(key, value, timeToLive);

            return Task.FromResult(true);
        }
    }

    private bool Live(string key)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            return false;
        }

        if (entry.Expires > DateTimeOffset.UtcNow)
        {
            return true;
        }

        _entries.Remove(key);

        return false;
    }

    private void Write(string key, string value, TimeSpan timeToLive)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThan(timeToLive, PluginStoreLimits.MaxTimeToLive);

        if (!Live(key) && _entries.Count >= _maxEntries)
        {
            throw new PluginStoreQuotaException($"The store holds its limit of {_maxEntries} entries.");
        }

        _entries[key] = (value, DateTimeOffset.UtcNow + timeToLive);
    }
}
