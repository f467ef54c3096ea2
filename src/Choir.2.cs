using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LanternPeddler
{
    // The moon's second monster. Three pipe-organ heads on a Masked-shaped
    // body. It wanders, notices a player, chases while it sings, and bursts
    // its target when the song peaks. Shooting heads 1 and 2 cuts their
    // voices; with both cut it folds over for a while.
    internal class Choir : NetworkBehaviour
    {
        internal const int FxChoke = 1, FxFold = 2, FxBurst = 3;
        internal const int Hurtable = 6; // heads 1 and 2, which carry the melody

        internal const int StWander = 0, StNotice = 1, StChase = 2, StStunned = 3, StRest = 4;

        internal static readonly List<Choir> All = new List<Choir>();
        static bool _rolled;

        internal int State;
        internal float Level;
        internal int Silenced;        // bit per head, server truth
        internal int Target = -1;    // player index

        Transform _model;
        Transform _torso, _neck, _armL, _armR;
        readonly Transform[] _heads = new Transform[3];
        readonly Transform[] _jaws = new Transform[3];
        readonly Transform[] _mouths = new Transform[3];
        Quaternion _torsoRest, _neckRest, _armLRest, _armRRest;
        readonly Quaternion[] _headRest = new Quaternion[3];
        readonly Quaternion[] _jawRest = new Quaternion[3];
        Vector3[] _mouthRest = new Vector3[3];
        readonly Quaternion[] _twitch = new Quaternion[3];
        readonly float[] _silencedUntil = new float[3];    // cut voices always come back
        float _revealedAt = -99f;
        readonly Quaternion[] _hRot = new Quaternion[3];
        readonly Vector3[] _mScale = new Vector3[3];
        AudioSource[] _loops;
        AudioSource _fx;
        float _shown;        // loudness the loops actually play
        float _nextPose;
        float _twitchSeed;
        Vector3 _lastPos;
        float _speedSeen;
        float _shownSilenceT;
        NavMeshAgent _agent;

        float _seenAt, _noticeUntil, _stateUntil, _nextRepath, _nextScan, _nextSync;
        Vector3 _targetLast;
        float _targetSpeed;        // m/s, smoothed

        // Wears a company suit that walks like it.
        Transform _disguise, _headBone;
        Animator _dAnim;
        Quaternion _neckRel;
        float _grow;                // 0 stand-in head, 1 grown
        Vector3 _animLast;
        float _velX, _velZ;
        ChoirBloom _bloom;
        string _disguiseName = "Employee";
        ScanNodeProperties _scan;
        float _sync;                // 0 alone, 1 on target; animation only
        float _calmUntil = -1f;
        float _nextShake;
        bool _roaming;
        public Choir() { }
        void Awake()
        {
            All.Add(this);
        }

        public override void OnDestroy()
        {
            All.Remove(this);
            Lights.Restore(this);
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Build();
            if (IsServer)
            {
                _agent = gameObject.AddComponent<NavMeshAgent>();
                _agent.speed = 2.2f;
                _agent.acceleration = 30f;
                _agent.angularSpeed = 540f;
                _agent.radius = 0.35f;
                _agent.height = 2.8f;
                _agent.stoppingDistance = 0.3f;
                _agent.autoBraking = false;
                _agent.Warp(transform.position);
                _stateUntil = Time.time + 3f;
            }
        }

        void Build()
        {
            var model = Bundle.Spawn("enemy_choir", transform);
            if (model == null)
            {
                // The stand-in keeps the script testable before the bundle is
                // remade. It matches the prefab's child names so the same
                // animation and hit-volume code runs either way.
                model = new GameObject("Model");
                model.transform.SetParent(transform, false);
                Art.Box(model.transform, "Body", new Vector3(0f, 1.2f, 0f),
                    new Vector3(0.35f, 2.2f, 0.25f), new Color(0.2f, 0.2f, 0.22f));
                for (int i = 0; i < 3; i++)
                {
                    var h = new GameObject("Head" + i).transform;
                    h.SetParent(model.transform, false);
                    h.localPosition = new Vector3((i - 1) * 0.28f, 2.6f + (i == 1 ? 0.15f : 0f), 0.2f);
                    Art.Box(h, "Skull", Vector3.zero, new Vector3(0.2f, 0.28f, 0.2f),
                        new Color(0.75f, 0.72f, 0.65f));
                    var mouth = Art.Box(h, "Mouth" + i, new Vector3(0f, -0.05f, 0.1f),
                        new Vector3(0.07f, 0.12f, 0.02f), Color.black);
                }
            }
            _model = model.transform;

            foreach (var t in model.GetComponentsInChildren<Transform>(true))
            {
                var n = t.name;
                if (n == "Torso") { _torso = t; }
                else if (n == "Neck") { _neck = t; }
                else if (n == "ArmL") { _armL = t; }
                else if (n == "ArmR") { _armR = t; }
                else if (n.Length == 5 && n.StartsWith("Head")) { _heads[n[4] - '0'] = t; }
                else if (n.Length == 4 && n.StartsWith("Jaw")) { _jaws[n[3] - '0'] = t; }
                else if (n.Length == 6 && n.StartsWith("Mouth")) { _mouths[n[5] - '0'] = t; }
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
                // Head and mouth smoothing start at rest, so the first frame does not snap from
                // zero.
                _hRot[i] = _headRest[i];
                _mScale[i] = _mouthRest[i];
            }
            _twitchSeed = UnityEngine.Random.value * 100f;

            // Puts a company suit on the body. The name is rolled from the
            // network id, so every copy shows the same figure.
            try { TryDisguise(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Choir disguise failed, using its true form: " + e.Message);
                _disguise = null;
            }

            // With a disguise the helmet shell comes from the suit itself when it can be split.
            _bloom = ChoirBloom.Find(_model);
            if (_bloom != null && _disguise != null)
            {
                try { CrackRealHelmet(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Choir: couldn't split the real helmet (" + e.Message + "); using the stand-in shell.");
                }
            }
            if (_bloom != null)
            {
                _bloom.ShowShell = _disguise != null;
                // Without a disguise the heads are shown fully grown from the start; with one they
                // start hidden and grow in LateUpdate.
                _bloom.Apply(_disguise != null ? 0f : 1f, 0f);
            }
            // One hit volume per head, on a visible child so the per-head
            // bullet-decal logic finds it as its own limb. Clients add the
            // same volumes: a shooter's ray is local.
            for (int i = 0; i < 3; i++)
            {
                var h = _heads[i];
                var hit = new GameObject("HeadHit" + i);
                // Layer 19 keeps the volumes out of the render but inside the shot ray's mask.
                hit.layer = 19; // EnemiesNotRendered, same as the real bodies
                hit.transform.SetParent(h != null ? h : transform, false);
                hit.transform.localPosition = h != null
                    ? new Vector3(0f, 0.12f, 0.02f)
                    : new Vector3((i - 1) * 0.3f, 2.6f, 0f);
                var col = hit.AddComponent<SphereCollider>();
                col.isTrigger = true;
                col.radius = 0.16f;
                var hh = hit.AddComponent<ChoirHead>();
                hh.Owner = this;
                hh.Index = i;
            }
            var body = new GameObject("BodyHit");
            body.layer = 19;
            body.transform.SetParent(transform, false);
            var bc = body.AddComponent<BoxCollider>();
            bc.isTrigger = true;
            bc.center = new Vector3(0f, 1.3f, 0f);
            bc.size = new Vector3(0.6f, 2.2f, 0.6f);
            var bh = body.AddComponent<ChoirHead>();
            bh.Owner = this;
            bh.Index = -1;

            // The scan node starts in monster form; a disguise swaps it for a crew name at long
            // range.
            _scan = Plugin.AddScanNode(transform, "???", "Silence its heads.", 1, 1.2f);
            // The node sits at chest height on a suit and near the heads without one.
            _scan.transform.localPosition = new Vector3(0f, _disguise != null ? 1.4f : 2.2f, 0f);
            _scan.maxRange = 30;
            if (_disguise != null)
            {
                _scan.headerText = _disguiseName;
                _scan.subText = string.Empty;
                _scan.nodeType = 0;
                _scan.maxRange = 80;
                _scan.minRange = 1;
            }

            _fx = GetComponent<AudioSource>();
            Setup3D(_fx, 4f, 50f);

            _loops = new AudioSource[6];
            for (int i = 0; i < 6; i++)
            {
                var go = new GameObject("Voice" + i);
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(0f, 2.5f, 0f);
                var s = go.AddComponent<AudioSource>();
                Setup3D(s, 3f, 45f);
                s.clip = Bundle.Clip("choir" + i);
                s.loop = true;
                s.volume = 0f;
                if (s.clip != null)
                {
                    // All six loops start together at sample 0 and only their volumes change, so
                    // the crossfade in Sing stays in time.
                    s.timeSamples = 0;
                    s.Play();
                }
                _loops[i] = s;
            }

            _lastPos = transform.position;
        }

        // Finds a Masked somewhere in the game and puts its costume on the
        // Choir's body. Everything but transforms, animators and renderers is
        // stripped; the mask and the eyes are hidden.
        void TryDisguise()
        {
            if (!Plugin.ChoirDisguise.Value || _neck == null)
            {
                return;
            }
            GameObject prefab = null;
            foreach (var et in Resources.FindObjectsOfTypeAll<EnemyType>())
            {
                if (et != null && et.enemyPrefab != null && et.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null)
                {
                    prefab = et.enemyPrefab;
                    break;
                }
            }
            if (prefab == null)
            {
                Plugin.Log.LogInfo("Choir: no Masked prefab found; using its true form.");
                return;
            }
            // Build it under an inactive holder so nothing on the copy runs
            // before it is stripped.
            var holder = new GameObject("ChoirDisguiseHolder");
            holder.SetActive(false);
            var d = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            // Several passes are made because a component can refuse removal while another depends
            // on it; later passes catch what the first one left.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (var c in d.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is Animator || c is SkinnedMeshRenderer
                        || c is MeshFilter || c is MeshRenderer || c is LODGroup)
                    {
                        continue;
                    }
                    try { UnityEngine.Object.DestroyImmediate(c); }
                    catch { }
                }
            }
            foreach (var r in d.GetComponentsInChildren<Renderer>(true))
            {
                var n = r.name.ToLowerInvariant();
                var p = r.transform.parent != null ? r.transform.parent.name.ToLowerInvariant() : string.Empty;
                if (n.Contains("mask") || p.Contains("mask") || n.Contains("eye"))
                {
                    r.enabled = false;
                }
            }
            // Mask groups are hidden only when no skinned mesh lives under them.
            foreach (var t in d.GetComponentsInChildren<Transform>(true))
            {
                var n = t.name.ToLowerInvariant();
                // Groups holding a skinned mesh stay active, because hiding them would remove the
                // body too.
                if (n.Contains("mask") && t.GetComponentInChildren<SkinnedMeshRenderer>(true) == null)
                {
                    t.gameObject.SetActive(false);
                }
                if (t.name == "spine.004")
                {
                    _headBone = t;
                }
                t.gameObject.layer = 19; // EnemiesNotRendered
            }
            // Parenting to the live object happens only after stripping, so none of the stripped
            // scripts ever wakes.
            d.transform.SetParent(transform, false);
            d.transform.localPosition = Vector3.zero;
            d.transform.localRotation = Quaternion.identity;
            UnityEngine.Object.Destroy(holder);
            d.name = "Disguise";
            _disguise = d.transform;
            _dAnim = d.GetComponentInChildren<Animator>(true);
            if (_dAnim != null)
            {
                _dAnim.enabled = true;
                // AlwaysAnimate keeps the suit walking off-screen, since the neck is placed from
                // its bones.
                _dAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            // Only the neck and its heads of the own model stay visible.
            _neckRel = Quaternion.Inverse(_model.rotation) * _neck.rotation;
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                if (!r.transform.IsChildOf(_neck))
                {
                    r.enabled = false;
                }
            }
            // A crew member's name, picked by the network id so every client
            // shows the same one.
            var sor = StartOfRound.Instance;
            if (sor != null)
            {
                var names = new List<string>();
                foreach (var p in sor.allPlayerScripts)
                {
                    if (p != null && p.isPlayerControlled && !string.IsNullOrEmpty(p.playerUsername))
                    {
                        names.Add(p.playerUsername);
                    }
                }
                if (names.Count > 0)
                {
                    // Modulo over the number of controlled players. Each client only shows the
                    // same name if it has the same player list in the same order.
                    _disguiseName = names[(int)(NetworkObjectId % (ulong)names.Count)];
                }
            }
            Plugin.Log.LogInfo("The Choir is wearing a company suit.");
        }
        // Pulls the helmet out of the suit mesh by the vertices weighted to
        // the head bone, in bind pose, and builds a cracked shell from them.
        // Every return leaves the existing stand-in shell in place.
        void CrackRealHelmet()
        {
            if (_headBone == null)
            {
                return;
            }
            SkinnedMeshRenderer best = null;
            int bestBone = -1;
            foreach (var smr in _disguise.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var m = smr.sharedMesh;
                // Vertex data can only be read from a readable mesh; others are skipped rather
                // than throwing.
                if (m == null || !m.isReadable || smr.bones == null)
                {
                    continue;
                }
                int bi = Array.IndexOf(smr.bones, _headBone);
                if (bi < 0)
                {
                    continue;
                }
                // Among meshes skinned to the head bone, the one with the most vertices is taken.
                if (best == null || m.vertexCount > best.sharedMesh.vertexCount)
                {
                    best = smr;
                    bestBone = bi;
                }
            }
            if (best == null)
            {
                Plugin.Log.LogInfo("Choir: no readable suit mesh; using the stand-in shell.");
                return;
            }
            var src = best.sharedMesh;
            var verts = src.vertices;
            var norms = src.normals;
            var uv = src.uv;
            var bw = src.boneWeights;
            var bind = src.bindposes[bestBone];
            var isHead = new bool[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var w = bw[i];
                float ww = 0f;
                if (w.boneIndex0 == bestBone) ww += w.weight0;
                if (w.boneIndex1 == bestBone) ww += w.weight1;
                if (w.boneIndex2 == bestBone) ww += w.weight2;
                if (w.boneIndex3 == bestBone) ww += w.weight3;
                // A vertex counts as helmet when at least half its weight is on the head bone. A
                // triangle is kept only when all three vertices count.
                isHead[i] = ww >= 0.5f;
            }
            var headTris = new List<int>();
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var tris = src.GetTriangles(sm);
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    if (isHead[tris[t]] && isHead[tris[t + 1]] && isHead[tris[t + 2]])
                    {
                        headTris.Add(tris[t]);
                        headTris.Add(tris[t + 1]);
                        headTris.Add(tris[t + 2]);
                    }
                }
            }
            var world = new Vector3[verts.Length];
            var n2 = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                if (!isHead[i]) { continue; }
                // The bind pose puts the vertices in head-bone space, which matches the holder
                // copied from the bone.
                world[i] = bind.MultiplyPoint3x4(verts[i]);
                n2[i] = norms.Length == verts.Length ? bind.MultiplyVector(norms[i]).normalized : Vector3.up;
            }
            var holder = new GameObject("HelmetHolder").transform;
            holder.SetParent(_headBone.parent, false);
            holder.localPosition = _headBone.localPosition;
            holder.localRotation = _headBone.localRotation;
            holder.localScale = _headBone.localScale;
            holder.gameObject.layer = _headBone.gameObject.layer;
            Material glass = null;
            foreach (var r in _model.GetComponentsInChildren<Renderer>(true))
            {
                if (r.name == "In")
                {
                    glass = r.sharedMaterial;
                    break;
                }
            }
            var pieces = new Transform[4];
            var shell = ChoirBloom.BuildCrackedHelmet(world, n2, uv, headTris, best.sharedMaterial,
                glass, holder, Vector3.up, holder.InverseTransformDirection(_disguise.forward), pieces);
            if (shell == null)
            {
                UnityEngine.Object.Destroy(holder.gameObject);
                return;
            }
            _bloom.UseShell(shell, pieces);
            Plugin.Log.LogInfo("Choir: split the real helmet into 4 pieces (" + (headTris.Count / 3) + " triangles).");
        }

        // The neck rides the suit after every animator in the frame. While
        // revealed the suit's head bone is shrunk away and the heads grow in.
        void LateUpdate()
        {
            if (_disguise == null || _neck == null)
            {
                return;
            }
            // Noticing, chasing or stunned show the true heads; after that they stay for 6 s
            // before shrinking back.
            bool exposed = State == StNotice || State == StChase || State == StStunned;
            if (exposed) { _revealedAt = Time.time; }
            bool visible = exposed || Time.time - _revealedAt < 6f;
            float tgt = visible ? 1f : 0f;
            if (tgt != _grow)
            {
                // Growing in takes 3.2 s and shrinking back 3.5 s.
                _grow = Mathf.MoveTowards(_grow, tgt, Time.deltaTime * (tgt > _grow ? 0.3125f : 0.2857143f));
            }
            float g = _grow;
            if (_headBone != null)
            {
                // The suit's own head is all but gone as soon as growth starts, so the two heads
                // never show together.
                _headBone.localScale = Vector3.one * (g > 0.001f ? 0.001f : 1f);
            }
            var target = _headBone != null
                ? _headBone.parent.position + _disguise.up * 0.08f
                : _disguise.position + _disguise.up * 1.45f;
            _neck.position = target;
            // Stunned, the neck tips forward.
            var stress = State == StStunned ? Quaternion.Euler(35f, 0f, 0f) : Quaternion.identity;
            _neck.rotation = _disguise.rotation * _neckRel * stress;
            _neck.localScale = Vector3.one;
            if (_bloom != null)
            {
                _bloom.Apply(g, Time.time);
            }
            else
            {
                _neck.localScale = Vector3.one * Mathf.Max(0.001f, g);
            }

            // The scan node follows what is on screen: grown heads show the
            // monster, otherwise the disguise name.
            if (_scan != null)
            {
                // Past 0.3 growth the scan shows the monster; below that, the crew name.
                bool hidden = g > 0.3f;
                _scan.headerText = hidden ? "???" : _disguiseName;
                _scan.subText = hidden ? "Silence its heads." : string.Empty;
                _scan.nodeType = hidden ? 1 : 0;
                _scan.maxRange = hidden ? 30 : 80;
            }

            // The suit's animator is fed from the body's own movement.
            if (_dAnim != null)
            {
                float dt = Mathf.Max(Time.deltaTime, 0.0001f);
                Vector3 delta = _disguise.position - _animLast;
                _animLast = _disguise.position;
                // The step is clamped to 1 m before dividing, so a warp does not send the blend
                // tree to its limit.
                Vector3 vel = _disguise.InverseTransformDirection(Vector3.ClampMagnitude(delta, 1f) / (dt * 2f));
                _velX = Mathf.Lerp(_velX, vel.x, 10f * dt);
                _velZ = Mathf.Lerp(_velZ, vel.z, 10f * dt);
                // Parameters missing on the suit's animator are ignored rather than stopping the
                // frame.
                try
                {
                    _dAnim.SetBool("IsMoving", delta.sqrMagnitude > 0.0001f * dt);
                    _dAnim.SetFloat("VelocityX", Mathf.Clamp(_velX, -1f, 1f));
                    _dAnim.SetFloat("VelocityZ", Mathf.Clamp(_velZ, -1f, 1f));
                    _dAnim.SetBool("Running", _speedSeen > 5.2f);
                    _dAnim.SetBool("Crouching", false);
                    _dAnim.SetBool("HandsOut", State == StChase && g > 0.9f);
                    _dAnim.SetBool("Stunned", State == StStunned);
                }
                catch { }
            }
        }

        static void Setup3D(AudioSource a, float min, float max)
        {
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.dopplerLevel = 0f;
            a.rolloffMode = AudioRolloffMode.Linear;
            a.minDistance = min;
            a.maxDistance = max;
            try
            {
                var grp = SoundManager.Instance != null && SoundManager.Instance.tempAudio1 != null
                    ? SoundManager.Instance.tempAudio1.outputAudioMixerGroup : null;
                if (grp != null)
                {
                    a.outputAudioMixerGroup = grp;
                }
            }
            catch { }
        }

        static PlayerControllerB Player(int i)
        {
            var sor = StartOfRound.Instance;
            return sor != null && i >= 0 && i < sor.allPlayerScripts.Length ? sor.allPlayerScripts[i] : null;
        }

        void Update()
        {
            if (IsServer)
            {
                Think();
            }
            Animate();
            Sing();
            VictimEffects();
            Lights.Flicker(this, State == StChase || State == StNotice ? 14f : 0f, Level);
        }

        void Sing()
        {
            if (_loops == null)
            {
                return;
            }
            int unsilenced = 3 - Count(Silenced);
            float gain = Mathf.Clamp(Plugin.Volume.Value, 0f, 2f) * Mathf.Clamp01(Plugin.ChoirVolume.Value);
            // Silent while noticing or stunned, and loudest in a chase. At rest or while
            // wandering, a disguised one hums lower than a bare one.
            float audible = State == StNotice ? 0f
                : State == StStunned ? 0f
                : State == StRest ? 0.3f
                : State == StChase ? 1f
                : _disguise != null ? 0.32f : 0.55f;
            if (_disguise != null && (State == StWander || State == StRest))
            {
                var me = Peddler.Local;
                float d = me != null ? Vector3.Distance(me.transform.position, transform.position) : 999f;
                if (me != null && me.isPlayerDead && me.spectatedPlayerScript != null)
                {
                    d = Vector3.Distance(me.spectatedPlayerScript.transform.position, transform.position);
                }
                // When disguised and calm, the humming is heard only near the listener: full
                // volume within 14 m, fading to nothing at 22 m. A dead player hears from the
                // player they spectate.
                audible *= Mathf.Clamp01((22f - d) / 8f);
            }
            audible *= unsilenced / 3f;
            // The shown level trails the real one at 0.6 per second, so a reset level fades out
            // instead of cutting off.
            _shown = Mathf.MoveTowards(_shown, Level, Time.deltaTime * 0.6f);
            float seg = _shown * 5f;
            for (int i = 0; i < 6; i++)
            {
                // Six loops crossfade along the song. With _shown at 0.5, seg is 2.5 and loops 2
                // and 3 each play at half weight.
                float w = Mathf.Clamp01(1f - Mathf.Abs(seg - i));
                var s = _loops[i];
                s.volume = Mathf.MoveTowards(s.volume, w * audible * gain * (0.75f + 0.35f * _shown), Time.deltaTime * 3f);
                s.pitch = 1f + _shown * 0.06f;
            }
        }

        // Head motion is scaled by how much of the power is in it, so the
        // figure sways in time with the sound and holds still at rest.
        void Animate()
        {
            if (_model == null)
            {
                return;
            }

            var now = transform.position;
            var moved = now - _lastPos;
            moved.y = 0f;
            _lastPos = now;
            if (Time.deltaTime > 0f)
            {
                _speedSeen = Mathf.Lerp(_speedSeen, moved.magnitude / Time.deltaTime, Time.deltaTime * 6f);
            }

            float t = Time.time;
            float dt = Time.deltaTime;
            bool collapsed = State == StStunned;
            bool singing = State == StChase || State == StNotice;
            // The heads fall into step with the song slowly while it sings.
            _sync = Mathf.MoveTowards(_sync, singing ? Mathf.Clamp01(_shown * 1.25f) : 0f, dt * 0.25f);
            if (_torso != null)
            {
                _torso.localRotation = Quaternion.Slerp(_torso.localRotation, _torsoRest
                    * Quaternion.Euler(collapsed ? 24f : Mathf.Sin(t * 0.8f) * 0.6f, 0f, 0f), dt * 3f);
            }
            // The neck rig rides the disguise; without one it wears its own pose.
            if (_neck != null && _disguise == null)
            {
                _neck.localRotation = Quaternion.Slerp(_neck.localRotation, _neckRest
                    * Quaternion.Euler(collapsed ? 35f : 0f, 0f, 0f), dt * 3f);
            }

            // When it sings (including the hesitation before a chase), the
            // figure faces its target.
            var body = _disguise != null ? _disguise : _model;
            if (singing)
            {
                FaceLocally();
            }
            else
            {
                body.localRotation = Quaternion.Slerp(body.localRotation, Quaternion.identity, dt * 3f);
            }

            var target = Player(Target);
            float steady = Mathf.Sin(t * 0.55f) * 7f;
            float dodge = Mathf.Sin(t * 0.37f) * 5f;
            for (int i = 0; i < 3; i++)
            {
                var h = _heads[i];
                if (h == null)
                {
                    continue;
                }
                bool cut = (Silenced & (1 << i)) != 0;
                float phase = i * 2.1f + 0.7f;
                float y = Mathf.Lerp(steady, Mathf.Sin(t * (0.35f + i * 0.13f) + phase) * (10f + 20f * _shown), _sync);
                float p = Mathf.Lerp(0f, Mathf.Sin(t * (0.27f + i * 0.09f) + phase * 1.7f) * 12f * _shown, _sync);
                var rest = _headRest[i] * Quaternion.Euler(p, dodge, y);
                var goal = rest;
                if (cut || collapsed)
                {
                    goal = _headRest[i] * Quaternion.Euler(60f, 0f, (i - 1) * 15f);
                }
                else if (singing && target != null && h.parent != null)
                {
                    // A cut head droops; the others look at the target's eyes.
                    var toTarget = ((Component)target.gameplayCamera).transform.position - h.position;
                    if (toTarget.sqrMagnitude > 0.01f)
                    {
                        var local = Quaternion.Inverse(h.parent.rotation) * Quaternion.LookRotation(toTarget.normalized, h.parent.up);
                        goal = local * Quaternion.Euler(p, 0f, y);
                    }
                }
                _hRot[i] = Quaternion.Slerp(_hRot[i], goal, Mathf.Clamp01((State == StNotice ? dt * 2.2f : dt * 3f)));
                if (_bloom != null) { _bloom.HeadRot[i] = _hRot[i]; }
                // With a suit and bloom, the bloom poses the heads; otherwise the transforms are
                // set directly.
                if (_bloom == null || _disguise == null) { h.localRotation = _hRot[i]; }
                float beat = i * 1.4f * _sync;
                float surge = 0.5f + 0.5f * Mathf.Sin(t * 6.8f + beat)
                    * Mathf.Abs(Mathf.Sin(t * 1.7f + beat * 0.6f));
                float life = 0.75f + 0.25f * Mathf.Sin(t * 0.8f + beat * 0.3f);
                float open = cut || collapsed ? 0.15f
                    : State == StNotice ? 0.2f
                    : (0.45f + 0.45f * _shown + 0.6f * surge) * life;
                _mScale[i] = Vector3.Lerp(_mScale[i], new Vector3(_mouthRest[i].x * (0.82f + open * 0.25f), _mouthRest[i].y * open * 1.1f, _mouthRest[i].z), dt * 14f);
                if (_bloom != null) { _bloom.MouthScale[i] = _mScale[i]; }
                if (_mouths[i] != null)
                {
                    if (_bloom == null || _disguise == null) { _mouths[i].localScale = _mScale[i]; if (_bloom != null) { _bloom.StretchLip(i); } }
                }
                if (_jaws[i] != null)
                {
                    _jaws[i].localRotation = _jawRest[i] * Quaternion.Euler(open * 6f, 0f, 0f);
                }
            }
        }

        void FaceLocally()
        {
            var t = Player(Target);
            if (t == null || _model == null)
            {
                return;
            }
            var dir = ((Component)t).transform.position - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                return;
            }
            var body = _disguise != null ? _disguise : _model;
            var want = Quaternion.Inverse(transform.rotation) * Quaternion.LookRotation(dir);
            body.localRotation = Quaternion.Slerp(body.localRotation, want, Time.deltaTime * 6f);
        }

        void VictimEffects()
        {
            var me = Peddler.Local;
            // Only the local target feels fear and shake, and only while alive and chased.
            if (me == null || me.isPlayerDead || State != StChase || Player(Target) != me)
            {
                return;
            }
            try
            {
                me.JumpToFearLevel(Mathf.Lerp(0.4f, 1f, Level), true);
            }
            catch
            {
            }
            if (Level > 0.45f && Time.time >= _nextShake && HUDManager.Instance != null)
            {
                // Shakes come closer together as the song builds: every 1.6 s at 0.45 and every
                // 0.35 s at 1, becoming big past 0.8.
                _nextShake = Time.time + Mathf.Lerp(1.6f, 0.35f, Level);
                try { HUDManager.Instance.ShakeCamera(Level > 0.8f ? ScreenShakeType.Big : ScreenShakeType.Small); }
                catch { }
            }
        }

        void Think()
        {
            if (_agent == null || !_agent.isOnNavMesh)
            {
                return;
            }
            float now = Time.time;
            float dt = Time.deltaTime;

            // Cut voices come back once their time is up, unless it is stunned.
            for (int i = 0; i < 3; i++)
            {
                // A stunned Choir keeps its cut bits until the stun ends, so the fold condition
                // stays true throughout; the stun exit clears them all at once.
                if ((Silenced & (1 << i)) != 0 && now >= _silencedUntil[i] && State != StStunned)
                {
                    Silenced &= ~(1 << i);
                }
            }

            switch (State)
            {
                case StWander:
                    // While calmed the song fades over 3 s instead of 12 s; Calm also pushes the
                    // next scan to the calm's end, so it cannot notice anyone until then.
                    Level = Mathf.MoveTowards(Level, 0f, dt / (now < _calmUntil ? 3f : 12f));
                    _agent.speed = 3.6f;
                    if (now >= _nextScan)
                    {
                        _nextScan = now + 0.25f;
                        // It spots players at 13 m when a disguise is worn or requested, and at 26
                        // m otherwise. A disguise that failed still gets the short range as long
                        // as the setting is on.
                        int s = Spot(_disguise != null || Plugin.ChoirDisguise.Value ? 13f : 26f);
                        // Breaking out of the case skips the repath below, so the first Notice
                        // frame does not also set a wander destination.
                        if (s >= 0) { Notice(s); break; }
                    }
                    // It repaths on a timer of 8 to 16 s, or as soon as it nearly arrives,
                    // whichever comes first.
                    if (now >= _nextRepath || (!_agent.pathPending && _agent.remainingDistance < 0.6f))
                    {
                        _nextRepath = now + UnityEngine.Random.Range(8f, 16f);
                        // Outside it heads back toward the ship until it has
                        // lost a target once, then roams the nodes.
                        if (Outside && !_roaming && GoToShip())
                        {
                            break;
                        }
                        var nodes = Peddler.Nodes(Outside);
                        if (nodes.Length > 0)
                        {
                            for (int tries = 0; tries < 8; tries++)
                            {
                                var n = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                                if (n == null) { continue; }
                                float d = Vector3.Distance(n.transform.position, transform.position);
                                // Nodes nearer than 8 m are skipped so it actually moves. The
                                // upper limit is 120 m outside and 50 m inside; after 8 misses it
                                // keeps its current path.
                                if (d < 8f || d > (Outside ? 120f : 50f)) { continue; }
                                _agent.SetDestination(n.transform.position);
                                break;
                            }
                        }
                    }
                    break;

                case StNotice:
                    // The agent is stopped here and only restarted on the move to chase. Any other
                    // exit from Notice must also clear isStopped, as LoseTarget and Calm do.
                    _agent.isStopped = true;
                    FaceTarget();
                    if (now >= _noticeUntil)
                    {
                        State = StChase;
                        _agent.isStopped = false;
                        _seenAt = now;
                        Sync(true);
                    }
                    break;

                case StChase:
                    var t = Player(Target);
                    if (!Valid(t))
                    {
                        LoseTarget();
                        break;
                    }
                    var tpos = ((Component)t).transform.position;
                    if (dt > 0f)
                    {
                        var step = tpos - _targetLast;
                        step.y = 0f;
                        _targetSpeed = Mathf.Lerp(_targetSpeed, step.magnitude / dt, dt * 5f);
                    }
                    _targetLast = tpos;
                    // Each cut singing head slows it; never a full stop.
                    float slowed = Mathf.Clamp01(1f - Count(Silenced & Hurtable)
                        * Mathf.Clamp(Plugin.ChoirSlowPerHead.Value, 0f, 50f) / 100f);
                    // It runs at the target's smoothed speed or the configured minimum, whichever
                    // is higher, kept within 0.5 to 14 m/s, so a player standing still does not
                    // stop it.
                    _agent.speed = Mathf.Clamp(Mathf.Max(_targetSpeed, Plugin.ChoirMinSpeed.Value) * slowed, 0.5f, 14f);

                    if (now >= _nextRepath)
                    {
                        _nextRepath = now + 0.2f;
                        _agent.SetDestination(tpos);
                    }

                    bool visible = CanSee(t, 60f);
                    if (visible)
                    {
                        _seenAt = now;
                    }
                    // Losing sight for longer than ChoirLoseSeconds (at least 1 s) drops the
                    // chase. Seeing the target only needs an unblocked line within 60 m from head
                    // 0.
                    if (now - _seenAt > Mathf.Max(1f, Plugin.ChoirLoseSeconds.Value))
                    {
                        LoseTarget();
                        break;
                    }

                    int voices = 3 - Count(Silenced);
                    float d2 = Vector3.Distance(transform.position, tpos);
                    // Full song from zero takes ChoirSecondsToKill (at least 5 s) with three
                    // voices. With 30 s and one head cut: 1/30 * 2/3 gives about 45 s to peak,
                    // roughly 129 s out of sight, and a third of that within 2.2 m.
                    float rate = (1f / Mathf.Max(5f, Plugin.ChoirSecondsToKill.Value)) * voices / 3f;
                    if (!visible)
                    {
                        rate *= 0.35f; // out of sight the song builds slower
                    }
                    if (d2 < 2.2f)
                    {
                        rate *= 3f;
                    }
                    // Level is clamped to 1 and Burst resets it to 0 in the same frame, so the
                    // kill fires once per peak.
                    Level = Mathf.Clamp01(Level + rate * dt);
                    if (Level >= 1f)
                    {
                        Burst(Target);
                    }
                    break;

                case StStunned:
                    _agent.isStopped = true;
                    Level = Mathf.MoveTowards(Level, 0f, dt / 4f);
                    if (now >= _stateUntil)
                    {
                        // Clearing the timers as well as the mask keeps a voice cut before the
                        // stun from coming back early with a stale time.
                        Silenced = 0;
                        for (int i = 0; i < 3; i++) { _silencedUntil[i] = 0f; }
                        _agent.isStopped = false;
                        State = StRest;
                        _stateUntil = now + 6f;
                        Target = -1;
                        // After a stun it roams nodes instead of walking back to the ship.
                        _roaming = true;
                        Sync(true);
                    }
                    break;

                case StRest:
                    _agent.speed = 3.2f;
                    Level = Mathf.MoveTowards(Level, 0f, dt / 6f);
                    if (now >= _stateUntil)
                    {
                        State = StWander;
                        Sync(true);
                    }
                    break;
            }

            if (now >= _nextSync)
            {
                Sync(false);
            }
        }

        // Pitch Pipe blown: on the host, calms every Choir in range and any
        // that is after the blower. No-op on one that is folded over.
        internal static int CalmAround(Vector3 at, float radius, float seconds,
            PlayerControllerB blower)
        {
            int n = 0;
            int blowerIdx = -1;
            var sor = StartOfRound.Instance;
            if (blower != null && sor != null)
            {
                blowerIdx = Array.IndexOf(sor.allPlayerScripts, blower);
            }
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Choir>())
            {
                if (c == null || !c.IsServer)
                {
                    // Only the host instance acts, so on a client this returns 0 and changes
                    // nothing.
                    continue;
                }
                // One that is after the blower is calmed at any distance.
                bool saw = blowerIdx >= 0 && c.Target == blowerIdx
                    && (c.State == Choir.StChase || c.State == Choir.StNotice);
                if (!saw && Vector3.Distance(c.transform.position, at) > radius)
                {
                    continue;
                }
                c.Calm(seconds);
                n++;
            }
            Plugin.Log.LogInfo("Pitch Pipe blown: " + n + " Choir(s) calmed.");
            return n;
        }

        internal void Calm(float seconds)
        {
            // A folded Choir ignores calming, so the stun runs its full time.
            if (State == StStunned)
            {
                return;
            }
            _calmUntil = Time.time + seconds;
            Target = -1;
            State = StWander;
            Silenced = 0;
            if (_agent != null && _agent.isOnNavMesh)
            {
                _agent.isStopped = false;
            }
            _nextRepath = 0f;
            // Scanning stays off until the calm ends, so it cannot notice anyone while calmed.
            _nextScan = _calmUntil;
            Plugin.Log.LogInfo("The Choir heard the true note and calmed down for "
                + Mathf.RoundToInt(seconds) + " s.");
            Sync(true);
        }

        bool GoToShip()
        {
            var sor = StartOfRound.Instance;
            var ship = sor != null ? sor.elevatorTransform : null;
            if (ship == null)
            {
                return false;
            }
            float d = Vector3.Distance(transform.position, ship.position);
            // Far away it aims close to the ship; near it, it spreads out.
            float spread = d > 14f ? 4f : 9f;
            for (int tries = 0; tries < 6; tries++)
            {
                var ring = UnityEngine.Random.insideUnitCircle * spread;
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(ship.position + new Vector3(ring.x, 0f, ring.y), out hit, 8f, NavMesh.AllAreas))
                {
                    continue;
                }
                var path = new NavMeshPath();
                if (!_agent.CalculatePath(hit.position, path) || path.status == NavMeshPathStatus.PathInvalid)
                {
                    continue;
                }
                _agent.SetPath(path);
                // A long walk: give it time before picking again.
                if (d > 14f)
                {
                    _nextRepath = Time.time + 20f;
                }
                return true;
            }
            return false;
        }

        void Notice(int target)
        {
            Target = target;
            State = StNotice;
            _noticeUntil = Time.time + 1.7f;
            var t = Player(target);
            if (t != null)
            {
                _targetLast = ((Component)t).transform.position;
                _targetSpeed = 0f;
            }
            Sync(true);
        }

        void LoseTarget()
        {
            Target = -1;
            State = StWander;
            _agent.isStopped = false;
            _nextRepath = 0f;
            // From now on it roams instead of returning to the ship.
            _roaming = true;
            _nextScan = Time.time + 4f;
            Sync(true);
        }

        void FaceTarget()
        {
            var t = Player(Target);
            if (t == null)
                return;
            var dir = ((Component)t).transform.position - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f)
            {
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), Time.deltaTime * 10f);
            }
        }

        bool Valid(PlayerControllerB p)
        {
            // Outside is decided by height alone: above -100 counts as the surface. A player must
            // be on the same side as the Choir to stay a valid target.
            return p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory != Outside;
        }

        /// <summary>
        /// Indoor interiors sit far below the surface, so y &lt;= -100 is read as inside; SpawnAt's
        /// log uses the same cut.
        /// </summary>
        internal bool Outside { get { return transform.position.y > -100f; } }

        // Only heads 1 and 2 can be silenced; head 0 is a token.
        internal static bool CanHurt(int head) { return head == 1 || head == 2; }

        Vector3 Eyes { get { var h = _heads[0]; return h != null ? h.position : transform.position + Vector3.up * 2.6f; } }

        bool CanSee(PlayerControllerB p, float range)
        {
            var from = Eyes;
            var to = p.gameplayCamera.transform.position;
            if (Vector3.Distance(from, to) > range)
                return false;
            return !Physics.Linecast(from, to, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        int Spot(float range)
        {
            var sor = StartOfRound.Instance;
            if (sor == null)
                return -1;
            int best = -1;
            float bestD = range;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                var p = sor.allPlayerScripts[i];
                // Ties go to the nearest player, because bestD shrinks as candidates are found.
                // Within 4 m no line of sight is needed.
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory == Outside)
                    continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d > bestD)
                    continue;
                // Beyond 4 m the player must also be visible within the same range.
                if (d > 4f && !CanSee(p, range))
                    continue;
                bestD = d;
                best = i;
            }
            return best;
        }

        // Called on the host when a pellet or bullet lands on a head.
        internal void HitHead(int head)
        {
            // Shots are ignored while stunned, so a fold cannot be extended by shooting. Index -1
            // (the body volume) and any other out-of-range index end here.
            if (!IsServer || State == StStunned || head < 0 || head > 2)
            {
                return;
            }
            // Any hit ends a calm early, but only while wandering or resting. Calm had set the
            // scan time to the calm's end, so scanning still waits for that time.
            if (Time.time < _calmUntil && (State == StWander || State == StRest))
            {
                _calmUntil = 0f;
            }
            if (!CanHurt(head))
            {
                // A token shot is still a shot: it looks for the shooter.
                if (State == StWander || State == StRest)
                {
                    int s = Spot(40f);
                    if (s >= 0) Notice(s);
                }
                return;
            }
            Silenced |= 1 << head;
            // A cut lasts ChoirSilenceSeconds, with a 2 s floor; a repeat hit on the same head
            // restarts its timer.
            _silencedUntil[head] = Time.time + Mathf.Max(2f, Plugin.ChoirSilenceSeconds.Value);
            // Each melody hit knocks the song back by 0.12, never below zero.
            Level = Mathf.Max(0f, Level - 0.12f);
            Net.SendChoirFx(this, FxChoke, head);
            // Hurtable is the mask 6 (bits 1 and 2), so the fold happens only when both melody
            // heads are cut at the same time; head 0 never counts toward it.
            if ((Silenced & Hurtable) == Hurtable)
            {
                State = StStunned;
                _stateUntil = Time.time + Mathf.Max(2f, Plugin.ChoirStunSeconds.Value);
                Net.SendChoirFx(this, FxFold, -1);
            }
            else if (State == StWander || State == StRest)
            {
                int s = Spot(40f);
                if (s >= 0)
                {
                    Notice(s);
                }
            }
            Sync(true);
        }

        void Burst(int target)
        {
            // The effect goes out before the state is reset because clients resolve the victim
            // from arg, not from Target.
            Net.SendChoirFx(this, FxBurst, target);
            Level = 0f;
            Target = -1;
            State = StRest;
            // After a burst it rests for 12 s and scans for nobody during that time; Rest then
            // fades the song and returns to wander.
            _stateUntil = Time.time + 12f;
            _nextScan = Time.time + 12f;
            Sync(true);
        }

        /// <summary>
        /// The now flag is ignored: every call sends the full state at once and pushes the periodic
        /// resend 0.2 s out, so Think's timed Sync(false) fires only after 0.2 s without a forced
        /// one.
        /// </summary>
        void Sync(bool now)
        {
            _nextSync = Time.time + 0.2f;
            Net.SendChoirState(this);
        }

        static int Count(int mask)
        {
            int n = 0;
            for (int i = 0; i < 3; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    n++;
                }
            }
            return n;
        }

        // Runs on every client when the host sends an effect.
        internal void OnFx(int fx, int arg)
        {
            float vol = Mathf.Clamp(Plugin.Volume.Value, 0f, 2f);
            if (fx == FxChoke)
            {
                _fx.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
                _fx.PlayOneShot(Bundle.Clip("choir_choke"), 0.9f * vol);
            }
            else if (fx == FxFold)
            {
                _fx.pitch = 1f;
                _fx.PlayOneShot(Bundle.Clip("choir_fold"), 1f * vol);
            }
            else if (fx == FxBurst)
            {
                var victim = Player(arg);
                if (victim == null)
                {
                    return;
                }
                var pop = Bundle.Clip("choir_pop");
                if (pop != null)
                {
                    AudioSource.PlayClipAtPoint(pop, victim.gameplayCamera.transform.position, 1f * vol);
                }
                Blood(victim.gameplayCamera.transform.position);
                // Only the victim's own client kills, so the death happens once, by the owner of
                // that player.
                if (victim == Peddler.Local && !victim.isPlayerDead)
                {
                    try
                    {
                        victim.KillPlayer(Vector3.up * 2.5f, true, CauseOfDeath.Unknown, 1, default(Vector3), false);
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Choir kill: " + e.Message);
                    }
                }
            }
        }

        static void Blood(Vector3 at)
        {
            try
            {
                var go = new GameObject("ChoirBurst");
                go.transform.position = at;
                var ps = go.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.duration = 0.3f;
                main.loop = false;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.09f);
                main.startColor = new Color(0.35f, 0.02f, 0.02f);
                main.gravityModifier = 1.4f;
                main.maxParticles = 200;
                var emission = ps.emission;
                emission.rateOverTime = 0f;
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)140) });
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.1f;
                var pr = go.GetComponent<ParticleSystemRenderer>();
                pr.material = Art.Mat(new Color(0.35f, 0.02f, 0.02f), 0f, 0.7f, Color.black, false);
                ps.Play();
                UnityEngine.Object.Destroy(go, 3f);
            }
            catch { }
        }

        internal void SetState(int state, float level, int silenced, int target)
        {
            State = state;
            Level = level;
            Silenced = silenced;
            Target = target;
        }

        // Flickers the powered lights near it while it sings. Runs on every
        // client for its own lamps; the lights are restored when it stops or
        // the Choir is destroyed.
        static class Lights
        {
            static readonly Dictionary<Light, bool> Held = new Dictionary<Light, bool>();
            static Choir _owner;
            static float _next;

            public static void Flicker(Choir c, float radius, float level)
            {
                // Radius 0 means not singing: only the owning Choir restores the lamps, so one
                // quiet Choir cannot undo another's flicker.
                if (radius <= 0f)
                {
                    if (_owner == c)
                        Restore(c);
                    return;
                }
                // Only one Choir at a time drives the lamps; others wait until the owner restores
                // them and gives them up.
                if (_owner != null && _owner != c)
                    return;
                _owner = c;
                if (Time.time < _next)
                    return;
                _next = Time.time + 0.06f;
                var round = RoundManager.Instance;
                if (round == null || round.allPoweredLights == null)
                    return;
                foreach (var l in round.allPoweredLights)
                {
                    if (l == null)
                        continue;
                    float d = Vector3.Distance(l.transform.position, c.transform.position);
                    bool inRange = d < radius;
                    bool tracked = Held.ContainsKey(l);
                    if (!inRange)
                    {
                        if (tracked)
                        {
                            // A lamp that leaves the radius gets its saved state back and is no
                            // longer tracked.
                            l.enabled = Held[l];
                            Held.Remove(l);
                        }
                        continue;
                    }
                    if (!tracked)
                        Held[l] = l.enabled;
                    // Lamps that were off when first seen stay off; they are never lit by the
                    // flicker.
                    if (!Held[l])
                        continue;
                    // The off chance grows with the song and with nearness. At level 1 a lamp at
                    // the centre is off 65% of the time ((1 + 0.3) * 0.5), and one at the edge
                    // 15%.
                    l.enabled = UnityEngine.Random.value > Mathf.Lerp(0.08f, 0.5f, level) * (1f - d / radius + 0.3f);
                }
            }

            public static void Restore(Choir c)
            {
                if (_owner != c)
                    return;
                foreach (var kv in Held)
                {
                    if (kv.Key != null)
                        kv.Key.enabled = kv.Value;
                }
                Held.Clear();
                _owner = null;
            }
        }
        // --- host ---

        internal static void NewDay() { _rolled = false; }

        internal static void RollToday()
        {
            // One roll per day; NewDay clears the flag.
            if (_rolled)
                return;
            _rolled = true;
            if (!Plugin.ChoirEnabled.Value)
                return;
            if (UnityEngine.Random.Range(0, 100) >= Mathf.Clamp(Plugin.ChoirChance.Value, 0, 100))
            {
                Plugin.Log.LogInfo("The Choir is silent today.");
                return;
            }
            float delay = UnityEngine.Random.Range(
                Mathf.Max(0f, Plugin.ChoirDelayMin.Value),
                Mathf.Max(Plugin.ChoirDelayMin.Value, Plugin.ChoirDelayMax.Value));
            Plugin.Log.LogInfo("The Choir will begin singing in " + Mathf.RoundToInt(delay) + " s.");
            TradeMenu.Runner.StartCoroutine(Choir.SpawnLater(delay));
        }

        static IEnumerator SpawnLater(float delay)
        {
            yield return new WaitForSeconds(delay);
            var sor = StartOfRound.Instance;
            // The check comes after the wait: if the ship left or the host changed during the
            // delay, nothing spawns.
            if (sor == null || sor.inShipPhase || sor.shipIsLeaving || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            {
                yield break;
            }
            string where = (Plugin.ChoirWhere.Value ?? "Both").Trim().ToLowerInvariant();
            // "inside and outside", spaces ignored, spawns one on each side. Any other text that
            // starts with neither "out" nor "in" picks a side at random.
            if (where.Replace(" ", string.Empty) == "insideandoutside")
            {
                SpawnSomewhere(false);
                SpawnSomewhere(true);
                yield break;
            }
            bool outside = where.StartsWith("out") ? true
                : where.StartsWith("in") ? false
                : UnityEngine.Random.value < 0.5f;
            // When the chosen side has no usable node, the other side is tried once.
            if (SpawnSomewhere(outside) == null)
            {
                SpawnSomewhere(!outside);
            }
        }

        internal static Choir SpawnInside()
        {
            return Choir.SpawnSomewhere(false);
        }

        internal static Choir SpawnSomewhere(bool outside)
        {
            var nodes = Peddler.Nodes(outside);
            if (nodes.Length == 0)
                return null;
            var sor = StartOfRound.Instance;
            Vector3 best = Vector3.zero;
            float bestScore = -1f;
            for (int i = 0; i < 30; i++)
            {
                var p = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                if (p == null)
                    continue;
                float nearest = 999f;
                // sor is not null-checked here; this runs from SpawnLater, which has already
                // checked it.
                foreach (var pl in sor.allPlayerScripts)
                {
                    if (pl != null && pl.isPlayerControlled && !pl.isPlayerDead && pl.isInsideFactory != outside)
                        nearest = Mathf.Min(nearest, Vector3.Distance(pl.transform.position, p.transform.position));
                }
                // Nodes within 20 m of a living player on that side are rejected. The rest are
                // scored by distance capped at 60 m plus up to 5 m of jitter, so far nodes all tie
                // and the pick among them is random.
                float score = Mathf.Min(nearest, 60f) + UnityEngine.Random.value * 5f;
                if (nearest < 20f)
                    continue;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = p.transform.position;
                }
            }
            // A score of -1 means all 30 samples were empty or too close to players, and nothing
            // spawns.
            if (bestScore < 0f)
                return null;
            var ch = SpawnAt(best);
            if (ch != null)
            {
                Choir.SpawnPipeNear(best, outside, nodes);
            }
            return ch;
        }

        // The Pitch Pipe, 12 to 45 m from the Choir on a node, or a short
        // step away when no node fits. Follows the indoors/outdoors of the
        // spawn, as with the Choir itself.
        internal static void SpawnPipeNear(Vector3 at, bool outside, GameObject[] nodes)
        {
            if (!Plugin.PipeSpawns.Value || Plugin.PipeItem == null)
            {
                return;
            }
            try
            {
                var pos = at;
                bool mapped = false;
                if (nodes == null) { nodes = Peddler.Nodes(outside); }
                // Up to 40 random tries for a node 12 to 45 m away; with no nodes the loop is
                // skipped.
                for (int tries = 0; tries < 40 && nodes.Length > 0; tries++)
                {
                    var n = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                    if (n == null) { continue; }
                    float d = Vector3.Distance(n.transform.position, at);
                    if (d < 12f || d > 45f) { continue; }
                    pos = n.transform.position;
                    mapped = true;
                    break;
                }
                if (!mapped)
                {
                    // No node fits: a short step away, grounded.
                    var off = UnityEngine.Random.insideUnitCircle.normalized * 8f;
                    pos = at + new Vector3(off.x, 0f, off.y);
                }
                NavMeshHit hit;
                // If no nav mesh lies within 6 m, the unsnapped point is used.
                if (NavMesh.SamplePosition(pos, out hit, 6f, NavMesh.AllAreas))
                {
                    pos = hit.position;
                }
                Peddler.SpawnItem(Plugin.PipeItem, pos + Vector3.up * 0.2f, !outside);
                Plugin.Log.LogInfo("A Pitch Pipe lies "
                    + Mathf.RoundToInt(Vector3.Distance(pos, at)) + " m from where the Choir appeared.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Pitch Pipe spawn: " + e.Message);
            }
        }

        // Spawns one on the nav mesh near the given point.
        internal static Choir SpawnAt(Vector3 at)
        {
            NavMeshHit hit;
            // The point must be within 4 m of the nav mesh or no Choir is made; the pipe is then
            // skipped too.
            if (!NavMesh.SamplePosition(at, out hit, 4f, NavMesh.AllAreas))
            {
                return null;
            }
            var go = UnityEngine.Object.Instantiate(Plugin.ChoirPrefab, hit.position,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // Spawn(true) ties its lifetime to the scene, so it goes when the level unloads.
            go.GetComponent<NetworkObject>().Spawn(true);
            Plugin.Log.LogInfo("The Choir has begun to sing ("
                + (at.y > -100f ? "outside" : "inside") + ").");
            return go.GetComponent<Choir>();
        }
    }
}
