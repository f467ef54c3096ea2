/*
 * Plays a timed flute tune and animates it. ItemActivate records the start time in _blowAt, plays
 * the sound and an audible noise, and on the server calms the Choir nearby. It also counts the use
 * and schedules removal once the flute is spent. Each LateUpdate measures the time since _blowAt,
 * blends the held flute from a resting pose to a lips-to-mouth pose, finds the current note,
 * scales the hole covers and spawns one FloatingNote per new note. Each FloatingNote then drifts,
 * scales and faces the viewer for 1.5 seconds before destroying itself.
 */
using System.Collections;
using GameNetcodeStuff;
using UnityEngine;

namespace LanternPeddler;

/// <summary>
/// The Pitch Flute — a whittled bird-flute. Using it plays a short tune of nine notes (~3 seconds),
/// covering the holes note by note and floating glowing notes up from it, and calms the Choir around it.
/// It may wear out after a set number of tunes.
/// </summary>
internal class PitchPipe : WareItem
{
    /// <summary>
    /// NoteAt holds note start times in seconds after the blow. It must stay ascending, because
    /// LateUpdate takes the last entry already passed. NoteAt, NoteSemi, NoteLen and Covered are
    /// parallel nine-entry arrays indexed by note.
    /// </summary>
    internal static readonly float[] NoteAt = { 0.00f, 0.24f, 0.44f, 0.78f, 0.98f, 1.42f, 1.64f, 1.86f, 2.06f };
    internal static readonly int[] NoteSemi = { 7, 9, 12, 9, 7, 4, 2, 4, 0 };
    internal static readonly float[] NoteLen = { .22f, .18f, .30f, .18f, .40f, .20f, .20f, .18f, .95f };   // last one rings out
    /// <summary>
    /// Bit i covers hole i, so 0b000011 covers holes 0 and 1. Every mask leaves bit 6 clear, so
    /// hole 6 never shows.
    /// </summary>
    static readonly int[] Covered = { 0b000011, 0b000001, 0b000100, 0b000001, 0b000011, 0b001111, 0b011111, 0b001111, 0b111111 };
    /// <summary>
    /// Also used as a guard: a new blow is refused until 0.3 s after the tune ends, and spent
    /// removal waits until 0.4 s after it ends.
    /// </summary>
    internal const float BlowLen = 3.05f;

    /// <summary>
    /// Tunes played by this instance, compared against Plugin.PipeUses.
    /// </summary>
    int _blown;
    /// <summary>
    /// Index of the last note that spawned a FloatingNote. Setting it to -1 lets note 0 spawn
    /// again.
    /// </summary>
    int _lastNote = -1;
    public PitchPipe() { }

    protected override string BundleModel => "item_flute";
    protected override Vector3 GripPoint => new Vector3(0f, 0.0258f, 0.105f);
    readonly Transform[] _covers = new Transform[7];
    Transform _flute;
    /// <summary>
    /// Starts far in the past so t is large and the flute rests until the first blow.
    /// </summary>
    float _blowAt = -99f;

