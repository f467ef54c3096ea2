// Stand-in for the game's things on a moon: items (GrabbableObject, PhysicsProp, ScanNodeProperties),
// creatures (EnemyAI and a few of the game's kinds), doors, traps, interact triggers and the item
// dropship: plain versions of the game's methods with the game's names.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "", subText = "";
    public int maxRange = 20, minRange = 1, nodeType, creatureScanID = -1, scrapValue;
    public bool requiresLineOfSight = true;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, isPocketed, isHeldByEnemy, heldByPlayerOnServer, isInFactory = true,
        isInShipRoom, isInElevator, hasHitGround, reachedFloorTarget, isBeingUsed, itemUsedUp, deactivated, scrapPersistedThroughRounds, wasOwnerLastFrame;
    public int scrapValue;
    public float fallTime, useCooldown, currentUseCooldown;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 targetFloorPosition, startFallingPosition, originalScale = Vector3.one;
    public int floorYRot = -1;
    public MeshRenderer mainObjectRenderer;
    public Collider[] propColliders = Array.Empty<Collider>();

    public virtual void Start()
    {
        propColliders = GetComponentsInChildren<Collider>();
        originalScale = transform.localScale;
        if (itemProperties != null && itemProperties.itemSpawnsOnGround && !isHeld)
        {
            startFallingPosition = transform.position;
            targetFloorPosition = GetItemFloorPosition(transform.position);
        }
        hasHitGround = false; fallTime = 0f;
    }

    public virtual void Update()
    {
        if (currentUseCooldown > 0f) currentUseCooldown -= Time.deltaTime;
        if (!isHeld && !isHeldByEnemy && parentObject == null && !hasHitGround)
        {
            // Falls straight to its floor spot.
            transform.position = targetFloorPosition;
            // fallTime is set to 1 in a single frame here. In the game, fallTime rises a little
            // each frame while the item drops along its fall curve.
            fallTime = 1f; hasHitGround = true; reachedFloorTarget = true;
            OnHitGround();
        }
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null && (isHeld || isHeldByEnemy))
        {
            transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties != null ? itemProperties.rotationOffset : Vector3.zero);
            transform.position = parentObject.position + parentObject.rotation * (itemProperties != null ? itemProperties.positionOffset : Vector3.zero);
        }
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void ItemInteractLeftRight(bool right) { }
    public virtual void EquipItem() { EnableItemMeshes(true); isPocketed = false; }
    public virtual void PocketItem() { isPocketed = true; EnableItemMeshes(false); }
    public virtual void DiscardItem() { isHeld = false; isPocketed = false; heldByPlayerOnServer = false; parentObject = null; }
    public virtual void GrabItem() { }
    public virtual void OnHitGround() { }
    public virtual void DiscardItemFromEnemy() { isHeldByEnemy = false; parentObject = null; }
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }

    /// <summary>The game's use: toggles isBeingUsed (unless held down) and calls ItemActivate.</summary>
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (currentUseCooldown > 0f || itemUsedUp) return;
        currentUseCooldown = useCooldown;
        if (!itemProperties.holdButtonUse) isBeingUsed = !isBeingUsed; else isBeingUsed = buttonDown;
        ItemActivate(isBeingUsed, buttonDown);
    }
    public void InteractLeftRightOnClient(bool right) => ItemInteractLeftRight(right);

    /// <summary>The game's grab on the grabbing client, which the plug-in follows with its postfix.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabItemOnClient()
    {
        if (itemProperties != null && itemProperties.isScrap && playerHeldBy != null) isInFactory = playerHeldBy.isInsideFactory;
    }

    public void SetScrapValue(int value)
    {
        scrapValue = value;
        var node = GetComponentInChildren<ScanNodeProperties>();
        if (node != null) { node.scrapValue = value; node.subText = "Value: $" + value; }
    }

    public void EnablePhysics(bool on) { foreach (var c in propColliders) if (c != null) c.enabled = on; }
    public void EnableItemMeshes(bool on) { foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = on; }
    public Vector3 GetItemFloorPosition(Vector3 start = default)
    {
        if (start == default) start = transform.position;
        var off = itemProperties != null ? itemProperties.verticalOffset : 0f;
        // The stub snaps to the nearest navmesh point within 6 units, or keeps the start point if
        // none is found. The game instead casts a ray down to the floor below the item.
        return NavMesh.SamplePosition(start, out var hit, 6f, NavMesh.AllAreas) ? hit.position + Vector3.up * off : start;
    }
}

