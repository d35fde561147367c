using System;
using System.Collections.Generic;
using System.Globalization;

namespace OathBound;

public sealed class RosterEntry
{
    public long Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Keys (not names) of the stages this player has defeated at least one boss for.</summary>
    public List<string> Cleared { get; set; } = new();

    /// <summary>yyyy-MM-dd HH:mm UTC, the last time the server saw this player.</summary>
    public string LastSeen { get; set; } = "";

    /// <summary>An admin took this player off the hook; they no longer gate anything.</summary>
    public bool Ignored { get; set; }

    /// <summary>
    /// An empty or unparsable value gives DateTime.MinValue, which is treated as the oldest
    /// possible sighting. The text is read as UTC.
    /// </summary>
    public DateTime LastSeenUtc =>
        DateTime.TryParseExact(LastSeen, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime t)
            ? t
            : DateTime.MinValue;
}

public sealed class RosterFile
{
    /// <summary>Stages already defeated when the roster was first created. These never gate anything.</summary>
    public List<string> InstalledKeys { get; set; } = new();

    /// <summary>
    /// One entry per player id. Names are kept for display and for lookups by admin commands.
    /// </summary>
    public List<RosterEntry> Players { get; set; } = new();
}
