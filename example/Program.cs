// The host's part: plays the game around the plug-in. It loads the plug-in as the loader does,
// shows the start screen, then reads one game event a line (see README.md) and prints what the
// plug-in logs and shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example;

/// <summary>
/// Reads events from standard input until it ends, handing each line to one Host, which keeps the
/// plug-in, the current game and the bosses alive between lines.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // The config folder is the first argument or "config", taken relative to the working
        // directory; Start makes it absolute and creates it.
        Host host = Host.Start(args.Length > 0 ? args[0] : "config");
        while (Console.ReadLine() is string line)
        {
            host.Run(line);
        }
    }
}

public sealed class Host
{
    /// <summary>
    /// The usage text, printed for an unknown word and after any event that throws.
    /// </summary>
    private const string Lines =
        "Lines: server <world> | host <world> <id> <name> | join <id> <name> [<x> <z>] | leave <id> | admin <name> | key <key>" +
        " | set <setting> <value> | summon <boss> <key> [<x> <z>] | hit <boss> <player name> | kill <boss> | console <line>" +
        " | as <id> <line> | edit <file> [<button>] | respawn | quit";

    private readonly BaseUnityPlugin plugin;
    /// <summary>
    /// Live bosses keyed by prefab name, ignoring case; summoning the same prefab again replaces
    /// the earlier one, and kill removes it.
    /// </summary>
    private readonly Dictionary<string, Character> bosses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null until a host line starts a game; respawn needs it.
    /// </summary>
    private Game? game;

    private Host(BaseUnityPlugin plugin) => this.plugin = plugin;

    /// <summary>The loader's part: the plug-in is found, created and woken, then the start screen shows.</summary>
    public static Host Start(string configPath)
    {
        Paths.ConfigPath = Path.GetFullPath(configPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        // Single throws unless exactly one type in the plug-in's assembly carries BepInPlugin.
        Type type = typeof(OathBound.OathBound).Assembly.GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
        Host host = new((BaseUnityPlugin)Activator.CreateInstance(type)!);
        // Awake runs before the start screen, so the Harmony patches it applies are in place for
        // every game object created afterwards.
        Call(host.plugin, "Awake");
        Call(new FejdStartup(), "Start");
        return host;
    }

    /// <summary>One event; file watchers' calls wait until it is done, as on the game's main thread.</summary>
    public void Run(string line)
    {
        // BeginInvoke on the synchronizing object takes this same lock, so a file watcher's call
        // waits until the whole event is done.
        lock (ThreadingHelper.SynchronizingObject)
        {
            try
            {
                // Splits into at most three words, so the last keeps its spaces: "host w1 7 Ann
                // Lee" gives host, w1 and "7 Ann Lee", which the host case splits again into id 7
                // and name "Ann Lee".
                Handle(line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries), line.Trim());
            }
            catch (Exception e)
            {
                // Missing words (index out of range), bad numbers and unknown keys all end here,
                // with the usage text.
                Console.WriteLine($"Cannot do '{line}' ({e.Message}). {Lines}");
            }
        }
    }

