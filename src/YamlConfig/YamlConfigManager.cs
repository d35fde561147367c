/*
 * Loads, validates, applies, synchronises and watches YAML configuration sources. Sources must be
 * registered before LoadAll. Loading a source finds its files in the search paths (writing a
 * default file if none exist), parses them into one document and stores the document and texts on
 * the source. When ConfigSync is given, it also publishes them as a flat path/text list through
 * the source's synced value, then starts file watchers. Changes from disk or from an editor go
 * through SetLocalFiles. With a synced value they are assigned to it and handled in
 * OnSyncedValueChanged; otherwise they are parsed and applied directly. Static Harmony postfixes,
 * installed once and shared by all managers, trigger loading at startup and applying on the first
 * spawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using YamlDotNet.Core;

namespace YamlConfig;

/// <summary>
/// The manager for YAML configurations.
/// </summary>
public sealed class YamlConfigManager
{
    /// <summary>
    /// Callback executed when a YAML configuration has been applied either for the first time or after it was changed.
    /// </summary>
    public event Action<YamlConfigSource>? Applied;

    /// <summary>
    /// Function which determines whether the configuration is applied when it changes.
    /// </summary>
    public Func<bool> CanApply { get; set; } = () => true;

    private readonly List<YamlConfigSource> sources = new();
    private readonly List<FileSystemWatcher> watchers = new();
    private readonly string modName;
    private readonly ManualLogSource log;
    private readonly List<string> searchPaths;
    /// <summary>
    /// Null means no synchronisation: sources get no FileData, IsSourceOfTruth is true and IsLocked
    /// is false.
    /// </summary>
    private readonly ConfigSync? configSync;
    /// <summary>
    /// Set once by LoadAll; afterwards Register throws and LoadAll returns at once.
    /// </summary>
    private bool loaded = false;

    /// <summary>
    /// Whether changes from configuration file changes or synced file updates should be saved back to the local configuration files.
    /// </summary>
    public bool SkipSavingOfValueChange { get; set; }

    public YamlConfigManager(string modName, ManualLogSource log, IEnumerable<string> searchPaths, ConfigSync? configSync)
    {
        this.modName = modName;
        this.log = log;
        // Copied once. The order matters: FindFiles lists results in this order, and default files
        // are written only into the first entry.
        this.searchPaths = searchPaths.ToList();
        this.configSync = configSync;
    }

    /// <summary>
    /// Registers a YAML configuration.
    /// </summary>
    /// <param name="source">The YAML configuration to be registered</param>
    /// <returns>The registered source, <paramref name="source"/>.</returns>
    public YamlConfigSource Register(YamlConfigSource source)
    {
        if (loaded)
        {
            throw new InvalidOperationException("Register sources before LoadAll");
        }
        if (configSync != null)
        {
            // Each source gets a synced value keyed by its Identifier, starting as an empty list;
            // Load fills it with the file pairs.
            source.FileData = new CustomSyncedValue<List<string>>(configSync, source.Identifier, new List<string>());
        }

        sources.Add(source);
        return source;
    }

    /// <summary>
    /// Rebuilds a dictionary from a flat list of alternating path and text: [a.yml, x: 1, b.yml, y:
    /// 2] gives two entries. An odd trailing element is dropped because i + 1 must be in range, and
    /// a repeated path keeps its last text.
    /// </summary>
    public static Dictionary<string, string> PairsToDictionary(List<string> pairs)
    {
        Dictionary<string, string> d = new Dictionary<string, string>();
        for (int i = 0; i + 1 < pairs.Count; i += 2)
        {
            d[pairs[i]] = pairs[i + 1];
        }
        return d;
    }

    /// <summary>
    /// Inverse of PairsToDictionary, flattening each entry into its path followed by its text.
    /// </summary>
    public static List<string> DictionaryToPairs(IReadOnlyDictionary<string, string> files) => files.SelectMany(kv => new[] { kv.Key, kv.Value }).ToList();

    /// <summary>
    /// Loads all registered YAML sources from disk and registers file watchers for them.
    /// </summary>
    public void LoadAll()
    {
        if (loaded)
        {
            return;
        }
        // Set before the loop, so no second run happens. A source that throws is logged and
        // skipped without stopping the rest.
        loaded = true;

        foreach (YamlConfigSource source in sources)
        {
            try
            {
                Load(source);
            }
            catch (Exception e)
            {
                log.LogError($"Failed to initialize {source.FilePattern}: {e}");
            }
        }
    }

    /// <summary>
    /// Applies all sources for which Load has already run.
    /// YamlConfigManager.PatchValheimHooks calls this automatically on respawn.
    /// </summary>
    public void ApplyAll()
    {
        foreach (YamlConfigSource source in sources)
        {
            if (source.Document != null)
            {
                // Sources without a document are skipped, meaning nothing was loaded or received
                // for them yet.
                ApplySource(source);
            }
        }
    }

    private void ApplySource(YamlConfigSource source)
    {
        try
        {
            // A throwing apply callback is logged, and Applied is not raised for that source.
            source.Apply(source.Document!);
            Applied?.Invoke(source);
        }
        catch (Exception e)
        {
            log.LogError($"Applying {source.FilePattern} failed: {e}");
        }
    }

    /// <summary>
    /// Only existing directories are searched, at their top level. The file named exactly
    /// DefaultFileName sorts first, because false orders before true, and the rest follow by file
    /// name. For Locations*.yml that gives Locations.yml, then Locations_a.yml, then
    /// Locations_b.yml.
    /// </summary>
    private List<string> FindFiles(YamlConfigSource source) => searchPaths.Where(Directory.Exists).SelectMany(path => Directory.GetFiles(path, source.FilePattern))
        .OrderBy(p => Path.GetFileName(p) != source.DefaultFileName).ThenBy(Path.GetFileName).ToList();

    public bool TryParse(YamlConfigSource source, IReadOnlyDictionary<string, string> files, out YamlDocument document, string contextDescription = "the")
    {
        // All files are parsed into one document in order, so later files add to what earlier ones
        // produced. Warnings and errors are logged and cleared after each file so every message
        // names the right file. The result is false if any file had errors or invalid syntax, yet
        // document still holds whatever did parse.
        document = source.CreateDocument();
        bool parsed = true;

        foreach (KeyValuePair<string, string> pair in files)
        {
            try
            {
                document.Parse(YamlDocument.ParseYaml(pair.Value));

                if (document.configWarnings.Count > 0)
                {
                    log.LogWarning($"{modName}: warnings in {contextDescription} {Path.GetFileName(pair.Key)} ({pair.Key}):\n{string.Join("\n", document.configWarnings)}");
                    document.configWarnings.Clear();
                }
                if (document.configErrors.Count > 0)
                {
                    log.LogError($"{modName}: errors in {contextDescription} {Path.GetFileName(pair.Key)} ({pair.Key}). Please review the syntax of your file:\n{string.Join("\n", document.configErrors)}");
                    document.configErrors.Clear();
                    parsed = false;
                }
            }
            catch (YamlException e)
            {
                log.LogError($"{modName}: {pair.Key} is not valid YAML, parsing failed:\n{e.Message}{(e.InnerException != null ? ": " + e.InnerException.Message : "")}");
                parsed = false;
            }
        }

        return parsed;
    }

    public void PatchValheimHooks(Harmony harmony, int applyPriority = Priority.Normal)
    {
        // Every calling manager joins the static list, but the patches are installed only once per
        // process and serve all listed managers. The applyPriority of that first call sets the
        // respawn postfix priority.
        hookedManagers.Add(this);
        if (hooksInstalled)
        {
            return;
        }
        hooksInstalled = true;

        harmony.Patch(
            original: AccessTools.Method(typeof(FejdStartup), "Start"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(YamlConfigManager), nameof(OnFejdStartup)))
        );
        harmony.Patch(
            original: AccessTools.Method(typeof(ZNet), "Awake"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(YamlConfigManager), nameof(OnZNetAwake)))
        );
        harmony.Patch(
            original: AccessTools.Method(typeof(Game), "RequestRespawn"),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(YamlConfigManager), nameof(OnRequestRespawn))) { priority = applyPriority }
        );
    }

    private static readonly List<YamlConfigManager> hookedManagers = new List<YamlConfigManager>();
    private static bool hooksInstalled;
    /// <summary>
    /// Resolved by reflection once; it is null when Game has no such field.
    /// </summary>
    private static readonly FieldInfo? firstSpawnField = AccessTools.Field(typeof(Game), "m_firstSpawn");

    private static void OnFejdStartup()
    {
        foreach (YamlConfigManager manager in hookedManagers)
        {
            manager.LoadAll();
        }
    }

    private static void OnZNetAwake(ZNet __instance)
    {
        // Only dedicated servers load here; other instances rely on the FejdStartup hook.
        if (!__instance.IsDedicated() || !__instance.IsServer())
        {
            return;
        }
        foreach (YamlConfigManager manager in hookedManagers)
        {
            manager.LoadAll();
        }
    }

    private static void OnRequestRespawn(Game __instance)
    {
        // Applies on the first spawn (entering the world) and skips later respawns, as reported by
        // the game's private m_firstSpawn field. If the field is missing, it always applies.
        if (firstSpawnField?.GetValue(__instance) is bool and false)
        {
            return;
        }
        foreach (YamlConfigManager manager in hookedManagers)
        {
            manager.ApplyAll();
        }
    }

    private void Load(YamlConfigSource source)
    {
        List<string> filePaths = FindFiles(source);
        // A default file written on the first run is loaded at once.
        if (filePaths.Count == 0 && WriteDefaultFile(source))
        {
            filePaths = FindFiles(source);
        }
        if (filePaths.Count > 0)
        {
            var files = filePaths.ToDictionary(p => p, File.ReadAllText);
            // Even when some files fail, the partly parsed document and every file text are kept
            // and published.
            if (!TryParse(source, files, out YamlDocument document))
            {
                log.LogWarning($"{modName}: parts of {source.FilePattern} were ignored because of the errors above.");
            }
            source.Document = document;
            source.Files = files;

            if (source.FileData != null)
            {
                source.FileData.Value = DictionaryToPairs(files);
            }
        }
        else if (source.IsEnabled())
        {
            log.LogWarning($"{modName}: {source.FilePattern} is enabled, but no such file was found in {string.Join(" or ", searchPaths)}.");
        }

        // The handler is attached even when no files were found, so data later received through
        // sync is still parsed and applied.
        if (source.FileData != null)
        {
            source.FileData.ValueChanged += () => OnSyncedValueChanged(source);
        }

        foreach (string searchPath in searchPaths.Where(Directory.Exists))
        {
            // One watcher per existing search path. Changed, Created and Renamed all lead to
            // OnFileChanged, and the events are marshalled through BepInEx's synchronizing object
            // rather than run on the watcher's thread.
            var watcher = new FileSystemWatcher(searchPath, source.FilePattern);
            watcher.Changed += (_, args) => OnFileChanged(source, args);
            watcher.Created += (_, args) => OnFileChanged(source, args);
            watcher.Renamed += (_, args) => OnFileChanged(source, args);
            watcher.IncludeSubdirectories = true;
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.EnableRaisingEvents = true;
            watchers.Add(watcher);
        }
    }

    private bool WriteDefaultFile(YamlConfigSource source)
    {
        // Writes only into the first search path, and only when DefaultFileContent is set, returns
        // non-null bytes and the target does not exist yet. Any exception is logged as a warning
        // and counts as not written.
        if (source.DefaultFileContent == null || searchPaths.Count == 0)
        {
            return false;
        }
        try
        {
            string target = Path.Combine(searchPaths[0], source.DefaultFileName);
            if (!File.Exists(target))
            {
                byte[] data = source.DefaultFileContent();
                if (data != null)
                {
                    File.WriteAllBytes(target, data);
                    log.LogInfo($"{modName}: first run, wrote the example {source.DefaultFileName} to {searchPaths[0]}");
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            log.LogWarning($"{modName}: could not write example {source.DefaultFileName}: {e.Message}");
        }
        return false;
    }

    private void OnSyncedValueChanged(YamlConfigSource source)
    {
        // Received data is validated first. On failure the previous Document and Files stay, and
        // the received texts are logged for inspection.
        var files = PairsToDictionary(source.FileData!.Value);
        if (!TryParse(source, files, out YamlDocument document, "received"))
        {
            log.LogWarning($"{modName}: ignoring the changed {source.FilePattern} data, keeping the previous configuration. Contents follow for inspection.");
            foreach (KeyValuePair<string, string> pair in files)
            {
                log.LogWarning($"Contents of {pair.Key}:");
                log.LogInfo(pair.Value);
            }
            return;
        }

        // Applying depends on CanApply. Writing back to disk happens only on the source of truth
        // and only when skipping is off; SetLocalFiles turns skipping on for saveToDisk false.
        source.Document = document;
        source.Files = files;
        if (CanApply())
        {
            ApplySource(source);
        }

        if (!SkipSavingOfValueChange && IsSourceOfTruth)
        {
            WriteBack(files);
        }
    }

    private void WriteBack(IReadOnlyDictionary<string, string> files)
    {
        foreach (KeyValuePair<string, string> pair in files)
        {
            try
            {
                // Each text goes to path.temp first and then replaces, or is moved onto, the
                // target, so the target is not left half written. An IOException is caught per
                // file, so the other files are still written.
                string tempFileName = pair.Key + ".temp";
                File.WriteAllText(tempFileName, pair.Value);
                if (File.Exists(pair.Key))
                {
                    File.Replace(tempFileName, pair.Key, null);
                }
                else
                {
                    File.Move(tempFileName, pair.Key);
                }
            }
            catch (IOException e)
            {
                log.LogError($"{modName}: failed writing config back to {pair.Key}: {e.Message}");
            }
        }
    }

    private void OnFileChanged(YamlConfigSource source, FileSystemEventArgs args)
    {
        // Accepts only names starting with the pattern's text before its first '*', ignoring case:
        // Locations*.yml gives the prefix Locations.
        if (!Path.GetFileName(args.Name).StartsWith(Regex.Replace(source.FilePattern, @"\*.*", ""), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        List<string> filePaths = FindFiles(source);
        if (filePaths.Count == 0)
        {
            return;
        }

        Dictionary<string, string> files;
        try
        {
            // An IOException while reading, for instance from a file still held by its writer,
            // just drops this event.
            files = filePaths.ToDictionary(p => p, File.ReadAllText);
        }
        catch (IOException)
        {
            return;
        }
        // Parsed here only to validate, since SetLocalFiles parses again. saveToDisk is false
        // because the text already comes from disk.
        if (!TryParse(source, files, out YamlDocument _))
        {
            log.LogWarning($"{modName}: ignoring the changed {source.FilePattern}, keeping the previously loaded configuration.");
            return;
        }

        SetLocalFiles(source, files, false);
        log.LogInfo($"{modName}: reloaded {source.FilePattern}{(IsSourceOfTruth ? "" : ", but did not apply it because the server's configuration is active.")}");
    }

    /// <summary>
    /// Replaces the local files of a source (coming from an editor for example) and optionally writes them to disk.
    /// </summary>
    public void SetLocalFiles(YamlConfigSource source, IReadOnlyDictionary<string, string> files, bool saveToDisk)
    {
        // SkipSavingOfValueChange follows !saveToDisk while the assignment runs and is restored in
        // finally. A ValueChanged handled during AssignLocalValue therefore writes back only when
        // saving was asked for. Without a synced value, the files are parsed, applied and saved
        // here, and invalid input is left with only TryParse's log.
        bool wasSkipSaving = SkipSavingOfValueChange;
        SkipSavingOfValueChange = !saveToDisk;
        try
        {
            if (source.FileData != null)
            {
                source.FileData.AssignLocalValue(DictionaryToPairs(files));
            }
            else if (TryParse(source, files, out YamlDocument document))
            {
                source.Document = document;
                source.Files = files;
                if (CanApply())
                {
                    ApplySource(source);
                }
                if (saveToDisk)
                {
                    WriteBack(files);
                }
            }
        }
        finally
        {
            SkipSavingOfValueChange = wasSkipSaving;
        }
    }

    public IReadOnlyList<YamlConfigSource> Sources => sources;
    public bool IsSourceOfTruth => configSync?.IsSourceOfTruth ?? true;
    public bool IsLocked => configSync?.IsLocked ?? false;
}
