// Drives the plug-in as the game does, through the steps of the game stand-in that the example uses: one test for
// each thing the plug-in does, then the rules and error paths that those rest on. The stand-ins' state is static,
// so tests run one after another, each in a fresh game.
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Valravex.HearthSizes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test gets two fresh temporary folders, one for the server and one for the client, each with
/// its own config folder. It also sends standard output into log, so the plug-in's log lines can be
/// asserted on.
/// </summary>
public sealed class HearthSizesTests : IDisposable
{
    private readonly string server = Directory.CreateTempSubdirectory().FullName;
    private readonly string client = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Kept so that Dispose can put the real console back after the constructor redirects it.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();

    public HearthSizesTests() => Console.SetOut(log);

    public void Dispose()
    {
        // Quitting destroys the plug-in before the folders go. The unloading test shows that this
        // leaves no patches under the plug-in's id for the next test.
        Game.Quit();
        Console.SetOut(console);
        Directory.Delete(server, true);
        Directory.Delete(client, true);
    }

    /// <summary>
    /// The same path that BaseUnityPlugin builds from Paths.ConfigPath and the plug-in's GUID, so
    /// it is the file the plug-in reads and rewrites.
    /// </summary>
    private static string ConfigFile(string dir) => Path.Combine(dir, "config", "Valravex.HearthSizes.cfg");

    /// <summary>Writes the player's config file as a player edits it.</summary>
    private static void Configure(string dir, string text)
    {
        // A test may configure a folder before its first Start, when the config folder doesn't
        // exist yet.
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        File.WriteAllText(ConfigFile(dir), text);
    }

    /// <summary>
    /// Game.Start unloads any plug-in and resets the managers, then loads the plug-in afresh from
    /// dir's config. That is how a test restarts the game.
    /// </summary>
    private static void Start(string dir) => Game.Start(Path.Combine(dir, "config"), typeof(Plugin));

    /// <summary>
    /// Single throws when the Hammer's table holds no piece of that name, or more than one.
    /// </summary>
    private static GameObject Prefab(string name) => PieceManager.Instance.GetPieceTable("Hammer").m_pieces.Single(prefab => prefab.name == name);

    /// <summary>The Hammer's custom hearths as "name=stone", with " off" for a disabled one.</summary>
    private static string Hearths() => string.Join(", ", PieceManager.Instance.GetPieceTable("Hammer").m_pieces
        .Where(prefab => prefab.name.StartsWith("piece_hearth_"))
        .Select(prefab => prefab.GetComponent<Piece>())
        .Select(piece => $"{piece.name}={piece.m_resources.Single(item => item.m_resItem.name == "Stone").m_amount}{(piece.m_enabled ? "" : " off")}"));

    /// <summary>
    /// Reads the admin-only flag on the Variants entry. The tests expect it to follow
    /// ServerSyncAndLock: locked by default and unlocked when the setting is false.
    /// </summary>
    private static bool VariantsLocked() => Chainloader.Plugins[0].Config["Hearths", "Variants"].Description.Tags
        .OfType<ConfigurationManagerAttributes>().Single().IsAdminOnly;

    /// <summary>
    /// What the server last wrote for joining clients: a tab-separated plugin line for each
    /// compatible plug-in, and a config line for each entry of a registered config.
    /// </summary>
    private string Synced() => File.ReadAllText(Path.Combine(server, "sync.txt"));

    /// <summary>A server saves a 2x2 hearth into its world, then starts that world again on the list given.</summary>
    private void HostWorldWithSmallHearth(string config)
    {
        // The first run uses the default list, which includes 2x2:5, so the 2x2 can still be
        // placed.
        Start(server);
        Game.StartServer(server);
        Game.Place("piece_hearth_2x2");
        Game.Save();
        // The list is changed only after the save, so the world holds a 2x2 hearth stamped under a
        // list that no longer has it.
        Configure(server, config);
        // Restarts so that the plug-in reads the new file. The second save then publishes the
        // world's retired sizes in sync.txt.
        Start(server);
        Game.StartServer(server);
        Game.Save();
    }

