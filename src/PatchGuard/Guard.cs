using System;

namespace PatchGuard;

/// <summary>Keeps a failing handler from reaching the game: its exception is logged with a label and goes no further.</summary>
public static class Guard
{
    public static void Run(string label, Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            OathBound.OathBound.Log.LogError($"{label} failed: {e}");
        }
    }
}