public class PhysicsProp : GrabbableObject { }

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public bool canBeStunned = true, canDie = true, isDaytimeEnemy;
    public float PowerLevel = 1f, stunTimeMultiplier = 1f;
}

public class AISearchRoutine { public bool inProgress; }

/// <summary>A creature: the owner (the host) runs DoAIInterval every AIIntervalTime seconds; it walks to its destination.</summary>
public class EnemyAI : NetworkBehaviour, IHittable
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public bool isEnemyDead, isOutside, movingTowardsTargetPlayer, moveTowardsDestination = true;
    public float stunNormalizedTimer, AIIntervalTime = .2f;
    public int enemyHP = 3, currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer, stunnedByPlayer;
    public Vector3 destination;
    public AISearchRoutine currentSearch;
    public GameObject[] allAINodes = Array.Empty<GameObject>();
    public NetworkObject thisNetworkObject;
    private float _nextAI;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        thisNetworkObject = GetComponentInChildren<NetworkObject>();
        var rm = RoundManager.Instance;
        if (rm != null) { allAINodes = isOutside ? rm.outsideAINodes : rm.insideAINodes; if (!rm.SpawnedEnemies.Contains(this)) rm.SpawnedEnemies.Add(this); }
        destination = transform.position;
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) { stunNormalizedTimer -= Time.deltaTime / Mathf.Max(.01f, enemyType != null ? enemyType.stunTimeMultiplier : 1f); if (agent != null) agent.isStopped = true; return; }
        if (agent != null) agent.isStopped = false;
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh) agent.SetDestination(destination);
        if (IsOwner && Time.time >= _nextAI) { _nextAI = Time.time + AIIntervalTime; DoAIInterval(); }
    }

    public virtual void DoAIInterval() { }

    public void SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        destination = position; moveTowardsDestination = true; movingTowardsTargetPlayer = false;
    }
    public void StopSearch(AISearchRoutine search, bool clear = true) { if (search != null) search.inProgress = false; }

    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        stunnedByPlayer = setStunnedByPlayer;
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0 && enemyType != null && enemyType.canDie) KillEnemyOnOwnerClient();
    }
    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID) { HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID); return true; }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy);
    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
        if (destroy && NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
    }
}

// A few of the game's creatures, by their class names: enough kinds for the Peddler's fights and fears.
public class HoarderBugAI : EnemyAI
{
    public Vector3 nestPosition;
    public GrabbableObject heldItem;
    private bool choseNestPosition;
    public override void DoAIInterval()
    {
        // A bug with no nest yet picks one of its own, at an AI node.
        if (!choseNestPosition) { choseNestPosition = true; nestPosition = allAINodes.Length > 0 ? allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)].transform.position : transform.position; }
        if (heldItem == null && !isEnemyDead) SetDestinationToPosition(nestPosition);
    }
}
/// <summary>The Thumper: a hostile creature that chases players it is near.</summary>
public class CrawlerAI : EnemyAI
{
    public override void DoAIInterval()
    {
        var sor = StartOfRound.Instance;
        if (sor == null) return;
        PlayerControllerB best = null; float bd = 20f;
        foreach (var p in sor.allPlayerScripts)
            if (p.isPlayerControlled && !p.isPlayerDead && Vector3.Distance(p.transform.position, transform.position) < bd) { best = p; bd = Vector3.Distance(p.transform.position, transform.position); }
        targetPlayer = best; movingTowardsTargetPlayer = best != null;
    }
}
public class DressGirlAI : EnemyAI { }
public class DoublewingAI : EnemyAI { }
public class MaskedPlayerEnemy : EnemyAI { }

