/*
 * Exercises the chain editor through the harness's edit line, which names a temporary file holding
 * the text and an optional button. With no button the text is checked, saved to
 * OathBound.Chain.yml and applied; "Apply without Saving" changes the live chain only; "Discard
 * and Close" changes neither. Tests that change the chain restore the seven default stages in a
 * finally block, because later tests expect them.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace OathBound.Tests;

public class EditorTests : PluginTest
{
    /// <summary>
    /// Counting this message tells how many times the edited text passed validation.
    /// </summary>
    private const string Valid = "Configuration syntax is valid.";

    /// <summary>The `edit` line of a file holding this text.</summary>
    private static string Edit(string text, string button = "")
    {
        // A new temporary file per call, so no edit reads an earlier one; an empty button leaves
        // only a trailing space.
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return $"edit {path} {button}";
    }

    [Fact]
    public void SaveAndApplyWritesTheFileAppliesItAndCloses()
    {
        Harness.Run("host e1 1 Host");
        try
        {
            // One match: the text was checked once before being saved and applied.
            Assert.Single(Regex.Matches(Harness.Run(Edit(Harness.TwoStages)), Valid));
            Assert.Equal(Harness.TwoStages, File.ReadAllText(Harness.ChainFile));
            Assert.Contains("[Host sees] Bonemass is locked: Host must first defeat Eikthyr.", Harness.Run("summon Bonemass defeated_bonemass"));
        }
        finally
        {
            Harness.RestoreChain("Host");
        }
    }

    [Fact]
    public void ErrorsAreShownAndNothingIsSaved()
    {
        string output = Harness.Run("host e2 1 Host", Edit("Eikthyr:\n  boss: Eikthyr\n"), Edit("Eikthyr: ["));
        Assert.Contains("There are errors in OathBound.Chain.yml:\nEikthyr needs both key: and boss:\n", output);
        Assert.Contains("The syntax of OathBound.Chain.yml is invalid:\n", output);
        Assert.Equal(Harness.Default, File.ReadAllText(Harness.ChainFile));
        // Seven stages: neither the missing key nor the broken YAML reached the live chain.
        Assert.Equal(7, Chain.Stages.Count);
        // Closes the editor without saving, so the next test does not begin with it open.
        Harness.Run(Edit("", "Discard and Close"));
    }

    [Fact]
    public void ApplyWithoutSavingLeavesTheFileAndDiscardChangesNothing()
    {
        Harness.Run("host e3 1 Host");
        try
        {
            Harness.Run(Edit(Harness.TwoStages, "Apply without Saving"));
            Assert.Equal(2, Chain.Stages.Count);
            Assert.Equal(Harness.Default, File.ReadAllText(Harness.ChainFile));
            // Discarding after an unsaved apply keeps the two-stage chain rather than loading the
            // one-stage text.
            Harness.Run(Edit("Only:\n  key: k\n  boss: O\n", "Discard and Close"));
            Assert.Equal(2, Chain.Stages.Count);
        }
        finally
        {
            Harness.RestoreChain("Host");
        }
    }

    [Fact]
    public void SavingIsDisabledWhileLockedOnAClient()
    {
        // A non-null ZNet.instance makes the plug-in act as a client, and the lock set here
        // disables saving; the valid text is then reported twice instead of once.
        ZNet.instance = new ZNet();
        OathBound.ConfigSync.IsLocked = true;
        try
        {
            Assert.Equal(2, Regex.Matches(Harness.Run(Edit(Harness.TwoStages)), Valid).Count);
        }
        finally
        {
            ZNet.instance = null;
            Harness.Run(Edit("", "Discard and Close"));
        }
        // The locked edit was discarded, so the default seven stages remain.
        Assert.Equal(7, Chain.Stages.Count);
    }
}
