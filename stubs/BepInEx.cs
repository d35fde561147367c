// Stand-in for the BepInEx loader's API that the plug-in uses: the plug-in base class and attribute,
// an in-memory settings file, a logger that writes one line to standard output, the config folder
// (set by the host) and the main thread's synchronizing object.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here; the BepInEx attribute keeps both.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()!.Name);

        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "";
    }

    public static class ThreadingHelper
    {
        /// <summary>Runs calls from other threads (file watchers) on the main thread: the host holds this object's lock while it runs a frame.</summary>
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

        private sealed class MainThread : ISynchronizeInvoke
        {
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object?[]? args)
            {
                lock (this)
                {
                    method.DynamicInvoke(args);
                }
                return Task.CompletedTask;
            }

            public object? EndInvoke(IAsyncResult result) => null;
            public object? Invoke(Delegate method, object?[]? args) => EndInvoke(BeginInvoke(method, args));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        public List<ConfigEntryBase> Entries { get; } = new();

        /// <summary>
        /// Ignores the section and keeps entries in memory with no check for a key already bound,
        /// unlike BepInEx, whose ConfigFile keys each entry by section and key and saves it to the
        /// settings file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = new(key, defaultValue, description);
            Entries.Add(entry);
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The description text and acceptable values are dropped; only the tags are kept.
        /// </summary>
        public ConfigDescription(string description, object? acceptableValues = null, params object[] tags) => Tags = tags;

        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase(string key, ConfigDescription description)
    {
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;
        public abstract Type SettingType { get; }
        public abstract object? BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T>(string key, T value, ConfigDescription description) : ConfigEntryBase(key, description)
    {
        public T Value { get; set; } = value;
        public override Type SettingType => typeof(T);
        public override object? BoxedValue { get => Value; set => Value = (T)value!; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}