public class DoorLock : NetworkBehaviour
{
    public bool isLocked, isDoorOpened;
    public void UnlockDoorSyncWithServer() { if (isLocked) { isLocked = false; Console.WriteLine("[Game] A door unlocks."); } }
    [ServerRpc(RequireOwnership = false)]
    public void OpenDoorAsEnemyServerRpc() { if (!isLocked && !isDoorOpened) { isDoorOpened = true; Console.WriteLine("[Game] A door opens."); } }
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor, isDoorOpen;
    [ServerRpc(RequireOwnership = false)]
    public void SetDoorOpenServerRpc(bool open) { if (isBigDoor) isDoorOpen = open; }
}

public class Turret : NetworkBehaviour
{
    public bool turretActive = true;
    public void ToggleTurretEnabled(bool enabled) => turretActive = enabled;
}
public class Landmine : NetworkBehaviour
{
    public bool mineActivated = true, hasExploded;
    public void ToggleMine(bool enabled) => mineActivated = enabled;
}
public class SpikeRoofTrap : NetworkBehaviour
{
    public bool trapActive = true;
    public void ToggleSpikesEnabled(bool enabled) => trapActive = enabled;
}

[Serializable] public class InteractEvent : UnityEvent<PlayerControllerB> { }
[Serializable] public class InteractEventFloat : UnityEvent<float> { }

/// <summary>Something with [E] on it: Interact fires onInteract with the player (after the hold time, if any).</summary>
public class InteractTrigger : NetworkBehaviour
{
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, isPlayingSpecialAnimation,
        isBeingHeldByPlayer, stopAnimationManually, specialCharacterAnimation, hidePlayerItem, isLadder, lockPlayerPosition, disableTriggerMesh;
    public float timeToHold, timeToHoldSpeedMultiplier = 1f;
    public bool interactCooldown = true;
    public string hoverTip = "Interact : [E]", disabledHoverTip = "", holdTip = "";
    public Sprite hoverIcon;
    public InteractEvent onInteract = new(), onInteractEarly = new(), onInteractEarlyOtherClients = new(), onStopInteract = new(), onCancelAnimation = new();
    public InteractEventFloat holdingInteractEvent = new();

    public void Interact(Transform playerTransform)
    {
        if (!interactable) return;
        var p = playerTransform.GetComponent<PlayerControllerB>();
        if (p == null) return;
        if (!twoHandedItemAllowed && p.isHoldingObject && p.twoHanded) return;
        onInteractEarly?.Invoke(p);
        onInteract?.Invoke(p);
    }
}

/// <summary>
/// Empty here, so nothing flies in, lands or delivers. The game's dropship brings ordered items
/// down.
/// </summary>
public class ItemDropship : NetworkBehaviour
{
}

// The game's item kinds that the plug-in tells apart.
public class RagdollGrabbableObject : GrabbableObject { }
public class KeyItem : GrabbableObject { }
public class ShotgunItem : GrabbableObject { }
public class KnifeItem : GrabbableObject { }
public class Shovel : GrabbableObject { }
public class GunAmmo : GrabbableObject { }
public class FlashlightItem : GrabbableObject { }
public class StunGrenadeItem : GrabbableObject
{
    /// <summary>The blast: stuns every creature within range that can be stunned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime, float flashSeverityDistanceRolloff = 1f, bool isHeldItem = false, PlayerControllerB playerHeldBy = null, PlayerControllerB playerThrownBy = null, float addToFlashSeverity = 0f)
    {
        // Only the position, stun time and thrower are used. It has a fixed 12-unit radius and no
        // sight check. There is no flash or sound for players, which the game's blast does
        // produce.
        foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            if (Vector3.Distance(e.transform.position, explosionPosition) < 12f) e.SetEnemyStunned(true, enemyStunTime, playerThrownBy);
    }
}
