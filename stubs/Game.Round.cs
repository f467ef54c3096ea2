// Stand-in for the game's round classes (StartOfRound, RoundManager, TimeOfDay, Terminal, HUDManager,
// levels and items): plain versions of the game's methods, each doing its effect on the host, with the
// names and signatures the plug-in patches and calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }
public enum ScreenShakeType { Big, Small, Long, VeryStrong }

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName = "";
    public int itemId, creditsWorth, minValue, maxValue, highestSalePercentage = 80;
    public float weight = 1f, verticalOffset, grabAnimationTime;
    public bool isScrap, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, allowDroppingAheadOfPlayer,
        itemSpawnsOnGround = true, syncUseFunction, syncInteractLRFunction, holdButtonUse, saveItemVariable,
        isDefensiveWeapon, isConductiveMetal, requiresBattery, automaticallySetUsingPower = true, spawnsOnGround = true;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public List<ItemGroup> spawnPositionTypes = new();
    public Mesh[] meshVariants = Array.Empty<Mesh>();
    public Material[] materialVariants = Array.Empty<Material>();
    public AudioClip[] clinkAudios = Array.Empty<AudioClip>();
    public AudioClip grabSFX, dropSFX, pocketSFX;
    public string grabAnim = "", useAnim = "", pocketAnim = "", throwAnim = "";
    public string[] toolTips = Array.Empty<string>();
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }

[Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
    public SpawnableItemWithRarity() { }
    public SpawnableItemWithRarity(Item item, int rarity) { spawnableItem = item; this.rarity = rarity; }
}
[Serializable]
public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public float DaySpeedMultiplier = 1f;
    public int levelID, minScrap = 8, maxScrap = 12;
    public bool spawnEnemiesAndScrap = true;
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public List<SpawnableEnemyWithRarity> Enemies = new(), DaytimeEnemies = new();
}

