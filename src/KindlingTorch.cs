/*
 * A handheld torch that always burns; its light is off only while pocketed. Wire finds the light,
 * the flame material and FlamePivot in a loaded model, while BuildModel makes a handle, two flame
 * boxes on that pivot and a point light. Each Update then drives light intensity, flame glow and
 * flame height from Perlin noise.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LanternPeddler;

/// <summary>
/// The kit's fire source. Carries like any light, flickers, never runs out.
/// </summary>
internal class KindlingTorch : WareItem
{
    private static readonly Color FlameCol = new(1f, 0.55f, 0.18f);
    private Light _light;
    private HDAdditionalLightData _hd;
    private Material _flame;
    private Color _flameBase;
    private Transform _tip;
    private float _seed;
    /// <summary>
    /// The default matches the built light's 650. Wire takes a bundled light's intensity as it is.
    /// </summary>
    private float _hdBase = 650f;

    protected override string BundleModel => "item_torch";
    protected override Vector3 GripPoint => new(0f, 0.10f, 0f); // under his grip, not the wrap

    // Held down and out, so it isn't in every shot.
    protected override Vector3 HoldOffset => new(0.22f, -0.32f, 0.46f);

    protected override void Wire(Transform m)
    {
        _light = m.GetComponentInChildren<Light>(true);
        _hd = _light != null ? _light.GetComponent<HDAdditionalLightData>() : null;
        if (_hd != null) _hdBase = _hd.intensity;
        _flame = Bundle.GlowMat(m, "Flame", out _flameBase);
        // Only the first FlamePivot counts. If there is none, _tip stays null and the flame keeps
        // its height.
        foreach (var t in m.GetComponentsInChildren<Transform>(true))
            if (t.name == "FlamePivot") { _tip = t; break; } // the flame scale pivot
        _seed = Random.value * 100f;
    }

    protected override void BuildModel(Transform m)
    {
        var wood = new Color(0.38f, 0.25f, 0.13f);
        var cloth = new Color(0.55f, 0.45f, 0.32f);
        var pitch = new Color(0.12f, 0.1f, 0.09f);
        Art.Box(m, "Handle", new Vector3(0f, 0.16f, 0f), new Vector3(0.035f, 0.32f, 0.035f), wood);
        Art.Box(m, "Grip", new Vector3(0f, 0.10f, 0f), new Vector3(0.042f, 0.08f, 0.042f),
            new Color(0.25f, 0.16f, 0.09f));
        Art.Box(m, "Wrap", new Vector3(0f, 0.34f, 0f), new Vector3(0.06f, 0.07f, 0.06f), cloth);
        Art.Box(m, "Char", new Vector3(0f, 0.38f, 0f), new Vector3(0.055f, 0.02f, 0.055f), pitch);
        // Flickering flame boxes on a pivot that scales them.
        _tip = new GameObject("FlamePivot").transform;
        _tip.SetParent(m, false);
        _tip.localPosition = new Vector3(0f, 0.42f, 0f);
        _flame = Art.Mat(new Color(1f, 0.7f, 0.3f), 0f, 0.5f, FlameCol * 3f);
        var midA = Art.Box(_tip, "Flame", new Vector3(0f, 0.02f, 0f),
            new Vector3(0.05f, 0.08f, 0.05f), FlameCol);
        var midB = Art.Box(_tip, "FlameTop", new Vector3(0f, 0.07f, 0f),
            new Vector3(0.03f, 0.05f, 0.03f), FlameCol, 0f, 0.5f, new Vector3(0f, 45f, 0f));
        midA.GetComponent<MeshRenderer>().sharedMaterial = _flame;
        // Both boxes share _flame, so one SetGlow in Update brightens them together.
        midB.GetComponent<MeshRenderer>().sharedMaterial = _flame;
        var lg = new GameObject("Light");
        lg.transform.SetParent(_tip, false);
        _light = lg.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = new Color(1f, 0.62f, 0.3f);
        _light.range = 8f;
        _light.shadows = LightShadows.None;
        try
        {
            _hd = lg.AddComponent<HDAdditionalLightData>();
            _hd.intensity = 650f;
            _hd.range = 8f;
        }
        catch { }
        _seed = Random.value * 100f;
    }

    public override void Update()
    {
        base.Update();
        if (_light == null) return;
        // While pocketed it returns before the flicker, so the flame keeps its last glow and
        // height until it comes out.
        var on = !isPocketed;                     // dark while pocketed
        if (_light.enabled != on) _light.enabled = on;
        if (!on) return;
        float t = Time.time;
        // Steady with a little breath in it, not a candle guttering.
        float f = 0.8f + 0.2f * Mathf.PerlinNoise(t * 6f, _seed);
        if (_hd != null) _hd.intensity = _hdBase * f;
        else _light.intensity = 1.0f * f;
        // Bundled models scale their own captured glow, and built ones scale FlameCol by 3f. For
        // example, f = 0.9 gives FlameCol times 2.7.
        Art.SetGlow(_flame, FromBundle ? _flameBase * f : FlameCol * (3f * f));
        // A second noise channel at a faster rate stretches only the height, about 0.85 to 1.15,
        // out of step with the brightness.
        if (_tip != null) _tip.localScale = new Vector3(1f, 0.85f + 0.3f * Mathf.PerlinNoise(t * 9f, _seed + 3f), 1f);
    }
}
