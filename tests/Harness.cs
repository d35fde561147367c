using System;
using System.IO;
using System.Threading;
using BepInEx;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OathBound.Tests;

/// <summary>The plug-in, loaded once for the test run as the example loads it, and what it printed.</summary>
public static class Harness
{
    private static readonly StringWriter output = new();
    public static readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "oathbound-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string ChainFile = Path.Combine(ConfigPath, "OathBound.Chain.yml");
    public static readonly string StartOutput;
    private static readonly Host host;

    public const string TwoStages = "Eikthyr:\n  key: defeated_eikthyr\n  boss: Eikthyr\nBonemass:\n  key: defeated_bonemass\n  boss: Bonemass\n";
    /// <summary>The default chain file, as the first run wrote it.</summary>
    public static readonly string Default;

    static Harness()
    {
        Console.SetOut(output);
        host = Host.Start(ConfigPath);
        StartOutput = Output(0);
        Default = File.ReadAllText(ChainFile);
    }

    public static int Mark => Output(0).Length;

    public static string Output(int from)
    {
        lock (ThreadingHelper.SynchronizingObject)
        {
            return output.ToString()[from..];
        }
    }

    /// <summary>Runs the lines and returns what they printed.</summary>
    public static string Run(params string[] lines)
    {
        int from = Mark;
        foreach (string line in lines)
        {
            host.Run(line);
        }
        return Output(from);
    }

    /// <summary>Writes a file whole (into a new file that then takes its place), and tells where the output stood before.</summary>
    public static int Write(string path, string text)
    {
        int from = Mark;
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path, true);
        return from;
    }

    /// <summary>Runs the lines until what was printed since <paramref name="from"/> contains <paramref name="expected"/>, for changes that a file watcher brings.</summary>
    public static string Until(int from, string expected, params string[] lines)
    {
        for (int i = 0; i < 100; i++)
        {
            Run(lines);
            if (Output(from).Contains(expected))
            {
                return Output(from);
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException($"'{expected}' never came.");
    }

    /// <summary>Extra files go, and the default file is written again, until the seven stages are back.</summary>
    public static void RestoreChain(string player)
    {
        foreach (string extra in Directory.GetFiles(ConfigPath, "OathBound.Chain.*.yml"))
        {
            File.Delete(extra);
        }
        Until(Write(ChainFile, Default), $"  Fader: waiting for {player}\nPlayers", "console oathbound status");
    }

    public static string Roster(string world) => File.ReadAllText(Path.Combine(ConfigPath, "OathBound", world + ".yml"));
}

/// <summary>Each test starts from the default settings, no world and the default chain.</summary>
public abstract class PluginTest
{
    protected PluginTest()
    {
        Harness.Run("set LateJoiners CatchUp", "set CreditRadius 0", "set CreditEveryoneOnline false",
            "set CountOnlyOnline false", "set InactiveDays 0");
        OathBound.ConfigSync.IsLocked = false;
        if (ZNet.instance != null)
        {
            Harness.Run("quit");
        }
    }
}
