using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LanternPeddler;

/// <summary>One of the Hushling's three lamp heads.</summary>
internal class ChoirHead : MonoBehaviour, IHittable
{
    internal Choir Owner;
    internal int Index;

    /// <summary>
    /// A negative Index is the body: the hit goes to the head nearest the hitter's line of sight, or
    /// to none (it only wakes the Choir). One blow from one player is counted once.
    /// </summary>
    bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
    {
        if (Owner == null) return true;
        if (!Owner.AcceptHit(playerWhoHit)) return true;
        int part = Owner.AimedHead(playerWhoHit, Index);
        // The server applies the hit itself, and a client asks the server to apply it. Either way
        // the weapon is told it landed.
        if (Owner.IsServer) Owner.HitHead(part);
        else Net.SendChoirHit(Owner, part);
        return true;
    }
}

/// <summary>Drives the Hushling's tree form from 0 (still and shrouded) to 1 (a flower of three heads).</summary>
public class ChoirBloom
{
    public Transform Shell, Stem;
    public readonly Transform[] Petals = new Transform[4];
    public readonly Transform[] Pivots = new Transform[3];
    public readonly Transform[] Heads = new Transform[3];
    public readonly Transform[] Mouths = new Transform[3];
    public readonly Transform[] Lips = new Transform[3];
    public readonly Quaternion[] HeadRot = new Quaternion[3];
    public readonly Vector3[] MouthScale = new Vector3[3];
    public bool ShowShell = true;

    private Vector3 _stemS, _shellS, _fork;
    private Quaternion _shellRot = Quaternion.identity;
    private readonly Vector3[] _pivS = new Vector3[3], _headPos = new Vector3[3], _headS = new Vector3[3], _lipS = new Vector3[3], _mouthS = new Vector3[3];
    private readonly Quaternion[] _petalRest = new Quaternion[4];
    private readonly Vector3[] _petalAxis = new Vector3[4];
    private readonly float[] _petalMax = new float[4];

    /// <summary>When each head starts to grow, as a share of the bloom.</summary>
    private static readonly float[] Start = { 0.36f, 0.5f, 0.62f };

