/*
 * Checks the per-world roster file under OathBound: it is created when a world is first seen, with
 * any keys already set recorded as installed so they never gate; players are added on join and
 * keyed by id; late joiners catch up only in CatchUp mode; a leave stamps LastSeen; and a hand
 * edit is read again through the file watcher. Each world keeps its own file and it is loaded
 * again on return.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace OathBound.Tests;

public class RosterTests : PluginTest
{
    [Fact]
    public void FirstSightCreatesTheRosterAndKeysAlreadySetNeverGate()
    {
        // Ann joins after the key is set and, under EarnThemselves, does not get it, so Elder is
        // open only because the key is installed.
        string output = Harness.Run("set LateJoiners EarnThemselves", "server r1", "key defeated_eikthyr", "join 2 Ann", "console oathbound");
        Assert.Contains("Created roster " + Path.Combine(Harness.ConfigPath, "OathBound", "r1.yml") + ", already defeated: defeated_eikthyr", output);
        Assert.Contains("  Elder: open\n  Bonemass: waiting for Ann\n", output);
        Assert.StartsWith("InstalledKeys:\n- defeated_eikthyr\n", Harness.Roster("r1"));
    }

    [Fact]
    public void AJoiningPlayerIsAddedAndASecondJoinUnderANewNameRenames()
    {
        Harness.Run("server r2", "join 2 Ann", "leave 2", "join 2 Anna");
        // One entry remains, under id 2 with the newer name, because the second join with the same
        // id renames rather than adds.
        Assert.Matches(@"^InstalledKeys: \[\]\nPlayers:\n- Id: 2\n  Name: Anna\n  Cleared: \[\]\n  LastSeen: \d{4}-\d\d-\d\d \d\d:\d\d\n  Ignored: false\n$",
            Harness.Roster("r2"));
    }

    [Fact]
    public void LateJoinersCatchUpOnlyInThatMode()
    {
        // Cid joins after the key is set and catches up; Dee joins after the switch to
        // EarnThemselves and gets nothing.
        string output = Harness.Run("server r3", "join 2 Ann", "key defeated_eikthyr", "join 3 Cid",
            "set LateJoiners EarnThemselves", "join 4 Dee", "console oathbound");
        Assert.Contains("Cid joined and caught up with the group: defeated_eikthyr", output);
        Assert.DoesNotContain("Dee joined", output);
        Assert.Contains(", cleared: Eikthyr\n  Dee (4) online", output);
        Assert.EndsWith(", cleared: none\n", output);
    }

    [Fact]
    public void ALeavingPlayerIsLastSeenNow()
    {
        Harness.Run("server r4", "join 2 Ann");
        string file = Path.Combine(Harness.ConfigPath, "OathBound", "r4.yml");
        // The old date is written in and waited for through the watcher, so the check below can
        // see that leaving replaced it.
        string old = Regex.Replace(Harness.Roster("r4"), "LastSeen: .*", "LastSeen: 2000-01-01 00:00");
        Harness.Until(Harness.Write(file, old), "last seen 2000-01-01 00:00", "console oathbound");
        Harness.Run("leave 2");
        // The first ten characters of Roster.Now are the date part, as in the roster's LastSeen
        // format.
        Assert.Contains("LastSeen: " + Roster.Now[..10], Harness.Roster("r4"));
    }

    [Fact]
    public void TheRosterEditedByHandIsReadAgainAndPublished()
    {
        Harness.Run("host r5 1 Host", "join 2 Ann");
        string text = Harness.Roster("r5");
        // Ann joined after Host, so her entry is the last in the file; cutting there and appending
        // the new value flips only her flag.
        int at = text.LastIndexOf("Ignored: false");
        Harness.Until(Harness.Write(Path.Combine(Harness.ConfigPath, "OathBound", "r5.yml"), text[..at] + "Ignored: true\n"),
            "Ann (2) ignored", "console oathbound");
        // With Ann ignored, only Host is still waiting for Eikthyr.
        Assert.Contains("[Host sees] Elder is locked: Host must first defeat Eikthyr.", Harness.Run("summon gd_king defeated_gdking"));
    }

    [Fact]
    public void AnotherWorldHasItsOwnRosterAndTheFirstIsLoadedAgain()
    {
        // Leaving r6 with quit lets r7 start its own roster without Ann, and returning to r6 loads
        // her entry again.
        Harness.Run("host r6 1 Host", "join 2 Ann", "quit");
        Assert.DoesNotContain("Ann", Harness.Run("host r7 1 Host", "console oathbound", "quit"));
        Assert.Contains("  Ann (2) counted", Harness.Run("host r6 1 Host", "console oathbound"));
    }
}
