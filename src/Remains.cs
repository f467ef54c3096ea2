/*
 * Shows a fallen Peddler as a grabbable body and brings him back from it. PeddlerRemains builds
 * its model once in Start, from the bundle or from boxes, and turns off its animation, lights,
 * flames and particles. In LateUpdate it lays the model flat, or slings it small in front of
 * whoever holds it. Rekindle.Begin despawns a body and starts Finish, which waits Seconds and then
 * spawns a revived Peddler and a random gift while still on the moon. Effect runs Embers, a light,
 * particle and sound show that swells over the same Seconds, bursts and fades.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LanternPeddler;

/// <summary>
/// The Peddler, laid out like a body. Carried he hangs from your shoulder;
/// set down on the ship he can be brought back with his lit lantern.
/// </summary>
internal class PeddlerRemains : GrabbableObject
{
    private Transform _model;
    private bool _built;
    private bool _asked;

    public override void Start()
    {
        if (!_built)
        {
            _built = true;
            // A failed build is only logged. base.Start still runs, and with _model null
            // LateUpdate does nothing.
            try { Build(); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Peddler remains model: " + e.Message); }
        }
        base.Start();
    }

    private void Build()
    {
        var go = Bundle.SpawnPeddler(transform);
        if (go == null)
        {
            go = new GameObject("Model");
            go.transform.SetParent(transform, false);
            Art.Box(go.transform, "Body", new Vector3(0f, 0.18f, -0.1f),
                new Vector3(0.55f, 0.3f, 1.6f), new Color(0.3f, 0.25f, 0.2f));
            Art.Box(go.transform, "Lantern", new Vector3(0f, 0.2f, -1f),
                new Vector3(0.35f, 0.35f, 0.35f), new Color(0.15f, 0.14f, 0.13f), 0.7f, 0.4f);
        }
        _model = go.transform;

        // A body: no pose, no lit lanterns.
        var anim = go.GetComponent<Animator>();
        if (anim != null) anim.enabled = false;
        foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            // Flame, FlameCore and Pane renderers keep 0.0015 of their emissive color. The two
            // flame names are also hidden, so only the panes stay faintly visible.
            if (r.name == "Flame" || r.name == "FlameCore" || r.name.StartsWith("Pane"))
            {
                // Renderer.material is this renderer's own instance, so the dimming leaves the
                // shared material used elsewhere untouched.
                var m = r.material;
                if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", m.GetColor("_EmissiveColor") * 0.0015f);
                if (r.name.StartsWith("Flame")) r.enabled = false;
            }
        }
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) ps.gameObject.SetActive(false);

        // Hide the head.
        foreach (var t in go.GetComponentsInChildren<Transform>(true))
        {
            // Only the first Head found is hidden, along with every renderer beneath it.
            if (t.name != "Head") continue;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            break;
        }

        foreach (var t in go.GetComponentsInChildren<Transform>(true))
            t.gameObject.layer = 6; // InteractableObject, so it can be grabbed

        Lie();
        mainObjectRenderer = go.GetComponentInChildren<MeshRenderer>();
    }

    /// <summary>Flat on the ground.</summary>
    private void Lie()
    {
        if (_model == null) return;
        _model.localScale = Vector3.one;
        // Turning -90 degrees about X lays the upright model flat, and 0.32 up and 0.95 forward
        // place it on the ground.
        _model.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        _model.localPosition = new Vector3(0f, 0.32f, 0.95f);
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        if (_model == null) return;

        if (!isHeld || playerHeldBy == null)
        {
            // A scale x below 0.99 means the model was left in the 0.55 sling pose, so Lie runs
            // once after a drop and not every frame.
            if (_model.localScale.x < 0.99f) Lie();
            return;
        }

        // Shoulder-sling: a smaller body carried like a bundle.
        const float slingScale = 0.55f;
        _model.localScale = Vector3.one * slingScale;
        _model.localRotation = Quaternion.Euler(-90f, 0f, 0f); // body's long axis onto forward
        _model.localPosition = new Vector3(0f, 0.12f, 0.5f);

        // LookRotation turns the model's forward onto the holder's flattened right, so the body
        // lies across in front of them.
        var facing = Vector3.ProjectOnPlane(playerHeldBy.transform.right, Vector3.up);
        if (facing.sqrMagnitude < 0.0001f) facing = Vector3.right;
        // Held in first person it follows the flattened view direction;
        // otherwise it rides in front of the player.
        if (parentObject == playerHeldBy.localItemHolder && playerHeldBy.gameplayCamera != null)
        {
            var cam = playerHeldBy.gameplayCamera.transform;
            // Flattening the camera's forward keeps the body at the same height whatever the
            // pitch: 0.95 up and 0.55 along the view.
            var viewForward = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
            transform.SetPositionAndRotation(
                playerHeldBy.transform.position + Vector3.up * 0.95f + viewForward * 0.55f,
                Quaternion.LookRotation(facing, Vector3.up));
        }
        else
        {
            transform.SetPositionAndRotation(
                playerHeldBy.transform.position + Vector3.up * 1.0f + playerHeldBy.transform.forward * 0.45f,
                Quaternion.LookRotation(facing, Vector3.up));
        }
    }
}

/// <summary>
/// A lit lantern at the body on the ship: the Peddler stirs.
/// </summary>
internal static class Rekindle
{
    /// <summary>
    /// Shared by every body, so only one rekindle can run at a time. Finish clears it after its
    /// wait.
    /// </summary>
    private static bool _busy;
    /// <summary>
    /// Serves both as Finish's wait and as the length of the Embers swell.
    /// </summary>
    private const float Seconds = 4.5f;

    internal static void Begin(PeddlerRemains body)
    {
        if (_busy || body == null || body.NetworkObject == null || !body.NetworkObject.IsSpawned) return;
        _busy = true;
        var at = body.transform.position;
        body.NetworkObject.Despawn();
        Net.SendRise(at);
        Net.SendTip("The helm is back on his shoulders...", "The flame climbs down into him. Stand back.");
        // The coroutine runs on TradeMenu.Runner rather than on the despawned body.
        TradeMenu.Runner.StartCoroutine(Finish(at));
    }

    private static System.Collections.IEnumerator Finish(Vector3 at)
    {
        yield return new WaitForSeconds(Seconds);
        // Cleared before any check, so a skipped or failed spawn never blocks the next rekindle.
        _busy = false;
        try
        {
            // Only while still down on the moon.
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) yield break;

            var spawnAt = at;
            // Moves the spawn to the nearest NavMesh point within 4 units. If there is none, he
            // rises at the body's spot.
            if (UnityEngine.AI.NavMesh.SamplePosition(at, out var hit, 4f, UnityEngine.AI.NavMesh.AllAreas)) spawnAt = hit.position;

            var go = Object.Instantiate(Plugin.PeddlerPrefab, spawnAt,
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            var peddler = go.GetComponent<Peddler>();
            peddler.Outdoors = true;
            peddler.Revived = true;
            // Both flags are set before Spawn, so they are already in place when the object
            // spawns.
            go.GetComponent<NetworkObject>().Spawn(true);

            // A little something for coming back.
            var pool = new[] { Plugin.LanternItem, Plugin.BellItem, Plugin.RiftItem, Plugin.DowserItem,
                Plugin.HourglassItem, Plugin.StewItem, Plugin.SeedItem, Plugin.FlaskItem, Plugin.CompassItem };
            // Random.Range with ints excludes the top value, so any of the nine entries can be
            // picked. A null entry spawns nothing, and the tip then says gift.
            var gift = pool[Random.Range(0, pool.Length)];
            if (gift != null) Peddler.SpawnItem(gift, spawnAt + go.transform.forward * 0.7f + Vector3.up * 0.9f, false);

            Net.SendTip("The Peddler rises from the embers!",
                "\"I owe you one, friends.\" He leaves you a " + (gift != null ? gift.itemName : "gift") + ".");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Rekindle failed: " + e); }
    }

    /// <summary>Everyone: embers, a swelling light and sound where the body was.</summary>
    internal static void Effect(Vector3 at)
    {
        try { TradeMenu.Runner.StartCoroutine(Embers(at)); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Rekindle effect: " + e.Message); }
    }

    // Everything lives under one root so it is cleaned up together.
    private static System.Collections.IEnumerator Embers(Vector3 at)
    {
        var root = new GameObject("LP_Rekindle");
        root.transform.position = at + Vector3.up * 0.2f;

        var lg = new GameObject("Light");
        lg.transform.SetParent(root.transform, false);
        lg.transform.localPosition = Vector3.up * 0.6f;
        var light = lg.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.6f, 0.25f);
        light.range = 9f;
        light.shadows = LightShadows.None;
        HDAdditionalLightData hd = null;
        try { hd = lg.AddComponent<HDAdditionalLightData>(); hd.range = 9f; }
        catch { }

        // His lantern, only its embers shown.
        var lan = Bundle.Spawn("item_lantern", root.transform);
        ParticleSystem ps = null;
        if (lan != null)
        {
            foreach (var r in lan.GetComponentsInChildren<Renderer>(true))
                if (r is not ParticleSystemRenderer) r.enabled = false;
            foreach (var l in lan.GetComponentsInChildren<Light>(true)) l.enabled = false;
            ps = lan.GetComponentInChildren<ParticleSystem>(true);
            if (ps != null)
            {
                // The particle system is forced active at the root's origin and reconfigured for a
                // rising spray: negative gravity lifts embers, 70 per second, up to 300 at once.
                ps.gameObject.SetActive(true);
                ps.transform.localPosition = Vector3.zero;
                var main = ps.main;
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 2.0f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
                main.maxParticles = 300;
                main.gravityModifier = -0.15f;
                var shape = ps.shape;
                shape.angle = 25f;
                shape.radius = 0.6f;
                var em = ps.emission;
                em.rateOverTime = 70f;
                ps.Play();
            }
        }

        var src = root.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = 3f;
        src.maxDistance = 30f;
        // The config volume is clamped to 0..2 and scales every sound below.
        var vol = Mathf.Clamp(Plugin.Volume.Value, 0f, 2f);
        var loop = Bundle.Clip("flame_loop");
        if (loop != null)
        {
            src.clip = loop;
            src.loop = true;
            src.volume = 0.6f * vol;
            src.Play();
        }
        src.PlayOneShot(Snd.Get("open", Art.Chime()), 0.9f * vol);

        for (float t = 0; t < Seconds; t += Time.deltaTime)
        {
            float k = t / Seconds;
            // k goes from 0 to 1 over Seconds. The HD light climbs with k squared: 200 at the
            // start, 2450 halfway and about 9200 at the end, while the pitch rises from 0.8 to
            // 1.3.
            if (hd != null) hd.intensity = 200f + 9000f * k * k;
            else light.intensity = 0.5f + 6f * k;
            if (loop != null) src.pitch = 0.8f + 0.5f * k;
            yield return null;
        }

        // A last burst, and he is awake.
        src.PlayOneShot(Snd.Get("deliver", Art.Buy()), 1f * vol);
        src.PlayOneShot(Snd.Get("greet0", Art.Chime()), 0.9f * vol);
        // Continuous emission stops and 120 embers burst at once.
        if (ps != null) { var e2 = ps.emission; e2.rateOverTime = 0f; ps.Emit(120); }
        for (float t = 0; t < 1.2f; t += Time.deltaTime)
        {
            // Over 1.2 seconds k falls from 1 to 0, fading the light and the loop volume linearly
            // to nothing.
            float k = 1f - t / 1.2f;
            if (hd != null) hd.intensity = 9000f * k;
            else light.intensity = 6f * k;
            src.volume = 0.6f * vol * k;
            yield return null;
        }
        // The 2.5 second delay lets burst embers, which live up to 2 seconds, finish before the
        // root and everything under it are destroyed.
        Object.Destroy(root, 2.5f);
    }
}
