/*
 * Wires the plug-in at start-up. Awake first keeps the logger, which the guard and the other
 * classes log through, then binds the settings, registers the synced progress state and loads
 * chain files through the YAML manager, whose every load republishes progress. It adds a settings
 * entry whose drawer shows the editor's open buttons, registers the console command and applies
 * the Harmony patches last. Update and OnGUI hand each frame to the editor.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using YamlConfig;

namespace OathBound;

[BepInPlugin(ModGuid, ModName, ModVersion)]
public class OathBound : BaseUnityPlugin
{
    public const string ModGuid = "oathbound";
    public const string ModName = "OathBound";
    public const string ModVersion = "1.0.0";

    public static ManualLogSource Log = null!;
    public static readonly ConfigSync ConfigSync = new(ModGuid);

    private YamlConfigEditor editor = null!;

    private void Awake()
    {
        Log = Logger;
        OathBoundConfiguration.Bind(Config);
        ProgressState.Register(ConfigSync);

        YamlConfigManager manager = new(ModName, Log, [Paths.ConfigPath], ConfigSync);
        // Each loaded or changed chain file matching this pattern calls ProgressServer.Publish.
        Chain.Source = manager.Register(new YamlConfigSource("OathBound.Chain*.yml", "OathBound.Chain",
            () => new ChainDocument(), _ => ProgressServer.Publish())
        {
            DefaultFileContent = () =>
            {
                using MemoryStream content = new();
                // Missing chain files are created from the chain embedded in the plug-in's
                // assembly.
                typeof(OathBound).Assembly.GetManifestResourceStream("OathBound.Chain.yml")!.CopyTo(content);
                return content.ToArray();
            },
        });

        Harmony harmony = new(ModGuid);
        manager.PatchValheimHooks(harmony);

        editor = new YamlConfigEditor(manager, ModName + " chain");
        Config.Bind("Chain", "Edit", "", new ConfigDescription("Opens a chain file in the editor.", null,
            new ConfigurationManagerAttributes { CustomDrawer = _ => editor.DrawOpenButtons() }));

        Commands.Register();
        harmony.PatchAll(typeof(OathBound).Assembly);
        Log.LogInfo($"{ModName} {ModVersion} loaded.");
    }

    private void Update() => editor.Update();

    private void OnGUI() => editor.OnGUI();
}
