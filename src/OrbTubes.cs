using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace TaldaRo;

/// <summary>
/// Spiral liquid tubes on the orb cannon. Each trace is a centreline on the
/// body cylinder, given as distance along the axis and angle about it; it is
/// swept into a liquid core and a glass tube, with clamps along the way and
/// short capped branches.
/// </summary>
internal static class OrbTubes
{
    /// <summary>
    /// Built once by Build and shared by every cannon; each Attach only adds renderers that point
    /// at these meshes.
    /// </summary>
    static Mesh coreMesh, glassMesh, clampMesh;
    internal const float Brightness = 2.2f;

    const float R = 0.120f;                         // body radius, mesh part
    const float RS = R * 1.1f;                      // radius of the sleeve section
    const float SleeveTop = 0.130f, SleeveBottom = -0.200f;
    const float Taper = 0.004f;                     // length of the step from sleeve to body
    const float Step = 0.006f;                      // curve resolution
    const float MainCore = 0.003f, MainGlass = 0.0046f, BranchCore = 0.0018f, BranchGlass = 0.0030f;
    const int Sides = 10;
    const float TileLength = 0.05f;                 // metres per tile of the liquid flow texture

    internal static readonly Color LiquidPink = new(1f, 0.05f, 0.55f);
    internal static readonly Color LiquidPinkLight = new(1f, 0.28f, 0.72f);

    internal static readonly Color GlassColor = new(0.55f, 0.6f, 0.65f, 0.22f);

    internal static readonly Color LiquidBlue = new(0.25f, 0.72f, 1f);
    internal static readonly Color LiquidBlueLight = new(0.6f, 0.9f, 1f);

    // Start angle (deg), then (distance, turn in deg) pairs per corner.
    static readonly float[][] Traces =
    {
        new[] { 28f, 0.3f, 14f, -0.02f, -14f, -0.4f, 10f },
        new[] { 152f, 0.36f, -12f, 0.05f, 12f, -0.35f, -14f },
        new[] { 212f, 0.25f, 12f, -0.1f, -12f },
        new[] { 332f, 0.38f, -10f, 0f, 12f, -0.45f, -12f },
    };

    // Trace index, distance, turn in deg, length.
    static readonly float[][] Branches =
    {
        new[] { 0f, 0.2f, 12f, 0.05f },
        new[] { 3f, -0.25f, -12f, 0.04f },
        new[] { 1f, -0.15f, 12f, 0.05f },
        new[] { 2f, 0.35f, -10f, 0.04f },
    };

    static Texture2D flowTex;

