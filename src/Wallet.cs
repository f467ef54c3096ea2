/*
 * Tracks green gems as carried currency, removes them from a player across the network, and
 * defines the gem item and a hitbox that forwards hits. A spending client calls Remove, which
 * clears its own view and sends a take request. ServerTake checks that the sender controls that
 * player, clears the host's view when someone else sent it, broadcasts Took and despawns the gem.
 * ClientTook then clears the slot on every client except the owner's. ClearSlot is the shared
 * step, and it touches the HUD only on the sending client.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace LanternPeddler
{
    /// <summary>
    /// Forwards any hit on this collider to its Peddler and always reports the hit as landed.
    /// </summary>
    internal class PeddlerHitBox : MonoBehaviour, IHittable
    {
        /// <summary>
        /// While null, hits are swallowed: nothing is called, but Hit still returns true.
        /// </summary>
        internal Peddler Owner;
        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            if (Owner != null) Owner.OnHit(playerWhoHit);
            return true;
        }
    }

    // Green gems are the currency.
    internal static class Wallet
    {
        /// <summary>
        /// Counts slots holding a GreenGem, one per slot, so gems in slots 0 and 3 give 2. A null
        /// player or null slots give 0.
        /// </summary>
        internal static int Gems(PlayerControllerB p)
        {
            if (p == null || p.ItemSlots == null) return 0;
            int n = 0;
            foreach (var s in p.ItemSlots) if (s is GreenGem) n++;
            return n;
        }

        internal static bool IsGem(GrabbableObject g) { return g is GreenGem; }

        // Clear the gem locally, then ask the server to finish the take.
        internal static void Remove(PlayerControllerB p, int slot)
        {
            if (p == null || p.ItemSlots == null || slot < 0 || slot >= p.ItemSlots.Length) return;
            var gi = p.ItemSlots[slot];
            if (gi == null) return;
            try
            {
                // Subtracts the gem's weight above 1 and keeps the total between 1 and 10. For
                // example, carryWeight 1.2 with a gem weight of 1.05 becomes 1.15. Errors here are
                // ignored so the removal still goes ahead.
                if (gi.itemProperties != null)
                    p.carryWeight = Mathf.Clamp(p.carryWeight - (gi.itemProperties.weight - 1f), 1f, 10f);
            }
            catch {}
            // The slot is cleared before the request is sent, so the player sees the gem gone at
            // once; passing true also hides the HUD icon.
            ClearSlot(p, slot, gi, true);
            // An id of 0 means no network object, and ServerTake then falls back to the slot
            // index.
            ulong nid = gi.NetworkObject != null ? gi.NetworkObjectId : 0UL;
            // This is -1 if the player is not listed, and ServerTake rejects that index.
            int who = System.Array.IndexOf(StartOfRound.Instance.allPlayerScripts, p);
            Net.SendTake(who, slot, nid);
        }

        // Remove the gem from this client's view of the player, unequipping if held.
        internal static void ClearSlot(PlayerControllerB p, int slot, GrabbableObject item, bool local)
        {
            if (p == null || p.ItemSlots == null || slot < 0 || slot >= p.ItemSlots.Length) return;
            // If the slot now holds a different item, nothing is done, so a late message cannot
            // wipe whatever replaced the gem.
            if (p.ItemSlots[slot] != null && item != null && p.ItemSlots[slot] != item) return;
            // The second test covers a null item: the player counts as holding it when the current
            // slot is this one.
            bool held = (item != null && (p.currentlyHeldObjectServer == item || p.currentlyHeldObject == item))
                        || (p.isHoldingObject && p.currentItemSlot == slot);
            p.ItemSlots[slot] = null;
            if (held)
            {
                // Clear both held-object references so the player fully unequips.
                p.isHoldingObject = false;
                p.twoHanded = false;
                p.twoHandedAnimation = false;
                p.activatingItem = false;
                // Invoked by name through reflection; any failure is ignored so the rest of the
                // unequip still runs.
                try { AccessTools.Method(typeof(PlayerControllerB), "SetSpecialGrabAnimationBool")
                    .Invoke(p, new object[] { false, item }); } catch {}
                try { p.playerBodyAnimator.SetBool("cancelHolding", true);
                      p.playerBodyAnimator.SetTrigger("Throw"); } catch {}
                if (p.currentlyHeldObjectServer == item) p.currentlyHeldObjectServer = null;
                if (p.currentlyHeldObject == item) p.currentlyHeldObject = null;
            }
            if (item != null)
            {
                // The object stays spawned but hidden and marked pocketed, which makes GreenGem
                // switch its lights off.
                try { item.EnableItemMeshes(false); } catch {}
                item.isHeld = false;
                item.isPocketed = true;
                if (item.playerHeldBy == p) item.playerHeldBy = null;
            }
            if (local)
            {
                try
                {
                    var hud = HUDManager.Instance;
                    if (hud != null)
                    {
                        if (hud.itemSlotIcons != null && slot < hud.itemSlotIcons.Length && hud.itemSlotIcons[slot] != null)
                            hud.itemSlotIcons[slot].enabled = false;
                        if (held)
                        {
                            hud.holdingTwoHandedItem.enabled = false;
                            hud.ClearControlTips();
                        }
                    }
                }
                catch {}
            }
        }

        internal static void ServerTake(ulong sender, int who, int slot, ulong id)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || who < 0 || who >= sor.allPlayerScripts.Length) return;
            var op = sor.allPlayerScripts[who];
            // Only the client that controls this player, or the server itself, may take from it.
            if (op == null || (op.actualClientId != sender && sender != NetworkManager.ServerClientId)) return;
            GrabbableObject gi = null;
            if (id != 0UL && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) && no != null)
                gi = no.GetComponent<GrabbableObject>();
            // Anyone but the host must name an item that player holds; the host cleared its own
            // view before asking.
            if (gi != null && sender != NetworkManager.Singleton.LocalClientId && Array.IndexOf(op.ItemSlots, gi) < 0) return;
            // When the id is 0 or not found, the item is read from the slot instead.
            if (gi == null && slot >= 0 && slot < op.ItemSlots.Length) gi = op.ItemSlots[slot];
            // The sender already cleared its own view; clear it here too when the sender is someone else.
            if (sender != NetworkManager.Singleton.LocalClientId)
                ClearSlot(op, slot, gi, false);
            // Clients still clear the slot if the id no longer resolves after the despawn, because
            // ClearSlot accepts a null item.
            Net.SendTook(who, slot, id);
            try
            {
                if (gi != null && gi.NetworkObject != null && gi.NetworkObject.IsSpawned)
                    gi.NetworkObject.Despawn(true);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Take despawn: " + e.Message); }
        }

        internal static void ClientTook(int who, int slot, ulong id)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || who < 0 || who >= sor.allPlayerScripts.Length) return;
            var op = sor.allPlayerScripts[who];
            // The owner is skipped because Remove already cleared its view.
            if (op == null || op == GameNetworkManager.Instance.localPlayerController) return;
            GrabbableObject gi = null;
            if (id != 0UL && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) && no != null)
                gi = no.GetComponent<GrabbableObject>();
            ClearSlot(op, slot, gi, false);
        }
    }

    // The gem item: uses the bundled model when available, otherwise paints the
    // default mesh with the gem material. Its lights are off while pocketed.
    internal class GreenGem : PhysicsProp
    {
        Light[] _lights;
        bool _glowShown = true;

        /// <summary>
        /// Hides the default renderer and points mainObjectRenderer at the bundled model, lowered
        /// 0.08 units. If there is no bundle, the default mesh is recoloured instead. Lights,
        /// including inactive ones, are collected before base.Start runs.
        /// </summary>
        public override void Start()
        {
            try
            {
                var old = GetComponentInChildren<MeshRenderer>();
                var m = Bundle.Spawn("item_gem", transform);
                if (m != null)
                {
                    if (old != null) old.enabled = false;
                    m.transform.localPosition = new Vector3(0f, -0.08f, 0f);
                    mainObjectRenderer = m.GetComponentInChildren<MeshRenderer>();
                }
                else if (old != null) old.sharedMaterial = Art.GemMaterial();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Green gem paint: " + e.Message); }
            _lights = GetComponentsInChildren<Light>(true);
            base.Start();
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            if (_lights == null) return;
            bool show = !isPocketed && !deactivated;
            // Lights change only when visibility flips. Since _glowShown starts true, the first
            // pocketed or deactivated frame switches them off.
            if (show == _glowShown) return;
            _glowShown = show;
            foreach (var l in _lights) if (l != null) l.enabled = show;
        }
    }
}
