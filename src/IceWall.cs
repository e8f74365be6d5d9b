using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using Random = System.Random;

namespace TaldaRo;

/// A wall of ice the player conjures on point, erupting from the floor in a line in
/// front of them. It is built from chunky shards - pale slabs with deep-blue
/// ice cores, crystal edges and spikes. It never moves, it just stands in the way,
/// and it carves a hole in the level's navigation mesh, so enemies path around it
/// instead of treating it as a step they can walk over.
///
/// Every enemy it touched when it rose is trapped inside it, encased in ice. On the
/// host each captive is hurt, frozen and stunned; while the wall stands the stun is
/// re-extended every half second, so it holds right up until the moment it breaks.
/// When it breaks every block shatters at once in a burst of ice, the casings
/// shatter with it, and the captives are thawed and left slowed by the cold.
internal class IceWall : MonoBehaviour
{
    // Each block erupts on its own clock, out of step with its neighbours,
    // so the wall looks grown rather than pressed up by a lid.
    private const float RiseSeconds = 0.3f;
    private const float SinkSeconds = 0.35f;
    private const float Gap = 0.03f;

    internal static void Spawn(Vector3 floor, float yaw, Sound rise, Sound shatter)
    {
        var go = new GameObject("HWP Ice Wall");
        go.transform.SetPositionAndRotation(floor, Quaternion.Euler(0f, yaw, 0f));
        go.AddComponent<IceWall>().Setup(floor, yaw, rise, shatter);
    }

    private float length;
    private float thickness;
    private float height;
    private float duration;
    private float stagger;
    private float age;
    private float brokeAt;
    private bool broken;

    private Transform[] blocks;          // one per ice shard, risen in order
    private float[] heights;             // each shard's own top height
    private BoxCollider[] colliders;     // one solid collider per shard
    private bool[] risen;                // which blocks have already played their rise
    private NavMeshObstacle obstacle;
    private Light glow;
    private ParticleSystem mist;
    private Sound rise;
    private Sound shatter;

    // Host-side capture state. Single-player: always authorised.
    private bool authority;
    private float nextRestun;
    private readonly List<Enemy> trapped = new();
    private readonly List<IceEncasement> casings = new(); // the visible casing around each captive
    private readonly List<Mesh> meshes = new();
    // Every wall in the level, so fire (Elements) can ask whether one holds an enemy and free it.
    private static readonly List<IceWall> walls = new();

    /// Vertex colours for the shard meshes: a deeper blue core and a paler,
    /// rim-lit surface. Vertex colours drive it all, so every shard shares one
    /// material.
    private static readonly Color IceDeep = new(0.35f, 0.72f, 0.95f, 0.80f);
    private static readonly Color IceLight = new(0.82f, 0.96f, 1f, 0.55f);

    private void Setup(Vector3 floor, float yaw, Sound rise, Sound shatter)
    {
        this.rise = rise;
        this.shatter = shatter;
        length = Settings.FrostStaffWallLength.Value;
        thickness = Settings.FrostStaffWallThickness.Value;
        height = Settings.FrostStaffWallHeight.Value;
        duration = Settings.FrostStaffWallSeconds.Value;
        var pieces = Mathf.Max(1, Settings.FrostStaffWallSegments.Value);
        var variation = Mathf.Max(0f, Settings.FrostStaffWallHeightVariation.Value);
        stagger = Mathf.Max(0f, Settings.FrostStaffWallRiseStagger.Value);
        // The shards are seeded from the cast point (0.01 m resolution) and the
        // yaw, so every player's screen grows the same wall instead of each one
        // growing their own. Deliberately not UnityEngine.Random - seeding that
        // would disturb the rest of the game's randomness.
        var seed = Mathf.RoundToInt(floor.x * 100f) * 73856093
                 ^ Mathf.RoundToInt(floor.z * 100f) * 19349663
                 ^ Mathf.RoundToInt(floor.y * 100f) * 83492791
                 ^ Mathf.RoundToInt(yaw * 10f);
        // System.Random with the same seed yields the same sequence, so Range and every
        // rng.NextDouble call below must run in the same order on every client. Adding or
        // reordering a draw changes the wall everywhere, but only consistently if every client
        // runs the same code.
        var rng = new Random(seed);
        float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);

