/*
 * Checks how a boss kill credits players and how the chain gates summoning: credit comes from a
 * hit, from standing within CreditRadius, or from being online when CreditEveryoneOnline is set. A
 * boss whose key is outside the chain credits nobody, a stage spawns only once every counted
 * player has cleared the stage before it, and roster entries stop counting when ignored, inactive
 * beyond InactiveDays, or offline under CountOnlyOnline.
 */
using System.IO;
using Xunit;

namespace OathBound.Tests;

public class ProgressTests : PluginTest
{
    [Fact]
    public void AKilledBossCreditsWhoHitItWhoWasNearAndEveryoneOnline()
    {
        Harness.Run("server p1", "join 2 Ann 0 0", "join 3 Bob 100 100", "join 4 Cid 5 5", "set CreditRadius 10",
            "summon Eikthyr defeated_eikthyr 1 1", "hit Eikthyr Ann");
        // Ann is credited for her hit; with radius 10, Cid at 5 5 is about 5.7 from the boss at 1
        // 1, while Bob at 100 100 is about 140 away and is left out.
        Assert.Contains("Eikthyr defeated. Credited: Ann, Cid.", Harness.Run("kill Eikthyr"));
        // With everyone online credited, only Bob is new, since Ann and Cid already hold Eikthyr;
        // the third kill therefore credits nobody new.
        Assert.Contains("Eikthyr defeated. Credited: Bob.",
            Harness.Run("set CreditEveryoneOnline true", "summon Eikthyr defeated_eikthyr", "kill Eikthyr"));
        Assert.Contains("Eikthyr defeated. Credited: nobody new.", Harness.Run("summon Eikthyr defeated_eikthyr", "kill Eikthyr"));
    }

    [Fact]
    public void ABossOutsideTheChainCreditsNobody()
    {
        string output = Harness.Run("host p2 1 Host", "summon Troll defeated_troll", "hit Troll Host", "kill Troll", "console oathbound");
        Assert.Contains("A boss with key defeated_troll died; it is not in the chain.", output);
        // The kill outside the chain leaves the host with nothing cleared.
        Assert.Contains("cleared: none", output);
    }

    [Fact]
    public void ABossIsSummonedOnlyOnceEveryoneCountedClearedThePreviousStage()
    {
        string refused = Harness.Run("host p3 1 Host", "join 2 Ann", "summon gd_king defeated_gdking");
        // Both counted players lack Eikthyr, so both are named and the summon is refused.
        Assert.Contains("[Host sees] Elder is locked: Host, Ann must first defeat Eikthyr.", refused);
        Assert.DoesNotContain("gd_king spawned", refused);
        Assert.Contains("Eikthyr spawned.", Harness.Run("summon Eikthyr defeated_eikthyr"));
        // Once the kill credits both hitters, the same summon goes through.
        Assert.Contains("gd_king spawned.", Harness.Run("hit Eikthyr Host", "hit Eikthyr Ann", "kill Eikthyr", "summon gd_king defeated_gdking"));
    }

    [Fact]
    public void WhoCounts()
    {
        string recent = Roster.Now;
        Directory.CreateDirectory(Path.Combine(Harness.ConfigPath, "OathBound"));
        // A roster written before the world starts: Old was last seen long ago, Away recently but
        // never joins, Set is ignored; the installed gd_king key leaves Bonemass open even though
        // Elder still waits.
        File.WriteAllText(Path.Combine(Harness.ConfigPath, "OathBound", "p4.yml"), $"""
            InstalledKeys: [defeated_gdking]
            Players:
            - {"{"}Id: 2, Name: Old, LastSeen: '2000-01-01 00:00'{"}"}
            - {"{"}Id: 3, Name: Away, LastSeen: '{recent}'{"}"}
            - {"{"}Id: 4, Name: Set, LastSeen: '{recent}', Ignored: true{"}"}
            """);
        string all = Harness.Run("server p4", "join 5 Eve", "console oathbound");
        Assert.Contains("  Elder: waiting for Old, Away, Eve\n  Bonemass: open\n", all);
        Assert.Contains("  Set (4) ignored", all);
        // Thirty inactive days drop Old, last seen in 2000, but keep Away, seen just now.
        Assert.Contains("  Elder: waiting for Away, Eve\n", Harness.Run("set InactiveDays 30", "console oathbound"));
        Assert.Contains("  Old (2) inactive", Harness.Run("console oathbound"));
        // Counting only online players leaves Eve, the one who joined.
        Assert.Contains("  Elder: waiting for Eve\n", Harness.Run("set CountOnlyOnline true", "console oathbound"));
    }
}
