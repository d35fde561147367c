using System;
using System.Collections.Generic;
using System.IO;
using ServerSync;

namespace YamlConfig;

/// <summary>
/// A single edited unit of YAML: one or more files matching a pattern which are parsed, applied and synchronised as one.
/// </summary>
/// <param name="filePattern">File pattern, for example Locations*.yml</param>
/// <param name="identifier">Globally unique identifier for synchronisation</param>
/// <param name="createDocument">Factory for the document which parses and holds the data</param>
/// <param name="apply">Applies the parsed document to the game</param>
public sealed class YamlConfigSource
{
    /// <summary>
    /// Describes one configuration set and the callbacks that parse and apply it; the manager fills
    /// in the loaded state.
    /// </summary>
    public YamlConfigSource(string filePattern, string identifier, Func<YamlDocument> createDocument, Action<YamlDocument> apply)
    {
        FilePattern = filePattern;
        Identifier = identifier;
        CreateDocument = createDocument;
        Apply = apply;
        // For example "Locations*.yml" gives the label "Edit Locations.yml".
        EditButtonName = () => "Edit " + filePattern.Replace("*", "");
    }

    public string FilePattern { get; }
    public string Identifier { get; }
    /// <summary>
    /// Content written to disk as the default file when no file matching the pattern exists.
    /// If null then no file is written.
    /// </summary>
    public Func<byte[]?>? DefaultFileContent { get; set; }
    public Func<YamlDocument> CreateDocument { get; }
    public Action<YamlDocument> Apply { get; }
    /// <summary>
    /// Whether the source should still be reported if none of its files exist.
    /// </summary>
    public Func<bool> IsEnabled { get; set; } = () => true;
    public Func<string> EditButtonName { get; set; }
    /// <summary>
    /// For displaying purposes, not safe to write to without ConfigSync.IsSourceOfTruth in mind.
    /// </summary>
    public YamlDocument? Document { get; internal set; }
    /// <summary>
    /// Set by the manager only when sync is configured; it holds alternating path and content
    /// strings.
    /// </summary>
    public CustomSyncedValue<List<string>>? FileData { get; internal set; }
    /// <summary>
    /// The unserialized files of the last loaded document, for use with editors.
    /// </summary>
    public IReadOnlyDictionary<string, string> Files { get; internal set; } = new Dictionary<string, string>();

    /// <summary>
    /// The pattern with every '*' removed, e.g. "Locations*.yml" gives "Locations.yml"; it names
    /// the example file and sorts first when loading.
    /// </summary>
    public string DefaultFileName => FilePattern.Replace("*", "");
}
