using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace LanternPeddler
{
    /// <summary>
    /// The Choir: three heads that sing together while it hunts. The song builds toward a burst that kills
    /// the player it is chasing. Silenced heads quiet it and slow it down.
    /// </summary>
    internal class Choir : NetworkBehaviour
    {
        /// <summary>
        /// States are sent as these integers by SetState, so their values must match on every
        /// client.
        /// </summary>
        internal const int StWander = 0, StNotice = 1, StChase = 2, StStunned = 3, StRest = 4;
        internal int State = StWander;
        internal float Level;          // 0..1 building toward the burst (networked)
        /// <summary>
        /// Bits 0 to 2 stand for the three heads. Count only looks at those bits.
        /// </summary>
        internal int Silenced;         // bitmask of muted heads (networked)
        /// <summary>
        /// An index into StartOfRound.allPlayerScripts, with -1 meaning no target; Player returns
        /// null for -1.
        /// </summary>
        internal int Target = -1;

        internal static readonly List<Choir> All = new List<Choir>();
        internal static string LastPipeNote;

        /// <summary>
        /// All three head bits set.
        /// </summary>
        internal const int Hurtable = 7;
        internal const int FxChoke = 1;
        internal const int FxFold = 2;
        internal const int FxBurst = 3;
        private const float SongSilence = 10f;
        /// <summary>
        /// The seconds between the scream and the kill, during which the victim can still escape.
        /// </summary>
        internal const float ScreamBeforeBurst = 1.05f;
        private static bool _rolled;
        // Counts the days; a pending arrival belongs to the day it was rolled on.
        private static int _day;

        // ---- body ----
        private Transform _model, _torso, _neck, _armL, _armR;
        private readonly Transform[] _heads = new Transform[3];
        private readonly Transform[] _jaws = new Transform[3], _mouths = new Transform[3];
        private Quaternion _torsoRest, _neckRest, _armLRest, _armRRest;
        private readonly Quaternion[] _headRest = new Quaternion[3], _jawRest = new Quaternion[3];
        private Vector3[] _mouthRest = new Vector3[3];
        private readonly Quaternion[] _twitch = new Quaternion[3];
        private readonly Quaternion[] _hRot = new Quaternion[3];
        private readonly Vector3[] _mScale = new Vector3[3];

        // ---- song ----
        private AudioSource[] _loops;     // 6 pre-rendered notes (sustained voice-like tones)
        private AudioSource _fx;          // chokes / screams
        private float _shown;             // eased level the song follows
        /// <summary>
        /// Starting at -99 means the post-burst silence in Sing is already over when the Choir
        /// spawns.
        /// </summary>
        private float _songEndedAt = -99f, _shownSilenceT, _nextPose;
        private readonly float[] _silencedUntil = new float[3];
        private float _revealedAt = -99f;
        private float _twitchSeed;

        // ---- acting ----
        private NavMeshAgent _agent;
        private float _seenAt, _noticeUntil, _stateUntil;
        private float _nextRepath, _nextScan, _nextSync;
        private Vector3 _targetLast;
        private float _targetSpeed;

        // The Choir walks around wearing a copy of the Masked enemy's body.
        private Transform _disguise, _headBone;
        private Animator _dAnim;
        private Quaternion _neckRel;
        private float _grow;
        private string _disguiseName = "Employee";
        private Vector3 _lastPos;
        private Vector3 _animLast;
        private float _velX, _velZ;
        private ChoirBloom _bloom;
        private float _animCheckFrom = -1f;

        private float _speedSeen;
        private ScanNodeProperties _scan;

        // The limb bones the walk drives on top of the suit's own animation.
        private Transform[] _limb;
        private readonly Quaternion[] _limbSet = new Quaternion[8];
        private readonly float[] _armSwing = new float[2];
        private float _armBend = 10f;
        private Quaternion _thighSeen;
        private float _movingFor;
        private int _walkMode;
        private float _gait;
        private float _nextAnimLog;
        private Quaternion[] _limbRest;
        private bool _limbSetValid;
        private float _walkAmt;
        private float _sync;
        private float _nextShake;
        private bool _roaming;
        private float _duckUntil;
        /// <summary>
        /// -1 means the target is not currently out of reach.
        /// </summary>
        private float _farSince = -1f;
        private float _calmUntil = -1f;
        private readonly System.Collections.Generic.Dictionary<ulong, float> _lastHitBy = new System.Collections.Generic.Dictionary<ulong, float>();

        // When a head goes limp, its neck snaps over to one side.
        private readonly bool[] _wasLimp = new bool[3];
        private readonly float[] _snapAt = new float[3];
        private readonly float[] _snapSide = new float[3];
        private void Awake() { All.Add(this); }
        public override void OnDestroy()
        {
            All.Remove(this);
            // Gives back any lights this Choir was flickering, so they are not left dark.
            Lights.Restore(this);
            base.OnDestroy();
        }

        private const float FarLose = 40f;
        private const float BurstRange = 14f;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Build();
            if (IsServer)
            {
                // Only the server gets a nav agent, and Think runs only there. Clients take state
                // from SetState and read movement from the synced position.
                _agent = gameObject.AddComponent<NavMeshAgent>();
                _agent.speed = 2.2f;
                _agent.acceleration = 30f;
                _agent.angularSpeed = 540f;
                _agent.radius = 0.35f;
                _agent.height = 2.8f;
                _agent.stoppingDistance = 0.3f;
                // Without braking it keeps its pace into each repath instead of slowing at every
                // goal.
                _agent.autoBraking = false;
                // Warping places the agent on the nav mesh at its spawn point.
                _agent.Warp(transform.position);
                _stateUntil = Time.time + 3f;
            }
        }

        // ------------------------------------------------------------------
        // Build
        // ------------------------------------------------------------------
        private void Build()
        {
            GameObject m = Bundle.Spawn("enemy_choir", transform);
            if (m == null)
            {
                m = new GameObject("Model");
                m.transform.SetParent(transform, false);
                Art.Box(m.transform, "Body", new Vector3(0f, 1.2f, 0f), new Vector3(0.35f, 2.2f, 0.25f), new Color(0.2f, 0.2f, 0.22f), 0f, 0.25f, default);
                // The heads hang from a neck, so the disguise can wear them too.
                Transform neck = new GameObject("Neck").transform;
                neck.SetParent(m.transform, false);
                neck.localPosition = new Vector3(0f, 2.45f, 0f);
                for (int h = 0; h < 3; h++)
                {
                    Transform head = new GameObject("Head" + h).transform;
                    head.SetParent(neck, false);
                    head.localPosition = new Vector3((h - 1) * 0.28f, 0.15f + (h == 1 ? 0.15f : 0f), 0.2f);
                    Art.Box(head, "Skull", Vector3.zero, new Vector3(0.2f, 0.28f, 0.2f), new Color(0.75f, 0.72f, 0.65f), 0f, 0.25f, default);
                    Art.Box(head, "Mouth" + h, new Vector3(0f, -0.05f, 0.1f), new Vector3(0.07f, 0.12f, 0.02f), Color.black, 0f, 0.25f, default);
                }
            }
            _model = m.transform;
            foreach (Transform t in m.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                if (n == "Torso") _torso = t;
                else if (n == "Neck") _neck = t;
                else if (n == "ArmL") _armL = t;
                else if (n == "ArmR") _armR = t;
                else if (n.Length == 5 && n.StartsWith("Head")) _heads[n[4] - '0'] = t;
                else if (n.Length == 4 && n.StartsWith("Jaw")) _jaws[n[3] - '0'] = t;
                else if (n.Length == 6 && n.StartsWith("Mouth")) _mouths[n[5] - '0'] = t;
            }
            if (_torso != null) _torsoRest = _torso.localRotation;
            if (_neck != null) _neckRest = _neck.localRotation;
            if (_armL != null) _armLRest = _armL.localRotation;
            if (_armR != null) _armRRest = _armR.localRotation;
            for (int i = 0; i < 3; i++)
            {
                if (_heads[i] != null) _headRest[i] = _heads[i].localRotation;
                if (_jaws[i] != null) _jawRest[i] = _jaws[i].localRotation;
                if (_mouths[i] != null) _mouthRest[i] = _mouths[i].localScale;
                _twitch[i] = Quaternion.identity;
                _hRot[i] = _headRest[i];
                _mScale[i] = _mouthRest[i];
            }
            _twitchSeed = UnityEngine.Random.value * 100f;
            // A failed disguise falls back to the true form.
            try { TryDisguise(); }
            catch (Exception e) { Plugin.Log.LogWarning("Choir disguise failed, using its true form: " + e.Message); _disguise = null; }

            _bloom = ChoirBloom.Find(_model);
            if (_bloom != null && _disguise != null)
            {
                try { CrackRealHelmet(); }
                catch (Exception e) { Plugin.Log.LogWarning("Choir: couldn't split the real helmet (" + e.Message + "); using the stand-in shell."); }
            }
            if (_bloom != null)
            {
                _bloom.ShowShell = _disguise != null;
                // In disguise the bloom starts folded away; in the true form it starts fully open.
                _bloom.Apply(_disguise != null ? 0f : 1f, 0f);
            }

            // Each head is its own hitbox, so a hit can tell WHICH head it struck.
            for (int i = 0; i < 3; i++)
            {
                Transform anchor = _heads[i];
                GameObject hitObj = new GameObject("HeadHit" + i);
                hitObj.layer = 19; // Enemy
                hitObj.transform.SetParent(anchor != null ? anchor : transform, false);
                // Without a head anchor, the hit spheres are laid out across the body where the
                // fallback heads would be.
                hitObj.transform.localPosition = anchor != null ? new Vector3(0f, 0.12f, 0.02f) : new Vector3((i - 1) * 0.3f, 2.6f, 0f);
                SphereCollider sc = hitObj.AddComponent<SphereCollider>();
                sc.isTrigger = true;
                sc.radius = 0.16f;
                ChoirHead ch = hitObj.AddComponent<ChoirHead>();
                ch.Owner = this;
                ch.Index = i;
            }
            // A body hitbox for hits that do not name a head.
            GameObject body = new GameObject("BodyHit");
            body.layer = 19;
            body.transform.SetParent(transform, false);
            BoxCollider bc = body.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.center = new Vector3(0f, 1.3f, 0f);
            bc.size = new Vector3(0.6f, 2.2f, 0.6f);
            ChoirHead bh = body.AddComponent<ChoirHead>();
            bh.Owner = this;
            bh.Index = -1;

            _scan = Plugin.AddScanNode(transform, "???", "Silence its heads.", 1, 1.2f);
            _scan.transform.localPosition = new Vector3(0f, _disguise != null ? 1.4f : 2.2f, 0f);
            _scan.maxRange = 30;

            if (_disguise != null)
            {
                // In disguise it scans as the crew member whose name it wears.
                _scan.headerText = _disguiseName;
                _scan.subText = "";
                _scan.nodeType = 0;
                _scan.maxRange = 80;
                _scan.minRange = 1;
            }

            _fx = GetComponent<AudioSource>();
            Setup3D(_fx, 4f, 50f);
            // Six voices on a note scale that climbs with the building level.
            _loops = new AudioSource[6];
            for (int i = 0; i < 6; i++)
            {
                GameObject g = new GameObject("Voice" + i);
                g.transform.SetParent(transform, false);
                g.transform.localPosition = new Vector3(0f, 2.5f, 0f);
                AudioSource a = g.AddComponent<AudioSource>();
                Setup3D(a, 3f, 45f);
                a.clip = Bundle.Clip("choir" + i);
                a.loop = true;
                a.volume = 0f;
                // All six start together from sample 0 at volume 0, so the cross-fade in Sing only
                // changes volumes.
                if (a.clip != null) { a.timeSamples = 0; a.Play(); }
                _loops[i] = a;
            }
            _lastPos = transform.position;
        }

        /// <summary>The radar layer, looked up once instead of calling <c>NameToLayer</c> for every transform.</summary>
        private static int RadarLayer
        {
            get
            {
                // -2 marks "not looked up yet", since NameToLayer returns -1 for an unknown name,
                // in which case layer 14 is used.
                if (_radarLayer == -2)
                {
                    _radarLayer = LayerMask.NameToLayer("MapRadar");
                    if (_radarLayer < 0) _radarLayer = 14;
                }
                return _radarLayer;
            }
        }
        private static int _radarLayer = -2;


        // ------------------------------------------------------------------
        // The disguise: a copy of the game's own Masked enemy with every component but its meshes and
        // animator stripped, wearing a crew member's username.
        // ------------------------------------------------------------------
        private void TryDisguise()
        {
            // The disguise needs the neck, because LateUpdate moves the neck onto the suit's head
            // joint.
            if (!Plugin.ChoirDisguise.Value || _neck == null) return;
            GameObject prefab = null;
            foreach (EnemyType e in Resources.FindObjectsOfTypeAll<EnemyType>())
                if (e != null && e.enemyPrefab != null && e.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null) { prefab = e.enemyPrefab; break; }
            if (prefab == null)
            {
                Plugin.Log.LogInfo("Choir: no Masked prefab found; using its true form.");
                return;
            }

            // Instantiated under an inactive holder, so none of the copy's components wake up before they are stripped.
            GameObject holder = new GameObject("ChoirDisguiseHolder");
            holder.SetActive(false);
            GameObject doll = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            Animator realAnim = null;

            // The animator reference has to be read before the passes below, because they destroy
            // the EnemyAI it comes from.
            try { EnemyAI ai = doll.GetComponentInChildren<EnemyAI>(true); if (ai != null) realAnim = ai.creatureAnimator; } catch { }

            // Everything but the transforms, the animator and the meshes goes, so the copy has no mind of its own.
            // Several passes, because some components cannot go while others depend on them.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (Component comp in doll.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null) continue;
                    if (comp is Transform || comp is Animator || comp is SkinnedMeshRenderer ||
                        comp is MeshFilter || comp is LODGroup || comp is MeshRenderer) continue;
                    // DestroyImmediate takes effect at once, so the next pass no longer sees the
                    // component. A component that another one still requires fails here and is
                    // removed on a later pass, once its dependant has gone.
                    try { UnityEngine.Object.DestroyImmediate(comp); } catch { }
                }
            }

            // The mask and the eyes are hidden; the suit and helmet stay.
            foreach (Renderer r in doll.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.name.ToLowerInvariant();
                string pn = r.transform.parent != null ? r.transform.parent.name.ToLowerInvariant() : "";
                if (n.Contains("mask") || pn.Contains("mask") || n.Contains("eye")) r.enabled = false;
            }
            foreach (Transform t in doll.GetComponentsInChildren<Transform>(true))
            {
                string on = t.name.ToLowerInvariant();
                // Mask objects are switched off only when they hold no skinned mesh, so the suit's
                // own body stays on.
                if (on.Contains("mask") && t.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
                    t.gameObject.SetActive(false);
                if (t.name == "spine.004") _headBone = t;
                // Objects already on the radar layer keep it; everything else joins the Enemy
                // layer.
                if (t.gameObject.layer != RadarLayer) t.gameObject.layer = 19; // Enemy
            }

            doll.transform.SetParent(transform, false);
            doll.transform.localPosition = Vector3.zero;
            doll.transform.localRotation = Quaternion.identity;
            // The holder can only be destroyed once the copy has been moved under the Choir;
            // destroying it earlier would take the copy with it.
            UnityEngine.Object.Destroy(holder);

            doll.name = "Disguise";
            _disguise = doll.transform;
            _dAnim = realAnim;
            // Without the enemy's own animator, use the animator that drives the most transforms.
            if (_dAnim == null)
            {
                Animator[] all = doll.GetComponentsInChildren<Animator>(true);
                int best = -1;
                foreach (Animator a in all)
                {
                    // Animators on the radar layer and animators without a controller are never
                    // picked.
                    if (a == null || a.runtimeAnimatorController == null || a.gameObject.layer == RadarLayer) continue;
                    int n = a.GetComponentsInChildren<Transform>(true).Length;
                    if (n > best) { best = n; _dAnim = a; }
                }
            }
            if (_dAnim != null)
            {
                _dAnim.enabled = true;
                // The animator keeps evaluating even while the suit is off screen.
                _dAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Animation never moves the body; only the nav agent does.
                _dAnim.applyRootMotion = false;
                // The animator is rebound after stripping so it binds to the bones that remain.
                try { _dAnim.Rebind(); _dAnim.Update(0f); } catch { }
                Plugin.Log.LogInfo("Choir: walking with the suit's animator on '" + _dAnim.name + "' (" + (realAnim != null ? "the Masked's own" : "fallback") + ").");
            }
            else Plugin.Log.LogWarning("Choir: the borrowed suit has no usable animator; it will glide.");

            // Only the neck and the heads of the Choir's own model stay visible.
            _neckRel = Quaternion.Inverse(_model.rotation) * _neck.rotation;
            foreach (Renderer r in _model.GetComponentsInChildren<Renderer>(true))
                if (!r.transform.IsChildOf(_neck)) r.enabled = false;

            // Each body gets a deterministic name out of the roster.
            StartOfRound s = StartOfRound.Instance;
            if (s != null)
            {
                List<string> names = new List<string>();
                foreach (PlayerControllerB p in s.allPlayerScripts) if (p != null && p.isPlayerControlled && !string.IsNullOrEmpty(p.playerUsername)) names.Add(p.playerUsername);
                // The roster index is the network object id modulo the player count. For example,
                // id 13 with four names picks names[1], so every client with the same roster picks
                // the same name.
                if (names.Count > 0) _disguiseName = names[(int)(NetworkObjectId % (ulong)names.Count)];
            }

            Plugin.Log.LogInfo("The Choir is wearing a company suit.");
        }

        /// <summary>
        /// Splits the borrowed suit's own helmet into pieces for the bloom. When the helmet cannot be read or
        /// split, the bloom keeps its stand-in shell.
        /// </summary>
        private void CrackRealHelmet()
        {
            if (_headBone == null) return;

            // The largest readable mesh skinned to the head bone.
            SkinnedMeshRenderer bestR = null;
            int headIndex = -1;
            foreach (SkinnedMeshRenderer smr in _disguise.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh m0 = smr.sharedMesh;
                if (m0 == null || !m0.isReadable || smr.bones == null) continue;
                int idx = Array.IndexOf(smr.bones, _headBone);
                if (idx < 0) continue;
                if (bestR == null || m0.vertexCount > bestR.sharedMesh.vertexCount) { bestR = smr; headIndex = idx; }
            }
            if (bestR == null) { Plugin.Log.LogInfo("Choir: no readable suit mesh; using the stand-in shell."); return; }

            Mesh mesh = bestR.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector2[] uvs = mesh.uv;
            BoneWeight[] weights = mesh.boneWeights;
            // The bind pose of the head bone maps mesh space into that bone's space, so the pieces
            // line up with the holder below.
            Matrix4x4 bind = mesh.bindposes[headIndex];

            // A vertex belongs to the head when at least half its weight is on the head bone.
            bool[] isHead = new bool[vertices.Length];
            for (int v = 0; v < vertices.Length; v++)
            {
                BoneWeight w = weights[v];
                float hw = 0f;
                if (w.boneIndex0 == headIndex) hw += w.weight0;
                if (w.boneIndex1 == headIndex) hw += w.weight1;
                if (w.boneIndex2 == headIndex) hw += w.weight2;
                if (w.boneIndex3 == headIndex) hw += w.weight3;
                // For example, weights of 0.3 and 0.25 on the head bone add up to 0.55, so the
                // vertex belongs to the head.
                isHead[v] = hw >= 0.5f;
            }
            // Only the triangles made of head vertices form the helmet.
            List<int> faceTris = new List<int>();
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                int[] tris = mesh.GetTriangles(sm);
                // Stopping at i + 2 keeps an incomplete final triple from being read.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    if (isHead[tris[i]] && isHead[tris[i + 1]] && isHead[tris[i + 2]])
                    { faceTris.Add(tris[i]); faceTris.Add(tris[i + 1]); faceTris.Add(tris[i + 2]); }
            }

            // The helmet's vertices in the head bone's space.
            Vector3[] wv = new Vector3[vertices.Length], wn = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                if (!isHead[i]) continue;
                wv[i] = bind.MultiplyPoint3x4(vertices[i]);
                // A mesh without a full set of normals gets straight-up normals for the helmet.
                wn[i] = normals.Length == vertices.Length ? bind.MultiplyVector(normals[i]).normalized : Vector3.up;
            }

            Transform holder = new GameObject("HelmetHolder").transform;
            // The helmet pieces hang under a sibling of the head bone that copies its local
            // transform, rather than under the bone itself. This matters because LateUpdate
            // shrinks the head bone to 0.001 once the bloom begins, and anything parented to it
            // would shrink with it.
            holder.SetParent(_headBone.parent, false);
            holder.localPosition = _headBone.localPosition;
            holder.localRotation = _headBone.localRotation;
            holder.localScale = _headBone.localScale;
            holder.gameObject.layer = _headBone.gameObject.layer;
            // The inner material of the pieces comes from the model's "In" renderer.
            Material inner = null;
            foreach (Renderer r in _model.GetComponentsInChildren<Renderer>(true)) if (r.name == "In") { inner = r.sharedMaterial; break; }
            Transform[] pieceOut = new Transform[4];
            Transform shell = ChoirBloom.BuildCrackedHelmet(wv, wn, uvs, faceTris, bestR.sharedMaterial, inner, holder,
                Vector3.up, holder.InverseTransformDirection(_disguise.forward), pieceOut);
            if (shell == null) { UnityEngine.Object.Destroy(holder.gameObject); return; }
            _bloom.UseShell(shell, pieceOut);
            Plugin.Log.LogInfo("Choir: split the real helmet into 4 pieces (" + (faceTris.Count / 3) + " triangles).");
        }

        private static Transform FindBone(Transform root, string name)
        {
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (t.name == name) return t;
            // Suit models spell the limb names differently ("thigh.l", "thigh_L", "Thigh.L"), so a failed exact
            // match falls back to a comparison that ignores case and separators.
            string want = name.ToLowerInvariant().Replace(".", "_");
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.ToLowerInvariant().Replace(".", "_") == want) return t;
            return null;
        }

        /// <summary>
        /// The limbs, keyed 0=thigh.L, 1=shin.L, 2=thigh.R, 3=shin.R, 4=upper_arm.L, 5=upper_arm.R,
        /// 6=forearm.L, 7=forearm.R. Other suit models spell the names differently, so several spellings
        /// are tried.
        /// </summary>
        private void FindLimbs()
        {
            string[] want = { "thigh.l", "shin.l", "thigh.r", "shin.r", "upper_arm.l", "upper_arm.r", "forearm.l", "forearm.r" };
            _limb = new Transform[want.Length];
            _limbRest = new Quaternion[want.Length];
            SkinnedMeshRenderer wear = null;
            // Log every mesh, so a suit that refuses to walk shows why.
            System.Text.StringBuilder seen = new System.Text.StringBuilder();
            foreach (SkinnedMeshRenderer smr in _disguise.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                int vertexCount = smr.sharedMesh != null ? smr.sharedMesh.vertexCount : 0;
                seen.Append(" [" + smr.name + " on=" + (smr.enabled && smr.gameObject.activeInHierarchy) + " v=" + vertexCount + " bones=" + (smr.bones != null ? smr.bones.Length : 0) + " root=" + (smr.rootBone != null ? smr.rootBone.name : "-") + "]");
                // Only a skinned mesh that is switched on and has at least eight bones can carry
                // the walk; the largest such mesh is used.
                if (!smr.enabled || !smr.gameObject.activeInHierarchy || smr.bones == null || smr.bones.Length < 8) continue;
                if (wear == null || vertexCount > wear.sharedMesh.vertexCount) wear = smr;
            }
            Plugin.Log.LogInfo("Choir: suit meshes:" + seen);
            int found = 0;
            // Direct match against the bone list the renderer actually skins to.
            if (wear != null)
            {
                foreach (Transform b in wear.bones)
                {
                    if (b == null) continue;
                    // Underscores become dots, then "upper.arm" is put back, so "upper_arm_L"
                    // becomes "upper_arm.l" and matches the list above.
                    string n = b.name.ToLowerInvariant().Replace("_", ".").Replace("upper.arm", "upper_arm");
                    for (int k = 0; k < want.Length; k++)
                        if (_limb[k] == null && (n == want[k] || n == want[k].Replace(".", "_"))) { _limb[k] = b; found++; }
                }
            }
            // Names are searched under the mesh's root bone only when that bone belongs to the
            // suit; otherwise the whole suit is searched.
            Transform tree = wear != null && wear.rootBone != null && wear.rootBone.root == _disguise.root ? wear.rootBone : _disguise;
            // Name search, with the spellings the model builders use.
            string[][] aliases = {
                new[]{"thigh.L"}, new[]{"shin.L"}, new[]{"thigh.R"}, new[]{"shin.R"},
                new[]{"upper_arm.L", "arm.L_upper", "upperarm.L", "arm_upper.L", "arm.L"},
                new[]{"upper_arm.R", "arm.R_upper", "upperarm.R", "arm_upper.R", "arm.R"},
                new[]{"forearm.L", "arm.L_lower", "lowerarm.L", "arm_lower.L", "forearm_L"},
                new[]{"forearm.R", "arm.R_lower", "lowerarm.R", "arm_lower.R", "forearm_R"}
            };
            for (int k = 0; k < aliases.Length; k++)
                for (int a = 0; a < aliases[k].Length && _limb[k] == null; a++)
                {
                    _limb[k] = FindBone(tree, aliases[k][a]);
                    if (_limb[k] != null) found++;
                }

            // Any bone named like an arm, with an arm-named child for its forearm, counts as an upper arm.
            if (_limb[4] == null || _limb[5] == null)
            {
                if (wear != null) foreach (Transform b in wear.bones)
                {
                    if (b == null) continue;
                    string n = b.name.ToLowerInvariant();
                    if (!(n.Contains("arm") || n.Contains("arms")) || n.Contains("fore") || n.Contains("lower")) continue;
                    // Any arm name ending in "l" counts as left, so everything else falls to the
                    // right arm.
                    bool isLeft = n.Contains(".l") || n.Contains("_l") || n.EndsWith("l") || n.Contains("left");
                    int k = isLeft ? 4 : 5;
                    if (_limb[k] != null) continue;
                    Transform fore = null;
                    foreach (Transform c in b)
                        if (c.name.ToLowerInvariant().Contains("arm")) { fore = c; break; }
                    if (fore == null) continue;
                    _limb[k] = b; found++;
                    // The upper arm's arm-named child fills the forearm slot two places on (6 or
                    // 7).
                    if (_limb[k + 2] == null) { _limb[k + 2] = fore; found++; }
                }
            }

            // When not even that finds the arms, say which bones the suit actually has.
            if (wear != null && (_limb[4] == null || _limb[6] == null))
            {
                System.Text.StringBuilder have = new System.Text.StringBuilder();
                foreach (Transform b in wear.bones) if (b != null) have.Append(b.name + " ");
                Plugin.Log.LogInfo("Choir: arm bones not found; the suit's bones are: " + have);
            }

            // Record the rest pose once, so it can be put back exactly.
            StringBuilder limbNames = new StringBuilder();
            for (int k = 0; k < _limb.Length; k++)
                if (_limb[k] != null) { _limbRest[k] = _limb[k].localRotation; limbNames.Append(_limb[k].name + " "); }
            Plugin.Log.LogInfo("Choir: limb bones (" + found + "/8) from '" + (wear != null ? wear.name : "none") + "': " + limbNames);
            // Keep the suit's mesh updating even when Unity thinks it is off screen.
            if (wear != null) wear.updateWhenOffscreen = true;
        }

        /// <summary>
        /// Swings the legs and arms in a shambling walk that follows the body's ground speed.
        /// </summary>
        private void WalkLegs()
        {
            if (_limb == null) FindLimbs();
            // Without both thighs nothing is driven; the suit is left to its own animator.
            if (_limb[0] == null || _limb[2] == null) return; // no limbs to drive; the body animates itself

            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            float moving = _speedSeen;
            // Eases in and out, so the legs do not switch on and off.
            _walkAmt = Mathf.MoveTowards(_walkAmt, Mathf.Clamp01((moving - 0.25f) / 2.2f), dt * 4f);
            // Bones nobody else has moved since the last frame are put back to rest before the swing is added.
            for (int k = 0; k < _limb.Length; k++)
            {
                if (_limb[k] == null) continue;
                // A bone that still holds the rotation this method left on it last frame has not
                // been moved by the animator since, so it goes back to rest before the swing is
                // added; without this the swing would pile up frame after frame. A bone the
                // animator did move keeps that pose, and the swing is added on top. The tolerance
                // is half a degree.
                bool untouched = _limbSetValid && Quaternion.Angle(_limb[k].localRotation, _limbSet[k]) < 0.5f;
                // On the first frame there is no recorded pose yet, so every found bone starts
                // from rest.
                if (untouched || !_limbSetValid) _limb[k].localRotation = _limbRest[k];
            }
            if (_walkMode == 0 && moving > 0.4f)
            {
                _walkMode = 2;
                LogWalk("its own leg swing on top of the suit's animation");
            }

            if (_walkAmt > 0.001f)
            {
                // Faster at a real chase.
                bool hunting = moving > 5.2f;
                float w = _walkAmt;
                // The phase advances 7.2 rad/s at a 3.6 m/s walk and 10.5 rad/s at a 6 m/s chase.
                // It is scaled by speed within 0.6 to 1.6 of those figures.
                _gait += dt * (hunting ? 10.5f : 7.2f) * Mathf.Clamp(moving / (hunting ? 6f : 3.6f), 0.6f, 1.6f);
                float swing = (hunting ? 40f : 30f) * w;      // thigh away from the pelvis
                float kneeBend = (hunting ? 70f : 48f) * w;   // shin lifting behind
                float armAngle = (hunting ? 32f : 20f) * w;   // arms swinging against the legs

                // Both legs swing about the suit's own side-to-side axis.
                Vector3 pitchAxis = _disguise.right;
                for (int side = 0; side < 2; side++)
                {
                    // Offsetting the right leg by π keeps the two legs in opposite phase.
                    float p = _gait + side * Mathf.PI; // opposite legs
                    float s = Mathf.Sin(p);
                    Transform thigh = _limb[side * 2], shin = _limb[side * 2 + 1];
                    // Multiplying by the world rotation swings the thigh about the suit's sideways
                    // axis, whatever the bone's own local axes are.
                    thigh.rotation = Quaternion.AngleAxis(-s * swing, pitchAxis) * thigh.rotation;
                    // The shin bends backwards, so only the back-going half of the swing lifts it.
                    if (shin != null) shin.rotation = Quaternion.AngleAxis(Mathf.Max(0f, Mathf.Sin(p - 1.2f)) * kneeBend + 5f * w, pitchAxis) * shin.rotation;
                    // An arm swings the opposite way to the leg on the same side.
                    _armSwing[side] = s * armAngle;
                    _armBend = (hunting ? 70f : 22f) * w + 10f * (1f - w);
                }
            }
            // Standing still, the arms hang by its sides.
            if (_walkAmt <= 0.001f) { _armSwing[0] = _armSwing[1] = 0f; _armBend = 10f; }
            for (int k = 0; k < 2; k++) AimArm(_limb[4 + k], _limb[6 + k], k, _armSwing[k], _armBend);
            // Recorded after the arms are aimed, so the next frame's check compares against the
            // pose actually left on the bones.
            for (int k = 0; k < _limb.Length; k++) if (_limb[k] != null) _limbSet[k] = _limb[k].localRotation;
            _limbSetValid = true;
            // Logged at most every 6 s, and only while it moves.
            if (Time.time >= _nextAnimLog && moving > 0.4f)
            {
                _nextAnimLog = Time.time + 6f;
                string meshes = "";
                foreach (SkinnedMeshRenderer smr in _disguise.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    meshes += smr.name + (smr.isVisible ? "(seen) " : "(unseen) ");
                Plugin.Log.LogInfo("Choir legs: speed " + moving.ToString("0.0") + " m/s, stride " + (_walkAmt * 100f).ToString("0") + "%, thigh swing now " + Quaternion.Angle(_limb[0].localRotation, _limbRest[0]).ToString("0") + " deg; meshes " + meshes);
            }
        }

        /// <summary>
        /// Points an arm down, swung forward by the given angle, and bends the forearm. At zero swing the
        /// arm hangs straight down, a little away from the body.
        /// </summary>
        private void AimArm(Transform up, Transform fore, int side, float swing, float bend)
        {
            if (up == null) return;
            Vector3 axis = _disguise.right;
            Vector3 down = -_disguise.up;
            // Side 0 is the left arm, which hangs out along the suit's left.
            Vector3 outward = side == 0 ? -axis : axis;
            // The 0.14 sideways offset holds a hanging arm about 8° out from the body.
            Vector3 dir = (down + outward * 0.14f).normalized;
            Vector3 desired = Quaternion.AngleAxis(-swing, axis) * dir;
            Point(up, fore, desired);

            // A bend in the forearm.
            if (fore != null)
            {
                Transform hand = fore.childCount > 0 ? fore.GetChild(0) : null;
                Vector3 forearm = fore.position - up.position;
                // The elbow bend is measured from the forearm's current direction. It falls back
                // to the upper arm's aim when the bones sit on top of each other.
                Vector3 elbow = Quaternion.AngleAxis(-bend, axis) * (forearm.sqrMagnitude > 1e-06f ? forearm.normalized : desired);
                Point(fore, hand, elbow);
            }
        }

        /// <summary>Turns a bone so that its child lands wherever the given direction points.</summary>
        private static void Point(Transform bone, Transform child, Vector3 dir)
        {
            // A bone without a child is taken to point along its own local up.
            Vector3 from = child != null ? child.position - bone.position : bone.rotation * Vector3.up;
            // Near-zero vectors give no usable rotation, so the bone is left as it is.
            if (from.sqrMagnitude < 1e-08f || dir.sqrMagnitude < 1e-08f) return;
            bone.rotation = Quaternion.FromToRotation(from.normalized, dir.normalized) * bone.rotation;
        }

        private void LogWalk(string how)
        {
            string anim = "";
            try
            {
                if (_dAnim != null)
                    anim = " [animator enabled=" + _dAnim.isActiveAndEnabled + " init=" + _dAnim.isInitialized + " bound=" + _dAnim.hasBoundPlayables + " controller=" + (_dAnim.runtimeAnimatorController != null ? _dAnim.runtimeAnimatorController.name : "none") + " avatar=" + (_dAnim.avatar != null ? _dAnim.avatar.name + (_dAnim.avatar.isValid ? "" : " (invalid)") : "none") + "]";
            }
            catch { }
            Plugin.Log.LogInfo("Choir: walking with " + how + "." + anim);
        }

        private void LateUpdate()
        {
            // This only runs in disguise; the true form is posed by Animate alone.
            if (_disguise == null || _neck == null) return;
            WalkLegs();
            // The heads bloom out while it is awake to you and stay out for a few seconds after.
            bool live = State == StNotice || State == StChase || State == StStunned;
            if (live) _revealedAt = Time.time;
            // It stays revealed for 6 s after it stops noticing, chasing or being stunned.
            float revealing = live || Time.time - _revealedAt < 6f ? 1f : 0f;
            // The heads take 3.2 s to bloom out fully and 3.5 s to fold back.
            _grow = Mathf.MoveTowards(_grow, revealing, Time.deltaTime / (revealing > _grow ? 3.2f : 3.5f));
            float u = _grow;
            // The suit's own head is shrunk away once the bloom has begun.
            if (_headBone != null) _headBone.localScale = Vector3.one * (u > 0.001f ? 0.001f : 1f);
            // The neck follows the suit's head joint every frame.
            Vector3 joint = _headBone != null ? _headBone.parent.position + _disguise.up * 0.08f : _disguise.position + _disguise.up * 1.45f;
            _neck.position = joint;
            Quaternion lurch = State == StStunned ? Quaternion.Euler(35f, 0f, 0f) : Quaternion.identity;
            _neck.rotation = _disguise.rotation * _neckRel * lurch;
            _neck.localScale = Vector3.one;

            if (_bloom != null) _bloom.Apply(u, Time.time);
            else _neck.localScale = Vector3.one * Mathf.Max(0.001f, u);

            if (_scan != null)
            {
                // The scan shows the Choir rather than the crew member once the bloom is past 30%.
                bool masked = u > 0.3f;
                _scan.headerText = masked ? "???" : _disguiseName;
                _scan.subText = masked ? "Silence its heads." : "";
                _scan.nodeType = masked ? 1 : 0;
                _scan.maxRange = masked ? 30 : 80;
            }

            // The suit's own AI never runs on this copy, so its animator parameters are fed from here.
            if (_dAnim != null)
            {
                float dtA = Mathf.Max(Time.deltaTime, 0.0001f);
                Vector3 mv = _disguise.position - _animLast;
                _animLast = _disguise.position;
                // The movement is clamped to 1 m, and halving the speed means the animator reads 1
                // at a true 2 m/s. For example, walking at 3.6 m/s gives 1.8, which clamps to 1.
                Vector3 localVel = _disguise.InverseTransformDirection(Vector3.ClampMagnitude(mv, 1f) / (dtA * 2f));
                _velX = Mathf.Lerp(_velX, localVel.x, dtA * 10f);
                _velZ = Mathf.Lerp(_velZ, localVel.z, dtA * 10f);
                try
                {
                    // At 60 fps the threshold is about 1.3 mm per frame, roughly 0.08 m/s.
                    _dAnim.SetBool("IsMoving", mv.sqrMagnitude > 0.0001f * dtA);
                    _dAnim.SetFloat("VelocityX", Mathf.Clamp(_velX, -1f, 1f));
                    _dAnim.SetFloat("VelocityZ", Mathf.Clamp(_velZ, -1f, 1f));
                    // The 5.2 m/s running threshold is the same one WalkLegs uses for its faster
                    // chase stride.
                    _dAnim.SetBool("Running", _speedSeen > 5.2f);
                    _dAnim.SetBool("Crouching", false);
                    _dAnim.SetBool("HandsOut", State == StChase && u > 0.9f);
                    _dAnim.SetBool("Stunned", State == StStunned);
                }
                catch { }
            }
        }

        private static void Setup3D(AudioSource a, float min, float max)
        {
            // Doppler is off, and the volume falls off linearly from the min to the max distance.
            a.playOnAwake = false; a.spatialBlend = 1f; a.dopplerLevel = 0f;
            a.rolloffMode = AudioRolloffMode.Linear; a.minDistance = min; a.maxDistance = max;
            try
            {
                // New sources use the same mixer group as the game's own temporary audio when one
                // is found.
                AudioMixerGroup g = SoundManager.Instance != null && SoundManager.Instance.tempAudio1 != null ? SoundManager.Instance.tempAudio1.outputAudioMixerGroup : null;
                if (g != null) a.outputAudioMixerGroup = g;
            }
            catch { }
        }

        private static PlayerControllerB Player(int i)
        {
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && i >= 0 && i < sor.allPlayerScripts.Length ? sor.allPlayerScripts[i] : null;
        }

        // ------------------------------------------------------------------
        // Runtime
        // ------------------------------------------------------------------
        private void Update()
        {
            if (IsServer) Think();
            Animate();
            Sing();
            VictimEffects();
            // A radius of 0 outside the chase and notice states releases the lights.
            Lights.Flicker(this, (State == StChase || State == StNotice) ? BurstRange : 0f, Level);
        }

        /// <summary>
        /// The lights near a hunting Choir flicker harder as its level rises. Only one Choir drives them at a
        /// time, and each light is put back the way it was when it leaves the radius.
        /// </summary>
        private static class Lights
        {
            private static readonly Dictionary<Light, bool> Held = new Dictionary<Light, bool>();
            private static Choir _owner;
            private static float _next;

            internal static void Flicker(Choir c, float radius, float level)
            {
                if (radius <= 0f)
                {
                    if (_owner == c) Restore(c);
                    return;
                }
                // A second hunting Choir leaves the lights alone until the first one releases
                // them.
                if (_owner != null && _owner != c) return;
                _owner = c;
                if (Time.time < _next) return;
                _next = Time.time + 0.06f;
                RoundManager r = RoundManager.Instance;
                if (r == null || r.allPoweredLights == null) return;
                foreach (Light l in r.allPoweredLights)
                {
                    if (l == null) continue;
                    float d = Vector3.Distance(l.transform.position, c.transform.position);
                    bool near = d < radius;
                    bool known = Held.ContainsKey(l);
                    if (!near)
                    {
                        // A light that leaves the radius gets back its original on/off state and
                        // is forgotten.
                        if (known) { l.enabled = Held[l]; Held.Remove(l); }
                        continue;
                    }
                    if (!known) Held[l] = l.enabled;
                    // A light that was already off when it came into range stays off.
                    if (!Held[l]) continue;
                    // This is the chance each check that a light goes dark. At level 0 it is 0.08
                    // × 1.3 ≈ 10% right beside the Choir. At level 1 it is 0.5 × 1.3 = 65% beside
                    // it, falling to 0.5 × 0.3 = 15% at the edge of the radius.
                    l.enabled = UnityEngine.Random.value > Mathf.Lerp(0.08f, 0.5f, level) * (1f - d / radius + 0.3f);
                }
            }

            internal static void Restore(Choir c)
            {
                // Only the Choir that holds the lights can give them back.
                if (_owner != c) return;
                foreach (KeyValuePair<Light, bool> kv in Held)
                    if (kv.Key != null) kv.Key.enabled = kv.Value;
                Held.Clear();
                _owner = null;
            }
        }

        /// <summary>
        /// Cross-fades the six voices along the rising level, quieter for each silenced head, and silent for a
        /// while after a burst.
        /// </summary>
        private void Sing()
        {
            if (_loops == null) return;
            int alive = 3 - Count(Silenced);
            // Master volume is clamped to 0 to 2 and the Choir's own volume to 0 to 1.
            float userVol = Mathf.Clamp(Plugin.Volume.Value, 0f, 2f) * Mathf.Clamp01(Plugin.ChoirVolume.Value);
            // It is silent while noticing or stunned, and at 0.3 while resting.
            float baseMul = State == StNotice ? 0f
                          : State == StStunned ? 0f
                          : State == StRest ? 0.3f
                          : State == StChase ? 1.0f
                          : _disguise != null ? 0.32f : 0.55f;
            // A silenced head ducks the voices for a beat.
            if (Time.time < _duckUntil) baseMul *= 0.25f;
            if (_disguise != null)
            {
                // In disguise it is only heard when the local player, or whoever they spectate, is near.
                if (State == StWander || State == StRest)
                {
                    PlayerControllerB p = Peddler.Local;
                    float d = p != null ? Vector3.Distance(p.transform.position, transform.position) : 999f;
                    if (p != null && p.isPlayerDead && p.spectatedPlayerScript != null)
                        d = Vector3.Distance(p.spectatedPlayerScript.transform.position, transform.position);
                    // While it wanders or rests in disguise, the song is full within 14 m of the
                    // listener, half at 18 m and silent beyond 22 m.
                    baseMul *= Mathf.Clamp01((22f - d) / 8f);
                }
            }
            baseMul *= alive / 3f;
            // After a burst the song stays silent for a while, then fades back in.
            float t = Time.time - _songEndedAt;
            bool quiet = t < SongSilence;
            if (quiet)
            {
                _shown = 0f;
                for (int i = 0; i < _loops.Length; i++) _loops[i].volume = 0f;
                return;
            }
            // After a burst there are 10 s of silence, then the song fades back in over 6 s,
            // reaching full at 16 s.
            float ramp = Mathf.Clamp01((t - SongSilence) / 6f);

            // This eases at 0.6 per second, so the song needs about 1.7 s to climb from the lowest
            // note to the highest.
            _shown = Mathf.MoveTowards(_shown, Level, Time.deltaTime * 0.6f);
            // The six notes are cross-faded in a triangle. For example, _shown = 0.5 gives idx
            // 2.5, so notes 2 and 3 each play at weight 0.5 and the rest are silent.
            float idx = _shown * 5f; // 0..5 across the six notes
            for (int i = 0; i < 6; i++)
            {
                float w = Mathf.Clamp01(1f - Mathf.Abs(idx - i));
                AudioSource a = _loops[i];
                // Each voice moves toward its target volume at 3 per second. The target is louder
                // as the level rises, from ×0.75 to ×1.1.
                a.volume = Mathf.MoveTowards(a.volume, w * baseMul * userVol * (0.75f + 0.35f * _shown) * ramp, Time.deltaTime * 3f);
                a.pitch = 1f + _shown * 0.06f;
            }
        }

        // ------------------------------------------------------------------
        // Acting
        // ------------------------------------------------------------------
        /// <summary>A limp head: snapped back and to one side with a damped ring, then swaying slightly.</summary>
        private Quaternion SnappedNeck(int i, float t)
        {
            float since = t - _snapAt[i];
            float side = _snapSide[i];
            // The ring decays to about 5% in half a second and swings about four times a second.
            float ring = Mathf.Exp(-since * 6f) * Mathf.Cos(since * 26f);
            float roll = side * (98f + 22f * ring);        // the head itself swung away
            float tilt = 28f + 10f * ring;                  // nodding forward or back
            float yaw = side * (30f + 8f * ring);           // and turned away
            // After 0.6 s the limp head keeps a slow sway of a few degrees.
            float settle = since > 0.6f ? Mathf.Sin(t * 1.9f + i * 2f) * 4f : 0f;
            return _headRest[i]
                * Quaternion.Euler(tilt + settle * 0.5f, yaw, roll + settle);
        }

        private void Animate()
        {
            if (_model == null) return;
            // Ground speed, measured from how far the body moved.
            Vector3 moved = transform.position - _lastPos;
            moved.y = 0f;
            _lastPos = transform.position;
            if (Time.deltaTime > 0f) _speedSeen = Mathf.Lerp(_speedSeen, moved.magnitude / Time.deltaTime, Time.deltaTime * 6f);
            float t = Time.time;
            float dt = Time.deltaTime;
            bool struck = State == StStunned;
            bool singing = State == StChase || State == StNotice;
            // The chorus comes together over a few seconds rather than snapping on.
            _sync = Mathf.MoveTowards(_sync, singing ? Mathf.Clamp01(_shown * 1.25f) : 0f, dt / 4f);

            if (_torso != null)
                _torso.localRotation = Quaternion.Slerp(_torso.localRotation, _torsoRest * Quaternion.Euler(struck ? 24f : Mathf.Sin(t * 0.8f) * 0.6f, 0f, 0f), dt * 3f);
            // In disguise the neck is placed in LateUpdate instead.
            if (_neck != null && _disguise == null)
                _neck.localRotation = Quaternion.Slerp(_neck.localRotation, _neckRest * Quaternion.Euler(struck ? 35f : 0f, 0f, 0f), dt * 3f);

            // While singing the figure turns to its victim; otherwise it eases back to level.
            Transform frame = _disguise != null ? _disguise : _model;
            if (singing) FaceLocally();
            else frame.localRotation = Quaternion.Slerp(frame.localRotation, Quaternion.identity, dt * 3f);

            PlayerControllerB victim = Player(Target);
            float sway = Mathf.Sin(t * 0.55f) * 7f;
            float turn = Mathf.Sin(t * 0.37f) * 5f;

            for (int i = 0; i < 3; i++)
            {
                Transform head = _heads[i];
                if (head == null) continue;
                bool muted = (Silenced & (1 << i)) != 0;
                float phase = i * 2.1f + 0.7f;
                float roll = Mathf.Lerp(sway, Mathf.Sin(t * (0.35f + i * 0.13f) + phase) * (10f + 20f * _shown), _sync);
                float side = Mathf.Lerp(0f, Mathf.Sin(t * (0.27f + i * 0.09f) + phase * 1.7f) * 12f * _shown, _sync);
                Quaternion wander = _headRest[i] * Quaternion.Euler(side, turn, roll);
                Quaternion target = wander;
                bool neckOff = muted || struck;

                // The neck snapping also turns the face off to one side.
                if (neckOff && !_wasLimp[i]) { _snapAt[i] = t; _snapSide[i] = i == 1 ? 1f : (i == 2 ? -1f : (UnityEngine.Random.value < 0.5f ? -1f : 1f)); }
                _wasLimp[i] = neckOff;

                if (neckOff) target = SnappedNeck(i, t);
                else if (singing && victim != null && head.parent != null)
                {
                    Vector3 toTarget = victim.gameplayCamera.transform.position - head.position;
                    if (toTarget.sqrMagnitude > 0.01f)
                    {
                        Quaternion look = Quaternion.Inverse(head.parent.rotation) * Quaternion.LookRotation(toTarget.normalized, head.parent.up);
                        target = look * Quaternion.Euler(side, 0f, roll);
                    }
                }

                float speed = State == StNotice ? dt * 2.2f : dt * 3f;
                // A limp head takes the snapped pose directly, since SnappedNeck already animates
                // the ring.
                if (neckOff) _hRot[i] = target;
                else _hRot[i] = Quaternion.Slerp(_hRot[i], target, Mathf.Clamp01(speed));
                if (_bloom != null) _bloom.HeadRot[i] = _hRot[i];
                // With both a bloom and a disguise, the bloom poses the heads and mouths itself.
                if (_bloom == null || _disguise == null) head.localRotation = _hRot[i];

                // The mouths open and close with the song, and barely at all when silenced.
                float phr = i * 1.4f * _sync;
                float a = 0.5f + 0.5f * Mathf.Sin(t * 6.8f + phr) * Mathf.Abs(Mathf.Sin(t * 1.7f + phr * 0.6f));
                float mass = 0.75f + 0.25f * Mathf.Sin(t * 0.8f + phr * 0.3f);
                // A silenced or stunned mouth barely opens, at 0.15; a noticing one at 0.2.
                float open = muted || struck ? 0.15f : State == StNotice ? 0.2f : (0.45f + 0.45f * _shown + 0.6f * a) * mass;
                _mScale[i] = Vector3.Lerp(_mScale[i], new Vector3(_mouthRest[i].x * (0.82f + open * 0.25f), _mouthRest[i].y * open * 1.1f, _mouthRest[i].z), dt * 14f);
                if (_bloom != null) _bloom.MouthScale[i] = _mScale[i];
                if (_mouths[i] != null)
                {
                    if (_bloom == null || _disguise == null) { _mouths[i].localScale = _mScale[i]; if (_bloom != null) _bloom.StretchLip(i); }
                }
                if (_jaws[i] != null) _jaws[i].localRotation = _jawRest[i] * Quaternion.Euler(open * 6f, 0f, 0f);
            }
        }

        /// <summary>
        /// Turns the visible figure towards the victim on every client.
        /// </summary>
        private void FaceLocally()
        {
            PlayerControllerB p = Player(Target);
            if (p == null || _model == null) return;
            Vector3 d = p.transform.position - transform.position;
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f) return;
            Transform frame = _disguise != null ? _disguise : _model;
            // The turn is worked out relative to the body, because the frame is a child of it.
            Quaternion want = Quaternion.Inverse(transform.rotation) * Quaternion.LookRotation(d);
            frame.localRotation = Quaternion.Slerp(frame.localRotation, want, Time.deltaTime * 6f);
        }

        private void VictimEffects()
        {
            PlayerControllerB local = Peddler.Local;
            // Only the chased player's own client feels the fear and the shake.
            if (local == null || local.isPlayerDead || State != StChase || Player(Target) != local) return;
            try { local.JumpToFearLevel(Mathf.Lerp(0.4f, 1f, Level), true); } catch { }
            if (Level > 0.45f && Time.time >= _nextShake && HUDManager.Instance != null)
            {
                // For example, at level 0.45 the camera shakes about every 1.04 s, and at level 1
                // every 0.35 s.
                _nextShake = Time.time + Mathf.Lerp(1.6f, 0.35f, Level);
                try { HUDManager.Instance.ShakeCamera(Level > 0.8f ? ScreenShakeType.Big : ScreenShakeType.Small); } catch { }
            }
        }

        private void Think()
        {
            if (_agent == null || !_agent.isOnNavMesh) return;
            float t = Time.time;
            float dt = Time.deltaTime;

            // A muted head stays muted for a while, but not for good.
            for (int i = 0; i < 3; i++)
                if ((Silenced & (1 << i)) != 0 && t >= _silencedUntil[i] && State != StStunned) Silenced &= ~(1 << i);

            switch (State)
            {
                case StWander:
                    // With the level full, it drains in 12 s normally, or in 3 s while calmed.
                    Level = Mathf.MoveTowards(Level, 0f, dt / (t < _calmUntil ? 3f : 12f));
                    _agent.speed = 3.6f;
                    if (t >= _nextScan)
                    {
                        _nextScan = t + 0.25f;
                        // Its wandering sight is 13 m when in disguise or when disguise is
                        // configured, and 26 m otherwise.
                        int sight = Spot((_disguise != null || Plugin.ChoirDisguise.Value) ? 13f : 26f);
                        // The break leaves the switch, so a Choir that has just noticed someone
                        // does not also pick a new path.
                        if (sight >= 0) { Notice(sight); break; }
                    }
                    // A new wander goal is picked when the timer runs out or when it has all but
                    // arrived.
                    if (t >= _nextRepath || (!_agent.pathPending && _agent.remainingDistance < 0.6f))
                    {
                        _nextRepath = t + UnityEngine.Random.Range(8f, 16f);
                        // Outside, it walks to the ship until it has once lost a target or
                        // recovered from a stun; after that it roams the nodes.
                        if (Outside && !_roaming && GoToShip()) break;
                        GameObject[] nodes = Peddler.Nodes(Outside);
                        if (nodes.Length > 0)
                        {
                            for (int tries = 0; tries < 8; tries++)
                            {
                                GameObject pick = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                                if (pick == null) continue;
                                float d = Vector3.Distance(pick.transform.position, transform.position);
                                // A goal has to be 8 m to 50 m away inside, or 8 m to 120 m away
                                // outside. After 8 misses it keeps its current path.
                                if (d < 8f || d > (Outside ? 120f : 50f)) continue;
                                _agent.SetDestination(pick.transform.position);
                                break;
                            }
                        }
                    }
                    break;

                case StNotice:
                    _agent.isStopped = true;
                    FaceTarget();
                    if (t >= _noticeUntil)
                    {
                        State = StChase;
                        _agent.isStopped = false;
                        _seenAt = t;
                        Sync(true);
                    }
                    break;

                case StChase:
                {
                    PlayerControllerB p = Player(Target);
                    if (!Valid(p)) { LoseTarget(); break; }

                    Vector3 at = p.transform.position;
                    // The chase speed follows how fast the player is moving, ignoring teleport-like jumps.
                    if (dt > 0f)
                    {
                        Vector3 step = at - _targetLast;
                        step.y = 0f;
                        float seenSpeed = step.magnitude / dt;
                        // Jumps faster than 9 m/s are ignored. For example, a 0.5 m step in one 60
                        // fps frame reads as 30 m/s and is dropped.
                        if (seenSpeed < 9f) _targetSpeed = Mathf.Lerp(_targetSpeed, seenSpeed, dt * 5f);
                    }
                    _targetLast = at;
                    // Every silenced head slows it down.
                    float slow = Mathf.Clamp01(1f - Count(Silenced & Hurtable) * Mathf.Clamp(Plugin.ChoirSlowPerHead.Value, 0f, 30f) / 100f);
                    // The speed follows the target's pace, but never drops below the configured
                    // minimum before slowing, and stays within 0.5 to 7 m/s.
                    _agent.speed = Mathf.Clamp(Mathf.Max(_targetSpeed, Plugin.ChoirMinSpeed.Value) * slow, 0.5f, 7f);
                    if (t >= _nextRepath) { _nextRepath = t + 0.2f; _agent.SetDestination(at); }

                    bool seen = CanSee(p, 60f);
                    if (seen) _seenAt = t;

                    // The lose time is never shorter than 1 s.
                    if (t - _seenAt > Mathf.Max(1f, Plugin.ChoirLoseSeconds.Value)) { LoseTarget(); break; }

                    int n = 3 - Count(Silenced);
                    float dist = Vector3.Distance(transform.position, at);

                    // Out of reach for a few seconds, the body gives up the chase.
                    if (dist > FarLose)
                    {
                        // -1 means the target is not currently out of reach; the timer starts the
                        // first frame it is.
                        if (_farSince < 0f) _farSince = t;
                        if (t - _farSince > 3f) { LoseTarget(); break; }
                    }
                    else _farSince = -1f;

                    // The level builds only within range, faster up close and for each singing head.
                    float near = 1f - Mathf.InverseLerp(10f, 24f, dist);
                    if (near <= 0f)
                    {
                        Level = Mathf.MoveTowards(Level, 0f, dt / 10f);
                    }
                    else
                    {
                        // The configured seconds-to-kill is floored at 5. For example, with 20 s
                        // set, a target in full view within 10 m of all three heads fills the
                        // level in 20 s. With two heads singing at 17 m it takes 0.05 × 2/3 × 0.5
                        // ≈ 0.0167 per second, about 60 s.
                        float rate = 1f / Mathf.Max(5f, Plugin.ChoirSecondsToKill.Value);
                        rate *= n / 3f * near;
                        if (!seen) rate *= 0.35f;   // still listening for you over a wall, just slowly
                        // Under 2.2 m the rate triples, so the 20 s case above becomes about 7 s.
                        if (dist < 2.2f) rate *= 3f; // up close is as bad as it gets
                        Level = Mathf.Clamp01(Level + rate * dt);
                        // The burst needs a full level and the target within 14 m.
                        if (Level >= 1f && dist <= BurstRange) Burst(Target);
                        else if (Level >= 1f) Level = 0.995f;
                    }
                    break;
                }

                case StStunned:
                    _agent.isStopped = true;
                    Level = Mathf.MoveTowards(Level, 0f, dt / 4f);
                    if (t >= _stateUntil)
                    {
                        // The stun ends with every head singing again and the target dropped.
                        Silenced = 0;
                        for (int i = 0; i < 3; i++) _silencedUntil[i] = 0f;
                        _agent.isStopped = false;
                        State = StRest;
                        _stateUntil = t + 6f;
                        Target = -1;
                        _roaming = true;
                        Sync(true);
                    }
                    break;

                case StRest:
                    _agent.speed = 3.2f;
                    Level = Mathf.MoveTowards(Level, 0f, dt / 6f);
                    if (t >= _stateUntil) { State = StWander; Sync(true); }
                    break;
            }

            // A state update goes out at least every 0.2 s even when nothing forces one.
            if (t >= _nextSync) Sync(false);
        }

        /// <summary>
        /// Blowing the Pitch Pipe: every Choir that is hunting, or close enough to hear it, is calmed. On the
        /// same side of the factory door as its target it hears the pipe from twice as far.
        /// </summary>
        internal static int CalmAround(Vector3 at, float radius, float seconds, PlayerControllerB blower)
        {
            int calmed = 0;
            float nearest = float.MaxValue;
            // The loop runs over a copy of the list.
            foreach (Choir c in All.ToArray())
            {
                if (c == null || c.gameObject == null) continue;
                float d = Vector3.Distance(c.transform.position, at);
                nearest = Mathf.Min(nearest, d);
                bool noticed = c.State == StChase || c.State == StNotice || c.State == StStunned;
                PlayerControllerB victim = Player(c.Target);
                // When either the blower or the target is unknown, both count as the same side.
                bool sameSide = blower == null || victim == null ? true : blower.isInsideFactory == victim.isInsideFactory;
                // For example, with a 10 m radius, a Choir within 10 m always hears the pipe. One
                // up to 20 m away hears it only when the blower and its target are on the same
                // side of the door.
                bool inReach = d <= radius || (sameSide && d <= radius * 2f);
                Plugin.Log.LogInfo("Pitch Pipe: a Choir " + Mathf.RoundToInt(d) + " m away, state " + c.State + (noticed || inReach ? " - it hears it." : " - too far to hear."));
                // A Choir that has noticed someone is calmed at any distance.
                // A stunned Choir hears it but ignores it, so it isn't counted.
                if ((noticed || inReach) && c.State != StStunned) { c.Calm(seconds); calmed++; }
            }
            Plugin.Log.LogInfo("Pitch Pipe blown: " + calmed + " of " + All.Count + " Choir(s) calmed.");
            LastPipeNote = calmed > 0 ? "The true note rings out. The Choir falls quiet."
                : nearest < float.MaxValue ? "No Choir is close enough to hear it (nearest " + Mathf.RoundToInt(nearest) + " m)."
                : "No Choir is here to hear it.";
            return calmed;
        }

        internal void Calm(float seconds)
        {
            // A stunned Choir ignores the pipe and recovers on its own timer.
            if (State == StStunned) return;
            _calmUntil = Time.time + seconds;
            Target = -1;
            State = StWander;
            Silenced = 0;
            if (_agent != null && _agent.isOnNavMesh) { _agent.isStopped = false; }
            _nextRepath = 0f;
            // It does not look for players again until the calm has run out.
            _nextScan = _calmUntil;
            Plugin.Log.LogInfo("The Choir heard the true note and calmed down for " + Mathf.RoundToInt(seconds) + " s.");
            Sync(true);
        }

        /// <summary>
        /// Heads back toward the ship along a path to a walkable spot near it; from far off it keeps to that
        /// path for a while.
        /// </summary>
        private bool GoToShip()
        {
            StartOfRound sor = StartOfRound.Instance;
            Transform elevator = sor != null ? sor.elevatorTransform : null;
            if (elevator == null) return false;

            float distance = Vector3.Distance(transform.position, elevator.position);
            // From more than 14 m away it aims within 4 m of the ship; closer in it scatters up to
            // 9 m. Each try is snapped to the nav mesh within 8 m.
            float reach = distance > 14f ? 4f : 9f;

            for (int tries = 0; tries < 6; tries++)
            {
                Vector2 jitter = UnityEngine.Random.insideUnitCircle * reach;
                NavMeshHit sample;
                if (!NavMesh.SamplePosition(elevator.position + new Vector3(jitter.x, 0f, jitter.y), out sample, 8f, NavMesh.AllAreas)) continue;

                NavMeshPath path = new NavMeshPath();
                if (!_agent.CalculatePath(sample.position, path) || path.status == NavMeshPathStatus.PathInvalid) continue;

                _agent.SetPath(path);
                // From far off it keeps this path for 20 s instead of repathing after 8 to 16 s.
                if (distance > 14f) _nextRepath = Time.time + 20f;
                return true;
            }
            return false;
        }

        private void Notice(int target)
        {
            Target = target;
            State = StNotice;
            // It stands and stares for 1.7 s before the chase starts.
            _noticeUntil = Time.time + 1.7f;
            PlayerControllerB p = Player(target);
            // Clearing the speed tracking here keeps the first chase frame from reading the whole
            // distance since the last chase as one step.
            if (p != null) { _targetLast = p.transform.position; _targetSpeed = 0f; }
            Sync(true);
        }

        private void LoseTarget()
        {
            Target = -1;
            State = StWander;
            _agent.isStopped = false;
            _nextRepath = 0f;
            _roaming = true; // it lingers where it lost you
            _farSince = -1f;
            // It waits 4 s before looking for anyone again.
            _nextScan = Time.time + 4f;
            Sync(true);
        }

        private void FaceTarget()
        {
            PlayerControllerB p = Player(Target);
            if (p == null) return;
            Vector3 d = p.transform.position - transform.position;
            d.y = 0;
            if (d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d), Time.deltaTime * 10f);
        }

        /// <summary>
        /// A target stays valid while it is alive, controlled and on the same side of the factory door.
        /// </summary>
        private bool Valid(PlayerControllerB p)
        {
            // Being on the same side means the player's inside flag differs from the Choir's
            // Outside flag.
            return p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory != Outside;
        }

        /// <summary>
        /// Anything above y = -100 counts as outside and anything at or below counts as inside the
        /// factory. Valid, Spot and the spawn log all rely on this one threshold.
        /// </summary>
        internal bool Outside { get { return transform.position.y > -100f; } }

        /// <summary>Only the three heads can be silenced.</summary>
        internal static bool CanHurt(int head)
        {
            return head >= 0 && head <= 2;
        }

        /// <summary>Where a gaze line starts from: the first head.</summary>
        private Vector3 Eyes
        {
            get
            {
                Transform h = _heads[0];
                return h != null ? h.position : transform.position + Vector3.up * 2.6f;
            }
        }

        private bool CanSee(PlayerControllerB p, float range)
        {
            Vector3 from = Eyes;
            Vector3 to = p.gameplayCamera.transform.position;
            if (Vector3.Distance(from, to) > range) return false;
            return !Physics.Linecast(from, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Picks the closest player on its side of the door that it can see, or -1.
        /// Up close, being there is enough.
        /// </summary>
        private int Spot(float range)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return -1;
            int best = -1;
            // Starting at the range means only players within it are considered, and each closer
            // one replaces the last.
            float bestDist = range;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                if (p.isInsideFactory == Outside) continue;               // it cannot be reached through a door

                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d > bestDist) continue;

                // Within 4 m it notices a player even through a wall.
                if (d > 4f && !CanSee(p, range)) continue;

                bestDist = d;
                best = i;
            }
            return best;
        }

        /// <summary>
        /// Silences one head for a while. A calm Choir that is hit stops being calm and looks for whoever
        /// is near.
        /// </summary>
        internal void HitHead(int head)
        {
            if (!IsServer || State == StStunned) return;
            // Index -1 is a body hit. It silences nothing but can still wake the Choir below.
            if (head < -1 || head > 2) return;

            if (UnityEngine.Time.time < _calmUntil)
            {
                // A hit during the calm ends it at once, but only while it wanders or rests.
                if (State == StWander || State == StRest) _calmUntil = 0f;
            }

            if (head >= 0)
            {
                Silenced |= 1 << head;
                // A silence never lasts less than 2 s, whatever is configured.
                _silencedUntil[head] = UnityEngine.Time.time + Mathf.Max(2f, Plugin.ChoirSilenceSeconds.Value);
                Level = Mathf.Max(0f, Level - 0.12f);
                Net.SendChoirFx(this, FxChoke, head);
            }

            if (State == StWander || State == StRest)
            {
                // A woken Choir looks for anyone within 40 m, much further than its wandering
                // sight.
                int found = Spot(FarLose);
                if (found >= 0) Notice(found);
            }
            Sync(true);
        }

        /// <summary>
        /// Ignores repeat hits from the same player within a short window, so one blow is counted once.
        /// </summary>
        internal bool AcceptHit(PlayerControllerB by)
        {
            float last;
            // Hits are tracked per client id, so two players striking together both count.
            if (_lastHitBy.TryGetValue(by.playerClientId, out last) && Time.time - last < 0.3f) return false;
            _lastHitBy[by.playerClientId] = Time.time;
            return true;
        }

        /// <summary>
        /// The head closest to the player's line of sight, or the fallback when none is close enough.
        /// </summary>
        internal int AimedHead(PlayerControllerB by, int fallback)
        {
            if (by == null || by.gameplayCamera == null) return fallback;
            Vector3 eye = by.gameplayCamera.transform.position;
            Vector3 fwd = by.gameplayCamera.transform.forward;
            int best = fallback;
            float bestMiss = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                Transform h = _heads[i];
                if (h == null) continue;
                // The aim point is 0.12 m up the head, matching the hit spheres' offset.
                Vector3 at = h.position + h.up * 0.12f; // the face, not the middle of the skull
                Vector3 to = at - eye;
                float along = Vector3.Dot(to, fwd);
                // Heads behind the player's eye are skipped.
                if (along < 0f) continue;
                // This is the distance from the head to the line of sight, perpendicular to it.
                float miss = (to - fwd * along).magnitude;
                // A head already silenced counts as slightly further off, so a live one is preferred.
                if ((Silenced & (1 << i)) != 0) miss += 0.08f;
                if (miss < bestMiss) { bestMiss = miss; best = i; }
            }
            // A head more than 0.45 m off the line of sight leaves the hit at the fallback.
            return bestMiss < 0.45f ? best : fallback;
        }

        private void Burst(int target)
        {
            // The effect is sent with the target before Target is cleared below.
            Net.SendChoirFx(this, FxBurst, target);
            Level = 0f;
            Target = -1;
            State = StRest; // settles down rather than going back to hunting
            // It rests for 12 s and does not look for anyone in that time.
            _stateUntil = Time.time + 12f;
            _nextScan = Time.time + 12f;
            Sync(true);
        }

        private void Sync(bool now)
        {
            _nextSync = Time.time + 0.2f;
            Net.SendChoirState(this);
        }

        private static int Count(int mask)
        {
            int n = 0;
            for (int i = 0; i < 3; i++)
                if ((mask & (1 << i)) != 0) n++;
            return n;
        }

        internal void OnFx(int fx, int arg)
        {
            float vol = Mathf.Clamp(Plugin.Volume.Value, 0f, 2f);
            if (fx == FxChoke)
            {
                _fx.pitch = UnityEngine.Random.Range(0.92f, 1.08f);
                _fx.PlayOneShot(Bundle.Clip("choir_choke"), 1.8f * vol);
                // Sing cuts the voices to a quarter for 0.55 s after a choke.
                _duckUntil = Time.time + 0.55f;
            }
            else if (fx == FxFold)
            {
                _fx.pitch = 1f;
                _fx.PlayOneShot(Bundle.Clip("choir_fold"), 1f * vol);
            }
            else if (fx == FxBurst)
            {
                // Starting the silence here lets Sing mute every client for the next 10 s.
                _songEndedAt = Time.time;
                _shown = 0f;
                if (_loops != null)
                    foreach (AudioSource a in _loops) a.volume = 0f;
                PlayerControllerB victim = Player(arg);
                // Without a known victim the song still stops, but there is no scream and no kill.
                if (victim == null) return;
                AudioClip clip = Bundle.Clip("choir_pop");
                if (clip != null) Scream(clip, victim, vol);
                StartCoroutine(BurstAfterScream(victim));
            }
        }

        /// <summary>The scream plays between the victim and the Choir, at least a little way from their head.</summary>
        private void Scream(AudioClip clip, PlayerControllerB victim, float vol)
        {
            try
            {
                Vector3 ear = victim.gameplayCamera.transform.position;
                Vector3 eyes = Eyes;
                Vector3 dir = eyes - ear;
                if (dir.sqrMagnitude < 0.0001f) dir = victim.gameplayCamera.transform.forward;
                // The scream sits on the line from the victim's ear to the Choir's first head,
                // never closer than 1.3 m.
                float dist = Mathf.Max(dir.magnitude, 1.3f);
                GameObject go = new GameObject("ChoirScream");
                go.transform.position = ear + dir.normalized * dist;
                AudioSource a = go.AddComponent<AudioSource>();
                Setup3D(a, 2.5f, 70f);
                a.spread = 30f;
                a.clip = clip;
                a.volume = Mathf.Clamp01(1f * vol);
                a.pitch = 1f;
                a.Play();
                // The source is removed half a second after the clip ends.
                UnityEngine.Object.Destroy(go, clip.length + 0.5f);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Choir scream: " + e.Message);
                // If the placed source fails, the clip plays at the victim's camera instead.
                AudioSource.PlayClipAtPoint(clip, victim.gameplayCamera.transform.position, vol);
            }
        }

        /// <summary>
        /// The victim is held for a moment while the scream rings; leaving the building or getting far enough
        /// away escapes the burst, otherwise it kills them.
        /// </summary>
        private IEnumerator BurstAfterScream(PlayerControllerB p)
        {
            // Every client runs this and shows the blood. Only the victim's own client locks their
            // movement and kills them.
            bool me = p == Peddler.Local;
            if (me)
            {
                p.disableMoveInput = true;
                try { HUDManager.Instance.ShakeCamera(ScreenShakeType.Long); } catch { }
            }
            float end = Time.time + ScreamBeforeBurst;
            bool startInside = p.isInsideFactory;
            bool escaped = false;
            while (Time.time < end)
            {
                if (me && !p.isPlayerDead)
                {
                    try { p.JumpToFearLevel(1f, true); } catch { }
                }
                // Crossing the factory door, or getting more than 25 m from the Choir, before the
                // scream ends counts as escaping. A null player is also treated as an escape, so
                // the loop stops.
                if (p == null || p.isInsideFactory != startInside || Vector3.Distance(p.transform.position, transform.position) > 25f)
                {
                    escaped = true;
                    break;
                }
                yield return null;
            }
            // Movement is handed back before any exit, including an escape or a victim who is
            // already dead.
            if (me && p != null) p.disableMoveInput = false;
            if (p == null || p.isPlayerDead) yield break;
            if (escaped)
            {
                Plugin.Log.LogInfo("Choir: " + p.playerUsername + " escaped the last note.");
                yield break;
            }
            Blood(p.gameplayCamera.transform.position);
            if (me)
            {
                try { HUDManager.Instance.ShakeCamera(ScreenShakeType.Small); } catch { }
                try { p.KillPlayer(Vector3.up * 2.5f, true, CauseOfDeath.Unknown, 1, default(Vector3), false); }
                catch (Exception e) { Plugin.Log.LogWarning("Choir kill: " + e.Message); }
            }
        }

        private static void Blood(Vector3 at)
        {
            try
            {
                GameObject go = new GameObject("ChoirBurst");
                go.transform.position = at;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.3f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
                main.startColor = new Color(0.35f, 0.02f, 0.02f);
                main.gravityModifier = 1.4f;
                main.maxParticles = 200;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = 0f;
                // A single burst of 140 particles, under the 200 cap.
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)140) });
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.1f;
                ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
                r.material = Art.Mat(new Color(0.35f, 0.02f, 0.02f), 0f, 0.7f, Color.black, false);
                ps.Play();
                UnityEngine.Object.Destroy(go, 3f);
            }
            catch { }
        }

        /// <summary>
        /// Clients mirror the server's state through this; nothing else here changes.
        /// </summary>
        internal void SetState(int state, float level, int silenced, int target)
        {
            State = state;
            Level = level;
            Silenced = silenced;
            Target = target;
        }

        internal static void NewDay()
        {
            _rolled = false;
            _day++;
        }

        /// <summary>
        /// Once a day, rolls whether the Choir appears and after what delay.
        /// </summary>
        internal static void RollToday()
        {
            // It rolls at most once until NewDay clears the flag.
            if (_rolled) return;
            _rolled = true;
            if (!Plugin.ChoirEnabled.Value) return;
            // For example, a chance of 30 appears on rolls 0 to 29 out of 0 to 99, so 30% of days.
            // Values outside 0 to 100 are clamped.
            if (UnityEngine.Random.Range(0, 100) >= Mathf.Clamp(Plugin.ChoirChance.Value, 0, 100))
            {
                Plugin.Log.LogInfo("The Choir is silent today.");
                return;
            }
            // The minimum is floored at 0 and the maximum is raised to the minimum when set lower.
            // For example, min 60 and max 30 always gives 60 s.
            float delay = UnityEngine.Random.Range(Mathf.Max(0f, Plugin.ChoirDelayMin.Value), UnityEngine.Mathf.Max(Plugin.ChoirDelayMin.Value, Plugin.ChoirDelayMax.Value));
            Plugin.Log.LogInfo("The Choir will begin singing in " + Mathf.RoundToInt(delay) + " s.");
            TradeMenu.Runner.StartCoroutine(SpawnLater(delay, _day));
        }

        /// <summary>
        /// Waits the rolled delay, then spawns the Choir on the server while the day's round is running, inside,
        /// outside or both as configured.
        /// </summary>
        private static System.Collections.IEnumerator SpawnLater(float delay, int day)
        {
            yield return new UnityEngine.WaitForSeconds(delay);
            StartOfRound sor = StartOfRound.Instance;
            // Only the server spawns, and only while the round it was rolled for is running.
            if (day != _day || sor == null || sor.inShipPhase || sor.shipIsLeaving || Unity.Netcode.NetworkManager.Singleton == null || !Unity.Netcode.NetworkManager.Singleton.IsServer) yield break;
            string where = (Plugin.ChoirWhere.Value ?? "Both").Trim().ToLowerInvariant();
            // "Inside and outside", with or without spaces, spawns one of each.
            if (where.Replace(" ", "") == "insideandoutside") { SpawnSomewhere(false); SpawnSomewhere(true); yield break; }
            // Anything not starting with "in" or "out", including the default "Both", picks a side
            // at random.
            bool outside = where.StartsWith("out") ? true : where.StartsWith("in") ? false : UnityEngine.Random.value < 0.5f;
            // If the chosen side has no suitable node, the other side is tried.
            if (SpawnSomewhere(outside) == null) SpawnSomewhere(!outside);
        }

        internal static Choir SpawnInside() { return SpawnSomewhere(false); }

        internal static Choir SpawnSomewhere(bool outside)
        {
            // The node furthest (up to 60 m, with some randomness) from any player on that side, and never
            // closer than 20 m.
            GameObject[] nodes = Peddler.Nodes(outside);
            if (nodes.Length == 0) return null;

            StartOfRound sor = StartOfRound.Instance;
            UnityEngine.Vector3 at = UnityEngine.Vector3.zero;
            float bestScore = -1f;
            for (int tries = 0; tries < 30; tries++)
            {
                GameObject pick = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                if (pick == null) continue;
                // With nobody on that side, every node counts as 999 m away and scores 60 or more.
                float near = 999f;
                foreach (PlayerControllerB p in sor.allPlayerScripts)
                    if (p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory != outside)
                        near = Mathf.Min(near, Vector3.Distance(p.transform.position, pick.transform.position));
                // For example, a node 35 m from the nearest player scores 35 to 40, and one 80 m
                // away scores 60 to 65, so nothing gains beyond 60 m.
                float score = Mathf.Min(near, 60f) + UnityEngine.Random.value * 5f;
                if (near < 20f) continue;
                if (score > bestScore) { bestScore = score; at = pick.transform.position; }
            }
            // All 30 picks were null or within 20 m of a player.
            if (bestScore < 0f) return null;

            Choir c = SpawnAt(at);
            // A Pitch Pipe is left somewhere near where the Choir appeared.
            if (c != null) SpawnPipeNear(at, outside, nodes);
            return c;
        }

        /// <summary>
        /// Leaves a Pitch Pipe 12 to 45 m from the given point, or 8 m off it when no node fits.
        /// </summary>
        internal static void SpawnPipeNear(Vector3 at, bool outside, GameObject[] nodes)
        {
            if (!Plugin.PipeSpawns.Value || Plugin.PipeItem == null) return;
            try
            {
                Vector3 spot = at;
                bool found = false;
                if (nodes == null) nodes = Peddler.Nodes(outside);
                for (int tries = 0; tries < 40 && nodes.Length > 0; tries++)
                {
                    GameObject pick = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                    if (pick == null) continue;
                    float d = Vector3.Distance(pick.transform.position, at);
                    if (d < 12f || d > 45f) continue;
                    spot = pick.transform.position;
                    found = true;
                    break;
                }
                NavMeshHit hit;
                if (!found)
                {
                    Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * 8f;
                    spot = at + new Vector3(off.x, 0f, off.y);
                }
                // The spot is snapped to the nav mesh when it lies within 6 m of it.
                if (NavMesh.SamplePosition(spot, out hit, 6f, NavMesh.AllAreas)) spot = hit.position;
                Peddler.SpawnItem(Plugin.PipeItem, spot + Vector3.up * 0.2f, !outside);
                Plugin.Log.LogInfo("A Pitch Pipe lies " + Mathf.RoundToInt(Vector3.Distance(spot, at)) + " m from where the Choir appeared.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Pitch Pipe spawn: " + e.Message);
            }
        }

        /// <summary>
        /// Spawns a networked Choir on the nav mesh near the given point, facing a random way.
        /// </summary>
        internal static Choir SpawnAt(UnityEngine.Vector3 at)
        {
            NavMeshHit hit;
            // Nothing spawns unless the nav mesh lies within 4 m of the point.
            if (!NavMesh.SamplePosition(at, out hit, 4f, NavMesh.AllAreas)) { return null; }
            GameObject go = UnityEngine.Object.Instantiate(Plugin.ChoirPrefab, hit.position, UnityEngine.Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // The Choir spawns as a networked object, destroyed with the scene.
            go.GetComponent<NetworkObject>().Spawn(true);
            Plugin.Log.LogInfo("The Choir has begun to sing (" + (at.y > -100f ? "outside" : "inside") + ").");

            return go.GetComponent<Choir>();
        }
    }
}
