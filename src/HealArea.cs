using UnityEngine;

namespace TaldaRo;

/// <summary>
/// The Lime Heal Grid: a translucent cylinder that grows in fast, holds, and shrinks away
/// over its last half second, either following the caster or standing where it was cast,
/// plus a ring on the floor, a few rising beams of light and sparkles. With authority,
/// every player inside it is healed once a second until the time runs out.
/// </summary>
internal class HealArea : MonoBehaviour
{
    // height of the cylinder (its radius is the HealAreaRadius setting)
    const float Height = 2.2f;
    const int Segments = 48;
    const int BeamCount = 6;
    const float BeamLength = 0.55f;

    /// <summary>
    /// Set once in Setup: only the side with authority applies heals; every side draws the visuals.
    /// </summary>
    bool authority;
    float age;
    float duration;
    float radius;
    int healPerTick;
    /// <summary>
    /// The first heal lands one second after the cast, not at once.
    /// </summary>
    float nextTick = 1f;
    /// <summary>
    /// Kept as given; if the followed object is destroyed, the cylinder stays at the last spot it
    /// read.
    /// </summary>
    Transform follow;             // non-null while it follows the caster
    Vector3 basePoint;            // ground spot while it stands where it was cast
    Transform pillar;
    Mesh pillarMesh;
    LineRenderer floorRing;
    LineRenderer[] beams;
    float[] beamAngle, beamPhase, beamSpeed;
    Light glow;
    ParticleSystem sparkles;

    internal void Setup(bool authority, Transform follow, Vector3 centre)
    {
        this.authority = authority;
        this.follow = follow;
        duration = Settings.HealAreaSeconds.Value;
        radius = Settings.HealAreaRadius.Value;
        healPerTick = Settings.HealAreaPerSecond.Value;
        // A standing cylinder is given a chest-height point, so 0.9 is taken off to put its base
        // on the ground.
        basePoint = follow != null ? follow.position : centre - Vector3.up * 0.9f;
        transform.position = basePoint;

        var cylinder = new GameObject("Heal Cylinder");
        cylinder.transform.SetParent(transform, false);
        pillarMesh = Tube(radius);
        cylinder.AddComponent<MeshFilter>().sharedMesh = pillarMesh;
        var rend = cylinder.AddComponent<MeshRenderer>();
        if (FireballFx.Glow != null) rend.sharedMaterial = FireballFx.Glow;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rend.receiveShadows = false;
        pillar = cylinder.transform;
        // A zero height would make a flat mesh, so LateUpdate keeps the scale at 0.001 or more.
        pillar.localScale = new Vector3(1f, 0f, 1f);   // scaled up over its first moments

        floorRing = Line("Floor Ring", Segments, 0.05f,
            new Color(HealingWand.Lime.r, HealingWand.Lime.g, HealingWand.Lime.b, 0.8f), Color.clear);
        floorRing.loop = true;
        // The ring closes through loop, so it has Segments points with no repeat of the first
        // point.
        for (int s = 0; s < Segments; s++)
        {
            float a = s * Mathf.PI * 2f / Segments;
            floorRing.SetPosition(s, new Vector3(Mathf.Cos(a) * radius, 0.02f, Mathf.Sin(a) * radius));
        }

        beams = new LineRenderer[BeamCount];
        beamAngle = new float[BeamCount];
        beamPhase = new float[BeamCount];
        beamSpeed = new float[BeamCount];
        for (int i = 0; i < BeamCount; i++)
        {
            beams[i] = Line("Beam " + i, 2, 0.035f, new Color(0.8f, 1f, 0.6f, 0.95f),
                new Color(HealingWand.Lime.r, HealingWand.Lime.g, HealingWand.Lime.b, 0f));
            beamAngle[i] = i * Mathf.PI * 2f / BeamCount;
            beamPhase[i] = Random.Range(0f, Mathf.PI * 2f);
            // Odd beams turn at 0.8 of the speed of even ones, so neighbouring beams slowly drift
            // apart instead of moving as a block.
            beamSpeed[i] = Random.Range(1.4f, 2f) * (i % 2 == 0 ? 1f : 0.8f);
        }

        var lightGo = new GameObject("Glow");
        lightGo.transform.SetParent(transform, false);
        lightGo.transform.localPosition = Vector3.up * 1f;
        glow = lightGo.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = HealingWand.Lime;
        glow.range = radius * 2.5f;
        glow.intensity = 0f;

        sparkles = HealEffects.Sparkles(transform, radius * 0.9f, 50f, Vector3.up * 0.6f);
        sparkles.transform.localPosition = Vector3.up * 0.4f;
        // This runs one frame of animation at once, so the cylinder does not show at full size for
        // a frame before it grows in.
        LateUpdate();   // first frame fully set
    }

