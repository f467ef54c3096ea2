/*
 * Defines several shop wares, each giving a bundle model name, a grip point and a procedural
 * fallback model built from Art boxes, plus two static timers that some wares drive. The
 * single-use wares follow the same activation path: call the base, ignore button release, repeat
 * presses and unheld use, apply the effect, play a sound, show a tip to the local holder only,
 * then call UseUp. Gilded keeps per-player deadlines keyed by client id and a per-day set of
 * network object ids it has already gilded, and NewDay clears both. Boost keeps one client-local
 * deadline that Tick enforces each time it is called. The seed grows only while planted, and once
 * grown the server alone spawns three gems and despawns the seed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace LanternPeddler
{
    internal enum Special
    {
        /// <summary>
        /// None is the first member, so it is the enum's default value of 0.
        /// </summary>
        None,
        Lantern,
        Bell,
        Rift,
        Dowser,
        Hourglass,
        Stew,
        Seed,
        Mystery,
        CarePackage,
        Couriers,
        Rekindle,
        LuckyToss,
        Rumor,
        Flask,
        Compass,
        CreditPouch,
        Hush,
        Unlock,
        Polish,
        BorrowedHour,
        Geode,
        Refresh,
    }

    // ---------------- The Gilded Hour ----------------

    internal class GildedHourglass : WareItem
    {
        /// <summary>
        /// Set before the effect runs, so a second press on the same instance returns early even
        /// before UseUp takes effect.
        /// </summary>
        private bool _used;

        protected override string BundleModel => "item_hourglass";
        protected override Vector3 GripPoint => new Vector3(0f, 0.115f, 0f);

        protected override void BuildModel(Transform m)
        {
            Color brass = new Color(0.82f, 0.64f, 0.22f), wood = new Color(0.36f, 0.24f, 0.12f), grain = new Color(1f, 0.82f, 0.4f);
            Art.Box(m, "Bottom", new Vector3(0f, 0.015f, 0f), new Vector3(0.12f, 0.03f, 0.12f), brass, 0.85f, 0.6f);
            Art.Box(m, "Top", new Vector3(0f, 0.215f, 0f), new Vector3(0.12f, 0.03f, 0.12f), brass, 0.85f, 0.6f);
            for (int i = 0; i < 2; i++)
                Art.Box(m, "Rod" + i, new Vector3(i == 0 ? -0.05f : 0.05f, 0.115f, 0f), new Vector3(0.015f, 0.17f, 0.015f), wood);

            var sandLow = Art.Box(m, "SandLow", new Vector3(0f, 0.06f, 0f), new Vector3(0.07f, 0.06f, 0.07f), grain);
            var sandHigh = Art.Box(m, "SandHigh", new Vector3(0f, 0.165f, 0f), new Vector3(0.05f, 0.05f, 0.05f), grain);
            // One material instance is created and assigned to both sand boxes, so they share it
            // instead of each getting its own.
            var mat = Art.Mat(grain, 0f, 0.4f, grain * 0.4f, true);
            sandHigh.GetComponent<MeshRenderer>().sharedMaterial = mat;
            sandLow.GetComponent<MeshRenderer>().sharedMaterial = mat;
            Art.Box(m, "Neck", new Vector3(0f, 0.115f, 0f), new Vector3(0.02f, 0.03f, 0.02f), grain);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (!buttonDown || _used || playerHeldBy == null) return;
            _used = true;
            // Keyed by the holder's playerClientId, so whoever holds the hourglass gets the
            // window, not necessarily the local player.
            Gilded.Start(playerHeldBy);
            var src = GetComponent<AudioSource>();
            if (src != null) { src.PlayOneShot(Art.Chime(), 0.9f); src.PlayOneShot(Art.Buy(), 0.6f); }
            // The tip rounds the raw config values, so a GildSeconds of 12.6 reads as 13.
            if (playerHeldBy == Peddler.Local && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Gilded hour!", "For " + Mathf.RoundToInt(Plugin.GildSeconds.Value) + " seconds, scrap you pick up is worth " + Mathf.RoundToInt(Plugin.GildBonus.Value) + "% more.");
            UseUp();
        }
    }

    internal static class Gilded
    {
        /// <summary>
        /// Maps playerClientId to the Time.time at which that player's gilded window ends.
        /// </summary>
        private static readonly Dictionary<ulong, float> Until = new Dictionary<ulong, float>();
        /// <summary>
        /// Network object ids already gilded today, so an item is boosted at most once until NewDay
        /// clears the set.
        /// </summary>
        private static readonly HashSet<ulong> Done = new HashSet<ulong>();

        /// <summary>
        /// Restarting replaces the deadline rather than extending it, with a 5-second floor. For
        /// example, GildSeconds 30 at time 100 gives a deadline of 130, and a GildSeconds of 2
        /// gives 105.
        /// </summary>
        internal static void Start(PlayerControllerB p) { Until[p.playerClientId] = Time.time + Mathf.Max(5f, Plugin.GildSeconds.Value); }
        /// <summary>
        /// Adds a one-second grace, so with a deadline of 130 the player stays active while
        /// Time.time is below 131.
        /// </summary>
        internal static bool Active(PlayerControllerB p) { return p != null && Until.TryGetValue(p.playerClientId, out float t) && Time.time < t + 1f; }

        internal static void NewDay() { Until.Clear(); Done.Clear(); }

        internal static void Apply(GrabbableObject g, PlayerControllerB who)
        {
            // Done.Add is checked last, so only scrap with a positive value gets recorded. A
            // repeat pickup of the same object fails the Add and leaves its value alone.
            if (g == null || g.itemProperties == null || !g.itemProperties.isScrap || g.scrapValue <= 0 || !Done.Add(g.NetworkObjectId)) return;
            // Rounds up. Scrap worth 40 with a 25% bonus becomes 50, and 33 becomes 41.25, which
            // rounds to 42. A negative bonus is clamped to 0, which leaves the value unchanged.
            int gilded = Mathf.CeilToInt(g.scrapValue * (1f + Mathf.Max(0f, Plugin.GildBonus.Value) / 100f));
            g.SetScrapValue(gilded);
            // Pushes the new value to clients. Any exception is swallowed, so the local
            // SetScrapValue still stands.
            try { RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { g.NetworkObject }, new int[] { gilded }); } catch { }
            if (who != null) Net.SendTipTo(who, "Gilded!", g.itemProperties.itemName + " is now worth " + gilded + ".");
        }
    }

    // ---------------- Peddler's Stew ----------------

    internal class PeddlerStew : WareItem
    {
        private bool _used;

        protected override string BundleModel => "item_stew";
        protected override Vector3 GripPoint => new Vector3(0f, 0.02f, 0f);

        protected override void BuildModel(Transform m)
        {
            Color ceramic = new Color(0.4f, 0.4f, 0.42f), soup = new Color(0.75f, 0.42f, 0.18f), bits = new Color(0.95f, 0.5f, 0.12f);
            Art.Box(m, "Bowl", new Vector3(0f, 0.035f, 0f), new Vector3(0.16f, 0.07f, 0.16f), ceramic, 0.5f, 0.4f);
            Art.Box(m, "Rim", new Vector3(0f, 0.075f, 0f), new Vector3(0.18f, 0.015f, 0.18f), ceramic * 0.8f, 0.5f, 0.4f);
            Art.Box(m, "Stew", new Vector3(0f, 0.07f, 0f), new Vector3(0.14f, 0.012f, 0.14f), soup, 0f, 0.7f);
            Art.Box(m, "Bit1", new Vector3(0.03f, 0.08f, 0.02f), new Vector3(0.03f, 0.02f, 0.03f), bits);
            Art.Box(m, "Bit2", new Vector3(-0.035f, 0.08f, -0.02f), new Vector3(0.025f, 0.02f, 0.025f), bits);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (!buttonDown || _used || playerHeldBy == null) return;
            _used = true;
            PlayerControllerB p = playerHeldBy;
            // Sets full health and clears the injury, bleeding and exhaustion-related state
            // directly on the holder's controller.
            p.health = 100;
            p.criticallyInjured = false;
            p.bleedingHeavily = false;
            p.sprintMeter = 1f;
            // Any animator failure is ignored so the rest of the heal still completes.
            try { if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("Limp", false); } catch { }
            if (p == Peddler.Local && HUDManager.Instance != null)
            {
                // Only the local holder's HUD is refreshed, since the HUD belongs to this client.
                HUDManager.Instance.UpdateHealthUI(100, false);
                HUDManager.Instance.DisplayTip("Warm and full.", "Health and stamina restored.");
            }
            var src = GetComponent<AudioSource>();
            if (src != null) src.PlayOneShot(Art.Chime(), 0.6f);
            UseUp();
        }
    }

    // ---------------- The Peddler's Seed ----------------

    internal class GemSeed : WareItem
    {
        /// <summary>
        /// Seconds spent planted. It pauses but never resets when picked up, so growth resumes
        /// where it left off.
        /// </summary>
        private float _grown;
        private Transform _sprout;
        /// <summary>
        /// Latches after the gems spawn, so Update stops growing and spawning.
        /// </summary>
        private bool _done;

        protected override string BundleModel => "item_seed";
        protected override Vector3 GripPoint => new Vector3(0f, 0.04f, 0f);

        /// <summary>
        /// The bundle model's sprout is found by its direct child name.
        /// </summary>
        protected override void Wire(Transform m) { _sprout = m.Find("Sprout"); }

        protected override void BuildModel(Transform m)
        {
            Color pod = new Color(0.35f, 0.24f, 0.13f), gem = new Color(1f, 0.6f, 0.22f);
            Art.Box(m, "Pod", new Vector3(0f, 0.04f, 0f), new Vector3(0.08f, 0.08f, 0.08f), pod, 0f, 0.3f, new Vector3(0f, 45f, 0f));
            _sprout = Art.Box(m, "Sprout", new Vector3(0f, 0.1f, 0f), new Vector3(0.02f, 0.05f, 0.02f), gem);
            _sprout.GetComponent<MeshRenderer>().sharedMaterial = Art.Mat(gem, 0.1f, 0.9f, new Color(1f, 0.45f, 0.12f) * 0.8f, true);
        }

        private bool Planted
        {
            // True only while the seed rests on the ground outside the facility, ship and
            // elevator, and not during the ship phase.
            get
            {
                return !isHeld && !isPocketed && hasHitGround && !isInFactory && !isInShipRoom
                    && !isInElevator && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase;
            }
        }

        public override void Update()
        {
            base.Update();
            if (_done) return;
            if (Planted) _grown += Time.deltaTime;
            // Growth fraction from 0 to 1. With SeedSeconds 60 and 30 planted seconds, f is 0.5.
            // Config values below 10 are treated as 10.
            float f = Mathf.Clamp01(_grown / Mathf.Max(10f, Plugin.SeedSeconds.Value));
            if (_sprout != null)
            {
                // The bundle sprout scales uniformly from 0.35 to 1.25. The procedural sprout
                // grows from 0.05 to 0.17 tall and rises so its base stays on the pod.
                if (FromBundle) _sprout.localScale = Vector3.one * (0.35f + 0.9f * f);
                else
                {
                    _sprout.localScale = new Vector3(0.02f + 0.05f * f, 0.05f + 0.12f * f, 0.02f + 0.05f * f);
                    _sprout.localPosition = new Vector3(0f, 0.1f + 0.06f * f, 0f);
                }
            }
            // Only the server spawns and despawns. Clients keep updating visuals until the despawn
            // reaches them.
            if (f >= 1f && IsServer)
            {
                _done = true;
                // Each gem appears 0.3 above the seed, plus a random offset within a 0.2 radius so
                // the three don't overlap.
                for (int i = 0; i < 3; i++) Peddler.SpawnItem(Plugin.GemItem, transform.position + Vector3.up * 0.3f + UnityEngine.Random.insideUnitSphere * 0.2f, false);
                var netObj = GetComponent<NetworkObject>();
                if (netObj != null && netObj.IsSpawned) netObj.Despawn(true);
            }
        }
    }

    // ---------------- Warmth Flask ----------------

    internal class WarmthFlask : WareItem
    {
        private bool _used;

        protected override string BundleModel => "item_flask";
        protected override Vector3 GripPoint => new Vector3(0f, 0.07f, 0f);

        protected override void BuildModel(Transform m)
        {
            Color tin = new Color(0.78f, 0.42f, 0.24f), yarn = new Color(0.35f, 0.22f, 0.12f), cork = new Color(0.62f, 0.46f, 0.3f);
            Art.Box(m, "Body", new Vector3(0f, 0.075f, 0f), new Vector3(0.1f, 0.13f, 0.045f), tin, 0.85f, 0.6f);
            Art.Box(m, "Wrap", new Vector3(0f, 0.07f, 0f), new Vector3(0.104f, 0.05f, 0.049f), yarn);
            Art.Box(m, "Neck", new Vector3(0f, 0.16f, 0f), new Vector3(0.026f, 0.03f, 0.026f), tin, 0.85f, 0.6f);
            Art.Box(m, "Cork", new Vector3(0f, 0.185f, 0f), new Vector3(0.022f, 0.022f, 0.022f), cork);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (!buttonDown || _used || playerHeldBy == null) return;
            _used = true;
            // Duration has a 5-second floor.
            float secs = Mathf.Max(5f, Plugin.FlaskSeconds.Value);
            // Boost is a static, client-local timer, so only the holder's own client starts it.
            if (playerHeldBy == Peddler.Local)
            {
                Boost.Start(secs);
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip("Warm all the way down.", "You won't tire for " + Mathf.RoundToInt(secs) + " seconds.");
            }
            var src = GetComponent<AudioSource>();
            if (src != null) src.PlayOneShot(Snd.Get("deliver", Art.Chime()), 0.6f);
            UseUp();
        }
    }

    // Per-client temporary stamina boost (sprint without tiring).
    internal static class Boost
    {
        /// <summary>
        /// Time.time at which the current boost ends. Zero or any past time means no boost.
        /// </summary>
        private static float _until;
        /// <summary>
        /// Stacks with an active boost. At time 100 with a deadline of 120, adding 30 gives 150. If
        /// the boost has expired, it counts from now.
        /// </summary>
        internal static void Start(float secs) { _until = Mathf.Max(_until, Time.time) + secs; }
        internal static void Clear() { _until = 0f; }
        internal static void Tick()
        {
            // While active, each call pins the local player's sprint meter full and clears
            // exhaustion. It does nothing for a dead or missing local player.
            if (Time.time >= _until) return;
            var me = Peddler.Local;
            if (me == null || me.isPlayerDead) return;
            me.sprintMeter = 1f;
            me.isExhausted = false;
        }
    }

    // ---------------- The Wayfinder ----------------

    internal class WayfinderCompass : WareItem
    {
        private Transform _pivot;
        /// <summary>
        /// Phase accumulator for the needle's sine sway, shared by the searching and pointing
        /// modes.
        /// </summary>
        private float _wobble;

        protected override string BundleModel => "item_compass";
        protected override Vector3 GripPoint => new Vector3(0f, 0.01f, 0f);
        protected override Vector3 HoldOffset => new Vector3(0.2f, -0.24f, 0.42f);

        /// <summary>
        /// Searches every descendant, inactive ones included, because the bundle model may nest the
        /// pivot at any depth.
        /// </summary>
        protected override void Wire(Transform m) { _pivot = Find(m, "NeedlePivot"); }

        private static Transform Find(Transform t, string name)
        {
            // GetComponentsInChildren also returns t itself, so the root can match too.
            foreach (var c in t.GetComponentsInChildren<Transform>(true)) if (c.name == name) return c;
            return null;
        }

        protected override void BuildModel(Transform m)
        {
            Color brass = new Color(0.78f, 0.6f, 0.22f), face = new Color(0.93f, 0.86f, 0.68f), needle = new Color(1f, 0.6f, 0.22f);
            Art.Box(m, "Case", new Vector3(0f, 0.015f, 0f), new Vector3(0.11f, 0.03f, 0.11f), brass, 0.85f, 0.6f);
            Art.Box(m, "Face", new Vector3(0f, 0.031f, 0f), new Vector3(0.088f, 0.004f, 0.088f), face);
            _pivot = new GameObject("NeedlePivot").transform;
            _pivot.SetParent(m, false);
            _pivot.localPosition = new Vector3(0f, 0.037f, 0f);
            var arrow = Art.Box(_pivot, "Needle", new Vector3(0f, 0f, 0.02f), new Vector3(0.01f, 0.005f, 0.042f), needle);
            arrow.GetComponent<MeshRenderer>().sharedMaterial = Art.Mat(needle, 0f, 0.6f, new Color(1f, 0.45f, 0.12f) * 1.5f, true);
        }

        public override void Update()
        {
            base.Update();
            if (_pivot == null) return;
            // When held, the holder's location decides inside or outside. Otherwise the item's own
            // flag decides.
            bool inside = playerHeldBy != null ? playerHeldBy.isInsideFactory : isInFactory;
            Vector3 target;
            if (!Target(inside, out target))
            {
                // With no target, the needle sweeps back and forth up to 140 degrees, like a
                // searching needle.
                _wobble += Time.deltaTime * 3f;
                _pivot.localRotation = Quaternion.Euler(0f, Mathf.Sin(_wobble) * 140f, 0f);
                return;
            }
            // Uses the case's up axis so the needle turns within the compass face even when the
            // compass is tilted.
            Vector3 up = _pivot.parent != null ? _pivot.parent.up : Vector3.up;
            Vector3 flat = Vector3.ProjectOnPlane(target - _pivot.position, up);
            // Skips the frame when the target is straight above or below, since LookRotation would
            // get a near-zero direction.
            if (flat.sqrMagnitude < 0.0001f) return;
            _wobble += Time.deltaTime * 7f;
            Quaternion want = Quaternion.LookRotation(flat, up) * Quaternion.Euler(0f, Mathf.Sin(_wobble) * 2.5f, 0f);
            // Frame-rate independent smoothing. At 60 fps it covers about 9.5% of the remaining
            // angle each frame.
            _pivot.rotation = Quaternion.Slerp(_pivot.rotation, want, 1f - Mathf.Exp(-Time.deltaTime * 6f));
        }

        private static bool Target(bool inside, out Vector3 at)
        {
            // Inside, it points to the main entrance, and a returned Vector3.zero counts as not
            // found. Outside, it points to the ship's middle node, or the elevator transform if
            // that node is missing. It returns false in the ship phase or on any exception, so the
            // needle sweeps instead.
            at = Vector3.zero;
            var s = StartOfRound.Instance;
            if (s == null || s.inShipPhase) return false;
            try
            {
                if (inside)
                {
                    at = RoundManager.FindMainEntrancePosition(true, false);
                    return at != Vector3.zero;
                }
                Transform outside = s.middleOfShipNode != null ? s.middleOfShipNode : s.elevatorTransform;
                if (outside == null) return false;
                at = outside.position;
                return true;
            }
            catch { return false; }
        }
    }

    // ---------------- The Peddler's Note ----------------

    internal class PeddlerNote : WareItem
    {
        /// <summary>
        /// Shown in full as the tip body when the local holder activates the note.
        /// </summary>
        internal const string Text =
            "Sorry friends, had to pack up. There's a GHOST about and I am terribly scared of ghosts. " +
            "Not staying one more minute. Keep your gems safe for me.  - the Peddler";

        protected override Vector3 HoldOffset => new Vector3(0.16f, -0.12f, 0.42f);
        protected override Vector3 GripPoint => new Vector3(-0.08f, 0.01f, -0.05f);

        protected override void BuildModel(Transform m)
        {
            Color paper = new Color(0.82f, 0.76f, 0.6f), fold = new Color(0.74f, 0.68f, 0.52f), ink = new Color(0.12f, 0.09f, 0.07f), seal = new Color(0.55f, 0.08f, 0.06f);
            Art.Box(m, "Sheet", new Vector3(-0.045f, 0.006f, 0f), new Vector3(0.095f, 0.008f, 0.15f), paper, 0f, 0.15f);
            Art.Box(m, "Fold", new Vector3(0.048f, 0.012f, 0f), new Vector3(0.095f, 0.008f, 0.15f), fold, 0f, 0.15f, new Vector3(0f, 0f, 8f));
            for (int i = 0; i < 6; i++)
            {
                // Line lengths 0.06, 0.072, 0.084, 0.06 and 0.072, from (i*7)%3 cycling 0, 1, 2.
                // The last line is a short 0.035.
                float len = i == 5 ? 0.035f : (0.06f + 0.012f * ((i * 7) % 3));
                // Each line's right edge sits at x = -0.015, so the rows end flush on the right.
                // Rows step 0.019 apart in z, starting at z = 0.05.
                Art.Box(m, "Line" + i, new Vector3(-0.05f + (0.07f - len) * 0.5f, 0.0105f, 0.05f - i * 0.019f), new Vector3(len, 0.0012f, 0.004f), ink, 0f, 0.1f);
            }
            Art.Box(m, "Seal", new Vector3(0.05f, 0.02f, -0.045f), new Vector3(0.022f, 0.006f, 0.022f), seal, 0f, 0.5f, new Vector3(0f, 45f, 8f));
        }

        public override void Start()
        {
            base.Start();
            var node = GetComponentInChildren<ScanNodeProperties>();
            // Replaces the scan node's subtext with a short quote from the note.
            if (node != null) node.subText = "\"Scared of ghosts. Gone.\"";
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Only the local holder sees the text. There is no UseUp, so the note can be read
            // again and again.
            if (!buttonDown || playerHeldBy == null || playerHeldBy != Peddler.Local) return;
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("A hastily scrawled note", Text);
        }
    }
}
