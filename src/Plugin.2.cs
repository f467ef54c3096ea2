using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace LanternPeddler;

/// <summary>
/// A friendly wanderer with a merch table. Every day there is a chance he roams the moon,
/// trading Green Gems for useful oddities. He avoids ghosts.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("evaisa.lethallib")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "pelmetix.lanternpeddler", Name = "LanternPeddler", Version = "0.3.1";

    /// <summary>
    /// new hides BaseUnityPlugin's Logger name clash so other classes can log through Plugin.Log;
    /// it is set in Awake before any build step runs.
    /// </summary>
    internal static new ManualLogSource Log;
    internal static Plugin Instance;

    internal static ConfigEntry<string> Ghosts;
    internal static ConfigEntry<bool> ChoirEnabled, ChoirDisguise;
    internal static ConfigEntry<int> ChoirChance;
    internal static ConfigEntry<float> ChoirSecondsToKill, ChoirLoseSeconds, ChoirSilenceSeconds, ChoirStunSeconds, ChoirMinSpeed;
    internal static ConfigEntry<float> ChoirDelayMin, ChoirDelayMax, ChoirVolume, ChoirSlowPerHead;
    internal static ConfigEntry<float> PipeRadius, PipeCalmSeconds;
    internal static ConfigEntry<int> PipeUses;
    internal static ConfigEntry<bool> PipeSpawns;
    internal static ConfigEntry<string> ChoirWhere;
    internal static ConfigEntry<int> SpawnChance, GemShare, GemSharePeddlerDay, GemMin, GemMinPeddlerDay;
    internal static ConfigEntry<int> SpecialsShown, ItemsShown, PouchCredits;
    internal static ConfigEntry<int> PeddlerHealth, PeddlerHitForce;
    /// <summary>
    /// Filled once in Awake from Specials.Defs; SpecialPrice reads the live config value each time,
    /// so price edits apply without rebuilding anything.
    /// </summary>
    private static readonly Dictionary<Special, ConfigEntry<int>> Prices = new Dictionary<Special, ConfigEntry<int>>();
    /// <summary>
    /// A special with no bound price reads as 0, the same value the config description uses for
    /// "never offered".
    /// </summary>
    internal static int SpecialPrice(Special k) => Prices.TryGetValue(k, out var c) ? c.Value : 0;
    internal static ConfigEntry<string> Roams, Offers;
    internal static ConfigEntry<bool> SpawnNoLoot, FleeHerobrine, ChatCommand, Fights;
    internal static ConfigEntry<float> Volume;
    internal static ConfigEntry<float> BellRadius, BellSeconds, DowserRange, GildSeconds, GildBonus, SeedSeconds, FlaskSeconds;

    internal static Item PipeItem, NoteItem, GemItem, RemainsItem, HelmItem, TorchItem, LanternItem, BellItem, RiftItem, DowserItem, HourglassItem, StewItem, SeedItem, FlaskItem, CompassItem;
    internal static GameObject GemPrefab, PeddlerPrefab, ChoirPrefab;

    private void Awake()
    {
        // Instance and Log are assigned first so anything the build steps call can already use
        // them.
        Instance = this;
        Log = Logger;

        SpawnChance = Config.Bind("Peddler", "Spawn Chance", 45, "Percent chance each day that a Peddler wanders the facility (0-100).");
        SpawnNoLoot = Config.Bind("Peddler", "Spawn On Moons Without Loot", true, "He can also turn up on moons that have no scrap or monsters (the Company, peaceful modded moons). Gems only spawn on moons with loot.");
        SpecialsShown = Config.Bind("Peddler", "Special Trades Per Peddler", 4, "How many special trades (lantern, bell, charm, care package, couriers...) each Peddler carries.");
        ItemsShown = Config.Bind("Peddler", "Plain Items Per Peddler", 2, "How many ordinary items from the Offer List each Peddler also carries.");
        Offers = Config.Bind("Peddler", "Offer List", "Stun grenade:2, Flashlight:1, Pro-flashlight:2, Shovel:2, TZP-Inhalant:2, Walkie-talkie:1, Spray paint:1, Lockpicker:3, Zap gun:4, Extension ladder:3, Radar-booster:3, Jetpack:8, Shotgun:8, Ammo:2, M1911:6, M1911 Mag:2",
            "Items the Peddler can offer, as 'Item name:price in gems'. Items that aren't in your game are skipped.");
        FleeHerobrine = Config.Bind("Peddler", "Scared Of Ghosts", true, "The Peddler packs up and leaves (with a note) as soon as a ghost turns up on the moon.");
        Ghosts = Config.Bind("Peddler", "Ghosts", "Football, Herobrine, Girl, DressGirlAI, HerobrineAI", "Creatures that scare him off, by enemy name or AI class name, comma separated. Girl / DressGirlAI is the Ghost Girl.");
        Volume = Config.Bind("Peddler", "Volume", 1f, "Volume of the Peddler's sounds.");
        ChatCommand = Config.Bind("Peddler", "Summon Chat Command", true, "The host can type /peddler in chat to summon a Peddler in front of them.");

        BellRadius = Config.Bind("Special Trades", "Stillness Bell Radius", 12f, "How far the Stillness Bell reaches (metres).");
        BellSeconds = Config.Bind("Special Trades", "Stillness Bell Freeze Seconds", 10f, "How long creatures stay frozen.");
        DowserRange = Config.Bind("Special Trades", "Loot Dowser Range", 35f, "How far the Loot Dowser can sense scrap (metres).");
        GildSeconds = Config.Bind("Special Trades", "Gilded Hourglass Seconds", 60f, "How long the Gilded Hourglass lasts.");
        GildBonus = Config.Bind("Special Trades", "Gilded Hourglass Bonus Percent", 30f, "How much more scrap picked up during the gilded hour is worth.");
        SeedSeconds = Config.Bind("Special Trades", "Gem Seed Grow Seconds", 90f, "How long a planted Gem Seed takes to grow into 3 gems.");
        FlaskSeconds = Config.Bind("Special Trades", "Warmth Flask Seconds", 45f, "How long one swig of the Warmth Flask keeps you from tiring.");
        PouchCredits = Config.Bind("Special Trades", "Credit Pouch Credits", 120, "Credits the crew gets from one Credit Pouch.");
        Fights = Config.Bind("Combat", "Monsters Fight The Peddler", true, "Hostile creatures hunt the Peddler like a player, and he swings his lantern back at them.");
        PeddlerHealth = Config.Bind("Combat", "Peddler Health", 150, "How much damage the Peddler can take before he falls (a player has 100).");
        PeddlerHitForce = Config.Bind("Combat", "Peddler Hit Force", 1, "How hard his lantern hits (a shovel is 1).");
        // One price entry per special trade, keyed by its Kind. Apostrophes are stripped from the
        // name to form the config key, so "Peddler's Lantern" becomes "Peddlers Lantern Price".
        foreach (var d in Specials.Defs)
            Prices[d.Kind] = Config.Bind("Special Trades", d.Name.Replace("'", string.Empty) + " Price", d.Price, d.Desc + " Price in gems; 0 = never offered.");

        // AcceptableValueList limits the value to the three listed options.
        Roams = Config.Bind("Peddler", "Where He Roams", "Outside", new ConfigDescription(
            "Where the Peddler wanders on days he shows up. He is placed when the moon loads, so he's there from the moment you land or not at all that day.",
            new AcceptableValueList<string>("Outside", "Inside", "Either")));
        GemShare = Config.Bind("Green Gem", "Share Of Loot Percent", 4, "Roughly what percent of the facility's loot is Green Gems on normal days. Works on every moon, whatever else is in the modpack.");
        GemSharePeddlerDay = Config.Bind("Green Gem", "Share Of Loot Percent On Peddler Days", 15, "The same, on days the Peddler is out.");
        GemMin = Config.Bind("Green Gem", "Minimum Gems Per Moon", 2, "At least this many Green Gems are placed inside on every moon with loot, even if another mod changes the loot table.");
        GemMinPeddlerDay = Config.Bind("Green Gem", "Minimum Gems On Peddler Days", 8, "The same, on days the Peddler is out.");

        ChoirEnabled = Config.Bind("The Choir", "Enabled", true, "A three-headed thing that sings (in the facility or out on the moon) and chases whoever it sees, always exactly as fast as they move. The longer the chase, the more its voices clash; when the dissonance peaks, the hunted player's head bursts.");
        ChoirDisguise = Config.Bind("The Choir", "Disguised As Crew", true, "From a distance it looks like one of the crew in a company suit (wearing a crewmate's name). When it notices you up close, its heads grow out of the body.");
        ChoirChance = Config.Bind("The Choir", "Spawn Chance", 30, "Percent chance each day that the Choir turns up (0-100).");
        ChoirDelayMin = Config.Bind("The Choir", "Earliest Arrival Seconds", 90f, "Earliest it starts singing after landing.");
        ChoirDelayMax = Config.Bind("The Choir", "Latest Arrival Seconds", 300f, "Latest it starts singing after landing.");
        ChoirSecondsToKill = Config.Bind("The Choir", "Chase Seconds Until Head Bursts", 25f, "How long it must chase you in plain sight, with all three heads singing, before the dissonance kills you. Closer = faster; each silenced head slows it.");
        ChoirLoseSeconds = Config.Bind("The Choir", "Seconds Out Of Sight To Lose It", 5f, "Break line of sight this long and it loses you.");
        ChoirSilenceSeconds = Config.Bind("The Choir", "Head Silenced Seconds", 12f, "How long a head stays silent after you hit or shoot it.");
        ChoirStunSeconds = Config.Bind("The Choir", "Stun Seconds", 8f, "How long it folds up when both side heads are silenced.");
        ChoirMinSpeed = Config.Bind("The Choir", "Minimum Chase Speed", 2.6f, "It matches your speed, but never goes slower than this (so standing still doesn't save you).");
        ChoirVolume = Config.Bind("The Choir", "Volume", 1f, "Volume of its singing (0-1).");
        PipeSpawns = Config.Bind("The Choir", "Pitch Pipe Spawns With It", true, "Whenever the Choir turns up, a Pitch Pipe turns up too, lying somewhere nearby (same side: inside or outside).");
        PipeRadius = Config.Bind("The Choir", "Pitch Pipe Range", 40f, "How far away the Choir can hear the Pitch Pipe (metres). A Choir that is hunting you always hears it, however far away it is.");
        PipeCalmSeconds = Config.Bind("The Choir", "Pitch Pipe Calm Seconds", 25f, "How long the Choir stays calm after hearing it: it drops the chase, its dissonance drains away, its heads sink back in, and it won't notice anyone.");
        PipeUses = Config.Bind("The Choir", "Pitch Pipe Breaths", 3, "How many times you can blow it before it's spent (0 = unlimited).");
        ChoirSlowPerHead = Config.Bind("The Choir", "Slowdown Per Hurt Head Percent", 20f, "Its middle head can't be hurt, but each side head you hit or shoot slows its chase by this much while that head is silenced. Both side heads silenced = it folds up, stunned.");
        // Restricted to these four values; code reading ChoirWhere can rely on one of them.
        ChoirWhere = Config.Bind("The Choir", "Spawn Location", "Both", new ConfigDescription(
            "Where it turns up: Inside (the facility), Outside (on the moon), Both (either one, 50/50 each day), or Inside And Outside (one of each - mostly for testing).",
            new AcceptableValueList<string>("Both", "Inside", "Outside", "Inside And Outside")));

        // All prefabs are built before Harmony patches are applied; if any build throws, setup
        // stops here and no patches are applied, so patched code never runs against half-built
        // prefabs.
        try { BuildGem(); BuildPeddler(); BuildChoir(); BuildWares(); BuildRemains(); }
        catch (System.Exception e) { Log.LogError("Lantern Peddler setup failed: " + e); return; }

        Harmony harmony = new Harmony(Guid);
        Patches.Apply(harmony);
        Log.LogInfo(Name + " " + Version + " loaded.");
    }

    private static void BuildGem()
    {
        GemItem = ScriptableObject.CreateInstance<Item>();
        GemItem.name = "LP_GreenGemItem";
        GemItem.itemName = "Green Gem";
        // Each item has its own fixed itemId; the gem, wares and remains use distinct ids in the
        // same range, and a new item must not reuse one.
        GemItem.itemId = 74210;
        GemItem.isScrap = true;
        GemItem.minValue = 20;
        GemItem.maxValue = 45;
        GemItem.weight = 1.02f;
        GemItem.twoHanded = false;
        GemItem.twoHandedAnimation = false;
        GemItem.canBeGrabbedBeforeGameStart = true;
        GemItem.allowDroppingAheadOfPlayer = true;
        GemItem.itemSpawnsOnGround = true;
        // highestSalePercentage caps how much of the gem's scrap value the sale can pay out.
        GemItem.highestSalePercentage = 80;
        GemItem.restingRotation = new Vector3(0, 0, 0);
        GemItem.verticalOffset = 0.06f;
        GemItem.spawnPositionTypes = new List<ItemGroup>();
        GemItem.meshVariants = new Mesh[0];
        GemItem.materialVariants = new Material[0];
        GemItem.clinkAudios = new AudioClip[0];
        GemItem.grabAnim = string.Empty;
        GemItem.useAnim = string.Empty;
        GemItem.pocketAnim = string.Empty;
        GemItem.throwAnim = string.Empty;
        GemItem.toolTips = new string[0];
        GemItem.itemIcon = Art.GemIcon();
        // ScriptableObjects made at runtime would otherwise be unloaded on scene change; the item
        // definition has to outlive every level.
        Object.DontDestroyOnLoad(GemItem);

        // Network prefabs have to be created during plugin load so every client registers the same
        // set before joining.
        GemPrefab = NetworkPrefabs.CreateNetworkPrefab("LP_GreenGem");
        // Layer 6 and the PhysicsProp tag match what the game's grabbable props use, so the gem is
        // picked up and collided with like vanilla scrap.
        GemPrefab.layer = 6;
        GemPrefab.tag = "PhysicsProp";
        GemPrefab.AddComponent<AudioSource>().playOnAwake = false;
        GameObject model = new GameObject("Model");
        model.layer = 6;
        model.transform.SetParent(GemPrefab.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = Art.GemMesh();
        model.AddComponent<MeshRenderer>();
        BoxCollider bc = GemPrefab.AddComponent<BoxCollider>();
        bc.center = Vector3.zero;
        bc.size = new Vector3(0.12f, 0.16f, 0.12f);

        // Scan node type 2 is passed only for the gem; the wares and remains use the default type.
        AddScanNode(GemPrefab.transform, "Green Gem", "The Peddler wants these.", type: 2, size: 0.4f);

        var gem = GemPrefab.AddComponent<GreenGem>();
        gem.itemProperties = GemItem;
        gem.grabbable = true;
        gem.grabbableToEnemies = true;
        gem.mainObjectRenderer = model.GetComponent<MeshRenderer>();

        // The item must point at its prefab before registration so spawning the item produces this
        // networked object.
        GemItem.spawnPrefab = GemPrefab;
        // The gem is registered as scrap with rarity 20 on every level type; how many actually
        // appear is steered separately by the Green Gem share and minimum settings.
        Items.RegisterScrap(GemItem, 20, Levels.LevelTypes.All);
    }

    private static void BuildWares()
    {
        // Every ware reuses the shared Ware builder; sizes are the collider box and center offsets
        // in metres, with the scan node placed at the same center.
        LanternItem = Ware<PeddlerLantern>("Peddler's Lantern", 74211, 1.05f, Icons.Lantern, new Vector3(0.18f, 0.32f, 0.18f), new Vector3(0, 0.15f, 0), tips: new string[0]);
        BellItem = Ware<StillnessBell>("Stillness Bell", 74212, 1.03f, Icons.Bell, new Vector3(0.16f, 0.3f, 0.16f), new Vector3(0, 0.15f, 0), usable: true, tips: new[] { "Ring : [LMB]" });
        RiftItem = Ware<RiftCharm>("Rift Charm", 74213, 1.0f, Icons.Rift, new Vector3(0.1f, 0.2f, 0.06f), new Vector3(0, 0.1f, 0), usable: true, tips: new[] { "To nearest friend : [LMB]", "To the ship : [Q]" });
        // The Rift Charm has a second action on Q, so its left/right interact must also be synced
        // across clients.
        RiftItem.syncInteractLRFunction = true;
        DowserItem = Ware<LootDowser>("Loot Dowser", 74214, 1.02f, Icons.Dowser, new Vector3(0.12f, 0.26f, 0.06f), new Vector3(0, 0.12f, 0), tips: new string[0]);
        HourglassItem = Ware<GildedHourglass>("Gilded Hourglass", 74215, 1.02f, Icons.Hourglass, new Vector3(0.13f, 0.24f, 0.13f), new Vector3(0, 0.12f, 0), usable: true, tips: new[] { "Turn it over : [LMB]" });
        StewItem = Ware<PeddlerStew>("Peddler's Stew", 74216, 1.04f, Icons.Stew, new Vector3(0.18f, 0.09f, 0.18f), new Vector3(0, 0.045f, 0), usable: true, tips: new[] { "Eat : [LMB]" });
        SeedItem = Ware<GemSeed>("Gem Seed", 74217, 1.0f, Icons.Seed, new Vector3(0.1f, 0.12f, 0.1f), new Vector3(0, 0.06f, 0), tips: new string[0]);
        FlaskItem = Ware<WarmthFlask>("Warmth Flask", 74218, 1.03f, Icons.Flask, new Vector3(0.11f, 0.2f, 0.06f), new Vector3(0, 0.1f, 0), usable: true, tips: new[] { "Drink : [LMB]" });
        HelmItem = Ware<DarkLantern>("Peddler's Lantern Helm", 74222, 1.08f, Icons.Lantern, new Vector3(0.27f, 0.48f, 0.27f), new Vector3(0, 0.22f, 0), usable: false, tips: new[] { "Light it / set it on him : [LMB]" });
        TorchItem = Ware<KindlingTorch>("Kindling Torch", 74223, 1.02f, Icons.Torch, new Vector3(0.08f, 0.5f, 0.08f), new Vector3(0, 0.24f, 0), tips: new string[0]);
        // The helm keeps a per-item saved value across save and load; no other ware sets this.
        HelmItem.saveItemVariable = true;
        PipeItem = Ware<PitchPipe>("Pitch Pipe", 74226, 1.0f, Icons.Pipe, new Vector3(0.1f, 0.03f, 0.1f), new Vector3(0, 0.012f, 0), usable: true, tips: new[] { "Blow the true note : [LMB]" });
        NoteItem = Ware<PeddlerNote>("Peddler's Note", 74224, 1.0f, Icons.Scroll, new Vector3(0.2f, 0.03f, 0.15f), new Vector3(0, 0.015f, 0), usable: false, tips: new[] { "Read : [LMB]" });
        CompassItem = Ware<WayfinderCompass>("Wayfinder Compass", 74219, 1.01f, Icons.Compass, new Vector3(0.13f, 0.05f, 0.13f), new Vector3(0, 0.025f, 0), tips: new string[0]);
    }

    /// <summary>
    /// Builds a non-scrap item worth 0 credits plus its network prefab, then registers it. usable
    /// controls syncUseFunction, so only usable wares send their use to other clients.
    /// </summary>
    private static Item Ware<T>(string name, int id, float weight, string[] icon, Vector3 size, Vector3 center, bool usable = false, string[] tips = null) where T : WareItem
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "LP_" + typeof(T).Name;
        item.itemName = name;
        item.itemId = id;
        item.isScrap = false;
        item.creditsWorth = 0;
        item.minValue = 0;
        item.maxValue = 0;
        item.weight = weight;
        item.twoHanded = false;
        item.twoHandedAnimation = false;
        item.canBeGrabbedBeforeGameStart = true;
        item.allowDroppingAheadOfPlayer = true;
        item.itemSpawnsOnGround = true;
        item.syncUseFunction = usable;
        item.holdButtonUse = false;
        item.restingRotation = Vector3.zero;
        item.verticalOffset = 0.02f;
        item.spawnPositionTypes = new List<ItemGroup>();
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.clinkAudios = new AudioClip[0];
        item.grabAnim = string.Empty;
        item.useAnim = string.Empty;
        item.pocketAnim = string.Empty;
        item.throwAnim = string.Empty;
        // tips may be null when the caller passes none; every call here supplies an array.
        item.toolTips = tips;
        item.itemIcon = Icons.Sprite(typeof(T).Name, icon);
        Object.DontDestroyOnLoad(item);

        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("LP_" + typeof(T).Name);
        prefab.layer = 6;
        prefab.tag = "PhysicsProp";
        AudioSource src = prefab.AddComponent<AudioSource>();
        src.playOnAwake = false;
        // Full 3D spatial blend with linear rolloff: the ware is heard only within 40 m and at
        // full volume inside 3 m.
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 3f;
        src.maxDistance = 40f;

        BoxCollider col = prefab.AddComponent<BoxCollider>();
        col.size = size;
        col.center = center;

        ScanNodeProperties node = AddScanNode(prefab.transform, name, "From the Peddler", size: 0.4f);
        // The scan node sits at the collider center so scanning hits the middle of the item, not
        // its pivot.
        node.transform.localPosition = center;

        T ware = prefab.AddComponent<T>();
        ware.itemProperties = item;
        ware.grabbable = true;
        ware.grabbableToEnemies = true;

        item.spawnPrefab = prefab;
        Items.RegisterItem(item);
        return item;
    }

    /// <summary>Wares carry the vanilla animations/sounds of a Flashlight, so they sit in a hand naturally.</summary>
    internal static void CopyHandling()
    {
        StartOfRound sor = StartOfRound.Instance;
        if (sor == null || sor.allItemsList == null) return;
        Item flashlight = null;
        foreach (Item it in sor.allItemsList.itemsList)
            if (it != null && it.itemName == "Flashlight") { flashlight = it; break; }
        if (flashlight == null) return;
        // HelmItem, TorchItem and RemainsItem are not in this list, so they keep their own
        // handling settings.
        Item[] wares = { PipeItem, NoteItem, LanternItem, BellItem, RiftItem, DowserItem, HourglassItem, StewItem, SeedItem, FlaskItem, CompassItem, GemItem };
        foreach (Item w in wares)
        {
            // Null entries are skipped so a ware that failed to build does not stop the rest from
            // being updated.
            if (w == null) continue;
            w.grabAnim = flashlight.grabAnim;
            w.pocketAnim = flashlight.pocketAnim;
            w.throwAnim = flashlight.throwAnim;
            w.grabAnimationTime = flashlight.grabAnimationTime;
            w.grabSFX = flashlight.grabSFX;
            w.dropSFX = flashlight.dropSFX;
            w.pocketSFX = flashlight.pocketSFX;
        }
    }

    /// <summary>
    /// The remains count as scrap but are worth 0, are two-handed, and cannot be grabbed by
    /// enemies.
    /// </summary>
    private static void BuildRemains()
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "LP_PeddlerRemains";
        item.itemName = "Peddler's Remains";
        item.itemId = 74221;
        item.isScrap = true;
        item.minValue = 0;
        item.maxValue = 0;
        item.creditsWorth = 0;
        item.weight = 1.45f;
        item.twoHanded = true;
        item.twoHandedAnimation = true;
        item.canBeGrabbedBeforeGameStart = true;
        // Two-handed remains are not dropped ahead of the player, unlike the smaller wares.
        item.allowDroppingAheadOfPlayer = false;
        item.itemSpawnsOnGround = true;
        item.syncUseFunction = false;
        item.holdButtonUse = false;
        item.restingRotation = Vector3.zero;
        item.verticalOffset = 0.05f;
        item.spawnPositionTypes = new List<ItemGroup>();
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.clinkAudios = new AudioClip[0];
        item.grabAnim = string.Empty;
        item.useAnim = string.Empty;
        item.pocketAnim = string.Empty;
        item.throwAnim = string.Empty;
        item.toolTips = new string[0];
        item.itemIcon = Icons.Sprite("Remains", Icons.Lantern);
        Object.DontDestroyOnLoad(item);

        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("LP_PeddlerRemains");
        prefab.layer = 6;
        prefab.tag = "PhysicsProp";
        AudioSource src = prefab.AddComponent<AudioSource>();
        src.playOnAwake = false; src.spatialBlend = 1f; src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 3f; src.maxDistance = 40f;
        BoxCollider col = prefab.AddComponent<BoxCollider>();
        // The collider is long on Z (1.9 m) to cover a body lying flat.
        col.size = new Vector3(0.7f, 0.45f, 1.9f);
        col.center = new Vector3(0, 0.22f, 0);
        ScanNodeProperties node = AddScanNode(prefab.transform, "Peddler's Remains", "Carry him to the ship, then relight his helm", size: 0.8f);
        node.transform.localPosition = new Vector3(0, 0.4f, 0);

        PeddlerRemains r = prefab.AddComponent<PeddlerRemains>();
        r.itemProperties = item;
        r.grabbable = true;
        r.grabbableToEnemies = false;

        item.spawnPrefab = prefab;
        Items.RegisterItem(item);
        RemainsItem = item;
    }

    private static void BuildPeddler()
    {
        PeddlerPrefab = NetworkPrefabs.CreateNetworkPrefab("LP_LanternPeddler");
        var nt = PeddlerPrefab.AddComponent<NetworkTransform>();
        // Scale and X/Z rotation are never synced; only position and yaw travel over the network,
        // which is all an upright walker needs and saves bandwidth.
        nt.SyncScaleX = nt.SyncScaleY = nt.SyncScaleZ = false;
        nt.SyncRotAngleX = nt.SyncRotAngleZ = false;
        // Interpolation smooths the gaps between synced positions on clients.
        nt.Interpolate = true;
        PeddlerPrefab.AddComponent<AudioSource>();
        PeddlerPrefab.AddComponent<Peddler>();
    }

    private static void BuildChoir()
    {
        // Same network setup as the Peddler so the Choir moves the same way on every client.
        ChoirPrefab = NetworkPrefabs.CreateNetworkPrefab("LP_Choir");
        var nt = ChoirPrefab.AddComponent<NetworkTransform>();
        nt.SyncScaleX = nt.SyncScaleY = nt.SyncScaleZ = false;
        nt.SyncRotAngleX = nt.SyncRotAngleZ = false;
        nt.Interpolate = true;
        ChoirPrefab.AddComponent<AudioSource>();
        ChoirPrefab.AddComponent<Choir>();
    }

    /// <summary>Same trick the vanilla props use: a ScanNodeProperties child with a trigger collider.</summary>
    internal static ScanNodeProperties AddScanNode(Transform parent, string header, string sub, int type = 0, float size = 0.6f)
    {
        GameObject node = new GameObject("ScanNode");
        // Layer 22 is the layer the scanner looks on; a node on another layer is not found.
        node.layer = 22;
        node.transform.SetParent(parent, false);
        BoxCollider bc = node.AddComponent<BoxCollider>();
        bc.isTrigger = true;
        bc.size = Vector3.one * size;
        var sn = node.AddComponent<ScanNodeProperties>();
        sn.headerText = header;
        sn.subText = sub;
        // Readable from 1 to 20 m, and only with clear line of sight.
        sn.maxRange = 20;
        sn.minRange = 1;
        sn.requiresLineOfSight = true;
        // -1 means the node is linked to no bestiary entry.
        sn.creatureScanID = -1;
        sn.nodeType = type;
        return sn;
    }

    // The Peddler picks his stock fresh for every Peddler, from this pool.
    internal struct ItemOffer { public Item Item; public int Price; }

    private static List<ItemOffer> _pool;

    /// <summary>Everything the Peddler sells, read from the Offer List once allItemsList is filled in (needs a level to be on, hence lazy).</summary>
    internal static List<ItemOffer> Pool()
    {
        // Once a non-empty pool is built it is reused until ResetPool clears it, so edits to the
        // Offer List take effect only after a reset.
        if (_pool != null) return _pool;
        List<ItemOffer> pool = new List<ItemOffer>();
        StartOfRound sor = StartOfRound.Instance;
        // Before StartOfRound exists there is nothing to match against; a fresh empty list is
        // returned and nothing is cached.
        if (sor == null || sor.allItemsList == null) return pool;
        string[] entries = (Offers.Value ?? string.Empty).Split(',');
        foreach (string raw in entries)
        {
            // LastIndexOf so an item name that itself contains a colon still parses; only the text
            // after the final colon is read as the price. An entry with no colon or an empty name
            // (colon at index 0) is skipped.
            int colon = raw.LastIndexOf(':');
            if (colon <= 0) continue;
            string itemName = raw.Substring(0, colon).Trim();
            // Prices below 1 or non-numeric prices drop the entry, so a free or negative trade can
            // never enter the pool. Example: "Shovel:0" and "Shovel:x" are both ignored,
            // "Shovel:2" becomes a 2-gem offer.
            if (!int.TryParse(raw.Substring(colon + 1).Trim(), out int price) || price < 1) continue;
            Item found = null;
            foreach (Item it in sor.allItemsList.itemsList)
                if (it != null && it.spawnPrefab != null && string.Equals(it.itemName, itemName, System.StringComparison.OrdinalIgnoreCase)) { found = it; break; }
            if (found != null) pool.Add(new ItemOffer { Item = found, Price = price });
        }
        // An empty result is not cached, so a call made before the item list is populated, or with
        // no matching names, is retried on the next call instead of locking in an empty pool.
        if (pool.Count > 0) _pool = pool;
        Log.LogInfo("Peddler offer pool: " + pool.Count + " items available.");
        return pool;
    }

    /// <summary>
    /// Clearing the cache makes the next Pool call re-read the Offer List against the current item
    /// list.
    /// </summary>
    internal static void ResetPool() { _pool = null; }
}