    LineRenderer Line(string name, int points, float width, Color start, Color end)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var lr = go.AddComponent<LineRenderer>();
        // Points are local, so every part moves with the root when the cylinder follows the
        // caster.
        lr.useWorldSpace = false;
        lr.positionCount = points;
        lr.widthMultiplier = width;
        lr.numCapVertices = 4;
        if (FireballFx.Glow != null) lr.sharedMaterial = FireballFx.Glow;
        lr.startColor = start;
        lr.endColor = end;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        return lr;
    }

    // An open tube of the given radius in the pillar's local space, 0..Height tall,
    // fading toward its top through its vertex colours.
    static Mesh Tube(float radius)
    {
        // rings from the ground up to the top: brightest, then faded to nothing
        float[] heights = { 0f, 0.12f, 0.45f, 1f };
        // The last alpha is 0, so the top rim fades out instead of ending at a hard edge.
        float[] alphas = { 0.42f, 0.28f, 0.12f, 0f };
        int rings = heights.Length;

        // Each ring has Segments + 1 vertices, and the last one repeats the first, so the seam
        // closes. With 4 rings and 48 segments that is 196 vertices.
        var verts = new Vector3[rings * (Segments + 1)];
        var cols = new Color[verts.Length];
        for (int r = 0; r < rings; r++)
            for (int s = 0; s <= Segments; s++)
            {
                float a = s * Mathf.PI * 2f / Segments;
                verts[r * (Segments + 1) + s] = new Vector3(Mathf.Cos(a) * radius, heights[r] * Height, Mathf.Sin(a) * radius);
                cols[r * (Segments + 1) + s] = new Color(HealingWand.Lime.r, HealingWand.Lime.g, HealingWand.Lime.b, alphas[r]);
            }
        // Each quad between two rings is two triangles of 3 indices. With 3 gaps and 48 segments
        // that is 864 indices.
        var tris = new int[(rings - 1) * Segments * 6];
        int t = 0;
        for (int r = 0; r < rings - 1; r++)
            for (int s = 0; s < Segments; s++)
            {
                int lo = r * (Segments + 1) + s, hi = lo + 1, uLo = lo + (Segments + 1), uHi = uLo + 1;
                // The winding shows the faces on one side only, under normal culling of back
                // faces.
                tris[t++] = lo; tris[t++] = uLo; tris[t++] = hi;
                tris[t++] = hi; tris[t++] = uLo; tris[t++] = uHi;
            }
        var m = new Mesh { name = "HWP Heal Cylinder", vertices = verts, colors = cols, triangles = tris };
        m.RecalculateBounds();
        return m;
    }

    bool Inside(Vector3 p)
    {
        var d = p - basePoint;
        // The inside is a vertical cylinder measured from basePoint. It reaches 0.5 below the base
        // and 0.3 above the drawn height, so a chest point near the edge still counts.
        return new Vector2(d.x, d.z).magnitude <= radius && d.y >= -0.5f && d.y <= Height + 0.3f;
    }

    void LateUpdate()
    {
        age += Time.deltaTime;
        // The extra 0.5 s is only for the shrink. Heals stop at duration, so a 5 s setting gives
        // heals at 1 to 5 s and removal at 5.5 s.
        if (age >= duration + 0.5f) { Destroy(gameObject); return; }
        if (follow != null) basePoint = follow.position;
        transform.position = basePoint;

        // Ticks land at whole seconds up to duration. The 0.01 slack lets a tick exactly at
        // duration still count despite float error. On a long frame only one tick runs per frame,
        // so ticks can come late but none are skipped.
        if (authority && age >= nextTick && nextTick <= duration + 0.01f)
        {
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
                if (p != null && p.playerHealth != null && Inside(HealEffects.Chest(p)))
                    HealEffects.Heal(p, healPerTick);
            nextTick += 1f;
        }

        // grow up through its first moments, then shrink away over its last half second
        float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.35f));
        // This is 1 until the last half second, then it falls to 0 at duration + 0.5.
        float shrink = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((duration + 0.5f - age) / 0.5f));
        float k = grow * shrink;
        float wobble = 1f + 0.04f * Mathf.Sin(age * 4f);
        pillar.localScale = new Vector3(wobble, Mathf.Max(0.001f, k), wobble);   // squashes and thins away toward the end
        pillar.Rotate(0f, 15f * Time.deltaTime, 0f, Space.Self);
        floorRing.widthMultiplier = 0.05f * k;

        // the vertical beams rise and fall and thin away as the cylinder does
        float beamR = radius * 0.92f;
        for (int i = 0; i < beams.Length; i++)
        {
            float a = beamAngle[i] + age * beamSpeed[i];
            float h = 0.15f + 1.35f * (0.5f + 0.5f * Mathf.Sin(age * 1.3f + beamPhase[i]));
            Vector3 at = new Vector3(Mathf.Cos(a) * beamR, h * k, Mathf.Sin(a) * beamR);
            beams[i].SetPosition(0, at);
            beams[i].SetPosition(1, at + Vector3.up * BeamLength * k);
            beams[i].widthMultiplier = 0.035f * k;
        }

        // With a base of 2.2 the full intensity is 2.2, and it scales with k.
        glow.intensity = 2.2f * k;   // it dims as the cylinder shrinks toward its end
        // Emission stops for the last half second, so sparkles that already exist fade out instead
        // of being cut off.
        if (age > duration && sparkles != null)
        {
            var emission = sparkles.emission;
            emission.enabled = false;
        }
    }

    void OnDestroy()
    {
        // The mesh was made at run time, so destroying the object does not free it; it is freed
        // here.
        if (pillarMesh != null) Destroy(pillarMesh);
    }
}
