/*
 * Keeps one world's player roster in memory as Data and mirrors it to a YAML file. Load and Save
 * move the whole file between disk and Data, and each records the exact text in known. Watch then
 * reads the file again after outside edits. A read that finds the same text as known is taken as
 * this roster's own write and skipped, so Save raises no Changed.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using YamlDotNet.Core;
using YamlDotNet.Serialization;

namespace OathBound;

/// <summary>One world's roster, kept in a YAML file in the config folder's OathBound folder.</summary>
public sealed class Roster(string worldName) : IDisposable
{
    /// <summary>
    /// RosterEntry.LastSeenUtc is left out of every file this roster saves.
    /// </summary>
    private static readonly ISerializer serializer = new SerializerBuilder()
        .WithAttributeOverride<RosterEntry>(e => e.LastSeenUtc, new YamlIgnoreAttribute())
        .Build();
    private static readonly IDeserializer deserializer = new DeserializerBuilder().Build();

    private FileSystemWatcher? watcher;
    /// <summary>The file's text as this roster last read or wrote it; an event that finds it unchanged is its own.</summary>
    private string known = "";

    public string FilePath { get; } = Path.Combine(Paths.ConfigPath, "OathBound", worldName + ".yml");
    public RosterFile Data { get; private set; } = new();

    /// <summary>Raised after the file was changed from outside and read again.</summary>
    public event Action? Changed;

    public static string Now => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    public bool Load()
    {
        // A missing file is not an error: Data stays as it was and the result is false.
        if (!File.Exists(FilePath))
        {
            return false;
        }
        known = File.ReadAllText(FilePath);
        Data = deserializer.Deserialize<RosterFile?>(known) ?? new RosterFile();
        return true;
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // known is set before writing, so the watcher event this write causes compares equal in
        // Reload and is ignored.
        known = serializer.Serialize(Data);
        File.WriteAllText(FilePath, known);
    }

    /// <summary>The player is added, or renamed, and seen now.</summary>
    public RosterEntry Touch(long id, string name, out bool isNew)
    {
        RosterEntry? entry = Find(id);
        isNew = entry == null;
        if (entry == null)
        {
            // Entries match by id only, so a renamed player keeps one entry and takes the new
            // name.
            entry = new RosterEntry { Id = id };
            Data.Players.Add(entry);
        }
        entry.Name = name;
        entry.LastSeen = Now;
        return entry;
    }

    public RosterEntry? Find(long id) => Data.Players.Find(e => e.Id == id);

    public RosterEntry? Find(string name) =>
        Data.Players.Find(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public void Watch()
    {
        // Watcher events are marshalled to ThreadingHelper's synchronizing object, so Reload and
        // Changed handlers run there rather than on a thread-pool thread.
        watcher = new FileSystemWatcher(Path.GetDirectoryName(FilePath)!, Path.GetFileName(FilePath))
        {
            SynchronizingObject = ThreadingHelper.SynchronizingObject,
        };
        watcher.Changed += (_, _) => Reload();
        watcher.Created += (_, _) => Reload();
        watcher.Renamed += (_, _) => Reload();
        watcher.EnableRaisingEvents = true;
    }

    private void Reload()
    {
        try
        {
            string text = File.ReadAllText(FilePath);
            if (text == known)
            {
                return;
            }
            known = text;
            Data = deserializer.Deserialize<RosterFile?>(text) ?? new RosterFile();
        }
        catch (IOException)
        {
            return; // still being written: the next event reads it
        }
        catch (YamlException e)
        {
            // known already holds the invalid text here, so later events carrying the same text
            // are skipped until the file changes again.
            OathBound.Log.LogError($"{FilePath} is not a valid roster, keeping the previous one: {e.Message}");
            return;
        }
        OathBound.Log.LogInfo($"Read {FilePath} again.");
        Changed?.Invoke();
    }

    public void Dispose() => watcher?.Dispose();
}
