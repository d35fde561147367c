using System;
using System.Collections.Generic;
using YamlConfig;

namespace OathBound;

public sealed class Stage(string key, string name, string bossPrefab)
{
    /// <summary>The world key that the stage's boss sets when it dies.</summary>
    public string Key { get; } = key;
    public string Name { get; } = name;
    public string BossPrefab { get; } = bossPrefab;
}

/// <summary>A chain file: each top-level key is a stage's name, with its boss's defeat key (key) and prefab (boss).</summary>
public sealed class ChainDocument : YamlDocument
{
    public List<Stage> Stages { get; } = new();

    protected override void ParsePrimarySection(Section section)
    {
        string key = "", boss = "";
        ParseStringFromObject(ref key, section, "key");
        ParseStringFromObject(ref boss, section, "boss");
        if (key.Length == 0 || boss.Length == 0)
        {
            configErrors.Add($"{section.Path} needs both key: and boss:");
            return;
        }
        Stages.Add(new Stage(key, section.dictKey, boss));
    }
}

/// <summary>The stages in file order, served from the loaded chain document.</summary>
public static class Chain
{
    public static YamlConfigSource? Source { get; set; }

    public static List<Stage> Stages => (Source?.Document as ChainDocument)?.Stages ?? new List<Stage>();

    public static Stage? ByKey(string key) => Stages.Find(s => s.Key == key);

    public static Stage? Previous(Stage stage)
    {
        List<Stage> stages = Stages;
        int index = stages.IndexOf(stage);
        return index > 0 ? stages[index - 1] : null;
    }

    /// <summary>A stage by its name or key, ignoring case.</summary>
    public static Stage? Find(string nameOrKey) => Stages.Find(s =>
        s.Name.Equals(nameOrKey, StringComparison.OrdinalIgnoreCase) || s.Key.Equals(nameOrKey, StringComparison.OrdinalIgnoreCase));
}
