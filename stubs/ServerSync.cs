// Stand-in for ServerSync: one process plays every peer, so nothing crosses a network. This instance
// is the source of truth on the server or where no server is connected (read from ZNet); the host
// may lock the configuration.
using System;

namespace ServerSync;

public sealed class ConfigSync
{
    public ConfigSync(string name) { }

    public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();
    public bool IsLocked { get; set; }
}

public sealed class CustomSyncedValue<T>(ConfigSync configSync, T value)
{
    public CustomSyncedValue(ConfigSync configSync, string identifier, T value) : this(configSync, value) { }

    private T current = value;

    public event Action? ValueChanged;

    public T Value
    {
        get => current;
        set
        {
            current = value;
            ValueChanged?.Invoke();
        }
    }

    /// <summary>Takes effect only where this instance is the source of truth; elsewhere the server's value stands.</summary>
    public void AssignLocalValue(T value)
    {
        if (configSync.IsSourceOfTruth)
        {
            Value = value;
        }
    }
}
