// Stand-in for the Jotunn library: clones and queues prefabs and pieces, registers them when a world scene starts,
// and synchronizes configs. Its network part is replaced by a file: a server writes what it sends joining clients,
// and a joining client reads it. Written from what src/ and the game stand-in call, not from Jotunn itself.
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Ignores both levels, and Synchronize applies EveryoneMustHaveMod with Patch strictness
        /// to any plug-in carrying the attribute. Jotunn goes by the levels given.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
        public bool IsAdvanced;
        public bool Browsable;
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPrefab
    {
        /// <summary>
        /// Ignores fixReference. Jotunn resolves the prefab's mock references when it is true.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;

        public GameObject Prefab { get; }
    }

    public sealed class CustomPiece
    {
        /// <summary>Clones the vanilla prefab baseName under name; both stay null when there is none.</summary>
        public CustomPiece(string name, string baseName, string pieceTable)
        {
            PieceTable = pieceTable;
            if (Game.Prefabs.TryGetValue(baseName, out GameObject vanilla))
            {
                PiecePrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, vanilla);
                Piece = PiecePrefab.GetComponent<Piece>();
            }
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        internal readonly List<CustomPrefab> queued = [];

        public static PrefabManager Instance { get; private set; } = new();

        /// <summary>Raised each time the main menu has the vanilla prefabs.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal static void Reset()
        {
            Instance = new();
            OnVanillaPrefabsAvailable = null;
        }

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = UnityEngine.Object.Instantiate(baseObject);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab) => queued.Add(customPrefab);

        public void RegisterToZNetScene(GameObject gameObject)
        {
            if (!ZNetScene.instance.m_prefabs.Contains(gameObject))
            {
                ZNetScene.instance.m_prefabs.Add(gameObject);
            }
        }
    }

    public sealed class PieceManager
    {
        private readonly List<CustomPiece> queued = [];

        public static PieceManager Instance { get; private set; } = new();

        internal static void Reset() => Instance = new();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (queued.Any(piece => piece.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                return false;
            }
            queued.Add(customPiece);
            return true;
        }

        public PieceTable GetPieceTable(string name) =>
            Game.Prefabs.GetValueOrDefault($"_{name}PieceTable")?.GetComponent<PieceTable>();

        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable)
        {
            List<GameObject> pieces = GetPieceTable(pieceTable).m_pieces;
            if (!pieces.Contains(prefab))
            {
                pieces.Add(prefab);
            }
        }

        /// <summary>Registers the queued prefabs and pieces into a world scene that starts, and the pieces into their table.</summary>
        internal void RegisterQueued()
        {
            PrefabManager.Instance.queued.ForEach(prefab => PrefabManager.Instance.RegisterToZNetScene(prefab.Prefab));
            foreach (CustomPiece piece in queued)
            {
                PrefabManager.Instance.RegisterToZNetScene(piece.PiecePrefab);
                RegisterPieceInPieceTable(piece.PiecePrefab, piece.PieceTable);
            }
        }
    }

    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; internal set; }
    }

    public sealed class SynchronizationManager
    {
        private readonly List<ConfigFile> configs = [];
        private bool synchronized;

        public static SynchronizationManager Instance { get; private set; } = new();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        internal static void Reset()
        {
            Instance = new();
            OnConfigurationSynchronized = null;
        }

        /// <summary>
        /// Only files given here are written and applied, and every entry in them alike. Jotunn
        /// also syncs each plug-in's own config, and only the entries marked IsAdminOnly.
        /// </summary>
        public void RegisterCustomConfig(ConfigFile config) => configs.Add(config);

        /// <summary>Writes, one line each, the loaded plug-ins that ask for network compatibility and the recorded config values.</summary>
        internal void Write(string path) => File.WriteAllLines(path, [
            .. CompatiblePlugins().Select(plugin => $"plugin\t{plugin.Key}\t{plugin.Value}"),
            .. configs.SelectMany(config => config.entries.Select(entry =>
                $"config\t{Path.GetFileName(config.ConfigFilePath)}\t{entry.Section}\t{entry.Key}\t{entry.SerializedValue}"))]);

        internal void Connect() => synchronized = false;

        /// <summary>Reads what the server sent; returns why the connection is refused, else applies it and returns null.</summary>
        internal string Synchronize(string path)
        {
            string[][] lines = [.. File.ReadAllLines(path).Select(line => line.Split('\t'))];
            Dictionary<string, Version> server = lines.Where(line => line[0] == "plugin").ToDictionary(line => line[1], line => new Version(line[2]));
            Dictionary<string, Version> client = CompatiblePlugins();
            foreach (string guid in server.Keys.Union(client.Keys))
            {
                Version serverVersion = server.GetValueOrDefault(guid), clientVersion = client.GetValueOrDefault(guid);
                // EveryoneMustHaveMod with VersionStrictness.Patch: both sides have it, with equal major, minor and patch.
                if (serverVersion is null || clientVersion is null || serverVersion.Major != clientVersion.Major ||
                    serverVersion.Minor != clientVersion.Minor || serverVersion.Build != clientVersion.Build)
                {
                    return $"Disconnected: mod {guid} must match, server has {serverVersion?.ToString() ?? "none"}, client has {clientVersion?.ToString() ?? "none"}.";
                }
            }

            foreach (string[] line in lines.Where(line => line[0] == "config"))
            {
                configs.Find(config => Path.GetFileName(config.ConfigFilePath) == line[1])?[line[2], line[3]].SerializedValue = line[4];
            }
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs { InitialSynchronization = !synchronized });
            synchronized = true;
            return null;
        }

        private static Dictionary<string, Version> CompatiblePlugins() => Chainloader.Plugins
            .Where(plugin => plugin.GetType().IsDefined(typeof(NetworkCompatibilityAttribute)))
            .ToDictionary(plugin => plugin.Info.GUID, plugin => plugin.Info.Version);
    }
}
