/*
 * Drives the oathbound command through the harness: any player may read the status, roster changes
 * need the admin list or the server console, bad arguments are answered with usage or lookup
 * messages, and a refused change leaves the world's roster file exactly as it was. Each test
 * starts its own world name, so each roster file begins empty.
 */
using Xunit;

namespace OathBound.Tests;

public class CommandTests : PluginTest
{
    [Fact]
    public void AnyPlayerSeesTheStatus()
    {
        string status = Harness.Run("server c1", "join 2 Ann", "as 2 oathbound", "as 2 oathbound status");
        // Splitting on the whole status block and subtracting one counts how often it appears; two
        // means the bare "oathbound" and "oathbound status" print the same block.
        Assert.Equal(2, status.Split("OathBound status\n  Eikthyr: open\n  Elder: waiting for Ann\n").Length - 1);
        Assert.Matches(@"  Ann \(2\) online, last seen \d{4}-\d\d-\d\d \d\d:\d\d, cleared: none", status);
    }

    [Fact]
    public void AnAdminChangesTheRoster()
    {
        Harness.Run("server c2", "join 2 Ann", "admin Ann");
        // The player is given as "ann" and the stage by its name, so names are matched without
        // regard to case.
        Assert.Contains("Ann: Eikthyr granted.", Harness.Run("as 2 oathbound grant ann Eikthyr"));
        Assert.Contains("Cleared:\n  - defeated_eikthyr\n", Harness.Roster("c2"));
        // The fourth entry for gd_king is empty once Ann holds Eikthyr and becomes "Ann" again
        // after the revoke below.
        Assert.Equal("", ProgressState.Find("gd_king")![3]);
        // Here the stage is named by its key in capitals, so a stage can be found by key as well
        // as by name.
        Assert.Contains("Ann: Eikthyr revoked.", Harness.Run("console oathbound revoke Ann DEFEATED_EIKTHYR"));
        Assert.Equal("Ann", ProgressState.Find("gd_king")![3]);
        Assert.Contains("Ann is now ignored.", Harness.Run("console oathbound ignore Ann"));
        Assert.Contains("Ignored: true", Harness.Roster("c2"));
        Assert.Contains("Ann is counted again.", Harness.Run("console oathbound unignore Ann"));
        Assert.Contains("Ann removed from the roster.", Harness.Run("console oathbound forget Ann"));
        Assert.DoesNotContain("Ann", Harness.Roster("c2"));
    }

    [Fact]
    public void MistakesAreAnswered()
    {
        Harness.Run("server c3", "join 2 Ann");
        // Each of the five wrong lines prints one message in order, each ending in a newline; the
        // closing quotes' indentation is stripped from every line of the raw string.
        Assert.Equal("""
            Usage: oathbound grant <player> <stage>
            Usage: oathbound forget <player>
            No player 'Zed' in the roster.
            No stage 'Nowhere' in the chain.
            Usage: oathbound status | grant <player> <stage> | revoke <player> <stage> | ignore <player> | unignore <player> | forget <player>

            """, Harness.Run("console oathbound grant Ann", "console oathbound forget",
            "console oathbound ignore Zed", "console oathbound revoke Ann Nowhere", "console oathbound frob"));
    }

    [Fact]
    public void APlayerNotOnTheAdminListIsRefused()
    {
        Harness.Run("server c4", "join 2 Ann");
        string before = Harness.Roster("c4");
        // No "admin Ann" line ran in this world, so Ann is not on the admin list.
        Assert.Contains("OathBound: only admins can change the roster.", Harness.Run("as 2 oathbound ignore Ann"));
        Assert.Equal(before, Harness.Roster("c4"));
    }
}