    protected override void Wire(Transform m)
    {
        foreach (Transform t in m.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "Flute") _flute = t;
            // Only names of exactly "Cover" plus one character pass this check.
            if (!t.name.StartsWith("Cover") || t.name.Length != 6) continue;
            // The trailing character becomes the hole index, so "Cover3" gives 3 and "CoverA"
            // gives 17, which the next check rejects.
            int hole = t.name[5] - '0';
            if (hole < 0 || hole >= 7) continue;
            _covers[hole] = t;
            // Covers start hidden and appear only while a mask covers them.
            t.localScale = Vector3.zero;
        }
    }

    protected override void BuildModel(Transform m)
    {
        Art.Box(m, "Body", new Vector3(0f, .025f, .15f), new Vector3(.034f, .034f, .3f), new Color(.93f, .72f, .42f), smooth: .4f);
    }

    public override void Start()
    {
        base.Start();
        var scan = GetComponentInChildren<ScanNodeProperties>();
        if (scan != null)
        {
            scan.headerText = "Pitch Flute";
            scan.subText = "Play the true tune. It calms the Choir.";
        }
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        // When the flute is not in hand, the covers are hidden and no pose is applied.
        if (!isHeld || isPocketed || playerHeldBy == null || parentObject == null) { SetCovers(0, 0f); return; }

        Transform cam = playerHeldBy.gameplayCamera != null ? playerHeldBy.gameplayCamera.transform : playerHeldBy.transform;
        bool local = playerHeldBy == Peddler.Local;
        float now = Time.time;
        float t = now - _blowAt;

        // Resting pose, with a little fidget.
        Vector3 flatF = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
        // Looking straight up or down flattens the view direction to almost nothing, so the body's
        // forward is used instead.
        if (flatF.sqrMagnitude < 1e-4f) flatF = playerHeldBy.transform.forward;
        Quaternion flatRot = Quaternion.LookRotation(flatF.normalized, Vector3.up);
        Quaternion restRot = flatRot * Quaternion.Euler(-58f, -14f, -10f + Mathf.Sin(now * 1.3f) * 2f);
        // The rest position is offset so that GripPoint lands on the holding hand, parentObject.
        Vector3 restPos = parentObject.position - restRot * GripPoint;

        float blowing = 0f;
        // The envelope rises over 0.25 s, holds until BlowLen, then falls over 0.4 s. For example,
        // t = 0.125 gives SmoothStep at half, which is 0.5.
        if (t >= 0f && t < BlowLen + 0.4f)
            blowing = t < 0.25f ? Mathf.SmoothStep(0f, 1f, t / 0.25f)
                    : t < BlowLen ? 1f
                    : 1f - Mathf.SmoothStep(0f, 1f, (t - BlowLen) / 0.40f);
        // Outside the envelope the flute rests, and _lastNote resets for the next tune.
        if (blowing <= 0f) { transform.SetPositionAndRotation(restPos, restRot); SetCovers(0, 0f); _lastNote = -1; return; }

        int note = -1;
        // Picks the last note whose start has passed. For example, t = 0.5 gives note 2, which
        // starts at 0.44. Note 8 holds from 2.06 s onward.
        for (int n = 0; n < NoteAt.Length; n++) if (t >= NoteAt[n]) note = n;
        float noteAge = note >= 0 ? t - NoteAt[note] : 0f;
        // Decays quickly from 1. At noteAge 0.05 it is about 0.5.
        float grip = note >= 0 ? Mathf.Exp(-noteAge * 14f) : 0f;                 // fingers clamp over as a note starts
        // A roll in degrees around the view axis. It fades in over the first 0.5 s, and the final
        // note adds a faster, smaller wobble.
        float tremble = Mathf.Sin(t * 4.2f) * 7f * Mathf.Clamp01(t * 2f)          // the breath-tremble that sets in as it sings
                      + (note == NoteAt.Length - 1 ? Mathf.Sin(t * 11f) * 1.5f : 0f);

        // Separate offsets apply for the holder's own first-person camera and for how other
        // players see the holder.
        Vector3 mouth = cam.position - cam.up * (local ? 0.06f : 0.11f) + cam.forward * (local ? 0.14f : 0.09f);
        Vector3 fwd = (Quaternion.AngleAxis(tremble, cam.forward)
                       * (local ? cam.forward * 0.94f - cam.up * 0.33f + cam.right * 0.05f
                                : cam.forward * 0.62f - cam.up * 0.78f + cam.right * 0.06f)).normalized;
        Vector3 body = -fwd;                                                     // the air column runs the other way, player's hand to open end
        Vector3 up = Vector3.ProjectOnPlane(-cam.forward + cam.up * 0.2f, body).normalized;
        Quaternion blowRot = Quaternion.LookRotation(body, up)
                             * Quaternion.Euler(-grip * 5f, 0f, 0f);             // the hole-hand raised a touch as fingers clamp on
        Vector3 holeLocal = new Vector3(0f, 0.0258f, 0.304f);                    // the uppermost hole (shaft +z) — lips to it, by eye
        // Places the flute so that holeLocal, rotated with blowRot, sits at the mouth point,
        // nudged forward while grip is high.
        Vector3 blowPos = mouth - blowRot * holeLocal + cam.forward * (0.006f * grip);

        transform.SetPositionAndRotation(Vector3.Lerp(restPos, blowPos, blowing), Quaternion.Slerp(restRot, blowRot, blowing));

        // Covered holes grow from 0.6 to full scale over the first 0.04 s of each note.
        if (note >= 0 && t < BlowLen) SetCovers(Covered[note], Mathf.Clamp01(noteAge / 0.04f));
        else SetCovers(0, 0f);

        // Spawns one FloatingNote per note index and none after BlowLen.
        if (note != _lastNote && note >= 0 && t < BlowLen) { _lastNote = note; FloatNote(note, cam); }
    }

    /// <summary>The holes as bits, low hole first: 1 = covered, 0 = open.</summary>
    void SetCovers(int mask, float k)
    {
        // The mask's low seven bits map to _covers. Holes that Wire never found are skipped.
        for (int i = 0; i < 7; i++)
            if (_covers[i] != null)
                _covers[i].localScale = Vector3.one * (((mask >> i) & 1) != 0 ? Mathf.Lerp(0.6f, 1f, k) : 0f);
    }

    void FloatNote(int note, Transform camT)
    {
        try
        {
            // Holder object whose transform is passed to Bundle.Spawn and carries the FloatingNote
            // motion.
            Transform t = new GameObject("FluteNote").transform;
            bool local = playerHeldBy == Peddler.Local;
            t.position = transform.TransformPoint(new Vector3(0f, 0.045f, 0.20f))
                + (local ? camT.forward * 0.32f + camT.up * 0.06f + camT.right * Random.Range(-0.08f, 0.12f) : Vector3.zero);
            GameObject notes = Bundle.Spawn("fx_note", t);
            // If the effect fails to spawn, the holder is destroyed so no empty object lingers.
            if (notes == null) { Destroy(t.gameObject); return; }
            foreach (Renderer r in notes.GetComponentsInChildren<Renderer>(true)) { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.gameObject.layer = 0; }
            // The hue steps 0.07 per note from 0.12 and wraps at 1, so note 8 gets hue 0.68.
            Color c = Color.HSVToRGB(Mathf.Repeat(0.12f + note * 0.07f, 1f), 0.45f, 1f);
            foreach (Renderer r in notes.GetComponentsInChildren<Renderer>(true)) Art.SetGlow(r.material, c * 1.8f);
            var fn = t.gameObject.AddComponent<FloatingNote>();
            fn.Cam = camT;
            fn.Drift = camT.right * Random.Range(-0.18f, 0.18f) + Vector3.up * 0.45f + camT.forward * 0.12f;
            fn.Spin = Random.Range(-25f, 25f);
            // The final note is larger. The holder's own view uses half size.
            fn.Size = (note == NoteAt.Length - 1 ? 1.35f : Random.Range(0.8f, 1.05f)) * (local ? 0.5f : 0.9f);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("Flute note: " + e.Message); }
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        if (!buttonDown || playerHeldBy == null) return;
        // Ignores presses until 3.35 s after the previous blow started.
        if (Time.time - _blowAt < BlowLen + 0.3f) return;
        // An already spent flute makes no sound and only schedules removal.
        if (Plugin.PipeUses.Value > 0 && _blown >= Plugin.PipeUses.Value) { StartCoroutine(SpentAfterBlow()); return; }
        _blowAt = Time.time;
        _lastNote = -1;

        var audio = GetComponent<AudioSource>();
        if (audio != null) audio.PlayOneShot(Art.PitchPipe(), 1f);
        if (RoundManager.Instance != null)
            RoundManager.Instance.PlayAudibleNoise(transform.position, 12f, 0.5f, 0, playerHeldBy.isInHangarShipRoom, 0);

        string line = null;
        // line stays null off the server, so only the server-side holder sees the Choir text.
        if (IsServer)
        {
            // Only the server calms the Choir around the flute.
            Choir.CalmAround(transform.position, Mathf.Max(3f, Plugin.PipeRadius.Value), Mathf.Max(1f, Plugin.PipeCalmSeconds.Value), playerHeldBy);
            line = Choir.LastPipeNote;
        }

        _blown++;
        int maxUses = Plugin.PipeUses.Value;
        // The final allowed tune schedules removal after the tune finishes.
        if (maxUses > 0 && _blown >= maxUses) StartCoroutine(SpentAfterBlow());
        if (playerHeldBy == Peddler.Local && HUDManager.Instance != null)
        {
            // With maxUses 5 and _blown 4 this gives "1 tune left in it.". When maxUses is 0 or
            // less, uses are unlimited and no count is shown.
            string bits = maxUses <= 0 ? string.Empty : _blown >= maxUses ? "That was its last tune." : ((maxUses - _blown) + (maxUses - _blown == 1 ? " tune" : " tunes") + " left in it.");
            // A space joins the two parts only when both exist. When both are empty, no tip is
            // shown.
            string text = (line ?? string.Empty) + (line != null && bits != string.Empty ? " " : string.Empty) + bits;
            if (text != string.Empty) HUDManager.Instance.DisplayTip("Pitch Flute", text, false, false, "LC_Tip1");
        }
    }

    IEnumerator SpentAfterBlow()
    {
        // Waits until the tune and its 0.4 s fade-out have ended, 3.45 s in all.
        yield return new WaitForSeconds(BlowLen + 0.4f);
        // Only the owner removes the flute, and only if someone still holds it and it sits in one
        // of their slots.
        if (IsOwner && playerHeldBy != null)
        {
            int slot = System.Array.IndexOf(playerHeldBy.ItemSlots, this);
            if (slot >= 0) Wallet.Remove(playerHeldBy, slot);
        }
    }
}