    public static ChoirBloom Find(Transform root)
    {
        ChoirBloom b = new ChoirBloom();
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            string n = t.name;
            if (n == "Shell") b.Shell = t;
            else if (n == "NeckStem") b.Stem = t;
            else if (n.Length == 6 && n.StartsWith("Petal")) b.Petals[n[5] - '0'] = t;
            else if (n.Length == 12 && n.StartsWith("BranchPivot")) b.Pivots[n[11] - '0'] = t;
            else if (n.Length == 5 && n.StartsWith("Head")) b.Heads[n[4] - '0'] = t;
            else if (n.Length == 6 && n.StartsWith("Mouth")) b.Mouths[n[5] - '0'] = t;
            else if (n.Length == 4 && n.StartsWith("Lip") && char.IsDigit(n[3])) b.Lips[n[3] - '0'] = t;
        }
        // Stem, pivot 0 and head 0 are the minimum for Apply to run. Any other part may be
        // missing, and Apply skips it.
        if (b.Stem == null || b.Pivots[0] == null || b.Heads[0] == null) return null;
        b._stemS = b.Stem.localScale;
        // Every head slides out from pivot 0's rest position, which acts as the fork.
        b._fork = b.Pivots[0].localPosition;
        if (b.Shell != null) { b._shellS = b.Shell.localScale; b._shellRot = b.Shell.localRotation; }
        for (int i = 0; i < 3; i++)
        {
            if (b.Pivots[i] != null) b._pivS[i] = b.Pivots[i].localScale;
            if (b.Heads[i] != null) { b._headPos[i] = b.Heads[i].localPosition; b._headS[i] = b.Heads[i].localScale; b.HeadRot[i] = b.Heads[i].localRotation; }
            if (b.Mouths[i] != null) b._mouthS[i] = b.MouthScale[i] = b.Mouths[i].localScale;
            if (b.Lips[i] != null) b._lipS[i] = b.Lips[i].localScale;
        }
        b.InitPetals();
        return b;
    }

    private void InitPetals()
    {
        for (int i = 0; i < 4; i++)
        {
            Transform pet = Petals[i];
            if (pet == null) continue;
            _petalRest[i] = pet.localRotation;
            Vector3 d = pet.localPosition;
            d.y = 0;
            d = d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
            // tilting our axis would rotate the world axis too, so capture it once: a petal
            // stays in its own quarter of the compass, leaning outward, as it comes out
            _petalAxis[i] = Vector3.Cross(Vector3.up, d);
            // The per-petal tilt ranges from 66 to 90 degrees. For example, petal 0 gets 78 +
            // sin(1)·12, which is about 88.
            _petalMax[i] = 78f + Mathf.Sin(i * 2.3f + 1) * 12f;
        }
    }

    /// <summary>Replace the shell and its petals, hiding the old shell.</summary>
    public void UseShell(Transform shell, Transform[] petals)
    {
        // Passing the current shell again keeps it visible.
        if (Shell != null && Shell != shell) Shell.gameObject.SetActive(false);
        Shell = shell;
        _shellS = shell.localScale;
        _shellRot = shell.localRotation;
        // petals must hold at least four entries.
        for (int i = 0; i < 4; i++) Petals[i] = petals[i];
        InitPetals();
    }

    /// <summary>
    /// Split the shell mesh into four plates around the up axis, along a crack that wobbles
    /// with height. Each plate is a double-sided mesh (outer material outside, inner material
    /// inside) placed under a new holder. Returns the holder, or null if the model has too
    /// little to split.
    /// </summary>
    public static Transform BuildCrackedHelmet(Vector3[] v, Vector3[] n, Vector2[] uv, List<int> tris, Material outer, Material inner, Transform holder, Vector3 up, Vector3 fwd, Transform[] petalsOut)
    {
        // Under 30 indices means fewer than 10 triangles.
        if (tris.Count < 30) return null; // nothing but a rim

        HashSet<int> used = new HashSet<int>(tris);
        Vector3 lo = Vector3.one * 1e9f, hi = -lo;
        foreach (int i in used) { lo = Vector3.Min(lo, v[i]); hi = Vector3.Max(hi, v[i]); }
        Vector3 mid = (lo + hi) * 0.5f;

        fwd = Vector3.ProjectOnPlane(fwd, up);
        // This covers a forward that lies along up and so flattens to nothing.
        if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.Cross(up, Vector3.right);
        Quaternion frame = Quaternion.LookRotation(fwd.normalized, up.normalized);
        Quaternion inv = Quaternion.Inverse(frame);

        Transform h = new GameObject("CrackedHelmet").transform;
        h.SetParent(holder, false);
        h.localPosition = mid;
        h.localRotation = frame;
        h.localScale = Vector3.one;
        h.gameObject.layer = holder.gameObject.layer;

        // Put the model's shell into helmet space, keeping its original normals so the
        // shading stays the way the modeller made it.
        Vector3[] lv = new Vector3[v.Length];
        Vector3[] ln = new Vector3[v.Length];
        foreach (int i in used)
        {
            lv[i] = inv * (v[i] - mid);
            // Without a full normal array, every normal falls back to up in helmet space.
            ln[i] = (n != null && n.Length == v.Length) ? inv * n[i] : Vector3.up;
        }

        // Which of the four plates a triangle belongs to, decided by where its centre sits
        // around the up axis, with each boundary wobbled by the height.
        List<int>[] group = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };
        for (int t = 0; t < tris.Count; t += 3)
        {
            Vector3 c = (lv[tris[t]] + lv[tris[t + 1]] + lv[tris[t + 2]]) / 3f;
            float ang = Mathf.Atan2(c.x, c.z) * Mathf.Rad2Deg;
            // A triangle that matches no sector, which can happen where two wobbled boundaries
            // cross, falls back to plate 0.
            int g = 0;
            for (int k = 0; k < 4; k++)
            {
                float lower = -45f + 90f * k + Crack(k, c.y);
                float upper = 45f + 90f * k + Crack(k + 1, c.y);
                // Mathf.Repeat keeps the sector test correct when a wobbled boundary wraps past
                // 180 or -180. For example, with lower at 130 and upper at 230, an angle of -170
                // gives 60, which is under 100, so it falls in that sector.
                if (Mathf.Repeat(ang - lower, 360f) < Mathf.Repeat(upper - lower, 360f)) { g = k; break; }
            }
            group[g].Add(tris[t]); group[g].Add(tris[t + 1]); group[g].Add(tris[t + 2]);
        }

        for (int g = 0; g < 4; g++)
        {
            List<int> tri = group[g];

            // Re-index so the mesh has nothing unused in it.
            Dictionary<int, int> remap = new Dictionary<int, int>();
            List<Vector3> gv = new List<Vector3>();
            List<Vector3> gn = new List<Vector3>();
            List<Vector2> guv = new List<Vector2>();
            float lowest = 1e9f;
            foreach (int i in tri) if (!remap.ContainsKey(i))
                {
                    remap[i] = gv.Count;
                    gv.Add(lv[i]);
                    gn.Add(ln[i]);
                    guv.Add(uv != null && uv.Length == v.Length ? uv[i] : Vector2.zero);
                    lowest = Mathf.Min(lowest, lv[i].y);
                }

            // Pivot each plate at the middle of its bottom edge, so it can fall outward.
            float plateAngle = g * 90f * Mathf.Deg2Rad;
            Vector3 across = new Vector3(Mathf.Sin(plateAngle), 0, Mathf.Cos(plateAngle));
            float reach = 0, reachN = 0;
            // Only vertices within 0.06 of the plate's lowest point count as its bottom edge.
            // Their average outward distance along the plate's compass direction becomes the
            // hinge, with at least 0.02, or 0.1 when none qualify.
            foreach (Vector3 p in gv) if (p.y < lowest + 0.06f) { reach += Vector3.Dot(new Vector3(p.x, 0, p.z), across); reachN++; }
            reach = reachN > 0 ? Mathf.Max(0.02f, reach / reachN) : 0.1f;
            Vector3 shift = across * reach + Vector3.up * lowest;

            int count = gv.Count;
            List<Vector3> bv = new List<Vector3>(count * 2);
            List<Vector3> bn = new List<Vector3>(count * 2);
            List<Vector2> buv = new List<Vector2>(count * 2);
            for (int i = 0; i < count; i++) { bv.Add(gv[i] - shift); bn.Add(gn[i]); buv.Add(guv[i]); }
            // The inner copy is pushed 0.004 inward along the normal and its normal is flipped, so
            // the inner material faces the hollow without z-fighting the outer skin.
            for (int i = 0; i < count; i++) { bv.Add(gv[i] - shift - gn[i] * 0.004f); bn.Add(-gn[i]); buv.Add(guv[i]); }

            List<int> oT = new List<int>(group[g].Count), iT = new List<int>(group[g].Count);
            for (int t = 0; t < group[g].Count; t += 3)
            {
                int a = remap[group[g][t]], b = remap[group[g][t + 1]], c = remap[group[g][t + 2]];
                oT.Add(a); oT.Add(b); oT.Add(c);
                // Swapping b and c reverses the winding, so the inner faces are not culled from
                // inside.
                iT.Add(a + count); iT.Add(c + count); iT.Add(b + count);   // and the other way round
            }

            Mesh mesh = new Mesh { name = "CrackedHelmet" + g };
            // A 16-bit index buffer holds only 65535 vertices, and doubling the vertices for the
            // inner skin can go past that.
            if (bv.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(bv);
            mesh.SetNormals(bn);
            mesh.SetUVs(0, buv);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(oT, 0);
            mesh.SetTriangles(iT, 1);
            mesh.RecalculateBounds();

            GameObject petal = new GameObject("Petal" + g);
            petal.layer = h.gameObject.layer;
            petal.transform.SetParent(h, false);
            // The vertices were shifted back by the same offset, so the plate sits where it was,
            // but it now rotates about its hinge.
            petal.transform.localPosition = shift;
            petal.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = petal.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { outer, inner != null ? inner : outer };
            petalsOut[g] = petal.transform;
        }
        return h;
    }

    /// <summary>How far, in degrees, the crack between two plates wobbles at a height.</summary>
    private static float Crack(int b, float y)
    {
        // Boundary 4 wraps to 0, so plate 3's upper crack matches plate 0's lower one and the
        // plates meet without a gap.
        b &= 3;
        return Mathf.Sin(y * 31f + b * 1.9f) * 14f + Mathf.Sin(y * 77f + b * 4.1f) * 7f;
    }

    /// <summary>Scale the lip to follow its mouth.</summary>
    public void StretchLip(int i)
    {
        if (Lips[i] == null || Mouths[i] == null || _mouthS[i].y <= 0) return;
        // The lip's depth follows mouth height, clamped to 0.35–1.6, and its width follows mouth
        // width, clamped to 0.6–1.3. A mouth of zero width would give a NaN.
        float s = Mathf.Clamp(Mouths[i].localScale.y / _mouthS[i].y, 0.35f, 1.6f);
        float width = Mathf.Clamp(Mouths[i].localScale.x / _mouthS[i].x, 0.6f, 1.3f);
        Lips[i].localScale = new Vector3(_lipS[i].x * width, _lipS[i].y, _lipS[i].z * s);
    }

    private static float Seg(float p, float a, float b) { return Mathf.Clamp01((p - a) / (b - a)); }
    private static float Smooth(float x) { return x * x * (3f - 2f * x); }
    /// <summary>
    /// This overshoots past 1 and then settles. Back(0) is 0 and Back(1) is 1, with a peak near
    /// x≈0.7.
    /// </summary>
    private static float Back(float x)
    {
        float t = x - 1f;
        return 1f + 2.7f * t * t * t + 1.7f * t * t;
    }

    /// <param name="p">0 hidden, 1 a full flower.</param>
    /// <param name="time">Seconds alive.</param>
    public void Apply(float p, float time)
    {
        if (Shell != null)
        {
            bool show = ShowShell && p > 0.001f;
            if (Shell.gameObject.activeSelf != show) Shell.gameObject.SetActive(show);
            // The shell trembles only early in the bloom: it ramps up over 0–0.05, holds, and
            // fades out over 0.12–0.2.
            float trembling = Seg(p, 0f, 0.05f) * (1f - Seg(p, 0.12f, 0.2f));
            float squash = 1f + trembling * (0.06f + Mathf.Sin(time * 47f) * 0.035f);
            Shell.localScale = _shellS * squash;
            Shell.localRotation = _shellRot * Quaternion.Euler(
                Mathf.Sin(time * 31f) * 6f * trembling,
                Mathf.Sin(time * 23f) * 4f * trembling,
                Mathf.Sin(time * 37f) * 6f * trembling);

            for (int i = 0; i < 4; i++)
            {
                Transform pet = Petals[i];
                if (pet == null) continue;
                // Petals open in a stagger, each starting 0.035 of the bloom after the one before.
                float q = Back(Seg(p, 0.1f + i * 0.035f, 0.3f + i * 0.035f));
                pet.localRotation = Quaternion.AngleAxis(q * _petalMax[i], _petalAxis[i]) * _petalRest[i];
            }
        }

        float stem = Smooth(Seg(p, 0.15f, 0.4f));
        float girth = Mathf.Lerp(0.5f, 1f, stem);
        // A tiny scale is used instead of zero, so the transform never becomes degenerate.
        Stem.localScale = stem < 0.01f ? Vector3.one * 0.0001f : new Vector3(_stemS.x * girth, _stemS.y * stem, _stemS.z * girth);

        for (int i = 0; i < 3; i++)
        {
            float start = Start[i];
            // Each head grows over 0.18 of the bloom from its start. Head 2 starts at 0.62 and is
            // done at 0.80.
            float here = Smooth(Seg(p, start, start + 0.18f));

            // the stump it started from
            if (Pivots[i] != null)
            {
                float e = Mathf.Lerp(0.45f, 1f, here);
                Pivots[i].localScale = here < 0.01f ? Vector3.one * 0.0001f : new Vector3(_pivS[i].x * e, _pivS[i].y * e, _pivS[i].z * here);
            }

            Transform t = Heads[i];
            if (t == null) continue;

            // The pop lags growth by 0.1, so a head is already in place before it overshoots to
            // full size and turns to face forward.
            float entrance = Seg(p, start + 0.1f, start + 0.3f);
            float pop = Back(entrance);

            // slide out from the fork to its resting place
            t.localPosition = _fork + (_headPos[i] - _fork) * here;
            float grow = here < 0.02f ? 0.001f : Mathf.Lerp(0.25f, 1f, pop);
            t.localScale = _headS[i] * Mathf.Max(0.001f, grow);

            float spin = i == 1 ? -1f : (i == 2 ? 1f : 0f);
            // At the start of the pop, a head is tipped back 75 degrees, and the side heads roll
            // 18 degrees in opposite directions.
            Quaternion turn = Quaternion.Euler(-75f * (1f - pop), 0, spin * 18f * (1f - pop));
            t.localRotation = HeadRot[i] * turn;

            // the mouth opens while the head rotates to face forward
            if (Mouths[i] != null)
            {
                float open = Smooth(Seg(p, start + 0.24f, start + 0.36f));
                Vector3 ms = MouthScale[i];
                Mouths[i].localScale = new Vector3(ms.x * Mathf.Lerp(0.4f, 1f, open), ms.y * Mathf.Max(0.02f, open), ms.z);
                StretchLip(i);
            }
        }
    }
}
