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
    /// <summary>Spawn rolls and game-flow hooks. Spawning only happens on the host.</summary>
    internal static class Patches
    {
        private static bool _today, _decided, _peddlerDay;

        internal static void Apply(Harmony h)
        {
            TradeMenu.Ensure();
            // A failed Angel patch is logged and the other hooks are still applied.
            try { Angel.Patch(h); } catch (Exception e) { Plugin.Log.LogWarning("Angel patches failed: " + e.Message); }
            // Around the game's scrap spawn: set the Green Gem weight before, top up gems and place the Peddler after
            var mi = AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel");
            if (mi != null)
            {
                h.Patch(mi,
                    prefix: new HarmonyMethod(typeof(Patches), nameof(BeforeScrapSpawn)) { priority = Priority.Last },
                    postfix: new HarmonyMethod(typeof(Patches), nameof(AfterScrapSpawn)) { priority = Priority.Last });
            }
            Post(h, AccessTools.Method(typeof(RoundManager), "DespawnPropsAtEndOfRound"), nameof(EndOfRound));
            // Fallback once the level finishes generating: roll the day and place the Peddler if nothing did yet
            Post(h, AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc"), nameof(LevelReady));
            // A new lobby: reset the day's state and the pool
            Post(h, AccessTools.Method(typeof(StartOfRound), "Awake"), nameof(NewLobby));
            Post(h, AccessTools.Method(typeof(GrabbableObject), "GrabItemOnClient"), nameof(Grabbed));
            // Chat commands /peddler, /choir and /angel; these are swallowed and never sent
            var submit = AccessTools.Method(typeof(HUDManager), "SubmitChat_performed");
            if (submit != null) h.Patch(submit, prefix: new HarmonyMethod(typeof(Patches), nameof(ChatCommand)));
            // Lock the player's controls while a trade menu is open
            foreach (var nm in new[] { "ActivateItem_performed", "ActivateItem_canceled", "Interact_performed",
                                       "ItemSecondaryUse_performed", "ItemTertiaryUse_performed", "SwitchItem_performed",
                                       "Discard_performed", "Jump_performed", "Crouch_performed",
                                       "OpenMenu_performed", "InspectItem_performed", "QEItemInteract_performed" })
            {
                var m = AccessTools.Method(typeof(PlayerControllerB), nm);
                // Controls that don't exist in this game build are skipped.
                if (m == null) continue;
                try { h.Patch(m, prefix: new HarmonyMethod(typeof(Patches), nameof(BlockWhileTrading))); }
                catch (Exception e) { Plugin.Log.LogWarning("Could not hook " + nm + ": " + e.Message); }
            }
        }

        private static void Post(Harmony h, MethodInfo target, string name)
        {
            if (target == null) { Plugin.Log.LogWarning("Peddler: missing game method for " + name); return; }
            try { h.Patch(target, postfix: new HarmonyMethod(typeof(Patches), name)); }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler: could not hook " + target.Name + ": " + e.Message); }
        }

        /// <summary>While a trade menu is open, no input goes to your character.</summary>
        private static bool BlockWhileTrading(PlayerControllerB __instance) => !TradeMenu.IsOpenFor(__instance);

        private static void NewLobby()
        {
            // A new lobby starts without a roll, so the next landing decides afresh.
            _decided = false; _today = false;
            Plugin.ResetPool();
            Plugin.CopyHandling();
            if (Plugin.Fights.Value) { try { Combat.EnsurePatched(); } catch (Exception e) { Plugin.Log.LogWarning("Peddler combat setup: " + e.Message); } }
        }

        private static void Decide()
        {
            // Several hooks call this in one round; only the first call rolls. EndOfRound and
            // NewLobby clear _decided for the next landing.
            if (_decided) return;
            _decided = true;
            // Range(0, 100) on ints gives 0..99, so a chance of 100 always rolls true and 0 never
            // does.
            _today = UnityEngine.Random.Range(0, 100) < Mathf.Clamp(Plugin.SpawnChance.Value, 0, 100);
            // PlacePeddler clears _today once he is out, so the gem share and minimum read this
            // copy. Only Decide changes it.
            _peddlerDay = _today; // kept for the gem settings after the Peddler has been placed
            Plugin.Log.LogInfo("Peddler roll on " + (RoundManager.Instance != null && RoundManager.Instance.currentLevel != null
                ? RoundManager.Instance.currentLevel.PlanetName : "?") + ": " + (_today ? "he's out today." : "not today."));
        }

        private static void BeforeScrapSpawn(RoundManager __instance)
        {
            try
            {
                // Only the host changes spawn weights; clients get the scrap over the network.
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                Decide();
                var lvl = __instance.currentLevel;
                if (lvl == null || lvl.spawnableScrap == null) return;

                // Set the Green Gem weight so it makes up the configured share of the level's scrap weight
                int top = 0;
                foreach (var sp in lvl.spawnableScrap)
                    if (sp != null && sp.spawnableItem != Plugin.GemItem) top += Mathf.Max(0, sp.rarity);
                // If no other scrap has weight, there is nothing to take a share of, so the gem
                // entry is left as it is.
                if (top <= 0) return;

                float share = Mathf.Clamp(_peddlerDay ? Plugin.GemSharePeddlerDay.Value : Plugin.GemShare.Value, 0, 90) / 100f;
                // Picks a gem weight g with g / (top + g) = share, so g = top * share / (1 -
                // share). For example, top 300 at 25% gives 300 * 0.25 / 0.75 = 100, and 100 / 400
                // = 25%. Capping the share at 90% keeps the divisor at 0.1 or more. Max(1, ...)
                // stops a small non-zero share from rounding down to no gems.
                int gemRarity = share <= 0f ? 0 : Mathf.Max(1, Mathf.RoundToInt(top * share / (1f - share)));

                var entry = lvl.spawnableScrap.Find(x => x != null && x.spawnableItem == Plugin.GemItem);
                if (entry != null) entry.rarity = gemRarity;
                else if (gemRarity > 0) lvl.spawnableScrap.Add(new SpawnableItemWithRarity(Plugin.GemItem, gemRarity));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler day setup failed: " + e.Message); }
        }

        // Top the Green Gems up to the minimum, inside. Counts off the live scene so it works from any hook
        private static void TopUpGems(RoundManager rm)
        {
            int target = Mathf.Max(0, _peddlerDay ? Plugin.GemMinPeddlerDay.Value : Plugin.GemMin.Value);
            int have = 0;
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GreenGem>())
                if (g != null && !g.isInShipRoom && !g.isInElevator && !g.isHeld) have++;
            if (have >= target) return;

            // Candidate spots: the game's own inside scrap spawn points, then all its scrap nodes
            var anchors = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>();
            var spots = new List<Vector3>();
            foreach (var a in anchors) if (a != null) spots.Add(a.transform.position);
            // Scrap nodes are used only when the level has no RandomScrapSpawn at all.
            if (spots.Count == 0)
                foreach (var n in Peddler.Nodes(false)) if (n != null) spots.Add(n.transform.position);

            int added = 0;
            // Stops after 80 attempts even if the target isn't met. The first 40 snap within 3 m
            // and the rest within 8 m. A spot can be picked again, so gems may stack.
            for (int t = 0; t < 80 && have + added < target && spots.Count > 0; t++)
            {
                var pos = spots[UnityEngine.Random.Range(0, spots.Count)];
                if (!NavMesh.SamplePosition(pos, out var hit, t < 40 ? 3f : 8f, NavMesh.AllAreas)) continue;
                Peddler.SpawnItem(Plugin.GemItem, hit.position + Vector3.up * 0.4f, inFactory: true);
                added++;
            }
            if (added > 0) Plugin.Log.LogInfo("Placed " + added + " extra Green Gems inside (" + (have + added) + " in total).");
            else if (have < target) Plugin.Log.LogWarning("Couldn't find anywhere inside to place Green Gems on this moon.");
        }

        private static void AfterScrapSpawn(RoundManager __instance)
        {
            // Host only: everyone else gets the Peddler and gem spawns through the network
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            Decide();
            try { Choir.RollToday(); } catch (Exception e) { Plugin.Log.LogWarning("Choir roll failed: " + e.Message); }
            try { Angel.RollToday(); } catch (Exception e) { Plugin.Log.LogWarning("Angel roll failed: " + e.Message); }
            try { TopUpGems(__instance); } catch (Exception e) { Plugin.Log.LogWarning("Gem top-up failed: " + e.Message); }
            // Each step has its own try so one failure doesn't stop the rest. Gems are topped up
            // before the Peddler is placed.
            try { if (_today) PlacePeddler(); } catch (Exception e) { Plugin.Log.LogWarning("Peddler spawn failed: " + e.Message); }
        }

        private static void LevelReady(RoundManager __instance)
        {
            try
            {
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
                // Needs a live round and a level to read the no-scrap flag.
                if (StartOfRound.Instance == null || __instance.currentLevel == null) return;
                if (!_decided)
                {
                    // Skip levels without scrap unless the config allows them
                    if (__instance.currentLevel != null && !__instance.currentLevel.spawnEnemiesAndScrap && !Plugin.SpawnNoLoot.Value) return;
                    Decide();
                }
                // Still nothing placed for a roaming Peddler? Do it now
                if (_today && Peddler.All.Count == 0) PlacePeddler();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler late spawn failed: " + e.Message); }
        }

        private static void PlacePeddler()
        {
            // Try nodes on the chosen side, then on the other side, then building entrances and the ship's front
            string roams = Plugin.Roams.Value;
            // Any Roams value other than "Outside" or "Either" places him inside.
            bool outside = roams == "Outside" || (roams == "Either" && UnityEngine.Random.value < 0.5f);

            Vector3 pos; bool ok = TryNodes(outside, out pos);
            // Flip the side so Outdoors matches where he actually stands.
            if (!ok && TryNodes(!outside, out pos)) { ok = true; outside = !outside; }
            // Entrances and the ship's front are outdoors, so he is marked outside here.
            if (!ok && TryAnchors(out pos)) { ok = true; outside = true; }

            if (ok)
            {
                var go = UnityEngine.Object.Instantiate(Plugin.PeddlerPrefab, pos,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                go.GetComponent<Peddler>().Outdoors = outside;
                go.GetComponent<NetworkObject>().Spawn(true);
                // Clearing this stops LevelReady from placing a second Peddler after the
                // scrap-spawn hook already did.
                _today = false;
                Plugin.Log.LogInfo("The Peddler is out today, roaming " + (outside ? "outside." : "inside the facility."));
            }
            else
                Plugin.Log.LogWarning("No walkable ground found for the Peddler on this moon; he stays away today.");
        }

        // A random node for this side, snapped to the navmesh within a few metres (wider after 20 tries)
        private static bool TryNodes(bool outside, out Vector3 pos)
        {
            pos = Vector3.zero;
            var candidates = Peddler.Nodes(outside);
            int n = 0;
            // Count the usable nodes first, so an array of only nulls fails at once instead of
            // spending all 40 picks.
            for (int i = 0; i < candidates.Length; i++) if (candidates[i] != null) n++;
            if (n == 0) return false;
            for (int tries = 0; tries < 40; tries++)
            {
                var g = candidates[UnityEngine.Random.Range(0, candidates.Length)];
                if (g == null) continue;
                if (!NavMesh.SamplePosition(g.transform.position, out var hit, tries < 20 ? 3f : 10f, NavMesh.AllAreas)) continue;
                pos = hit.position;
                return true;
            }
            return false;
        }

        private static bool TryAnchors(out Vector3 pos)
        {
            pos = Vector3.zero;
            var anchors = new List<Vector3>();
            foreach (var e in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                if (e != null && e.isEntranceToBuilding) anchors.Add(e.transform.position);
            // Otherwise: the ship's front (the yard outside)
            var som = StartOfRound.Instance;
            if (som != null && som.shipLandingPosition != null)
                anchors.Add(som.shipLandingPosition.position + som.shipLandingPosition.forward * 12f);
            foreach (var a in anchors)
                if (NavMesh.SamplePosition(a, out var hit, 20f, NavMesh.AllAreas)) { pos = hit.position; return true; }
            return false;
        }

        // Intercept the exact text "/peddler" before it's sent: the host summons him nearby.
        // The command itself is never sent to chat
        private static bool ChatCommand(HUDManager __instance)
        {
            try
            {
                // Returning true lets the game submit the chat as usual.
                if (!Plugin.ChatCommand.Value || __instance == null || __instance.chatTextField == null) return true;
                // Trimmed and lowercased, so "/Peddler " also matches.
                var msg = (__instance.chatTextField.text ?? string.Empty).Trim().ToLowerInvariant();
                if (msg == "/choir") return SummonChoir(__instance);
                if (msg == "/angel") return SummonAngel(__instance);
                if (msg != "/peddler") return true;
                // The original submit is skipped by returning false, so the text is cleared and
                // the field closed here.
                __instance.chatTextField.text = string.Empty;
                var me = Peddler.Local;
                if (me != null) { me.isTypingChat = false; __instance.chatTextField.DeactivateInputField(); }
                if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                { __instance.DisplayTip("Lantern Peddler", "Only the host can summon the Peddler."); return false; }
                if (me == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
                { __instance.DisplayTip("Lantern Peddler", "Land on a moon first."); return false; }

                // Find a walkable spot for where YOU are: straight ahead if there's room, else right here
                var ahead = me.transform.position + me.transform.forward * 2.5f;
                if (!NavMesh.SamplePosition(ahead, out var hit, 6f, NavMesh.AllAreas)
                    && !NavMesh.SamplePosition(me.transform.position, out hit, 6f, NavMesh.AllAreas))
                { __instance.DisplayTip("Lantern Peddler", "No room for him here."); return false; }

                // Face him toward where you are, and keep your indoors/outdoors side for his layout
                var to = me.transform.position - hit.position; to.y = 0f;
                var go = UnityEngine.Object.Instantiate(Plugin.PeddlerPrefab, hit.position,
                    to.sqrMagnitude > 0.01f ? Quaternion.LookRotation(to) : Quaternion.identity);
                // His side comes from the summoning player's own position.
                go.GetComponent<Peddler>().Outdoors = !me.isInsideFactory;
                go.GetComponent<NetworkObject>().Spawn(true);
                __instance.DisplayTip("Lantern Peddler", "A lantern flickers to life nearby...");
                return false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Peddler chat command failed: " + e.Message); return true; }
        }

        // "/choir": the host summons the Choir ahead of them, with a Pitch Pipe if enabled
        private static bool SummonChoir(HUDManager hud)
        {
            hud.chatTextField.text = string.Empty;
            var me = Peddler.Local;
            if (me != null) { me.isTypingChat = false; hud.chatTextField.DeactivateInputField(); }
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            { hud.DisplayTip("The Choir", "Only the host can summon it."); return false; }
            if (me == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            { hud.DisplayTip("The Choir", "Land on a moon first."); return false; }

            // Stand them in front of you, a few steps away
            var choir = Choir.SpawnAt(me.transform.position + me.transform.forward * 8f);
            // If nothing could be placed 8 m ahead, try closer.
            if (choir == null) choir = Choir.SpawnAt(me.transform.position + me.transform.forward * 3f);
            // The pipe is only tried when the Choir actually spawned.
            bool pipe = choir != null && Plugin.PipeSpawns.Value && DropPipeInView(me);
            hud.DisplayTip("The Choir", choir == null ? "No room for it here."
                : pipe ? "Somewhere ahead, three voices begin to sing... A Pitch Flute lies at your feet."
                       : "Somewhere ahead, three voices begin to sing...");
            return false;
        }

        // "/angel": the host summons the Angel ahead of them, inside the facility only
        private static bool SummonAngel(HUDManager hud)
        {
            hud.chatTextField.text = string.Empty;
            var me = Peddler.Local;
            if (me != null) { me.isTypingChat = false; hud.chatTextField.DeactivateInputField(); }
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
            { hud.DisplayTip("The Angel", "Only the host can summon it."); return false; }
            if (me == null || StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase)
            { hud.DisplayTip("The Angel", "Land on a moon first."); return false; }
            if (!me.isInsideFactory)
            { hud.DisplayTip("The Angel", "It only walks the facility. Go inside first."); return false; }

            var a = Angel.SpawnAt(me.transform.position + me.transform.forward * 10f);
            if (a == null) a = Angel.SpawnAt(me.transform.position + me.transform.forward * 4f);
            hud.DisplayTip("The Angel", a != null ? "A buzzing light flickers somewhere ahead..." : "No room for it here.");
            return false;
        }

        /// <summary>Drops the pipe just ahead of the player (on the navmesh, on the ground, in view), else at the player's feet;
        /// false means the item isn't registered or the spawn failed.</summary>
        private static bool DropPipeInView(PlayerControllerB me)
        {
            try
            {
                if (Plugin.PipeItem == null || Plugin.PipeItem.spawnPrefab == null) { Plugin.Log.LogWarning("Pitch Pipe: the item isn't registered, can't spawn it."); return false; }
                var eye = me.gameplayCamera.transform.position;
                // Flattened to the ground plane. When looking straight up or down, world forward
                // is used.
                var facing = me.transform.forward; facing.y = 0f; facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
                int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
                Vector3 best = me.transform.position;
                // Try a bit ahead first, then closer; keep the first spot on the navmesh
                // that the player's eye can see without a wall in between
                foreach (var aheadDist in new float[] { 1.3f, 0.9f, 0.5f })
                {
                    var probe = me.transform.position + facing * aheadDist;
                    if (!NavMesh.SamplePosition(probe, out var hit, 1f, NavMesh.AllAreas)) continue;
                    var spot = hit.position;
                    // Drops the spot onto the floor found within 2 m below, starting 0.6 m above
                    // it.
                    if (Physics.Raycast(spot + Vector3.up * 0.6f, Vector3.down, out var g, 2f, mask, QueryTriggerInteraction.Ignore)) spot = g.point;
                    // Skip spots where a wall blocks the player's eye. If every spot is skipped,
                    // the pipe lands at the player's feet.
                    if (Physics.Linecast(eye, spot + Vector3.up * 0.1f, mask, QueryTriggerInteraction.Ignore)) continue;
                    best = spot; break;
                }
                // The gift flag follows whether the player is inside the facility.
                Peddler.SpawnItem(Plugin.PipeItem, best + Vector3.up * 0.15f, inFactory: me.isInsideFactory);
                Plugin.Log.LogInfo("Pitch Pipe placed " + Vector3.Distance(best, me.transform.position).ToString("0.0") + " m from you.");
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pitch Pipe spawn failed: " + e); return false; }
        }

        // Catch a piece of loot this player just grabbed
        private static void Grabbed(GrabbableObject __instance)
        {
            try
            {
                var local = Peddler.Local;
                // Only scrap is gilded, and only while Gilded is active for the local player.
                if (__instance == null || !Gilded.Active(local) || __instance.itemProperties == null || !__instance.itemProperties.isScrap) return;
                Net.SendGild(__instance);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Gild check failed: " + e.Message); }
        }

        private static void EndOfRound()
        {
            // State is reset on every client. Only the server despawns network objects below.
            _decided = false; _today = false;
            Choir.NewDay();
            Angel.NewDay();
            Gilded.NewDay();
            Combat.Clear();
            Boost.Clear();
            TradeMenu.Close();
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            // Loops over a copy, so despawning can't disturb the loop if it changes the list. The
            // empty catch keeps one failure from stopping the rest.
            foreach (var p in Peddler.All.ToArray())
            {
                try { if (p != null && p.IsSpawned) p.NetworkObject.Despawn(true); } catch { }
            }
            foreach (var c in Choir.All.ToArray())
            {
                try { if (c != null && c.IsSpawned) c.NetworkObject.Despawn(true); } catch { }
            }
            Angel.DespawnAll();
        }
    }
}