        // The wall is split evenly into shards, each with a small gap to the next.
        var width = length / pieces;
        blocks = new Transform[pieces];
        heights = new float[pieces];
        colliders = new BoxCollider[pieces];
        risen = new bool[pieces];
        for (var i = 0; i < pieces; i++)
        {
            // Every chunk has its own height, so the top of the wall reads as
            // jagged ice, not the level line of a panel.
            heights[i] = Mathf.Max(0.3f, height + Range(-variation, variation));
            // Shards sit centred in equal slots across the wall. For example, a length of 3 with 3
            // pieces gives a width of 1 and centres at -1, 0 and 1.
            var x = -length / 2f + width * (i + 0.5f);
            // The shade is drawn after the height for each shard, so the order of draws per shard
            // is height, shade, then Block's spike draws.
            blocks[i] = Block(i, x, width, heights[i], Range(-0.06f, 0.06f), rng);
        }

        // The wall is real game geometry, not paint: carving makes enemies path
        // around it on the level's nav mesh instead of treating it as a step they
        // can walk up. The carve volume is the wall at FULL height from the moment
        // the staff fires, not the rising blocks.
        var carve = new GameObject("Nav Obstacle");
        carve.transform.SetParent(transform, false);
        obstacle = carve.AddComponent<NavMeshObstacle>();
        obstacle.shape = NavMeshObstacleShape.Box;
        // The obstacle's local origin is at the floor, so the box is lifted by half its height to
        // stand on the ground.
        obstacle.center = new Vector3(0f, height / 2f, 0f);
        obstacle.size = new Vector3(length, height, thickness);
        obstacle.carving = true;
        // Carving while the wall is still rising keeps enemies from pathing through the line
        // before the shards are up.
        obstacle.carveOnlyStationary = false;

        var glowGo = new GameObject("Cold Light");
        glowGo.transform.SetParent(transform, false);
        glowGo.transform.localPosition = Vector3.up * height * 0.5f;
        glow = glowGo.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = new Color(0.55f, 0.9f, 1f);
        // The light reaches at least 4 m, and further for long walls. A 5 m wall gets a 6 m range.
        glow.range = Mathf.Max(4f, length * 1.2f);
        // The light starts dark; LateUpdate raises it as the shards rise.
        glow.intensity = 0f;

        // A belt of cold mist at the foot of the wall while it stands.
        mist = Mist();

