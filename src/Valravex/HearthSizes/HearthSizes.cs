/*
 * Clones the vanilla hearth into extra build pieces sized by a configured list of width x depth :
 * stone entries, stretching the prefab's footprint and rescaling its particles and lights to fit.
 * Plugin parses the list, creates missing pieces once and afterwards only enables, disables or
 * reprices them, so a size never disappears while a world might hold one. WorldHearthMemory hooks
 * world save and load on the server. Before saving, it stamps each custom hearth object with its
 * size and cost. After loading, it reads those stamps back so Plugin keeps the sizes loadable and
 * publishes them, with the server's list, through a synchronized world config that clients apply
 * on first sync.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using static PluginInfo;

namespace Valravex.HearthSizes;

/// <summary>
/// Requires every connected player to run this mod with a matching patch version.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
public sealed class Plugin : BaseUnityPlugin
{
    private enum LoggingLevel
    {
        Off,
        Basic,
        Verbose
    }

    private ConfigEntry<string> variants = null!;
    private ConfigEntry<bool> serverSync = null!;
    private ConfigEntry<LoggingLevel> loggingLevel = null!;
    /// <summary>
    /// These three entries live in a separate world config rather than the player's file; the
    /// server writes them after loading a world and clients read them after the first sync.
    /// </summary>
    private ConfigEntry<string> savedWorldSizes = null!;
    private ConfigEntry<bool> worldUsesServerVariants = null!;
    private ConfigEntry<string> worldActiveVariants = null!;
    private WorldHearthMemory worldMemory = null!;
    /// <summary>
    /// The player's own list, captured whenever no remote server is involved, so a client joining
    /// an unlocked server can fall back to it.
    /// </summary>
    private string localVariants = "";
    /// <summary>
    /// Exact list string last applied; null forces the next ApplyVariants to rebuild even when the
    /// string has not changed.
    /// </summary>
    private string? appliedVariants;
    /// <summary>
    /// The same list, kept when SetRetainedSizes clears appliedVariants, so a list with nothing
    /// valid still falls back to it after a world loads.
    /// </summary>
    private string lastAppliedVariants = "";
    /// <summary>
    /// Shared with the Variants entry, so flipping IsAdminOnly here locks or unlocks that entry in
    /// place.
    /// </summary>
    private readonly ConfigurationManagerAttributes variantPermissions = new();
    /// <summary>
    /// Sizes found in the loaded world's objects, with their stone cost; they stay registered even
    /// when absent from the list.
    /// </summary>
    private readonly Dictionary<(int Width, int Depth), int> retainedSizes = [];
    /// <summary>
    /// Pieces are only ever added here, never removed; sizes dropped from the list are disabled
    /// instead.
    /// </summary>
    private readonly Dictionary<(int Width, int Depth), CustomPiece> registeredPieces = [];
    /// <summary>
    /// Cloned fuel-added effect prefabs, registered into a running scene alongside newly created
    /// pieces.
    /// </summary>
    private readonly List<GameObject> registeredEffects = [];
    /// <summary>
    /// Vanilla hearth footprint in metres, the baseline for the scale factors in AddHearth.
    /// </summary>
    private const float VanillaWidth = 4f;
    private const float VanillaDepth = 3f;

    private void Awake()
    {
        serverSync = Config.Bind(
            "Multiplayer",
            "ServerSyncAndLock",
            true,
            new ConfigDescription(
                "Use the server's buildable sizes and lock editing for non-admins. " +
                "Reload the hosted world or restart the dedicated server after changing this setting, then reconnect.",
            null,
            new ConfigurationManagerAttributes { IsAdminOnly = true }));
        variants = Config.Bind(
            "Hearths",
            "Variants",
            "4x4:20, 4x2:10, 2x2:5",
            new ConfigDescription(
                "Comma-separated width x depth : stone cost entries, e.g. 4x4:20, 2x2:5. Dimensions are in whole metres. Size and cost changes apply on world reload.",
            null,
            variantPermissions));
        loggingLevel = Config.Bind(
            "Debug",
            "Logging level",
            LoggingLevel.Basic,
            new ConfigDescription(
                "Off: warnings and errors only. Basic: reload and sync summaries. Verbose: includes exact sizes, costs, and save details.",
            null,
            new ConfigurationManagerAttributes { IsAdvanced = true }));
        // The lock follows the setting read at startup; RegisterHearths refreshes it after a
        // config reload.
        variantPermissions.IsAdminOnly = serverSync.Value;
        localVariants = variants.Value;

        // Kept in its own file with automatic saving off, so these per-world values are set by
        // code only and stay apart from the player's settings.
        ConfigFile worldConfig = new(Path.Combine(Paths.ConfigPath, $"{PluginGuid}.world.cfg"), false) { SaveOnConfigSet = false };
        savedWorldSizes = worldConfig.Bind("World", "RetiredSizes", "", new ConfigDescription(
            "Internal world data.",
            null,
            new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
        // Cleared at startup so a value left in the file is not taken for the current world before
        // AfterLoad fills it in.
        savedWorldSizes.Value = "";
        worldUsesServerVariants = worldConfig.Bind("World", "UsesServerVariants", true, new ConfigDescription(
            "Internal world data.",
            null,
            new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
        worldActiveVariants = worldConfig.Bind("World", "ActiveVariants", "", new ConfigDescription(
            "Internal world data.",
            null,
            new ConfigurationManagerAttributes { IsAdminOnly = true, Browsable = false }));
        // Registering this file for synchronization is what carries the server's world values to
        // clients before ApplySynchronizedHearths reads them.
        SynchronizationManager.Instance.RegisterCustomConfig(worldConfig);
        worldMemory = new WorldHearthMemory(this);
        // worldMemory is created first because the patched hooks reach this plugin through the
        // instance its constructor sets.
        Harmony.CreateAndPatchAll(typeof(WorldHearthMemory), PluginGuid);

        PrefabManager.OnVanillaPrefabsAvailable += RegisterHearths;
        SynchronizationManager.OnConfigurationSynchronized += ApplySynchronizedHearths;
    }

    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterHearths;
        SynchronizationManager.OnConfigurationSynchronized -= ApplySynchronizedHearths;
        // Removes only patches under this plugin's id, then clears the static link the patches
        // use.
        new Harmony(PluginGuid).UnpatchSelf();
        worldMemory?.Dispose();
    }

    private void RegisterHearths()
    {
        // The file is reloaded only outside a client connection, so edits made since the last
        // world apply on the next one; a client keeps its values until the server's arrive.
        if (!ZNet.instance || ZNet.instance.IsServer())
        {
            Config.Reload();
            variantPermissions.IsAdminOnly = serverSync.Value;
            localVariants = variants.Value;
        }

        // Pieces made here are only queued with PieceManager; direct registration into a live
        // scene and hammer table is left to calls made once a world is running.
        ApplyVariants(variants.Value, registerInCurrentWorld: false);
    }

    private void ApplySynchronizedHearths(object? sender, ConfigurationSynchronizationEventArgs args)
    {
        // Servers and single player apply their own list in RestoreWorldHearths instead.
        if (!ZNet.instance || ZNet.instance.IsServer())
        {
            return;
        }

        // Only the first synchronization of a connection is acted on; later ones leave the pieces
        // as they are.
        if (args.InitialSynchronization)
        {
            variantPermissions.IsAdminOnly = worldUsesServerVariants.Value;
            // Retained sizes are set first because SetRetainedSizes clears appliedVariants,
            // forcing the following ApplyVariants to register the world's sizes even when the list
            // string is unchanged.
            SetRetainedSizes(ParseVariants(savedWorldSizes.Value));
            // An enforcing server supplies the list it applied; otherwise the client builds its
            // own captured list.
            ApplyVariants(worldUsesServerVariants.Value ? worldActiveVariants.Value : localVariants, registerInCurrentWorld: true);
            if (loggingLevel.Value != LoggingLevel.Off)
            {
                Logger.LogInfo($"Multiplayer hearths: using {(worldUsesServerVariants.Value ? "server sizes (locked for non-admins)" : "local sizes (unlocked)")}.");
            }

            if (loggingLevel.Value == LoggingLevel.Verbose)
            {
                Logger.LogInfo($"Multiplayer saved hearth sizes: {DescribeSizes(retainedSizes)}.");
            }
        }
    }

    private void ApplyVariants(string requestedVariants, bool registerInCurrentWorld)
    {
        // Skips repeat work when the same string arrives twice; SetRetainedSizes reopens this
        // guard whenever the world's sizes change.
        if (requestedVariants == appliedVariants)
        {
            return;
        }

        Dictionary<(int Width, int Depth), int> enabled = ParseVariants(requestedVariants);
        // A blank list is a valid choice that disables every size; only a non-blank list with
        // nothing parseable falls back to the last applied one, or to none if nothing was applied
        // yet.
        if (enabled.Count == 0 && !string.IsNullOrWhiteSpace(requestedVariants))
        {
            Logger.LogWarning("No valid hearth sizes found. Keeping the last applied list.");
            requestedVariants = lastAppliedVariants;
            enabled = ParseVariants(requestedVariants);
        }

        RegisterVariants(requestedVariants, registerInCurrentWorld, enabled);
    }

    private Dictionary<(int Width, int Depth), int> ParseVariants(string requestedVariants)
    {
        Dictionary<(int Width, int Depth), int> parsed = [];
        // Example: "4x4:20, 4X2:10, 4x4:30" yields (4,4)=20 and (4,2)=10, with the second 4x4
        // dropped as a duplicate; int.TryParse accepts the spaces around each number.
        foreach (string requested in requestedVariants.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Entries like "4x4" or "4x4:5:6" fail the pair length check below; zero or negative
            // numbers are rejected too.
            string[] pair = requested.Split(':');
            string[] size = pair[0].Split('x', 'X', '×');
            if (pair.Length != 2 ||
                size.Length != 2 ||
                !int.TryParse(size[0], out int width) || width <= 0 ||
                !int.TryParse(size[1], out int depth) || depth <= 0 ||
                !int.TryParse(pair[1], out int stoneCost) || stoneCost <= 0)
            {
                Logger.LogWarning($"Ignoring invalid hearth variant '{requested.Trim()}'. Expected width x depth : stone cost.");
            }
            else if (!parsed.TryAdd((width, depth), stoneCost))
            {
                Logger.LogWarning($"Ignoring duplicate hearth size {width}x{depth}.");
            }
        }

        return parsed;
    }

    private void RegisterVariants(
        string requestedVariants,
        bool registerInCurrentWorld,
        Dictionary<(int Width, int Depth), int> enabled)
    {
        PieceTable? hammerPieces = PieceManager.Instance.GetPieceTable("Hammer");
        // Existing pieces are updated in place: a size still listed is enabled and repriced, one
        // dropped from the list is disabled but stays registered so built copies keep loading.
        foreach (KeyValuePair<(int Width, int Depth), CustomPiece> entry in registeredPieces)
        {
            Piece piece = entry.Value.Piece;
            piece.m_enabled = enabled.TryGetValue(entry.Key, out int stoneCost);
            if (piece.m_enabled)
            {
                foreach (Piece.Requirement requirement in piece.m_resources)
                {
                    if (requirement.m_resItem && requirement.m_resItem.name == "Stone")
                    {
                        requirement.m_amount = stoneCost;
                    }
                }
            }
        }

        List<CustomPiece> newPieces = [];
        // Listed sizes go in first, so their costs win over retained ones; a retained size missing
        // from the list is still created, only disabled.
        Dictionary<(int Width, int Depth), int> requiredSizes = new(enabled);
        foreach (KeyValuePair<(int Width, int Depth), int> retained in retainedSizes)
        {
            requiredSizes.TryAdd(retained.Key, retained.Value);
        }

        foreach (KeyValuePair<(int Width, int Depth), int> entry in requiredSizes)
        {
            // Only missing sizes are created; AddHearth can fail, hence the lookup before touching
            // the piece.
            if (!registeredPieces.ContainsKey(entry.Key))
            {
                AddHearth(entry.Key.Width, entry.Key.Depth, entry.Value);
                if (registeredPieces.TryGetValue(entry.Key, out CustomPiece? piece))
                {
                    piece.Piece.m_enabled = enabled.ContainsKey(entry.Key);
                    newPieces.Add(piece);
                }
            }
        }

        // Pieces created while a world scene exists would otherwise be unknown to it, so new
        // pieces and all cloned effects are registered directly, and pieces join the hammer table
        // when it is found.
        if (registerInCurrentWorld && ZNetScene.instance)
        {
            foreach (GameObject effect in registeredEffects)
            {
                PrefabManager.Instance.RegisterToZNetScene(effect);
            }

            foreach (CustomPiece piece in newPieces)
            {
                PrefabManager.Instance.RegisterToZNetScene(piece.PiecePrefab);
                if (hammerPieces)
                {
                    PieceManager.Instance.RegisterPieceInPieceTable(piece.PiecePrefab, "Hammer");
                }
            }
        }

        int buildable = enabled.Keys.Count(registeredPieces.ContainsKey);
        // The string is recorded only when every listed size has a piece, so a failed clone leaves
        // the guard open and the next call tries again.
        if (buildable == enabled.Count)
        {
            appliedVariants = lastAppliedVariants = requestedVariants;
        }
        if (loggingLevel.Value == LoggingLevel.Verbose)
        {
            Logger.LogInfo($"Applied hearth sizes: {buildable}/{enabled.Count} buildable ({DescribeSizes(enabled)}).");
        }
        else if (loggingLevel.Value == LoggingLevel.Basic)
        {
            Logger.LogInfo($"Applied hearth sizes: {buildable}/{enabled.Count} buildable.");
        }
    }

    private void SetRetainedSizes(Dictionary<(int Width, int Depth), int> sizes)
    {
        // Replaces rather than merges, so each loaded world or joined server sets its own retained
        // sizes.
        retainedSizes.Clear();
        foreach (var size in sizes)
        {
            retainedSizes.Add(size.Key, size.Value);
        }
        appliedVariants = null;
    }

    internal void RestoreWorldHearths(Dictionary<(int Width, int Depth), int> sizes)
    {
        SetRetainedSizes(sizes);
        // Written into the synchronized world config so clients retain the same sizes, e.g.
        // "4x4:20, 6x3:12".
        savedWorldSizes.Value = string.Join(", ", sizes.Select(entry => $"{entry.Key.Width}x{entry.Key.Depth}:{entry.Value}"));
        // Applied before the values below are written, so worldActiveVariants receives the list
        // that actually took effect, including a fallback to the previous one.
        ApplyVariants(variants.Value, registerInCurrentWorld: true);
        worldUsesServerVariants.Value = serverSync.Value;
        // With sync off the active list is left empty, since clients then use their own.
        worldActiveVariants.Value = serverSync.Value ? appliedVariants ?? "" : "";
        if (loggingLevel.Value == LoggingLevel.Verbose)
        {
            Logger.LogInfo($"Saved hearth sizes loaded: {DescribeSizes(sizes)}. Server sync and lock: {serverSync.Value}.");
        }
    }

    internal void RecordWorldHearths(IEnumerable<ZDO> objects)
    {
        Dictionary<int, (int Width, int Depth, int Stone)> hearthPrefabs = [];
        foreach (KeyValuePair<(int Width, int Depth), CustomPiece> entry in registeredPieces)
        {
            // Defaults to one when the piece has no Stone requirement, so the stamp stays positive
            // and passes AfterLoad's checks.
            int stone = 1;
            foreach (Piece.Requirement requirement in entry.Value.Piece.m_resources)
            {
                if (requirement.m_resItem && requirement.m_resItem.name == "Stone")
                {
                    stone = requirement.m_amount;
                }
            }

            // Keyed by the stable hash of the prefab name, the same value AfterLoad compares with
            // ZDO.GetPrefab, so each world object needs one lookup.
            hearthPrefabs[entry.Value.PiecePrefab.name.GetStableHashCode()] = (entry.Key.Width, entry.Key.Depth, stone);
        }

        // The summary set is built only when verbose logging will print it.
        Dictionary<(int Width, int Depth), int>? savedSizes = loggingLevel.Value == LoggingLevel.Verbose ? [] : null;

        foreach (ZDO zdo in objects)
        {
            // Every registered piece counts, disabled ones included, so hearths of removed sizes
            // keep their stamps.
            if (hearthPrefabs.TryGetValue(zdo.GetPrefab(), out (int Width, int Depth, int Stone) size))
            {
                WorldHearthMemory.Record(zdo, size.Width, size.Depth, size.Stone);
                savedSizes?.TryAdd((size.Width, size.Depth), size.Stone);
            }
        }

        if (savedSizes is not null)
        {
            Logger.LogInfo($"Hearth sizes in world save snapshot: {DescribeSizes(savedSizes)}.");
        }
    }

    private static string DescribeSizes(Dictionary<(int Width, int Depth), int> sizes) =>
        sizes.Count == 0
            ? "none"
            : string.Join(", ", sizes.Select(entry => $"{entry.Key.Width}x{entry.Key.Depth}:{entry.Value}"));

    private void AddHearth(int width, int depth, int stoneCost)
    {
        // AfterLoad rebuilds this exact name from the stamped size to match saved objects, so both
        // places must use the same pattern.
        string pieceName = $"piece_hearth_{width}x{depth}";
        CustomPiece piece = new(pieceName, "hearth", "Hammer");
        if (!piece.PiecePrefab || !piece.Piece)
        {
            Logger.LogError($"Could not clone the vanilla hearth for {pieceName}.");
            return;
        }

        Piece definition = piece.Piece;
        definition.m_name = $"Hearth {width}x{depth}";
        definition.m_description = $"A {width}x{depth} hearth.";
        // Builds fresh Requirement objects copying the vanilla ones with only the Stone amount
        // replaced; RegisterVariants later edits these copies.
        Piece.Requirement[] original = definition.m_resources;
        Piece.Requirement[] requirements = new Piece.Requirement[original.Length];
        for (int i = 0; i < original.Length; i++)
        {
            Piece.Requirement requirement = original[i];
            requirements[i] = new Piece.Requirement
            {
                m_resItem = requirement.m_resItem,
                m_amount = requirement.m_resItem.name == "Stone" ? stoneCost : requirement.m_amount,
                m_amountPerLevel = requirement.m_amountPerLevel,
                m_recover = requirement.m_recover,
            };
        }
        definition.m_resources = requirements;

        GameObject prefab = piece.PiecePrefab;
        Vector3 scale = prefab.transform.localScale;
        // Example: a 2x2 hearth gives a width scale of 0.5 and a depth scale of 2/3; height is
        // left unscaled.
        float widthScale = width / VanillaWidth;
        float depthScale = depth / VanillaDepth;
        prefab.transform.localScale = new Vector3(scale.x * widthScale, scale.y, scale.z * depthScale);
        // The geometric mean of the two factors tracks area: for 2x2 it is sqrt(1/3), about 0.577,
        // and for 4x4 about 1.155.
        float areaScale = Mathf.Sqrt(widthScale * depthScale);
        ScaleVisualEffects(prefab, areaScale);
        ScaleFuelAddedEffects(prefab, widthScale, depthScale, areaScale);

        // Only successfully added pieces are stored, which RegisterVariants relies on when
        // counting buildable sizes.
        if (PieceManager.Instance.AddPiece(piece))
        {
            registeredPieces.Add((width, depth), piece);
            if (loggingLevel.Value == LoggingLevel.Verbose)
            {
                Logger.LogInfo($"Queued {pieceName} for the Hammer build menu.");
            }
        }
        else
        {
            Logger.LogError($"Could not register {pieceName}.");
        }
    }

    /// <summary>
    /// Builds a per-size copy of the fire's fuel-added effect list and swaps it in whole rather
    /// than editing the existing list.
    /// </summary>
    private void ScaleFuelAddedEffects(GameObject prefab, float widthScale, float depthScale, float scale)
    {
        Fireplace? fireplace = prefab.GetComponent<Fireplace>();
        if (!fireplace || fireplace.m_fuelAddedEffects?.m_effectPrefabs is null)
        {
            return;
        }

        EffectList.EffectData[] originals = fireplace.m_fuelAddedEffects.m_effectPrefabs;
        EffectList.EffectData[] effects = new EffectList.EffectData[originals.Length];
        for (int index = 0; index < originals.Length; index++)
        {
            EffectList.EffectData original = originals[index];
            GameObject? source = original.m_prefab;
            // Only enabled effects holding particles or lights are cloned; the rest keep pointing
            // at the shared original prefab.
            if (original.m_enabled &&
                source &&
                (source.GetComponentInChildren<ParticleSystem>(true) || source.GetComponentInChildren<Light>(true)))
            {
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab($"{prefab.name}_fuel_{index}", source);
                if (clone)
                {
                    // Footprint axes follow width and depth while height uses the combined scale,
                    // e.g. 0.5, 0.577 and 0.667 for 2x2.
                    clone.transform.localScale = Vector3.Scale(
                        clone.transform.localScale,
                        new Vector3(widthScale, scale, depthScale));
                    ScaleVisualEffects(clone, scale);
                    foreach (Light light in clone.GetComponentsInChildren<Light>(true))
                    {
                        // Light is dimmed by the area ratio but never brightened: a 2x2 flash
                        // drops to a third of its intensity, while a 4x4 one stays unchanged.
                        light.intensity *= Mathf.Min(1f, scale * scale);
                    }

                    PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
                    registeredEffects.Add(clone);
                    source = clone;
                }
            }

            // Copies every field; m_scale is kept only for uncloned prefabs and is turned off for
            // clones, which already carry their own scale.
            effects[index] = new EffectList.EffectData
            {
                m_prefab = source,
                m_enabled = original.m_enabled,
                m_variant = original.m_variant,
                m_attach = original.m_attach,
                m_follow = original.m_follow,
                m_inheritParentRotation = original.m_inheritParentRotation,
                m_inheritParentScale = original.m_inheritParentScale,
                m_multiplyParentVisualScale = original.m_multiplyParentVisualScale,
                m_randomRotation = original.m_randomRotation,
                m_scale = source == original.m_prefab && original.m_scale,
                m_childTransform = original.m_childTransform,
            };
        }

        fireplace.m_fuelAddedEffects = new EffectList { m_effectPrefabs = effects };
    }

    /// <summary>
    /// Shape scaling makes transform scale reshape only the emitter, so particle size and speed are
    /// multiplied here explicitly, along with light range; at scale 0.577 each drops to about 58%.
    /// </summary>
    private static void ScaleVisualEffects(GameObject prefab, float scale)
    {
        foreach (ParticleSystem system in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = system.main;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startSizeXMultiplier *= scale;
            // Per-axis sizes need all three multipliers; otherwise the X multiplier alone sets the
            // size.
            if (main.startSize3D)
            {
                main.startSizeYMultiplier *= scale;
                main.startSizeZMultiplier *= scale;
            }

            main.startSpeedMultiplier *= scale;
        }

        foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
        {
            light.range *= scale;
        }
    }
}

/// <summary>
/// Harmony hooks on the server's world save and load, reaching the plugin through a static instance
/// that the constructor sets.
/// </summary>
[HarmonyPatch]
internal sealed class WorldHearthMemory : IDisposable
{
    private static WorldHearthMemory? instance;
    /// <summary>
    /// Hashed keys for the size and cost stamped on each hearth object; a missing key reads as
    /// zero.
    /// </summary>
    private static readonly int WidthKey = "Valravex.HearthSizes.Width".GetStableHashCode();
    private static readonly int DepthKey = "Valravex.HearthSizes.Depth".GetStableHashCode();
    private static readonly int StoneKey = "Valravex.HearthSizes.Stone".GetStableHashCode();
    /// <summary>
    /// Reads the object manager's private dictionary of all objects, which both hooks walk in full.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> WorldObjects =
        AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    private readonly Plugin plugin;

    internal WorldHearthMemory(Plugin plugin)
    {
        this.plugin = plugin;
        instance = this;
    }

    /// <summary>
    /// After disposal the static hooks find no instance and do nothing.
    /// </summary>
    public void Dispose() => instance = null;

    internal static void Record(ZDO zdo, int width, int depth, int stone)
    {
        // Writes only values that differ, so repeated saves leave already stamped objects
        // untouched.
        if (zdo.GetInt(WidthKey) != width) zdo.Set(WidthKey, width);
        if (zdo.GetInt(DepthKey) != depth) zdo.Set(DepthKey, depth);
        if (zdo.GetInt(StoneKey) != stone) zdo.Set(StoneKey, stone);
    }

    [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
    [HarmonyPrefix]
    private static void BeforeSave(ZDOMan __instance)
    {
        // Only the server stamps objects before its save.
        if (ZNet.instance && ZNet.instance.IsServer())
        {
            instance?.plugin.RecordWorldHearths(WorldObjects(__instance).Values);
        }
    }

    [HarmonyPatch(typeof(ZNet), "LoadWorld")]
    [HarmonyPostfix]
    private static void AfterLoad(ZNet __instance, bool __result)
    {
        // Skips clients, failed loads and a missing object manager.
        if (instance is null || !__instance.IsServer() || !__result || ZDOMan.instance is null)
        {
            return;
        }

        Dictionary<(int Width, int Depth), int> sizes = [];
        foreach (ZDO zdo in WorldObjects(ZDOMan.instance).Values)
        {
            int width = zdo.GetInt(WidthKey);
            int depth = zdo.GetInt(DepthKey);
            int stone = zdo.GetInt(StoneKey);
            if (width > 0 && depth > 0 && stone > 0 &&
                zdo.GetPrefab() == $"piece_hearth_{width}x{depth}".GetStableHashCode())
            {
                sizes.TryAdd((width, depth), stone);
            }
        }

        // Runs even with an empty set, so a world without custom hearths clears the retained sizes
        // of the previous world.
        instance.plugin.RestoreWorldHearths(sizes);
    }
}
