// Stand-in for the game: the types of it that the plug-in touches, and Game, the steps a player takes (start the
// game, main menu, start or join a world, place a piece, save, quit). Nothing is rendered or sent over a network:
// a world is the text file world.txt in its folder, and what a server sends joining clients is sync.txt beside it.
using System.Runtime.CompilerServices;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

public static class Game
{
    internal static readonly Dictionary<string, GameObject> Prefabs = [];
    internal static string WorldDir { get; private set; }

    /// <summary>Starts the game afresh with its config folder and the plug-ins given, and shows the main menu.</summary>
    public static void Start(string configPath, params Type[] plugins)
    {
        Chainloader.Unload();
        LeaveWorld();
        Prefabs.Clear();
        PrefabManager.Reset();
        PieceManager.Reset();
        SynchronizationManager.Reset();
        Paths.ConfigPath = configPath;
        Array.ForEach(plugins, Chainloader.Load);
        MainMenu();
    }

    /// <summary>Leaves any world and shows the main menu, which has the vanilla prefabs.</summary>
    public static void MainMenu()
    {
        LeaveWorld();
        if (Prefabs.Count == 0)
        {
            CreateVanillaPrefabs();
        }
        PrefabManager.VanillaPrefabsAvailable();
    }

    /// <summary>Starts the world in dir as a server; false when its file can't be read.</summary>
    public static bool StartServer(string dir) => StartWorld(dir, true).Load();

    /// <summary>Joins the server whose files are in serverDir; returns why the connection was refused, else null.</summary>
    public static string Join(string serverDir)
    {
        StartWorld(serverDir, false);
        SynchronizationManager.Instance.Connect();
        string refused = Synchronize(serverDir);
        if (refused is not null)
        {
            LeaveWorld();
        }
        return refused;
    }

    /// <summary>Receives the server's configs again on the connection.</summary>
    public static string Synchronize(string serverDir) =>
        SynchronizationManager.Instance.Synchronize(Path.Combine(serverDir, "sync.txt"));

    /// <summary>Places a piece of the Hammer's table; false when it has no such enabled piece.</summary>
    public static bool Place(string prefabName)
    {
        GameObject prefab = Prefabs["_HammerPieceTable"].GetComponent<PieceTable>().m_pieces.Find(piece => piece.name == prefabName);
        if (!prefab || !prefab.GetComponent<Piece>().m_enabled)
        {
            return false;
        }
        ZDOMan.instance.Add(new ZDO(prefabName.GetStableHashCode()));
        return true;
    }

    /// <summary>Saves the world to its file and writes what the server sends joining clients.</summary>
    public static void Save()
    {
        ZDOMan.instance.Save(Path.Combine(WorldDir, "world.txt"));
        SynchronizationManager.Instance.Write(Path.Combine(WorldDir, "sync.txt"));
    }

    /// <summary>Destroys the plug-ins.</summary>
    public static void Quit() => Chainloader.Unload();

    private static ZNet StartWorld(string dir, bool server)
    {
        LeaveWorld();
        WorldDir = dir;
        GameObject world = new("_NetScene");
        world.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs.Values);
        PieceManager.Instance.RegisterQueued();
        ZDOMan.instance = new ZDOMan();
        ZNet net = world.AddComponent<ZNet>();
        net.server = server;
        return net;
    }

    private static void LeaveWorld()
    {
        if (ZNet.instance)
        {
            UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        }
        ZDOMan.instance = null;
    }

    /// <summary>The vanilla hearth at scale 1 has the 4 m x 3 m footprint that the plug-in assumes.</summary>
    private static void CreateVanillaPrefabs()
    {
        GameObject stone = new("Stone"), hearth = new("hearth"), fire = new("fire"), flash = new("vfx_HearthAddFuel"),
            sound = new("sfx_FireAddFuel"), hammer = new("_HammerPieceTable");
        Piece piece = hearth.AddComponent<Piece>();
        piece.m_name = "Hearth";
        piece.m_resources = [new Piece.Requirement { m_resItem = stone.AddComponent<ItemDrop>(), m_amount = 15, m_recover = true }];
        hearth.AddComponent<Fireplace>().m_fuelAddedEffects.m_effectPrefabs =
            [new EffectList.EffectData { m_prefab = flash, m_enabled = true }, new EffectList.EffectData { m_prefab = sound, m_enabled = true }];
        hearth.children.Add(fire);
        foreach (GameObject effect in new[] { fire, flash })
        {
            effect.AddComponent<ParticleSystem>();
            effect.AddComponent<Light>();
        }
        hammer.AddComponent<PieceTable>().m_pieces.Add(hearth);
        foreach (GameObject prefab in new[] { stone, hearth, flash, sound, hammer })
        {
            Prefabs.Add(prefab.name, prefab);
        }
    }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    internal bool server;

    private void Awake() => instance = this;

    public bool IsServer() => server;

    internal bool Load() => LoadWorld();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool LoadWorld() => ZDOMan.instance.Load(Path.Combine(Game.WorldDir, "world.txt"));
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = [];

    private void Awake() => instance = this;
}

public readonly record struct ZDOID(long id);

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = [];
    private string[] saveData = [];

    internal void Add(ZDO zdo) => m_objectsByID.Add(new ZDOID(m_objectsByID.Count + 1), zdo);

    internal void Save(string path)
    {
        PrepareSave();
        File.WriteAllLines(path, saveData);
    }

    /// <summary>A new world has no file and loads empty.</summary>
    internal bool Load(string path)
    {
        try
        {
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                Add(ZDO.Parse(line));
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrepareSave() => saveData = [.. m_objectsByID.Values.Select(zdo => zdo.ToString())];
}

/// <summary>A world object: its prefab's hash and int values, saved as "prefab key=value ...".</summary>
public sealed class ZDO(int prefab)
{
    private readonly Dictionary<int, int> ints = [];

    public int GetPrefab() => prefab;

    public int GetInt(int hash) => ints.GetValueOrDefault(hash);

    public void Set(int hash, int value) => ints[hash] = value;

    public override string ToString() => string.Join(" ", [prefab.ToString(), .. ints.Select(value => $"{value.Key}={value.Value}")]);

    internal static ZDO Parse(string line)
    {
        string[] parts = line.Split(' ');
        ZDO zdo = new(int.Parse(parts[0]));
        foreach (string[] value in parts[1..].Select(part => part.Split('=')))
        {
            zdo.Set(int.Parse(value[0]), int.Parse(value[1]));
        }
        return zdo;
    }
}

public sealed class ItemDrop : MonoBehaviour;

public sealed class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public Requirement[] m_resources = [];

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
        public int m_amountPerLevel;
        public bool m_recover;
    }
}

public sealed class PieceTable : MonoBehaviour
{
    public readonly List<GameObject> m_pieces = [];
}

public sealed class Fireplace : MonoBehaviour
{
    public EffectList m_fuelAddedEffects = new();
}

public sealed class EffectList
{
    public EffectData[] m_effectPrefabs = [];

    public sealed class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }
}

public static class StringExtensionMethods
{
    /// <summary>The same hash for the same text in every run: 32-bit FNV-1a over its characters.</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }
        return unchecked((int)hash);
    }
}
