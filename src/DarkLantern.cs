/*
 * Keeps a carried lantern's lit state and makes its light, flames, panes and embers match it. Wire
 * gathers those parts from a loaded model, while BuildModel makes boxes, one flame renderer and a
 * point light. Update calls Show whenever Lit differs from what was last shown, and flickers the
 * light while lit. Used while unlit, it spends a Kindling Torch from the holder's slots; used
 * while lit on a landed ship beside a Peddler body, it sends a rekindle and passes its own slot to
 * Wallet.Remove.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace LanternPeddler;

/// <summary>
/// The Peddler's own lantern. Lit from a Kindling Torch in your pockets, it
/// glows; used beside his body on the ship after landing, it brings him back.
/// </summary>
internal class DarkLantern : WareItem
{
    /// <summary>
    /// Setting Lit directly, as LoadItemSaveData does, is enough: Update sees it differs from
    /// _shownLit and calls Show on the next frame.
    /// </summary>
    internal bool Lit;
    private Light _light;
    private HDAdditionalLightData _hd;
    private float _seed;
    private ParticleSystem _embers;
    private bool _busy;
    /// <summary>
    /// The default matches the 1000 given to the built light. Wire replaces it with 1.2 times a
    /// bundled light's intensity, so a bundled 800 becomes 960.
    /// </summary>
    private float _hdBase = 1000f;
    private readonly System.Collections.Generic.List<Renderer> _flames = new();
    private readonly System.Collections.Generic.List<Material> _panes = new();
    private readonly System.Collections.Generic.List<Color> _paneBase = new();
    /// <summary>
    /// Starts true, so an unlit lantern's first Update finds a mismatch and switches its light,
    /// flames and embers off.
    /// </summary>
    private bool _shownLit = true;

    protected override string BundleModel => "item_lantern";
    protected override Vector3 HoldOffset => new(0.27f, -0.02f, 0.64f);
    protected override Vector3? HangPoint => new(0f, FromBundle ? 0.50f : 0.34f, 0f); // flame base on the ring
    protected override float SwingLength => 0.30f;

    protected override void Wire(Transform m)
    {
        m.localScale = Vector3.one * 1.45f;
        _light = m.GetComponentInChildren<Light>(true);
        _hd = _light != null ? _light.GetComponent<HDAdditionalLightData>() : null;
        if (_hd != null) _hdBase = _hd.intensity * 1.2f;
        foreach (var r in m.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (r.name.StartsWith("Flame")) _flames.Add(r);
            else if (r.name.StartsWith("Pane"))
            {
                // Renderer.material hands back this renderer's own material instance, so later
                // glow changes touch only these panes. _panes and _paneBase stay index-aligned.
                var mat = r.material;
                _panes.Add(mat);
                _paneBase.Add(mat.HasProperty("_EmissiveColor") ? mat.GetColor("_EmissiveColor") : Color.black);
            }
        }
        _embers = m.GetComponentInChildren<ParticleSystem>(true);
        _seed = Random.value * 100f;
    }

    protected override void BuildModel(Transform m)
    {
        var iron = new Color(0.13f, 0.12f, 0.12f);
        var brass = new Color(0.30f, 0.17f, 0.10f);
        // Base and cap plates
        Art.Box(m, "Base", new Vector3(0f, 0.03f, 0f), new Vector3(0.24f, 0.05f, 0.24f), brass, 0.6f, 0.3f);
        Art.Box(m, "Cap", new Vector3(0f, 0.31f, 0f), new Vector3(0.25f, 0.05f, 0.25f), brass, 0.6f, 0.3f);
        // Four corner posts
        for (int i = 0; i < 4; i++)
            Art.Box(m, "Post" + i, new Vector3((i % 2 == 0 ? -1f : 1f) * 0.1f, 0.17f, (i < 2 ? -1f : 1f) * 0.1f),
                new Vector3(0.025f, 0.25f, 0.025f), iron, 0.7f, 0.35f);
        // Glowing wick spike
        var wick = Art.Box(m, "Flame", new Vector3(0f, 0.16f, 0f), new Vector3(0.09f, 0.14f, 0.09f),
            new Color(1f, 0.7f, 0.35f));
        wick.GetComponent<MeshRenderer>().sharedMaterial = Art.Mat(new Color(1f, 0.7f, 0.35f), 0f, 0.6f, Art.CoreGlow * 2.2f);
        // Registered like a bundled Flame renderer so that Show hides it when unlit. BuildModel
        // registers no panes and no embers.
        _flames.Add(wick.GetComponent<MeshRenderer>());

        var go = new GameObject("Light");
        go.transform.SetParent(m, false);
        go.transform.localPosition = new Vector3(0f, 0.17f, 0f);
        _light = go.AddComponent<Light>();
        _light.type = LightType.Point;
        _light.color = new Color(1f, 0.72f, 0.4f);
        _light.range = 11f;
        _light.shadows = LightShadows.None;
        // If adding the HD light data throws, _hd stays null and Update drives Light.intensity
        // instead.
        try
        {
            _hd = go.AddComponent<HDAdditionalLightData>();
            _hd.intensity = 1000f;
            _hd.range = 11f;
        }
        catch { }
    }

    public override void Update()
    {
        base.Update();
        if (Lit != _shownLit) Show();
        if (!Lit || _light == null) return;
        // PerlinNoise gives roughly 0 to 1, so g runs about 0.88 to 1.0. With _hdBase at 1000, the
        // intensity wanders between about 880 and 1000.
        float g = 0.88f + 0.12f * Mathf.PerlinNoise(Time.time * 4f, _seed);
        // Real lanterns are dim. You navigate by them, you don't read by them.
        if (_hd != null) _hd.intensity = _hdBase * g;
        else _light.intensity = 1.4f * g;
    }

    private void Show()
    {
        _shownLit = Lit;
        if (_light != null) _light.enabled = Lit;
        foreach (var r in _flames) if (r != null) r.enabled = Lit;
        // Unlit, the panes keep only a trace of their glow.
        for (int i = 0; i < _panes.Count; i++) Art.SetGlow(_panes[i], Lit ? _paneBase[i] : _paneBase[i] * 0.0015f);
        if (_embers != null)
        {
            if (Lit) _embers.Play(); else _embers.Stop();
        }
    }

    internal void SetLit(bool lit)
    {
        if (Lit == lit) return;
        Lit = lit;
        Show();
        // You should hear it catch.
        if (lit)
        {
            var src = GetComponent<AudioSource>();
            if (src != null)
            {
                // Two one-shots are layered. Snd.Get uses the bundle clip of that name and falls
                // back to the generated clip when it is missing.
                src.PlayOneShot(Snd.Get("open", Art.Chime()), 0.9f);
                src.PlayOneShot(Snd.Get("deliver", Art.Buy()), 0.5f);
            }
        }
    }

    // ---- save state: whether it was Lit.
    public override int GetItemDataToSave() => Lit ? 1 : 0;
    /// <summary>
    /// Only exactly 1 counts as lit; any other saved value loads as unlit, and Update shows it on
    /// its next frame.
    /// </summary>
    public override void LoadItemSaveData(int saveData)
    {
        base.LoadItemSaveData(saveData);
        Lit = saveData == 1;
    }

    // ---- unlit: light it from a torch in your pockets. Lit: use it beside his body on the landed ship.
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        var p = playerHeldBy;
        // Acts only on the press, only while this lantern has no rekindle pending, and only for a
        // holder who is Peddler.Local.
        if (!buttonDown || _busy || p == null || p != Peddler.Local) return;

        if (!Lit)
        {
            // Light it from your own torch. Needs nothing on the ship.
            int spark = -1;
            for (int i = 0; i < p.ItemSlots.Length; i++)
                if (p.ItemSlots[i] is KindlingTorch) { spark = i; break; }
            if (spark < 0) { Tip("It won't catch.", "You need a Kindling Torch in your pockets. One flickered to life somewhere inside when he fell."); return; }
            Wallet.Remove(p, spark);
            SetLit(true);
            Net.SendHelmLit(this); // everyone sees the flame
            Tip("The flame catches.", "Now set it back on him, on the ship.");
            return;
        }

        var round = StartOfRound.Instance;
        if (round == null || round.inShipPhase || !round.shipHasLanded) { Tip("Not up here.", "He needs ground under his feet. Bring him back after you land."); return; }

        var body = NearestBody(p.transform.position, 3.5f);
        if (body == null) { Tip("Where is he?", "Set his body down on the ship, then stand next to it."); return; }
        if (!body.isInShipRoom || !p.isInHangarShipRoom) { Tip("Not here.", "Bring his body onto the ship first."); return; }

        // Set before sending, so further presses on this lantern return early instead of sending a
        // second rekindle.
        _busy = true;
        Net.SendRekindle(body);
        // Out of your inventory here; the body despawns in the rekindle.
        int slot = System.Array.IndexOf(p.ItemSlots, this);
        if (slot >= 0) Wallet.Remove(p, slot);
    }

    private static PeddlerRemains NearestBody(Vector3 at, float range)
    {
        PeddlerRemains best = null;
        // Starting at range means only bodies strictly nearer than range count; on equal distance
        // the first one found wins.
        float bestD = range;
        foreach (var b in Object.FindObjectsOfType<PeddlerRemains>())
        {
            if (b == null || b.isHeld) continue;
            var d = Vector3.Distance(b.transform.position, at);
            if (d < bestD) { bestD = d; best = b; }
        }
        return best;
    }
    private static void Tip(string h, string b) { if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip(h, b); }
}
