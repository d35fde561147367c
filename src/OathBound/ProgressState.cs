using System.Linq;
using ServerSync;

namespace OathBound;

/// <summary>What the server publishes for clients: a line per stage with its boss, name, previous stage and who is waited for.</summary>
public static class ProgressState
{
    private static CustomSyncedValue<string>? synced;

    public static void Register(ConfigSync configSync) =>
        synced = new CustomSyncedValue<string>(configSync, "OathBound.ProgressState", "");

    public static void Assign(string text) => synced?.AssignLocalValue(text);

    /// <summary>The boss's line: its prefab, stage, previous stage and who is waited for; null when no stage has this boss.</summary>
    public static string[]? Find(string bossPrefab) => (synced?.Value ?? "")
        .Split('\n')
        .Select(line => line.Split('\t'))
        .FirstOrDefault(fields => fields.Length == 4 && fields[0] == bossPrefab);
}
