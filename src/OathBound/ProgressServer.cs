/*
 * Keeps a per-world roster of which players have cleared which boss stages and publishes, for each
 * stage, who still blocks it. RegisterRpcs sends boss-death reports and text commands into
 * OnBossDefeated and OnCommand, each wrapped in Guard.Run. The roster is created lazily by
 * EnsureRoster on first use and stays in a static field until Shutdown. Every change to it is
 * saved and followed by Publish, which rebuilds the per-stage waiting lists through WaitingFor and
 * Counts. Most entry points do nothing unless this instance is the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using PatchGuard;
using UnityEngine;

namespace OathBound;

/// <summary>The server's half: the roster, who qualifies and who still has to clear the preceding stage.</summary>
public static class ProgressServer
{
    /// <summary>
    /// The boss-defeat RPC carries the stage key, the attacker names joined by newlines, and the
    /// position where the boss died.
    /// </summary>
    public const string RpcBossDefeated = "OathBound_BossDefeated";
    public const string RpcCommand = "OathBound_Command";
    public const string RpcReply = "OathBound_Reply";

    /// <summary>
    /// A snapshot of one connected player, used for credit distance checks and for the online set
    /// that Counts uses.
    /// </summary>
    private struct OnlinePlayer
    {
        public long Id;
        public string Name;
        public Vector3 Position;
    }

    public static bool IsServer =>
        ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>
    /// Null until the first EnsureRoster call, and null again after Shutdown, so a new world loads
    /// its own file.
    /// </summary>
    private static Roster? roster;

    public static void RegisterRpcs()
    {
        ZRoutedRpc.instance.Register<string, string, Vector3>(RpcBossDefeated, (_, key, attackers, position) =>
            Guard.Run("boss defeated", () => OnBossDefeated(key, attackers, position)));

        // Unlike the other two handlers, this one keeps the sender id, which is needed for the
        // admin check and for routing the reply.
        ZRoutedRpc.instance.Register<string>(RpcCommand, (sender, line) =>
            Guard.Run("command", () => OnCommand(sender, line)));

        ZRoutedRpc.instance.Register<string>(RpcReply, (_, text) =>
            Guard.Run("reply", () => Commands.Print(text)));
    }

    /// <summary>Drops the roster, so a reconnect does not keep the previous world's roster.</summary>
    public static void Shutdown()
    {
        roster?.Dispose();
        roster = null;
    }

    private static Roster EnsureRoster()
    {
        if (roster != null)
        {
            return roster;
        }

        // The roster is keyed by world name, and Load returning false is treated as the first time
        // this world has been seen.
        roster = new Roster(ZNet.instance.GetWorldName());
        if (!roster.Load())
        {
            // First sight of this world. Stages whose key is already set are recorded as
            // installed, so they never gate anyone.
            roster.Data.InstalledKeys = Chain.Stages
                .Where(s => IsWorldKeySet(s.Key))
                .Select(s => s.Key)
                .ToList();
            roster.Save();
            OathBound.Log.LogInfo($"Created roster {roster.FilePath}" +
                                  (roster.Data.InstalledKeys.Count > 0
                                      ? $", already defeated: {string.Join(", ", roster.Data.InstalledKeys)}"
                                      : ""));
        }

        // Publish is attached here, after the early return, so each roster instance subscribes
        // only once, and before Watch, so no reported change is missed.
        roster.Changed += Publish;
        roster.Watch();
        return roster;
    }

    private static bool IsWorldKeySet(string key) =>
        ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

    /// <summary>A player appeared: they are added to the roster and the state is published.</summary>
    public static void PlayerSeen(long id, string name)
    {
        // An id of 0 means there is no player id yet; Online skips such peers for the same reason.
        if (!IsServer || id == 0)
        {
            return;
        }

        Roster roster = EnsureRoster();
        // Catch-up applies only to entries that Touch has just created, so a returning player is
        // never re-credited. A forgotten player counts as new again.
        RosterEntry entry = roster.Touch(id, name, out bool isNew);
        if (isNew && OathBoundConfiguration.LateJoiners.Value == OathBoundConfiguration.LateJoinMode.CatchUp)
        {
            // Join after the group already earned their keys and you are credited with them too.
            foreach (Stage stage in Chain.Stages)
            {
                if (IsWorldKeySet(stage.Key) && !entry.Cleared.Contains(stage.Key))
                {
                    entry.Cleared.Add(stage.Key);
                }
            }

            if (entry.Cleared.Count > 0)
            {
                OathBound.Log.LogInfo($"{name} joined and caught up with the group: {string.Join(", ", entry.Cleared)}");
            }
        }
        // The roster is saved even for a known player, so whatever Touch updated on the existing
        // entry is persisted.
        roster.Save();
        Publish();
    }

    public static void PlayerLeft(long id)
    {
        if (!IsServer || id == 0)
        {
            return;
        }

        // Players who are not on the roster are not added when they leave.
        RosterEntry? entry = EnsureRoster().Find(id);
        if (entry != null)
        {
            // This timestamp is what InactiveDays is measured against in Counts.
            entry.LastSeen = Roster.Now;
            // EnsureRoster on the line above has just set the static field, so it cannot be null
            // here.
            roster!.Save();
        }
        Publish();
    }

    private static IEnumerable<OnlinePlayer> Online()
    {
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.m_playerID != 0)
            {
                yield return new OnlinePlayer
                {
                    Id = peer.m_playerID,
                    Name = peer.m_playerName,
                    Position = peer.m_refPos,
                };
            }
        }

        // The host's own character is not among the peers.
        Player? local = Player.m_localPlayer;
        // A dedicated server has no character of its own. A listen host adds its own player here.
        if (local != null && !ZNet.instance.IsDedicated())
        {
            yield return new OnlinePlayer
            {
                Id = local.GetPlayerID(),
                Name = local.GetPlayerName(),
                Position = local.transform.position,
            };
        }
    }

    private static void OnBossDefeated(string key, string attackers, Vector3 position)
    {
        if (!IsServer)
        {
            return;
        }

        // Bosses outside the chain are only logged and give no credit.
        Stage? stage = Chain.ByKey(key);
        if (stage == null)
        {
            OathBound.Log.LogInfo($"A boss with key {key} died; it is not in the chain.");
            return;
        }

        Roster roster = EnsureRoster();
        // Empty pieces are dropped and names are matched exactly with ordinal comparison. For
        // example, "Ada\n\nBo" gives {Ada, Bo}, and "ada" would not match "Ada".
        HashSet<string> attacked = new(
            attackers.Split('\n').Where(n => n.Length > 0), StringComparer.Ordinal);

        float radius = OathBoundConfiguration.CreditRadius.Value;
        bool everyone = OathBoundConfiguration.CreditEveryoneOnline.Value;
        List<string> newlyCleared = new();

        foreach (OnlinePlayer player in Online())
        {
            bool hit = attacked.Contains(player.Name);
            // A radius of 0 or less turns off proximity credit. With a radius of 50, an online
            // player 30 units away is credited even without a hit.
            bool close = radius > 0 && Vector3.Distance(player.Position, position) <= radius;

            if (!hit && !close && !everyone)
            {
                continue;
            }

            // Touch also adds credited players who are not on the roster yet.
            RosterEntry entry = roster.Touch(player.Id, player.Name, out _);
            // The key is added only once, so newlyCleared lists only players who clear the stage
            // for the first time.
            if (!entry.Cleared.Contains(key))
            {
                entry.Cleared.Add(key);
                newlyCleared.Add(player.Name);
            }
        }

        roster.Save();
        OathBound.Log.LogInfo($"{stage.Name} defeated. Credited: " +
                              (newlyCleared.Count > 0 ? string.Join(", ", newlyCleared) : "nobody new") +
                              ".");
        Publish();
    }

    /// <summary>A player counts for a stage only while they are part of the group and not set aside.</summary>
    private static bool Counts(RosterEntry entry, HashSet<long> online)
    {
        // The checks run in order: Ignored overrides being online, and being online overrides
        // every inactivity rule.
        if (entry.Ignored)
        {
            return false;
        }
        if (online.Contains(entry.Id))
        {
            return true;
        }
        if (OathBoundConfiguration.CountOnlyOnline.Value)
        {
            return false;
        }

        // A grace of 0 or less keeps offline players counted forever. With 7 days, a player last
        // seen 8 days ago drops out. An unparseable LastSeen becomes DateTime.MinValue and always
        // drops out when grace is positive.
        int grace = OathBoundConfiguration.InactiveDays.Value;
        return grace <= 0 || (DateTime.UtcNow - entry.LastSeenUtc).TotalDays <= grace;
    }

    /// <summary>Who still has to earn <paramref name="stage"/>: everyone who counts and has not cleared the previous one.</summary>
    public static List<string> WaitingFor(Stage stage)
    {
        // The first stage has no predecessor, so nobody ever waits on it.
        Stage? previous = Chain.Previous(stage);
        if (previous == null)
        {
            return new List<string>();
        }

        Roster roster = EnsureRoster();
        // If the previous stage was already beaten before the roster existed, the stage is open to
        // everyone.
        if (roster.Data.InstalledKeys.Contains(previous.Key))
        {
            return new List<string>();
        }

        // Online ids are collected once, so the whole query sees the same set.
        HashSet<long> online = new(Online().Select(p => p.Id));
        return roster.Data.Players
            .Where(e => Counts(e, online) && !e.Cleared.Contains(previous.Key))
            .Select(e => e.Name)
            .ToList();
    }

    /// <summary>Puts what the roster says on the replicated object, where every client can read it.</summary>
    public static void Publish()
    {
        // Publish never creates the roster, so nothing is published before the first EnsureRoster
        // call.
        if (!IsServer || roster == null)
        {
            return;
        }

        // Each stage becomes one line: prefab, name, previous stage name (empty for the first
        // stage), and the waiting names joined by ", ", separated by tabs. An example line is
        // "X\tB\tA\tAda, Bo\n".
        StringBuilder sb = new();
        foreach (Stage stage in Chain.Stages)
        {
            Stage? previous = Chain.Previous(stage);
            sb.Append(stage.BossPrefab)
              .Append('\t').Append(stage.Name)
              .Append('\t').Append(previous?.Name ?? "")
              .Append('\t').Append(string.Join(", ", WaitingFor(stage)))
              .Append('\n');
        }

        ProgressState.Assign(sb.ToString());
    }

    private static bool IsAdmin(long sender)
    {
        // The sender matches the server's own UID when the command was typed on the server itself.
        if (sender == ZNet.GetUID())
        {
            return true; // the command was typed on the server itself
        }

        ZNetPeer? peer = ZNet.instance.GetPeer(sender);
        // Admin status is checked against the peer's host name. An unknown sender is never an
        // admin.
        return peer != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
    }

    private static void Reply(long sender, string text) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcReply, text);

    private static void OnCommand(long sender, string line)
    {
        if (!IsServer)
        {
            return;
        }

        // Empty words are dropped, and an empty line defaults to status. Only the action is
        // lowercased; the player and stage arguments are passed to the lookups as typed.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string action = words.Length > 0 ? words[0].ToLowerInvariant() : "status";

        // Anyone may read the status; every other action requires an admin.
        if (action == "status")
        {
            Reply(sender, Status());
            return;
        }

        if (!IsAdmin(sender))
        {
            Reply(sender, "OathBound: only admins can change the roster.");
            return;
        }

        Roster roster = EnsureRoster();
        switch (action)
        {
            case "grant" or "revoke":
            {
                if (words.Length < 3)
                {
                    Reply(sender, $"Usage: oathbound {action} <player> <stage>");
                    return;
                }
                RosterEntry? entry = roster.Find(words[1]);
                Stage? stage = Chain.Find(words[2]);
                if (entry == null || stage == null)
                {
                    Reply(sender, entry == null ? $"No player '{words[1]}' in the roster." : $"No stage '{words[2]}' in the chain.");
                    return;
                }
                // Granting a stage the player already has changes nothing, but the roster is still
                // saved, published and confirmed.
                if (action == "grant" && !entry.Cleared.Contains(stage.Key))
                {
                    entry.Cleared.Add(stage.Key);
                }
                if (action == "revoke")
                {
                    entry.Cleared.Remove(stage.Key);
                }
                roster.Save();
                Publish();
                Reply(sender, $"{entry.Name}: {stage.Name} {(action == "grant" ? "granted" : "revoked")}.");
                break;
            }
            case "ignore" or "unignore" or "forget":
            {
                if (words.Length < 2)
                {
                    Reply(sender, $"Usage: oathbound {action} <player>");
                    return;
                }
                RosterEntry? entry = roster.Find(words[1]);
                if (entry == null)
                {
                    Reply(sender, $"No player '{words[1]}' in the roster.");
                    return;
                }
                if (action == "forget")
                {
                    // A forgotten player who is seen again gets a fresh entry through PlayerSeen
                    // and may be caught up again.
                    roster.Data.Players.Remove(entry);
                }
                else
                {
                    // A single flag covers both actions: "ignore" sets it and "unignore" clears
                    // it.
                    entry.Ignored = action == "ignore";
                }
                roster.Save();
                Publish();
                Reply(sender, action == "forget"
                    ? $"{entry.Name} removed from the roster."
                    : $"{entry.Name} is {(entry.Ignored ? "now ignored" : "counted again")}.");
                break;
            }
            default:
                Reply(sender, "Usage: oathbound status | grant <player> <stage> | revoke <player> <stage> | ignore <player> | unignore <player> | forget <player>");
                break;
        }
    }

    private static string Status()
    {
        Roster roster = EnsureRoster();
        // The online set is used here only for the state labels; WaitingFor builds its own.
        HashSet<long> online = new(Online().Select(p => p.Id));
        StringBuilder sb = new("OathBound status\n");

        foreach (Stage stage in Chain.Stages)
        {
            List<string> waiting = WaitingFor(stage);
            sb.Append("  ").Append(stage.Name).Append(": ");
            sb.Append(waiting.Count == 0 ? "open" : "waiting for " + string.Join(", ", waiting));
            sb.Append('\n');
        }

        sb.Append("Players\n");
        foreach (RosterEntry entry in roster.Data.Players)
        {
            // Labels are chosen in precedence order: ignored, online, counted, inactive.
            string state = entry.Ignored ? "ignored"
                : online.Contains(entry.Id) ? "online"
                : Counts(entry, online) ? "counted" : "inactive";
            // Cleared stages are listed in chain order, and keys that are not in the chain are
            // left out.
            string cleared = string.Join(", ",
                Chain.Stages.Where(s => entry.Cleared.Contains(s.Key)).Select(s => s.Name));
            sb.Append("  ").Append(entry.Name).Append(" (").Append(entry.Id).Append(") ")
              .Append(state).Append(", last seen ").Append(entry.LastSeen)
              .Append(", cleared: ").Append(cleared.Length > 0 ? cleared : "none")
              .Append('\n');
        }

        // The trailing newline from the last player line is removed.
        return sb.ToString().TrimEnd('\n');
    }
}