    private void Handle(string[] w, string line)
    {
        switch (w.ElementAtOrDefault(0))
        {
            // A blank line has no words and does nothing.
            case null:
                break;
            case "server":
                StartWorld(w[1], dedicated: true);
                break;
            case "host":
                StartWorld(w[1], dedicated: false);
                string[] player = w[2].Split(' ', 2);
                game = new Game();
                // Asking for a respawn before SpawnPlayer matches the game's order; SpawnPlayer
                // sets the local player and calls OnSpawned, which the plug-in hooks.
                game.RequestRespawn(0f);
                game.SpawnPlayer(long.Parse(player[0]), player[1], new Vector3(0f, 0f, 0f));
                break;
            case "join":
                // Here every word is split out, so the name is one word: "join 5 Bo 10 20" gives
                // peer 5, named Bo, at (10, 0, 20).
                string[] join = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                ZNet.instance!.RPC_PeerInfo(new ZNetPeer(long.Parse(join[1]), join[2], Position(join, 3)));
                break;
            case "leave":
                ZNet.instance!.Disconnect(ZNet.instance.GetPeer(long.Parse(w[1]))!);
                break;
            case "admin":
                ZNet.instance!.m_adminList.Add(w[1]);
                break;
            case "key":
                ZoneSystem.instance!.SetGlobalKey(w[1]);
                break;
            case "set":
                // Matches the key alone, ignoring case and section; First throws when no entry has
                // it.
                var entry = plugin.Config.Entries.First(e => e.Key.Equals(w[1], StringComparison.OrdinalIgnoreCase));
                // Enums parse ignoring case and other types use the invariant culture, so "set
                // CreditRadius 12.5" stores the float 12.5.
                entry.BoxedValue = entry.SettingType.IsEnum
                    ? Enum.Parse(entry.SettingType, w[2], true)
                    : Convert.ChangeType(w[2], entry.SettingType, CultureInfo.InvariantCulture);
                Console.WriteLine($"{entry.Key} = {entry.BoxedValue}");
                break;
            case "summon":
                string[] summon = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Vector3 at = Position(summon, 3);
                // The plug-in's prefix can refuse the offering; only an accepted boss is created
                // and recorded.
                if (new OfferingBowl { m_bossPrefab = summon[1] }.SpawnBoss(at))
                {
                    Character boss = new() { m_defeatSetGlobalKey = summon[2] };
                    boss.transform.position = at;
                    bosses[summon[1]] = boss;
                    Console.WriteLine($"{summon[1]} spawned.");
                }
                break;
            case "hit":
                Player? local = Player.m_localPlayer;
                // The name is what the Damage hook records, so a player other than the local one
                // is a fresh Player carrying just that name.
                Player attacker = local != null && local.GetPlayerName() == w[2] ? local : new Player { m_playerName = w[2] };
                bosses[w[1]].Damage(new HitData { m_attacker = attacker });
                break;
            case "kill":
                bosses[w[1]].OnDeath();
                bosses.Remove(w[1]);
                break;
            case "console":
                // Keeps everything after the word console, spaces included; TryRunCommand splits
                // it into words again.
                Terminal.TryRunCommand(line["console".Length..]);
                break;
            case "as":
                // Makes routed calls look as if they came from that joined peer; finally resets it
                // to 0, this instance, even when the command throws.
                ZRoutedRpc.instance!.m_sendingPeer = long.Parse(w[1]);
                try
                {
                    Terminal.TryRunCommand(w[2]);
                }
                finally
                {
                    ZRoutedRpc.instance.m_sendingPeer = 0;
                }
                break;
            case "edit":
                Edit(File.ReadAllText(w[1]), w.Length > 2 ? w[2] : "Save and Apply");
                break;
            case "respawn":
                Player me = Player.m_localPlayer!;
                game!.RequestRespawn(0f);
                game.SpawnPlayer(me.GetPlayerID(), me.GetPlayerName(), new Vector3(0f, 0f, 0f));
                break;
            case "quit":
                // The Shutdown prefix runs before the world's instance is cleared; the host then
                // drops its own world state.
                ZNet.instance!.Shutdown();
                Player.m_localPlayer = null;
                ZoneSystem.instance = null;
                game = null;
                bosses.Clear();
                Console.WriteLine("The world shut down.");
                break;
            default:
                Console.WriteLine(Lines);
                break;
        }
    }

    private static void StartWorld(string world, bool dedicated)
    {
        // A fresh ZoneSystem per world, so world keys never carry over from an earlier world.
        ZoneSystem.instance = new ZoneSystem();
        // Awake is private and is run through Call, which lets the plug-in's postfix on it
        // register its RPCs for this world.
        Call(new ZNet { m_isServer = true, m_isDedicated = dedicated, m_worldName = world }, "Awake");
        Console.WriteLine($"World {world} started{(dedicated ? " on a dedicated server" : "")}.");
    }

    /// <summary>
    /// Reads x and z from two words starting at index at, else the origin: words
    /// ["summon","Boss","key","5","-3"] at 3 give (5, 0, -3).
    /// </summary>
    private static Vector3 Position(string[] words, int at) => words.Length > at + 1
        ? new Vector3(float.Parse(words[at], CultureInfo.InvariantCulture), 0f, float.Parse(words[at + 1], CultureInfo.InvariantCulture))
        : new Vector3(0f, 0f, 0f);

    /// <summary>
    /// The settings window draws the chain entry, whose Edit button is clicked; the text is typed
    /// into the editor in the next pass, and the button clicked in the one after.
    /// </summary>
    private void Edit(string text, string button)
    {
        // Set outside any frame: the custom drawers are called directly, and the button drawn with
        // this label reports a click.
        GUILayout.clicked = "Edit OathBound.Chain.yml";
        foreach (var entry in plugin.Config.Entries)
        {
            foreach (object tag in entry.Description.Tags)
            {
                // The tag class is internal to the plug-in, so it is found by type name and its
                // drawer read by reflection.
                if (tag.GetType().Name == "ConfigurationManagerAttributes" &&
                    tag.GetType().GetField("CustomDrawer")?.GetValue(tag) is Delegate drawer)
                {
                    drawer.DynamicInvoke(entry);
                }
            }
        }
        GUILayout.clicked = null;
        // The stub's TextArea clears typed once it is read, so only the first text area drawn in
        // the next frame gets this text.
        GUILayout.typed = text;
        Frame();
        GUILayout.typed = null;
        // The chosen button is clicked in the frame after the text is in.
        GUILayout.clicked = button;
        Frame();
        GUILayout.clicked = null;
    }

    private void Frame()
    {
        // Update before OnGUI, the order in which a frame calls them.
        Call(plugin, "Update");
        Call(plugin, "OnGUI");
    }

    /// <summary>
    /// Finds the named instance method, public or not, and calls it with no arguments.
    /// </summary>
    private static void Call(object target, string method) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(target, null);
}
