/*
 * Builds the models for the peddler's wares and poses each one in the holder's hand every frame.
 * WareItem builds its model once in Start, either from a bundle prefab or from boxes. In
 * LateUpdate it either swings the model on a pivot as a damped pendulum, or tilts it on a spring
 * that follows the hand's speed. The four subclasses add their behaviour on top: a flickering
 * lantern, a one-shot stun bell, a one-shot teleport charm that uses Teleport, and a scrap-sensing
 * dowser. The dowsers share a static cache of grabbable objects. The single-use wares give
 * themselves up through UseUp, which passes the holder and their current slot to Wallet.Remove.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LanternPeddler
{
    // ---------------------------------------------------------------- the ware

    /// <summary>
    /// One kind of thing the peddler sells. Each takes its model from the asset bundle, or builds
    /// its own shape from boxes as a child of <c>Model</c>.
    /// <para>While held, the shape either <b>hangs off a pivot</b> and swings when you move, or
    /// <b>leans against your arm at a grip point</b>.</para>
    /// </summary>
    abstract class WareItem : GrabbableObject
    {
        /// <summary>
        /// Latches once the model has been built, so a second Start call does not build a second
        /// model.
        /// </summary>
        bool _built;
        /// <summary>
        /// Set only when the bundle prefab spawned. Subclasses read it to choose between the
        /// prefab's base glow colours and the box-art colours.
        /// </summary>
        protected bool FromBundle;
        /// <summary>
        /// Pivot transform that the model is reparented under. It exists only when HangPoint is
        /// non-null, and its presence selects the hanging mode in LateUpdate.
        /// </summary>
        Transform _hang;
        Vector3 _hangLocal;
        /// <summary>
        /// Verlet state in world space: _bob is the swinging point, _bobPrev is its previous
        /// position, and _pivotPrev is the hand position from the last frame.
        /// </summary>
        Vector3 _bob, _bobPrev, _pivotPrev;
        /// <summary>
        /// _lastHand gives the hand's per-frame velocity. _lean and _leanVel are spring state in
        /// degrees, with x as pitch and z as roll.
        /// </summary>
        Vector3 _lastHand, _lean, _leanVel;
        /// <summary>
        /// True once the current hold has seeded its simulation. It is cleared whenever the item is
        /// not held, so the next hold starts again from rest.
        /// </summary>
        bool _sim;
        /// <summary>
        /// _since counts held seconds and drives the idle sway sine in lean mode.
        /// </summary>
        float _step, _since;

        /// <summary>Box art, used only when the bundle is missing.</summary>
        protected abstract void BuildModel(Transform root);

        /// <summary>Prefab in the asset bundle, or <c>null</c> to build from boxes.</summary>
        protected virtual string BundleModel => null;

        /// <summary>Picks up lights and glow materials from a bundled model.</summary>
        protected virtual void Wire(Transform model) { }

        protected virtual Vector3 HoldOffset => new Vector3(0.22f, -0.28f, 0.48f);
        /// <summary>
        /// Local position of the swing pivot. Null means the item is posed at GripPoint instead.
        /// </summary>
        protected virtual Vector3? HangPoint => null;
        /// <summary>
        /// Local point of the model that is placed exactly on the hand in lean mode.
        /// </summary>
        protected virtual Vector3 GripPoint => new Vector3(0f, 0.06f, 0f);
        /// <summary>
        /// Distance in metres from the pivot to the simulated bob.
        /// </summary>
        protected virtual float SwingLength => 0.24f;

        /// <inheritdoc />
        public override void Start()
        {
            if (!_built)
            {
                _built = true;
                // A failure anywhere in the build is only logged. The item then keeps whatever was
                // built so far, and base.Start still runs.
                try
                {
                    // A null BundleModel or a failed spawn falls through to the box art under a
                    // new child named Model.
                    var bundled = BundleModel != null ? Bundle.Spawn(BundleModel, transform) : null;
                    Transform m;
                    if (bundled != null) { FromBundle = true; m = bundled.transform; Wire(m); }
                    else { m = new GameObject("Model").transform; m.SetParent(transform, false); BuildModel(m); }

                    // Moves every transform of the model to layer 6, including inactive ones
                    // because of the true argument.
                    foreach (var t in m.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 6;
                    // The first MeshRenderer found in the model, which can be null if the model
                    // has none.
                    mainObjectRenderer = m.GetComponentInChildren<MeshRenderer>();

                    if (HangPoint is Vector3 hp)
                    {
                        _hangLocal = hp;
                        _hang = new GameObject("Hang").transform;
                        _hang.SetParent(transform, false);
                        _hang.localPosition = _hangLocal;
                        // Reparenting with worldPositionStays true keeps the model's world pose.
                        // After this, rotating _hang turns the model about the pivot point.
                        m.SetParent(_hang, true); // keeps the world pose, so no pop
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning(GetType().Name + " model: " + e.Message); }
            }
            base.Start();
        }

        /// <inheritdoc />
        public override void LateUpdate()
        {
            // The base update runs first, so the pose written below is the last one set this
            // frame.
            base.LateUpdate();

            bool sim = isHeld && !isPocketed && playerHeldBy != null && parentObject != null;

            if (!sim)
            {
                _sim = false;
                // Not held: ease the pivot back rather than snapping it.
                if (_hang != null)
                {
                    _hang.localPosition = _hangLocal;
                    // The blend factor 1 − e^(−10·dt) makes the easing independent of frame rate.
                    // At dt = 0.016 about 15% of the remaining angle closes per frame.
                    _hang.localRotation = Quaternion.Slerp(_hang.localRotation, Quaternion.identity, 1f - Mathf.Exp(-Time.deltaTime * 10f));
                }
                return;
            }

            float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);
            var player = playerHeldBy;
            // In the holder's own view the item hangs from localItemHolder, so the camera's look
            // direction is used. Otherwise the body's facing is used.
            bool inHand = parentObject == player.localItemHolder && player.gameplayCamera != null;
            Vector3 fwd = inHand ? player.gameplayCamera.transform.forward : player.transform.forward;
            fwd = Vector3.ProjectOnPlane(fwd, Vector3.up);
            // Looking almost straight up or down flattens the vector to near zero, so the body's
            // forward is used instead.
            if (fwd.sqrMagnitude < 1e-4f) fwd = player.transform.forward;
            var face = Quaternion.LookRotation(fwd.normalized, Vector3.up);

            // How fast the hand moved this frame.
            Vector3 hand = parentObject.position;
            // The value is the hand's velocity in metres per second. For example, 0.05 m moved in
            // 0.02 s gives 2.5 m/s. It is zero on the first simulated frame because _lastHand is
            // stale then.
            Vector3 accel = _sim ? (hand - _lastHand) / dt : Vector3.zero;
            _lastHand = hand;
            _since += dt;

            if (_hang != null)
            {
                // ---- rigid body with gravity, pivoting on the hand ------------------
                Vector3 pivot = hand;

                if (!_sim)
                {
                    // Seeds the bob at rest straight below the hand with no velocity, because the
                    // previous position equals the current one.
                    _bob = pivot + Vector3.down * SwingLength;
                    _bobPrev = _bob;
                    _pivotPrev = pivot;
                    _sim = true;
                }

                // How far the pivot moved since last frame.
                Vector3 pivotMove = pivot - _pivotPrev;
                _pivotPrev = pivot;

                // Subtracting the pivot's motion removes the part of the movement that is only
                // being carried. A hand moving at a steady speed therefore adds no swing, and only
                // changes in hand speed do.
                Vector3 velocity = (_bob - _bobPrev) - pivotMove;
                _bobPrev = _bob;

                // At dt = 0.02 about 91% of the velocity survives each step, and gravity adds
                // about 0.004 m of drop.
                _bob += pivotMove                      // the hand taking it along
                      + velocity * Mathf.Exp(-dt * 4.5f) // a little air resistance, so it settles
                      + Physics.gravity * (dt * dt);   // and gravity, because this hangs

                Vector3 u = _bob - pivot;
                // Guards against normalizing a zero vector if the bob lands on the pivot.
                if (u.sqrMagnitude < 1e-8f) u = Vector3.down;
                // Limit the swing to 38 degrees from straight down.
                float ang = Vector3.Angle(Vector3.down, u);
                // Slerp at t = 38/ang lands exactly on 38°. For example, a 50° swing uses t =
                // 0.76.
                if (ang > 38f) u = Vector3.Slerp(Vector3.down, u.normalized, 38f / ang);
                // Projects the bob back onto a sphere of SwingLength, so the cord never stretches.
                _bob = pivot + u.normalized * SwingLength;

                // Rotation that carries straight down onto the current cord direction.
                var drop = Quaternion.FromToRotation(Vector3.down, (_bob - pivot).normalized);

                // Places the body so that its pivot point, rotated to face forward, sits on the
                // hand. The body stays level and only _hang tilts.
                var swung = pivot - face * _hangLocal;
                transform.SetPositionAndRotation(swung, face);
                _hang.position = pivot;
                _hang.rotation = drop * face;
            }
            else
            {
                // ---- resting against the forearm, leaning with the way you run -------
                if (!_sim)
                {
                    _lean = Vector3.zero;
                    _leanVel = Vector3.zero;
                    _sim = true;
                }
                // Expresses the hand velocity in the facing frame, so z is forward speed and x is
                // sideways speed.
                var local = Quaternion.Inverse(face) * accel;
                // Each axis gets 3.2° per m/s, capped at ±14°. Running forward at 4 m/s pitches
                // 12.8°, and 5 m/s hits the cap.
                var want = new Vector3(Mathf.Clamp(local.z * 3.2f, -14f, 14f), 0f, Mathf.Clamp(-local.x * 3.2f, -14f, 14f));
                // Damped spring with stiffness 60 and damping 9 (ratio about 0.58), so the lean
                // overshoots slightly before it settles.
                _leanVel += ((want - _lean) * 60f - _leanVel * 9f) * dt;
                _lean += _leanVel * dt;
                // Roll sway of ±1.4° with a period of about 4.8 s.
                float sway = Mathf.Sin(_since * 1.3f) * 1.4f;

                // A constant 4° pitch is added on top of the lean.
                var lean = Quaternion.Euler(_lean.x + 4f, 0f, _lean.z + sway);
                var rot = face * lean;
                // Subtracting the rotated GripPoint puts the grip, not the model origin, on the
                // hand.
                transform.SetPositionAndRotation(hand - rot * GripPoint, rot);
            }
        }

        /// <summary>Spend one of whatever single-use ware this is.</summary>
        protected void UseUp()
        {
            // Only the owner removes the item. It passes the holder's selected slot, which is the
            // slot of the equipped item.
            if (IsOwner && playerHeldBy != null) Wallet.Remove(playerHeldBy, playerHeldBy.currentItemSlot);
        }
    }

    // ---------------- Peddler's Lantern ----------------

    /// <summary>A plain, flame-lit lantern that flickers while it is out of the pocket.</summary>
    class PeddlerLantern : WareItem
    {
        Light _light;
        HDAdditionalLightData _hd;
        Material _core;
        /// <summary>
        /// 850 matches the HD intensity given to the box-art light. A bundled light replaces it
        /// with its own intensity in Wire. _seed offsets the noise so separate lanterns flicker out
        /// of step.
        /// </summary>
        float _hdBase = 850f, _seed;
        Color _coreBase;

        protected override string BundleModel => "item_lantern";
        protected override Vector3? HangPoint => new Vector3(0f, 0.345f, 0f);
        protected override Vector3 HoldOffset => new Vector3(0.24f, -0.05f, 0.52f);

        protected override void Wire(Transform m)
        {
            // The true argument also finds lights on inactive children.
            _light = m.GetComponentInChildren<Light>(true);
            _hd = _light != null ? _light.GetComponent<HDAdditionalLightData>() : null;
            if (_hd != null) _hdBase = _hd.intensity;
            // Bundle.GlowMat gives the material of the part named Flame and, through out, the base
            // colour that Update scales.
            _core = Bundle.GlowMat(m, "Flame", out _coreBase);
            _seed = UnityEngine.Random.value * 100f;
        }

        protected override void BuildModel(Transform m)
        {
            var dark = new Color(0.13f, 0.12f, 0.12f);
            var brass = new Color(0.30f, 0.17f, 0.10f);
            Art.Box(m, "Base", new Vector3(0, 0.02f, 0), new Vector3(0.16f, 0.03f, 0.16f), brass, 0.6f, 0.3f, default(Vector3));
            Art.Box(m, "Cap", new Vector3(0, 0.21f, 0), new Vector3(0.17f, 0.03f, 0.17f), brass, 0.6f, 0.3f, default(Vector3));
            Art.Box(m, "Roof", new Vector3(0, 0.245f, 0), new Vector3(0.10f, 0.04f, 0.10f), dark, 0.7f, 0.35f, default(Vector3));
            Art.Box(m, "Handle", new Vector3(0, 0.30f, 0), new Vector3(0.015f, 0.07f, 0.09f), dark, 0.7f, 0.35f, default(Vector3));
            // Places four corner posts at (±0.07, ±0.07). i = 0 is (−,−), 1 is (+,−), 2 is (−,+)
            // and 3 is (+,+).
            for (int i = 0; i < 4; i++)
                Art.Box(m, "Post" + i, new Vector3((i % 2 == 0 ? -1 : 1) * 0.07f, 0.115f, (i < 2 ? -1 : 1) * 0.07f), new Vector3(0.018f, 0.17f, 0.018f), dark, 0.7f, 0.35f, default(Vector3));

            var flame = Art.Box(m, "Flame", new Vector3(0, 0.11f, 0), new Vector3(0.07f, 0.11f, 0.07f), Art.CoreGlow, 0f, 0.6f, default(Vector3));
            // A brighter emissive material of CoreGlow × 2.2 replaces the box's own material.
            // Update rescales that same factor by the flicker.
            _core = Art.Mat(new Color(1f, 0.70f, 0.35f), 0f, 0.6f, Art.CoreGlow * 2.2f, false);
            flame.GetComponent<MeshRenderer>().sharedMaterial = _core;

            // The light belongs with the flame.
            var l = new GameObject("Light");
            l.transform.SetParent(m, false);
            l.transform.localPosition = new Vector3(0, 0.12f, 0);
            _light = l.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.72f, 0.40f);
            _light.range = 10f;
            _light.intensity = 1.2f;
            _light.shadows = LightShadows.None;
            // If adding the HDRP data throws, _hd stays null and Update drives the plain
            // Light.intensity instead.
            try { _hd = l.AddComponent<HDAdditionalLightData>(); _hd.intensity = 850f; _hd.range = 10f; } catch { }

            _seed = UnityEngine.Random.value * 100f;
        }

        /// <inheritdoc />
        public override void Update()
        {
            base.Update();
            if (_light == null) return;
            // The light also stays on when the lantern lies on the floor. It goes off only while
            // pocketed.
            bool lit = !isPocketed;
            // Writes enabled only when it changes.
            if (_light.enabled != lit) _light.enabled = lit;
            if (!lit) return;

            // Perlin noise sampled at four units per second keeps f near the range 0.9 to 1.0.
            float f = 0.9f + 0.1f * Mathf.PerlinNoise(Time.time * 4f, _seed);
            if (_hd != null) _hd.intensity = _hdBase * f; else _light.intensity = 1.2f * f;
            // Uses the same flicker factor as the light, so the flame glow and the light brighten
            // together.
            Art.SetGlow(_core, FromBundle ? _coreBase * f : Art.CoreGlow * (2.2f * f));
        }
    }

    // ---------------- Stillness Bell ----------------

    /// <summary>
    /// A hand bell. Rung once, it makes a noise and stuns every stunnable enemy within its radius.
    /// </summary>
    class StillnessBell : WareItem
    {
        /// <summary>
        /// Latches after the first ring, so repeated presses do nothing even if removal from the
        /// slot has not happened yet.
        /// </summary>
        bool _rung;

        protected override string BundleModel => "item_bell";
        // No pivot: it is held by the grip.
        protected override Vector3 GripPoint => new Vector3(0f, 0.25f, 0f);

        protected override void BuildModel(Transform m)
        {
            var brass = new Color(0.78f, 0.60f, 0.22f);
            var dark = new Color(0.45f, 0.32f, 0.12f);
            var wood = new Color(0.38f, 0.25f, 0.13f);
            Art.Box(m, "Grip", new Vector3(0, 0.25f, 0), new Vector3(0.04f, 0.12f, 0.04f), wood, 0f, 0.25f, default(Vector3));
            Art.Box(m, "Top", new Vector3(0, 0.18f, 0), new Vector3(0.06f, 0.03f, 0.06f), dark, 0.8f, 0.5f, default(Vector3));
            Art.Box(m, "Upper", new Vector3(0, 0.14f, 0), new Vector3(0.09f, 0.05f, 0.09f), brass, 0.85f, 0.65f, default(Vector3));
            Art.Box(m, "Middle", new Vector3(0, 0.09f, 0), new Vector3(0.12f, 0.05f, 0.12f), brass, 0.85f, 0.65f, default(Vector3));
            Art.Box(m, "Lip", new Vector3(0, 0.045f, 0), new Vector3(0.155f, 0.04f, 0.155f), brass, 0.85f, 0.65f, default(Vector3));
            Art.Box(m, "Clapper", new Vector3(0, 0.015f, 0), new Vector3(0.03f, 0.03f, 0.03f), dark, 0.8f, 0.4f, default(Vector3));
        }

        /// <inheritdoc />
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Reacts only to the press, not the release, and never to a bell with no holder.
            if (!buttonDown || _rung || playerHeldBy == null) return;
            _rung = true;

            var src = GetComponent<AudioSource>();
            if (src != null)
            {
                src.PlayOneShot(Art.Chime(), 1f);
                src.PlayOneShot(Art.Buy(), 0.6f);
            }
            var rm = RoundManager.Instance;
            if (rm != null)
            {
                // Makes a noise of radius 20 and loudness 0.8 at the bell's position.
                rm.PlayAudibleNoise(transform.position, 20f, 0.8f, 0);
                foreach (var e in rm.SpawnedEnemies)
                {
                    if (e == null || e.isEnemyDead || e.enemyType == null || !e.enemyType.canBeStunned) continue;
                    // The configured radius is raised to at least 1 m.
                    if (Vector3.Distance(e.transform.position, transform.position) > Mathf.Max(1f, Plugin.BellRadius.Value)) continue;
                    // The stun lasts at least 0.5 s. An exception on one enemy is swallowed, so
                    // the loop goes on to the rest.
                    try { e.SetEnemyStunned(true, Mathf.Max(0.5f, Plugin.BellSeconds.Value), playerHeldBy); } catch { }
                }
            }
            // The bell is spent even when no RoundManager exists and nothing was stunned.
            UseUp();
        }
    }

    // ---------------- Rift Charm ----------------

    /// <summary>
    /// A charm on a cord. One use: it sends the holder to the nearest living teammate, or to the
    /// ship. Nobody else is carried along.
    /// </summary>
    class RiftCharm : WareItem
    {
        /// <summary>
        /// Latches after the first teleport, so later presses do nothing.
        /// </summary>
        bool _used;

        protected override string BundleModel => "item_rift";
        protected override Vector3? HangPoint => new Vector3(0f, 0.21f, 0f);
        protected override float SwingLength => 0.12f; // it sits on the wrist, it barely swings
        protected override Vector3 HoldOffset => new Vector3(0.18f, -0.22f, 0.42f);

        protected override void BuildModel(Transform m)
        {
            var gold = new Color(0.80f, 0.62f, 0.20f);
            var dark = new Color(0.20f, 0.14f, 0.10f);
            var violet = new Color(0.55f, 0.30f, 0.90f);
            Art.Box(m, "Cord", new Vector3(0, 0.16f, 0), new Vector3(0.012f, 0.08f, 0.012f), dark, 0f, 0.25f, default(Vector3));
            Art.Box(m, "Frame", new Vector3(0, 0.08f, 0), new Vector3(0.09f, 0.09f, 0.03f), gold, 0.85f, 0.6f, new Vector3(0, 0, 45));
            var stone = Art.Box(m, "Stone", new Vector3(0, 0.08f, 0), new Vector3(0.06f, 0.06f, 0.04f), violet, 0.1f, 0.9f, new Vector3(0, 0, 45));
            stone.GetComponent<MeshRenderer>().sharedMaterial = Art.Mat(violet, 0.1f, 0.9f, violet * 0.8f, true);
        }

        // Lets the Q/E keys reach the charm while it is in hand.
        /// <inheritdoc />
        public override void EquipItem()
        {
            base.EquipItem();
            // The flag is set here and cleared on pocket, on discard and in Go. This routes Q/E to
            // ItemInteractLeftRight only while the charm is in hand.
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = true;
        }
        /// <inheritdoc />
        public override void PocketItem()
        {
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
            base.PocketItem();
        }
        /// <inheritdoc />
        public override void DiscardItem()
        {
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
            base.DiscardItem();
        }

        /// <inheritdoc />
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (buttonDown) Go(false); // use: to the nearest teammate
        }
        /// <inheritdoc />
        public override void ItemInteractLeftRight(bool right)
        {
            base.ItemInteractLeftRight(right);
            if (!right) Go(true); // left interact: to the ship
        }

        void Go(bool toShip)
        {
            if (_used || playerHeldBy == null) return;
            var round = StartOfRound.Instance;
            // Does nothing while the ship is in orbit.
            if (round == null || round.inShipPhase) return;
            var p = playerHeldBy;

            PlayerControllerB dest = toShip ? null : NearestFriend(p);
            // Returns before _used is set, so a holder already in the ship room keeps the charm.
            if (toShip && p.isInHangarShipRoom) return; // already home: keep the charm

            _used = true;
            var src = GetComponent<AudioSource>();
            if (src != null) src.PlayOneShot(Art.Leave(), 0.9f);
            p.equippedUsableItemQE = false; // release the Q/E keys
            UseUp();
            // With no living teammate, dest is null and the holder goes to the ship instead.
            // Otherwise they land 0.8 m behind the teammate and take on that teammate's inside,
            // elevator and ship-room flags.
            if (dest != null)
                Teleport.To(p, dest.transform.position - dest.transform.forward * 0.8f, dest.isInsideFactory, dest.isInElevator, dest.isInHangarShipRoom);
            else
                Teleport.ToShip(p);
        }

        /// <summary>
        /// Compares straight-line distances and skips self, empty slots, uncontrolled players and
        /// dead players. A tie keeps the earlier player, and the result is null if nobody
        /// qualifies.
        /// </summary>
        static PlayerControllerB NearestFriend(PlayerControllerB me)
        {
            PlayerControllerB best = null;
            float bestDist = float.MaxValue;
            foreach (var q in StartOfRound.Instance.allPlayerScripts)
            {
                if (q == null || q == me || !q.isPlayerControlled || q.isPlayerDead) continue;
                float d = Vector3.Distance(q.transform.position, me.transform.position);
                if (d < bestDist) { bestDist = d; best = q; }
            }
            return best;
        }
    }

    /// <summary>Moves a player, to the ship or to a given spot.</summary>
    static class Teleport
    {
        /// <summary>
        /// Prefers middleOfShipNode, then the first spawn position. If neither exists, nobody is
        /// moved.
        /// </summary>
        internal static void ToShip(PlayerControllerB p)
        {
            var round = StartOfRound.Instance;
            var node = round.middleOfShipNode != null ? round.middleOfShipNode
                     : (round.playerSpawnPositions != null && round.playerSpawnPositions.Length > 0 ? round.playerSpawnPositions[0] : null);
            if (node != null) To(p, node.position, false, true, true);
        }

        /// <summary>
        /// Sets the player's inside, elevator and ship-room flags, and those of the items they
        /// carry, then teleports them to <paramref name="pos"/>.
        /// </summary>
        internal static void To(PlayerControllerB p, Vector3 pos, bool inside, bool elevator, bool shipRoom)
        {
            p.isInsideFactory = inside;
            p.isInElevator = elevator;
            p.isInHangarShipRoom = shipRoom;
            // Every carried item gets the same factory, elevator and ship-room state as the
            // player, so the items match where the player lands.
            foreach (var it in p.ItemSlots)
                if (it != null) { it.isInFactory = inside; p.SetItemInElevator(shipRoom, elevator, it); }
            p.TeleportPlayer(pos, false, 0f, false, true);
        }
    }

    // ---------------- Loot Dowser ----------------

    /// <summary>
    /// A two-pronged loot dowser. Held, it beeps faster the nearer the scrap and its tip glows
    /// warmer.
    /// </summary>
    class LootDowser : WareItem
    {
        Material _tip;
        Color _tipBase;
        Light _light;
        HDAdditionalLightData _hd;
        float _nextBeep, _nextScan;
        /// <summary>
        /// 99 stands in for the distance until the first scan.
        /// </summary>
        float _dist = 99f;
        /// <summary>
        /// Static, so the refresh timer and the cached object array are shared by every dowser.
        /// </summary>
        static float _nextRefresh;
        static GrabbableObject[] _all = new GrabbableObject[0];
        /// <summary>
        /// Built once on first use and then shared.
        /// </summary>
        static AudioClip _blip;
        static readonly Color Flame = new Color(1f, 0.62f, 0.25f);

        protected override string BundleModel => "item_dowser";
        protected override Vector3 GripPoint => new Vector3(0f, 0.07f, 0f);

        protected override void Wire(Transform m)
        {
            _tip = Bundle.GlowMat(m, "Gem", out _tipBase);
            _light = m.GetComponentInChildren<Light>(true);
            _hd = _light != null ? _light.GetComponent<HDAdditionalLightData>() : null;
        }

        protected override void BuildModel(Transform m)
        {
            var wood = new Color(0.45f, 0.30f, 0.16f);
            var wood2 = new Color(0.28f, 0.19f, 0.11f);
            Art.Box(m, "Handle", new Vector3(0, 0.07f, 0), new Vector3(0.03f, 0.14f, 0.03f), wood, 0f, 0.25f, default(Vector3));
            Art.Box(m, "ForkL", new Vector3(-0.045f, 0.19f, 0), new Vector3(0.02f, 0.13f, 0.02f), wood2, 0, 0.3f, new Vector3(0, 0, 28));
            Art.Box(m, "ForkR", new Vector3(0.045f, 0.19f, 0), new Vector3(0.02f, 0.13f, 0.02f), wood2, 0, 0.3f, new Vector3(0, 0, -28));
            var gem = Art.Box(m, "Gem", new Vector3(0, 0.15f, 0), new Vector3(0.04f, 0.04f, 0.04f), Flame, 0.1f, 0.9f, new Vector3(45, 0, 45));
            // Starts with black emission. Update drives the glow from the distance.
            _tip = Art.Mat(Flame, 0.1f, 0.9f, Color.black, false);
            gem.GetComponent<MeshRenderer>().sharedMaterial = _tip;

            var l = new GameObject("Light");
            l.transform.SetParent(m, false);
            l.transform.localPosition = new Vector3(0, 0.15f, 0);
            _light = l.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.60f, 0.28f);
            _light.range = 3f;
            _light.shadows = LightShadows.None;
            try { _hd = l.AddComponent<HDAdditionalLightData>(); _hd.range = 3f; } catch { }
        }

        static AudioClip Blip()
        {
            if (_blip != null) return _blip;
            // 3150 samples at 44100 Hz make a mono blip of about 71 ms at 1560 Hz. It fades in
            // over 1.25 ms and decays to about 12% by the end.
            int n = 3150;
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                d[i] = 0.45f * Mathf.Sin(1560f * 2f * Mathf.PI * t) * Mathf.Exp(-t * 30f) * Mathf.Clamp01(t * 800f);
            }
            _blip = AudioClip.Create("LP_Blip", n, 1, 44100, false);
            _blip.SetData(d, 0);
            return _blip;
        }

        /// <inheritdoc />
        public override void Update()
        {
            base.Update();
            bool held = isHeld && !isPocketed && playerHeldBy != null;
            // The light is on only while the dowser is in hand.
            if (_light != null) _light.enabled = held;

            // When not held, a bundled gem glows at 20% of its base colour and a box gem goes
            // black.
            if (!held) { Art.SetGlow(_tip, FromBundle ? _tipBase * 0.2f : UnityEngine.Color.black); return; }

            // The configured range is raised to at least 5 m.
            float range = Mathf.Max(5f, Plugin.DowserRange.Value);
            if (Time.time >= _nextScan)
            {
                // Each dowser rescans at most four times per second. Between scans, the last
                // distance is reused.
                _nextScan = Time.time + 0.25f;
                _dist = NearestScrap(range);
            }
            // near runs from 0 at the range edge to 1 on top of scrap. For example, range 20 and
            // distance 5 give 0.75. That yields an HD intensity of about 321, a beep every 0.425 s
            // and a pitch of 1.35.
            float near = 1f - Mathf.Clamp01(_dist / range);
            Art.SetGlow(_tip, FromBundle ? _tipBase * (0.2f + 6f * near * near) : new Color(1f, 0.5f, 0.15f) * (0.2f + 3.5f * near * near));
            // Lights without HDRP data fall back to the plain intensity.
            if (_hd != null) _hd.intensity = 40f + 500f * near * near;
            else _light.intensity = 0.2f + 2f * near;

            // When nothing is found, NearestScrap returns range + 1, so no beep plays.
            if (_dist < range && Time.time >= _nextBeep)
            {
                _nextBeep = Time.time + Mathf.Lerp(1.4f, 0.10f, near);
                var src = GetComponent<AudioSource>();
                if (src != null) { src.pitch = 0.9f + 0.6f * near; src.PlayOneShot(Blip(), 0.55f); }
            }
        }

        // The list of grabbable objects is refreshed every three seconds and shared by all dowsers.
        float NearestScrap(float range)
        {
            if (Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + 3f;
                // Refreshes at most every 3 s across all dowsers. Objects that spawn in between
                // are not seen until the next refresh.
                _all = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            }
            float best = float.MaxValue;
            Vector3 at = transform.position;
            foreach (var g in _all)
            {
                // Ignores this dowser and any item that is held, in the ship room or in the
                // elevator.
                if (g == null || g == this || g.isHeld || g.isInShipRoom || g.isInElevator) continue;
                // Counts only scrap with a positive value.
                if (g.itemProperties == null || !g.itemProperties.isScrap || g.scrapValue <= 0) continue;
                float d = Vector3.Distance(g.transform.position, at);
                if (d < best) best = d;
            }
            // Caps the result just past the range. For example, with range 20 an empty search
            // returns 21.
            return Mathf.Min(best, range + 1f);
        }
    }
}
