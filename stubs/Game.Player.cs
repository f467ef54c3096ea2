// Stand-in for the game's player (GameNetcodeStuff.PlayerControllerB) and its dead body: slots,
// health, sprint meter, teleport, death; the input methods (use, interact, switch, drop, Q/E) are
// the game's names, which the plug-in patches, and they act on the held item or what is in reach.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerClientId, actualClientId;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom, isInElevator, isTypingChat,
            isHoldingObject, twoHanded, twoHandedAnimation, isCrouching, isClimbingLadder, isExhausted, isSinking, isUnderwater,
            inSpecialInteractAnimation, inTerminalMenu, inShockingMinigame, inVehicleAnimation,
            disableMoveInput, disableLookInput, disableInteract, disableSyncInAnimation, clampLooking, activatingItem,
            criticallyInjured, bleedingHeavily, hasBeenCriticallyInjured, hasBegunSpectating, holdingWalkieTalkie,
            speakingToWalkieTalkie, voiceMuffledByEnemy, freeRotationInInteractAnimation, parentedToElevatorLastFrame,
            setPositionOfDeadPlayer, overridePoisonValue, isInVehicle;
        public Vector3 externalForceAutoFade;
        public Transform overrideGameOverSpectatePivot;
        public EnemyAI inAnimationWithEnemy;
        public bool equippedUsableItemQE;
        public int health = 100, currentItemSlot, sourcesCausingSinking, isMovementHindered;
        public float sprintMeter = 1f, carryWeight = 1f, fallValue, fallValueUncapped, sinkingValue, hinderedMultiplier = 1f, insanityLevel;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject currentlyHeldObject, currentlyHeldObjectServer;
        public Camera gameplayCamera;
        public Transform localItemHolder, serverItemHolder;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;
        public Animator playerBodyAnimator, mapRadarDotAnimator;
        public AudioSource statusEffectAudio;
        public Light helmetLight, nightVisionRadar;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public EnemyAI enemyWaitingForBodyRagdoll;
        public CharacterController thisController;
        /// <summary>What the player is looking at within reach, found by the host stand-in.</summary>
        public InteractTrigger hoveringOverTrigger;

        public static float GrabDistance = 3f;

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            DropAllHeldItemsAndSyncNonexact();
            isPlayerDead = true; isPlayerControlled = false; health = 0;
            var sor = StartOfRound.Instance;
            if (sor != null) { sor.livingPlayers = sor.allPlayerScripts.Count(p => p.isPlayerControlled && !p.isPlayerDead); sor.allPlayersDead = sor.livingPlayers == 0; }
            if (spawnBody)
            {
                var g = new GameObject(playerUsername + " body");
                g.transform.position = transform.position + positionOffset;
                deadBody = g.AddComponent<DeadBodyInfo>();
                deadBody.playerScript = this; deadBody.playerObjectId = (int)playerClientId; deadBody.causeOfDeath = causeOfDeath;
                deadBody.isInShip = isInHangarShipRoom;
                deadBody.bodyParts = new[] { g.AddComponent<Rigidbody>() };
            }
            Console.WriteLine("[Game] " + playerUsername + " died (" + causeOfDeath + ").");
        }

        public void DamagePlayer(int damage, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath cause = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            health -= damage;
            if (health <= 0) KillPlayer(force, true, cause, deathAnimation);
            else if (health < 20) criticallyInjured = true;
        }

        public void DropAllHeldItemsAndSyncNonexact()
        {
            for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] != null) Drop(i, transform.position);
            currentlyHeldObject = currentlyHeldObjectServer = null; isHoldingObject = false; twoHanded = false;
            carryWeight = 1f;
        }

        /// <summary>Lets go of the item in slot i where the player stands (or at a given spot).</summary>
        public void Drop(int i, Vector3 at)
        {
            var g = ItemSlots[i];
            if (g == null) return;
            ItemSlots[i] = null;
            carryWeight = Mathf.Max(1f, carryWeight - (g.itemProperties != null ? g.itemProperties.weight - 1f : 0f));
            if (g == currentlyHeldObjectServer) { currentlyHeldObject = currentlyHeldObjectServer = null; isHoldingObject = false; twoHanded = false; }
            g.transform.SetParent(null, true);
            g.transform.position = g.GetItemFloorPosition(at);
            g.targetFloorPosition = g.transform.position;
            g.isInFactory = isInsideFactory;
            SetItemInElevator(isInHangarShipRoom, isInElevator, g);
            g.DiscardItem();
            g.isHeld = false; g.isPocketed = false; g.playerHeldBy = null; g.heldByPlayerOnServer = false;
            g.EnablePhysics(true);
            g.EnableItemMeshes(true);
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject g)
        {
            g.isInShipRoom = droppedInShipRoom; g.isInElevator = droppedInElevator;
        }
        /// <summary>
        /// These three have empty bodies here, whereas in the game they change the jetpack
        /// controls, the player model's visibility and the blood decals.
        /// </summary>
        public void DisableJetpackControlsLocally() { }
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false) { }
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true) { }
        public void ResetZAndXRotation() { var e = transform.eulerAngles; transform.rotation = Quaternion.Euler(0f, e.y, 0f); }
        public void JumpToFearLevel(float level, bool onlyIfRising = true) => insanityLevel = Mathf.Max(insanityLevel, level);
        public void Crouch(bool crouch) => isCrouching = crouch;
        public void MakeCriticallyInjured(bool on) { criticallyInjured = on; bleedingHeavily = on; }

        // ---- the player's inputs: each is a method the game binds to its input action ----

        private bool Blocked => !isPlayerControlled || isPlayerDead || inTerminalMenu || isTypingChat;

        /// <summary>Left click: uses the held item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (Blocked || currentlyHeldObjectServer == null || currentlyHeldObjectServer.itemProperties == null) return;
            currentlyHeldObjectServer.UseItemOnClient(true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_canceled(InputAction.CallbackContext context)
        {
            if (Blocked || currentlyHeldObjectServer == null || !currentlyHeldObjectServer.itemProperties.holdButtonUse) return;
            currentlyHeldObjectServer.UseItemOnClient(false);
        }
        /// <summary>E: interacts with the trigger in reach; with none, picks up the nearest item in reach that the camera looks at.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (Blocked || disableInteract) return;
            if (hoveringOverTrigger != null && hoveringOverTrigger.interactable) { hoveringOverTrigger.Interact(transform); return; }
            var eye = gameplayCamera.transform;
            Grab(FindObjectsOfType<GrabbableObject>().Where(g => !g.isHeld && Vector3.Distance(g.transform.position, transform.position) <= GrabDistance + 1f
                && Vector3.Angle(eye.forward, g.transform.position - eye.position) < 5f).MinBy(g => Vector3.Distance(g.transform.position, eye.position)));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemSecondaryUse_performed(InputAction.CallbackContext context)
        {
            if (Blocked || currentlyHeldObjectServer == null || !currentlyHeldObjectServer.itemProperties.syncInteractLRFunction) return;
            currentlyHeldObjectServer.InteractLeftRightOnClient(false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemTertiaryUse_performed(InputAction.CallbackContext context)
        {
            if (Blocked || currentlyHeldObjectServer == null || !currentlyHeldObjectServer.itemProperties.syncInteractLRFunction) return;
            currentlyHeldObjectServer.InteractLeftRightOnClient(true);
        }
        /// <summary>
        /// QEItemInteract_performed does nothing here. SwitchItem_performed below ignores its
        /// context and always steps forward one slot, whereas the game reads the scroll direction
        /// from that context.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QEItemInteract_performed(InputAction.CallbackContext context) { }
        /// <summary>The scroll wheel: the next slot (the host picks the slot through SwitchToItemSlot).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchItem_performed(InputAction.CallbackContext context) { if (!Blocked) SwitchToItemSlot((currentItemSlot + 1) % ItemSlots.Length); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Discard_performed(InputAction.CallbackContext context) { if (!Blocked && currentlyHeldObjectServer != null) Drop(currentItemSlot, transform.position + transform.forward * .5f); }
        /// <summary>
        /// Jump_performed and OpenMenu_performed have empty bodies, so those inputs do nothing
        /// here, whereas the game jumps and opens the pause menu.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Crouch_performed(InputAction.CallbackContext context) { if (!Blocked) Crouch(!isCrouching); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenMenu_performed(InputAction.CallbackContext context) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InspectItem_performed(InputAction.CallbackContext context) { }

        private static void Pocket(GrabbableObject g) { g.PocketItem(); g.isPocketed = true; g.EnableItemMeshes(false); }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            var old = currentlyHeldObjectServer;
            if (old != null && old != ItemSlots[slot]) Pocket(old);
            currentItemSlot = slot;
            var now = ItemSlots[slot];
            currentlyHeldObject = currentlyHeldObjectServer = now;
            isHoldingObject = now != null;
            twoHanded = now != null && now.itemProperties.twoHanded;
            if (now != null) { now.isPocketed = false; now.EnableItemMeshes(true); now.EquipItem(); }
        }

        /// <summary>Picks an item up into the current slot, or the first free one (false when the pockets are full).</summary>
        public bool Grab(GrabbableObject g)
        {
            if (Blocked || g == null || !g.grabbable || g.isHeld || twoHanded) return false;
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : Array.IndexOf(ItemSlots, null);
            if (slot < 0) return false;
            if (currentlyHeldObjectServer != null && slot != currentItemSlot) Pocket(currentlyHeldObjectServer);
            ItemSlots[slot] = g;
            currentItemSlot = slot;
            g.parentObject = localItemHolder;
            g.playerHeldBy = this; g.isHeld = true; g.heldByPlayerOnServer = true; g.isPocketed = false;
            g.hasHitGround = false;
            g.transform.SetParent(null, true);
            currentlyHeldObject = currentlyHeldObjectServer = g;
            isHoldingObject = true; twoHanded = g.itemProperties.twoHanded;
            carryWeight += Mathf.Clamp(g.itemProperties.weight - 1f, 0f, 10f);
            g.EnablePhysics(false);
            g.GrabItemOnClient();
            g.GrabItem();
            g.EquipItem();
            return true;
        }
    }

    public class PlayerVoiceIngameSettings : MonoBehaviour
    {
        public AudioSource voiceAudio;
        public void InitializeComponents() { voiceAudio = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>(); }
    }

    public class CharacterController : Collider { public float height = 2f, radius = .4f; }
}

public class DeadBodyInfo : MonoBehaviour
{
    public GameNetcodeStuff.PlayerControllerB playerScript;
    public int playerObjectId;
    public Rigidbody[] bodyParts = Array.Empty<Rigidbody>();
    public bool isInShip, deactivated, parentedToShip;
    public CauseOfDeath causeOfDeath;
    public GrabbableObject grabBodyObject;
    public void DeactivateBody(bool setActive)
    {
        deactivated = !setActive;
        gameObject.SetActive(setActive);
    }
}
