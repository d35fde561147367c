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

    static Harness()
    {
        Console.SetOut(output);
        host = Host.Start(ConfigPath);
        StartOutput = Output(0);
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
