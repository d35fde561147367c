/*
 * Patches game methods so that the plug-in hears of a world starting, players arriving, spawning
 * and leaving, shutdown, boss hits, boss deaths and boss offerings. The network and player hooks
 * pass their calls to ProgressServer inside Guard.Run, so an exception is logged instead of
 * reaching the game. Damage collects the names of the players who hit each boss, and OnDeath sends
 * them with the boss's defeat key and position to the server peer as a routed call. SpawnBoss
 * reads the published progress state and can refuse the offering.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PatchGuard;

namespace OathBound;

/// <summary>Where the game hands over to the plug-in.</summary>
[HarmonyPatch]
internal static class Hooks
{
    /// <summary>The names of the players who hit each boss.</summary>
    private static readonly ConditionalWeakTable<Character, HashSet<string>> attackers = new();

    [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
    private static void ZNetAwake() => Guard.Run("register rpcs", ProgressServer.RegisterRpcs);

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo)), HarmonyPostfix]
    private static void PeerInfo(ZNetPeer peer) =>
        Guard.Run("player seen", () => ProgressServer.PlayerSeen(peer.m_playerID, peer.m_playerName));

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned)), HarmonyPostfix]
    private static void Spawned(Player __instance)
    {
        // Only the local player is reported here; joined players arrive through PeerInfo.
        if (__instance == Player.m_localPlayer)
        {
            Guard.Run("player seen", () => ProgressServer.PlayerSeen(__instance.GetPlayerID(), __instance.GetPlayerName()));
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect)), HarmonyPostfix]
    private static void Disconnect(ZNetPeer peer) =>
        Guard.Run("player left", () => ProgressServer.PlayerLeft(peer.m_playerID));

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown)), HarmonyPrefix]
    private static void Shutdown() => Guard.Run("shutdown", ProgressServer.Shutdown);

    [HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyPrefix]
    private static void Damage(Character __instance, HitData hit)
    {
        // Only characters with a defeat key count as bosses, and only Player attackers are
        // recorded; the set keeps each name once.
        if (__instance.m_defeatSetGlobalKey.Length > 0 && hit.GetAttacker() is Player player)
        {
            attackers.GetOrCreateValue(__instance).Add(player.GetPlayerName());
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyPostfix]
    private static void OnDeath(Character __instance)
    {
        if (__instance.m_defeatSetGlobalKey.Length > 0)
        {
            // A boss nobody hit sends an empty name list; the names are joined with newlines.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), ProgressServer.RpcBossDefeated,
                __instance.m_defeatSetGlobalKey, string.Join("\n", attackers.GetOrCreateValue(__instance)),
                __instance.transform.position);
        }
    }

    /// <summary>An offering would spawn a boss whose stage still waits for someone: it is refused, and the player told why.</summary>
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.SpawnBoss)), HarmonyPrefix]
    private static bool SpawnBoss(OfferingBowl __instance, ref bool __result)
    {
        // Fields: 0 boss prefab, 1 stage name, 2 previous stage, 3 who is waited for; an empty
        // field 3 or no line lets the spawn go ahead.
        string[]? stage = ProgressState.Find(__instance.m_bossPrefab);
        if (stage == null || stage[3].Length == 0)
        {
            return true;
        }
        Player.m_localPlayer?.Message($"{stage[1]} is locked: {stage[3]} must first defeat {stage[2]}.");
        // Returning false skips the game's SpawnBoss, and the result reports the offering as
        // failed.
        __result = false;
        return false;
    }
}
