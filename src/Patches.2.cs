using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LanternPeddler
{
    internal static class Patches
    {
        private static bool _today;
        private static bool _decided;
        private static bool _peddlerDay;    // does THIS level roll "The Peddler is out today"

        internal static void Apply(Harmony h)
        {
            TradeMenu.Ensure();
            var t = typeof(Patches);
            // Runs last among other prefixes so this share is set after any other changes to the
            // scrap table.
            var big = AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel");
            if (big != null)
                h.Patch(big, prefix: new HarmonyMethod(t, nameof(BeforeScrapSpawn)) { priority = Priority.Last },
                             postfix: new HarmonyMethod(t, nameof(AfterScrapSpawn)) { priority = Priority.Last });

            Post(h, AccessTools.Method(typeof(RoundManager), "DespawnPropsAtEndOfRound"), nameof(EndOfRound));
            Post(h, AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc"), nameof(LevelReady));
            Post(h, AccessTools.Method(typeof(StartOfRound), "Awake"), nameof(NewLobby));
            Post(h, AccessTools.Method(typeof(GrabbableObject), "GrabItemOnClient"), nameof(Grabbed));

            var send = AccessTools.Method(typeof(HUDManager), "SubmitChat_performed");
            if (send != null)
                h.Patch(send, prefix: new HarmonyMethod(t, nameof(ChatCommand)));

            // While a trade menu is open, swallow the local player's inputs.
            foreach (var m in new[] {
                "ActivateItem_performed", "ActivateItem_canceled", "Interact_performed",
                "ItemSecondaryUse_performed", "ItemTertiaryUse_performed", "SwitchItem_performed",
                "Discard_performed", "Jump_performed", "Crouch_performed", "OpenMenu_performed",
                "InspectItem_performed", "QEItemInteract_performed" })
            {
                // Methods that are missing are skipped, and a failed hook only logs a warning, so
                // the rest still apply.
                var mi = AccessTools.Method(typeof(PlayerControllerB), m);
                if (mi == null) continue;
                try { h.Patch(mi, prefix: new HarmonyMethod(t, nameof(BlockWhileTrading))); }
                catch (Exception e) { Plugin.Log.LogWarning("Could not hook " + m + ": " + e.Message); }
            }
        }

        private static void Post(Harmony h, MethodInfo target, string name)
        {
            if (target == null) { Plugin.Log.LogWarning("Peddler: missing game method for " + name); return; }
            try { h.Patch(target, postfix: new HarmonyMethod(typeof(Patches), name)); }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler: could not hook " + target.Name + ": " + e.Message); }
        }

        /// <summary>Skips the method while the local player is in a trade menu.</summary>
        private static bool BlockWhileTrading(PlayerControllerB __instance) => !TradeMenu.IsOpenFor(__instance);

        // ------------------------------------------------------------------ day roll
        private static void NewLobby()
        {
            _decided = false;
            _today = false;
            Plugin.ResetPool();
            Plugin.CopyHandling();
            if (Plugin.Fights.Value)
                try { Combat.EnsurePatched(); }
                catch (Exception e) { Plugin.Log.LogWarning("Peddler combat setup: " + e.Message); }
        }

        private static void Decide()
        {
            // The roll happens once per round, whichever hook reaches it first; only NewLobby and
            // EndOfRound clear this flag.
            if (_decided) return;
            _decided = true;
            // Clamping means a setting of 0 or below never rolls true and 100 or above always
            // does.
            _today = UnityEngine.Random.Range(0, 100) < Mathf.Clamp(Plugin.SpawnChance.Value, 0, 100);
            // Kept apart from _today because PlacePeddler clears _today once he is out, while the
            // gem share and top-up for the rest of the day still read this.
            _peddlerDay = _today;
            var level = RoundManager.Instance != null && RoundManager.Instance.currentLevel != null
                ? RoundManager.Instance.currentLevel.PlanetName : "?";
            Plugin.Log.LogInfo("Peddler roll on " + level + ": " + (_today ? "he's out today." : "not today."));
        }

        // ------------------------------------------------------------------ gems
        /// <summary>
        /// Sets the Green Gem share of the level's scrap table, using the higher
        /// Peddler-day share when he is out today.
        /// </summary>
        private static void BeforeScrapSpawn(RoundManager __instance)
        {
            try
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                Decide();

                var lvl = __instance.currentLevel;
                if (lvl == null || lvl.spawnableScrap == null) return;

                int total = 0;
                // The gem's own entry is left out of the total, so running this twice gives the
                // same weight instead of feeding on itself.
                foreach (var e in lvl.spawnableScrap)
                    if (e != null && e.spawnableItem != Plugin.GemItem) total += Mathf.Max(0, e.rarity);
                // With no other weighted scrap there is nothing to take a share of, and the table
                // is left as it is.
                if (total <= 0) return;

                // Capped at 90% so 1 - share never reaches zero in the division below.
                float share = Mathf.Clamp(_peddlerDay ? Plugin.GemSharePeddlerDay.Value : Plugin.GemShare.Value, 0, 90) / 100f;
                // Solves target / (total + target) = share, so the gem ends up as that fraction of
                // the whole table. Example: total 300, share 0.25 gives 300 * 0.25 / 0.75 = 100,
                // and 100 of 400 is 25%. Any nonzero share yields at least 1.
                int target = share <= 0f ? 0 : Mathf.Max(1, Mathf.RoundToInt(total * share / (1f - share)));

                var existing = lvl.spawnableScrap.Find(e => e != null && e.spawnableItem == Plugin.GemItem);
                // An existing gem entry is overwritten, even down to 0, and a new one is only
                // added when it would carry weight.
                if (existing != null) existing.rarity = target;
                else if (target > 0) lvl.spawnableScrap.Add(new SpawnableItemWithRarity(Plugin.GemItem, target));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler day setup failed: " + e.Message); }
        }

        /// <summary>
        /// Extra Green Gems straight into the facility after the normal scrap has spawned,
        /// each onto a navmesh point near one of the map's real scrap spawn spots.
        /// </summary>
        private static void TopUpGems(RoundManager rm)
        {
            // Negative settings count as zero, which makes the top-up a no-op.
            int wanted = Mathf.Max(0, _peddlerDay ? Plugin.GemMinPeddlerDay.Value : Plugin.GemMin.Value);

            int inside = 0;
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GreenGem>())
                if (g != null && !g.isInShipRoom && !g.isInElevator && !g.isHeld) inside++;
            if (inside >= wanted) return;

            var spots = new List<Vector3>();
            foreach (var spawn in UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>())
                if (spawn != null) spots.Add(spawn.transform.position);
            // Falls back to the indoor nodes when the map has no scrap spawn spots.
            if (spots.Count == 0)
                foreach (var n in Peddler.Nodes(false))
                    if (n != null) spots.Add(n.transform.position);

            int placed = 0;
            // At most 80 attempts; the first 40 search 3 units around a spot and the rest widen to
            // 8. Spots may repeat, so gems can cluster.
            for (int tries = 0; tries < 80 && inside + placed < wanted && spots.Count > 0; tries++)
            {
                var around = spots[UnityEngine.Random.Range(0, spots.Count)];
                if (!NavMesh.SamplePosition(around, out var hit, tries < 40 ? 3f : 8f, NavMesh.AllAreas)) continue;
                // Lifted 0.4 above the navmesh so the item doesn't spawn inside the floor.
                Peddler.SpawnItem(Plugin.GemItem, hit.position + Vector3.up * 0.4f, true);
                placed++;
            }
            if (placed > 0)
                Plugin.Log.LogInfo("Placed " + placed + " extra Green Gems inside (" + (inside + placed) + " in total).");
            else if (inside < wanted)
                Plugin.Log.LogWarning("Couldn't find anywhere inside to place Green Gems on this moon.");
        }

        /// <summary>
        /// Runs on the host only; each step has its own try so one failure doesn't stop the others.
        /// </summary>
        private static void AfterScrapSpawn(RoundManager __instance)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            Decide();

            try { Choir.RollToday(); }
            catch (Exception e) { Plugin.Log.LogWarning("Choir roll failed: " + e.Message); }
            try { TopUpGems(__instance); }
            catch (Exception e) { Plugin.Log.LogWarning("Gem top-up failed: " + e.Message); }

            try { if (_today) PlacePeddler(); }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler spawn failed: " + e.Message); }
        }

        /// <summary>
        /// Fallback once the level has finished generating: places him if today's roll
        /// says so and he isn't out yet.
        /// </summary>
        private static void LevelReady(RoundManager __instance)
        {
            try
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                if (StartOfRound.Instance == null || __instance.currentLevel == null) return;
                if (!_decided)
                {
                    // Levels without scrap only get a roll here when that is allowed.
                    if (__instance.currentLevel != null &&
                        !__instance.currentLevel.spawnEnemiesAndScrap && !Plugin.SpawnNoLoot.Value) return;
                    Decide();
                }
                // Runs after AfterScrapSpawn when scrap spawned, so both the cleared _today and
                // the Peddler count guard against a double spawn.
                if (_today && Peddler.All.Count == 0) PlacePeddler();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler late spawn failed: " + e.Message); }
        }

        private static void PlacePeddler()
        {
            var roams = Plugin.Roams.Value;
            // Any value other than "Outside" or "Either" means inside.
            bool outside = roams == "Outside" || (roams == "Either" && UnityEngine.Random.value < 0.5f);

            bool found = TryNodes(outside, out var pos);
            // When the chosen side has no usable node, the other side is tried and the recorded
            // side flipped to match.
            if (!found && TryNodes(!outside, out pos)) { found = true; outside = !outside; }
            // Door and ship anchors are all outside, so he is marked as outdoors.
            if (!found && TryAnchors(out pos)) { found = true; outside = true; }
            if (!found)
            {
                Plugin.Log.LogWarning("No walkable ground found for the Peddler on this moon; he stays away today.");
                return;
            }

            // Instantiated first so Outdoors is set on the component before the network spawn.
            var go = UnityEngine.Object.Instantiate(Plugin.PeddlerPrefab, pos,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            go.GetComponent<Peddler>().Outdoors = outside;
            go.GetComponent<NetworkObject>().Spawn(true);

            // Cleared so LevelReady and later calls in the same round don't place a second
            // Peddler.
            _today = false;
            Plugin.Log.LogInfo("The Peddler is out today, roaming " + (outside ? "outside." : "inside the facility."));
        }

        /// <summary>A random on-navmesh spot from the moon's own spawn points.</summary>
        private static bool TryNodes(bool outside, out Vector3 pos)
        {
            pos = Vector3.zero;
            var nodes = Peddler.Nodes(outside);
            int n = 0;
            // Only non-null nodes are counted; null entries are still drawn below and simply
            // skipped.
            foreach (var x in nodes) if (x != null) n++;
            if (n == 0) return false;
            // 40 random draws, the first 20 searching within 3 units and the rest within 10.
            for (int i = 0; i < 40; i++)
            {
                var a = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                if (a == null) continue;
                if (!NavMesh.SamplePosition(a.transform.position, out var hit, i < 20 ? 3f : 10f, NavMesh.AllAreas))
                    continue;
                pos = hit.position;
                return true;
            }
            return false;
        }

        /// <summary>Last resort for outdoor day: right beside a real door or the ship.</summary>
        private static bool TryAnchors(out Vector3 pos)
        {
            pos = Vector3.zero;
            var points = new List<Vector3>();
            foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                if (e != null && e.isEntranceToBuilding) points.Add(e.transform.position);
            var sor = StartOfRound.Instance;
            if (sor != null && sor.shipLandingPosition != null)
                points.Add(sor.shipLandingPosition.position + sor.shipLandingPosition.forward * 12f);
            foreach (var p in points)
            {
                // The first anchor with navmesh within 20 units wins, so building entrances come
                // before the ship.
                if (!NavMesh.SamplePosition(p, out var hit, 20f, NavMesh.AllAreas)) continue;
                pos = hit.position;
                return true;
            }
            return false;
        }

        // ------------------------------------------------------- chat-command fallback
        private static bool ChatCommand(HUDManager __instance)
        {
            try
            {
                if (!Plugin.ChatCommand.Value || __instance == null || __instance.chatTextField == null) return true;
                // Trimmed and lower-cased, so "/Peddler " also matches.
                var text = (__instance.chatTextField.text ?? string.Empty).Trim().ToLowerInvariant();
                // Returning false skips the game's own send, so the command never reaches chat.
                if (text == "/choir") return SummonChoir(__instance);
                if (text != "/peddler") return true;

                // Cleared and the input closed before the host check, so the text is swallowed on
                // clients too.
                __instance.chatTextField.text = string.Empty;
                var me = Peddler.Local;
                if (me != null) { me.isTypingChat = false; __instance.chatTextField.DeactivateInputField(); }

                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                {
                    __instance.DisplayTip("Lantern Peddler", "Only the host can summon the Peddler.", false, false, "LC_Tip1");
                    return false;
                }
                if (me == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
                {
                    __instance.DisplayTip("Lantern Peddler", "Land on a moon first.", false, false, "LC_Tip1");
                    return false;
                }

                var ahead = me.transform.position + me.transform.forward * 2.5f;
                // Tries 2.5 units in front of the player first, then the player's own spot.
                if (!NavMesh.SamplePosition(ahead, out var hit, 6f, NavMesh.AllAreas) &&
                    !NavMesh.SamplePosition(me.transform.position, out hit, 6f, NavMesh.AllAreas))
                {
                    __instance.DisplayTip("Lantern Peddler", "No room for him here.", false, false, "LC_Tip1");
                    return false;
                }
                var facing = me.transform.position - hit.position;
                // Kept flat so he only turns on the vertical axis to face the player.
                facing.y = 0f;
                var go = UnityEngine.Object.Instantiate(Plugin.PeddlerPrefab, hit.position,
                    facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity);
                go.GetComponent<Peddler>().Outdoors = !me.isInsideFactory;
                go.GetComponent<NetworkObject>().Spawn(true);
                __instance.DisplayTip("Lantern Peddler", "A lantern flickers to life nearby...", false, false, "LC_Tip1");
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler chat command failed: " + e.Message); return true; }
        }

        private static bool SummonChoir(HUDManager hud)
        {
            hud.chatTextField.text = string.Empty;
            var me = Peddler.Local;
            if (me != null) { me.isTypingChat = false; hud.chatTextField.DeactivateInputField(); }

            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            {
                hud.DisplayTip("The Choir", "Only the host can summon it.", false, false, "LC_Tip1");
                return false;
            }
            if (me == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            {
                hud.DisplayTip("The Choir", "Land on a moon first.", false, false, "LC_Tip1");
                return false;
            }

            // Try a bit ahead first, fall back to closer in front of them.
            var choir = Choir.SpawnAt(me.transform.position + me.transform.forward * 8f);
            // The second attempt only happens when the first returned null.
            if (choir == null) choir = Choir.SpawnAt(me.transform.position + me.transform.forward * 3f);

            if (choir != null && Plugin.PipeSpawns.Value)
                Peddler.SpawnItem(Plugin.PipeItem, me.transform.position - me.transform.forward * 1.2f + Vector3.up * 0.3f, me.isInsideFactory);

            hud.DisplayTip("The Choir",
                choir != null ? "Somewhere ahead, three voices begin to sing..." : "No room for it here.",
                false, false, "LC_Tip1");
            return false;
        }

        // ------------------------------------------------------------------ gilding
        private static void Grabbed(GrabbableObject __instance)
        {
            try
            {
                var me = Peddler.Local;
                // Only scrap counts, and only while the local player is gilded.
                if (__instance == null || !Gilded.Active(me) || __instance.itemProperties == null ||
                    !__instance.itemProperties.isScrap) return;
                Net.SendGild(__instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gild check failed: " + e.Message); }
        }

        // ------------------------------------------------------------------ tidy up
        private static void EndOfRound()
        {
            _decided = false;
            // Resets the roll so the next round gets a fresh one.
            _today = false;
            Choir.NewDay();
            Gilded.NewDay();
            Combat.Clear();
            Boost.Clear();
            // Menus and local state are cleared on every client, before the host-only despawn
            // below.
            TradeMenu.Close();
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            // Iterates over copies, since despawning can change these lists. Each despawn is
            // wrapped so one failure doesn't stop the rest.
            foreach (var p in Peddler.All.ToArray())
                try { if (p != null && p.IsSpawned) p.NetworkObject.Despawn(); } catch { }
            foreach (var c in Choir.All.ToArray())
                try { if (c != null && c.IsSpawned) c.NetworkObject.Despawn(); } catch { }
        }
    }
}
