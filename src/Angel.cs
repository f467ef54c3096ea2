/*
 * Runs a networked angel enemy inside the facility. On the server, Think drives a state machine:
 * it hunts a lone player, channels a rolled outcome on them, carries loose scrap to the main
 * entrance, and brings dead players back to life. Every machine animates the model, plays sounds,
 * and pins its own player in place while that player is held. The server changes State, Target,
 * Outcome and Loose through SetState and sends them with AngelNet.State; clients take them in
 * SetSynced and time everything from Elapsed. One-off events travel as AngelNet.Fx codes that OnFx
 * and OnFxMore turn into sound, light, teleports, swaps and revivals, and item moves go through
 * AngelNet.Item to OnItem. NewDay resets the shared static state, and RollToday schedules at most
 * one spawn per day.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace LanternPeddler
{
    /// <summary>
    /// One instance per spawned angel. Awake adds it to All and OnDestroy removes it, so static
    /// helpers, stun handling and the check for a player already taken by another angel see every
    /// live angel.
    /// </summary>
    internal class Angel : NetworkBehaviour
    {
        /// <summary>
        /// Server states kept in State. Holds lists the ones in which the target player is
        /// physically pinned. SetState keeps Outcome only in StReveal, StProcession and
        /// StAbundance.
        /// </summary>
        internal const int StDrift = 0, StApproach = 1, StOffer = 2, StChannel = 3, StReveal = 4, StProcession = 5,
                           StAbundance = 6, StBow = 7, StStare = 8, StRecover = 9;
        /// <summary>
        /// States for raising and carrying a revived player and for fetching and delivering scrap.
        /// Think has no case for them; its default branch hands them to ThinkMore.
        /// </summary>
        internal const int StSummon = 10, StCarry = 11, StFetch = 12, StDeliver = 13;

        /// <summary>
        /// Outcome indices. They index OutcomeNames and match the slot order in Plugin.AngelChances
        /// that Roll walks, so all three lists have to stay in the same order.
        /// </summary>
        internal const int OSalvation = 0, OFavor = 1, OProcession = 2, OAbundance = 3, OFailed = 4, OTransfig = 5;

        /// <summary>
        /// Written by SetState on the server and by SetSynced on clients; every machine animates
        /// from it.
        /// </summary>
        internal int State;
        /// <summary>
        /// Index into StartOfRound.allPlayerScripts of the player being worked on, or -1.
        /// Player(-1) returns null, so states without a target get a null player.
        /// </summary>
        internal int Target = -1;
        /// <summary>
        /// True only inside a procession grip window, when TryBreakFree accepts an escape. Recover
        /// and Release set it back to false.
        /// </summary>
        internal bool Loose;
        /// <summary>
        /// Time the current state began. Elapsed counts from it, and SetSynced back-dates it on
        /// clients so their timelines match the server's.
        /// </summary>
        private float _stateAt;
        private NavMeshAgent _agent;

        /// <summary>
        /// Server timers in Time.time seconds: the throttle for lone-player scans, the next repath,
        /// the next periodic sync, and the earliest time a new hunt may begin.
        /// </summary>
        private float _nextScan, _nextRepath, _nextSync, _cooldownUntil;
        /// <summary>
        /// Next procession bell, and the next door probe, which runs every 0.25 s.
        /// </summary>
        private float _nextBell, _nextDoor;
        /// <summary>
        /// Sub-step counter inside a state, cleared by SetState, so each timed effect in Reveal,
        /// Abundance, Stare and Summon fires once as the counter advances. On clients, FxClunk
        /// writes it so the shake animation knows how far along the shaking is.
        /// </summary>
        private int _fxStep;
        /// <summary>
        /// Position at the last check and when that check passed. Procession and Carrying use these
        /// to notice less than 0.6 m of movement in 4 s.
        /// </summary>
        private Vector3 _stuckAt;
        private float _stuckSince;

        // ------- model -------
        private Transform _legL, _legR;
        /// <summary>
        /// Rest rotations recorded in Build. Animate always multiplies its Euler offsets onto
        /// these, so the model's authored pose is the neutral pose.
        /// </summary>
        private Quaternion _legLRest, _legRRest;
        private Transform _model, _body, _torso, _neck, _head, _halo, _haloSpin;
        private Transform _armL, _armR, _foreL, _foreR, _handL, _handR, _wingL, _wingR;
        private Quaternion _armLRest, _armRRest, _foreLRest, _foreRRest, _wingLRest, _wingRRest, _headRest, _torsoRest;
        /// <summary>
        /// Halo light found under the halo, the halo's glow material, and that material's original
        /// emission colour; Animate scales all three by the flicker factor.
        /// </summary>
        private Light _haloLight;
        private Material _haloMat;
        private Color _haloEmit;

        /// <summary>
        /// _fx plays one-shots from the prefab's own source. _hum and _scrape are looping child
        /// sources whose volumes Sounds fades in and out.
        /// </summary>
        private AudioSource _fx, _hum, _scrape;
        /// <summary>
        /// Hover height of the body, eased per state, plus horizontal speed measured from real
        /// movement, so clients without a NavMeshAgent still animate walking.
        /// </summary>
        private float _hover;
        private float _speedSeen;
        private Vector3 _lastPos;
        /// <summary>
        /// Halo spin angle in degrees, added to each frame at _haloSpeed.
        /// </summary>
        private float _haloAngle;
        private float _nextFlicker;
        /// <summary>
        /// Current random brightness factor shared by the halo light, the glow emission and the hum
        /// volume.
        /// </summary>
        private float _flicker = 1;
        private Light _flashLight;
        /// <summary>
        /// Times of the last flash, hit, end of the dead halo, abundance clunk and bell ring.
        /// Starting them at -99 keeps every effect that decays over time switched off until its
        /// first event.
        /// </summary>
        private float _flashAt = -99, _hitAt = -99, _haloDeadUntil = -99, _shakeAt = -99, _haloRingAt = -99;
        /// <summary>
        /// Length of the current StRecover state, set by Recover, which also uses it as the
        /// cooldown before the next hunt.
        /// </summary>
        private float _recoverFor = 20;
        /// <summary>
        /// Halo light intensity at full glow (replaced by the model light's own value in Build) and
        /// the halo spin speed in degrees per second, which Animate eases back to 25.
        /// </summary>
        private float _haloLightBase = 600f, _haloSpeed = 25f;

        // ------- outcomes -------
        private int _rolled = -1;
        /// <summary>
        /// Player grabbed most recently; StRecover walks away from them.
        /// </summary>
        private int _lastVictim = -1;
        /// <summary>
        /// Elapsed time at which StAbundance ends, fixed when the last clunk lands.
        /// </summary>
        private float _abundanceEnd;
        /// <summary>
        /// Outcome being revealed for the current charge. It is -1 outside the three outcome states
        /// because SetState clears it there.
        /// </summary>
        internal int Outcome = -1;
        /// <summary>
        /// Item whose name contains "saint", searched for once per process and then cached; it
        /// stays null if the search found nothing.
        /// </summary>
        private static Item _saint;
        private static bool _saintLooked;
        /// <summary>
        /// Set on the first RollToday of a day, so later calls that day do nothing.
        /// </summary>
        private static bool _rolledToday;
        // Counts the days; a pending descent belongs to the day it was rolled on.
        private static int _day;

        /// <summary>
        /// Effect codes sent through AngelNet.Fx. OnFx handles codes below 20 and passes 20 and up
        /// to OnFxMore. What arg means depends on the code.
        /// </summary>
        internal const int FxOffer = 1, FxGrab = 2, FxCeremony = 3, FxFlash = 4, FxTeleport = 5, FxClick = 6, FxDrop = 7,
                   FxClunk = 8, FxRegister = 9, FxConfused = 10, FxBow = 11, FxHit = 12, FxLoose = 13, FxBell = 14,
                   FxSlip = 15;
        internal const int FxSwap = 20, FxSummon = 21, FxRevive = 22, FxDeliver = 23;

        /// <summary>
        /// Local player this instance is pinning on this machine, or null.
        /// </summary>
        private PlayerControllerB _holdingMe;
        /// <summary>
        /// Where the local victim stood when grabbed. Held states that have no position of their
        /// own keep the victim here.
        /// </summary>
        private Vector3 _grabPos;
        private bool _crouched;
        /// <summary>
        /// The angel holding this machine's player, or null. BlockWhileHeld checks it to cancel
        /// item use.
        /// </summary>
        internal static Angel LocalCaptor;
        /// <summary>
        /// Interact input action, looked up the first time a loose grip needs it.
        /// </summary>
        private UnityEngine.InputSystem.InputAction _interact;
        /// <summary>
        /// Recent positions of the angel, oldest first. Procession drags the victim along this
        /// path.
        /// </summary>
        private readonly List<Vector3> _trail = new List<Vector3>();

        // ------- hoarding and the dead -------
        internal int Aggro;
        private float _nextDeathScan;
        private float _carryUntil;
        /// <summary>
        /// Scrap item this angel has claimed and is walking to.
        /// </summary>
        private GrabbableObject _fetchTarget;
        /// <summary>
        /// Item in this angel's hand on this machine. OnItem sets and clears it.
        /// </summary>
        private GrabbableObject _carried;
        /// <summary>
        /// Earliest time to look for scrap to hoard. It is negative until ThinkExtras first
        /// schedules it.
        /// </summary>
        private float _nextHoard = -1f;

        /// <summary>
        /// Display names indexed by outcome constant, used in log lines.
        /// </summary>
        internal static readonly string[] OutcomeNames =
            { "Salvation", "Favor", "Procession", "Abundance", "Failed Ascension", "Transfiguration" };

        /// <summary>
        /// Number of clunks in the abundance shake; the copying happens on the last one.
        /// </summary>
        private const int AbundanceShakes = 6;

        /// <summary>
        /// Every live angel, maintained by Awake and OnDestroy.
        /// </summary>
        internal static readonly List<Angel> All = new List<Angel>();
        /// <summary>
        /// Player index mapped to the time their immunity to being singled out ends. Cleared each
        /// day by NewDay.
        /// </summary>
        private static readonly Dictionary<int, float> Immune = new Dictionary<int, float>();
        /// <summary>
        /// Indices of dead players already considered for revival. The set is static and shared by
        /// all angels, so each death gets one chance, from whichever angel scans first.
        /// </summary>
        private static readonly HashSet<int> DeathsSeen = new HashSet<int>();
        /// <summary>
        /// Cached scene search for grabbable objects. TryHoard refreshes it at most every 5 s, and
        /// every angel shares it.
        /// </summary>
        private static GrabbableObject[] _loot = new GrabbableObject[0];
        private static float _lootAt = -99f;
        /// <summary>
        /// Scrap that some angel is fetching or carrying. TryHoard skips these, so two angels never
        /// go for the same piece.
        /// </summary>
        private static readonly HashSet<GrabbableObject> Claimed = new HashSet<GrabbableObject>();

        /// <summary>
        /// Seconds spent in the current state, on the server and, through SetSynced, on clients.
        /// </summary>
        internal float Elapsed => Time.time - _stateAt;

        private void Awake() => All.Add(this);

        /// <summary>
        /// Runs on every machine. It frees this machine's player if this angel held them and drops
        /// the carried item locally without a network message, since the angel itself is going
        /// away.
        /// </summary>
        public override void OnDestroy()
        {
            All.Remove(this);
            if (_holdingMe != null) ReleaseLocal();
            DropCarriedLocal(transform.position);
            base.OnDestroy();
        }

        /// <summary>
        /// Builds the visuals on every machine. Only the server adds a NavMeshAgent, so _agent is
        /// null on clients, and code that uses it is either server-only or checks for null.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            _stateAt = Time.time;
            Build();
            if (IsServer)
            {
                _agent = gameObject.AddComponent<NavMeshAgent>();
                _agent.speed = 1.4f;
                _agent.acceleration = 8f;
                _agent.angularSpeed = 160f;
                _agent.radius = 0.35f;
                _agent.height = 2.6f;
                _agent.stoppingDistance = 0.2f;
                _agent.autoBraking = true;
                _agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
                // Warp puts the agent onto the navmesh at the spawn point; Think does nothing
                // while the agent is off the mesh.
                _agent.Warp(transform.position);
                // No hunt can begin within 6 s of spawning.
                _cooldownUntil = Time.time + 6f;
            }
        }

        /// <summary>
        /// Loads the model from the asset bundle, or builds a box figure with the same part names.
        /// It then finds parts by exact name and records their rest rotations. Finally it adds the
        /// hit box, scan node, audio sources and flash light. Parts that are not found stay null,
        /// and Animate skips them.
        /// </summary>
        private void Build()
        {
            GameObject bundle = Bundle.Spawn("enemy_angel", transform);
            // The box figure only has Body, Torso, Neck, Head and Halo, so arms, wings and legs
            // stay still on it.
            if (bundle == null)            // box fallback
            {
                bundle = new GameObject("Model");
                bundle.transform.SetParent(transform, false);
                Transform body = new GameObject("Body").transform;
                body.SetParent(bundle.transform, false);
                Art.Box(body, "Robe", new Vector3(0, 1.0f, 0), new Vector3(0.45f, 1.7f, 0.35f),
                    new Color(0.80f, 0.79f, 0.74f), 0f, 0.25f);
                Transform torso = new GameObject("Torso").transform;
                torso.SetParent(body, false); torso.localPosition = new Vector3(0, 1.15f, 0);
                Transform neck = new GameObject("Neck").transform;
                neck.SetParent(torso, false); neck.localPosition = new Vector3(0, 0.78f, 0);
                Transform head = new GameObject("Head").transform;
                head.SetParent(neck, false); head.localPosition = new Vector3(0, 0.24f, 0);
                Art.Box(head, "Helmet", new Vector3(0, 0.15f, 0), new Vector3(0.36f, 0.42f, 0.34f),
                    new Color(0.62f, 0.60f, 0.56f), 0f, 0.25f);
                Transform halo = new GameObject("Halo").transform;
                halo.SetParent(head, false); halo.localPosition = new Vector3(0, 0.52f, 0);
                Art.Box(halo, "HaloRing", Vector3.zero, new Vector3(0.34f, 0.02f, 0.34f),
                    new Color(1f, 0.9f, 0.6f), 0f, 0.25f);
            }
            _model = bundle.transform;

            // Searches inactive children too. If two parts share a name, the one found last wins.
            foreach (Transform t in bundle.GetComponentsInChildren<Transform>(true))
            {
                switch (t.name)
                {
                    case "Body": _body = t; break;
                    case "Torso": _torso = t; break;
                    case "Neck": _neck = t; break;
                    case "Head": _head = t; break;
                    case "Halo": _halo = t; break;
                    case "HaloSpin": _haloSpin = t; break;
                    case "ArmL": _armL = t; break;
                    case "ArmR": _armR = t; break;
                    case "ForeL": _foreL = t; break;
                    case "ForeR": _foreR = t; break;
                    case "HandL": _handL = t; break;
                    case "HandR": _handR = t; break;
                    case "WingL": _wingL = t; break;
                    case "WingR": _wingR = t; break;
                    case "LegL": _legL = t; break;
                    case "LegR": _legR = t; break;
                }
            }
            if (_armL != null) _armLRest = _armL.localRotation;
            if (_armR != null) _armRRest = _armR.localRotation;
            if (_foreL != null) _foreLRest = _foreL.localRotation;
            if (_foreR != null) _foreRRest = _foreR.localRotation;
            if (_wingL != null) _wingLRest = _wingL.localRotation;
            if (_wingR != null) _wingRRest = _wingR.localRotation;
            if (_head != null) _headRest = _head.localRotation;
            if (_legL != null) _legLRest = _legL.localRotation;
            if (_legR != null) _legRRest = _legR.localRotation;
            if (_torso != null) _torsoRest = _torso.localRotation;
            // Takes the base intensity from the model's own halo light, at least 1, so scaling it
            // by the flicker factor never starts from zero.
            _haloLight = _halo != null ? _halo.GetComponentInChildren<Light>(true) : null;
            if (_haloLight != null) _haloLightBase = Mathf.Max(1f, _haloLight.intensity);
            // Gets the halo ring's glow material and its original emission, which Animate scales
            // each frame.
            _haloMat = Bundle.GlowMat(_model, "HaloRing", out _haloEmit);

            // Trigger box about the size of the body, on layer 19. Its AngelHitBox reports hits
            // back to this angel.
            GameObject hb = new GameObject("AngelHit");
            hb.layer = 19;
            hb.transform.SetParent(transform, false);
            BoxCollider box = hb.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = new Vector3(0, 1.4f, 0);
            box.size = new Vector3(0.7f, 2.6f, 0.6f);
            hb.AddComponent<AngelHitBox>().Owner = this;

            // Scan node 2.1 m up, visible up to 30 m.
            ScanNodeProperties scan = Plugin.AddScanNode(transform, "Angel", "It only wants to help.", 1, 1f);
            scan.transform.localPosition = new Vector3(0, 2.1f, 0);
            scan.maxRange = 30;

            // The prefab's own AudioSource is used for one-shot effects.
            _fx = GetComponent<AudioSource>();
            Setup3D(_fx, 3f, 40f);
            // The hum sits at head height and the scrape near the floor; both start silent and
            // Sounds fades them.
            _hum = Loop("Hum", "angel_hum", 1.5f, 16f, 2.6f);
            _scrape = Loop("Scrape", "angel_scrape", 3f, 30f, 0.2f);

            // Point light for the blessing flash, disabled until Animate lights it for 0.9 s after
            // FxFlash, FxSwap or FxRevive.
            GameObject fl = new GameObject("Flash");
            fl.transform.SetParent(transform, false);
            fl.transform.localPosition = new Vector3(0, 2.2f, 0);
            _flashLight = fl.AddComponent<Light>();
            _flashLight.type = LightType.Point;
            _flashLight.color = new Color(1f, 0.97f, 0.9f);
            _flashLight.range = 25f;
            _flashLight.intensity = 0f;
            _flashLight.enabled = false;
        }

        /// <summary>
        /// Adds a child looping source at height y. It plays from the start at zero volume, so
        /// Sounds only has to change the volume. If the clip is missing it never plays.
        /// </summary>
        private AudioSource Loop(string name, string clip, float min, float max, float y)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(transform, false);
            g.transform.localPosition = new Vector3(0, y, 0);
            AudioSource a = g.AddComponent<AudioSource>();
            Setup3D(a, min, max);
            a.clip = Bundle.Clip(clip);
            a.loop = true;
            a.volume = 0f;
            if (a.clip != null) a.Play();
            return a;
        }

        /// <summary>
        /// Sets full 3D sound with no doppler and logarithmic falloff between min and max distance.
        /// It borrows the mixer group of one of the game's sound manager sources so the game's
        /// volume settings apply to it; any failure leaves the default output.
        /// </summary>
        private static void Setup3D(AudioSource a, float min, float max)
        {
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.dopplerLevel = 0f;
            a.rolloffMode = AudioRolloffMode.Logarithmic;
            a.minDistance = min;
            a.maxDistance = max;
            try
            {
                UnityEngine.Audio.AudioMixerGroup grp =
                    SoundManager.Instance != null && SoundManager.Instance.tempAudio1 != null
                        ? SoundManager.Instance.tempAudio1.outputAudioMixerGroup : null;
                if (grp != null) a.outputAudioMixerGroup = grp;
            }
            catch { }
        }

        // ------------------------------------------------------------------
        //  server AI
        // ------------------------------------------------------------------

        internal static PlayerControllerB Player(int i)
        {
            // Lookup with bounds check: any index out of range, including -1, gives null.
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && i >= 0 && i < sor.allPlayerScripts.Length ? sor.allPlayerScripts[i] : null;
        }

        /// <summary>
        /// Reverse lookup of a player's slot, or -1 when there is no round or no player.
        /// </summary>
        private static int IndexOf(PlayerControllerB p)
        {
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && p != null ? System.Array.IndexOf(sor.allPlayerScripts, p) : -1;
        }

        /// <summary>
        /// Used by the server to cut a hold short when the target is lost, and by every client to
        /// decide whether to pin its own player.
        /// </summary>
        internal static bool Holds(int state) =>
            state == StChannel || state == StReveal || state == StProcession || state == StAbundance || state == StCarry;

        /// <summary>
        /// Only the server decides what to do; every machine animates, plays sounds, and looks
        /// after its own player if that player is held.
        /// </summary>
        private void Update()
        {
            if (IsServer) Think();
            Animate();
            Sounds();
            LocalVictim();
        }

        /// <summary>
        /// Pinning runs in LateUpdate, after the player controller has moved the player this frame,
        /// so the angel's position wins.
        /// </summary>
        private void LateUpdate() => HoldVictimInPlace();

        /// <summary>
        /// Server tick. It first cuts short any hold whose round ended or whose target became
        /// invalid, then probes doors and lets ThinkExtras claim the frame for a resurrection. Next
        /// it runs the case for the current state. The sync at the end re-sends state at least
        /// every 0.35 s.
        /// </summary>
        private void Think()
        {
            // With no agent on the navmesh nothing can move, so the whole tick is skipped,
            // periodic sync included.
            if (_agent == null || !_agent.isOnNavMesh) return;
            float now = Time.time, e = Elapsed;

            StartOfRound sor = StartOfRound.Instance;
            // A missing StartOfRound counts as the round being over.
            bool roundOver = sor == null || sor.inShipPhase || sor.shipIsLeaving;
            PlayerControllerB v = Player(Target);

            // Losing the thing you've got in your hands means it lets go.
            if (Holds(State) && (roundOver || !Valid(v)))
            {
                // Immunity is still granted, and the 8 s recovery is shortened by boldness like
                // any other recovery.
                Plugin.Log.LogInfo("Angel: the blessing was cut short (" + (roundOver ? "the ship is leaving" : "its charge is gone") + ").");
                Release(true);
                Recover(8f);
                return;
            }

            // Doors are checked four times a second.
            if (now >= _nextDoor) { _nextDoor = now + 0.25f; OpenDoorsAhead(); }

            // ThinkExtras returns true when a summon began this tick. The state switch is then
            // skipped, so the new state starts on the next tick.
            if (!roundOver && ThinkExtras(now)) return;

            switch (State)
            {
                // ---------------- the hunting loop: drift -> single out -> loom -> touch ----------------
                case StDrift:
                {
                    // Speed grows with boldness: 1.4 m/s at AggroK 0, 1.9 at 0.5, 2.4 at 1.
                    _agent.speed = 1.4f + 1.0f * AggroK;
                    _agent.isStopped = false;
                    // Hoarding is tried before hunting; when it starts a fetch, the lone-player
                    // scan waits until the fetch state runs it through FindPreyWhileBusy.
                    if (!roundOver && TryHoard(now)) break;
                    // Scans twice a second, and only after the cooldown set at spawn or by
                    // Recover.
                    if (!roundOver && now >= _nextScan && now >= _cooldownUntil)
                    {
                        _nextScan = now + 0.5f;
                        int pick = FindLonePlayer();
                        // Setting _nextRepath to 0 makes the approach set a destination on its
                        // first tick.
                        if (pick >= 0) { SetState(StApproach, pick); _nextRepath = 0f; break; }
                    }
                    // A new wander leg is chosen every 10 to 18 s, or as soon as the current leg
                    // is within 0.5 m of its end.
                    if (now >= _nextRepath || (!_agent.pathPending && _agent.remainingDistance < 0.5f))
                    {
                        _nextRepath = now + Random.Range(10f, 18f);
                        Wander();
                    }
                    break;
                }

                case StApproach:
                {
                    // Gives up if the target becomes invalid or immune, or gains company: anyone
                    // within 4 m at AggroK 0, shrinking to 1.6 m at AggroK 1.
                    if (!Valid(v) || IsImmune(Target) ||
                        !StillAlone(Target, 4f * (1 - 0.6f * AggroK))) { GiveUp(); break; }
                    float d = Flat(v.transform.position - transform.position);
                    // Distance also ends the hunt: beyond 32 m at AggroK 0, 42 m at 0.5, 52 m at
                    // 1.
                    if (d > 32f + 20f * AggroK) { GiveUp(); break; }
                    _agent.speed = 2.5f + 2.5f * AggroK;
                    // Follows the player, repathing every 0.3 s, at 2.5 m/s rising to 5 at full
                    // boldness.
                    if (now >= _nextRepath) { _nextRepath = now + 0.3f; _agent.SetDestination(v.transform.position); }
                    // Under 4.5 m it starts offering; FxOffer shows a tip on the targeted player's
                    // screen.
                    if (d < 4.5f)
                    {
                        SetState(StOffer, Target);
                        AngelNet.Fx(this, FxOffer, Target);
                    }
                    break;
                }

                case StOffer:
                {
                    if (!Valid(v) || IsImmune(Target)) { GiveUp(); break; }
                    float d = Flat(v.transform.position - transform.position);
                    // Turns to face the player while closing in slowly and repathing every 0.25 s.
                    FaceTo(v.transform.position, 4f);
                    _agent.speed = 1.6f + 1.6f * AggroK;
                    if (now >= _nextRepath) { _nextRepath = now + 0.25f; _agent.SetDestination(v.transform.position); }
                    // It takes hold once it has offered for 1.2 s (0.6 s at full boldness) and is
                    // within 1.45 m. It gives up after 9 s, or when the player is past 10 m (16 m
                    // at full boldness). Example at AggroK 0.5: the grab is possible from 0.9 s,
                    // and the give-up distance is 13 m.
                    if (e >= 1.2f - 0.6f * AggroK && d < 1.45f) Connect();
                    else if (e > 9f || d > 10f + 6f * AggroK) GiveUp();
                    break;
                }

                case StChannel:
                {
                    // Channelling: it stands still and keeps facing the charge, who stays pinned
                    // where they were grabbed.
                    Stop();
                    FaceTo(v.transform.position, 6f);
                    // Channelling lasts the configured time, at least 0.5 s, and then the outcome
                    // rolled in Connect is used. Procession and Abundance get their own states;
                    // the other outcomes go through StReveal with the ceremony effect.
                    if (e >= Mathf.Max(0.5f, Plugin.AngelChannel.Value))
                    {
                        Outcome = _rolled;
                        if (Outcome == OProcession) StartProcession();
                        else if (Outcome == OAbundance) SetState(StAbundance, Target);
                        else
                        {
                            SetState(StReveal, Target);
                            AngelNet.Fx(this, FxCeremony, Outcome);
                        }
                        Plugin.Log.LogInfo("Angel: " + v.playerUsername + " receives " + OutcomeNames[Outcome] + ".");
                    }
                    break;
                }

                case StReveal:
                {
                    Stop();
                    FaceTo(v.transform.position, 6f);
                    // The reveal is a timeline on Elapsed, stepped once per event by _fxStep. The
                    // flash fires at 2.2 s for every outcome.
                    if (_fxStep == 0 && e >= 2.2f) { _fxStep = 1; AngelNet.Fx(this, FxFlash, Outcome); }
                    // Failed Ascension: the halo dies with a click at 2.55 s. At 2.75 s the victim
                    // is dropped, given immunity, and left to the staring state.
                    if (Outcome == OFailed)
                    {
                        if (_fxStep == 1 && e >= 2.55f) { _fxStep = 2; AngelNet.Fx(this, FxClick, 0); }
                        if (_fxStep == 2 && e >= 2.75f)
                        {
                            _fxStep = 3;
                            AngelNet.Fx(this, FxDrop, Target);
                            Release(true);
                            SetState(StStare, -1);
                        }
                    }
                    else if (Outcome == OTransfig)
                    {
                        // Transfiguration swaps places at 2.3 s; Transfigure handles the case
                        // where nobody is left to swap with.
                        if (_fxStep == 1 && e >= 2.3f) { _fxStep = 2; Transfigure(); }
                    }
                    else
                    {
                        // Salvation and Favor: at 2.3 s the charge is sent to the ship, given
                        // immunity, and the angel bows.
                        if (_fxStep == 1 && e >= 2.3f)
                        {
                            _fxStep = 2;
                            // Packs the player index and whether items are kept into one int as
                            // index*2 plus 1 for Favor. Example: player 3 with Favor sends 7,
                            // which OnFx decodes as 7/2 = 3 and 7&1 = 1.
                            AngelNet.Fx(this, FxTeleport, Target * 2 + (Outcome == OFavor ? 1 : 0));
                            Release(true);
                            Bow();
                        }
                    }
                    break;
                }

                case StProcession:
                {
                    // Procession handles its own walking, grip windows and ending.
                    Procession(v, e);
                    break;
                }

                case StAbundance:
                {
                    // Stands and faces the charge while the pinned victim is shaken by
                    // HoldVictimInPlace.
                    Stop();
                    FaceTo(v.transform.position, 6f);
                    // shake shake shake shake...
                    if (_fxStep < AbundanceShakes && e >= 0.45f + _fxStep * 0.33f)
                    {
                        // Clunk n lands at 0.45 + (n-1)*0.33 s: at 0.45, 0.78, 1.11, 1.44, 1.77
                        // and 2.10 s for six clunks. Each one sends its number, so clients can
                        // mirror the count.
                        _fxStep++;
                        AngelNet.Fx(this, FxClunk, _fxStep);
                        // On the last clunk the scrap is copied. The state then lasts 1.2 s more
                        // if anything came out, or 2.4 s if nothing did; with e at 2.10, that ends
                        // at 3.30 or 4.50 s.
                        if (_fxStep == AbundanceShakes)
                        {
                            int n = Duplicate(v);
                            AngelNet.Fx(this, n > 0 ? FxRegister : FxConfused, n);
                            _abundanceEnd = e + (n > 0 ? 1.2f : 2.4f);
                        }
                    }
                    // After that moment the charge is let go with immunity and the angel bows.
                    if (_fxStep >= AbundanceShakes && e >= _abundanceEnd)
                    {
                        Release(true);
                        Bow();
                    }
                    break;
                }

                case StBow:
                {
                    Stop();
                    // The bow lasts 1.8 s, then the configured recovery starts.
                    if (e >= 1.8f) Recover(Plugin.AngelRecovery.Value);
                    break;
                }

                case StStare:              // after a failed ascension: it watches, then backs away
                {
                    // For the first 1.6 s it stands still. Then, once, it steps 3 m straight back
                    // at a slow 0.9 m/s.
                    if (e < 1.6f) Stop();
                    else if (_fxStep == 0)
                    {
                        _fxStep = 1;
                        _agent.isStopped = false;
                        _agent.speed = 0.9f;
                        // Turning agent rotation off keeps it facing the victim while it backs
                        // away. It is turned back on at 3.2 s, and Recover also turns it on.
                        _agent.updateRotation = false;
                        BackAway(3f);
                    }
                    if (e >= 3.2f)
                    {
                        _agent.updateRotation = true;
                        Recover(Plugin.AngelRecovery.Value);
                    }
                    break;
                }

                case StRecover:
                {
                    // Recovery speed is 1.5 m/s plus up to 0.8 with boldness.
                    _agent.speed = 1.5f + 0.8f * AggroK;
                    _agent.isStopped = false;
                    // Recovery ends after _recoverFor seconds. Until then it picks a route away
                    // from the last victim every 12 s.
                    if (e >= _recoverFor) SetState(StDrift, -1);
                    else if (now >= _nextRepath) { _nextRepath = now + 12f; AwayFrom(_lastVictim); }
                    break;
                }

                // States 10 to 13, and any state without a case, go to ThinkMore.
                default:
                    ThinkMore(v, e, now, roundOver);
                    break;
            }

            // Periodic state broadcast; every SetState also broadcasts at once and pushes this
            // back by 0.35 s.
            if (now >= _nextSync) Sync();
        }

        /// <summary>
        /// Rolls the outcome at the moment of grabbing and remembers the victim for StRecover. The
        /// result stays in _rolled until the channel ends, when Think copies it into the synced
        /// Outcome.
        /// </summary>
        private void Connect()
        {
            _rolled = Roll();
            _lastVictim = Target;
            SetState(StChannel, Target);
            AngelNet.Fx(this, FxGrab, Target);
        }

        /// <summary>
        /// Draws 0 to 99 and walks the configured per-outcome chances as a running total. Example
        /// with chances 40, 20, 10, 10, 10, 10: a draw of 45 passes 40 and stops at 60, giving
        /// Favor. A draw at or beyond the sum of all chances falls back to Salvation.
        /// </summary>
        internal static int Roll()
        {
            int roll = Random.Range(0, 100), sum = 0, i = 0;
            int[] ch = Plugin.AngelChances();
            for (; i < ch.Length; i++)
            {
                sum += ch[i];
                if (roll < sum) return i;
            }
            return 0;
        }

        /// <summary>
        /// Abandoning a hunt costs a 6 s recovery before boldness scaling.
        /// </summary>
        private void GiveUp() => Recover(6f);

        /// <summary>
        /// Bowing keeps the target index for the animation; Recover clears it after 1.8 s.
        /// </summary>
        private void Bow()
        {
            SetState(StBow, Target);
            AngelNet.Fx(this, FxBow, 0);
        }

        /// <summary>
        /// The length is the given seconds times 1 - 0.6*AggroK, never under 2 s; for example, 20 s
        /// becomes 14 s at AggroK 0.5 and 8 s at 1. The same time is the cooldown before the next
        /// hunt. The agent is restarted with rotation on, undoing Stop and StStare.
        /// </summary>
        private void Recover(float seconds)
        {
            _recoverFor = Mathf.Max(2f, seconds * (1f - 0.6f * AggroK));
            _cooldownUntil = Time.time + _recoverFor;
            Loose = false;
            if (_agent != null && _agent.isOnNavMesh) { _agent.isStopped = false; _agent.updateRotation = true; }
            SetState(StRecover, -1);
            // Repaths at once, so recovery starts walking away on its next tick.
            _nextRepath = 0f;
        }

        /// <summary>
        /// Ends a hold on the server side. The target gets immunity for the configured time (at
        /// least 0) and may receive a saint die. State is not changed here; callers follow with
        /// Bow, Recover or SetState.
        /// </summary>
        private void Release(bool grantImmunity)
        {
            if (Target >= 0 && grantImmunity) Immune[Target] = Time.time + Mathf.Max(0f, Plugin.AngelImmunity.Value);
            if (Target >= 0 && grantImmunity && IsServer) MaybeSaint(Player(Target));
            Loose = false;
        }

        /// <summary>
        /// Rolls the configured chance first. The first time it passes, it scans all items with a
        /// spawn prefab for a name containing "saint", ignoring case, and caches the result, so a
        /// missing item is never searched for again. The die spawns 0.6 m in front of the player
        /// and 0.4 m up, and the bell plays. Errors are logged and go no further.
        /// </summary>
        private void MaybeSaint(PlayerControllerB p)
        {
            try
            {
                if (p == null || p.isPlayerDead) return;
                if (Random.Range(0, 100) >= Mathf.Clamp(Plugin.AngelSaintChance.Value, 0, 100)) return;
                if (!_saintLooked)
                {
                    _saintLooked = true;
                    StartOfRound sor = StartOfRound.Instance;
                    if (sor != null && sor.allItemsList != null)
                        foreach (Item it in sor.allItemsList.itemsList)
                            if (it != null && it.spawnPrefab != null && it.itemName != null &&
                                it.itemName.ToLowerInvariant().Contains("saint")) { _saint = it; break; }
                    Plugin.Log.LogInfo(_saint != null
                        ? "Angel: found the Saint die ('" + _saint.itemName + "')."
                        : "Angel: no Saint die in this game (is Emergency Dice installed?).");
                }
                if (_saint == null) return;
                Vector3 at = p.transform.position + p.transform.forward * 0.6f + Vector3.up * 0.4f;
                Peddler.SpawnItem(_saint, at, p.isInsideFactory);
                AngelNet.Fx(this, FxBell, 0);
                Plugin.Log.LogInfo("Angel: left " + p.playerUsername + " a Saint die.");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Angel Saint die: " + e.Message); }
        }

        /// <summary>
        /// Every server-side state change goes through here: it restarts the state clock and
        /// sub-step, seeds the procession trail, clears Outcome outside the three outcome states,
        /// and broadcasts straight away.
        /// </summary>
        private void SetState(int st, int target)
        {
            State = st;
            Target = target;
            _stateAt = Time.time;
            _fxStep = 0;
            if (st == StProcession) ResetTrail();
            // Outcome survives only in Reveal, Procession and Abundance, which read it while they
            // run and while clients animate them.
            if (st != StReveal && st != StProcession && st != StAbundance) Outcome = -1;
            Sync();
        }

        /// <summary>
        /// Broadcasts the current state and schedules the next periodic sync 0.35 s later.
        /// </summary>
        private void Sync()
        {
            _nextSync = Time.time + 0.35f;
            AngelNet.State(this);
        }

        /// <summary>
        /// Client side of Sync. The state clock is reset only when state or target changes,
        /// back-dated by the server's elapsed time. Example: a sync that reports 0.3 s into Reveal
        /// sets _stateAt to now - 0.3, so the reveal timings match. Repeated syncs of an unchanged
        /// state leave the clock alone.
        /// </summary>
        internal void SetSynced(int st, int target, int outcome, bool loose, float elapsed)
        {
            bool changed = st != State || target != Target;
            if (changed) _stateAt = Time.time - Mathf.Max(0f, elapsed);
            State = st;
            Target = target;
            Outcome = outcome;
            Loose = loose;
            // The procession trail restarts on clients the same way SetState restarts it on the
            // server.
            if (changed && st == StProcession) ResetTrail();
        }

        /// <summary>
        /// Halts the agent and zeroes its velocity so it does not glide on after stopping.
        /// </summary>
        private void Stop()
        {
            if (_agent.isOnNavMesh) { _agent.isStopped = true; _agent.velocity = Vector3.zero; }
        }

        /// <summary>
        /// Turns toward a point on the horizontal plane with a slerp scaled by frame time. Points
        /// within 0.1 m horizontally are ignored, so LookRotation never gets a near-zero vector.
        /// </summary>
        private void FaceTo(Vector3 at, float speed)
        {
            Vector3 d = at - transform.position;
            d.y = 0;
            if (d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(d), Time.deltaTime * speed);
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

        /// <summary>
        /// A valid target is a controlled, living player inside the facility.
        /// </summary>
        private static bool Valid(PlayerControllerB p)
        {
            return p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory;
        }

        /// <summary>
        /// A player is immune while their stored expiry lies in the future; a player who was never
        /// given immunity is not immune.
        /// </summary>
        private static bool IsImmune(int i)
        {
            return Immune.TryGetValue(i, out float until) && Time.time < until;
        }

        /// <summary>
        /// True if any other live angel has this player as its target.
        /// </summary>
        private bool TakenByAnother(int i)
        {
            foreach (Angel a in All)
                if (a != null && a != this && a.Target == i) return true;
            return false;
        }

        /// <summary>
        /// False if any other controlled, living player is within radius of player i, wherever they
        /// are. Also false when the player or StartOfRound is missing.
        /// </summary>
        private static bool StillAlone(int i, float radius)
        {
            PlayerControllerB p = Player(i);
            StartOfRound sor = StartOfRound.Instance;
            if (p == null || sor == null) return false;
            foreach (PlayerControllerB o in sor.allPlayerScripts)
                if (o != null && o != p && o.isPlayerControlled && !o.isPlayerDead &&
                    Vector3.Distance(o.transform.position, p.transform.position) < radius) return false;
            return true;
        }

        /// <summary>
        /// Returns the nearest eligible player index, or -1. The search starts with a limit of 38 m
        /// (58 m at full boldness), and each candidate that passes becomes the new limit, so later
        /// candidates must be closer.
        /// </summary>
        private int FindLonePlayer()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return -1;
            int best = -1;
            float bestD = 38f + 20f * AggroK;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                // Skips invalid, immune and ladder-climbing players, then any player another angel
                // already targets.
                if (!Valid(p) || IsImmune(i) || p.isClimbingLadder) continue;
                if (TakenByAnother(i)) continue;                 // leave the others to the other angels
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d > bestD) continue;
                // Loneliness radius is the configured radius times 1 - 0.6*AggroK, at least 2 m.
                if (!StillAlone(i, Mathf.Max(2f, Plugin.AngelLoneRadius.Value * (1 - 0.6f * AggroK)))) continue;
                // further off, it has to see them, not through walls
                if (d > 9f + 6f * AggroK && !CanSee(p, 32f + 20f * AggroK)) continue;
                // A player farther than 9 m (15 m at full boldness) must also be in line of sight
                // within 32 m (52 m at full boldness) to reach this line.
                bestD = d;
                best = i;
            }
            return best;
        }

        /// <summary>
        /// Draws a line from 2.2 m above its feet to the player's camera. Any hit on room and
        /// default colliders blocks the view; triggers are ignored.
        /// </summary>
        private bool CanSee(PlayerControllerB p, float range)
        {
            Vector3 eye = transform.position + Vector3.up * 2.2f;
            Vector3 to = p.gameplayCamera.transform.position;
            if (Vector3.Distance(eye, to) > range) return false;
            return !Physics.Linecast(eye, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Tries up to 10 random nodes, and the first one 8 to 45 m away with a complete path
        /// becomes the route. If none pass, the current path is left as it is.
        /// </summary>
        private void Wander()
        {
            GameObject[] ns = Peddler.Nodes(false);
            for (int t = 0; t < 10 && ns.Length > 0; t++)
            {
                GameObject pick = ns[Random.Range(0, ns.Length)];
                if (pick == null) continue;
                float d = Vector3.Distance(pick.transform.position, transform.position);
                if (d < 8f || d > 45f) continue;
                if (TryPath(pick.transform.position)) return;
            }
        }

        /// <summary>
        /// Looks for a node at least 18 m from the given player and within 50 m of itself, in up to
        /// 12 tries. With no such player, or no node found, it falls back to Wander.
        /// </summary>
        private void AwayFrom(int who)
        {
            PlayerControllerB v = Player(who);
            if (v == null) { Wander(); return; }
            GameObject[] ns = Peddler.Nodes(false);
            for (int t = 0; t < 12 && ns.Length > 0; t++)
            {
                GameObject pick = ns[Random.Range(0, ns.Length)];
                if (pick == null) continue;
                if (Vector3.Distance(pick.transform.position, v.transform.position) < 18f) continue;
                if (Vector3.Distance(pick.transform.position, transform.position) > 50f) continue;
                if (TryPath(pick.transform.position)) return;
            }
            Wander();
        }

        /// <summary>
        /// Targets a point the given distance straight behind it, snapped to the navmesh within 1.5
        /// m. If sampling fails, nothing changes.
        /// </summary>
        private void BackAway(float metres)
        {
            Vector3 dest = transform.position - transform.forward * metres;
            if (NavMesh.SamplePosition(dest, out NavMeshHit hit, 1.5f, NavMesh.AllAreas))
                _agent.SetDestination(hit.position);
        }

        /// <summary>
        /// Snaps the point to the navmesh within 3 m and sets the path only when the whole route
        /// exists, so a partial path never replaces the current one.
        /// </summary>
        private bool TryPath(Vector3 to)
        {
            if (!NavMesh.SamplePosition(to, out NavMeshHit hit, 3f, NavMesh.AllAreas)) return false;
            NavMeshPath p = new NavMeshPath();
            if (!_agent.CalculatePath(hit.position, p) || p.status != NavMeshPathStatus.PathComplete) return false;
            _agent.SetPath(p);
            return true;
        }

        // ------------------------------------------------------------------

        private static readonly System.Reflection.FieldInfo DoorOpened = AccessTools.Field(typeof(DoorLock), "isDoorOpened");

        /// <summary>
        /// Cached list of doors, shared by all angels and refreshed at most every 10 s.
        /// </summary>
        private static DoorLock[] _doors = new DoorLock[0];
        private static float _doorsAt = -99f;

        /// <summary>
        /// Opens unlocked, closed doors within 1.9 m of a probe 0.9 m ahead and 1 m up. Skipped
        /// while channelling, revealing or shaking. The open flag is read through reflection from
        /// the door's private field; if the field is missing, the door counts as closed. Errors on
        /// one door are swallowed so the rest are still checked.
        /// </summary>
        private void OpenDoorsAhead()
        {
            if (State == StChannel || State == StReveal || State == StAbundance) return;
            if (Time.time - _doorsAt > 10f) { _doors = Object.FindObjectsOfType<DoorLock>(); _doorsAt = Time.time; }
            Vector3 probe = transform.position + transform.forward * 0.9f + Vector3.up * 1f;
            foreach (DoorLock d in _doors)
            {
                if (d == null || d.isLocked) continue;
                if (Vector3.Distance(d.transform.position, probe) > 1.9f) continue;
                try
                {
                    bool open = DoorOpened != null && (bool)DoorOpened.GetValue(d);
                    // Uses the door's own server RPC for enemies, so the door opens for everyone.
                    if (!open) d.OpenDoorAsEnemyServerRpc();
                }
                catch { }
            }
        }

        // ------------------------------------------------------------------
        //  Procession: the channelled thing does not leave the facility
        // ------------------------------------------------------------------

        private void StartProcession()
        {
            // Enters the procession with the victim in tow: a steady 1.9 m/s, a fresh stuck timer,
            // the first bell in 1.5 to 3.5 s, then the first leg.
            SetState(StProcession, Target);
            _agent.isStopped = false;
            _agent.speed = 1.9f;
            _stuckAt = transform.position;
            _stuckSince = Time.time;
            _nextBell = Time.time + Random.Range(1.5f, 3.5f);
            ProcessionLeg();
        }

        /// <summary>
        /// Tries up to 20 random nodes 10 to 40 m away and rejects any within 10 m of an entrance
        /// teleport. The first with a complete path wins; otherwise it falls back to Wander.
        /// </summary>
        private void ProcessionLeg()
        {
            GameObject[] ns = Peddler.Nodes(false);
            // walk somewhere away from the exits
            EntranceTeleport[] exits = Object.FindObjectsOfType<EntranceTeleport>();
            for (int t = 0; t < 20 && ns.Length > 0; t++)
            {
                GameObject pick = ns[Random.Range(0, ns.Length)];
                if (pick == null) continue;
                Vector3 at = pick.transform.position;
                float d = Vector3.Distance(at, transform.position);
                if (d < 10f || d > 40f) continue;
                bool nearExit = false;
                foreach (EntranceTeleport ex in exits)
                    if (ex != null && Vector3.Distance(ex.transform.position, at) < 10f) { nearExit = true; break; }
                if (nearExit) continue;
                if (TryPath(at)) return;
            }
            Wander();
        }

        /// <summary>
        /// Runs every tick of StProcession: it chains legs, opens and closes the grip, rings bells,
        /// and ends the procession when it is stuck or out of time.
        /// </summary>
        private void Procession(PlayerControllerB v, float e)
        {
            float now = Time.time;
            _agent.isStopped = false;
            _agent.speed = 1.9f;
            // A new leg starts when the current one is within 0.8 m of its end.
            if (!_agent.pathPending && _agent.remainingDistance < 0.8f) ProcessionLeg();

            // now and then its grip loosens: that is the only chance to break free
            float period = Mathf.Max(3f, Plugin.AngelLoosenEvery.Value);
            // The grip opens for window seconds at the start of each period, but not in the first
            // period. Example with period 8 and window 1.5: loose for e from 8 to 9.5 s, 16 to
            // 17.5 s, and so on. The window is clamped between 0.3 s and half a second less than
            // the period.
            float window = Mathf.Clamp(Plugin.AngelLoosenWindow.Value, 0.3f, period - 0.5f);
            bool loose = e >= period && e % period < window;
            // Each change of Loose is synced at once so clients can show the prompt; the loosening
            // sound plays only when the grip opens.
            if (loose != Loose) { Loose = loose; if (loose) AngelNet.Fx(this, FxLoose, Target); Sync(); }

            // Bells ring every 2.5 to 6 s.
            if (now >= _nextBell) { _nextBell = now + Random.Range(2.5f, 6f); AngelNet.Fx(this, FxBell, 0); }

            // nowhere left to go: the channelled thing puts its charge down
            if (Vector3.Distance(transform.position, _stuckAt) > 0.6f)
            { _stuckAt = transform.position; _stuckSince = now; }
            else if (now - _stuckSince > 4f)
            {
                // Less than 0.6 m of movement in 4 s counts as stuck; the charge is let go with
                // immunity and it bows.
                Plugin.Log.LogInfo("Angel: stuck mid-procession; it sets its charge down.");
                Release(true);
                Bow();
                return;
            }

            // Procession length is the configured time clamped to 5 to 600 s.
            if (e >= Mathf.Clamp(Plugin.AngelProcessionSeconds.Value, 5f, 600f))
            {
                Release(true);
                Bow();
            }
        }

        // ------------------------------------------------------------------
        //  the victim's side
        // ------------------------------------------------------------------

        internal void TryBreakFree(int who)
        {
            // Server check of a break-free request: it counts only from the current target, only
            // during procession, and only while the grip is loose. The slip plays, the target gets
            // immunity, and the angel recovers.
            if (!IsServer || State != StProcession || who != Target) return;
            if (!Loose) return;
            Plugin.Log.LogInfo("Angel: its charge slipped free.");
            AngelNet.Fx(this, FxSlip, Target);
            Release(true);
            Recover(Plugin.AngelRecovery.Value);
        }

        // ------------------------------------------------------------------
        //  Abundance: shaken until the scrap you carry comes out twice.
        // ------------------------------------------------------------------

        private static readonly HashSet<GrabbableObject> Copied = new HashSet<GrabbableObject>();
        /// <summary>
        /// Copies made by Duplicate. Eligible refuses both these and the originals in Copied.
        /// </summary>
        private static readonly HashSet<GrabbableObject> Copies = new HashSet<GrabbableObject>();
        /// <summary>
        /// Decides whether a carried item may be copied. It must be scrap with a positive value
        /// that is neither an original already copied nor a copy. Bodies, keys and remains are
        /// refused, as are items holding other items and types whose name contains "Bag" or
        /// "Container". Weapons are refused unless allowed, and so are items named in the
        /// comma-separated exclude list.
        /// </summary>
        internal static bool Eligible(GrabbableObject g)
        {
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap) return false;
            if (g.scrapValue <= 0) return false;                     // nothing in it, nothing to gain
            if (Copied.Contains(g) || Copies.Contains(g)) return false;
            if (g is RagdollGrabbableObject || g is KeyItem || g is PeddlerRemains) return false;
            // nothing that holds other items
            if (g.GetComponentsInChildren<GrabbableObject>(true).Length > 1) return false;
            string n = g.GetType().Name;
            if (n.IndexOf("Bag", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("Container", System.StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // weapons are personal, and a second shotgun is not a reward
            if (!Plugin.AngelDupeWeapons.Value)
            {
                // Unless the setting allows weapons, known weapon types, defensive weapons and
                // type names containing these words are refused.
                if (g is ShotgunItem || g is KnifeItem || g is Shovel || g is GunAmmo ||
                    g.itemProperties.isDefensiveWeapon) return false;
                if (n.IndexOf("Gun", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Weapon", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Longwatch", System.StringComparison.Ordinal) >= 0 ||
                    n.IndexOf("Crossbow", System.StringComparison.Ordinal) >= 0) return false;
            }
            // Exclude list entries are trimmed and compared to the item's display name, ignoring
            // case; blank entries are skipped.
            foreach (string x in (Plugin.AngelDupeExclude.Value ?? string.Empty).Split(','))
                if (x.Trim().Length > 0 && string.Equals(x.Trim(), g.itemProperties.itemName,
                    System.StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// On the server, spawns one copy of each distinct eligible item in the player's slots,
        /// around the player, and returns how many spawned. A failed copy is logged and the rest
        /// continue.
        /// </summary>
        private int Duplicate(PlayerControllerB p)
        {
            if (p == null || p.ItemSlots == null) return 0;
            var todo = new List<GrabbableObject>();
            foreach (GrabbableObject g in p.ItemSlots)
                if (Eligible(g) && !todo.Contains(g)) todo.Add(g);
            int made = 0;
            for (int t = 0; t < todo.Count; t++)
            {
                GrabbableObject g = todo[t];
                try
                {
                    // The original is marked before spawning, so a copy that fails still uses up
                    // that original.
                    Copied.Add(g);          // so the original is never copied twice
                    // spread them around the player
                    float ang = (float)t / Mathf.Max(1, todo.Count) * Mathf.PI * 2f + Random.value;
                    Vector3 at = p.transform.position +
                        new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * Random.Range(0.35f, 0.8f) + Vector3.up * 1.1f;
                    Transform par = RoundManager.Instance != null ? RoundManager.Instance.spawnedScrapContainer : null;
                    GameObject go = Object.Instantiate<GameObject>(g.itemProperties.spawnPrefab, at,
                        Quaternion.Euler(0, Random.Range(0f, 360f), 0), par);
                    GrabbableObject item = go.GetComponent<GrabbableObject>();
                    // Tracked in Copies so Eligible refuses it later; it starts with the same
                    // inside-facility flag as the player.
                    if (item != null) { item.fallTime = 0f; item.isInFactory = p.isInsideFactory; Copies.Add(item); }
                    NetworkObject no = go.GetComponent<NetworkObject>();
                    no.Spawn();
                    if (item != null)
                    {
                        // The value is copied from the original after spawning, then pushed to
                        // clients; a failed push is ignored.
                        item.SetScrapValue(g.scrapValue);
                        try
                        {
                            RoundManager.Instance.SyncScrapValuesClientRpc(
                                new NetworkObjectReference[] { no }, new int[] { g.scrapValue });
                        }
                        catch { }
                    }
                    made++;
                }
                catch (System.Exception e)
                { Plugin.Log.LogWarning("Angel: couldn't copy " + g.itemProperties.itemName + ": " + e.Message); }
            }
            // Destroyed items drop out of both sets here.
            Copied.RemoveWhere(x => x == null);
            Copies.RemoveWhere(x => x == null);
            Plugin.Log.LogInfo("Angel: shook " + made + " copied scrap item(s) out of " + p.playerUsername + ".");
            return made;
        }

        // ------------------------------------------------------------------
        //  what it does about what you did to it
        // ------------------------------------------------------------------

        internal void Struck(string how)
        {
            // Server reaction to a hit. The hit effect plays for everyone. Any carried item is
            // dropped in front, and a fetch or delivery ends. A hunt or hold ends with a recovery
            // of at least 8 s before boldness.
            if (!IsServer) return;
            AngelNet.Fx(this, FxHit, 0);
            if (_carried != null)
            {
                DropCarried(transform.position + transform.forward * 0.5f);
                if (State == StFetch || State == StDeliver) SetState(StDrift, -1);
            }
            if (Holds(State) || State == StApproach || State == StOffer)
            {
                bool held = Holds(State);
                Plugin.Log.LogInfo("Angel: " + how + " - it lets go.");
                if (held) Release(true);
                Recover(Mathf.Max(8f, Plugin.AngelRecovery.Value));   // never back-to-back
            }
        }

        /// <summary>
        /// Strikes every server-side angel whose point 1 m above its feet lies within radius of the
        /// given point. It iterates a copy of All.
        /// </summary>
        internal static void StunAround(Vector3 at, float radius)
        {
            foreach (Angel a in All.ToArray())
                if (a != null && a.IsServer && Vector3.Distance(a.transform.position + Vector3.up, at) < radius)
                    a.Struck("stunned");
        }

        /// <summary>
        /// Runs on every machine for each effect. Volume is the product of the general and angel
        /// volume settings, each clamped to 0 to 2, so it can reach 4.
        /// </summary>
        internal void OnFx(int fx, int arg)
        {
            float vol = Mathf.Clamp(Plugin.Volume.Value, 0f, 2f) * Mathf.Clamp(Plugin.AngelVolume.Value, 0f, 2f);
            PlayerControllerB local = Peddler.Local;
            switch (fx)
            {
                case FxOffer:
                    Play("angel_offer", 0.9f, vol);
                    // The tip appears only on the targeted player's own screen.
                    if (local != null && Player(arg) == local && HUDManager.Instance != null)
                    {
                        try
                        { HUDManager.Instance.DisplayTip("???", "It opens its arms to you.", false, false, "LC_Tip1"); }
                        catch { }
                    }
                    break;

                case FxGrab:
                    Play("angel_grab", 1.0f, vol);
                    break;

                case FxCeremony:
                    // Favor layers the bow sound under the ceremony, played 12% higher.
                    if (arg == OFavor) { Play("angel_bow", 0.9f, vol); _fx.pitch = 1.12f; _fx.PlayOneShot(Bundle.Clip("angel_ceremony"), vol); }
                    else Play("angel_ceremony", 1.0f, vol);
                    break;

                case FxFlash:
                    Play("angel_flash", 1.0f, vol);
                    // Starts both the full-screen flash in OnGUI and the flash light in Animate.
                    _flashAt = Time.time;
                    break;

                case FxClick:                           // the teleporter refusing, at the last moment
                    Play("angel_click", 1.0f, vol);
                    // Halo and hum go dark for 2.5 s.
                    _haloDeadUntil = Time.time + 2.5f;
                    break;

                case FxBow:
                    Play("angel_bow", 0.8f, vol);
                    break;

                case FxClunk:
                    _fx.pitch = Random.Range(0.92f, 1.06f);
                    _fx.PlayOneShot(Bundle.Clip("angel_clunk"), vol);
                    _fx.pitch = 1f;
                    _shakeAt = Time.time;
                    // Clients copy the clunk number so HoldVictimInPlace and Animate know shaking
                    // is under way.
                    _fxStep = arg;
                    if (local != null && Player(Target) == local)
                    {
                        // The held player's camera shakes on each clunk.
                        try { HUDManager.Instance.ShakeCamera(ScreenShakeType.Small); } catch { }
                    }
                    break;

                case FxRegister:
                    Play("angel_register", 1.0f, vol);
                    // The halo spins backward fast. Animate eases it back to 25 at 300 degrees per
                    // second, which takes about 2.5 s.
                    _haloSpeed = -720f;
                    break;

                case FxConfused:
                    Play("angel_confused", 0.8f, vol);
                    break;

                case FxHit:
                    Play("angel_hit", 1.0f, vol);
                    _hitAt = Time.time;
                    break;

                case FxLoose:
                    Play("angel_loose", 1.0f, vol);
                    break;

                case FxSlip:
                    Play("angel_hit", 0.6f, vol);
                    break;

                case FxBell:
                    _fx.pitch = Random.Range(0.85f, 1.1f);
                    _fx.PlayOneShot(Bundle.Clip("angel_bell"), 0.9f * vol);
                    _fx.pitch = 1f;
                    _haloRingAt = Time.time;
                    break;

                case FxTeleport:
                    // Decodes the index*2 plus Favor bit packing.
                    Teleported(Player(arg / 2), (arg & 1) == 1);
                    break;

                case FxSwap:
                case FxSummon:
                case FxRevive:
                case FxDeliver:
                    // Effect codes from 20 up belong to summoning, swapping and delivering.
                    OnFxMore(fx, arg, vol);
                    break;

                case FxDrop:
                    // Only the dropped player's machine acts: it lets go locally, clears built-up
                    // fall damage, and drops everything held.
                    PlayerControllerB who = Player(arg);
                    if (who != null && who == local)
                    {
                        ReleaseLocal();
                        try
                        {
                            who.fallValue = 0f;
                            who.fallValueUncapped = 0f;
                            who.DropAllHeldItemsAndSyncNonexact();
                        }
                        catch (System.Exception e) { Plugin.Log.LogWarning("Angel drop: " + e.Message); }
                    }
                    break;
            }
        }

        private void Play(string clip, float v, float vol)
        {
            AudioClip c = Bundle.Clip(clip);
            if (c == null || _fx == null) return;
            _fx.pitch = 1f;
            _fx.PlayOneShot(c, v * vol);
        }

        // Salvation and Favor send the charge to the ship; with Favor it keeps what it carries.
        private void Teleported(PlayerControllerB p, bool keep)
        {
            if (p == null) return;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return;
            // The destination is the ship's middle node, or else the first player spawn position;
            // with neither, nothing happens.
            Transform ship = sor.middleOfShipNode != null ? sor.middleOfShipNode
                : (sor.playerSpawnPositions != null && sor.playerSpawnPositions.Length > 0 ? sor.playerSpawnPositions[0] : null);
            if (ship == null) return;
            // The teleported player's own machine moves them and, except with Favor, drops their
            // items first.
            if (p == Peddler.Local)
            {
                ReleaseLocal();
                try
                {
                    if (!keep) p.DropAllHeldItemsAndSyncNonexact();
                    p.fallValue = 0f;
                    p.fallValueUncapped = 0f;
                    Teleport.To(p, ship.position, false, true, true);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("Angel teleport: " + e.Message); }
            }
            else if (keep)
            {
                try { Teleport.To(p, ship.position, false, true, true); } catch { }
            }
            else
            {
                p.isInsideFactory = false;
                p.isInElevator = true;
                p.isInHangarShipRoom = true;
            }
        }

        // ------------------------------------------------------------------
        //  holding the local player where the angel is
        // ------------------------------------------------------------------

        private void LocalVictim()
        {
            // Adds a point each time the angel has moved more than 0.12 m, keeping the newest 120,
            // about 14 m of path.
            if (_trail.Count == 0 || Vector3.Distance(_trail[_trail.Count - 1], transform.position) > 0.12f)
            {
                _trail.Add(transform.position);
                if (_trail.Count > 120) _trail.RemoveAt(0);
            }

            PlayerControllerB local = Peddler.Local;
            // This machine's player is held when the synced state holds, targets them, and they
            // are alive and controlled.
            bool mine = local != null && Holds(State) && Player(Target) == local && !local.isPlayerDead
                        && local.isPlayerControlled;

            // On capture it remembers the spot and disables movement and interaction; when the
            // condition stops being true, ReleaseLocal restores them.
            if (mine && _holdingMe == null)
            {
                _holdingMe = local;
                LocalCaptor = this;
                _grabPos = local.transform.position;
                local.disableMoveInput = true;
                local.disableInteract = true;
            }
            else if (!mine && _holdingMe != null) ReleaseLocal();

            if (_holdingMe == null) return;

            // in procession they walk, and cannot get away
            if (State == StProcession && !_crouched)
            {
                // In procession the victim is made to crouch once; ReleaseLocal stands them back
                // up.
                _crouched = true;
                try { if (!local.isCrouching) local.Crouch(true); } catch { }
            }
            if (State == StProcession && Loose)
            {
                try
                {
                    // In a loose window, pressing Interact asks the server to let go through
                    // AngelNet.Free; the action is looked up once.
                    if (_interact == null && IngamePlayerSettings.Instance != null)
                        _interact = IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact", false);
                    if (_interact != null && _interact.WasPressedThisFrame()) AngelNet.Free(this);
                }
                catch { }
            }
        }

        /// <summary>Keep the victim where the hand is holding them. Runs after everything else has moved them.</summary>
        private void HoldVictimInPlace()
        {
            // Only this machine's held player is moved, and only in a holding state; a dead or
            // uncontrolled player is let go instead.
            PlayerControllerB p = _holdingMe;
            if (p == null || !Holds(State)) return;
            if (p.isPlayerDead || !p.isPlayerControlled) { ReleaseLocal(); return; }
            Vector3 at = _grabPos;
            float e = Elapsed;
            // Failed Ascension lifts the victim up to 0.5 m, eased between 0.3 and 2.1 s.
            if (State == StReveal && Outcome == OFailed)
                at += Vector3.up * 0.5f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 2.1f, e));
            else if (State == StAbundance)
            {
                // Abundance lifts the victim 0.3 m over 0.4 s. Shake strength then falls from 1 to
                // 0 over 0.38 s after each clunk, but stays at least 0.45 between the first and
                // last clunk.
                at += Vector3.up * 0.3f * Mathf.Clamp01(e / 0.4f);
                float sh = Mathf.Clamp01(1f - (Time.time - _shakeAt) / 0.38f);
                if (_fxStep >= 1 && _fxStep < AbundanceShakes) sh = Mathf.Max(sh, 0.45f);
                // Three sines at unrelated rates on three axes give an irregular shake of up to
                // 0.14 m sideways, 0.2 m up and 0.05 m forward, times the strength.
                at += (transform.right * Mathf.Sin(Time.time * 74f) * 0.14f +
                       Vector3.up * Mathf.Abs(Mathf.Sin(Time.time * 61f)) * 0.2f +
                       transform.forward * Mathf.Sin(Time.time * 53f) * 0.05f) * sh;
            }
            else if (State == StProcession) at = TrailPoint(1.35f);
            else if (State == StCarry) at = transform.position + transform.forward * 0.4f + Vector3.up * 0.35f;
            // Held states without a position of their own keep the victim at the grab spot. Fall
            // values are zeroed so the pinning never builds fall damage, and transforms are synced
            // so physics sees the new position this frame.
            p.transform.position = at;
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            try { Physics.SyncTransforms(); } catch { }
        }

        /// <summary>
        /// Seeds the trail with the victim's position and then the angel's, so the first point
        /// behind the angel lies toward where the victim stands.
        /// </summary>
        private void ResetTrail()
        {
            _trail.Clear();
            PlayerControllerB v = Player(Target);
            if (v != null) _trail.Add(v.transform.position);
            _trail.Add(transform.position);
        }

        /// <summary>
        /// Walks the trail backward from the current position until back metres are used, then
        /// interpolates within that segment. Example: 1.0 m to the newest point, then 0.8 m to the
        /// next; with back 1.35, the first segment uses 1.0 and the result lies 0.35/0.8 of the way
        /// along the second. If the trail is too short, the oldest point is returned.
        /// </summary>
        private Vector3 TrailPoint(float back)
        {
            Vector3 prev = transform.position;
            float left = back;
            for (int i = _trail.Count - 1; i >= 0; i--)
            {
                float d = Vector3.Distance(prev, _trail[i]);
                if (d >= left) return Vector3.Lerp(prev, _trail[i], left / Mathf.Max(d, 0.0001f));
                left -= d;
                prev = _trail[i];
            }
            return _trail.Count > 0 ? _trail[0] : _grabPos;
        }

        /// <summary>
        /// Clears the hold first, so later frames see no captive, then gives input back, resets
        /// fall values, and undoes the forced crouch.
        /// </summary>
        private void ReleaseLocal()
        {
            PlayerControllerB p = _holdingMe;
            _holdingMe = null;
            if (LocalCaptor == this) LocalCaptor = null;
            if (p == null) return;
            p.disableMoveInput = false;
            p.disableInteract = false;
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            if (_crouched)
            {
                _crouched = false;
                try { if (p.isCrouching) p.Crouch(false); } catch { }
            }
        }

        // ------------------------------------------------------------------
        //  the flash, on your screen, once
        // ------------------------------------------------------------------

        private void OnGUI()
        {
            // Flash strength f falls from 1 to 0 over 1.4 s after the last flash.
            float f = 1f - (Time.time - _flashAt) / 1.4f;
            PlayerControllerB v = Peddler.Local;
            if (f > 0f && v != null && v.gameplayCamera != null)
            {
                // only if you can see it, or it is right beside you
                Vector3 cam = v.gameplayCamera.transform.position;
                Vector3 at = transform.position + Vector3.up * 2.0f;
                float d = Vector3.Distance(cam, at);
                // Counts as seen within 22 m with a clear line; within 3 m it is drawn regardless.
                bool seen = d < 22f && !Physics.Linecast(cam, at,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                if (seen || d < 3f)
                {
                    // Alpha is min(1, 1.6 f) times a distance fade of 1.2 - d/22. Example, 0.7 s
                    // after the flash at 11 m: f = 0.5, so 0.8 times 0.7 gives alpha 0.56.
                    GUI.color = new Color(1f, 0.98f, 0.92f, Mathf.Clamp01(f * 1.6f) * Mathf.Clamp01(1.2f - d / 22f));
                    GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                }
            }
            // Shown only to the held player during a loose window, naming the Interact binding, or
            // "E" when the binding can't be read.
            if (_holdingMe != null && State == StProcession && Loose)
            {
                GUIStyle st = new GUIStyle(GUI.skin.label)
                { fontSize = Mathf.RoundToInt(Screen.height * 0.03f), alignment = TextAnchor.MiddleCenter,
                  fontStyle = FontStyle.Bold };
                st.normal.textColor = new Color(1f, 0.92f, 0.6f);
                string key = "E";
                try { if (_interact != null) key = _interact.GetBindingDisplayString(0); } catch { }
                GUI.Label(new Rect(0, Screen.height * 0.62f, Screen.width, Screen.height * 0.08f),
                    "Its grip loosens - [" + key + "] to break free", st);
            }
        }

        // ------------------------------------------------------------------
        //  animation: the *state*, not the walking.
        // ------------------------------------------------------------------

        private void Animate()
        {
            // Runs on every machine from synced state alone. It builds target Euler offsets for
            // the current state, then slerps each part from its current rotation toward its rest
            // rotation times that offset, so pose changes ease in.
            if (_model == null) return;
            float t = Time.time, dt = Time.deltaTime;
            if (Time.deltaTime > 0f)
            {
                // Speed is taken from the motion between frames and smoothed, so clients see
                // walking without an agent.
                Vector3 s = transform.position - _lastPos; s.y = 0;
                _speedSeen = Mathf.Lerp(_speedSeen, s.magnitude / Time.deltaTime, Time.deltaTime * 4f);
            }
            _lastPos = transform.position;
            float e = Elapsed;
            // Per-frame blend factor, about 5 per second.
            float blend = Mathf.Clamp01(dt * 5f);
            PlayerControllerB who = Player(Target);

            // Hovers lower while bowing or staring, with a slow bob.
            _hover = Mathf.Lerp(_hover, State == StBow || State == StStare ? 0.03f : 0.09f, blend);
            if (_body != null) _body.localPosition = new Vector3(0, _hover + Mathf.Sin(t * 1.3f) * 0.04f, 0);

            // Legs swing further with speed, capped at 3 m/s.
            float walk = Mathf.Clamp(_speedSeen, 0f, 3f);
            if (_legL != null) _legL.localRotation = _legLRest *
                Quaternion.Euler(-walk * 6f + Mathf.Sin(t * 1.3f + 0.6f) * 3f, 0f, Mathf.Sin(t * 0.9f) * 2f);
            if (_legR != null) _legR.localRotation = _legRRest *
                Quaternion.Euler(-walk * 6f + Mathf.Sin(t * 1.3f + 1.4f) * 3f, 0f, Mathf.Sin(t * 0.9f + 1f) * 2f);

            Vector3 armL = new Vector3(-10f, 0f, -4f), armR = new Vector3(-10f, 0f, 4f),
                    foreL = new Vector3(-58f, 38f, 0f), foreR = new Vector3(-58f, -38f, 0f),
                    head = Vector3.zero,
                    torso = new Vector3(Mathf.Sin(t * 0.8f) * 1.2f, 0f, 0f);
            float lift = 0f, wing = Mathf.Sin(t * 0.9f) * 3f;

            switch (State)
            {
                case StApproach:
                    head = new Vector3(6f, 0f, -8f);
                    break;

                case StOffer:
                    // The arms open over 0.9 s of offering.
                    float st = Mathf.SmoothStep(0f, 1f, e / 0.9f);
                    armL = Vector3.Lerp(armL, new Vector3(-50f, 0f, -52f), st);
                    armR = Vector3.Lerp(armR, new Vector3(-50f, 0f, 52f), st);
                    foreL = Vector3.Lerp(foreL, new Vector3(-18f, 0f, 0f), st);
                    foreR = Vector3.Lerp(foreR, new Vector3(-18f, 0f, 0f), st);
                    head = new Vector3(10f, 0f, -16f * st);
                    torso.x += 4f * st;
                    lift = -0.25f * st;
                    break;

                case StChannel:
                    armL = new Vector3(-72f, 0f, -18f);
                    armR = new Vector3(-72f, 0f, 18f);
                    foreL = new Vector3(-42f, 30f, 0f);
                    foreR = new Vector3(-42f, -30f, 0f);
                    head = new Vector3(22f, 0f, -10f);
                    torso.x += 10f;
                    // Wing lift builds over 2.5 s of channelling.
                    lift = 0.35f * Mathf.Clamp01(e / 2.5f);
                    break;

                case StReveal:
                    float op = Mathf.SmoothStep(0f, 1f, e / 1.2f);
                    armL = Vector3.Lerp(new Vector3(-72f, 0f, -18f), new Vector3(-165f, 0f, -14f), op);
                    armR = Vector3.Lerp(new Vector3(-72f, 0f, 18f), new Vector3(-165f, 0f, 14f), op);
                    foreL = new Vector3(-8f, 0f, 0f);
                    foreR = foreL;
                    head = new Vector3(-28f * op, 0f, 0f);
                    lift = Mathf.Clamp01(e / 0.8f);
                    // After the click in a failed reveal, the pose snaps to lowered arms and a
                    // fixed wing lift.
                    if (Outcome == OFailed && e > 2.55f) { lift = 0.6f; armL = new Vector3(-150f, 0f, -20f); armR = new Vector3(-150f, 0f, 20f); }
                    break;

                case StStare:
                    armL = new Vector3(-62f, 0f, -6f);
                    armR = new Vector3(-62f, 0f, 6f);
                    foreL = new Vector3(-48f, 60f, 0f);
                    foreR = new Vector3(-48f, -60f, 0f);
                    head = new Vector3(40f, 0f, Mathf.Sin(t * 0.7f) * 6f);
                    lift = 0.15f;
                    break;

                case StProcession:
                    armR = new Vector3(32f, 0f, 10f);       // one arm still at it
                    foreR = new Vector3(-10f, 0f, 0f);
                    armL = new Vector3(-82f, 0f, -24f);
                    foreL = new Vector3(-12f, 0f, 0f);
                    head = new Vector3(-6f, 0f, 0f);
                    torso.x += 6f;
                    // The grip arm opens further while the grip is loose.
                    if (Loose) { armR = new Vector3(24f, 0f, 16f); foreR = new Vector3(-30f, 0f, 0f); }
                    break;

                case StAbundance:
                    armL = new Vector3(-80f, 0f, -16f);
                    armR = new Vector3(-80f, 0f, 16f);
                    foreL = new Vector3(-30f, 25f, 0f);
                    foreR = new Vector3(-30f, -25f, 0f);
                    // Uses the same shake strength rule as HoldVictimInPlace, so the body shakes
                    // in time with the victim.
                    float rr = Mathf.Clamp01(1f - (t - _shakeAt) / 0.38f);
                    if (_fxStep >= 1 && _fxStep < AbundanceShakes) rr = Mathf.Max(rr, 0.45f);
                    torso += new Vector3(Mathf.Sin(t * 74f) * 9f * rr, 0f, Mathf.Sin(t * 61f) * 7f * rr);
                    head = new Vector3(30f, 0f, 0f);
                    // After the last clunk, or after 2.6 s, the head tilts further and sways.
                    if (_fxStep >= AbundanceShakes || e > 2.6f) head = new Vector3(42f, 0f, Mathf.Sin(t * 1.1f) * 10f);
                    break;

                case StBow:
                    // The bow dips the torso up to 28 degrees and back over 1.6 s, along half a
                    // sine.
                    torso.x += 28f * Mathf.Sin(Mathf.Clamp01(e / 1.6f) * Mathf.PI);
                    head = new Vector3(20f, 0f, 0f);
                    break;

                case StRecover:
                    head = new Vector3(14f, 0f, 0f);
                    break;

                case StFetch:
                case StDeliver:
                    head = new Vector3(18f, 0f, 0f);
                    if (_carried != null)
                    { armR = new Vector3(-48f, 0f, 14f); foreR = new Vector3(-35f, -10f, 0f); }
                    break;

                case StSummon:
                    float su = Mathf.SmoothStep(0f, 1f, e / 0.8f);
                    armL = Vector3.Lerp(armL, new Vector3(-150f, 0f, -30f), su);
                    armR = Vector3.Lerp(armR, new Vector3(-150f, 0f, 30f), su);
                    foreL = new Vector3(-10f, 0f, 0f);
                    foreR = foreL;
                    head = new Vector3(-24f * su, 0f, 0f);
                    // A negative lift folds the wings the other way.
                    lift = -0.3f * su;                    // head back, watching it rise
                    break;

                case StCarry:
                    armL = new Vector3(-62f, 0f, -12f);
                    armR = new Vector3(-62f, 0f, 12f);
                    foreL = new Vector3(-55f, 35f, 0f);
                    foreR = new Vector3(-55f, -35f, 0f);
                    head = new Vector3(26f, 0f, 0f);
                    torso.x += 8f;
                    lift = 0.2f;
                    break;
            }

            // each new hit flinches the torso once, then it settles back
            float flinch = Mathf.Clamp01(1f - (t - _hitAt) / 0.4f);
            // A hit flinches the torso, fading over 0.4 s.
            torso += new Vector3(-14f * flinch, 0f, 8f * flinch);

            if (_armL != null) _armL.localRotation = Quaternion.Slerp(_armL.localRotation, _armLRest * Quaternion.Euler(armL), blend);
            if (_armR != null) _armR.localRotation = Quaternion.Slerp(_armR.localRotation, _armRRest * Quaternion.Euler(armR), blend);
            if (_foreL != null) _foreL.localRotation = Quaternion.Slerp(_foreL.localRotation, _foreLRest * Quaternion.Euler(foreL), blend);
            if (_foreR != null) _foreR.localRotation = Quaternion.Slerp(_foreR.localRotation, _foreRRest * Quaternion.Euler(foreR), blend);
            // The torso follows faster than the limbs.
            if (_torso != null) _torso.localRotation = Quaternion.Slerp(_torso.localRotation, _torsoRest * Quaternion.Euler(torso),
                Mathf.Clamp01(dt * 8f));
            Quaternion headTo = _headRest * Quaternion.Euler(head);
            // While approaching and offering, the head looks at the target's camera. The world
            // look rotation is turned into the head parent's space and keeps the state's roll.
            if (_head != null && who != null && (State == StApproach || State == StOffer))
            {
                if (_head.parent != null)
                {
                    Vector3 to = who.gameplayCamera.transform.position - _head.position;
                    if (to.sqrMagnitude > 0.01f)
                        headTo = Quaternion.Inverse(_head.parent.rotation) *
                            Quaternion.LookRotation(to.normalized, _head.parent.up) * Quaternion.Euler(0f, 0f, head.z);
                }
            }
            // The head turns more slowly than the rest.
            if (_head != null) _head.localRotation = Quaternion.Slerp(_head.localRotation, headTo, Mathf.Clamp01(dt * 3f));
            // Lift spreads the two wings in opposite directions, 75 degrees per unit of lift.
            if (_wingL != null) _wingL.localRotation = Quaternion.Slerp(_wingL.localRotation, _wingLRest * Quaternion.Euler(0f, -lift * 75f, wing), blend);
            if (_wingR != null) _wingR.localRotation = Quaternion.Slerp(_wingR.localRotation, _wingRRest * Quaternion.Euler(0f, lift * 75f, -wing), blend);

            // the halo turns slowly, except where it is winding up
            _haloSpeed = Mathf.MoveTowards(_haloSpeed, 25f, dt * 300f);
            // Spin speed eases back toward 25 degrees per second after FxRegister.
            _haloAngle += _haloSpeed * dt;
            Transform haloT = _haloSpin != null ? _haloSpin : _halo;
            if (haloT != null)
            {
                // the halo rings with the bell
                float ring = Mathf.Clamp01(1f - (t - _haloRingAt) / 0.8f);
                // After a bell, the halo wobbles for 0.8 s.
                haloT.localRotation = Quaternion.Euler(
                    Mathf.Sin(t * 30f) * 10f * ring, _haloAngle, Mathf.Sin(t * 23f) * 8f * ring);
            }

            // the glow is the face: it flickers, it dies on the machine, it goes white at the blessing
            if (t >= _nextFlicker)
            {
                // A new flicker value every 0.03 to 0.12 s: 8% of the time a dip to 0.05–0.4,
                // otherwise 0.85–1.05.
                _nextFlicker = t + Random.Range(0.03f, 0.12f);
                _flicker = Random.value < 0.08f ? Random.Range(0.05f, 0.4f) : Random.Range(0.85f, 1.05f);
            }
            float k = _flicker;
            // Reveal brightens the halo up to five times by 2.2 s. A dead halo forces it to 0.05,
            // a hit randomizes it for 0.6 s, and Favor adds 30% during the reveal.
            if (State == StReveal) k *= 1f + 4f * Mathf.Clamp01(e / 2.2f);
            if (t < _haloDeadUntil) k = 0.05f;
            if (t - _hitAt < 0.6f) k *= Random.value;
            if (Outcome == OFavor && State == StReveal) k *= 1.3f;
            if (_haloLight != null) _haloLight.intensity = _haloLightBase * k;
            // Boldness tints the glow and the light toward red.
            Color tint = Color.Lerp(Color.white, new Color(1.4f, 0.35f, 0.25f), AggroK);
            if (_haloLight != null)
                _haloLight.color = Color.Lerp(new Color(1f, 0.88f, 0.55f), new Color(1f, 0.3f, 0.2f), AggroK);
            if (_haloMat != null)
            {
                try { _haloMat.SetColor("_EmissiveColor", _haloEmit * tint * k); } catch { }
            }

            float fl = 1f - (t - _flashAt) / 0.9f;
            // The flash light fades over 0.9 s on a squared curve from 400000.
            if (_flashLight != null) { _flashLight.enabled = fl > 0f; if (fl > 0f) _flashLight.intensity = 400000f * fl * fl; }
        }

        /// <summary>The idle voice: present, without being heard walking.</summary>
        private void Sounds()
        {
            // Hum volume follows the flicker. It is silent while the halo is dead and 1.6 times
            // louder in Reveal, where its pitch also rises 8% per second. Volumes move toward
            // their targets instead of jumping.
            float vol = Mathf.Clamp(Plugin.Volume.Value, 0f, 2f) * Mathf.Clamp(Plugin.AngelVolume.Value, 0f, 2f);
            if (_hum != null)
            {
                float want = (Time.time < _haloDeadUntil ? 0f : 0.55f * _flicker) * (State == StReveal ? 1.6f : 1f);
                _hum.volume = Mathf.MoveTowards(_hum.volume, want * vol, Time.deltaTime * 4f);
                _hum.pitch = State == StReveal ? 1f + Elapsed * 0.08f : 1f;
            }
            if (_scrape != null)
            {
                float s = 0f;
                if (State == StProcession)
                {
                    // Clients have no agent, so a speed of 1.9 is assumed there, which gives a
                    // volume factor of 0.85.
                    float spd = _agent != null ? _agent.velocity.magnitude : 1.9f;
                    s = 0.85f * Mathf.Clamp01(spd / 1.2f + 0.3f);
                    PlayerControllerB who = Player(Target);
                    // The scrape plays at the victim's feet, where they are dragged.
                    if (who != null) _scrape.transform.position = who.transform.position + Vector3.up * 0.2f;
                }
                _scrape.volume = Mathf.MoveTowards(_scrape.volume, s * vol, Time.deltaTime * 3f);
            }
        }

        // ------------------------------------------------------------------
        //  the day's angel
        // ------------------------------------------------------------------

        internal static void NewDay()
        {
            // Resets the state kept per day. Bumping _day makes any spawn still waiting from an
            // earlier day cancel itself.
            _rolledToday = false;
            _day++;
            Immune.Clear();
            DeathsSeen.Clear();
            _entrance = null;
        }

        /// <summary>
        /// Once per day, if enabled and the chance roll passes, it waits a random delay between the
        /// minimum (at least 0) and the larger of minimum and maximum, then spawns.
        /// </summary>
        internal static void RollToday()
        {
            if (_rolledToday) return;
            _rolledToday = true;
            if (!Plugin.AngelEnabled.Value) return;
            if (Random.Range(0, 100) >= Mathf.Clamp(Plugin.AngelChance.Value, 0, 100))
            {
                Plugin.Log.LogInfo("No angel today.");
                return;
            }
            float delay = Random.Range(Mathf.Max(0f, Plugin.AngelDelayMin.Value),
                Mathf.Max(Plugin.AngelDelayMin.Value, Plugin.AngelDelayMax.Value));
            Plugin.Log.LogInfo("An angel will descend in " + Mathf.RoundToInt(delay) + " s.");
            // The coroutine runs on TradeMenu.Runner and carries the day it was rolled for.
            TradeMenu.Runner.StartCoroutine(SpawnLater(delay, _day));
        }

        /// <summary>
        /// Waits in real game time and then spawns through SpawnInside only if the checks below
        /// pass.
        /// </summary>
        private static IEnumerator SpawnLater(float delay, int day)
        {
            yield return new WaitForSeconds(delay);
            StartOfRound sor = StartOfRound.Instance;
            // After the wait it spawns only if this is still the server and the round it was rolled
            // for is still on.
            if (day != _day || sor == null || sor.inShipPhase || sor.shipIsLeaving || NetworkManager.Singleton == null ||
                !NetworkManager.Singleton.IsServer) yield break;
            SpawnInside();
        }

        /// <summary>
        /// Samples 30 nodes and rejects any within 20 m of a living player inside. The best score
        /// is the distance to the nearest such player, capped at 60, plus up to 5 at random.
        /// Example: a node 35 m away scores 35 to 40, one 70 m away 60 to 65. With nobody inside,
        /// every node scores 60 to 65. Returns null if every sample was rejected.
        /// </summary>
        internal static Angel SpawnInside()
        {
            GameObject[] ns = Peddler.Nodes(false);
            if (ns.Length == 0) return null;
            StartOfRound sor = StartOfRound.Instance;
            Vector3 best = Vector3.zero; float bestScore = -1f;
            for (int t = 0; t < 30; t++)
            {
                GameObject pick = ns[Random.Range(0, ns.Length)];
                if (pick == null) continue;
                float nearest = 999f;
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory)
                        nearest = Mathf.Min(nearest, Vector3.Distance(p.transform.position, pick.transform.position));
                if (nearest < 20f) continue;                     // never in someone's face
                float score = Mathf.Min(nearest, 60f) + Random.value * 5f;
                if (score > bestScore) { bestScore = score; best = pick.transform.position; }
            }
            return bestScore < 0f ? null : SpawnAt(best);
        }

        /// <summary>
        /// Needs a navmesh point within 4 m. It spawns the prefab's network object with a random
        /// heading.
        /// </summary>
        internal static Angel SpawnAt(Vector3 at)
        {
            if (!NavMesh.SamplePosition(at, out NavMeshHit hit, 4f, NavMesh.AllAreas)) return null;
            GameObject go = Object.Instantiate<GameObject>(Plugin.AngelPrefab, hit.position,
                Quaternion.Euler(0, Random.Range(0f, 360f), 0));
            go.GetComponent<NetworkObject>().Spawn(true);
            Plugin.Log.LogInfo("An angel has descended into the facility.");
            return go.GetComponent<Angel>();
        }

        /// <summary>
        /// Iterates a copy, since despawning removes entries from All.
        /// </summary>
        internal static void DespawnAll()
        {
            foreach (Angel a in All.ToArray())
            {
                try
                {
                    if (a != null && a.IsSpawned) a.NetworkObject.Despawn(true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds a prefix to three item-use input handlers and a postfix to the stun grenade
        /// explosion; any method not found is skipped.
        /// </summary>
        internal static void Patch(Harmony h)
        {
            HarmonyMethod block = new HarmonyMethod(typeof(Angel), "BlockWhileHeld");
            foreach (string name in new[] { "ActivateItem_performed", "ItemSecondaryUse_performed", "ItemTertiaryUse_performed" })
            {
                System.Reflection.MethodInfo m = AccessTools.Method(typeof(PlayerControllerB), name);
                if (m != null) h.Patch(m, block);
            }
            System.Reflection.MethodInfo stun = AccessTools.Method(typeof(StunGrenadeItem), "StunExplosion");
            if (stun != null) h.Patch(stun, null, new HarmonyMethod(typeof(Angel), "AfterStun"));
        }

        // while it holds you, your items do nothing
        private static bool BlockWhileHeld(PlayerControllerB __instance)
        {
            // A prefix returning false skips the original, so only the player held by LocalCaptor
            // loses item use.
            return !(LocalCaptor != null && LocalCaptor._holdingMe == __instance);
        }

        private static void AfterStun(Vector3 explosionPosition)
        {
            try
            {
                // Only the server reacts, to angels within 9 m.
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                    StunAround(explosionPosition, 9f);
            }
            catch { }
        }

        // ==================================================================
        //  ANGEL - the collector
        //
        //  Carries loose scrap in the facility to the main entrance.
        //  Every piece it delivers makes it bolder, if that is enabled.
        // ==================================================================

        internal float AggroK => Plugin.AngelHoardBolder.Value ? Mathf.Clamp01(Aggro / 10f) : 0f;

        /// <summary>
        /// Runs every server tick before the state switch while the round is on.
        /// </summary>
        private bool ThinkExtras(float now)
        {
            // The first call schedules the first hoard one interval ahead, at least 5 s.
            if (_nextHoard < 0f) _nextHoard = now + Mathf.Max(5f, Plugin.AngelHoardSeconds.Value);
            // Checks for new deaths twice a second; true means a summon began.
            if (now >= _nextDeathScan) { _nextDeathScan = now + 0.5f; if (ScanForTheDead()) return true; }
            return false;
        }

        private void ThinkMore(PlayerControllerB v, float e, float now, bool roundOver)
        {
            switch (State)
            {
                case StSummon: Summoning(e); break;
                case StCarry: Carrying(v, e, now); break;
                case StFetch: Fetching(now); break;
                case StDeliver: Delivering(now); break;
                // A state with no handler falls back to drifting.
                default: SetState(StDrift, -1); break;
            }
        }

        // ------------------------------------------------------------------
        //  Transfiguration: the charge and another living player
        //  exchange places.
        // ------------------------------------------------------------------

        private void Transfigure()
        {
            // Picks a random swap partner: any other controlled, living player who is not at the
            // terminal, on a ladder, or in a special animation. With none, it looks confused, lets
            // go and bows.
            StartOfRound sor = StartOfRound.Instance;
            List<int> others = new List<int>();
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                if (i == Target || p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                if (p.inTerminalMenu || p.isClimbingLadder || p.inSpecialInteractAnimation) continue;
                others.Add(i);
            }
            if (others.Count == 0)
            {
                AngelNet.Fx(this, FxConfused, 0);
                Release(true);
                Bow();
                return;
            }
            int other = others[Random.Range(0, others.Count)];
            Plugin.Log.LogInfo("Angel: Transfiguration - " + Player(Target).playerUsername + " and "
                               + Player(other).playerUsername + " swap places.");
            // Packs both indices as target*64 + other. Example: players 2 and 5 send 133, decoded
            // by OnFxMore as 133/64 = 2 and 133%64 = 5.
            AngelNet.Fx(this, FxSwap, Target * 64 + other);
            Release(true);
            // The partner gets immunity too.
            Immune[other] = Time.time + Mathf.Max(0f, Plugin.AngelImmunity.Value);
            Bow();
        }

        /// <summary>
        /// Snapshots both positions and location flags before moving either player.
        /// </summary>
        private void SwapPlaces(PlayerControllerB a, PlayerControllerB b)
        {
            if (a == null || b == null) return;
            Vector3 posA = a.transform.position, posB = b.transform.position;
            bool inSideA = a.isInsideFactory, elevA = a.isInElevator, shipA = a.isInHangarShipRoom;
            bool inSideB = b.isInsideFactory, elevB = b.isInElevator, shipB = b.isInHangarShipRoom;
            PlayerControllerB local = Peddler.Local;
            try
            {
                // each client moves its own player and only updates the other's flags
                if (local == a) { ReleaseLocal(); a.fallValue = 0f; a.fallValueUncapped = 0f; Teleport.To(a, posB, inSideB, elevB, shipB); }
                else { a.isInsideFactory = inSideB; a.isInElevator = elevB; a.isInHangarShipRoom = shipB; }
                // Each machine teleports only its own player, taking the other's flags; for every
                // other player it only copies the flags.
                if (local == b) { b.fallValue = 0f; b.fallValueUncapped = 0f; Teleport.To(b, posA, inSideA, elevA, shipA); }
                else { b.isInsideFactory = inSideA; b.isInElevator = elevA; b.isInHangarShipRoom = shipA; }
                if (local == a || local == b)
                {
                    try { HUDManager.Instance.DisplayTip("Transfiguration", "You are somewhere else. Someone else is where you were.", false, false, "LC_Tip1"); }
                    catch { }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Angel swap: " + e.Message); }
        }

        // ------------------------------------------------------------------
        //  a death in the facility: sometimes it calls the body back to life
        // ------------------------------------------------------------------

        private bool ScanForTheDead()
        {
            // Goes through every player slot; the first new death that gets past every check
            // starts a summon and ends the scan.
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return false;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                if (p == null) continue;
                // A living player leaves the set, so a later death counts again.
                if (!p.isPlayerDead) { DeathsSeen.Remove(i); continue; }        // they are back
                if (DeathsSeen.Contains(i) || p.deadBody == null) continue;
                // Marked before any roll, so a failed chance, a busy angel or a body that can't be
                // claimed means no second try for that death.
                DeathsSeen.Add(i);
                if (!Plugin.AngelReviveEnabled.Value) continue;
                if (Random.Range(0, 100) >= Mathf.Clamp(Plugin.AngelReviveChance.Value, 0, 100))
                { Plugin.Log.LogInfo("Angel: it does not come for " + p.playerUsername + "."); continue; }
                if (!Free()) { Plugin.Log.LogInfo("Angel: busy - " + p.playerUsername + " stays dead."); continue; }
                // only a body inside the facility that nobody is carrying
                if (!BodyCanBeClaimed(p.deadBody)) continue;
                BeginSummon(i);
                return true;
            }
            return false;
        }

        /// <summary>
        /// States it may abandon to raise the dead; any hold, bow, stare, summon or carry counts as
        /// busy.
        /// </summary>
        private bool Free() =>
            State == StDrift || State == StRecover || State == StFetch || State == StDeliver ||
            State == StApproach || State == StOffer;

        private static bool BodyCanBeClaimed(DeadBodyInfo body)
        {
            // The body must be active, not in or parented to the ship, and not held by anyone.
            if (body == null || body.deactivated || body.isInShip || body.parentedToShip) return false;
            if (body.grabBodyObject != null && body.grabBodyObject.isHeld) return false;   // someone's arms
            Vector3 at = body.bodyParts != null && body.bodyParts.Length > 0 && body.bodyParts[0] != null
                ? body.bodyParts[0].position : body.transform.position;
            // Uses the first body part's position, or the body's own if there are no parts; it
            // must be below y -80.
            return at.y < -80f;
        }

        private void BeginSummon(int who)
        {
            // Drops carried scrap, stands still, and tells every machine to take the body away.
            if (_carried != null) DropCarried(transform.position + transform.forward * 0.5f);
            Plugin.Log.LogInfo("Angel: it raises its arms and calls " + Player(who).playerUsername + "'s body to it.");
            SetState(StSummon, who);
            Stop();
            AngelNet.Fx(this, FxSummon, who);
            try
            {
                // the body's grab item goes; the body itself is brought back
                DeadBodyInfo body = Player(who).deadBody;
                // The server despawns the body's grab item.
                if (body != null && body.grabBodyObject != null && body.grabBodyObject.NetworkObject != null &&
                    body.grabBodyObject.NetworkObject.IsSpawned) body.grabBodyObject.NetworkObject.Despawn();
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Angel: couldn't remove the body item: " + e.Message); }
        }

        private void Summoning(float e)
        {
            Stop();
            PlayerControllerB who = Player(Target);
            // If the player is alive again or gone, it gives up with a 4 s recovery.
            if (who == null || !who.isPlayerDead) { Recover(4f); return; }
            // After 1.6 s the revive goes out. The state becomes Carry with a deadline of the
            // carry time clamped to 3 to 120 s, and the first leg begins.
            if (_fxStep == 0 && e >= 1.6f)
            {
                _fxStep = 1;
                AngelNet.Fx(this, FxRevive, Target);
                SetState(StCarry, Target);
                _carryUntil = Time.time + Mathf.Clamp(Plugin.AngelCarrySeconds.Value, 3f, 120f);
                _stuckAt = transform.position;
                _stuckSince = Time.time;
                CarryLeg();
            }
        }

        private void Carrying(PlayerControllerB v, float e, float now)
        {
            _agent.isStopped = false;
            // Carry speed is clamped to 1 to 8 m/s; a new leg starts within 1 m of the current
            // leg's end.
            _agent.speed = Mathf.Clamp(Plugin.AngelCarrySpeed.Value, 1f, 8f);
            if (!_agent.pathPending && _agent.remainingDistance < 1.0f) CarryLeg();
            if (Vector3.Distance(transform.position, _stuckAt) > 0.6f)
            { _stuckAt = transform.position; _stuckSince = now; }
            else if (now - _stuckSince > 4f) { Release(true); Bow(); return; }

            // When the deadline passes, the charge is set down with immunity and it bows.
            if (now >= _carryUntil)
            {
                Plugin.Log.LogInfo("Angel: it sets " + v.playerUsername + " down, gently.");
                Release(true);
                Bow();
            }
        }

        /// <summary>
        /// Samples 24 nodes 12 to 55 m away and scores each by the distance to the nearest other
        /// living player, capped at 80, plus up to 6 at random, so it heads away from the others.
        /// It falls back to Wander when nothing passes or the path fails.
        /// </summary>
        private void CarryLeg()
        {
            GameObject[] ns = Peddler.Nodes(false);
            StartOfRound sor = StartOfRound.Instance;
            Vector3 best = Vector3.zero; float bestScore = -1f;
            for (int t = 0; t < 24 && ns.Length > 0; t++)
            {
                GameObject pick = ns[Random.Range(0, ns.Length)];
                if (pick == null) continue;
                Vector3 at = pick.transform.position;
                float d = Vector3.Distance(at, transform.position);
                if (d < 12f || d > 55f) continue;
                float nearOthers = 999f;
                for (int i = 0; i < sor.allPlayerScripts.Length; i++)
                {
                    PlayerControllerB p = sor.allPlayerScripts[i];
                    if (i == Target || p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                    nearOthers = Mathf.Min(nearOthers, Vector3.Distance(p.transform.position, at));
                }
                float score = Mathf.Min(nearOthers, 80f) + Random.value * 6f;
                if (score > bestScore) { bestScore = score; best = at; }
            }
            if (bestScore < 0f || !TryPath(best)) Wander();
        }

        // ------------------------------------------------------------------
        //  actually coming back
        // ------------------------------------------------------------------

        /// <summary>Bring the victim back as a normal living player, wherever this is run.</summary>
        internal static void ReviveLocal(PlayerControllerB p, Vector3 at)
        {
            // Runs on every machine. Each fallible step is wrapped so a failure is logged and the
            // rest still runs. It clears the death state, restores health and input, teleports the
            // player to the point, and tidies HUD and audio.
            if (p == null || !p.isPlayerDead) return;
            StartOfRound sor = StartOfRound.Instance;
            int idx = System.Array.IndexOf(sor.allPlayerScripts, p);

            System.Action<System.Action> step = (System.Action a) =>
            { try { a(); } catch (System.Exception e) { Plugin.Log.LogWarning("Angel revive step: " + e.Message); } };

            step(() => p.ResetPlayerBloodObjects(true));
            p.isClimbingLadder = false;
            p.clampLooking = false;
            p.inVehicleAnimation = false;
            p.overridePoisonValue = false;
            p.disableMoveInput = false;
            step(() => { var ce = p.gameplayCamera.transform; ce.localEulerAngles = new Vector3(ce.localEulerAngles.x, 0f, ce.localEulerAngles.z); });
            step(() => p.ResetZAndXRotation());
            step(() => p.thisController.enabled = true);
            p.health = 100;
            p.hasBeenCriticallyInjured = false;
            p.disableLookInput = false;
            p.disableInteract = false;
            step(() => p.nightVisionRadar.enabled = false);
            p.isPlayerDead = false;
            p.enemyWaitingForBodyRagdoll = null;
            p.isPlayerControlled = true;
            p.isInElevator = false;
            p.isInHangarShipRoom = false;
            p.isInsideFactory = true;
            p.parentedToElevatorLastFrame = false;
            p.overrideGameOverSpectatePivot = null;
            step(() => sor.SetPlayerObjectExtrapolate(false));
            step(() => p.TeleportPlayer(at, false, 0f, false, true));
            p.setPositionOfDeadPlayer = false;
            step(() => p.DisablePlayerModel(sor.allPlayerObjects[idx], true, true));
            step(() => p.helmetLight.enabled = false);
            step(() => p.Crouch(false));
            p.criticallyInjured = false;
            step(() => { if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("Limp", false); });
            p.bleedingHeavily = false;
            p.activatingItem = false;
            p.twoHanded = false;
            p.inShockingMinigame = false;
            p.inSpecialInteractAnimation = false;
            p.freeRotationInInteractAnimation = false;
            p.disableSyncInAnimation = false;
            p.inAnimationWithEnemy = null;
            p.holdingWalkieTalkie = false;
            p.speakingToWalkieTalkie = false;
            p.isSinking = false;
            p.isUnderwater = false;
            p.sinkingValue = 0f;
            step(() => p.statusEffectAudio.Stop());
            step(() => p.DisableJetpackControlsLocally());
            p.health = 100;
            step(() => p.mapRadarDotAnimator.SetBool("dead", false));
            p.externalForceAutoFade = Vector3.zero;
            p.carryWeight = 1f;

            // Resets that only the owning machine makes.
            if (p.IsOwner)
            {
                step(() => { HUDManager.Instance.SetCracksOnVisor(100f); });
                step(() => { HUDManager.Instance.gasHelmetAnimator.SetBool("gasEmitting", false); });
                p.hasBegunSpectating = false;
                step(() => { HUDManager.Instance.RemoveSpectateUI(); });
                step(() => { HUDManager.Instance.gameOverAnimator.SetTrigger("revive"); });
                p.hinderedMultiplier = 1f;
                p.isMovementHindered = 0;
                p.sourcesCausingSinking = 0;
            }
            step(() => { SoundManager.Instance.earsRingingTimer = 0f; SoundManager.Instance.alternateEarsRinging = false; });
            step(() => { HUDManager.Instance.cadaverFilter = 0f; });
            p.voiceMuffledByEnemy = false;
            step(() => { SoundManager.Instance.playerVoicePitchTargets[idx] = 1f; SoundManager.Instance.SetPlayerPitch(1f, idx); });
            step(() =>
            {
                if (p.currentVoiceChatIngameSettings == null) sor.RefreshPlayerVoicePlaybackObjects();
                if (p.currentVoiceChatIngameSettings != null)
                {
                    if (p.currentVoiceChatIngameSettings.voiceAudio == null)
                        p.currentVoiceChatIngameSettings.InitializeComponents();
                    if (p.currentVoiceChatIngameSettings.voiceAudio != null)
                    {
                        var occlusion = p.currentVoiceChatIngameSettings.voiceAudio.GetComponent<OccludeAudio>();
                        if (occlusion != null) occlusion.overridingLowPass = false;
                    }
                }
            });
            // The local player's own HUD, audio filter and spectate camera.
            if (p == GameNetworkManager.Instance.localPlayerController)
            {
                step(() => HUDManager.Instance.UpdateHealthUI(100, false));
                p.spectatedPlayerScript = null;
                step(() => HUDManager.Instance.audioListenerLowPass.enabled = false);
                step(() => sor.SetSpectateCameraToGameOverMode(false, p));
                step(() => HUDManager.Instance.HideHUD(false));
            }
            // The body is deactivated and destroyed, and the reference cleared.
            step(() =>
            {
                if (p.deadBody != null)
                {
                    p.deadBody.DeactivateBody(false);
                    Object.Destroy(p.deadBody.gameObject);
                }
                p.deadBody = null;
            });
            // The living count rises by one, capped at connectedPlayersAmount + 1.
            sor.livingPlayers = Mathf.Min(sor.livingPlayers + 1, sor.connectedPlayersAmount + 1);
            sor.allPlayersDead = false;
            step(() => sor.UpdatePlayerVoiceEffects());
            Plugin.Log.LogInfo("Angel: " + p.playerUsername + " lives again.");
        }

        // ==================================================================
        //  hoarding
        // ==================================================================

        private static Vector3? _entrance;
        /// <summary>
        /// Finds the entrance with id 0 whose isEntranceToBuilding is false, snaps its point to the
        /// navmesh within 4 m, and caches it until NewDay. Returns null while none is found, and
        /// searches again on the next call.
        /// </summary>
        private static Vector3? MainEntranceInside()
        {
            if (_entrance.HasValue) return _entrance;
            foreach (EntranceTeleport t in Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (t == null || t.entranceId != 0 || t.isEntranceToBuilding) continue;
                Vector3 p = t.entrancePoint != null ? t.entrancePoint.position : t.transform.position;
                if (NavMesh.SamplePosition(p, out NavMeshHit h, 4f, NavMesh.AllAreas)) p = h.position;
                _entrance = p;
                return _entrance;
            }
            return null;
        }

        /// <summary>
        /// Server: starts a fetch when hoarding is enabled and due. It returns true only when a
        /// fetch began.
        /// </summary>
        private bool TryHoard(float now)
        {
            if (!Plugin.AngelHoardEnabled.Value || now < _nextHoard) return false;
            Vector3? front = MainEntranceInside();
            // With no entrance found, it waits 30 s before trying again.
            if (front == null) { _nextHoard = now + 30f; return false; }          // no exit to take it to yet

            if (now - _lootAt > 5f) { _loot = Object.FindObjectsOfType<GrabbableObject>(); _lootAt = now; }
            // Destroyed items leave the shared claim set before choosing.
            Claimed.RemoveWhere(x => x == null);

            GrabbableObject pick = null;
            float bestD = 45f;
            // Picks the nearest hoardable, unclaimed piece within 45 m that is not already within
            // 7 m of the entrance and has a complete path to it.
            foreach (GrabbableObject g in _loot)
            {
                if (!Hoardable(g) || Claimed.Contains(g)) continue;
                if (Vector3.Distance(g.transform.position, front.Value) < 7f) continue;       // already there
                float d = Vector3.Distance(g.transform.position, transform.position);
                if (d >= bestD) continue;
                NavMeshPath path = new NavMeshPath();
                if (!NavMesh.SamplePosition(g.transform.position, out NavMeshHit h, 1.5f, NavMesh.AllAreas)) continue;
                if (!_agent.CalculatePath(h.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                bestD = d;
                pick = g;
            }
            // Nothing suitable: look again in 10 s.
            if (pick == null) { _nextHoard = now + 10f; return false; }

            _fetchTarget = pick;
            // The claim keeps other angels off this piece until it is dropped or lost.
            Claimed.Add(pick);
            SetState(StFetch, -1);
            _agent.isStopped = false;
            _agent.SetDestination(pick.transform.position);
            return true;
        }

        /// <summary>Only loose scrap lying in the facility - never a body or anything holding other items.</summary>
        private static bool Hoardable(GrabbableObject g)
        {
            // Scrap that can be grabbed, is not held, pocketed or held by an enemy, is inside the
            // factory and not in the ship or elevator, is not a body, lies below y -80, and has no
            // other grabbables inside.
            return g != null && g.itemProperties != null && g.itemProperties.isScrap && g.grabbable &&
                   !g.isHeld && !g.isHeldByEnemy && !g.isPocketed && g.isInFactory && !g.isInShipRoom &&
                   !g.isInElevator &&
                   !(g is RagdollGrabbableObject) && g.transform.position.y < -80f &&
                   g.GetComponentsInChildren<GrabbableObject>(true).Length == 1;
        }

        /// <summary>
        /// Runs each tick of StFetch, walking to the claimed piece.
        /// </summary>
        private void Fetching(float now)
        {
            _agent.isStopped = false;
            _agent.speed = 2.2f + 1.6f * AggroK;
            // a lone player comes before the scrap
            if (FindPreyWhileBusy(now)) return;
            // A lone player found by FindPreyWhileBusy takes priority over the scrap.
            GrabbableObject g = _fetchTarget;
            if (!Hoardable(g))                // someone picked it up, or it despawned
            {
                Claimed.Remove(g);
                _fetchTarget = null;
                SetState(StDrift, -1);
                _nextHoard = now + 5f;
                return;
            }
            if (now >= _nextRepath) { _nextRepath = now + 0.5f; _agent.SetDestination(g.transform.position); }
            Vector3 rel = g.transform.position - transform.position;
            // Within 1.3 m horizontally and 2 m vertically, it asks every machine to put the piece
            // in its hand and heads for the entrance.
            if (Flat(rel) < 1.3f && Mathf.Abs(rel.y) < 2f)
            {
                AngelNet.Item(this, 0, g.NetworkObjectId, g.transform.position);
                _fetchTarget = null;
                SetState(StDeliver, -1);
                Vector3? front = MainEntranceInside();
                if (front != null) _agent.SetDestination(front.Value);
            }
        }

        /// <summary>
        /// Runs each tick of StDeliver, carrying the piece to the entrance.
        /// </summary>
        private void Delivering(float now)
        {
            _agent.isStopped = false;
            _agent.speed = 2.2f + 1.6f * AggroK;
            // Aborts when the hand is empty or a player holds the item, unclaiming it and retrying
            // in 5 s.
            if (_carried == null || _carried.isHeld)
            {
                Claimed.Remove(_carried);
                _carried = null;
                SetState(StDrift, -1);
                _nextHoard = now + 5f;
                return;
            }
            if (FindPreyWhileBusy(now)) return;
            Vector3? front = MainEntranceInside();
            // If the entrance is gone, it drops the piece and drifts.
            if (front == null) { DropCarried(transform.position + transform.forward * 0.5f); SetState(StDrift, -1); return; }
            if (now >= _nextRepath) { _nextRepath = now + 1f; _agent.SetDestination(front.Value); }
            // Within 2.2 m of the entrance it drops the piece at a random spot within 1.4 m,
            // snapped to the navmesh, and gains one step of boldness.
            if (Vector3.Distance(transform.position, front.Value) < 2.2f)
            {
                Vector2 off = Random.insideUnitCircle * 1.4f;
                Vector3 pile = front.Value + new Vector3(off.x, 0f, off.y);
                if (NavMesh.SamplePosition(pile, out NavMeshHit h, 1.5f, NavMesh.AllAreas)) pile = h.position;
                DropCarried(pile);
                Aggro++;
                AngelNet.Fx(this, FxDeliver, Aggro);
                Plugin.Log.LogInfo("Angel: hoarded a piece of scrap by the main entrance (" + Aggro + " so far).");
                SetState(StDrift, -1);
                _nextHoard = now + Mathf.Max(5f, Plugin.AngelHoardSeconds.Value);
                _nextRepath = 0f;
            }
        }

        /// <summary>
        /// Same scan throttle and cooldown as drifting. On a find, it drops and unclaims its scrap,
        /// delays the next hoard, and switches to approach.
        /// </summary>
        private bool FindPreyWhileBusy(float now)
        {
            if (now < _nextScan || now < _cooldownUntil) return false;
            _nextScan = now + 0.5f;
            int pick = FindLonePlayer();
            if (pick < 0) return false;
            if (_carried != null) DropCarried(transform.position + transform.forward * 0.5f);
            if (_fetchTarget != null) { Claimed.Remove(_fetchTarget); _fetchTarget = null; }
            _nextHoard = now + Mathf.Max(5f, Plugin.AngelHoardSeconds.Value);
            SetState(StApproach, pick);
            return true;
        }

        /// <summary>
        /// Sends a put-down to every machine; _carried clears when OnItem receives it.
        /// </summary>
        private void DropCarried(Vector3 at)
        {
            if (_carried == null) return;
            Claimed.Remove(_carried);
            AngelNet.Item(this, 1, _carried.NetworkObjectId, at);
        }

        /// <summary>Local receipt: find the item by its network id and pick it up or put it down.</summary>
        internal void OnItem(int kind, ulong id, Vector3 at)
        {
            NetworkObject obj;
            NetworkManager mgr = NetworkManager.Singleton;
            // Unknown or missing network ids are ignored.
            if (mgr == null || mgr.SpawnManager == null ||
                !mgr.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) || obj == null) return;
            GrabbableObject g = obj.GetComponent<GrabbableObject>();
            if (g == null) return;
            try
            {
                if (kind == 0)                          // pick up
                {
                    if (g.isHeld) return;              // a player got there first
                    // A pick-up parents the item to the right hand, or to the angel, marks it held
                    // by an enemy, and turns its physics off.
                    g.parentObject = _handR != null ? _handR : transform;
                    g.hasHitGround = false;
                    g.isHeldByEnemy = true;
                    g.EnablePhysics(false);
                    _carried = g;
                    if (_fx != null)
                    {
                        AudioClip c = Bundle.Clip("angel_clunk");
                        if (c != null) _fx.PlayOneShot(c, 0.4f);
                    }
                }
                else                                    // put down
                {
                    // A put-down clears the hand only if this is the item it held.
                    if (_carried == g) _carried = null;
                    PutDown(g, at);
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Angel item: " + e.Message); }
        }

        /// <summary>
        /// Reparents the item to the props container, turns physics on, and sets its start and
        /// target fall positions in the parent's local space. The floor is found from half a metre
        /// above the point.
        /// </summary>
        private static void PutDown(GrabbableObject g, Vector3 at)
        {
            if (g == null || g.isHeld) return;
            Transform props = StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null;
            g.parentObject = null;
            if (props != null) g.transform.SetParent(props, true);
            g.EnablePhysics(true);
            g.fallTime = 0f;
            Transform parent = g.transform.parent;
            Vector3 floorWorld = g.GetItemFloorPosition(at + Vector3.up * 0.5f);
            g.startFallingPosition = parent != null ? parent.InverseTransformPoint(g.transform.position) : g.transform.position;
            g.targetFloorPosition = parent != null ? parent.InverseTransformPoint(floorWorld) : floorWorld;
            g.floorYRot = -1;
            g.isHeldByEnemy = false;
            g.isInFactory = true;
            try { g.DiscardItemFromEnemy(); } catch { }
        }

        /// <summary>
        /// Local-only drop used when the angel is destroyed.
        /// </summary>
        private void DropCarriedLocal(Vector3 at)
        {
            if (_carried == null) return;
            try { PutDown(_carried, at); } catch { }
            _carried = null;
        }

        /// <summary>
        /// Handles effect codes 20 and up on every machine.
        /// </summary>
        private void OnFxMore(int fx, int arg, float vol)
        {
            switch (fx)
            {
                case FxSwap:              // Transfiguration: two sets of coordinates
                    Play("angel_flash", 1.0f, vol);
                    _flashAt = Time.time;
                    // Flash, then both machines of the pair move their own players.
                    SwapPlaces(Player(arg / 64), Player(arg % 64));
                    break;

                case FxSummon:            // the body is called away
                    Play("angel_ceremony", 1.0f, vol);
                    PlayerControllerB corpse = Player(arg);
                    try
                    {
                        if (corpse != null && corpse.deadBody != null)
                        {
                            Vector3 p = corpse.deadBody.bodyParts != null && corpse.deadBody.bodyParts.Length > 0
                                ? corpse.deadBody.bodyParts[0].position : corpse.deadBody.transform.position;
                            AudioClip c = Bundle.Clip("angel_flash");
                            if (c != null) AudioSource.PlayClipAtPoint(c, p, 0.7f * vol);
                            // Each machine plays a sound at the body's first part and deactivates
                            // the body.
                            corpse.deadBody.DeactivateBody(false);
                        }
                    }
                    catch (System.Exception e) { Plugin.Log.LogWarning("Angel summon: " + e.Message); }
                    break;

                case FxRevive:
                    Play("angel_flash", 1.0f, vol);
                    _flashAt = Time.time;
                    PlayerControllerB back = Player(arg);
                    // The player revives 0.4 m in front and 0.35 m up, the same spot where
                    // HoldVictimInPlace keeps a carried player.
                    Vector3 at = transform.position + transform.forward * 0.4f + Vector3.up * 0.35f;
                    ReviveLocal(back, at);
                    if (back != null && back == Peddler.Local)
                    {
                        try { HUDManager.Instance.DisplayTip("Resurrection", "You were dead. It brought you back. It isn't letting go.", false, false, "LC_Tip1"); }
                        catch { }
                    }
                    break;

                case FxDeliver:
                    Play("angel_bow", 0.5f, vol);
                    break;
            }
        }
    }
}