        // Only the master client, or a single-player game, deals damage, freezes and stuns. Every
        // client still builds the casings and the collision ignores.
        authority = SemiFunc.IsMasterClientOrSingleplayer();
        walls.Add(this);
        // This must run after the shard loop, because it reads the colliders array to set the
        // collision ignores.
        TrapEnemies();
    }

    /// Traps every enemy caught in the wall's volume for as long as the wall
    /// stands. Everyone sees the ice casing, and the captive's colliders stop
    /// colliding with the wall's. On the host the ice hurts it first, then -
    /// if it survived - freezes and stuns it for the wall's full duration.
    private void TrapEnemies()
    {
        var center = transform.TransformPoint(new Vector3(0f, height / 2f, 0f));
        // Box flat on the ground like the wall itself (transform.rotation covers
        // the yaw), padded a little above the wall's height.
        var halfExtents = new Vector3(length / 2f, height / 2f + 0.3f, thickness / 2f);
        // Players, dummies and fire areas in the same volume are put out as the wall rises.
        Elements.WallRises(center, halfExtents, transform.rotation);
        // Any number of enemies can be caught in one wall; each counts once.
        var seen = new HashSet<Enemy>();
        // The mask ~0 tests every layer. Triggers are skipped, so only solid colliders count as
        // being inside the wall.
        foreach (var hit in Physics.OverlapBox(center, halfExtents, transform.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            var enemy = LightningTargets.Of(hit);
            if (enemy == null || LightningTargets.IsDead(enemy)) continue;
            seen.Add(enemy);
        }
        // Frozen for the wall's whole life; LateUpdate re-extends the stun while
        // it stands.
        var freeze = duration;
        foreach (var enemy in seen)
        {
            trapped.Add(enemy);
            // Ice puts out fire: a burning captive stops burning, whatever the elemental guard says.
            Elements.IceOn(enemy, true);
            // The delay of 0 encases the enemy at once. The casing is kept so Break can shatter
            // it.
            casings.Add(IceEncasement.Encase(enemy, shatter, 0f));   // holds from the first frame
            // The captive is already inside the wall: let its colliders pass
            // through the wall's, so the two don't shove each other apart.
            var enemyColliders = LightningTargets.Body(enemy).GetComponentsInChildren<Collider>();
            foreach (var enemyCollider in enemyColliders)
                foreach (var blockCollider in colliders)
                    if (enemyCollider != null && blockCollider != null) Physics.IgnoreCollision(enemyCollider, blockCollider, true);
            if (authority)
            {
                // Damage comes before the freeze, so a killed enemy is never frozen or stunned.
                LightningTargets.Hurt(enemy, Settings.FrostStaffWallImpactDamage.Value, Vector3.up);   // before the freeze
                if (LightningTargets.Gone(enemy)) Plugin.Log.LogInfo($"Frost Staff: the ice wall killed {LightningTargets.Name(enemy)}.");
                else
                {
                    // A throwing Freeze is only logged, so the stun and the rest of the captives
                    // still go ahead.
                    try { enemy.Freeze(freeze); }
                    catch (System.Exception e) { Plugin.Log.LogWarning($"Ice wall freeze failed: {e}"); }
                    LightningTargets.Stun(enemy, freeze);
                    Plugin.Log.LogInfo($"Frost Staff: {LightningTargets.Name(enemy)} is frozen in the ice wall for {freeze:0.#} s.");
                }
            }
        }
    }

    /// Whether a wall still standing holds this enemy among its captives.
    internal static bool Holds(Enemy enemy) => walls.Exists(w => !w.broken && w.trapped.Contains(enemy));

    /// Fire thawed a captive: its wall stops re-stunning it and leaves it out of the break's
    /// chill and slow. Its casing has been shattered by IceEncasement.ShatterOn already.
    internal static void Release(Enemy enemy)
    {
        foreach (var wall in walls)
        {
            var i = wall.trapped.IndexOf(enemy);
            if (i < 0) continue;
            wall.trapped.RemoveAt(i);
            wall.casings.RemoveAt(i);
        }
    }

    /// One ice shard: a tinted slab with crystal edges along both faces, a spike
    /// out of each face and a solid collider. It starts sunk below the floor by
    /// its own height and rises from there.
    private Transform Block(int index, float x, float width, float h, float shade, Random rng)
    {
        var root = new GameObject($"Ice Block {index}").transform;
        root.SetParent(transform, false);
        // The shard starts buried by its full height, so its top sits flush with the floor until
        // it rises.
        root.localPosition = new Vector3(x, -h, 0f);

        // The visible slab is narrowed by the gap, with a floor of 5 cm. A slot width of 0.5 gives
        // a 0.47 slab.
        var slabWidth = Mathf.Max(0.05f, width - Gap);
        var mesh = Box(slabWidth, h, thickness, shade); meshes.Add(mesh);
        var slab = new GameObject("Slab");
        slab.transform.SetParent(root, false);
        slab.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = slab.AddComponent<MeshRenderer>();
        // If the shared glow material is missing, the renderer keeps its default material.
        if (FireballFx.Glow != null) r.sharedMaterial = FireballFx.Glow;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;

        // Bright crystal edges outline both faces of the slab.
        var hw = slabWidth / 2f;
        var ht = thickness / 2f;
        Edge(root, "Front Edge", new[] { new Vector3(-hw, 0f, ht), new Vector3(-hw, h, ht), new Vector3(hw, h, ht), new Vector3(hw, 0f, ht) });
        Edge(root, "Back Edge", new[] { new Vector3(-hw, 0f, -ht), new Vector3(-hw, h, -ht), new Vector3(hw, h, -ht), new Vector3(hw, 0f, -ht) });

        // Spikes: one angled out of each face, forward and back mirrored, with a
        // random sideways lean, position and size.
        for (var s = -1; s <= 1; s += 2)
        {
            // Lean is about 39° from vertical, toward the face given by s. The sideways jitter is
            // at most ±0.3 before normalising.
            var norm = (Vector3.up + (Vector3.forward * s) * 0.8f + Vector3.right * ((float)rng.NextDouble() - 0.5f) * 0.6f).normalized;
            // Spikes stay within the middle 70% of the slab width and sit just inside each face.
            // Scale runs from 1.5 to 2.4.
            Spike(root, new Vector3(((float)rng.NextDouble() - 0.5f) * slabWidth * 0.7f, 0.1f, s * thickness * 0.45f),
                  Quaternion.LookRotation(norm), scale: 1.5f + (float)rng.NextDouble() * 0.9f);
        }

        // A wall you cannot walk through, forcing you around the ends.
        // Default layer, not Ignore Raycast: the staff's own scan ray has to see
        // the ice too.
        var go = new GameObject("Collider") { layer = LayerMask.NameToLayer("Default") };
        go.transform.SetParent(root, false);
        var col = go.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, h / 2f, 0f);
        // The collider uses the full slot width, not the slab width, so neighbouring colliders
        // touch and leave no gap to squeeze through.
        col.size = new Vector3(width, h, thickness);
        colliders[index] = col;
        return root;
    }

    private static void Spike(Transform parent, Vector3 at, Quaternion rotation, float scale)
    {
        var go = Icicle.CreateVisual("Ice Spike");
        var spikeLight = go.GetComponent<Light>();   // CreateVisual's own glow is not wanted inside the wall
        // Destroy takes effect at the end of the frame, so the light is still present for the rest
        // of this one.
        if (spikeLight != null) Destroy(spikeLight);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        go.transform.localRotation = rotation;
        go.transform.localScale = Vector3.one * scale;
    }

    /// A thin bright crystal line along one face of a shard, rising with it.
    private static void Edge(Transform parent, string name, Vector3[] points)
    {
        var ridge = new GameObject(name);
        ridge.transform.SetParent(parent, false);
        var line = ridge.AddComponent<LineRenderer>();
        // Local space lets the edge points move with the shard as it rises and sinks.
        line.useWorldSpace = false;
        line.positionCount = points.Length;
        line.SetPositions(points);
        line.widthMultiplier = 0.025f;
        if (FireballFx.Glow != null) line.sharedMaterial = FireballFx.Glow;
        line.endColor = line.startColor = new Color(0.9f, 0.98f, 1f, 0.7f);
        line.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// One shard's mesh: a box with a shade per quad. The sides fade from the
    /// deep core at the floor to the pale rim at the top, and the top face is
    /// the brightest, so the standing shard reads lit from above.
    private static Mesh Box(float w, float h, float t, float shade)
    {
        var hw = w / 2f; var ht = t / 2f;
        var core = Tint(IceDeep, shade);     // the shard's deep cold body
        var rim = Tint(IceLight, shade);     // bright crystal pale faces
        var top = Tint(IceLight, shade + 0.08f);      // brightest - the top face

        var verts = new List<Vector3>();
        var colors = new List<Color>();
        var tris = new List<int>();
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd)
        {
            // Each quad adds its own four vertices, so shards have flat, per-face colours with no
            // shared corners.
            var o = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
            colors.Add(ca); colors.Add(cb); colors.Add(cc); colors.Add(cd);
            // There are two triangles per quad: (o, o+1, o+2) and (o, o+2, o+3). The winding
            // follows the vertex order given to Quad.
            tris.Add(o); tris.Add(o + 1); tris.Add(o + 2); tris.Add(o);
            tris.Add(o + 2); tris.Add(o + 3);
        }
        // Front (+Z).
        Quad(new(-hw, 0f, ht), new(hw, 0f, ht), new(hw, h, ht), new(-hw, h, ht), core, core, rim, rim);
        // Back (-Z).
        Quad(new(hw, 0f, -ht), new(-hw, 0f, -ht), new(-hw, h, -ht), new(hw, h, -ht), core, core, rim, rim);
        // Ends (-X / +X).
        Quad(new(-hw, 0f, -ht), new(-hw, 0f, ht), new(-hw, h, ht), new(-hw, h, -ht), core, core, rim, rim);
        Quad(new(hw, 0f, ht), new(hw, 0f, -ht), new(hw, h, -ht), new(hw, h, ht), core, core, rim, rim);
        // Top.
        Quad(new(-hw, h, ht), new(hw, h, ht), new(hw, h, -ht), new(-hw, h, -ht), top, top, top, top);

        var mesh = new Mesh { name = "HWP Ice Block" };
        mesh.SetVertices(verts);
        mesh.SetColors(colors);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Blue is shifted half as much as red and green, so a lighter shade stays blue-tinted. Alpha
    /// is never changed.
    /// </summary>
    private static Color Tint(Color c, float s) => new(Mathf.Clamp01(c.r + s), Mathf.Clamp01(c.g + s), Mathf.Clamp01(c.b + s * 0.5f), c.a);

    /// A low belt of mist running the full line of the wall.
    private ParticleSystem Mist()
    {
        var go = new GameObject("Mist");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Vector3.up * 0.15f;
        var ps = go.AddComponent<ParticleSystem>();
        // The system is cleared and stopped before it is configured, then started again once
        // settings are in place.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.85f, 0.95f, 1f, 0.16f), new Color(0.65f, 0.9f, 1f, 0.1f));
        // The slight negative gravity lets the mist drift upward a little.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.005f);
        // In world space, the mist already emitted stays where it was released.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 300;
        var emission = ps.emission;
        // Emission scales with the wall: 10 particles per second per metre, capped by maxParticles
        // at 300.
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(10f * length);

        // Box, not cone: spread along the whole wall and through its thickness,
        // so the breath fills the line instead of pouring from one point.
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(length + 0.6f, 0.2f, thickness + 0.8f);

        // Each particle fades in and out over its life.
        var colorOverLifetime = ps.colorOverLifetime;
        colorOverLifetime.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new GradientColorKey[] { new(Color.white, 0f), new(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
        colorOverLifetime.color = gradient;

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        var material = SoftGlow.SharedMaterial;
        renderer.sharedMaterial = material != null ? material : FireballFx.Glow;
        renderer.shadowCastingMode = ShadowCastingMode.Off;

        ps.Play();
        return ps;
    }

    private void LateUpdate()
    {
        age += Time.deltaTime;
        // Break runs once, and it sets broken so the rest of this frame takes the sinking path.
        if (!broken && age >= duration) Break();

        // While the wall stands, the host re-extends every living captive's stun
        // to the wall's remaining life every half second.
        if (!broken && authority && age >= nextRestun && trapped.Count > 0)
        {
            // The next re-stun is scheduled from age rather than added to the old time, so a frame
            // hitch never causes catch-up re-stuns.
            nextRestun = age + 0.5f;
            foreach (var enemy in trapped)
                if (!LightningTargets.Gone(enemy))
                    LightningTargets.Stun(enemy, duration - age);
        }

        if (!broken)
        {
            // The shards rise in order, each starting one stagger after the last.
            var sum = 0f;
            for (var i = 0; i < blocks.Length; i++)
            {
                // Shard i starts i * stagger seconds in and takes RiseSeconds to rise. With a
                // stagger of 0.05, shard 4 begins at 0.2 s.
                var p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - i * stagger) / RiseSeconds));
                blocks[i].localPosition = new Vector3(blocks[i].localPosition.x, -heights[i] * (1f - p), 0f);
                // A shard's first risen frame spawns its effect once. The risen flag stops it
                // repeating on later frames.
                if (p > 0f && !risen[i])
                {
                    risen[i] = true;
                    // Each shard bursts out of the floor with a shatter effect;
                    // every third one also plays the rise sound.
                    var at = transform.TransformPoint(new Vector3(blocks[i].localPosition.x, 0.1f, 0f));
                    IceShatter.Spawn(at);
                    // Both conditions hold for i == 0, since 0 % 3 is 0, so shards 0, 3, 6 and so
                    // on play the sound.
                    if (rise != null && (i == 0 || i % 3 == 0))
                    {
                        try { rise.Play(at + Vector3.up, 1f, 1f, 1f, 1f); }
                        catch (System.Exception e) { Plugin.Log.LogWarning($"Ice wall sound failed: {e}"); rise = null; }
                    }
                }
                sum += p;
            }
            // The average rise of all shards, from 0 to 1, drives the glow.
            var risen01 = sum / blocks.Length;
            // The light grows as the wall rises and pulses gently while it stands.
            glow.intensity = 1.6f * risen01 * (1f + 0.08f * Mathf.Sin(age * 3f));
            return;
        }

        // The sink follows k squared, so shards start slowly and accelerate down over SinkSeconds.
        var k = Mathf.Clamp01((age - brokeAt) / SinkSeconds);
        for (var i = 0; i < blocks.Length; i++)
            // Every shard still shown sinks back into the floor, then hides.
            if (blocks[i].gameObject.activeSelf)
            {
                blocks[i].localPosition = new Vector3(blocks[i].localPosition.x, -heights[i] * k * k, 0f);
                // Hidden shards are skipped on later frames by the activeSelf check.
                if (k >= 1f) blocks[i].gameObject.SetActive(false);
            }
        glow.intensity = 1.6f * (1f - k);
        // The object lingers about 3 s after the sink, so effects and sounds can finish before it
        // is destroyed.
        if (age - brokeAt >= 3.35f) Destroy(gameObject);
    }

    /// Every block down at once, in a burst of ice. The colliders, the nav
    /// carve and the mist stop, each shard bursts at two heights, and the
    /// captives are set free: their casings shatter, they are left chilled,
    /// and on the host they are thawed and slowed.
    private void Break()
    {
        broken = true;
        brokeAt = age;
        // Colliders are disabled at once, so freed enemies and players can pass while the shards
        // sink.
        foreach (var blockCollider in colliders) if (blockCollider != null) blockCollider.enabled = false;
        // Disabling the obstacle removes the carve, so navigation through the line returns
        // immediately.
        obstacle.enabled = false;
        // Only emission stops; mist already in the air fades out on its own lifetime.
        var emission = mist.emission; emission.enabled = false;

        for (var i = 0; i < blocks.Length; i++)
        {
            var x = blocks[i].localPosition.x;
            IceShatter.Spawn(transform.TransformPoint(new Vector3(x, heights[i] * 0.3f, 0f)));
            IceShatter.Spawn(transform.TransformPoint(new Vector3(x, heights[i] * 0.75f, 0f)));
        }
        if (shatter != null)
            try { shatter.Play(transform.position + Vector3.up * height * 0.5f, 1f, 1f, 1f, 1f); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Ice wall sound failed: {e}"); }
        var cold = Settings.FrostStaffSlowSeconds.Value;
        // Every captive's own casing shatters with the wall.
        foreach (var casing in casings) if (casing != null) casing.Shatter();
        // Every captive still alive is released, wherever it stands now.
        foreach (var enemy in trapped)
            if (enemy != null && !LightningTargets.IsDead(enemy))
            {
                // The chill is applied on every client. The thaw and slow below are host-only.
                FrostEffect.Apply(enemy, cold);
                if (authority)
                {
                    // Thaws the frozen pose; the cold left on it is the slow's.
                    try { enemy.Freeze(0f); }
                    catch (System.Exception e) { Plugin.Log.LogWarning($"Ice wall thaw failed: {e}"); }
                    EnemySlow.Apply(enemy, cold, Settings.FrostStaffSlowFactor.Value);
                }
            }
    }

    /// The shard meshes are created at runtime, and destroying their renderers
    /// does not free them.
    private void OnDestroy()
    {
        walls.Remove(this);
        // Only the meshes built in Box are tracked here, and each is destroyed once with its wall.
        foreach (var mesh in meshes)
            if (mesh != null) Destroy(mesh);
    }
}
