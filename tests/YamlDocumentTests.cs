/*
 * Tests the YamlDocument base through TestDocument, which reads one field with each protected
 * helper and exposes fillLevels, AssignConfig and AssignEnumConfig. Of parses YAML text into
 * sections and runs ParsePrimarySection on each; every problem lands in configErrors or
 * configWarnings as text instead of throwing. With LevelCount 3, levelled values use levels 0 to
 * 2. The tests cover rejected top-level shapes, group name resolution, scalars and custom scalars,
 * levelled scalars, float lists and enum maps, then level filling and config assignment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;
using YamlConfig;

namespace OathBound.Tests;

/// <summary>
/// None is never filled in when a value is given for all kinds; only Fire, Ice and Wind receive it.
/// </summary>
public enum Kind { None, Fire, Ice, Wind }

/// <summary>
/// Read as a levelled scalar from a map whose keys match these field names without regard to case.
/// </summary>
public struct Span
{
    public float Min;
    public float Max;
}

/// <summary>
/// Parsed only through TryParseCustomScalar below.
/// </summary>
public struct Tag
{
    public string Text;
}

/// <summary>A document that reads each of its sections with every helper of YamlDocument.</summary>
public sealed class TestDocument : YamlDocument
{
    public int Int;
    public float Float;
    public bool Bool;
    public Kind Enum;
    public Tag Custom;
    public string Text = "";
    public List<string>? List;
    public Dictionary<int, int?>? Levels;
    public Dictionary<int, Span?>? Spans;
    public Dictionary<int, float[]>? Floats, Percents;
    public Dictionary<int, Dictionary<Kind, float[]>>? Kinds, Fires;

    /// <summary>
    /// Levels 0, 1 and 2: a single value is copied to all three.
    /// </summary>
    protected override int LevelCount => 3;

    public static TestDocument Of(string yaml)
    {
        TestDocument document = new();
        document.Parse(ParseYaml(yaml));
        return document;
    }

    /// <summary>
    /// Only strings starting "tag:" become a Tag, with the prefix cut, so "tag:x" gives Text "x";
    /// returning false leaves every other type and input to the base.
    /// </summary>
    protected override bool TryParseCustomScalar(Type type, string input, out object output)
    {
        bool isTag = type == typeof(Tag) && input.StartsWith("tag:");
        output = isTag ? new Tag { Text = input[4..] } : null!;
        return isTag;
    }

    /// <summary>
    /// Runs for each top-level key; a key in the section that no call below reads is reported as
    /// unknown, as the "extra" warning shows.
    /// </summary>
    protected override void ParsePrimarySection(Section section)
    {
        ParseScalarFromObject(ref Int, section, "int");
        ParseScalarFromObject(ref Float, section, "float");
        ParseScalarFromObject(ref Bool, section, "bool");
        ParseScalarFromObject(ref Enum, section, "enum");
        ParseScalarFromObject(ref Custom, section, "custom");
        ParseStringFromObject(ref Text, section, "text");
        // A single scalar becomes a one-item list, so "list: x" gives ["x"].
        List = ParseStringList(section.Path + ".list", section.Get("list"));
        ParseLevelledScalar(ref Levels, section, "levels");
        ParseLevelledScalar(ref Spans, section, "spans");
        ParseLevelledFloatList(ref Floats!, section, "floats");
        // The converter turns each number into a fraction: 50 gives 0.5.
        ParseLevelledFloatList(ref Percents!, section, "percents", s => [float.Parse(s, CultureInfo.InvariantCulture) / 100]);
        ParseLevelledEnumMap(ref Kinds!, section, "kinds");
        // Kind.Fire is the kind used when a bare number or list gives no kind, so "fires: 5" fills
        // only Fire.
        ParseLevelledEnumMap(ref Fires!, section, "fires", Kind.Fire);
    }

    public static Dictionary<int, T> Fill<T>(Dictionary<int, T> config)
    {
        // As the cases below show, a missing level takes the one below it, and a missing level 0
        // takes level 1.
        new TestDocument().fillLevels(config);
        return config;
    }

    public static T? Assign<T>(T? config, T? inConfig) where T : class
    {
        // A value already set is kept; a null one takes the incoming value.
        AssignConfig(ref config!, inConfig!);
        return config;
    }

    public static void AssignEnum(ref Dictionary<int, Dictionary<Kind, float[]>> config, Dictionary<int, Dictionary<Kind, float[]>> inConfig) =>
        AssignEnumConfig(ref config, inConfig);
}

public class YamlDocumentTests
{
    [Fact]
    public void ParseReportsWhatIsNotASettingsMapping()
    {
        // A top-level list is rejected with its .NET type name, List`1.
        Assert.Equal(["The file must be a mapping of names to settings, got List`1"], TestDocument.Of("- a\n- b").configErrors);
        Assert.Contains("All top-level keys must be a mapping. Got unexpected System.String for key 'a'.", TestDocument.Of("a: 5").configErrors);
        Assert.Equal(["a contains unknown keys extra"], TestDocument.Of("a:\n  int: 1\n  extra: 2").configWarnings);
        Assert.Equal(["a.text cannot be empty"], TestDocument.Of("a:\n  text:\n").configErrors);
    }

    [Fact]
    public void NamesResolveToTheirGroupsThenTheTrailingOnes()
    {
        // Cold holds Ice, Weather holds cold, and A and B name each other.
        TestDocument document = TestDocument.Of("groups:\n  Cold: [Ice, Snow]\n  Weather: [cold, Wind]\n  A: B\n  B: A\n");
        // Names are lowercased and deduplicated, then followed by every group that holds them: ice
        // is in Cold, cold in Weather, and the trailing "All" comes last.
        Assert.Equal(["ice", "cold", "weather", "all"], document.ResolveNames(["ICE", "Ice"], "All"));
        // The loop between A and B ends after each name appears once.
        Assert.Equal(["a", "b"], document.ResolveNames(["a"]));
    }

    [Fact]
    public void ScalarsAndTexts()
    {
        // "yep" is accepted as true; "maybe" below is refused.
        TestDocument document = TestDocument.Of("a:\n  int: 3\n  float: 1.5\n  bool: yep\n  enum: ice\n  custom: tag:x\n  text: hi\n  list: [x, y]\n");
        Assert.Empty(document.configErrors);
        Assert.Equal((3, 1.5f, true, Kind.Ice, "x", "hi"), (document.Int, document.Float, document.Bool, document.Enum, document.Custom.Text, document.Text));
        Assert.Equal(["x", "y"], document.List);
        Assert.Equal(["x"], TestDocument.Of("a:\n  list: x\n").List);

        Assert.Equal(["a.int is not a Int32 (int)", "a.bool is not a Boolean (bool)", "a.text is not a text value"],
            TestDocument.Of("a:\n  int: x\n  bool: maybe\n  text: [x]\n").configErrors);
    }

    [Fact]
    public void LevelledScalars()
    {
        Assert.Equal([5, 5, 5], TestDocument.Of("a:\n  levels: 5\n").Levels!.Values);
        // "default" sets every level to null rather than leaving levels out.
        Assert.Equal([null, null, null], TestDocument.Of("a:\n  levels: default\n").Levels!.Values);
        // A map keeps only the levels it names; level 1 is absent.
        Assert.Equal(new Dictionary<int, int?> { [0] = 1, [2] = 3 }, TestDocument.Of("a:\n  levels: {0: 1, 2: 3}\n").Levels);

        // Keys that match field names make one Span for every level; MIN matches Min.
        TestDocument spans = TestDocument.Of("a:\n  spans: {MIN: 1, max: 2}\n");
        Assert.Empty(spans.configErrors);
        Assert.Equal([new Span { Min = 1, Max = 2 }, new Span { Min = 1, Max = 2 }, new Span { Min = 1, Max = 2 }], spans.Spans!.Values);
        // A partial span leaves the unnamed field at zero.
        Assert.Equal(new Span { Max = 4 }, TestDocument.Of("a:\n  spans: {1: {max: 4}}\n").Spans![1]);

        Assert.Equal(["a.levels contains a non-integer key x"], TestDocument.Of("a:\n  levels: {x: 1}\n").configErrors);
        Assert.Equal(["a.spans.0 contains invalid key 'min2'. Allowed keys are Min, Max."], TestDocument.Of("a:\n  spans: {0: {min2: 1}}\n").configErrors);
    }

    [Fact]
    public void LevelledFloatLists()
    {
        Assert.Equal([[2f], [2f], [2f]], TestDocument.Of("a:\n  floats: 2\n").Floats!.Values);
        Assert.Equal([[1f, 2f], [1f, 2f], [1f, 2f]], TestDocument.Of("a:\n  floats: [1, 2]\n").Floats!.Values);
        // Level 1 is not given and stays absent: float lists are not filled in.
        Dictionary<int, float[]> levels = TestDocument.Of("a:\n  floats: {0: 1, 2: [2, 3]}\n").Floats!;
        Assert.Equal([[1f], [2f, 3f]], levels.Values);
        Assert.False(levels.ContainsKey(1));
        Assert.Equal([0.5f], TestDocument.Of("a:\n  percents: 50\n").Percents![1]);

        // The index in the message is zero-based, so [1] is the second item, "x".
        Assert.Equal(["a.floats[1] is not a number"], TestDocument.Of("a:\n  floats: [1, x]\n").configErrors);
        Assert.Equal(["a.floats is not 'default', number, a list nor a map"], TestDocument.Of("a:\n  floats: x\n").configErrors);
    }

    [Fact]
    public void LevelledEnumMaps()
    {
        Assert.Equal(new Dictionary<Kind, float[]> { [Kind.Fire] = [5], [Kind.Ice] = [5], [Kind.Wind] = [5] }, TestDocument.Of("a:\n  kinds: 5\n").Kinds![2]);
        Assert.Equal(new Dictionary<Kind, float[]> { [Kind.Fire] = [5] }, TestDocument.Of("a:\n  fires: 5\n").Fires![0]);
        // A kind named alone gets 100.
        Assert.Equal(new Dictionary<Kind, float[]> { [Kind.Ice] = [100] }, TestDocument.Of("a:\n  kinds: ice\n").Kinds![0]);
        Assert.Equal(new Dictionary<Kind, float[]> { [Kind.Fire] = [1, 2] }, TestDocument.Of("a:\n  fires: [1, 2]\n").Fires![1]);

        Dictionary<int, Dictionary<Kind, float[]>> levels = TestDocument.Of("a:\n  kinds: {0: 5, 2: {wind: 1}}\n").Kinds!;
        Assert.Equal((3, 1), (levels[0].Count, levels[2].Count));
        // "other" is split among the kinds not named: 60 over Ice and Wind gives 30 each.
        Assert.Equal(new Dictionary<Kind, float[]> { [Kind.Fire] = [10], [Kind.Ice] = [30], [Kind.Wind] = [30] },
            TestDocument.Of("a:\n  kinds: {fire: 10, other: 60}\n").Kinds![1]);

        // Level numbers and kind names cannot share one map.
        Assert.Equal(["a.kinds mixes level numbers and names as keys"], TestDocument.Of("a:\n  kinds: {0: 5, fire: 1}\n").configErrors);
    }

    [Fact]
    public void LevelsAreFilledAndAssignedConfigsKeepWhatIsSet()
    {
        Assert.Equal(new Dictionary<int, string> { [0] = "b", [1] = "b", [2] = "c" }, TestDocument.Fill(new Dictionary<int, string> { [1] = "b", [2] = "c" }));
        Assert.Equal(new Dictionary<int, string> { [0] = "a", [1] = "a", [2] = "c" }, TestDocument.Fill(new Dictionary<int, string> { [0] = "a", [2] = "c" }));
        Assert.Equal(("set", "in"), (TestDocument.Assign("set", "in"), TestDocument.Assign<string>(null, "in")));

        Dictionary<int, Dictionary<Kind, float[]>> group = new() { [1] = new() { [Kind.Fire] = [1] } };
        Dictionary<int, Dictionary<Kind, float[]>> config = new() { [0] = new() { [Kind.Ice] = [2] } };
        // The group adds level 1 to a config that had only level 0.
        TestDocument.AssignEnum(ref config, group);
        TestDocument.AssignEnum(ref config, new() { [1] = new() { [Kind.Fire] = [9], [Kind.Ice] = [3] } });
        // The second call keeps Fire 1 already set and adds only the missing Ice 3.
        Assert.Equal(new Dictionary<Kind, float[]> { [Kind.Fire] = [1], [Kind.Ice] = [3] }, config[1]);
        // The group's own level-1 map still holds one entry, so adding Ice to the config did not
        // change the group.
        Assert.Single(group[1]);
    }
}
