// The stand-in host's own part: a small made-up game that boots, loads plug-ins the way the mod
// loader does, opens a lobby (the ship, four players, the terminal, the store's items), lands on a
// made-up moon (a ship yard outside, a facility below y = -100), runs frames and takes a player's
// input. Nothing here is the real game; it gives the plug-in what it reaches for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace StandIn
{
    public sealed class Game
    {
        public static Game Current { get; private set; }
        public readonly List<BaseUnityPlugin> Plugins = new();
        public PlayerControllerB[] Players { get; private set; } = Array.Empty<PlayerControllerB>();
        public PlayerControllerB Me => Players.Length > 0 ? Players[0] : null;
        public NetworkManager Net { get; private set; }
        public Terminal Terminal { get; private set; }
        public List<Item> Store { get; } = new();
        public Dictionary<string, EnemyType> Enemies { get; } = new();
        public GameObject Moon { get; private set; }
        private int _outboxShown;
        private readonly Dictionary<AudioSource, int> _heard = new();

        public static readonly string[] Names = { "Host", "Ada", "Ben", "Cy" };
        /// <summary>The ship's room: the box the crew stands in, at the yard's middle.</summary>
        public static readonly Bounds ShipRoom = new(new Vector3(0f, 1.5f, 0f), new Vector3(12f, 4f, 8f));
        public static readonly Vector3 MainEntrance = new(0f, 0f, 60f), InsideEntrance = new(0f, -200f, -50f);

        /// <summary>Starts the game as the host and loads each plug-in the way the mod loader does: its
        /// config file goes into configFolder, its class is added to the loader's object.</summary>
        public static Game Boot(string configFolder, params Assembly[] plugins)
        {
            var g = Current = new Game();
            g.Net = NetworkManager.StartAsHost();
            // Clients 1 to 3 are listed as connected by adding their ids straight to the list,
            // with no connection made; in Unity Netcode this list is read-only and fills only as
            // clients actually connect.
            for (ulong i = 1; i < 4; i++) g.Net.ConnectedClientsIds.Add(i);
            var root = new GameObject("GameManagers");
            root.AddComponent<GameNetworkManager>();
            root.AddComponent<SoundManager>().tempAudio1 = root.AddComponent<AudioSource>();
            root.AddComponent<IngamePlayerSettings>();
            BaseUnityPlugin.ConfigFolder = configFolder;
            var loader = new GameObject("BepInEx_Manager");
            // Every type marked BepInPlugin is added in assembly and type order, with no
            // dependency, incompatibility or process checks; the BepInEx chainloader sorts
            // plug-ins by their declared dependencies and skips those whose checks fail.
            foreach (var asm in plugins)
                foreach (var t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                    g.Plugins.Add((BaseUnityPlugin)loader.AddComponent(t));
            return g;
        }

        /// <summary>A new lobby: the ship, the four players, the terminal, and StartOfRound's Awake.</summary>
        public void StartLobby()
        {
            var ship = new GameObject("Ship");
            var items = ScriptableObject.CreateInstance<AllItemsList>();
            foreach (var (name, price, kind) in StoreItems) { var it = MakeItem(name, kind, false, 0, 0); it.creditsWorth = price; items.itemsList.Add(it); Store.Add(it); }
            foreach (var (name, min, max, _) in ScrapItems) items.itemsList.Add(MakeItem(name, typeof(PhysicsProp), true, min, max));
            items.itemsList.Add(MakeItem("Key", typeof(KeyItem), false, 0, 0));
            items.itemsList.Add(MakeItem("Body", typeof(RagdollGrabbableObject), true, 0, 0));
            MakeEnemy("Hoarding bug", typeof(HoarderBugAI), 2.5f, true, false);
            MakeEnemy("Crawler", typeof(CrawlerAI), 5f, true, false);
            MakeEnemy("Girl", typeof(DressGirlAI), 4f, false, false);
            MakeEnemy("Manticoil", typeof(DoublewingAI), 4f, true, true);
            MakeEnemy("Masked", typeof(MaskedPlayerEnemy), 3.5f, true, false);

            var hudGo = new GameObject("Systems");
            hudGo.AddComponent<HUDManager>();
            HUDManager.Instance.gasHelmetAnimator = HUDManager.Instance.gameOverAnimator = hudGo.AddComponent<Animator>();
            HUDManager.Instance.audioListenerLowPass = hudGo.AddComponent<AudioLowPassFilter>();
            hudGo.AddComponent<TimeOfDay>();
            hudGo.AddComponent<QuickMenuManager>();
            Terminal = hudGo.AddComponent<Terminal>();
            Terminal.buyableItemsList = Store.ToArray();
            hudGo.AddComponent<NetworkObject>().Spawn();
            var rm = hudGo.AddComponent<RoundManager>();
            rm.spawnedScrapContainer = new GameObject("SpawnedScrap").transform;
            hudGo.AddComponent<ItemDropship>();

            Players = new PlayerControllerB[4];
            var objs = new GameObject[4];
            for (int i = 0; i < 4; i++)
            {
                var go = objs[i] = new GameObject("Player (" + i + ")");
                go.transform.position = new Vector3(-3f + 2f * i, 0f, 0f);
                var p = Players[i] = go.AddComponent<PlayerControllerB>();
                p.playerUsername = Names[i]; p.playerClientId = p.actualClientId = (ulong)i;
                p.isPlayerControlled = true; p.isInHangarShipRoom = true; p.isInElevator = true;
                var cam = new GameObject("Camera");
                cam.transform.SetParent(go.transform, false);
                cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
                p.gameplayCamera = cam.AddComponent<Camera>();
                var hold = new GameObject("ItemHolder");
                hold.transform.SetParent(cam.transform, false);
                hold.transform.localPosition = new Vector3(.2f, -.2f, .5f);
                p.localItemHolder = p.serverItemHolder = hold.transform;
                p.statusEffectAudio = go.AddComponent<AudioSource>();
                p.helmetLight = cam.AddComponent<Light>();
                p.nightVisionRadar = go.AddComponent<Light>();
                p.playerBodyAnimator = go.AddComponent<Animator>();
                p.mapRadarDotAnimator = go.AddComponent<Animator>();
                p.thisController = go.AddComponent<GameNetcodeStuff.CharacterController>();
                var v = new GameObject("Voice");
                v.transform.SetParent(go.transform, false);
                p.currentVoiceChatIngameSettings = v.AddComponent<PlayerVoiceIngameSettings>();
                v.AddComponent<OccludeAudio>();
                var no = go.AddComponent<NetworkObject>();
                no.OwnerClientId = (ulong)i;
                no.Spawn();
            }
            GameNetworkManager.Instance.localPlayerController = Me;

            var sorGo = new GameObject("StartOfRound");
            sorGo.SetActive(false);
            var sor = sorGo.AddComponent<StartOfRound>();
            sor.allItemsList = items;
            sor.allPlayerScripts = Players; sor.allPlayerObjects = objs;
            sor.localPlayerController = Me;
            sor.connectedPlayersAmount = 3; sor.livingPlayers = 4;
            for (int i = 0; i < 4; i++) sor.ClientPlayerList[(ulong)i] = i;
            sor.shipLandingPosition = Child(ship, "ShipLandingPosition", Vector3.zero);
            sor.middleOfShipNode = Child(ship, "MiddleOfShip", new Vector3(0f, .5f, 0f));
            sor.elevatorTransform = ship.transform;
            sor.propsContainer = Child(ship, "Props", Vector3.zero);
            sor.playerSpawnPositions = Enumerable.Range(0, 4).Select(i => Child(ship, "Spawn" + i, new Vector3(-3f + 2f * i, 0f, 0f))).ToArray();
            sor.levels = new[] { MakeLevel("41 Experimentation", true), MakeLevel("71 Gordion", false) };
            NavMesh.AddFloor(ShipRoom.min - new Vector3(0f, ShipRoom.min.y, 0f), ShipRoom.max);
            sorGo.SetActive(true);
            Console.WriteLine("[Game] A new lobby: the ship is in orbit with " + Players.Length + " players.");
        }

        private static readonly (string name, int price, Type kind)[] StoreItems =
        {
            ("Flashlight", 15, typeof(FlashlightItem)), ("Shovel", 30, typeof(Shovel)), ("Stun grenade", 30, typeof(StunGrenadeItem)),
            ("Pro-flashlight", 25, typeof(FlashlightItem)), ("TZP-Inhalant", 120, typeof(PhysicsProp)), ("Walkie-talkie", 12, typeof(PhysicsProp)),
            ("Spray paint", 50, typeof(PhysicsProp)), ("Lockpicker", 20, typeof(PhysicsProp)), ("Zap gun", 400, typeof(PhysicsProp)),
            ("Extension ladder", 60, typeof(PhysicsProp)), ("Radar-booster", 60, typeof(PhysicsProp)), ("Jetpack", 700, typeof(PhysicsProp)),
        };
        private static readonly (string name, int min, int max, int rarity)[] ScrapItems =
        {
            ("Large axle", 36, 56, 30), ("Brass bell", 48, 80, 20), ("Cash register", 80, 160, 10), ("Gold bar", 102, 210, 5),
            ("Magnifying glass", 60, 84, 20), ("Toy robot", 56, 88, 20), ("Shotgun", 60, 90, 2),
        };

        private static Transform Child(GameObject parent, string name, Vector3 local)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = local;
            return g.transform;
        }

        private Item MakeItem(string name, Type kind, bool scrap, int min, int max)
        {
            var it = ScriptableObject.CreateInstance<Item>();
            it.itemName = it.name = name; it.isScrap = scrap; it.minValue = min; it.maxValue = max;
            it.grabAnim = "HoldLung"; it.pocketAnim = "Pocket"; it.throwAnim = "Throw"; it.grabAnimationTime = .3f;
            it.grabSFX = AudioClip.Create(name + " grab", 10, 1, 44100, false);
            it.dropSFX = AudioClip.Create(name + " drop", 10, 1, 44100, false);
            it.pocketSFX = AudioClip.Create(name + " pocket", 10, 1, 44100, false);
            it.twoHanded = name == "Extension ladder" || name == "Cash register";
            if (kind == typeof(ShotgunItem) || name == "Shotgun") { kind = typeof(ShotgunItem); it.isDefensiveWeapon = true; }
            var go = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab(name);
            go.AddComponent<MeshFilter>();
            var r = go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            go.AddComponent<AudioSource>();
            var node = new GameObject("ScanNode");
            node.transform.SetParent(go.transform, false);
            var sn = node.AddComponent<ScanNodeProperties>(); sn.headerText = name;
            var g = (GrabbableObject)go.AddComponent(kind);
            g.itemProperties = it; g.mainObjectRenderer = r;
            it.spawnPrefab = go;
            return it;
        }

        private void MakeEnemy(string name, Type kind, float speed, bool stunnable, bool daytime)
        {
            var t = ScriptableObject.CreateInstance<EnemyType>();
            t.enemyName = t.name = name; t.canBeStunned = stunnable; t.isDaytimeEnemy = daytime;
            var go = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab(name);
            var agent = go.AddComponent<NavMeshAgent>(); agent.speed = speed;
            go.AddComponent<Animator>();
            var ai = (EnemyAI)go.AddComponent(kind);
            ai.enemyType = t; ai.creatureAnimator = go.GetComponent<Animator>();
            t.enemyPrefab = go;
            Enemies[name] = t;
        }

        private SelectableLevel MakeLevel(string name, bool loot)
        {
            var l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.PlanetName = l.name = name; l.spawnEnemiesAndScrap = loot;
            l.levelID = loot ? 0 : 3;
            if (loot)
            {
                foreach (var (n, _, _, rarity) in ScrapItems) l.spawnableScrap.Add(new SpawnableItemWithRarity(FindItem(n), rarity));
                foreach (var e in new[] { "Hoarding bug", "Crawler", "Girl" }) l.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = Enemies[e], rarity = 10 });
                l.DaytimeEnemies.Add(new SpawnableEnemyWithRarity { enemyType = Enemies["Manticoil"], rarity = 10 });
            }
            return l;
        }

        private static Item FindItem(string name) => Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(i => i.itemName == name);

        /// <summary>Lands on a moon: lays it out, spawns the day's scrap (where it has loot) and finishes generating.</summary>
        public void Land(string moon = null)
        {
            var sor = StartOfRound.Instance;
            if (!sor.inShipPhase) { Console.WriteLine("[Game] The ship has already landed."); return; }
            var lvl = sor.levels.FirstOrDefault(l => moon == null || l.PlanetName.IndexOf(moon, StringComparison.OrdinalIgnoreCase) >= 0);
            if (lvl == null) { Console.WriteLine("[Game] No moon called " + moon + ". Moons: " + string.Join(", ", sor.levels.Select(l => l.PlanetName))); return; }
            var rm = RoundManager.Instance;
            sor.currentLevel = rm.currentLevel = TimeOfDay.Instance.currentLevel = lvl;
            sor.inShipPhase = false; sor.shipIsLeaving = false;
            sor.randomMapSeed = UnityEngine.Random.Range(1, 100000000);
            BuildMoon(lvl);
            var tod = TimeOfDay.Instance;
            tod.globalTime = 100f; tod.currentDayTimeStarted = true;
            Console.WriteLine("[Game] Landed on " + lvl.PlanetName + ".");
            if (lvl.spawnEnemiesAndScrap) rm.SpawnScrapInLevel();
            rm.FinishGeneratingNewLevelClientRpc();
            sor.shipHasLanded = true;
        }

        private void BuildMoon(SelectableLevel lvl)
        {
            Moon = new GameObject("Moon " + lvl.PlanetName);
            var rm = RoundManager.Instance;
            NavMesh.Clear();
            NavMesh.AddFloor(new Vector3(-80f, 0f, -80f), new Vector3(80f, 0f, 80f));
            var outside = new List<GameObject>();
            foreach (var p in new[] { new Vector3(-40, 0, -30), new Vector3(40, 0, -30), new Vector3(-45, 0, 30), new Vector3(45, 0, 35), new Vector3(-20, 0, 50), new Vector3(25, 0, -55), new Vector3(-60, 0, 0), new Vector3(60, 0, 0) })
                outside.Add(Node(p, "OutsideAINode"));
            rm.outsideAINodes = outside.ToArray();
            rm.insideAINodes = Array.Empty<GameObject>();
            if (!lvl.spawnEnemiesAndScrap) return;

            NavMesh.AddFloor(new Vector3(-60f, -200f, -60f), new Vector3(60f, -200f, 60f));
            var inside = new List<GameObject>();
            for (int i = 0; i < 10; i++) inside.Add(Node(new Vector3(-50f + 11f * i, -200f, (i % 2 == 0 ? 1 : -1) * (10f + 4f * i)), "AINode"));
            rm.insideAINodes = inside.ToArray();
            for (int i = 0; i < 20; i++)
            {
                var s = new GameObject("RandomScrapSpawn");
                s.transform.SetParent(Moon.transform, false);
                s.transform.position = new Vector3(-45f + 5f * i, -200f, i % 3 * 15f - 15f);
                s.AddComponent<RandomScrapSpawn>();
            }
            var outDoor = Thing<EntranceTeleport>("Main entrance", MainEntrance);
            var inDoor = Thing<EntranceTeleport>("Main entrance (inside)", InsideEntrance);
            inDoor.isEntranceToBuilding = false;
            outDoor.entrancePoint = outDoor.transform; inDoor.entrancePoint = inDoor.transform;
            Thing<DoorLock>("Locked door", new Vector3(20f, -200f, 0f)).isLocked = true;
            Thing<DoorLock>("Door", new Vector3(-20f, -200f, 0f));
            Thing<TerminalAccessibleObject>("Big door", new Vector3(0f, -200f, 20f)).isBigDoor = true;
            Thing<Turret>("Turret", new Vector3(30f, -200f, 30f));
            Thing<Landmine>("Landmine", new Vector3(-30f, -200f, 30f));
            Thing<SpikeRoofTrap>("Spike trap", new Vector3(30f, -200f, -30f));
            rm.allPoweredLights.Clear();
            for (int i = 0; i < 4; i++) rm.allPoweredLights.Add(Thing<Light>("Ceiling light", new Vector3(-30f + 20f * i, -196f, 0f)));
        }

        private GameObject Node(Vector3 p, string tag)
        {
            var n = new GameObject(tag) { tag = tag };
            n.transform.SetParent(Moon.transform, false);
            n.transform.position = p;
            return n;
        }

        private T Thing<T>(string name, Vector3 at) where T : Component
        {
            var g = new GameObject(name);
            g.transform.SetParent(Moon.transform, false);
            g.transform.position = at;
            var c = g.AddComponent<T>();
            if (c is NetworkBehaviour) g.AddComponent<NetworkObject>().Spawn();
            return c;
        }

        /// <summary>The ship takes off: the round's end (items left on the moon despawn), then orbit.</summary>
        public void EndDay()
        {
            var sor = StartOfRound.Instance;
            if (sor.inShipPhase) { Console.WriteLine("[Game] The ship is already in orbit."); return; }
            sor.shipIsLeaving = true;
            foreach (var p in Players) if (!p.isInHangarShipRoom && !p.isPlayerDead) p.KillPlayer(Vector3.zero, false, CauseOfDeath.Abandoned);
            RoundManager.Instance.DespawnPropsAtEndOfRound();
            sor.inShipPhase = true; sor.shipHasLanded = false; sor.shipIsLeaving = false;
            TimeOfDay.Instance.currentDayTimeStarted = false;
            if (Moon != null) Object.Destroy(Moon);
            Frames.Step();
            NavMesh.Clear();
            NavMesh.AddFloor(ShipRoom.min - new Vector3(0f, ShipRoom.min.y, 0f), ShipRoom.max);
            for (int i = 0; i < Players.Length; i++)
            {
                var p = Players[i];
                p.isPlayerDead = false; p.isPlayerControlled = true; p.health = 100;
                p.transform.position = sor.playerSpawnPositions[i].position;
            }
            sor.livingPlayers = Players.Length; sor.allPlayersDead = false;
            Console.WriteLine("[Game] The ship is back in orbit.");
        }

        /// <summary>Runs frames for this many seconds of game time, keeping the players' sides up to date.</summary>
        public void Run(float seconds)
        {
            for (int i = 0, n = Mathf.Max(1, Mathf.CeilToInt(seconds / Time.Step)); i < n; i++)
            {
                foreach (var p in Players) Sides(p);
                Hover();
                Frames.Step();
            }
        }

        public static void Sides(PlayerControllerB p)
        {
            var pos = p.transform.position;
            p.isInsideFactory = pos.y < -100f;
            p.isInHangarShipRoom = p.isInElevator = ShipRoom.Contains(pos + Vector3.up * .5f);
        }

        /// <summary>What [E] would reach: the nearest interact trigger within reach of the local player.</summary>
        private void Hover()
        {
            if (Me == null) return;
            InteractTrigger best = null; float bd = PlayerControllerB.GrabDistance;
            foreach (var t in Object.FindObjectsOfType<InteractTrigger>())
            {
                float d = Vector3.Distance(t.transform.position, Me.transform.position + Vector3.up);
                if (d < bd) { bd = d; best = t; }
            }
            Me.hoveringOverTrigger = best;
        }

        /// <summary>Types a line in the chat box and submits it.</summary>
        public void Chat(string text)
        {
            var hud = HUDManager.Instance;
            Me.isTypingChat = true;
            hud.chatTextField.ActivateInputField();
            hud.chatTextField.text = text;
            hud.SubmitChat_performed(default);
            Run(Time.Step);
        }

        /// <summary>Moves the local player (a walk, as far as the plug-in can tell), facing the way it went; not while their movement is disabled.</summary>
        public void Go(Vector3 to)
        {
            if (Me.disableMoveInput) return;
            var from = Me.transform.position;
            var flat = new Vector3(to.x - from.x, 0f, to.z - from.z);
            Me.TeleportPlayer(to);
            if (flat.sqrMagnitude > .01f) Me.transform.rotation = Quaternion.LookRotation(flat);
            Sides(Me);
        }

        /// <summary>Where a named thing is: an item, a creature, a player, "ship", "entrance" or "inside".</summary>
        public Vector3? Find(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "ship": return StartOfRound.Instance.middleOfShipNode.position;
                case "entrance": return MainEntrance + Vector3.back * 2f;
                case "inside": return InsideEntrance + Vector3.forward * 2f;
            }
            var t = Things().FirstOrDefault(x => x.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            return t.obj != null ? t.obj.transform.position : null;
        }

        /// <summary>Everything a player could name: players, items on the moon and creatures, nearest first.</summary>
        public IEnumerable<(string name, Component obj)> Things()
        {
            var here = Me.transform.position;
            var all = new List<(string, Component)>();
            foreach (var p in Players) if (p != Me) all.Add((p.playerUsername, p));
            foreach (var g in Object.FindObjectsOfType<GrabbableObject>()) if (!g.isHeld && g.itemProperties != null) all.Add((g.itemProperties.itemName, g));
            foreach (var n in Object.FindObjectsOfType<NetworkObject>())
                if (n.GetComponentsInChildren<NetworkBehaviour>().FirstOrDefault(x => x.GetType().Assembly != typeof(Game).Assembly) is { } b && b is not GrabbableObject)
                    all.Add((b.GetType().Name, b));
            foreach (var e in Object.FindObjectsOfType<EnemyAI>()) all.Add((e.enemyType != null ? e.enemyType.enemyName : e.GetType().Name, e));
            return all.OrderBy(t => Vector3.Distance(t.Item2.transform.position, here));
        }

        public string Look()
        {
            var sb = new StringBuilder();
            var sor = StartOfRound.Instance;
            var tod = TimeOfDay.Instance;
            sb.AppendLine(sor.inShipPhase ? "In orbit." : "On " + sor.currentLevel.PlanetName + ", time " + tod.globalTime.ToString("0") + " s, " + tod.timeUntilDeadline.ToString("0") + " s to the deadline.");
            sb.AppendLine("Credits: " + Terminal.groupCredits + (RoundManager.Instance.PoweredOn ? "" : " (the power is off)"));
            foreach (var p in Players)
            {
                var slots = string.Join(", ", p.ItemSlots.Select((g, i) => g == null ? "-" : (i == p.currentItemSlot ? "*" : "") + g.itemProperties.itemName + (g.itemProperties.isScrap ? " $" + g.scrapValue : "")));
                sb.AppendLine($"  {p.playerUsername}{(p == Me ? " (you)" : "")}: {(p.isPlayerDead ? "dead" : p.health + " hp")}, {Where(p.transform.position)}, slots [{slots}]");
            }
            foreach (var (name, obj) in Things().Where(t => t.obj is not PlayerControllerB).Take(30))
            {
                var extra = obj is GrabbableObject g && g.itemProperties.isScrap ? " $" + g.scrapValue : "";
                sb.AppendLine($"  {name}{extra}: {Vector3.Distance(obj.transform.position, Me.transform.position):0.0} m, {Where(obj.transform.position)}");
            }
            var lit = Me.ItemSlots.Where(g => g != null && g.GetComponentsInChildren<Light>().Any(l => l.enabled))
                .Select(g => g.itemProperties.itemName + " " + g.GetComponentsInChildren<Light>().Max(l => l.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>()?.intensity ?? l.intensity).ToString("0.#"));
            if (lit.Any()) sb.AppendLine("  Lit in your pockets (brightness): " + string.Join(", ", lit));
            var stunned = Object.FindObjectsOfType<EnemyAI>().Where(e => e.stunNormalizedTimer > 0f).Select(e => e.enemyType.enemyName + " " + e.stunNormalizedTimer.ToString("0.0") + " s");
            if (stunned.Any()) sb.AppendLine("  Stunned: " + string.Join(", ", stunned));
            var heard = new List<string>();
            foreach (var a in Object.FindObjectsOfType<AudioSource>())
            {
                heard.AddRange(a.Played.Skip(_heard.TryGetValue(a, out var n) ? n : 0).Select(c => c.name));
                _heard[a] = a.Played.Count;
            }
            if (heard.Count > 0) sb.AppendLine("  Heard since the last look: " + string.Join(", ", heard.GroupBy(h => h).Select(h => h.Key + " x" + h.Count())));
            var outbox = Net.CustomMessagingManager.Outbox;
            if (outbox.Count > _outboxShown)
            {
                sb.AppendLine("  Sent to clients: " + string.Join(", ", outbox.Skip(_outboxShown).GroupBy(m => m.Name).Select(g => g.Key + " x" + g.Count())));
                _outboxShown = outbox.Count;
            }
            return sb.ToString().TrimEnd();
        }

        public static string Where(Vector3 p) =>
            (p.y < -100f ? "inside" : ShipRoom.Contains(p + Vector3.up * .5f) ? "in the ship" : "outside") + $" ({p.x:0.#}, {p.y:0.#}, {p.z:0.#})";

        /// <summary>A shovel blow by the local player on the named thing: its first hittable part takes it.</summary>
        public bool Hit(string name)
        {
            var t = Things().FirstOrDefault(x => x.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            var h = t.obj != null ? t.obj.GetComponentsInChildren<IHittable>().FirstOrDefault() : null;
            if (h == null) return false;
            var dir = t.obj.transform.position - Me.transform.position;
            h.Hit(1, dir.sqrMagnitude > 0f ? dir.normalized : Me.transform.forward, Me, true, 1);
            return true;
        }

        /// <summary>Spawns a creature of the named kind a few steps ahead of the local player.</summary>
        public EnemyAI Spawn(string name)
        {
            var t = Enemies.Values.FirstOrDefault(e => e.enemyName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (t == null || !NavMesh.SamplePosition(Me.transform.position + Me.transform.forward * 5f, out var hit, 10f, NavMesh.AllAreas)) return null;
            RoundManager.Instance.SpawnEnemyGameObject(hit.position, 0f, -1, t).TryGet(out var no);
            var ai = no.GetComponentInChildren<EnemyAI>();
            ai.isOutside = hit.position.y > -100f;
            return ai;
        }

        /// <summary>A message from client `from` to the host, handed to the host's handler as if it came over the wire.</summary>
        public bool FromClient(ulong from, string name, byte[] bytes) => Net.CustomMessagingManager.Deliver(name, from, bytes);

        /// <summary>A key pressed for one frame (e, esc or tab); E also fires the Interact action, as input
        /// does before the frame's Update, on what is in reach.</summary>
        public void Press(string key)
        {
            var kb = Keyboard.current;
            kb.Press(key == "e" ? kb.eKey : key == "esc" ? kb.escapeKey : kb.tabKey);
            if (key == "e")
            {
                IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact").Press();
                Hover();
                Me.Interact_performed(default);
            }
            Run(Time.Step);
        }

        /// <summary>Looks at an item, not at any trigger, and presses [E]; true when the local player then holds it.</summary>
        public bool Grab(GrabbableObject item)
        {
            var eye = Me.gameplayCamera.transform;
            var was = eye.localRotation;
            eye.forward = item.transform.position - eye.position;
            Me.hoveringOverTrigger = null;
            Me.Interact_performed(default);
            eye.localRotation = was;
            return item.isHeld && item.playerHeldBy == Me;
        }

        /// <summary>A left click at a spot on the screen (reaches the next frame's OnGUI).</summary>
        public void Click(Vector2 at)
        {
            GUI.Inject(EventType.MouseDown, at);
            GUI.Inject(EventType.MouseUp, at);
        }

        /// <summary>A left-button drag from one spot to another, a frame apart; the release reaches the next frame.</summary>
        public void Drag(Vector2 from, Vector2 to)
        {
            GUI.Inject(EventType.MouseDown, from);
            Run(Time.Step);
            GUI.Inject(EventType.MouseDrag, to);
            Run(Time.Step);
            GUI.Inject(EventType.MouseUp, to);
        }
    }
}
