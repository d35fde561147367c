/*
 * Checks how the chain files are loaded and shared. At start the plug-in writes the default
 * seven-stage chain; further OathBound.Chain.*.yml files add their stages after the default one in
 * name order; changed files are read again by the watcher, and invalid ones are refused while the
 * last good chain stays. Separate YamlConfigManager instances show when a chain is applied: once
 * on entering a world, not on respawn, and at a dedicated server's start. A client applies only
 * the shared contents that parse, never writing them to disk.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;
using YamlConfig;

namespace OathBound.Tests;

public class StartAndChainTests : PluginTest
{
    /// <summary>
    /// Builds a separate manager over a new temporary folder holding one two-stage file named by
    /// the pattern without its '*', and patches the game hooks with Harmony so world events reach
    /// it; nothing is loaded until the caller or a hook does so.
    /// </summary>
    private static (YamlConfigManager, YamlConfigSource) Manager(string pattern, System.Action apply)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, pattern.Replace("*", "")), Harness.TwoStages);
        YamlConfigManager manager = new("Test", new ManualLogSource("Test"), [folder], null);
        YamlConfigSource source = manager.Register(new YamlConfigSource(pattern, pattern, () => new ChainDocument(), _ => apply()));
        manager.PatchValheimHooks(new Harmony("tests"));
        return (manager, source);
    }

    [Fact]
    public void StartWritesTheDefaultChainAndAWorldShowsItsStatus()
    {
        // StartOutput holds what the plug-in printed when the harness started it, before any test
        // ran.
        Assert.Contains("OathBound 1.0.0 loaded.", Harness.StartOutput);
        Assert.Contains("first run, wrote the example OathBound.Chain.yml", Harness.StartOutput);
        string status = Harness.Run("host s1 1 Host", "console oathbound status");
        // A lone host counts only itself, so the first stage is open and every later one waits for
        // it.
        Assert.Contains("OathBound status\n  Eikthyr: open\n  Elder: waiting for Host\n  Bonemass: waiting for Host\n" +
                        "  Moder: waiting for Host\n  Yagluth: waiting for Host\n  Queen: waiting for Host\n  Fader: waiting for Host\n", status);
    }

    [Fact]
    public void SeveralFilesAreOneChainTheDefaultFirst()
    {
        Harness.Run("host s2 1 s2");
        try
        {
            // The mark is taken before both writes, so the wait sees output from either reload; B
            // is written first yet A is listed first, since extra files follow the default file in
            // name order.
            int from = Harness.Write(Path.Combine(Harness.ConfigPath, "OathBound.Chain.B.yml"), "Last:\n  key: k_b\n  boss: B\n");
            Harness.Write(Path.Combine(Harness.ConfigPath, "OathBound.Chain.A.yml"), "Ashen:\n  key: k_a\n  boss: A\n");
            Harness.Until(from, "  Fader: waiting for s2\n  Ashen: waiting for s2\n  Last: waiting for s2\nPlayers", "console oathbound status");
        }
        finally
        {
            Harness.RestoreChain("s2");
        }
    }

    [Fact]
    public void AChangedFileIsReadAgainAndAFileWithErrorsIsRefused()
    {
        Harness.Run("host s3 1 Host");
        try
        {
            // The watcher reloads the file some time after the write, so the status is polled
            // until the two-stage chain shows.
            Harness.Until(Harness.Write(Harness.ChainFile, Harness.TwoStages), "  Eikthyr: open\n  Bonemass: waiting for Host\nPlayers", "console oathbound status");
            Assert.Contains("[Host sees] Bonemass is locked: Host must first defeat Eikthyr.", Harness.Run("summon Bonemass defeated_bonemass"));

            Harness.Until(Harness.Write(Harness.ChainFile, "Eikthyr: [\n"), "OathBound.Chain.yml is not valid YAML");
            // A file that parses but lacks key: is refused, and the two-stage chain applied before
            // stays live.
            int from = Harness.Write(Harness.ChainFile, "Eikthyr:\n  boss: Eikthyr\n");
            Assert.Contains("errors in the OathBound.Chain.yml", Harness.Until(from, "Eikthyr needs both key: and boss:"));
            Assert.Contains("  Eikthyr: open\n  Bonemass: waiting for Host\nPlayers", Harness.Run("console oathbound status"));
        }
        finally
        {
            Harness.RestoreChain("Host");
        }
    }

    [Fact]
    public void EnteringTheWorldAppliesButARespawnDoesNot()
    {
        // Counts both the apply callback and the manager's Applied event, which should fire
        // together.
        int applied = 0, appliedEvents = 0;
        (YamlConfigManager manager, YamlConfigSource source) = Manager("Applied*.yml", () => applied++);
        manager.Applied += _ => appliedEvents++;
        manager.LoadAll();

        // Entering the world applies the loaded chain once; respawning adds nothing.
        Harness.Run("host s4 1 Host", "respawn");
        Assert.Equal((1, 1), (applied, appliedEvents));

        // With CanApply false, the new text is still parsed into the document (one stage) but the
        // apply callback is not called.
        manager.CanApply = () => false;
        manager.SetLocalFiles(source, new Dictionary<string, string> { ["Applied.yml"] = "Eikthyr:\n  key: k\n  boss: E\n" }, false);
        Assert.Equal(1, applied);
        Assert.Single(((ChainDocument)source.Document!).Stages);
    }

    [Fact]
    public void ADedicatedServerLoadsAtItsStartAndUsesTheChain()
    {
        (_, YamlConfigSource source) = Manager("Dedicated*.yml", () => { });
        // Nothing is loaded before a world starts; starting the dedicated server loads the two
        // stages.
        Assert.Null(source.Document);
        string status = Harness.Run("server s5", "console oathbound status");
        Assert.Equal(2, ((ChainDocument)source.Document!).Stages.Count);
        // No player has joined, so no one is counted and nothing waits.
        Assert.Contains("  Fader: open\n", status);
    }

    [Fact]
    public void TheServerSharesTheFilesAndAClientAppliesOnlyValidOnes()
    {
        YamlConfigSource source = Chain.Source!;
        List<string> shared = source.FileData!.Value;
        // The shared list pairs each file path with its contents.
        Assert.Equal([Harness.ChainFile, Harness.Default], shared);

        // With ZNet.instance set, new shared contents are applied as a client would apply them.
        ZNet.instance = new ZNet(); // a client connected to a server
        try
        {
            source.FileData.Value = [Harness.ChainFile, Harness.TwoStages];
            Assert.Equal(["Eikthyr", "Bonemass"], Chain.Stages.ConvertAll(s => s.Name));

            int from = Harness.Mark;
            // Broken contents are refused: the previous two stages stay, the contents are printed,
            // and the file on disk is not touched.
            source.FileData.Value = [Harness.ChainFile, "Broken: ["];
            Assert.Contains("keeping the previous configuration. Contents follow", Harness.Output(from));
            Assert.Contains("Broken: [", Harness.Output(from));
            Assert.Equal(2, Chain.Stages.Count);
            Assert.Equal(Harness.Default, File.ReadAllText(Harness.ChainFile));
        }
        finally
        {
            ZNet.instance = null;
            source.FileData.Value = shared;
        }
        // Restoring the host's shared contents brings the seven default stages back.
        Assert.Equal(7, Chain.Stages.Count);
    }
}
