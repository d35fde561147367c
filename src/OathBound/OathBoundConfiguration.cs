/*
 * Declares and binds the five Progress settings that the rest of the plug-in reads through these
 * static fields. The fields stay null until Bind runs in the plug-in's Awake, so nothing may read
 * them earlier.
 */
using BepInEx.Configuration;

namespace OathBound;

public static class OathBoundConfiguration
{
    /// <summary>
    /// CatchUp is the default for LateJoiners.
    /// </summary>
    public enum LateJoinMode
    {
        CatchUp,
        EarnThemselves,
    }

    public static ConfigEntry<LateJoinMode> LateJoiners = null!;
    public static ConfigEntry<float> CreditRadius = null!;
    public static ConfigEntry<bool> CreditEveryoneOnline = null!;
    public static ConfigEntry<bool> CountOnlyOnline = null!;
    public static ConfigEntry<int> InactiveDays = null!;

    public static void Bind(ConfigFile config)
    {
        LateJoiners = config.Bind("Progress", "LateJoiners", LateJoinMode.CatchUp,
            "CatchUp: a player new to the world is credited with the stages the world has already defeated. EarnThemselves: they must defeat them too.");
        // Measured in metres; the default 0 turns radius credit off.
        CreditRadius = config.Bind("Progress", "CreditRadius", 0f,
            "Online players within this many metres of a boss when it dies are credited with its stage; 0 is off.");
        CreditEveryoneOnline = config.Bind("Progress", "CreditEveryoneOnline", false,
            "Everyone online when a boss dies is credited with its stage.");
        CountOnlyOnline = config.Bind("Progress", "CountOnlyOnline", false,
            "Only players who are online hold back the next boss.");
        // Counted in days; the default 0 never drops anyone.
        InactiveDays = config.Bind("Progress", "InactiveDays", 0,
            "A player not seen for more than this many days holds back nobody; 0 is never.");
    }
}