    /// <summary>A player whose own list is 3x3:9 joins such a server.</summary>
    private void JoinWorldWithSmallHearth(string serverConfig)
    {
        HostWorldWithSmallHearth(serverConfig);
        // The client's own list shares no size with the server's, so each test can tell whose list
        // the client built.
        Configure(client, "[Hearths]\nVariants = 3x3:9");
        Start(client);
        // A refused join fails here, before any assertion is made on a client that never entered
        // the world.
        Assert.Null(Game.Join(server));
    }

    [Fact]
    public void Load_writes_the_config_patches_the_hooks_and_registers_the_world_config()
    {
        Start(server);

        string config = File.ReadAllText(ConfigFile(server));
        Assert.Contains("[Multiplayer]", config);
        Assert.Contains("ServerSyncAndLock = True", config);
        Assert.Contains("Variants = 4x4:20, 4x2:10, 2x2:5", config);
        Assert.Contains("Logging level = Basic", config);
        // Owners lists the Harmony ids that patched a method, so these lines check that LoadWorld
        // and PrepareSave carry the plug-in's patches.
        Assert.Contains("Valravex.HearthSizes", Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNet), "LoadWorld")).Owners);
        Assert.Contains("Valravex.HearthSizes", Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDOMan), "PrepareSave")).Owners);
        Game.StartServer(server);
        Game.Save();
        // The world settings live in a second file, which is registered for synchronization. Its
        // ActiveVariants line is published even before anything is placed.
        Assert.Contains("config\tValravex.HearthSizes.world.cfg\tWorld\tActiveVariants\t", Synced());
    }

    [Fact]
    public void Main_menu_queues_a_hearth_piece_for_each_listed_size()
    {
        Start(server);
        // Before a world starts the pieces are only queued, so the table has no custom hearth yet.
        Assert.Equal("", Hearths());

        Game.StartServer(server);
        Assert.Equal("piece_hearth_4x4=20, piece_hearth_4x2=10, piece_hearth_2x2=5", Hearths());
        Assert.Equal("Hearth 4x2", Prefab("piece_hearth_4x2").GetComponent<Piece>().m_name);
        Assert.Equal(15, Prefab("hearth").GetComponent<Piece>().m_resources[0].m_amount);
    }

    [Fact]
    public void A_hearth_and_its_effects_are_scaled_to_its_size()
    {
        Start(server);
        Game.StartServer(server);
        GameObject vanilla = Prefab("hearth"), small = Prefab("piece_hearth_2x2");

        Vector3 scale = small.transform.localScale;
        // Worked from the vanilla 4 m x 3 m footprint: a 2x2 gives x = 2/4 = 0.5 and z = 2/3 ≈
        // 0.667, while y stays 1.
        Assert.Equal((0.5f, 1f, 0.667), (scale.x, scale.y, Math.Round(scale.z, 3)));
        // 0.577 is the square root of the area ratio 0.5 x 0.667 = 1/3. Light range, fire size and
        // fire speed all take that factor.
        Assert.Equal(0.577, small.GetComponentInChildren<Light>(true).range / vanilla.GetComponentInChildren<Light>(true).range, 3);
        ParticleSystem.MainModule fire = small.GetComponentInChildren<ParticleSystem>(true).main;
        Assert.Equal((0.577, 0.577), (Math.Round(fire.startSizeXMultiplier, 3), Math.Round(fire.startSpeedMultiplier, 3)));

        EffectList.EffectData[] originals = vanilla.GetComponent<Fireplace>().m_fuelAddedEffects.m_effectPrefabs;
        EffectList.EffectData[] effects = small.GetComponent<Fireplace>().m_fuelAddedEffects.m_effectPrefabs;
        GameObject flash = effects[0].m_prefab;
        // The add-fuel flash, which has a light and particles, is cloned for the 2x2, while the
        // sound effect stays the vanilla prefab.
        Assert.NotSame(originals[0].m_prefab, flash);
        Assert.Same(originals[1].m_prefab, effects[1].m_prefab);
        Assert.Contains(flash, ZNetScene.instance.m_prefabs);
        Vector3 flashScale = flash.transform.localScale;
        // The flash takes the hearth's x and z scale, and the square-root factor 0.577 in y.
        Assert.Equal((0.5f, 0.577, 0.667), (flashScale.x, Math.Round(flashScale.y, 3), Math.Round(flashScale.z, 3)));
        Light flashLight = flash.GetComponent<Light>(), vanillaFlashLight = originals[0].m_prefab.GetComponent<Light>();
        // Intensity falls with the area ratio itself, 1/3, while range falls only by its square
        // root.
        Assert.Equal(1 / 3.0, flashLight.intensity / vanillaFlashLight.intensity, 3);
        Assert.Equal(0.577, flashLight.range / vanillaFlashLight.range, 3);
        Light largeFlashLight = Prefab("piece_hearth_4x4").GetComponent<Fireplace>().m_fuelAddedEffects.m_effectPrefabs[0].m_prefab.GetComponent<Light>();
        // The 4x4's area ratio is 16/12 ≈ 1.33, yet its flash keeps the vanilla intensity, so a
        // larger hearth doesn't brighten its flash.
        Assert.Equal(vanillaFlashLight.intensity, largeFlashLight.intensity);
    }

    [Fact]
    public void An_edited_config_applies_to_the_next_world()
    {
        Start(server);
        Game.StartServer(server);

        // Written while a world is open. It takes effect only after the main menu and the next
        // world start.
        Configure(server, "[Multiplayer]\nServerSyncAndLock = false\n[Hearths]\nVariants = 4x4:25, 3x3:9");
        Game.MainMenu();
        Game.StartServer(server);
        // Sizes dropped from the list stay in the table as disabled pieces. 4x4 takes the new cost
        // of 25, and the new 3x3 is added after the others.
        Assert.Equal("piece_hearth_4x4=25, piece_hearth_4x2=10 off, piece_hearth_2x2=5 off, piece_hearth_3x3=9", Hearths());
        Assert.False(VariantsLocked());
    }

    [Fact]
    public void Saving_stamps_each_custom_hearth_with_its_size_and_cost()
    {
        Start(server);
        Game.StartServer(server);
        Assert.True(Game.Place("piece_hearth_4x2"));
        Assert.True(Game.Place("hearth"));
        Game.Save();

        // Only the custom hearth is stamped, with its width 4, depth 2 and stone 10 under the
        // stable hashes of the plug-in's keys. The vanilla hearth saves as its bare prefab hash.
        Assert.Equal(
            [
                $"{"piece_hearth_4x2".GetStableHashCode()} {"Valravex.HearthSizes.Width".GetStableHashCode()}=4 " +
                $"{"Valravex.HearthSizes.Depth".GetStableHashCode()}=2 {"Valravex.HearthSizes.Stone".GetStableHashCode()}=10",
                $"{"hearth".GetStableHashCode()}",
            ],
            File.ReadAllLines(Path.Combine(server, "world.txt")));
    }

    [Fact]
    public void Loading_keeps_stamped_sizes_and_publishes_them_with_the_list()
    {
        HostWorldWithSmallHearth("[Hearths]\nVariants = 4x4:20");

        // The world's stamped 2x2 keeps its piece, disabled. Saved hearths still have their
        // prefab, but the next line shows that no new 2x2 can be placed.
        Assert.Equal("piece_hearth_4x4=20, piece_hearth_2x2=5 off", Hearths());
        Assert.Contains(Prefab("piece_hearth_2x2"), ZNetScene.instance.m_prefabs);
        Assert.False(Game.Place("piece_hearth_2x2"));
        // RetiredSizes lists the sizes found in the world but not in the list, each with its
        // stamped cost. UsesServerVariants publishes the lock.
        Assert.Contains("World\tRetiredSizes\t2x2:5\n", Synced());
        Assert.Contains("World\tUsesServerVariants\tTrue\n", Synced());
        Assert.Contains("World\tActiveVariants\t4x4:20\n", Synced());
    }

    [Fact]
    public void A_client_builds_the_server_list_when_locked_else_its_own_on_the_first_synchronization_only()
    {
        // The server is locked on 4x4:20. The client keeps its own 3x3 disabled, enables the
        // server's 4x4 and adds the retired 2x2 disabled.
        JoinWorldWithSmallHearth("[Hearths]\nVariants = 4x4:20");
        Assert.Equal("piece_hearth_3x3=9 off, piece_hearth_4x4=20, piece_hearth_2x2=5 off", Hearths());
        Assert.True(VariantsLocked());
        // A second synchronization with a changed list leaves the table as it was, because only
        // the first one after a join rebuilds it.
        File.WriteAllText(Path.Combine(server, "sync.txt"), Synced().Replace("ActiveVariants\t4x4:20", "ActiveVariants\t5x5:50"));
        Assert.Null(Game.Synchronize(server));
        Assert.Equal("piece_hearth_3x3=9 off, piece_hearth_4x4=20, piece_hearth_2x2=5 off", Hearths());

        // With the lock off, the client builds its own 3x3 and takes only the server's retired
        // 2x2, disabled. No 4x4 is added.
        JoinWorldWithSmallHearth("[Multiplayer]\nServerSyncAndLock = false\n[Hearths]\nVariants = 4x4:20");
        Assert.Equal("piece_hearth_3x3=9, piece_hearth_2x2=5 off", Hearths());
        Assert.False(VariantsLocked());
    }

    [Fact]
    public void A_client_with_another_patch_version_is_refused()
    {
        Start(server);
        Game.StartServer(server);
        Game.Save();
        // 0.1.1 against 0.1.0 differs only in the patch number, which Patch strictness still
        // refuses.
        File.WriteAllText(Path.Combine(server, "sync.txt"), Synced().Replace("\t0.1.0", "\t0.1.1"));
        Start(client);

        Assert.Equal("Disconnected: mod Valravex.HearthSizes must match, server has 0.1.1, client has 0.1.0.", Game.Join(server));
    }

    [Fact]
    public void The_logging_level_sets_what_is_printed()
    {
        string Run(string level)
        {
            log.GetStringBuilder().Clear();
            // 1x1 has no cost, so it is invalid at every logging level.
            Configure(server, $"[Hearths]\nVariants = 4x4:20, 1x1\n[Debug]\nLogging level = {level}");
            Start(server);
            Game.StartServer(server);
            Game.Place("piece_hearth_4x4");
            Game.Save();
            return log.ToString();
        }

        string off = Run("Off"), basic = Run("Basic"), verbose = Run("Verbose");
        // Warnings print even at Off. Basic adds info lines, and Verbose adds the sizes and the
        // load and save messages.
        Assert.Contains("[Warning: Hearth Sizes] Ignoring invalid hearth variant '1x1'.", off);
        Assert.DoesNotContain("[Info", off);
        Assert.Contains("[Info   : Hearth Sizes] Applied hearth sizes: 1/1 buildable.", basic);
        Assert.DoesNotContain("4x4:20", basic);
        Assert.Contains("Applied hearth sizes: 1/1 buildable (4x4:20).", verbose);
        Assert.Contains("Saved hearth sizes loaded: 4x4:20. Server sync and lock: True.", verbose);
        Assert.Contains("Hearth sizes in world save snapshot: 4x4:20.", verbose);
    }

    [Fact]
    public void After_unloading_a_save_or_load_leaves_the_world_alone()
    {
        Start(server);
        Game.StartServer(server);
        Game.Place("piece_hearth_4x4");
        Game.Quit();
        log.GetStringBuilder().Clear();

        // ZDOMan still exists after Quit, so the save runs, but without the patch the 4x4 hearth
        // is written unstamped.
        Game.Save();
        Configure(server, "[Hearths]\nVariants = 3x3:9");
        Game.MainMenu();
        Assert.True(Game.StartServer(server));
        Assert.False(Harmony.HasAnyPatches("Valravex.HearthSizes"));
        // A bare prefab hash with no stamped sizes, and the empty log shows that the load reported
        // nothing either.
        Assert.Equal([$"{"piece_hearth_4x4".GetStableHashCode()}"], File.ReadAllLines(Path.Combine(server, "world.txt")));
        Assert.Equal("", log.ToString());
    }

    [Fact]
    public void The_list_parser_takes_each_separator_and_skips_bad_and_duplicate_entries()
    {
        // Seven are warned: the duplicate 4x4:30, 4x4 with no cost, 2x2:5:6, x2:1, 0x2:3, 2x-1:3,
        // and 5x5:0 with zero stone. The empty entry between the two commas is skipped silently.
        Configure(server, "[Hearths]\nVariants = 4x4:20, 3X3 : 9 ,2×2:5,, 4x4:30, 4x4, 2x2:5:6, x2:1, 0x2:3, 2x-1:3, 5x5:0");
        Start(server);
        Assert.Equal(7, log.ToString().Split('\n').Count(line => line.StartsWith("[Warning: Hearth Sizes] Ignoring")));
        Assert.Contains("Ignoring duplicate hearth size 4x4.", log.ToString());

        Game.StartServer(server);
        // Upper-case X, spaces and × all parse, and the names come out as piece_hearth_3x3 and
        // piece_hearth_2x2. The first 4x4 keeps its cost of 20.
        Assert.Equal("piece_hearth_4x4=20, piece_hearth_3x3=9, piece_hearth_2x2=5", Hearths());
    }

    [Fact]
    public void A_list_with_nothing_valid_keeps_the_last_one_and_a_blank_list_disables_all()
    {
        Start(server);
        Game.StartServer(server);

        // "none" yields no valid size, so the last applied list stays in place and is still what
        // gets published.
        Configure(server, "[Hearths]\nVariants = none");
        Game.MainMenu();
        Game.StartServer(server);
        Assert.Contains("No valid hearth sizes found. Keeping the last applied list.", log.ToString());
        Assert.Equal("piece_hearth_4x4=20, piece_hearth_4x2=10, piece_hearth_2x2=5", Hearths());
        Game.Save();
        Assert.Contains("World\tActiveVariants\t4x4:20, 4x2:10, 2x2:5\n", Synced());

        // A blank value is an empty list rather than an invalid one, so every custom hearth is
        // disabled.
        Configure(server, "[Hearths]\nVariants = ");
        Game.MainMenu();
        Game.StartServer(server);
        Assert.Equal("piece_hearth_4x4=20 off, piece_hearth_4x2=10 off, piece_hearth_2x2=5 off", Hearths());
    }

    [Fact]
    public void A_plug_in_missing_on_either_side_is_refused()
    {
        Start(server);
        Game.StartServer(server);
        Game.Save();
        // Starting with no plug-in types gives a client without the plug-in.
        Game.Start(Path.Combine(client, "config"));
        Assert.Equal("Disconnected: mod Valravex.HearthSizes must match, server has 0.1.0, client has none.", Game.Join(server));

        // The server now runs without the plug-in, so the sync.txt it writes lists no plugin line.
        Game.Start(Path.Combine(server, "config"));
        Game.StartServer(server);
        Game.Save();
        Start(client);
        Assert.Equal("Disconnected: mod Valravex.HearthSizes must match, server has none, client has 0.1.0.", Game.Join(server));
    }

    [Fact]
    public void A_world_file_that_cannot_be_read_fails_the_load_and_is_left_alone()
    {
        // ZDO.Parse throws on this line, so ZDOMan.Load returns false.
        File.WriteAllText(Path.Combine(server, "world.txt"), "not a world");
        Configure(server, "[Debug]\nLogging level = Verbose");
        Start(server);

        Assert.False(Game.StartServer(server));
        Assert.DoesNotContain("Saved hearth sizes loaded", log.ToString());
        // The file is unchanged because nothing saves after a failed load.
        Assert.Equal("not a world", File.ReadAllText(Path.Combine(server, "world.txt")));
    }
}
