// Stand-in for ServerSync's ConfigSync: keeps the entries handed to it; on the host this side holds the true values.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
        public readonly ConfigEntry<T> SourceConfig;
        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public class ConfigSync
    {
        readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        public ConfigSync(string name) { Name = name; }
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public bool ModRequired;
        public bool IsLocked { get; set; }
        // The world runs as a host, so this side is the server and its values are the true ones.
        public bool IsSourceOfTruth => true;
        public IReadOnlyList<OwnConfigEntryBase> Entries => _entries;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            foreach (OwnConfigEntryBase e in _entries) if (e.BaseConfig == configEntry) return (SyncedConfigEntry<T>)e;
            var s = new SyncedConfigEntry<T>(configEntry);
            _entries.Add(s);
            return s;
        }
    }
}