/// <summary>
/// Self-animating note effect that moves and scales its own transform each frame and destroys its
/// GameObject after 1.5 s.
/// </summary>
internal class FloatingNote : MonoBehaviour
{
    internal Transform Cam;            // local only: billboard facing and the side-sway axis
    /// <summary>
    /// World units per second, eased down to 40 % by the end of the note's life.
    /// </summary>
    internal Vector3 Drift;
    internal float Spin;
    float _t;
    internal float Size = 1f;
    void Update()
    {
        const float life = 1.5f;
        _t += Time.deltaTime;
        if (_t >= life) { Object.Destroy(gameObject); return; }
        float k = _t / life;
        transform.position += Drift * Time.deltaTime * (1f - k * 0.6f) + (Cam != null ? Cam.right : Vector3.right) * Mathf.Sin(_t * 7f) * 0.004f;
        // Scale overshoots to 1.15 within 0.12 s, then settles to 1 by 0.27 s.
        float s = _t < 0.12f ? Mathf.SmoothStep(0f, 1.15f, _t / 0.12f) : Mathf.Lerp(1.15f, 1f, Mathf.Clamp01((_t - 0.12f) / 0.15f));
        // Shrinks away over the last 35 % of life, so at k = 0.825 it is at half size.
        transform.localScale = Vector3.one * Size * s * (k > 0.65f ? 1f - (k - 0.65f) / 0.35f : 1f);
        Camera cam = Camera.main;
        // Faces Camera.main if there is one, else Cam, else a fixed point ahead.
        Vector3 toEye = (cam != null ? cam.transform.position : Cam != null ? Cam.position : transform.position + Vector3.forward) - transform.position;
        // Flattening keeps the note upright and turns it only about the vertical axis.
        toEye.y = 0f;
        // When the eye is almost straight above, the rotation is left as it was.
        if (toEye.sqrMagnitude > 1e-4f)
            transform.rotation = Quaternion.LookRotation(toEye.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, Spin * Mathf.Sin(_t * 3f));
    }
}
