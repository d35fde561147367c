// Stand-in for the game's own classes (global namespace, as the game has them): the network, the
// world keys, players and characters, the start screen, respawning, altars and the console. The
// methods that the plug-in patches do no more than the game's visible effect; the host (example/)
// calls them as the game would.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet? instance;
    private static readonly long uid = Random.Shared.NextInt64(1L << 40, long.MaxValue);

    public bool m_isServer;
    public bool m_isDedicated;
    public string m_worldName = "";
    public readonly List<ZNetPeer> m_peers = new();
    public readonly List<string> m_adminList = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer? GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>This instance's id on the network.</summary>
    public static long GetUID() => uid;

    /// <summary>The server learns who a connected peer's player is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZNetPeer peer) => m_peers.Add(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => instance = null;
}

public class ZSocket(string hostName)
{
    public string GetHostName() => hostName;
}

public class ZNetPeer(long id, string name, Vector3 position)
{
    public long m_uid = id;
    public long m_playerID = id;
    public string m_playerName = name;
    public Vector3 m_refPos = position;
    public ZSocket m_socket = new(name);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc? instance;
    private readonly Dictionary<string, Action<long, object[]>> handlers = new();

    /// <summary>Set by the host while a joined player's instance sends; 0 is this instance.</summary>
    public long m_sendingPeer;

    public void Register<T>(string name, Action<long, T> f) =>
        handlers[name] = (sender, args) => f(sender, (T)args[0]);

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) =>
        handlers[name] = (sender, args) => f(sender, (T1)args[0], (T2)args[1], (T3)args[2]);

    /// <summary>One process plays every peer, the server among them.</summary>
    public long GetServerPeerID() => ZNet.GetUID();

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (handlers.TryGetValue(methodName, out Action<long, object[]>? handler))
        {
            handler(m_sendingPeer != 0 ? m_sendingPeer : ZNet.GetUID(), parameters);
        }
    }
}

public class ZoneSystem
{
    public static ZoneSystem? instance;
    private readonly HashSet<string> globalKeys = new();

    public bool GetGlobalKey(string name) => globalKeys.Contains(name);
    public void SetGlobalKey(string name) => globalKeys.Add(name);
}

public class HitData
{
    public Character? m_attacker;
    public Character? GetAttacker() => m_attacker;
}

public class Character : MonoBehaviour
{
    /// <summary>A boss's defeat key, set as a world key when it dies.</summary>
    public string m_defeatSetGlobalKey = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (m_defeatSetGlobalKey.Length > 0)
        {
            ZoneSystem.instance?.SetGlobalKey(m_defeatSetGlobalKey);
        }
    }
}

public class Player : Character
{
    public static Player? m_localPlayer;
    public long m_playerID;
    public string m_playerName = "";

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    /// <summary>A message shown on this player's screen.</summary>
    public void Message(string msg) => Console.WriteLine($"[{m_playerName} sees] {msg}");
}

public class OfferingBowl : MonoBehaviour
{
    public string m_bossPrefab = "";

    /// <summary>The offering was accepted: the boss appears at the spawn point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnBoss(Vector3 spawnPoint) => true;
}

public class FejdStartup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class Game : MonoBehaviour
{
    private bool m_firstSpawn = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay) { }

    /// <summary>The requested spawn happens: the local player appears.</summary>
    public void SpawnPlayer(long id, string name, Vector3 position)
    {
        m_firstSpawn = false;
        Player player = new() { m_playerID = id, m_playerName = name };
        player.transform.position = position;
        Player.m_localPlayer = player;
        player.OnSpawned();
    }
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    private static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);

    public class ConsoleEventArgs(string[] args)
    {
        public string[] Args { get; } = args;
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            commands[command] = this;
        }
    }

    /// <summary>A line typed into the console.</summary>
    public static void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length > 0 && commands.TryGetValue(args[0], out ConsoleCommand? command))
        {
            command.action(new ConsoleEventArgs(args));
        }
        else
        {
            AddString("Unknown command: " + text);
        }
    }

    /// <summary>A line shown in the console.</summary>
    public static void AddString(string text) => Console.WriteLine(text);
}
