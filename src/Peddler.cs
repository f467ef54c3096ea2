/*
 * A wandering vendor character that players trade gems with, that fights nearby monsters, and that
 * runs off when hit or when a configured "ghost" enemy is in the round. Build runs on every peer
 * to set up the model, sound, hit box, trade trigger and scan node. Animate and LateUpdate drive
 * visuals from observed movement, and on the server Think also runs a Mode state machine through a
 * NavMeshAgent that only the server creates. Per-player gem tallies in _hands are changed on the
 * server by Receive, Deliver and GiveBack and pushed out through Net messages. Damage, Die, Shy
 * and Flee broadcast effects that OnFx replays on each peer.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LanternPeddler
{
    // ---------------- peddler (server-driven wandering vendor) ----------------
    // Server owns the agent + offers; clients mirror through Net messages. Saunters
    // between AI nodes with a lantern until a player comes near, then stops to greet.
    // Dies when his health runs out.
    internal class Peddler : NetworkBehaviour, IHittable
    {
        /// <summary>
        /// Registry of live instances, filled in Awake and emptied in OnDestroy, so it also holds
        /// peddlers that are not yet network-spawned.
        /// </summary>
        internal static readonly List<Peddler> All = new List<Peddler>();
        /// <summary>
        /// Shared RaycastNonAlloc buffer for PlantFeet; static so every instance reuses it, and any
        /// hits past eight are dropped.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[8];
        /// <summary>
        /// Case-insensitive set parsed from Plugin.Ghosts; IsGhost rebuilds it only when the config
        /// string differs from _ghostCfg.
        /// </summary>
        private static readonly HashSet<string> GhostNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Read by the two-argument SpawnItem overload. Deliver sets it before running a special,
        /// so items spawned that way during a trade take that peddler's indoor or outdoor flag. It
        /// is static, so it holds whatever the last Deliver set.
        /// </summary>
        private static bool _inFactory = true;        // set per spawn so loot comes out matching
        private Art.Body _body;                  // only when the bundle model is missing
        /// <summary>
        /// Present only with the bundle model; when it is null, Animate poses the _body rig by hand
        /// instead.
        /// </summary>
        private Animator _anim;
        private Transform _handBone;             // right hand, where the gem pile is held
        private Transform _stack;                // the gem pile in view
        internal bool Leaving;
        internal bool Dead;
        internal bool Revived;
        private Transform _model;                // moves on top of the root so the feet touch the floor
        /// <summary>
        /// Smoothed vertical offset that PlantFeet writes into _model.localPosition each frame.
        /// </summary>
        private float _footOffset;
        /// <summary>
        /// _audio carries one-shots from GetComponent; _flameSrc is the crackle loop that Ambience
        /// creates lazily on a child object.
        /// </summary>
        private AudioSource _audio, _flameSrc;
        /// <summary>
        /// Previous frame's greeting state, so the greet sound plays only when greeting turns on.
        /// </summary>
        private bool _greeted;
        private Transform _stackRoot;
        /// <summary>
        /// Capped gem counts the current pile was built for; -1 makes the first UpdateStack treat
        /// the pile as stale.
        /// </summary>
        private int _shownReal = -1, _shownFake = -1;

        /// <summary>
        /// Created only on the server in OnNetworkSpawn and null on clients; Think, Shy and Flee
        /// check it before steering.
        /// </summary>
        private NavMeshAgent _agent;
        private UnityEngine.Rendering.HighDefinition.HDAdditionalLightData _hdLamp;
        private Light _lampLight;
        /// <summary>
        /// Cached result of Specials.Pick for the current _roll; SetRoll clears it so the next
        /// Offers read picks again.
        /// </summary>
        private List<Offer> _offers;
        private int _roll;
        /// <summary>
        /// The float timers below are absolute Time.time values in seconds, compared against the
        /// current time.
        /// </summary>
        private float _waitUntil;          // time to move on from waiting/greeting
        private float _leaveAt;
        private float _nextThreatCheck;
        private float _nextRepath;
        private float _nextScan;
        private float _nextSwing;
        private float _flashUntil;
        /// <summary>
        /// Nearest hostile within 3.4 m, chosen by ScanFoes on each scan; non-null puts Think into
        /// Fight.
        /// </summary>
        private EnemyAI _foe;
        /// <summary>
        /// Remaining health, set on the server from config and reduced by Damage; at zero or below
        /// Die runs.
        /// </summary>
        private int _hp;
        private Mode _mode = Mode.Wait;
        /// <summary>
        /// Per-enemy time of its next allowed bite, giving each monster its own 1.25 s cooldown.
        /// </summary>
        private readonly Dictionary<EnemyAI, float> _nextBite = new Dictionary<EnemyAI, float>();

        // the ghost list as last parsed
        private static string _ghostCfg;

        private float _shyUntil;                 // > now: hit by a player, running off

        /// <summary>
        /// Guards Build so it runs once, whether it is first called from OnNetworkSpawn or from
        /// Update.
        /// </summary>
        private bool _built;
        private bool _stepSide;
        private Vector3 _lastPos;
        private float _speed;
        /// <summary>
        /// Stride phase; each sign change of its sine marks a footfall for Step and drives the
        /// procedural leg swing.
        /// </summary>
        private float _phase;
        private float _nextMutter;
        /// <summary>
        /// Smoothed lamp multiplier that eases toward a target set by the local player's gem count.
        /// </summary>
        private float _flicker;
        /// <summary>
        /// Lamp intensity at multiplier 1; Build replaces it with the model's own light intensity,
        /// or 900 for the fallback body.
        /// </summary>
        private float _lampBase = 900f;
        /// <summary>
        /// Parallel lists: index i pairs a per-renderer material instance with its original
        /// emissive colour.
        /// </summary>
        private readonly List<Material> _glowMats = new List<Material>();
        private readonly List<Color> _glowBase = new List<Color>();
        private static Sprite _icon;

        internal bool Outdoors;

        /// <summary>
        /// Think moves between these: Wait picks a node, Wander walks to it, Greet faces a near
        /// player, Flee runs after a hit or a ghost, Fight faces a foe.
        /// </summary>
        private enum Mode { Wander, Wait, Greet, Flee, Fight }

        /// <summary>
        /// Prefers RoundManager's node arrays and falls back to tagged scene objects when they are
        /// null or empty; it never returns null, only an empty array.
        /// </summary>
        internal static GameObject[] Nodes(bool outside)
        {
            var rm = RoundManager.Instance;
            var a = rm != null ? (outside ? rm.outsideAINodes : rm.insideAINodes) : null;
            if (a == null || a.Length == 0)
                a = GameObject.FindGameObjectsWithTag(outside ? "OutsideAINode" : "AINode");
            return a ?? new GameObject[0];
        }

        private void Awake() { All.Add(this); }

        /// <summary>
        /// Unregisters from All and Combat and closes the trade menu if it is open for this
        /// peddler, so nothing keeps a reference to a destroyed object.
        /// </summary>
        public override void OnDestroy()
        {
            All.Remove(this);
            Combat.Forget(this);
            if (TradeMenu.Current == this) TradeMenu.Close();
            base.OnDestroy();
        }

        /// <summary>
        /// Build runs on every peer; only the server adds the NavMeshAgent and health, so movement
        /// and combat decisions exist in one place.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Build();

            if (IsServer)
            {
                _agent = gameObject.AddComponent<NavMeshAgent>();
                _agent.speed = 1.4f;
                _agent.acceleration = 5f;
                _agent.angularSpeed = 220f;
                _agent.radius = 0.35f;
                _agent.height = 1.9f;
                _agent.stoppingDistance = 0.4f;
                _agent.autoBraking = true;
                // Warp places the agent at the spawn position instead of letting it path there.
                _agent.Warp(transform.position);
                // A 2 s pause before the first wander.
                _waitUntil = Time.time + 2f;
                // Health is at least 1, so a zero or negative config value still gives a living
                // peddler.
                _hp = Mathf.Max(1, Plugin.PeddlerHealth.Value);
                if (Plugin.Fights.Value)
                {
                    // A failed combat patch is only logged; the peddler still spawns and wanders.
                    try { Combat.EnsurePatched(); }
                    catch (Exception e) { Plugin.Log.LogWarning("Peddler combat setup: " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Sets up either the bundle model, with animator, hand bone, feet, lantern light and glow
        /// materials, or the procedural Art body; then sound, hit box, trade trigger and scan node,
        /// which both versions share.
        /// </summary>
        private void Build()
        {
            if (_built) return;
            _built = true;

            var model = Bundle.SpawnPeddler(transform);
            if (model != null)
            {
                _anim = model.GetComponent<Animator>();
                _model = model.transform;
                // find the hand bone the gem pile is held at
                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                    if (t.name == "HandR") { _handBone = t; break; }
                // boot soles, used to plant the feet on the floor
                foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.name == "Boot" || r.name == "Toe") _feet.Add(r);
                Light lamp = null;
                // The first Light anywhere under the model is taken as the lantern.
                foreach (var l in model.GetComponentsInChildren<Light>(true)) { lamp = l; break; }
                _lampLight = lamp;
                _hdLamp = lamp != null ? lamp.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>() : null;
                // Base intensity comes from the HD light data if present, else the plain Light,
                // else 1.
                _lampBase = _hdLamp != null ? _hdLamp.intensity : (lamp != null ? lamp.intensity : 1f);
                foreach (var r in model.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.name == "Flame" || r.name == "FlameCore" || r.name.StartsWith("Pane"))
                    {
                        var m = r.material;     // instance, so the shared prefab asset is never touched
                        _glowMats.Add(m);
                        // A material without _EmissiveColor stores black as its base.
                        _glowBase.Add(m.HasProperty("_EmissiveColor") ? m.GetColor("_EmissiveColor") : Color.black);
                    }
            }
            else
            {
                // Fallback body: its lamp base is fixed at 900 rather than read from the light.
                _body = Art.BuildPeddler(transform);
                _lampLight = _body.Lamp;
                _hdLamp = _body.Lamp != null ? _body.Lamp.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>() : null;
                _lampBase = 900f;
            }
            // Expects an AudioSource already on this object; every later Play goes through it.
            _audio = GetComponent<AudioSource>();
            _audio.playOnAwake = false;
            // Fully 3D with no doppler, fading linearly from full at 3 m to silent at 30 m.
            _audio.spatialBlend = 1f;
            _audio.dopplerLevel = 0f;
            _audio.rolloffMode = AudioRolloffMode.Linear;
            _audio.minDistance = 3f;
            _audio.maxDistance = 30f;
            // Borrows the mixer group of the game's temp audio source; any failure is swallowed
            // and the default output stays.
            try
            {
                // route through the game's mixer group
                var grp = SoundManager.Instance != null && SoundManager.Instance.tempAudio1 != null
                    ? SoundManager.Instance.tempAudio1.outputAudioMixerGroup : null;
                if (grp != null) _audio.outputAudioMixerGroup = grp;
            }
            catch { }

            // hit target for tools and enemies
            var hb = new GameObject("HitBox");
            hb.layer = 19;
            hb.transform.SetParent(transform, false);
            // Trigger box 0.7 x 2 x 0.7 centred 1.05 m up, so it spans roughly 0.05 m to 2.05 m
            // above his root.
            var bc = hb.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.center = new Vector3(0f, 1.05f, 0f);
            bc.size = new Vector3(0.7f, 2f, 0.7f);
            // Links the box back to this peddler through Owner.
            var ph = hb.AddComponent<PeddlerHitBox>();
            ph.Owner = this;

            // Trade with [E] via an InteractTrigger
            var talk = new GameObject("Talk");
            talk.layer = 9;           // InteractableObject
            talk.tag = "InteractTrigger";
            talk.transform.SetParent(transform, false);
            // Slightly larger than the hit box (0.9 x 2.1 x 0.9) and centred 1.1 m up.
            var tc = talk.AddComponent<BoxCollider>();
            tc.isTrigger = true;
            tc.center = new Vector3(0f, 1.1f, 0f);
            tc.size = new Vector3(0.9f, 2.1f, 0.9f);

            // Every field is set by hand because the trigger is added at runtime; each event gets
            // a fresh instance, and onInteract needs one for the AddListener below.
            var tr = talk.AddComponent<InteractTrigger>();
            tr.hoverTip = "Trade : [E]";
            tr.disabledHoverTip = "";
            tr.hoverIcon = HoverIcon();
            tr.interactable = true;
            tr.oneHandedItemAllowed = true;
            tr.twoHandedItemAllowed = true;
            tr.holdInteraction = false;
            tr.timeToHold = 0.3f;
            tr.timeToHoldSpeedMultiplier = 1f;
            tr.holdTip = "";
            tr.interactCooldown = false;
            tr.holdingInteractEvent = new InteractEventFloat();
            tr.onInteract = new InteractEvent();
            tr.onInteractEarly = new InteractEvent();
            tr.onInteractEarlyOtherClients = new InteractEvent();
            tr.onStopInteract = new InteractEvent();
            tr.onCancelAnimation = new InteractEvent();
            // Only the local player opens the menu, and not while he is leaving, so another
            // player's interaction never opens it here.
            tr.onInteract.AddListener(p =>
            {
                if (p != null && p == Local && !Leaving)
                    TradeMenu.Open(this);
            });

            // scannable
            var scan = Plugin.AddScanNode(transform, "The Peddler", "Trades for Green Gems", 0, 1f);
            scan.transform.localPosition = new Vector3(0f, 1.5f, 0f);

            // Seeding _lastPos stops the first Animate from reading the spawn move as speed.
            _lastPos = transform.position;
            // First mutter comes 2 to 6 s after build.
            _nextMutter = Time.time + UnityEngine.Random.Range(2f, 6f);
        }

        /// <summary>
        /// Borrows the first non-null hoverIcon from any loaded InteractTrigger and caches it
        /// statically; if none is found it returns null and searches again on the next call.
        /// </summary>
        private static Sprite HoverIcon()
        {
            if (_icon != null) return _icon;
            foreach (var tr in Resources.FindObjectsOfTypeAll<InteractTrigger>())
                if (tr != null && tr.hoverIcon != null) { _icon = tr.hoverIcon; break; }
            return _icon;
        }

        internal static PlayerControllerB Local => GameNetworkManager.Instance != null
            ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Rebuilt from Specials.Pick with this NetworkObjectId and the current roll whenever the
        /// cache is null or empty, so an empty pick is tried again on every read.
        /// </summary>
        internal List<Offer> Offers
        {
            get
            {
                if (_offers == null || _offers.Count == 0)
                    _offers = Specials.Pick(NetworkObjectId, _roll);
                return _offers;
            }
        }

        // re-rolls the offers; server only
        internal void Reroll()
        {
            if (!IsServer) return;
            Net.SendRoll(this, _roll + 1);
        }

        internal int Roll => _roll;
        internal void SetRoll(int roll) { _roll = roll; _offers = null; }
        internal Dictionary<ulong, int[]> Hands => _hands;       // server tallies, clients mirror

        // [0]=real [1]=fake per player, sent together in one message
        private readonly Dictionary<ulong, int[]> _hands = new Dictionary<ulong, int[]>();

        /// <summary>
        /// Even a plain lookup adds a zero entry for an unknown client, so every client ever asked
        /// about appears in _hands.
        /// </summary>
        internal int[] Hand(ulong client)
        {
            if (!_hands.TryGetValue(client, out var h)) { h = new[] { 0, 0 }; _hands[client] = h; }
            return h;
        }
        /// <summary>
        /// Example: 2 real and 1 fake give 2 * 2 + 1 = 5 halves.
        /// </summary>
        internal int Halves(ulong client) { var h = Hand(client); return h[0] * 2 + h[1]; } // 1 real = 2, 1 fake = 1
        /// <summary>
        /// Negative values are clamped to 0.
        /// </summary>
        internal void SetHand(ulong client, int real, int fake) { var h = Hand(client); h[0] = Mathf.Max(0, real); h[1] = Mathf.Max(0, fake); }
        /// <summary>
        /// Totals over all players feed the gem pile drawn in his hand.
        /// </summary>
        private int TotalReal() { int n = 0; foreach (var h in _hands.Values) n += h[0]; return n; }
        private int TotalFake() { int n = 0; foreach (var h in _hands.Values) n += h[1]; return n; }

        // ----------------------------------------------------------------
        // gems in hand, kept per player

        internal void Receive(ulong client, bool fake)
        {
            if (!IsServer) return;
            var h = Hand(client);
            if (fake) h[1]++; else h[0]++;
            Net.SendHand(this, client, h[0], h[1]);
            Net.SendFx(this, Net.FxGive);
        }
        // drops the player's real gems back as items and clears the hand
        internal void GiveBack(ulong client)
        {
            if (!IsServer) return;
            var h = Hand(client);
            if (h[0] == 0 && h[1] == 0) return;
            // A point 0.25 m in front of the hand.
            var at = HandPoint() + transform.forward * 0.25f;
            bool inFac = !Outdoors;      // factory room for the interior vendor, outside for the exterior one
            // placed in a tight cluster at his hand
            for (int i = 0; i < Mathf.Min(h[0], 40); i++)
                SpawnItem(Plugin.GemItem, at + UnityEngine.Random.insideUnitSphere * 0.12f, inFac);
            Net.SendHand(this, client, 0, 0);
        }


        /// <summary>
        /// With a hand bone, a small offset in bone space; otherwise an estimate 0.45 m ahead and
        /// 1.15 m up.
        /// </summary>
        private Vector3 HandPoint()
        {
            if (_handBone != null) return _handBone.TransformPoint(new Vector3(0f, -0.07f, 0.01f)) + Vector3.up * 0.03f;
            return transform.position + transform.forward * 0.45f + Vector3.up * 1.15f;
        }

        private readonly List<Renderer> _feet = new List<Renderer>();     // the boot soles


        // plants the feet on whatever is below, skipping his own colliders and moving bodies
        private void PlantFeet()
        {
            if (_model == null || _feet.Count == 0) return;
            float soleY = float.MaxValue;
            foreach (var f in _feet) if (f != null && f.enabled) soleY = Mathf.Min(soleY, f.bounds.min.y);
            // No enabled foot renderer: leaves the model where it is.
            if (soleY == float.MaxValue) return;

            float fromFoot = soleY - _model.position.y;      // sole above the root, in current robe pose
            Vector3 origin = transform.position + Vector3.up * 1.2f;
            // Falls back to every layer when StartOfRound is missing.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, _hits, 3f, mask, QueryTriggerInteraction.Ignore);
            float ground = transform.position.y;
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var c = _hits[i].collider;
                // Skips his own colliders and anything with a rigidbody, such as items or bodies.
                if (c == null || c.transform.IsChildOf(transform) || c.attachedRigidbody != null) continue;
                if (_hits[i].distance < best)
                {
                    best = _hits[i].distance;
                    ground = _hits[i].point.y;
                }
            }
            // With no hit, ground stays at the root height, so the sole is pulled back to the root
            // level.
            float want = Mathf.Clamp(ground - transform.position.y - fromFoot, -0.6f, 0.4f);
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // A change over 0.25 m snaps; smaller ones ease with a frame-rate-independent factor
            // at rate 25 per second.
            _footOffset = Mathf.Abs(want - _footOffset) > 0.25f ? want       // a step: snap instead of easing
                        : Mathf.Lerp(_footOffset, want, 1f - Mathf.Exp(-dt * 25f));
            _model.localPosition = new Vector3(0f, _footOffset, 0f);
        }

        /// <summary>
        /// Rebuilds the pile only when the capped totals change (up to 12 real plus 12 fake); it is
        /// repositioned at the hand every frame.
        /// </summary>
        private void UpdateStack()
        {
            int real = Mathf.Min(TotalReal(), 12), fake = Mathf.Min(TotalFake(), 12);
            if (real != _shownReal || fake != _shownFake)
            {
                _shownReal = real; _shownFake = fake;
                if (_stack != null) Destroy(_stack.gameObject);
                _stack = null;
                if (real + fake > 0)
                {
                    _stack = new GameObject("GemStack").transform;
                    _stack.SetParent(transform, false);
                    for (int i = 0; i < real + fake; i++)
                    {
                        // Reals are placed first, then fakes on top.
                        bool isFake = i >= real;
                        var g = Bundle.Spawn(isFake ? "item_fakegem" : "item_gem", _stack);
                        // No bundle prefab: a plain mesh gem from Art.
                        if (g == null)
                        {
                            g = new GameObject("Gem");
                            g.transform.SetParent(_stack, false);
                            g.AddComponent<MeshFilter>().sharedMesh = Art.GemMesh();
                            g.AddComponent<MeshRenderer>().sharedMaterial = Art.GemMaterial();
                        }
                        // Colliders are removed so the pile cannot be hit or pushed.
                        foreach (var c in g.GetComponentsInChildren<Collider>(true)) Destroy(c);
                        // only the first gem keeps its light, so a pile doesn't flood the bloom
                        if (i > 0)
                            foreach (var l in g.GetComponentsInChildren<Light>(true)) l.enabled = false;
                        // three gems a level, each level turned a further 60 degrees
                        int level = i / 3, slot = i % 3;
                        // Example: i = 4 gives level 1, slot 1, heading 120 + 60 = 180 degrees.
                        float heading = (slot * 120f + level * 60f) * Mathf.Deg2Rad;
                        // the last gem, alone at the start of a new level, sits centred
                        float ring = (i == real + fake - 1 && slot == 0 && level > 0) ? 0f : 0.028f;
                        g.transform.localPosition = new Vector3(Mathf.Cos(heading) * ring, level * 0.05f,
                                                                Mathf.Sin(heading) * ring);
                        // A 47 degree twist per gem keeps neighbours from looking identical.
                        g.transform.localRotation = Quaternion.Euler(0f, i * 47f, 0f);
                        // Pile gems are drawn at 55% of item size.
                        g.transform.localScale = Vector3.one * 0.55f;
                    }
                }
            }
            if (_stack != null)
            {
                _stack.SetPositionAndRotation(
                    HandPoint(),
                    Quaternion.LookRotation(transform.forward, Vector3.up));
            }
        }

        /// <summary>
        /// ClientPlayerList maps a client id to a player index; a missing id or an index out of
        /// range gives null.
        /// </summary>
        internal static PlayerControllerB PlayerOf(ulong client)
        {
            var s = StartOfRound.Instance;
            if (s == null || s.ClientPlayerList == null || !s.ClientPlayerList.TryGetValue(client, out int i))
                return null;
            return i >= 0 && i < s.allPlayerScripts.Length ? s.allPlayerScripts[i] : null;
        }

        /// <summary>
        /// An out-of-range index is ignored; reading Offers may build the list first.
        /// </summary>
        internal void SetStock(int index, int stock) { var o = Offers; if (index >= 0 && index < o.Count) o[index].Stock = stock; }

        // ------------------------------- animation -------------------------------

        private void Update()
        {
            // Covers the case where Update runs before OnNetworkSpawn.
            if (!_built) Build();         // in case OnNetworkSpawn has not built him yet
            // An animation error disables the whole component, which also stops Update and
            // LateUpdate, and with them Think.
            try { Animate(); }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler animation: " + e.Message); enabled = false; }
            // Only the server runs the AI, and only once the object is spawned.
            if (IsServer && IsSpawned) Think();
        }

        private void LateUpdate()
        {
            // A failure clears _feet, so PlantFeet returns early from then on.
            try { PlantFeet(); }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler feet: " + e.Message); _feet.Clear(); }
            try { UpdateStack(); }
            catch (Exception e)
            {
                // one bad prefab lookup must not throw every frame and kill the peddler's update loop
                Plugin.Log.LogWarning("Peddler gem pile: " + e.Message);
                // Zeroing the shown counts makes the next frame compare again and retry the
                // rebuild whenever gems are still held.
                _shownReal = _shownFake = 0;
            }
        }

        /// <summary>
        /// Works from real displacement, not the agent, so clients animate from synced movement
        /// just as the server does.
        /// </summary>
        private void Animate()
        {
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);

            // smoothed speed from actual movement
            var delta = transform.position - _lastPos; delta.y = 0f;
            _lastPos = transform.position;
            // Horizontal speed is smoothed at rate 8 per second, independent of frame rate.
            _speed = Mathf.Lerp(_speed, delta.magnitude / dt, 1f - Mathf.Exp(-dt * 8f));
            // Example: 0.7 m/s gives moving 0.5; brisk starts above 2 m/s, so the flee speeds of
            // 4.5 and 6 give about 0.83 and 1.
            float moving = Mathf.Clamp01(_speed / 1.4f);      // 1.4 m/s is his walk
            float brisk = Mathf.Clamp01((_speed - 2f) / 3f);  // only a scare makes him trot

            float prevSin = Mathf.Sin(_phase);
            // Stride frequency scales with speed and drops slightly as brisk rises.
            _phase += dt * _speed * (3.4f - brisk * 0.8f);    // faster stride when he hustles
            float sin = Mathf.Sin(_phase);

            float t = Time.time;
            // Watching means the local player stands within 3.5 m while he is nearly still, or the
            // trade menu is open for him.
            bool watching = (Local != null && Vector3.Distance(Local.transform.position, transform.position) < 3.5f
                                && _speed < 0.3f)
                             || TradeMenu.Current == this;

            // Holding any gem while standing still also counts as greeting.
            bool greeting = watching || (_shownReal + _shownFake > 0 && _speed < 0.3f);
            Ambience(greeting);

            if (_anim != null)
            {
                _anim.SetFloat("Speed", _speed);
                _anim.SetBool("Greet", greeting && !Leaving);
            }
            else
            {
                // Example: a normal walk (moving 1, brisk 0) swings legs 26 degrees; full trot
                // adds 14.
                float stride = (26f + brisk * 14f) * moving;
                _body.LegL.localRotation = Quaternion.Euler(sin * stride, 0f, 0f);
                _body.LegR.localRotation = Quaternion.Euler(-sin * stride, 0f, 0f);

                float arm = Mathf.Sin(t * 1.3f) * 3f;
                float greet = greeting ? -28f - Mathf.Sin(t * 2.2f) * 6f : 0f;   // slowly raising a gem
                _body.ArmL.localRotation = Quaternion.Euler(-sin * stride * 0.8f + arm, 0f, -6f);
                _body.ArmR.localRotation = Quaternion.Euler(sin * stride * 0.8f - arm + greet, 0f, 6f);
                _body.Hips.localPosition = new Vector3(0f, 1.02f + Mathf.Abs(sin) * 0.045f * moving + Mathf.Sin(t * 1.7f) * 0.008f, 0f);
                _body.Torso.localRotation = Quaternion.Euler(18f + moving * 6f + brisk * 12f, 0f, sin * 3f * moving);
                _body.Head.localRotation = Quaternion.Euler(-10f - brisk * 10f + Mathf.Sin(t * 0.7f) * 3f,
                                                            Mathf.Sin(t * 0.43f) * 14f * (1f - moving), Mathf.Sin(t * 0.9f) * 6f);
                _body.Pack.localRotation = Quaternion.Euler(0f, 0f, -sin * 2.5f * moving);      // lags the body: cloth weight
            }

            // a step sound at each footfall, sometimes with a jingle
            if (moving > 0.3f && Mathf.Sign(prevSin) != Mathf.Sign(sin))
            {
                Step(brisk);
            }

            // flame: brightens with the local player's gems
            int gems = Wallet.Gems(Local);
            float target = 1f + 0.35f * Mathf.Min(gems, 10);
            _flicker = Mathf.Lerp(_flicker, target, dt * 2f);
            // Perlin flicker between 0.86 and 1.0, offset by NetworkObjectId so two peddlers
            // flicker out of step.
            float now = _flicker * (0.86f + 0.14f * Mathf.PerlinNoise(t * 3.1f, NetworkObjectId * 0.37f));
            if (Time.time < _flashUntil) now *= 3.5f;     // swing hit: the gleam leaps
            // The HD light is scaled from _lampBase; a plain Light is driven around 1.2.
            if (_hdLamp != null) _hdLamp.intensity = _lampBase * now;
            else if (_lampLight != null) _lampLight.intensity = 1.2f * now;
            if (_body != null) Art.SetGlow(_body.CoreMat, Art.CoreGlow * (1.6f * now));
            // Example: now = 1 gives 1.0, now = 4.5 gives 1.7.
            float span = 0.8f + 0.2f * now;   // the bundled flame/panes swell less than his core
            for (int i = 0; i < _glowMats.Count; i++) Art.SetGlow(_glowMats[i], _glowBase[i] * span);

            // an occasional mutter when the local player is near
            if (Time.time >= _nextMutter)
            {
                _nextMutter = Time.time + UnityEngine.Random.Range(5f, 12f);
                if (Local != null && Vector3.Distance(Local.transform.position, transform.position) < 16f && !Leaving)
                    Play(Snd.Mutter(), 0.75f, UnityEngine.Random.Range(0.94f, 1.06f));
            }
        }

        /// <summary>
        /// Alternates the step pitch per foot; the jingle chance rises from 30% at a walk to 70% at
        /// a full trot.
        /// </summary>
        private void Step(float run)
        {
            _stepSide = !_stepSide;
            Play(Snd.Step(), 0.5f + run * 0.3f, _stepSide ? 0.96f : 1.04f);
            if (UnityEngine.Random.value < 0.3f + run * 0.4f)
                Play(Snd.Jingle(), 0.35f + run * 0.3f, UnityEngine.Random.Range(0.95f, 1.08f));
        }

        /// <summary>
        /// Creates the crackle source once; while none exists the clip is looked up from the bundle
        /// every frame.
        /// </summary>
        private void Ambience(bool greeting)
        {
            // one crackle loop, parented to the lantern light
            // With no clip there is no crackle, but the greet check below still runs.
            var clip = _flameSrc == null ? Bundle.Clip("flame_loop") : null;
            if (clip != null)
            {
                var host = new GameObject("LanternCrackle");
                host.transform.SetParent(_lampLight != null ? _lampLight.transform : transform, false);
                if (_lampLight == null) host.transform.localPosition = new Vector3(0f, 1.9f, 0f);
                _flameSrc = host.AddComponent<AudioSource>();
                _flameSrc.clip = clip;
                _flameSrc.loop = true;
                _flameSrc.playOnAwake = false;
                _flameSrc.spatialBlend = 1f;
                // Custom rolloff from full at 0.5 m to silent at 4 m, falling to 45% a third of
                // the way out.
                _flameSrc.rolloffMode = AudioRolloffMode.Custom;
                _flameSrc.minDistance = 0.5f;      // a lantern carries a couple of metres
                _flameSrc.maxDistance = 4f;
                _flameSrc.dopplerLevel = 0f;
                _flameSrc.SetCustomCurve(AudioSourceCurveType.CustomRolloff, new AnimationCurve(
                    new Keyframe(0f, 1f), new Keyframe(0.35f, 0.45f), new Keyframe(0.7f, 0.12f), new Keyframe(1f, 0f)));
                _flameSrc.spread = 40f;
                if (_audio != null) _flameSrc.outputAudioMixerGroup = _audio.outputAudioMixerGroup;
                _flameSrc.volume = 0.16f * Mathf.Clamp(Plugin.Volume.Value, 0f, 2f);   // kept quiet
                // A random start point keeps several lanterns from crackling in unison.
                _flameSrc.time = UnityEngine.Random.Range(0f, clip.length * 0.9f);
                _flameSrc.Play();
            }
            // Plays only on the frame greeting turns on, and not while leaving.
            if (greeting && !_greeted && !Leaving)
                Play(Snd.Greet(), 0.85f, UnityEngine.Random.Range(0.96f, 1.05f));
            _greeted = greeting;
        }

        /// <summary>
        /// Volume is scaled by the config value clamped to 0..2; pitch is set on the shared source
        /// before each one-shot.
        /// </summary>
        internal void Play(AudioClip clip, float vol, float pitch = 1f)
        {
            if (clip == null || _audio == null) return;
            _audio.pitch = pitch;
            _audio.PlayOneShot(clip, vol * Mathf.Clamp(Plugin.Volume.Value, 0f, 2f));
        }

        // ---------------------- AI (server only) ----------------------
        // order: ghost scare > running off after a hit > combat > greet > wander.

        private void Think()
        {
            // Once leaving he only counts down to _leaveAt and then despawns; Leaving is cleared
            // first.
            if (Leaving)
            {
                if (Time.time >= _leaveAt)
                {
                    Leaving = false;
                    NetworkObject.Despawn(true);
                }
                return;
            }

            // ghost watch first
            if (Time.time >= _nextThreatCheck && _agent != null)
            {
                _nextThreatCheck = Time.time + 0.5f;
                var ghost = GhostAbout();
                if (ghost != null) { ScaredOff(ghost); return; }
            }

            // Nothing else runs until the agent is on the NavMesh.
            if (_agent == null || !_agent.isOnNavMesh) return;

            // Leaving returns above, so this branch only ends the short run after Shy: he keeps
            // running until arrival or the timer, holds still if early, then returns to walking
            // pace.
            if (_mode == Mode.Flee)
            {
                // Arrived means the path is computed and he is within stopping distance plus 0.3
                // m.
                bool done = !_agent.pathPending && (_agent.remainingDistance <= _agent.stoppingDistance + 0.3f);
                if (Time.time < _shyUntil && !done)
                    return;                                // scared and not yet there: keep running
                if (Time.time < _shyUntil) { _agent.isStopped = true; return; }   // arrived early: hold still
                // calm again: back to walking pace
                _agent.speed = 1.4f;
                _agent.acceleration = 5f;
                _agent.isStopped = false;
                _mode = Mode.Wait;
                _waitUntil = Time.time + 1.5f;
            }

            if (Plugin.Fights.Value)
            {
                if (Time.time >= _nextScan)
                {
                    // Scanning every 0.3 s; a bite inside the scan can kill him, hence the Dead
                    // check.
                    _nextScan = Time.time + 0.3f;
                    ScanFoes();
                    if (Dead) return;
                }
                if (_foe != null) { Fight(); return; }
                // no foe left: leave the fight stance
                if (_mode == Mode.Fight) { _mode = Mode.Wait; _waitUntil = Time.time + 1f; _agent.isStopped = false; _agent.updateRotation = true; }
            }

            // Greeting range is 3.2 m, below the 3.5 m used by the animation check.
            var player = NearestPlayer(3.2f);

            if (player != null)
            {
                _mode = Mode.Greet;
                _agent.isStopped = true;
                _agent.updateRotation = false;
                Vector3 to = player.transform.position - transform.position; to.y = 0f;
                if (to.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), Time.deltaTime * 3f);
                // Refreshed every frame while a player is near, so after they walk off he lingers
                // 2 to 4 s before wandering.
                _waitUntil = Time.time + UnityEngine.Random.Range(2f, 4f);
                return;
            }

            if (_mode == Mode.Greet)
            {
                _mode = Mode.Wait;
                _agent.isStopped = false;
                _agent.updateRotation = true;
            }

            if (_mode == Mode.Wait)
            {
                if (Time.time < _waitUntil) return;
                // Picks a node 6 to 60 m away outdoors, 6 to 35 m indoors; if none fits it retries
                // in 3 s.
                if (PickNode(Nodes(Outdoors), transform.position, 6f, Outdoors ? 60f : 35f, out var dest))
                {
                    _agent.SetDestination(dest);
                    _mode = Mode.Wander;
                    // Gives up on a route after 25 s.
                    _nextRepath = Time.time + 25f;
                }
                else _waitUntil = Time.time + 3f;
            }
            else if (_mode == Mode.Wander)
            {
                bool arrived = !_agent.pathPending && _agent.remainingDistance <= _agent.stoppingDistance + 0.2f;
                // Arrival, timeout or an invalid path all drop back to a 3 to 9 s wait.
                if (arrived || Time.time > _nextRepath || _agent.pathStatus == NavMeshPathStatus.PathInvalid)
                {
                    _mode = Mode.Wait;
                    _waitUntil = Time.time + UnityEngine.Random.Range(3f, 9f);
                }
            }
        }

        // ---------------------------------------------------------------
        // combat

        private void ScanFoes()
        {
            _foe = null;
            var rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null) return;
            float best = 3.4f;
            // Loops over a copy, so the enemy list can change while bites are applied.
            foreach (var e in rm.SpawnedEnemies.ToArray())
            {
                if (!Combat.Hostile(e)) { Combat.Unhunt(e, this); continue; }
                Vector3 to = e.transform.position - transform.position;
                float d = new Vector3(to.x, 0f, to.z).magnitude;
                if (d > 22f || Mathf.Abs(to.y) > 6f) { Combat.Unhunt(e, this); continue; }   // out of range
                // a monster already after a player who is closer to it than he is stays the player's problem
                var target = e.targetPlayer;
                // Example: an enemy 10 m from him with its target 7 m away satisfies 7 + 2 < 10,
                // so it is left to the player.
                bool playerCloser = target != null && target.isPlayerControlled && !target.isPlayerDead
                                    && Vector3.Distance(target.transform.position, e.transform.position) + 2f < d;
                if (playerCloser) { Combat.Unhunt(e, this); continue; }
                Combat.Hunt(e, this);
                // Bites need reach, an unstunned enemy and an elapsed cooldown; the cooldown is
                // then set 1.25 s ahead.
                if (d < Combat.Reach(e) && e.stunNormalizedTimer <= 0f
                    && (!_nextBite.TryGetValue(e, out float nextBite) || UnityEngine.Time.time >= nextBite))
                { _nextBite[e] = UnityEngine.Time.time + 1.25f; Damage(Combat.Bite(e), e.transform.position, false); if (Dead) return; }
                if (d < best) { best = d; _foe = e; }
            }
        }

        /// <summary>
        /// Stops the agent and faces the foe at rate 8, swinging at most every 1.1 s and only
        /// within 2.8 m.
        /// </summary>
        private void Fight()
        {
            _mode = Mode.Fight;
            _agent.isStopped = true;
            _agent.updateRotation = false;
            Vector3 to = _foe.transform.position - transform.position; to.y = 0f;
            if (to.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(to), Time.deltaTime * 8f);

            if (Time.time < _nextSwing || to.magnitude > 2.8f) return;
            _nextSwing = Time.time + 1.1f;
            try
            {
                // Force is at least 1; the hit is sent with no player as the attacker.
                int force = Mathf.Max(1, Plugin.PeddlerHitForce.Value);
                _foe.HitEnemyOnLocalClient(force, to.normalized, null, true, -1);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Peddler swing: " + e.Message); }
            Net.SendFx(this, Net.FxSwing);              // local flash + "swing" sting
        }

        // ---------------------------------------------------------------
        // combat received (server applies every hit, player and monster alike)

        internal void Damage(int amount, Vector3 from, bool byPlayer)
        {
            if (!IsServer || Dead || Leaving || amount <= 0) return;
            _hp -= amount;
            Net.SendFx(this, Net.FxHurt);
            if (_hp <= 0) Die();
            else if (byPlayer) Shy(from);
        }

        /// <summary>
        /// Returns every hand, drops remains, helm and torch, each in its own try so one failure
        /// does not block the rest, and despawns last.
        /// </summary>
        private void Die()
        {
            if (Dead) return;
            Dead = true;
            // hands back first so players keep their gems
            foreach (ulong cid in new List<ulong>(_hands.Keys))
                try { GiveBack(cid); } catch { }
            Combat.Forget(this);
            Net.SendFx(this, Net.FxDie);
            Net.SendTip("The Peddler has fallen!", "His lantern helm rolls free, dark. Somewhere inside, a torch flickers to life...");
            bool inFac = !Outdoors;
            try { SpawnItem(Plugin.RemainsItem, transform.position + Vector3.up * 0.4f, inFac); }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler remains: " + e.Message); }
            try { SpawnItem(Plugin.HelmItem, transform.position + transform.right * 0.8f + Vector3.up * 0.5f, inFac); }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler helm: " + e.Message); }
            try { SpawnTorch(); }
            catch (Exception e) { Plugin.Log.LogWarning("Kindling torch: " + e.Message); }
            NetworkObject.Despawn(true);
        }

        // placed at a scrap spawn spot inside, preferably away from where he fell
        private void SpawnTorch()
        {
            var spots = new List<Vector3>();
            foreach (var s in UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>())
                if (s != null) spots.Add(s.transform.position);
            if (spots.Count == 0)
                foreach (var n in Nodes(false))
                    if (n != null) spots.Add(n.transform.position);
            // Spots within 15 m are dropped only while more than 3 are left.
            for (int i = spots.Count - 1; i >= 0 && spots.Count > 3; i--)
                if (Vector3.Distance(spots[i], transform.position) < 15f) spots.RemoveAt(i);
            for (int tries = 0; tries < 20 && spots.Count > 0; tries++)
            {
                if (!NavMesh.SamplePosition(spots[UnityEngine.Random.Range(0, spots.Count)], out var hit, 3f, NavMesh.AllAreas)) continue;
                SpawnItem(Plugin.TorchItem, hit.position + Vector3.up * 0.5f, true);
                return;
            }
            SpawnItem(Plugin.TorchItem, transform.position + Vector3.up * 0.5f, !Outdoors);
        }

        /// <summary>
        /// Returns the closest living, controlled player strictly inside range, or null.
        /// </summary>
        private PlayerControllerB NearestPlayer(float range)
        {
            var s = StartOfRound.Instance;
            if (s == null) return null;
            PlayerControllerB best = null;
            float bd = range;
            foreach (var p in s.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                float dist = Vector3.Distance(p.transform.position, transform.position);
                if (dist < bd) { bd = dist; best = p; }
            }
            return best;
        }

        // ---------------------------------------------------------------
        // Herobrine (and whatever else is in the configurable ghost list) scares him off

        // matched by class name or enemy name
        internal static bool IsGhost(EnemyAI e)
        {
            if (e == null || e.isEnemyDead) return false;
            string cfg = Plugin.Ghosts.Value ?? "";
            if (cfg != _ghostCfg)
            {
                _ghostCfg = cfg;
                GhostNames.Clear();
                foreach (var n in cfg.Split(','))
                {
                    var t = n.Trim();
                    if (t.Length > 0) GhostNames.Add(t);
                }
            }
            if (GhostNames.Contains(e.GetType().Name)) return true;
            string id = e.enemyType != null ? e.enemyType.enemyName ?? "" : "";
            if (GhostNames.Contains(id.Trim())) return true;
            return id.IndexOf("herobrine", StringComparison.OrdinalIgnoreCase) >= 0
                   && GhostNames.Contains("Herobrine");
        }

        // the first ghost presently in the round, or null
        private EnemyAI GhostAbout()
        {
            if (!Plugin.ScaredOfGhosts.Value || RoundManager.Instance == null || RoundManager.Instance.SpawnedEnemies == null) return null;
            EnemyAI best = null;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
                if (IsGhost(e)) { best = e; break; }
            return best;
        }

        /// <summary>
        /// Logs the ghost by enemy name or class name, leaves a note, announces it and runs away
        /// from the ghost.
        /// </summary>
        private void ScaredOff(EnemyAI ghost)
        {
            string name = ghost.enemyType != null && !string.IsNullOrEmpty(ghost.enemyType.enemyName)
                          ? ghost.enemyType.enemyName : ghost.GetType().Name;
            Plugin.Log.LogInfo("The Peddler saw a ghost (" + name + ") and is leaving.");
            try { SpawnItem(Plugin.NoteItem, transform.position + transform.forward * 0.4f + Vector3.up * 0.3f, !Outdoors); }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler note: " + e.Message); }
            Net.SendTip("The Peddler packed up and left!", "Something ghostly is about. He left a note behind.");
            Flee(ghost.transform.position);
        }

        /// <summary>
        /// Up to 12 random tries for a node within the distance band that also lies within 3 m of
        /// the NavMesh; on failure it returns false with dest left at from.
        /// </summary>
        private static bool PickNode(GameObject[] nodes, Vector3 from, float minD, float maxD, out Vector3 dest)
        {
            dest = from;
            if (nodes == null || nodes.Length == 0) return false;
            for (int tries = 0; tries < 12; tries++)
            {
                var n = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                if (n == null) continue;
                float d = Vector3.Distance(n.transform.position, from);
                if (d < minD || d > maxD) continue;
                if (NavMesh.SamplePosition(n.transform.position, out var hit, 3f, NavMesh.AllAreas))
                { dest = hit.position; return true; }
            }
            return false;
        }

        // a player hit him: hand the gems back, shut the menu and run a few metres away for a while
        private void Shy(Vector3 from)
        {
            if (!IsServer || Leaving || Dead) return;
            foreach (ulong cid in new List<ulong>(_hands.Keys))
                try { GiveBack(cid); } catch { }
            if (TradeMenu.Current == this) TradeMenu.Close();
            _mode = Mode.Flee;
            _shyUntil = Time.time + 4f;
            if (_agent == null || !_agent.isOnNavMesh) return;
            _agent.isStopped = false;
            _agent.updateRotation = true;
            _agent.speed = 4.5f;
            _agent.acceleration = 12f;
            var dir = transform.position - from; dir.y = 0f;
            // With no direction from the hitter, he runs backward.
            if (dir.sqrMagnitude < 0.01f) dir = -transform.forward;
            Vector3 goal = transform.position + dir.normalized * 7f;   // clear of the hand that did it
            if (NavMesh.SamplePosition(goal, out var hit, 4f, NavMesh.AllAreas)) _agent.SetDestination(hit.position);
        }

        /// <summary>
        /// Sets Leaving for good and runs at 6 m/s toward the node farthest from the threat among
        /// those within 60 m of him; with no such node the destination stays his own position.
        /// </summary>
        internal void Flee(Vector3 from)
        {
            if (!IsServer || Leaving) return;
            foreach (ulong cid in new List<ulong>(_hands.Keys))
                try { GiveBack(cid); } catch { }
            Leaving = true;
            _mode = Mode.Flee;
            _leaveAt = Time.time + 6f;
            Net.SendFx(this, Net.FxLeave);
            // Off the NavMesh he just despawns after 1.5 s.
            if (_agent == null || !_agent.isOnNavMesh) { _leaveAt = Time.time + 1.5f; return; }
            _agent.isStopped = false;
            _agent.updateRotation = true;
            _agent.speed = 6f;
            _agent.acceleration = 14f;
            var nodes = Nodes(Outdoors);
            Vector3 dest = transform.position;
            float best = -1f;
            if (nodes != null)
                foreach (var n in nodes)
                {
                    if (n == null) continue;
                    float d = Vector3.Distance(n.transform.position, from);
                    // Nodes 60 m or more from him are skipped.
                    if (d <= best || Vector3.Distance(n.transform.position, transform.position) >= 60f) continue;
                    best = d;
                    dest = n.transform.position;
                }
            if (NavMesh.SamplePosition(dest, out var hit, 4f, NavMesh.AllAreas)) _agent.SetDestination(hit.position);
        }

        /// <summary>
        /// Runs on each peer: plays the sound for an effect code and mirrors state, such as Dead on
        /// death and Leaving on leave, and closes the menu when needed.
        /// </summary>
        internal void OnFx(int fx)
        {
            if (fx == Net.FxBuy) Play(Snd.Get("deliver", Art.Buy()), 0.9f); // the buy sting, arriving
            else if (fx == Net.FxNo) Play(Snd.Get("trade_no", Art.Knock()), 0.8f); // hand declined
            else if (fx == Net.FxGive) { Play(Snd.Jingle(), 0.7f, UnityEngine.Random.Range(1.05f, 1.2f)); Play(Snd.Get("trade_ok", Art.Buy()), 0.35f, 1.3f); } // gem into hand
            else if (fx == Net.FxSwing) { _flashUntil = Time.time + 0.18f; Play(Snd.Get("trade_no", Art.Knock()), 0.9f, 0.75f); } // his swing
            else if (fx == Net.FxHurt) Play(Snd.Get("hurt", Art.Knock()), 1f, UnityEngine.Random.Range(0.92f, 1.06f)); // took a hit
            else if (fx == Net.FxDie) { Dead = true; if (TradeMenu.Current == this) TradeMenu.Close(); At(Snd.Get("hurt", Art.Knock()), 1f, 0.8f); At(Snd.Get("leave", Art.Leave()), 1f, 0.7f); }   // death: hurt, then the leave sting
            else if (fx == Net.FxLeave) { Leaving = true; Play(Snd.Get("leave", Art.Leave()), 0.9f); Play(Snd.Get("flee", Art.Mutter(3)), 0.9f); if (TradeMenu.Current == this) TradeMenu.Close(); } // he packs up: leave sting, then a mutter
        }
        // a one-off sound left in place, so it outlives his despawn
        private void At(AudioClip clip, float vol, float pitch)
        {
            if (clip == null) return;
            var go = new GameObject("LP_DeathSound");
            go.transform.position = transform.position + Vector3.up;
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 3f;
            src.maxDistance = 35f;
            src.pitch = pitch;
            if (_audio != null) src.outputAudioMixerGroup = _audio.outputAudioMixerGroup;
            src.PlayOneShot(clip, vol * Mathf.Clamp(Plugin.Volume.Value, 0f, 2f));
            Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
        }

        // ---- IHittable: tool and weapon hits land here ----

        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            OnHit(playerWhoHit);
            return true;
        }

        // ignored once he is leaving or dead
        internal void OnHit(PlayerControllerB who)
        {
            if (Leaving || Dead) return;
            Vector3 from = who != null ? who.transform.position : transform.position - transform.forward;
            if (IsServer) Damage(25, from, true);
            else Net.SendHit(this);    // clients forward the hit to the host
        }

        // ---------------------------------------------------------------
        // trade + item spawning

        internal void Deliver(int offerIndex, ulong client)
        {
            if (!IsServer) return;
            var offers = Offers;
            Vector3 dropAt = transform.position + transform.forward * 0.75f + Vector3.up * 0.9f;  // shoulder height, in front of him
            // Set before any early return, so it reflects this peddler even when the trade is
            // refused.
            _inFactory = !Outdoors;      // loot spawned in here comes out in factory rooms
            if (Leaving || offerIndex < 0 || offerIndex >= offers.Count) { Net.SendFx(this, Net.FxNo); return; }
            var o = offers[offerIndex];
            int[] hand = Hand(client);
            int haveHalves = hand[0] * 2 + hand[1];
            // cost in halves: 1 real gem = 2 halves, 1 fake = 1
            int cost = o.Price * 2;

            if (o.Stock <= 0 || haveHalves < cost) { Net.SendFx(this, Net.FxNo); return; }

            bool ok = false;
            // The special runs before payment; it gets this peddler, the offer, the drop point and
            // the buyer, who may be null.
            try { ok = Specials.Run(this, o, dropAt, PlayerOf(client)); }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler trade failed: " + e); }
            if (!ok) { Net.SendFx(this, Net.FxNo); return; }        // special could not run: no payment

            // Example: a hand of 2 real and 3 fake at cost 6 takes 3 fake halves, leaving an odd
            // 3, so one fake is kept and 2 real gems are paid, leaving 0 real and 1 fake.
            int fHalves = Mathf.Min(hand[1], cost);     // fakes first
            // an odd remainder must come out of real gems
            if ((cost - fHalves & 1) == 1) fHalves--;
            int rGems = (cost - fHalves) / 2;
            // If the hand is short on real gems, every real gem is used and fakes cover the rest.
            // The cost check above already guarantees that real*2 + fake >= cost, so this top-up
            // always closes the gap.
            if (rGems > hand[0])                         // not enough real: top up with fakes
            {
                rGems = hand[0];
                fHalves = Mathf.Min(hand[1], cost - 2 * rGems);
            }

            hand[0] = Mathf.Max(0, hand[0] - rGems);
            hand[1] = Mathf.Max(0, hand[1] - fHalves);

            // refresh offers have no stock to use up
            if (o.Kind != Special.Refresh) { o.Stock--; Net.SendStock(this, offerIndex, o.Stock); }
            Net.SendHand(this, client, hand[0], hand[1]);
            Net.SendFx(this, Net.FxBuy);
        }

        /// <summary>
        /// Uses the indoor flag set by the last Deliver.
        /// </summary>
        internal static void SpawnItem(Item item, Vector3 at) { SpawnItem(item, at, _inFactory); }

        /// <summary>
        /// A null item or prefab is ignored. The item is spawned under the scrap container when
        /// there is one, set to drop in place, and spawned on the network. Scrap gets a value from
        /// the int Random.Range, whose upper bound is exclusive, scaled by the round multiplier
        /// with a minimum of 1. Example: min 20, max 40, multiplier 0.4 gives 8 to 15.
        /// </summary>
        internal static void SpawnItem(Item item, Vector3 at, bool inFactory)
        {
            if (item == null || item.spawnPrefab == null) return;
            var parent = RoundManager.Instance != null && RoundManager.Instance.spawnedScrapContainer != null
                         ? RoundManager.Instance.spawnedScrapContainer : null;
            var go = UnityEngine.Object.Instantiate(item.spawnPrefab, at, Quaternion.identity, parent);
            var grab = go.GetComponent<GrabbableObject>();
            if (grab != null)
            {
                grab.fallTime = 0f;              // drop in place
                grab.isInFactory = inFactory;
            }
            var net = go.GetComponent<NetworkObject>();
            net.Spawn(false);
            if (grab != null && item.isScrap && RoundManager.Instance != null)
            {
                int v = Mathf.Max(1, (int)(UnityEngine.Random.Range(item.minValue, Mathf.Max(item.minValue + 1, item.maxValue)) * RoundManager.Instance.scrapValueMultiplier));
                grab.SetScrapValue(v);
                // A failing value sync is swallowed; the server still keeps the value set above.
                try { RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { net }, new int[] { v }); } catch { }
            }
        }
    }
}
