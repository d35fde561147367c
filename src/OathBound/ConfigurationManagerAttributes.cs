using System;
using BepInEx.Configuration;

namespace OathBound;

/// <summary>Read by the settings window by its name: an entry tagged with a CustomDrawer is drawn by it.</summary>
internal sealed class ConfigurationManagerAttributes
{
    public Action<ConfigEntryBase>? CustomDrawer;
}