public class RandomScrapSpawn : MonoBehaviour { public bool spawnUsed; }
public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding = true;
    public int entranceId;
    public Transform entrancePoint;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public SelectableLevel currentLevel;
    public float globalTime, currentDayTime, timeUntilDeadline = 3240f, lengthOfHours = 60f, globalTimeSpeedMultiplier = 1f;
    public int hour;
    public bool currentDayTimeStarted;
    private float nextTimeSync;
    private void Awake() { Instance = this; }
    private void Update()
    {
        if (!currentDayTimeStarted) return;
        globalTime += Time.deltaTime * globalTimeSpeedMultiplier; currentDayTime = globalTime; hour = (int)(globalTime / lengthOfHours);
        // The host tells the clients the time every 10 s.
        if (IsServer && globalTime > nextTimeSync) { nextTimeSync = globalTime + 10f; SyncTimeClientRpc(globalTime, (int)timeUntilDeadline); }
    }
    [ClientRpc, MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncTimeClientRpc(float time, int deadline) { globalTime = time; currentDayTime = time; timeUntilDeadline = deadline; }
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits = 60, numberOfItemsInDropship;
    public Item[] buyableItemsList = Array.Empty<Item>();
    public List<int> orderedItemsFromTerminal = new();
    [ServerRpc(RequireOwnership = false), MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncGroupCreditsServerRpc(int credits, int itemsInShip) { groupCredits = credits; numberOfItemsInDropship = itemsInShip; }
}

public class HUDManager : NetworkBehaviour
{
    public Animator gasHelmetAnimator, gameOverAnimator;
    public float cadaverFilter;
    public AudioLowPassFilter audioListenerLowPass;
    public UnityEngine.UI.Image holdingTwoHandedItem;
    public static HUDManager Instance;
    public TMP_InputField chatTextField;
    public UnityEngine.UI.Image[] itemSlotIcons = Array.Empty<UnityEngine.UI.Image>();
    /// <summary>Every tip shown this session, newest last: header, body.</summary>
    public readonly List<(string header, string body)> Tips = new();
    /// <summary>Every chat line that went through, newest last.</summary>
    public readonly List<string> ChatLines = new();
    public readonly List<ScreenShakeType> Shakes = new();
    private void Awake() { Instance = this; chatTextField = gameObject.AddComponent<TMP_InputField>(); }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // useSave and prefsKey are ignored, so every call is recorded and printed, whereas the
        // game shows a useSave tip only once per key.
        Tips.Add((headerText, bodyText));
        Console.WriteLine("[Tip] " + headerText + ": " + bodyText);
    }
    public void ShakeCamera(ScreenShakeType t) => Shakes.Add(t);
    public void ClearControlTips() { }
    public void HideHUD(bool hide) { }
    public void RemoveSpectateUI() { }
    public void SetCracksOnVisor(float amount) { }
    public void UpdateHealthUI(int health, bool hurt = true) { }

    /// <summary>The chat box's submit: the text goes to the chat and the field is cleared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitChat_performed(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        var text = chatTextField.text;
        if (!string.IsNullOrEmpty(text))
        {
            var me = GameNetworkManager.Instance?.localPlayerController;
            ChatLines.Add((me != null ? me.playerUsername : "?") + ": " + text);
            Console.WriteLine("[Chat] " + ChatLines[^1]);
        }
        chatTextField.text = "";
        chatTextField.DeactivateInputField();
        if (GameNetworkManager.Instance?.localPlayerController != null) GameNetworkManager.Instance.localPlayerController.isTypingChat = false;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    private void Awake() { Instance = this; }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public UnityEngine.InputSystem.PlayerInput playerInput;
    private void Awake()
    {
        Instance = this;
        playerInput = gameObject.AddComponent<UnityEngine.InputSystem.PlayerInput>();
        playerInput.actions.actions.Add(new UnityEngine.InputSystem.InputAction("Interact", "<Keyboard>/e"));
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public AudioSource tempAudio1;
    public float earsRingingTimer;
    public bool alternateEarsRinging;
    public float[] playerVoicePitchTargets = { 1f, 1f, 1f, 1f };
    private void Awake() { Instance = this; }
    public void SetPlayerPitch(float pitch, int playerObjNum) => playerVoicePitchTargets[playerObjNum] = pitch;
}

public class QuickMenuManager : MonoBehaviour { }
public class OccludeAudio : MonoBehaviour { public bool overridingLowPass; }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
    public GameObject[] allPlayerObjects = Array.Empty<GameObject>();
    public Dictionary<ulong, int> ClientPlayerList = new();
    public Transform[] playerSpawnPositions = Array.Empty<Transform>();
    public Transform shipLandingPosition, middleOfShipNode, elevatorTransform, propsContainer;
    public AllItemsList allItemsList;
    public SelectableLevel[] levels = Array.Empty<SelectableLevel>();
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, allPlayersDead;
    public int connectedPlayersAmount, livingPlayers = 1, randomMapSeed, collidersAndRoomMaskAndDefault = 2305;

    /// <summary>A new lobby: the game's own start, which the plug-in follows with its postfix.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Instance = this;
        if (allItemsList == null) allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        LethalLib.Modules.Items.JoinAll();
    }

    public void RefreshPlayerVoicePlaybackObjects() { }
    public void UpdatePlayerVoiceEffects() { }
    public void SetPlayerObjectExtrapolate(bool on) { }
    public void SetSpectateCameraToGameOverMode(bool enable, PlayerControllerB p = null) { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public float scrapValueMultiplier = .4f;
    public Transform spawnedScrapContainer;
    public GameObject[] insideAINodes = Array.Empty<GameObject>(), outsideAINodes = Array.Empty<GameObject>();
    public List<EnemyAI> SpawnedEnemies = new();
    public List<Light> allPoweredLights = new();
    public bool dungeonFinishedGeneratingForAllPlayers;
    /// <summary>The noises creatures could hear, newest last: where, how far.</summary>
    public readonly List<(Vector3 at, float range)> Noises = new();
    public bool PoweredOn { get; private set; } = true;

    private void Awake() { Instance = this; }

    /// <summary>Picks the day's scrap by rarity from the level's table and lays it at the RandomScrapSpawn spots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        // Draws from UnityEngine.Random, so the program's seed fixes the result, and ignores each
        // item's spawnPositionTypes. The game draws from a generator seeded from randomMapSeed and
        // puts items only at spots of a matching type.
        var lvl = currentLevel;
        if (lvl == null || !lvl.spawnEnemiesAndScrap) return;
        var spots = FindObjectsOfType<RandomScrapSpawn>().Where(s => !s.spawnUsed).ToList();
        int count = UnityEngine.Random.Range(lvl.minScrap, lvl.maxScrap);
        var table = lvl.spawnableScrap.Where(s => s != null && s.spawnableItem != null && s.rarity > 0).ToList();
        int total = table.Sum(s => s.rarity);
        for (int i = 0; i < count && total > 0 && spots.Count > 0; i++)
        {
            int roll = UnityEngine.Random.Range(0, total), at = 0;
            var pick = table.First(s => (at += s.rarity) > roll).spawnableItem;
            var spot = spots[UnityEngine.Random.Range(0, spots.Count)];
            spot.spawnUsed = true; spots.Remove(spot);
            var go = Instantiate(pick.spawnPrefab, spot.transform.position + Vector3.up * .5f, Quaternion.identity, spawnedScrapContainer);
            var g = go.GetComponent<GrabbableObject>();
            g.isInFactory = spot.transform.position.y < -100f;
            g.SetScrapValue((int)(UnityEngine.Random.Range(pick.minValue, pick.maxValue) * scrapValueMultiplier));
            go.GetComponent<NetworkObject>().Spawn(false);
        }
    }

    /// <summary>The level is built on every client; the plug-in follows this with its postfix.</summary>
    [ClientRpc, MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc() { dungeonFinishedGeneratingForAllPlayers = true; }

    /// <summary>The round ends: every item left on the moon is despawned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        // allPlayersDead is ignored here, whereas in the game the scrap in the ship is lost too
        // when everyone has died.
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if (despawnAllItems || !g.isInShipRoom && !g.isHeld && g.NetworkObject != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn(true);
        foreach (var e in SpawnedEnemies.ToArray()) if (e != null && e.NetworkObject != null && e.NetworkObject.IsSpawned) e.NetworkObject.Despawn(true);
        SpawnedEnemies.Clear();
    }

    [ClientRpc, MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out var o) && o.GetComponent<GrabbableObject>() is { } g) g.SetScrapValue(allScrapValue[i]);
    }

    public void SwitchPower(bool on)
    {
        PoweredOn = on;
        foreach (var l in allPoweredLights) if (l != null) l.enabled = on;
    }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        // enemyNumber is ignored and a null enemyType throws, whereas the game then takes the
        // prefab from currentLevel.Enemies[enemyNumber].
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var no = go.GetComponentInChildren<NetworkObject>();
        no.Spawn(true);
        var ai = go.GetComponentInChildren<EnemyAI>();
        if (ai != null && !SpawnedEnemies.Contains(ai)) SpawnedEnemies.Add(ai);
        return no;
    }

    /// <summary>
    /// Only records the noise, whereas the game's version tells the enemies within range about it.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = .5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
        => Noises.Add((noisePosition, noiseRange));

    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition = false, bool getOutsidePosition = false)
    {
        foreach (var e in FindObjectsOfType<EntranceTeleport>())
            if (e.entranceId == 0 && e.isEntranceToBuilding == getOutsidePosition)
                return getTeleportPosition && e.entrancePoint != null ? e.entrancePoint.position : e.transform.position;
        return Vector3.zero;
    }
}
