/*
 * Binds the mod's config entries, builds the network prefabs and item definitions for the gem, the
 * bought wares, the remains, the Peddler, the Choir and the Angel, then applies the Harmony
 * patches. Awake does these in a fixed order: Instance and Log first, then every Config.Bind, then
 * the blessing-odds check, then the prefab builders, and Harmony last. Config entries, items and
 * prefabs are kept in internal static fields for the rest of the mod to read. Pool and
 * AngelChances compute their results lazily and cache them. CopyHandling borrows the vanilla
 * flashlight's animations and sounds once StartOfRound and its item list exist.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LanternPeddler;

/// <summary>
/// BepInEx reads this GUID, name and version; the same strings are repeated in the constants below.
/// BepInDependency makes BepInEx load LethalLib before this plugin, because the builders call its
/// NetworkPrefabs and Items modules.
/// </summary>
[BepInPlugin("pelmetix.lanternpeddler", "LanternPeddler", "0.4.0")]
[BepInDependency("evaisa.lethallib")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id in Awake, so patches applied here are grouped under
    /// this id.
    /// </summary>
    public const string Guid = "pelmetix.lanternpeddler";
    public const string Name = "LanternPeddler";
    public const string Version = "0.4.0";

    /// <summary>
    /// The null! initialisers only silence nullable warnings; Awake assigns Log and Instance, so
    /// anything that reads them before Awake runs gets null.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;
    internal static Plugin Instance = null!;

    // Peddler config
    internal static ConfigEntry<int> SpawnChance = null!, GemShare = null!, GemSharePeddlerDay = null!, GemMin = null!, GemMinPeddlerDay = null!, SpecialsShown = null!, ItemsShown = null!, PouchCredits = null!, PeddlerHealth = null!, PeddlerHitForce = null!;
    // Choir config
    internal static ConfigEntry<bool> ChoirEnabled = null!, ChoirDisguise = null!;
    internal static ConfigEntry<int> ChoirChance = null!;
    internal static ConfigEntry<float> ChoirSecondsToKill = null!, ChoirLoseSeconds = null!, ChoirSilenceSeconds = null!, ChoirMinSpeed = null!, ChoirDelayMin = null!, ChoirDelayMax = null!, ChoirVolume = null!, ChoirSlowPerHead = null!;
    // Pitch Pipe config
    internal static ConfigEntry<float> PipeRadius = null!, PipeCalmSeconds = null!;
    internal static ConfigEntry<int> PipeUses = null!;
    internal static ConfigEntry<bool> PipeSpawns = null!;
    internal static ConfigEntry<string> ChoirWhere = null!;
    /// <summary>
    /// These string entries are free text; Offers is parsed by Pool into item and price pairs,
    /// while Roams is limited by an AcceptableValueList in Awake.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<string> Ghosts = null!, Roams = null!, Offers = null!;
    internal static BepInEx.Configuration.ConfigEntry<bool> SpawnNoLoot = null!, ScaredOfGhosts = null!, ChatCommand = null!, Fights = null!;
    internal static BepInEx.Configuration.ConfigEntry<float> Volume = null!, BellRadius = null!, BellSeconds = null!, DowserRange = null!, GildSeconds = null!, GildBonus = null!, SeedSeconds = null!, FlaskSeconds = null!;
    /// <summary>
    /// Filled in Awake with one price entry per entry of Specials.Defs and read back only through
    /// SpecialPrice, which returns 0 for any Special that never got an entry.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Special, BepInEx.Configuration.ConfigEntry<int>> Prices = new();

    // Shared network items
    internal static Item PipeItem = null!, NoteItem = null!, GemItem = null!, RemainsItem = null!, HelmItem = null!, TorchItem = null!, LanternItem = null!, BellItem = null!, RiftItem = null!, DowserItem = null!, HourglassItem = null!, StewItem = null!, SeedItem = null!, FlaskItem = null!, CompassItem = null!;
    /// <summary>
    /// Assigned by the Build methods; each is a LethalLib network prefab, so spawning code
    /// elsewhere can instantiate it on the network.
    /// </summary>
    internal static GameObject GemPrefab = null!, PeddlerPrefab = null!, ChoirPrefab = null!;

    /// <summary>
    /// Config.Bind creates each key with its default, or returns the value already stored in the
    /// config file. Every entry must be bound before AngelChances runs at the end of this block,
    /// because that method reads six of the Angel entries.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // The description says 0-100, but no AcceptableValueRange is attached, so the number is
        // stored as typed and any clamping is left to whoever reads it.
        SpawnChance = Config.Bind("Peddler", "Spawn Chance", 45, "Percent chance each day that a Peddler wanders the facility (0-100).");
        SpawnNoLoot = Config.Bind("Peddler", "Spawn On Moons Without Loot", true, "He can also turn up on moons that have no scrap or monsters (the Company, peaceful modded moons). Gems only spawn on moons with loot.");
        SpecialsShown = Config.Bind("Peddler", "Special Trades Per Peddler", 4, "How many special trades (lantern, bell, charm, care package, couriers...) each Peddler carries.");
        ItemsShown = Config.Bind("Peddler", "Plain Items Per Peddler", 2, "How many ordinary items from the Offer List each Peddler also carries.");
        Offers = Config.Bind("Peddler", "Offer List", "Stun grenade:2, Flashlight:1, Pro-flashlight:2, Shovel:2, TZP-Inhalant:2, Walkie-talkie:1, Spray paint:1, Lockpicker:3, Zap gun:4, Extension ladder:3, Radar-booster:3, Jetpack:8, Shotgun:8, Ammo:2, M1911:6, M1911 Mag:2", "Items the Peddler can offer, as 'Item name:price in gems'. Items that aren't in your game are skipped.");
        ScaredOfGhosts = Config.Bind("Peddler", "Scared Of Ghosts", true, "The Peddler packs up and leaves (with a note) as soon as a ghost turns up on the moon.");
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
        Fights = Config.Bind("Combat", "Monsters Fight The Peddler", true,
            "Hostile creatures hunt the Peddler like a player, and he swings his lantern back at them.");
        PeddlerHealth = Config.Bind("Combat", "Peddler Health", 150,
            "How much damage the Peddler can take before he falls (a player has 100).");
        PeddlerHitForce = Config.Bind("Combat", "Peddler Hit Force", 1, "How hard his lantern hits (a shovel is 1).");
        // One price entry per special trade, with apostrophes removed from the key; a name like
        // "Peddler's X" becomes the key "Peddlers X Price". If two defs share the same Kind, the
        // later Bind overwrites the earlier one in Prices.
        foreach (var d in Specials.Defs)
            Prices[d.Kind] = Config.Bind("Special Trades", d.Name.Replace("'", "") + " Price", d.Price,
                $"{d.Desc} Price in gems; 0 = never offered.");
        // AcceptableValueList makes BepInEx accept only these three strings for this key.
        Roams = Config.Bind("Peddler", "Where He Roams", "Outside", new ConfigDescription(
            "Where the Peddler wanders on days he shows up. He is placed when the moon loads, so he's there from the moment you land or not at all that day.",
            new AcceptableValueList<string>("Outside", "Inside", "Either")));
        GemShare = Config.Bind("Green Gem", "Share Of Loot Percent", 4, "Roughly what percent of the facility's loot is Green Gems on normal days. Works on every moon, whatever else is in the modpack.");
        GemSharePeddlerDay = Config.Bind("Green Gem", "Share Of Loot Percent On Peddler Days", 15, "The same, on days the Peddler is out.");
        GemMin = Config.Bind("Green Gem", "Minimum Gems Per Moon", 2, "At least this many Green Gems are placed inside on every moon with loot, even if another mod changes the loot table.");
        GemMinPeddlerDay = Config.Bind("Green Gem", "Minimum Gems On Peddler Days", 8, "The same, on days the Peddler is out.");

        ChoirEnabled = Config.Bind("The Choir", "Enabled", true,
            "A three-headed thing that sings (in the facility or out on the moon) and chases whoever it sees, always exactly as fast as they move. The longer the chase, the more its voices clash; when the dissonance peaks, the hunted player's head bursts.");
        ChoirDisguise = Config.Bind("The Choir", "Disguised As Crew", true,
            "From a distance it looks like one of the crew in a company suit (wearing a crewmate's name). When it notices you up close, its heads grow out of the body.");
        ChoirChance = Config.Bind("The Choir", "Spawn Chance", 30, "Percent chance each day that the Choir turns up (0-100).");
        ChoirDelayMin = Config.Bind("The Choir", "Earliest Arrival Seconds", 90f, "Earliest it starts singing after landing.");
        ChoirDelayMax = Config.Bind("The Choir", "Latest Arrival Seconds", 300f, "Latest it starts singing after landing.");
        ChoirSecondsToKill = Config.Bind("The Choir", "Chase Seconds Until Head Bursts", 25f,
            "How long it must chase you in plain sight, with all three heads singing, before the dissonance kills you. Closer = faster; each silenced head slows it.");
        ChoirLoseSeconds = Config.Bind("The Choir", "Seconds Out Of Sight To Lose It", 5f, "Break line of sight this long and it loses you.");
        ChoirSilenceSeconds = Config.Bind("The Choir", "Head Silenced Seconds", 12f, "How long a head stays silent after you hit or shoot it (each head separately).");
        ChoirMinSpeed = Config.Bind("The Choir", "Minimum Chase Speed", 2.6f, "It matches your speed, but never goes slower than this (so standing still doesn't save you).");
        ChoirVolume = Config.Bind("The Choir", "Volume", 1f, "Volume of its singing (0-1).");
        PipeSpawns = Config.Bind("The Choir", "Pitch Pipe Spawns With It", true,
            "Whenever the Choir turns up, a Pitch Pipe turns up too, lying somewhere nearby (same side: inside or outside).");
        PipeRadius = Config.Bind("The Choir", "Pitch Pipe Range", 40f, "How far away the Choir can hear the Pitch Pipe (metres). A Choir that is hunting you always hears it, however far away it is.");
        PipeCalmSeconds = Config.Bind("The Choir", "Pitch Pipe Calm Seconds", 25f,
            "How long the Choir stays calm after hearing it: it drops the chase, its dissonance drains away, its heads sink back in, and it won't notice anyone.");
        PipeUses = Config.Bind("The Choir", "Pitch Pipe Breaths", 3, "How many times you can blow it before it's spent (0 = unlimited).");
        ChoirSlowPerHead = Config.Bind("The Choir", "Slowdown Per Silenced Head Percent", 25f,
            "Each of its three heads has its own hitbox. Every head you hit or shoot chokes silent for a while: it stops adding to the dissonance and slows the chase by this much (up to 30). Silence all three and it crawls - it never stops.");
        // The same kind of list limits the Choir spawn side to these four values.
        ChoirWhere = Config.Bind("The Choir", "Spawn Location", "Both", new ConfigDescription(
            "Where it turns up: Inside (the facility), Outside (on the moon), Both (either one, 50/50 each day), or Inside And Outside (one of each - mostly for testing).",
            new AcceptableValueList<string>("Both", "Inside", "Outside", "Inside And Outside")));

        // Angel
        AngelEnabled = Config.Bind("The Angel", "Enabled", true,
            "A too-tall crewmate angel with tin-foil wings and a broken neon halo drifts through the facility towards anyone on their own, opens its arms, and grabs them for a 2.5 s blessing (hit it to interrupt). The blessing is rolled when the grab connects. It never hurts anyone.");
        AngelChance = Config.Bind("The Angel", "Spawn Chance", 25, "Percent chance each day that an angel descends into the facility (0-100).");
        AngelDelayMin = Config.Bind("The Angel", "Earliest Arrival Seconds", 60f, "Earliest it appears after landing.");
        AngelDelayMax = Config.Bind("The Angel", "Latest Arrival Seconds", 240f, "Latest it appears after landing.");
        AngelLoneRadius = Config.Bind("The Angel", "Alone Radius", 12f, "A player counts as alone when no living teammate is within this many metres.");
        AngelChannel = Config.Bind("The Angel", "Grab Channel Seconds", 2.5f, "How long it holds you before the blessing lands. A teammate hitting it (or a stun grenade) during this time cancels everything.");
        AngelImmunity = Config.Bind("The Angel", "Immunity Seconds", 60f, "After any release or teleport, that player can't be grabbed again for this long.");
        AngelRecovery = Config.Bind("The Angel", "Recovery Seconds", 20f, "After a blessing it drifts away and won't look for anyone for this long.");
        AngelSalvation = Config.Bind("The Angel Blessings", "Salvation Chance", 70, "Teleports you into the ship; all your equipment and scrap drop where you were grabbed. The six chances must add up to 100.");
        AngelFavor = Config.Bind("The Angel Blessings", "Favor Chance", 10, "Teleports you into the ship with your whole inventory.");
        AngelProcession = Config.Bind("The Angel Blessings", "Procession Chance", 5, "Drags you round the facility by an ankle (you keep everything; you can look and talk but not move or attack).");
        AngelAbundance = Config.Bind("The Angel Blessings", "Abundance Chance", 5,
            "Shakes you three times; one copy of each eligible scrap item you carry falls to the floor (same value). Each item can only ever be copied once, and copies never copy.");
        AngelFailed = Config.Bind("The Angel Blessings", "Failed Ascension Chance", 5, "The whole ceremony, then a dry click: you drop back at its feet, unharmed, your items scattered round you.");
        AngelTransfig = Config.Bind("The Angel Blessings", "Transfiguration Chance", 5, "You swap places with a random teammate, wherever they are (even the ship or out on the moon), both keeping what you carry.");
        AngelSaintChance = Config.Bind("The Angel Blessings", "Saint Die Chance", 10,
            "Chance (0-100) that a blessing also leaves a Saint die from Emergency Dice at your feet. Needs the Emergency Dice mod; without it nothing drops.");
        AngelReviveEnabled = Config.Bind("The Angel Resurrection", "Enabled", true,
            "When a crewmate dies in the facility, the angel may call their body to it and bring them back to life - then keep holding them and run off with them.");
        AngelReviveChance = Config.Bind("The Angel Resurrection", "Chance Per Death Percent", 35,
            "Chance that a death in the facility is answered (only if the angel isn't already holding someone, and the body is lying in the facility).");
        AngelCarrySeconds = Config.Bind("The Angel Resurrection", "Carry Seconds", 20f, "How long it runs off holding the revived player before setting them down. A teammate's hit or a stun frees them sooner.");
        AngelCarrySpeed = Config.Bind("The Angel Resurrection", "Carry Run Speed", 4.2f, "How fast it runs while carrying them (a crewmate walks at about 4.6).");
        AngelHoardEnabled = Config.Bind("The Angel Hoarding", "Enabled", true,
            "Every so often it picks up a piece of loose scrap in the facility and carries it to a pile by the main entrance.");
        AngelHoardSeconds = Config.Bind("The Angel Hoarding", "Seconds Between Trips", 45f, "How often it goes to fetch scrap (from the moment it appears).");
        AngelHoardBolder = Config.Bind("The Angel Hoarding", "Hoarding Makes It Bolder", true,
            "Every piece it has hoarded (up to 10) makes it faster and less patient, lets it spot you from further away, and makes 'alone' mean less. Its halo burns redder as it goes.");
        AngelProcessionSeconds = Config.Bind("The Angel Blessings", "Procession Max Seconds", 60f, "Longest it drags you before setting you down with a bow.");
        AngelLoosenEvery = Config.Bind("The Angel Blessings", "Procession Grip Loosens Every Seconds", 15f, "During the procession its grip loosens this often...");
        AngelLoosenWindow = Config.Bind("The Angel Blessings", "Procession Grip Loose Seconds", 1.6f, "...for this long. Interact (E) while it's loose to break free.");
        AngelDupeWeapons = Config.Bind("The Angel Blessings", "Abundance Copies Weapons", false, "Let Abundance copy weapons that count as scrap (shotguns, knives...). Keys, bodies and containers are never copied.");
        AngelDupeExclude = Config.Bind("The Angel Blessings", "Abundance Never Copies", "", "Extra item names Abundance must never copy, comma separated.");
        AngelVolume = Config.Bind("The Angel", "Volume", 1f, "Volume of the angel's sounds.");
        // Called here so the blessing odds are checked, and a warning logged if needed, at load
        // rather than on the first grab; the result is cached for later calls.
        AngelChances();

        // If any builder throws, the error is logged and Awake returns before Harmony runs, so no
        // patches are applied. Prefabs and items that were built before the failure stay
        // registered.
        try
        {
            BuildGem();
            BuildPeddler();
            BuildChoir();
            BuildAngel();
            BuildWares();
            BuildRemains();
        }
        catch (Exception e) { Log.LogError($"Lantern Peddler setup failed: {e}"); return; }
        // Patches.Apply receives this instance and applies the mod's patches through it.
        var h = new Harmony(Guid);
        Patches.Apply(h);
        Log.LogInfo($"{Name} {Version} loaded.");
    }

    /// <summary>What one bought item costs; 0 means the trade is switched off in config.</summary>
    internal static int SpecialPrice(Special k) => Prices.TryGetValue(k, out var c) ? c.Value : 0;

    /// <summary>
    /// Builds the Green Gem as a scrap Item worth 20 to 45, gives it a network prefab with a mesh
    /// child, a collider, a scan node and a GreenGem component, then registers it with LethalLib as
    /// scrap on every level type with rarity 20.
    /// </summary>
    private static void BuildGem()
    {
        GemItem = ScriptableObject.CreateInstance<Item>();
        GemItem.name = "LP_GreenGemItem";
        GemItem.itemName = "Green Gem";
        // Every item built in this file gets its own fixed id starting from this one; a new item
        // needs an id that none of the others use.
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
        // Scrap settings: the value is rolled between minValue and maxValue, and the sale
        // percentage is set explicitly rather than left at the Item default.
        GemItem.highestSalePercentage = 80;
        GemItem.restingRotation = new Vector3(0, 0, 0);
        GemItem.verticalOffset = 0.06f;
        // The lists and arrays are set to empty instead of null, so game code that iterates them
        // finds nothing to do.
        GemItem.spawnPositionTypes = new List<ItemGroup>();
        GemItem.meshVariants = Array.Empty<Mesh>();
        GemItem.materialVariants = Array.Empty<Material>();
        GemItem.clinkAudios = Array.Empty<AudioClip>();
        // The animation names start empty; CopyHandling later replaces grab, pocket and throw with
        // the flashlight's values.
        GemItem.grabAnim = GemItem.useAnim = GemItem.pocketAnim = GemItem.throwAnim = string.Empty;
        GemItem.toolTips = Array.Empty<string>();
        GemItem.itemIcon = Art.GemIcon();
        // DontDestroyOnLoad keeps the ScriptableObject alive across scene loads, since the same
        // Item is registered once for the whole session.
        UnityEngine.Object.DontDestroyOnLoad(GemItem);

        GemPrefab = NetworkPrefabs.CreateNetworkPrefab("LP_GreenGem");
        // Every item prefab in this file gets this same layer and tag.
        GemPrefab.layer = 6; GemPrefab.tag = "PhysicsProp";
        GemPrefab.AddComponent<AudioSource>().playOnAwake = false;
        // The visible mesh sits on a child with the same layer, so the root keeps only the
        // collider, the audio source and the item script.
        var model = new GameObject("Model"); model.layer = 6;
        model.transform.SetParent(GemPrefab.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = Art.GemMesh();
        model.AddComponent<MeshRenderer>();
        var col = GemPrefab.AddComponent<BoxCollider>(); col.center = Vector3.zero; col.size = new Vector3(0.12f, 0.16f, 0.12f);
        // Node type 2 here, while the wares and the remains use 0.
        AddScanNode(GemPrefab.transform, "Green Gem", "The Peddler wants these.", 2, 0.4f);
        var gem = GemPrefab.AddComponent<GreenGem>();
        gem.itemProperties = GemItem;
        gem.grabbable = true;
        gem.grabbableToEnemies = true;
        // mainObjectRenderer points at the child's renderer, because the root object has no
        // MeshRenderer of its own.
        gem.mainObjectRenderer = model.GetComponent<MeshRenderer>();
        // Linking spawnPrefab back to the prefab is what lets spawning this Item produce the
        // GreenGem object.
        GemItem.spawnPrefab = GemPrefab;
        Items.RegisterScrap(GemItem, 20, LethalLib.Modules.Levels.LevelTypes.All);
    }

    /// <summary>
    /// Builds every shop ware through Ware, storing each resulting Item in its static field; the
    /// tooltips given here become the item's control hints.
    /// </summary>
    private static void BuildWares()
    {
        LanternItem = Ware<PeddlerLantern>("Peddler's Lantern", 74211, 1.05f, Icons.Lantern, new Vector3(0.18f, 0.32f, 0.18f), new Vector3(0, 0.15f, 0), false);
        BellItem = Ware<StillnessBell>("Stillness Bell", 74212, 1.03f, Icons.Bell, new Vector3(0.16f, 0.30f, 0.16f), new Vector3(0, 0.15f, 0), true, "Ring : [LMB]");
        RiftItem = Ware<RiftCharm>("Rift Charm", 74213, 1.00f, Icons.Rift, new Vector3(0.10f, 0.20f, 0.06f), new Vector3(0, 0.10f, 0), true, "To nearest friend : [LMB]", "To the ship : [Q]");
        // Set after Ware returns because Ware only sets syncUseFunction; this extra flag covers
        // the Rift Charm's second action, the [Q] tooltip.
        RiftItem.syncInteractLRFunction = true;
        DowserItem = Ware<LootDowser>("Loot Dowser", 74214, 1.02f, Icons.Dowser, new Vector3(0.12f, 0.26f, 0.06f), new Vector3(0, 0.12f, 0), false);
        HourglassItem = Ware<GildedHourglass>("Gilded Hourglass", 74215, 1.02f, Icons.Hourglass, new Vector3(0.13f, 0.24f, 0.13f), new Vector3(0, 0.12f, 0), true, "Turn it over : [LMB]");
        StewItem = Ware<PeddlerStew>("Peddler's Stew", 74216, 1.04f, Icons.Stew, new Vector3(0.18f, 0.09f, 0.18f), new Vector3(0, 0.045f, 0), true, "Eat : [LMB]");
        SeedItem = Ware<GemSeed>("Gem Seed", 74217, 1.00f, Icons.Seed, new Vector3(0.10f, 0.12f, 0.10f), new Vector3(0, 0.06f, 0), false);
        FlaskItem = Ware<WarmthFlask>("Warmth Flask", 74218, 1.03f, Icons.Flask, new Vector3(0.11f, 0.20f, 0.06f), new Vector3(0, 0.10f, 0), true, "Drink : [LMB]");
        HelmItem = Ware<DarkLantern>("Peddler's Lantern Helm", 74222, 1.08f, Icons.Lantern, new Vector3(0.27f, 0.48f, 0.27f), new Vector3(0, 0.22f, 0), false, "Light it / set it on him : [LMB]");
        TorchItem = Ware<KindlingTorch>("Kindling Torch", 74223, 1.02f, Icons.Torch, new Vector3(0.08f, 0.50f, 0.08f), new Vector3(0, 0.24f, 0), false);
        // Only the helm turns on saveItemVariable.
        HelmItem.saveItemVariable = true;
        // The Item stored in PipeItem is named "Pitch Flute" in game while its component type is
        // PitchPipe; the internal asset name comes from the type, the display name from this
        // string.
        PipeItem = Ware<PitchPipe>("Pitch Flute", 74226, 1.00f, Icons.Flute, new Vector3(0.055f, 0.055f, 0.31f), new Vector3(0, 0.026f, 0.152f), true, "Play the true tune : [LMB]");
        NoteItem = Ware<PeddlerNote>("Peddler's Note", 74224, 1.00f, Icons.Scroll, new Vector3(0.20f, 0.03f, 0.15f), new Vector3(0, 0.015f, 0), false, "Read : [LMB]");
        CompassItem = Ware<WayfinderCompass>("Wayfinder Compass", 74219, 1.01f, Icons.Compass, new Vector3(0.13f, 0.05f, 0.13f), new Vector3(0, 0.025f, 0), false);
    }

    /// <summary>
    /// Generic builder for a non-scrap ware: an Item worth nothing with the given weight, icon and
    /// tooltips, and a "LP_" + type-name network prefab carrying a 3D AudioSource, a box collider,
    /// a scan node and a T component. It is registered with RegisterItem, not RegisterScrap, so it
    /// is not added to any moon's loot table.
    /// </summary>
    private static Item Ware<T>(string name, int id, float weight, string[] icon, Vector3 size, Vector3 center, bool usable, params string[] tips) where T : WareItem
    {
        var it = ScriptableObject.CreateInstance<Item>();
        // The asset name and prefab name both come from typeof(T).Name, so two wares built with
        // the same T would collide on the prefab name.
        it.name = "LP_" + typeof(T).Name;
        it.itemName = name;
        it.itemId = id;
        it.isScrap = false;
        it.creditsWorth = 0;
        it.minValue = 0;
        it.maxValue = 0;
        it.weight = weight;
        it.twoHanded = false;
        it.twoHandedAnimation = false;
        it.canBeGrabbedBeforeGameStart = true;
        it.allowDroppingAheadOfPlayer = true;
        it.itemSpawnsOnGround = true;
        // usable maps straight to syncUseFunction; wares passed false are built with it off.
        it.syncUseFunction = usable;
        it.holdButtonUse = false;
        it.restingRotation = Vector3.zero;
        it.verticalOffset = 0.02f;
        it.spawnPositionTypes = new List<ItemGroup>();
        it.meshVariants = Array.Empty<Mesh>();
        it.materialVariants = Array.Empty<Material>();
        it.clinkAudios = Array.Empty<AudioClip>();
        it.grabAnim = it.useAnim = it.pocketAnim = it.throwAnim = string.Empty;
        it.toolTips = tips;
        // The icon sprite is built from the type name and the given icon rows.
        it.itemIcon = Icons.Sprite(typeof(T).Name, icon);
        UnityEngine.Object.DontDestroyOnLoad(it);

        var go = NetworkPrefabs.CreateNetworkPrefab("LP_" + typeof(T).Name);
        go.layer = 6; go.tag = "PhysicsProp";
        var src = go.AddComponent<AudioSource>();
        // Fully 3D sound with linear falloff: full volume within 3 m, fading to silence at 40 m.
        src.playOnAwake = false; src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 3f; src.maxDistance = 40f;
        var col = go.AddComponent<BoxCollider>(); col.size = size; col.center = center;
        // Subtext "From the Peddler" and type 0 for every ware. The node is moved to the collider
        // centre so it sits on the item's body instead of at the prefab's origin.
        var node = AddScanNode(go.transform, name, "From the Peddler", 0, 0.4f);
        node.transform.localPosition = center;
        var ware = go.AddComponent<T>();
        ware.itemProperties = it;
        ware.grabbable = true;
        ware.grabbableToEnemies = true;
        it.spawnPrefab = go;
        Items.RegisterItem(it);
        return it;
    }

    /// <summary>
    /// Copies grab, pocket and throw animations, grab timing and the grab, drop and pocket sounds
    /// from the vanilla item named exactly "Flashlight" onto the listed mod items. It needs
    /// StartOfRound and its item list to exist; if they, or the flashlight, are missing, it returns
    /// and the items keep their empty animation names. Calling it again only reassigns the same
    /// values.
    /// </summary>
    internal static void CopyHandling()
    {
        StartOfRound a = StartOfRound.Instance;
        if (a == null || a.allItemsList == null) return;
        Item copySound = null;
        foreach (var it in a.allItemsList.itemsList)
            if (it != null && it.itemName == "Flashlight") { copySound = it; break; }
        if (copySound == null) return;
        // HelmItem, TorchItem and RemainsItem are not in this list, so they keep the values set
        // when they were built. useAnim is not copied for any item.
        foreach (var it in new[] { PipeItem, NoteItem, LanternItem, BellItem, RiftItem, DowserItem, HourglassItem, StewItem, SeedItem, FlaskItem, CompassItem, GemItem })
        {
            // Skips entries a failed or partial setup left null.
            if (it == null) continue;
            it.grabAnim = copySound.grabAnim;
            it.pocketAnim = copySound.pocketAnim;
            it.throwAnim = copySound.throwAnim;
            it.grabAnimationTime = copySound.grabAnimationTime;
            it.grabSFX = copySound.grabSFX;
            it.dropSFX = copySound.dropSFX;
            it.pocketSFX = copySound.pocketSFX;
        }
    }

    /// <summary>
    /// Builds the Peddler's Remains: a two-handed scrap Item worth 0 with a larger collider, a
    /// raised scan node and a PeddlerRemains component. Like the wares it uses RegisterItem, so it
    /// does not appear in loot tables.
    /// </summary>
    private static void BuildRemains()
    {
        var it = ScriptableObject.CreateInstance<Item>();
        it.name = "LP_PeddlerRemains";
        it.itemName = "Peddler's Remains";
        it.itemId = 74221;
        it.isScrap = true;
        it.minValue = 0; it.maxValue = 0; it.creditsWorth = 0;
        it.weight = 1.45f;
        it.twoHanded = true; it.twoHandedAnimation = true;
        // Unlike the gem and the wares, allowDroppingAheadOfPlayer is false for this item.
        it.canBeGrabbedBeforeGameStart = true; it.allowDroppingAheadOfPlayer = false; it.itemSpawnsOnGround = true;
        it.syncUseFunction = false; it.holdButtonUse = false;
        it.restingRotation = Vector3.zero; it.verticalOffset = 0.05f;
        it.spawnPositionTypes = new List<ItemGroup>();
        it.meshVariants = Array.Empty<Mesh>(); it.materialVariants = Array.Empty<Material>(); it.clinkAudios = Array.Empty<AudioClip>();
        it.grabAnim = it.useAnim = it.pocketAnim = it.throwAnim = string.Empty;
        it.toolTips = Array.Empty<string>();
        // The remains reuse the lantern's icon rows under the sprite name "Remains".
        it.itemIcon = Icons.Sprite("Remains", Icons.Lantern);
        UnityEngine.Object.DontDestroyOnLoad(it);

        var go = NetworkPrefabs.CreateNetworkPrefab("LP_PeddlerRemains");
        go.layer = 6; go.tag = "PhysicsProp";
        var src = go.AddComponent<AudioSource>();
        src.playOnAwake = false; src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear; src.minDistance = 3f; src.maxDistance = 40f;
        var col = go.AddComponent<BoxCollider>();
        // A long, low box, 1.9 m along Z, lifted by half its height, so the collider rests on the
        // ground at the prefab's origin.
        col.size = new Vector3(0.7f, 0.45f, 1.9f);
        col.center = new Vector3(0, 0.22f, 0);
        var node = AddScanNode(go.transform, "Peddler's Remains", "Carry him to the ship, then relight his helm", 0, 0.8f);
        node.transform.localPosition = new Vector3(0, 0.4f, 0);
        var rem = go.AddComponent<PeddlerRemains>();
        rem.itemProperties = it;
        rem.grabbable = true;
        // Enemies cannot grab the remains, unlike the gem and the wares.
        rem.grabbableToEnemies = false;
        it.spawnPrefab = go;
        Items.RegisterItem(it);
        RemainsItem = it;
    }

    /// <summary>
    /// Creates the Peddler network prefab: a NetworkTransform, an AudioSource and the Peddler
    /// component. The Choir and Angel builders below follow the same pattern with their own
    /// components.
    /// </summary>
    private static void BuildPeddler()
    {
        PeddlerPrefab = NetworkPrefabs.CreateNetworkPrefab("LP_LanternPeddler");
        var nt = PeddlerPrefab.AddComponent<Unity.Netcode.Components.NetworkTransform>();
        // Only position and yaw are synced; scale and X/Z rotation are left out of the network
        // state, and interpolation smooths movement on clients.
        nt.SyncScaleX = nt.SyncScaleY = nt.SyncScaleZ = false;
        nt.SyncRotAngleX = nt.SyncRotAngleZ = false;
        nt.Interpolate = true;
        PeddlerPrefab.AddComponent<AudioSource>();
        PeddlerPrefab.AddComponent<Peddler>();
    }

    private static void BuildChoir()
    {
        ChoirPrefab = NetworkPrefabs.CreateNetworkPrefab("LP_Choir");
        var nt = ChoirPrefab.AddComponent<Unity.Netcode.Components.NetworkTransform>();
        nt.SyncScaleX = nt.SyncScaleY = nt.SyncScaleZ = false;
        nt.SyncRotAngleX = nt.SyncRotAngleZ = false;
        nt.Interpolate = true;
        ChoirPrefab.AddComponent<AudioSource>();
        ChoirPrefab.AddComponent<Choir>();
    }

    // The Angel
    internal static ConfigEntry<bool> AngelEnabled = null!, AngelDupeWeapons = null!;
    internal static ConfigEntry<bool> AngelReviveEnabled = null!, AngelHoardEnabled = null!, AngelHoardBolder = null!;
    internal static ConfigEntry<int> AngelSaintChance = null!;
    internal static ConfigEntry<int> AngelChance = null!, AngelSalvation = null!, AngelFavor = null!, AngelProcession = null!, AngelAbundance = null!, AngelFailed = null!, AngelTransfig = null!, AngelReviveChance = null!;
    internal static ConfigEntry<float> AngelDelayMin = null!, AngelDelayMax = null!, AngelChannel = null!, AngelLoneRadius = null!, AngelImmunity = null!, AngelRecovery = null!, AngelProcessionSeconds = null!;
    internal static ConfigEntry<float> AngelLoosenEvery = null!, AngelLoosenWindow = null!, AngelVolume = null!, AngelCarrySeconds = null!, AngelCarrySpeed = null!, AngelHoardSeconds = null!;
    internal static ConfigEntry<string> AngelDupeExclude = null!;
    internal static GameObject AngelPrefab = null!;
    /// <summary>
    /// Cache for AngelChances. Once set, later edits to the six blessing entries are not read again
    /// in this session.
    /// </summary>
    private static int[]? _angelChances;

    private static void BuildAngel()
    {
        AngelPrefab = NetworkPrefabs.CreateNetworkPrefab("LP_Angel");
        var nt = AngelPrefab.AddComponent<Unity.Netcode.Components.NetworkTransform>();
        nt.SyncScaleX = nt.SyncScaleY = nt.SyncScaleZ = false;
        nt.SyncRotAngleX = nt.SyncRotAngleZ = false;
        nt.Interpolate = true;
        AngelPrefab.AddComponent<AudioSource>();
        AngelPrefab.AddComponent<Angel>();
    }

    /// <summary>The six blessing odds, in Blessing order. If the config doesn't add up to exactly 100
    /// (or a value is negative) the whole lot falls back to the defaults, so typos can't skew the table.</summary>
    internal static int[] AngelChances()
    {
        // After the first call, every call returns the same array.
        if (_angelChances != null) return _angelChances;
        // The order here is the order the result is indexed in: Salvation, Favor, Procession,
        // Abundance, Failed, Transfiguration.
        var c = new[] { AngelSalvation.Value, AngelFavor.Value, AngelProcession.Value, AngelAbundance.Value, AngelFailed.Value, AngelTransfig.Value };
        int sum = 0; bool bad = false;
        // Negatives are flagged separately because the sum alone can hide them; for example -5
        // with 105 spread over the rest still sums to 100 but is rejected.
        foreach (var v in c) { if (v < 0) bad = true; sum += v; }
        // Example: 70/10/5/5/5/10 sums to 105, so the warning is logged and the defaults below are
        // used instead.
        if (bad || sum != 100)
        {
            Log.LogWarning($"The Angel's six blessing chances add up to {sum}% (each must be 0 or more, and the total exactly 100). Using the defaults 70/10/5/5/5/5 instead.");
            c = new[] { 70, 10, 5, 5, 5, 5 };
        }
        // The cache holds either the checked config values or the defaults, never a rejected
        // table.
        return _angelChances = c;
    }

    /// <summary>
    /// Adds a "ScanNode" child on layer 22 with a trigger cube of side size and scan properties
    /// that show header and sub between 1 and 20 m, with line of sight required. It returns the
    /// properties so callers can reposition the node, as Ware and BuildRemains do.
    /// </summary>
    internal static ScanNodeProperties AddScanNode(Transform parent, string header, string sub, int type, float size)
    {
        var n = new GameObject("ScanNode"); n.layer = 22;
        n.transform.SetParent(parent, false);
        var c = n.AddComponent<BoxCollider>(); c.isTrigger = true; c.size = Vector3.one * size;
        var s = n.AddComponent<ScanNodeProperties>();
        s.headerText = header; s.subText = sub;
        s.maxRange = 20; s.minRange = 1; s.requiresLineOfSight = true; s.creatureScanID = -1;
        s.nodeType = type;
        return s;
    }

    /// <summary>
    /// Cached offer list; it stays null until a call finds at least one matching item, and
    /// ResetPool clears it.
    /// </summary>
    private static List<ItemOffer>? _pool;

    /// <summary>
    /// Pairs an item from the game's own item list with its price in gems.
    /// </summary>
    internal struct ItemOffer { public Item Item; public int Price; }

    /// <summary>
    /// Parses Offers as comma-separated "name:price" pairs and matches each name against the game's
    /// item list, ignoring case. For example, "M1911 Mag:2" splits at its last colon into the name
    /// "M1911 Mag" and the price 2. Entries with no name, no colon, a non-numeric price or a price
    /// below 1 are dropped, and so are names with no matching item that has a spawn prefab.
    /// </summary>
    internal static List<ItemOffer> Pool()
    {
        if (_pool != null) return _pool;
        var list = new List<ItemOffer>();
        var sor = StartOfRound.Instance;
        // Returns an empty list without caching it, so a later call after StartOfRound loads tries
        // again.
        if (sor == null || sor.allItemsList == null) return list;         // prefabs missing: nothing to offer
        foreach (var raw in (Offers.Value ?? "").Split(','))
        {
            int colon = raw.LastIndexOf(':');
            // LastIndexOf means only the final colon separates name from price; a colon at index 0
            // means an empty name, so the entry is skipped.
            if (colon <= 0) continue;
            string name = raw.Substring(0, colon).Trim();
            if (!int.TryParse(raw.Substring(colon + 1).Trim(), out int price) || price < 1) continue;
            Item found = null;
            foreach (var it in sor.allItemsList.itemsList)
                if (it != null && it.spawnPrefab != null && string.Equals(it.itemName, name, StringComparison.OrdinalIgnoreCase)) { found = it; break; }
            if (found != null) list.Add(new ItemOffer { Item = found, Price = price });
        }
        // Only a non-empty list is cached, so if nothing matched, the parse and the log line below
        // run again on every call.
        if (list.Count > 0) _pool = list;
        Log.LogInfo($"Peddler offer pool: {list.Count} items available.");
        return list;
    }

    /// <summary>
    /// The next Pool call parses the current Offers value again against whatever item list is
    /// loaded then.
    /// </summary>
    internal static void ResetPool() => _pool = null;          // a new game may load different items
}