    /// <summary>Greyscale flow texture: a few bright bands along the tube,
    /// seamless around it, tinted by the material colour.</summary>
    static Texture2D FlowTexture()
    {
        // Created once and shared by every Glow material.
        if (flowTex != null) return flowTex;
        var tex = new Texture2D(128, 8, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear,
            name = "HWP Orb Liquid Flow",
        };
        flowTex = tex;
        for (var x = 0; x < 128; x++)
        {
            // u covers exactly one period across the 128 columns, and the sines use whole
            // multiples of it (2, 3, 5), so column 127 joins column 0 when the texture repeats.
            var u = x / 128f * Mathf.PI * 2f;
            // two sets of bright bands, the second narrower and dimmer
            var bands = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(u * 2f)), 6f) * 0.9f
                      + Mathf.Pow(Mathf.Max(0f, Mathf.Sin(u * 3f + 1.3f)), 10f) * 0.6f;
            var density = 0.9f + 0.08f * Mathf.Sin(u * 5f + 0.4f) + bands * 0.5f;
            for (var y = 0; y < 8; y++)
            {
                // One cosine period over the 8 rows, so the value runs from 0.7 to 1.0 and also
                // joins up around the tube, whose v goes from 0 to 1.
                var vTex = 0.85f + 0.15f * Mathf.Cos((y + 0.5f) / 8f * Mathf.PI * 2f);
                var a = Mathf.Clamp01(density * vTex);
                // Only where bands exceed 0.6 is the pixel pushed toward white. The peak is bands
                // = 1.5, giving c = 0.9 × 0.35 = 0.315.
                var c = Mathf.Clamp01(Mathf.Clamp01(bands - 0.6f) * 0.35f);
                tex.SetPixel(x, y, new Color(Mathf.Lerp(a, 1f, c), Mathf.Lerp(a, 1f, c), Mathf.Lerp(a, 1f, c), 1f));
            }
        }
        tex.Apply();
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return tex;
    }

    /// <summary>Light the tubes: the glow material gets the blended colour at
    /// HDR brightness and the glass takes on a tint of it.</summary>
    internal static void SetLit(Parts p, float breathe)
    {
        if (p == null) return;
        // Color.Lerp clamps breathe to 0..1. The glass alpha below is not clamped, and runs 0.34
        // to 0.42 over that range.
        var tint = Color.Lerp(p.ColorA, p.ColorB, breathe);
        // Channels above 1 make the glow HDR, e.g. LiquidPink red 1 becomes 2.2.
        if (p.Glow != null) p.Glow.color = new Color(tint.r * Brightness, tint.g * Brightness, tint.b * Brightness, 1f);
        if (p.Glass != null) p.Glass.color = new Color(tint.r, tint.g, tint.b, 0.34f + 0.08f * breathe);
    }

    /// <summary>Back to the plain grey glass.</summary>
    internal static void SetUnlit(Parts p)
    {
        if (p == null) return;
        // Only the glass is reset. The Glow material keeps whatever colour it was last given.
        if (p.Glass != null) p.Glass.color = GlassColor;
    }

    internal class Parts
    {
        internal MeshRenderer Core;
        internal Material Glow, Dark, Glass;
        /// <summary>The two colours the lit tubes blend between.</summary>
        internal Color ColorA;
        internal Color ColorB;
    }

    internal static Parts Attach(Transform tube, Material metal)
        => Attach(tube, metal, LiquidPink, LiquidPinkLight);

    internal static Parts Attach(Transform tube, Material metal, Color colorA, Color colorB)
    {
        // Meshes are built before the shader check, so they exist even when Attach returns null.
        Build();
        var parts = new Parts { ColorA = colorA, ColorB = colorB };
        var shader = Shader.Find("Sprites/Default");
        // Without the shader no renderers are added. SetLit and SetUnlit accept the resulting
        // null.
        if (shader == null) return null;
        parts.Glow = new Material(shader) { name = "HWP Orb Cannon Liquid", mainTexture = FlowTexture(), color = colorA };
        parts.Dark = new Material(shader) { name = "HWP Orb Cannon Liquid (empty)", color = new Color(0.05f, 0.045f, 0.05f) };
        parts.Glass = new Material(shader) { name = "HWP Orb Cannon Glass", color = GlassColor, renderQueue = (int)RenderQueue.Transparent + 100 };
        // The glass renders on top of the core (queue 3100 > 3000).
        parts.Core = Child(tube, "Liquid Tubes (core)", coreMesh, parts.Dark);
        // The core starts on the dark empty material. Glow is only created here, not put on any
        // renderer.
        Child(tube, "Liquid Tubes (glass)", glassMesh, parts.Glass);
        // clampMesh is null when there is no clamp geometry. Clamps fall back to the dark material
        // when no metal is given.
        if (clampMesh != null) Child(tube, "Liquid Tube Clamps", clampMesh, metal != null ? metal : parts.Dark);
        return parts;
    }

    static MeshRenderer Child(Transform parent, string name, Mesh mesh, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // Children share the tube's layer so cameras and culling treat them like the tube.
        go.layer = parent.gameObject.layer;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var rend = go.AddComponent<MeshRenderer>();
        rend.sharedMaterial = mat;
        rend.shadowCastingMode = ShadowCastingMode.Off;
        return rend;
    }

    // ---- Baked meshes -------------------------------------------------------

    static void Build()
    {
        // Unity's null check: rebuilds only when the mesh was never made or has been destroyed.
        if (coreMesh) return;
        var core = new MeshData();
        var glass = new MeshData();
        var clamps = new MeshData();
        var pathsXY = new List<List<Vector2>>();

        foreach (var t in Traces)
        {
            var xy = TracePath(t);
            pathsXY.Add(xy);

            var pts = Resample(xy);
            Tube(core, pts, MainCore, true);
            Tube(glass, pts, MainGlass, false);
            // a clamp roughly every 15 cm, none right at the tube's end
            var dist = 0f;
            for (var i = 1; i < pts.Count; i++)
            {
                dist += Dist(pts[i - 1], pts[i]);
                // Distance keeps adding up until a clamp is placed. Stopping three points short
                // keeps clamps off the end and keeps s[i + 1] valid inside Clamp.
                if (dist < 0.15f || i >= pts.Count - 3) continue;
                dist = 0f;
                Clamp(clamps, pts, i, MainGlass);
            }
        }
        foreach (var b in Branches)
        {
            // The trace index is stored as a float and must name an existing trace (0 to 3).
            var main = pathsXY[(int)b[0]];
            var yr = b[1];
            var d = b[2] * Mathf.Deg2Rad;
            var len = b[3];
            var th0 = ThetaAt(main, yr);
            // Same turn rule as TracePath: a 12° turn (0.209 rad) moves back 0.120 × 0.209 ≈ 0.025
            // m along the axis.
            var yr1 = yr - R * Mathf.Abs(d);
            var th1 = th0 + d;
            var segs = new List<Vector2> { new(yr, th0), new(yr1, th1), new(yr1 - len, th1) };
            var pts = Resample(segs);
            Tube(core, pts, BranchCore, true);
            Tube(glass, pts, BranchGlass, false);
            // The branch's far end gets a 0.0054 cap on the clamp mesh, wider than the 0.0030
            // branch glass, so it covers the open glass end.
            Cap(clamps, pts[pts.Count - 1], 0.0054f);
        }

        coreMesh = core.ToMesh("HWP Orb Liquid Core");
        glassMesh = glass.ToMesh("HWP Orb Liquid Glass");
        clampMesh = clamps.ToMesh("HWP Orb Liquid Clamps");
    }

    /// <summary>Corners to waypoints: each corner adds the point where the turn
    /// starts and the point where it ends, running on to the back of the body.</summary>
    static List<Vector2> TracePath(float[] t)
    {
        var theta = t[0] * Mathf.Deg2Rad;
        // Paths run from 0.44 down to -0.61 along the axis. Corner distances must fall in order
        // between these, because ThetaAt expects x never to increase.
        var xy = new List<Vector2> { new(0.44f, theta) };
        // Pairs are read while both values exist; a trailing odd value is ignored.
        for (var i = 1; i + 1 < t.Length; i += 2)
        {
            var yr = t[i];
            var d = t[i + 1] * Mathf.Deg2Rad;
            xy.Add(new Vector2(yr, theta));
            theta += d;
            // The axial drop equals the arc R·|d| on the body, so each turn is a 45° diagonal on
            // the surface. For 14°: 0.120 × 0.244 ≈ 0.029 m.
            xy.Add(new Vector2(yr - R * Mathf.Abs(d), theta));
        }
        xy.Add(new Vector2(-0.61f, theta));
        return xy;
    }

    /// <summary>Interpolated body-surface angle at distance yr along the tube's XY path.</summary>
    static float ThetaAt(List<Vector2> pts, float y)
    {
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[i + 1];
            // Finds the segment spanning y on a path whose x decreases. A zero-length segment
            // yields its start angle, which avoids dividing by zero.
            if (a.x >= y && y >= b.x)
                return Mathf.Abs(a.x - b.x) < 1e-6f ? a.y : a.y + (b.y - a.y) * (a.x - y) / (a.x - b.x);
        }
        // y beyond the path falls back to the final angle.
        return pts[pts.Count - 1].y;
    }

    static List<Vector2> Resample(List<Vector2> pts)
    {
        var list = new List<Vector2> { pts[0] };
        for (var i = 0; i + 1 < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[i + 1];
            // The angle change counts only 0.012 per radian, so sample count follows axial length.
            // A 0.3 m straight run gives 0.3 / 0.006 = 50 steps.
            var dist = Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + 0.012f * 0.012f * (b.y - a.y) * (b.y - a.y));
            // At least one step per segment, even when its ends coincide.
            var n = Mathf.Max(1, Mathf.CeilToInt(dist / Step));
            for (var s = 1; s <= n; s++) list.Add(Vector2.Lerp(a, b, (float)s / n));
        }
        return list;
    }

    /// <summary>Body-surface radius at distance yr along the body axis: the
    /// sleeve radius between SleeveTop and SleeveBottom, stepping down to the
    /// body radius over Taper on either side.</summary>
    static float SurfaceRadius(float y)
    {
        // Inside the sleeve the radius is RS = 0.132. Across the 4 mm step it falls linearly, e.g.
        // y = 0.132 gives 0.132 − 0.012 × 0.5 = 0.126.
        if (y <= SleeveTop && y >= SleeveBottom) return RS;
        if (y > SleeveTop && y < SleeveTop + Taper) return RS - (RS - R) * (y - SleeveTop) / Taper;
        if (y < SleeveBottom && y > SleeveBottom - Taper) return RS - (RS - R) * (SleeveBottom - y) / Taper;
        return R;
    }

    /// <summary>Point on the body surface (lifted by lift) for distance yr
    /// along the axis (local -z) and angle theta about it.</summary>
    static Vector3 Surface(Vector2 yt, float lift)
    {
        var rr = SurfaceRadius(yt.x) + lift;
        // Angle 0 points to local −x and 90° to +y. Positive distance maps to −z.
        return new Vector3(-rr * Mathf.Cos(yt.y), rr * Mathf.Sin(yt.y), -yt.x);
    }

    /// <summary>
    /// Ignores the taper slope. Tube rebuilds the frame from this so it stays perpendicular to the
    /// path.
    /// </summary>
    static Vector3 Outward(Vector2 yt)
        => new(-Mathf.Cos(yt.y), Mathf.Sin(yt.y), 0f);

    static float Dist(Vector2 a, Vector2 b)
        => Vector3.Distance(Surface(a, 0f), Surface(b, 0f));

    // ---- Tube geometry ------------------------------------------------------

    static void Tube(MeshData m, List<Vector2> s, float r, bool caps)
    {
        var vStart = m.V.Count;
        var dist = 0f;

        for (var i = 0; i < s.Count; i++)
        {
            if (i > 0) dist += Dist(s[i - 1], s[i]);
            var outward = Outward(s[i]);
            // Lifted 5 % beyond the tube radius so the tube rests on the body without sinking into
            // it.
            var center = Surface(s[i], r * 1.05f);
            // Central difference for the tangent, falling back to one side at the first and last
            // points.
            var t1 = (Surface(s[Mathf.Min(s.Count - 1, i + 1)], 0f) - Surface(s[Mathf.Max(0, i - 1)], 0f)).normalized;
            var b = Vector3.Cross(t1, outward).normalized;
            outward = Vector3.Cross(b, t1).normalized;
            // Sides + 1 vertices per ring: the last repeats the first with v = 1 instead of 0, so
            // the flow texture has no seam.
            for (var k = 0; k <= Sides; k++)
            {
                var ring = k / (float)Sides * Mathf.PI * 2f;
                var dir = outward * Mathf.Cos(ring) + b * Mathf.Sin(ring);
                m.V.Add(center + dir * r);
                m.N.Add(dir);
                // u is in tiles, e.g. 0.3 m along the tube is 6 repeats of the flow texture.
                m.UV.Add(new Vector2(dist / TileLength, k / (float)Sides));
            }
        }
        var stride = Sides + 1;
        for (var i = 0; i + 1 < s.Count; i++)
            for (var k = 0; k < Sides; k++)
            {
                var a = vStart + i * stride + k;
                var c = a + stride;
                m.T.Add(a); m.T.Add(a + 1); m.T.Add(c);
                m.T.Add(a + 1); m.T.Add(c + 1); m.T.Add(c);
            }
        // Only the core is capped; glass tubes stay open.
        if (!caps) return;
        Cap(m, s[0], r);
        Cap(m, s[s.Count - 1], r);
    }

    static void Cap(MeshData m, Vector2 at, float r)
    {
        // A full sphere at the end point, so its orientation against the tube does not matter.
        var center = Surface(at, r * 1.05f);
        var start = m.V.Count;
        const int rings = 6;
        for (var i = 0; i <= rings; i++)
        {
            var phi = i / (float)rings * Mathf.PI;
            for (var k = 0; k <= Sides; k++)
            {
                var ring = k / (float)Sides * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(ring), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(ring));
                m.V.Add(center + dir * r);
                m.N.Add(dir);
                m.UV.Add(new Vector2(k / (float)Sides, i / (float)rings));
            }
        }
        for (var i = 0; i < rings; i++)
            for (var k = 0; k < Sides; k++)
            {
                var a = start + i * (Sides + 1) + k;
                var c = a + Sides + 1;
                m.T.Add(a); m.T.Add(c); m.T.Add(a + 1);
                m.T.Add(a + 1); m.T.Add(c); m.T.Add(c + 1);
                // Every triangle is added again with the opposite winding, so the cap shows from
                // both sides.
                m.T.Add(a); m.T.Add(a + 1); m.T.Add(c);
                m.T.Add(a + 1); m.T.Add(c + 1); m.T.Add(c);
            }
    }

    /// <summary>Half-ring clamp over the tube at s[i], oriented along the tube
    /// between its neighbours, with its ends pressed down to the surface.</summary>
    static void Clamp(MeshData m, List<Vector2> s, int i, float glass)
    {
        var outward = Outward(s[i]);
        // Needs both neighbours: i must be between 1 and s.Count − 2.
        var t1 = (Surface(s[i + 1], 0f) - Surface(s[i - 1], 0f)).normalized;
        var b = Vector3.Cross(t1, outward).normalized;
        var surface = Surface(s[i], glass * 1.05f);
        // 1.3 × the glass radius so the half-ring clears the glass tube.
        var across = glass * 1.3f;
        const float along = 0.0035f;

        var start = m.V.Count;
        const int sides = 8;
        for (var k = 0; k <= sides; k++)
        {
            var ang = Mathf.PI * k / sides;
            var dir = b * Mathf.Cos(ang) + outward * Mathf.Sin(ang);
            var v = surface + dir * across;
            // The two end vertices drop by the lift, back onto the body surface.
            if (k == 0 || k == sides) v -= outward * glass * 1.05f;
            m.V.Add(v - t1 * along);
            m.N.Add(dir);
            m.V.Add(v + t1 * along);
            m.N.Add(dir);
            // Clamps carry no texture mapping.
            m.UV.Add(Vector2.zero);
            m.UV.Add(Vector2.zero);
        }
        for (var k = 0; k < sides; k++)
        {
            var a = start + k * 2;
            m.T.Add(a); m.T.Add(a + 2); m.T.Add(a + 1);
            m.T.Add(a + 1); m.T.Add(a + 2); m.T.Add(a + 3);
            // Reverse-wound copies make the thin band visible from both sides.
            m.T.Add(a); m.T.Add(a + 1); m.T.Add(a + 2);
            m.T.Add(a + 1); m.T.Add(a + 3); m.T.Add(a + 2);
        }
    }

    class MeshData
    {
        internal readonly List<Vector3> V = new(), N = new();
        internal readonly List<Vector2> UV = new();
        internal readonly List<int> T = new();

        internal Mesh ToMesh(string name)
        {
            // Null for empty data. Attach only checks the clamp mesh for this.
            if (V.Count == 0) return null;
            var mesh = new Mesh { name = name };
            // 16-bit indices reach 65535 vertices, so larger meshes switch to 32-bit.
            if (V.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(V);
            mesh.SetNormals(N);
            mesh.SetUVs(0, UV);
            mesh.SetTriangles(T, 0);
            mesh.RecalculateBounds();
            // The mesh is cached in a static and reused, so it must survive unused-asset
            // unloading.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }
    }
}
