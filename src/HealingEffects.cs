using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo
{
    internal static class HealEffects
    {
        /// <summary>Where a heal beam ends: just below the avatar's vision point, or a metre above its feet.</summary>
        internal static Vector3 Chest(PlayerAvatar p)
        {
            // Without a vision transform, the beam ends 1 m above the avatar's origin.
            if (p.PlayerVisionTarget != null && p.PlayerVisionTarget.VisionTransform != null)
                return p.PlayerVisionTarget.VisionTransform.position - Vector3.up * 0.3f;
            return p.transform.position + Vector3.up * 1f;
        }

        /// <summary>Heals the avatar by <paramref name="amount"/> and logs it.</summary>
        internal static void Heal(PlayerAvatar p, int amount)
        {
            // Nothing happens for a null target or a heal of zero or less.
            if (p == null || p.playerHealth == null || amount <= 0) return;
            // Heal errors are logged and swallowed, so a failed heal never stops the beam's frame
            // update.
            try { p.playerHealth.HealOther(amount, true); Plugin.Log.LogInfo($"Healing Wand: +{amount} health to {p.name}."); }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Heal failed: {e}"); }
        }

        internal static void SpawnBeam(HealingWand wand, Transform tip, PlayerAvatar target, bool authority)
        {
            new GameObject("HWP Heal Beam").AddComponent<HealBeam>().Setup(tip, target, authority);
        }

        /// <summary>A beam to an empty point - it fades without healing anyone.</summary>
        internal static void SpawnMissBeam(Transform tip, Vector3 end)
        {
            new GameObject("HWP Heal Beam (miss)").AddComponent<HealBeam>().SetupMiss(tip, end);
        }

        internal static void SpawnArea(Vector3 centre, bool authority, PlayerAvatar caster)
        {
            new GameObject("HWP Heal Pillar").AddComponent<HealArea>().Setup(authority, caster != null ? caster.transform : null, centre);
        }

        /// <summary>Lime sparkles around a transform, drifting with the given velocity.</summary>
        internal static ParticleSystem Sparkles(Transform parent, float radius, float rate, Vector3 velocity)
        {
            GameObject o = new GameObject("Sparkles");
            o.transform.SetParent(parent, false);
            ParticleSystem fx = o.AddComponent<ParticleSystem>();
            // AddComponent starts the system playing. It is stopped and cleared so the modules can
            // be set before it plays again.
            fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = fx.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 1f, 0.5f), HealingWand.Lime);
            // Particles are simulated in world space, so they stay where they spawned while the
            // parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            var emission = fx.emission; emission.rateOverTime = rate;
            var shape = fx.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = radius;
            var vel = fx.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            vel.x = velocity.x; vel.y = velocity.y; vel.z = velocity.z;
            var col = fx.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(HealingWand.Lime, 1f) },   // a tip-bright white pinpoint that cools to lime
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer r = o.GetComponent<ParticleSystemRenderer>();
            // Without the glow material, the renderer keeps its default.
            if (FireballFx.Glow != null) r.sharedMaterial = FireballFx.Glow;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fx.Play();
            return fx;
        }
    }

    /// <summary>THE HEALING BEAM - a lime beam from the caster's tip to the patient's chest: a bright core with a swaying outer glow, a light at each end, and lime sparkles at the patient. Only the authority heals, once a second while the beam lasts; then it fades.</summary>
    /// <remarks>The beam follows the caster's tip every frame.</remarks>
    internal class HealBeam : MonoBehaviour
    {
        private const int Points = 14;
        private Transform tip;
        private PlayerAvatar target;
        private bool authority;
        private float age;
        private float duration;          // how long it's alive; the fade after adds 0.3s
        private int healPerTick;         // heal per tick - 0 on a miss
        private LineRenderer outer, core;
        private Light startLight, endLight;
        private Transform targetFx;
        /// <summary>
        /// The first heal comes at 1 s of age, not at spawn.
        /// </summary>
        private float nextTick = 1f;     // next heal at this age - one a second
        private Vector3 lastTip;         // where the tip was last seen - the beam stays there if the tip is gone
        private bool miss;               // hit nothing - fades without healing
        private Vector3 missEnd;         // the end point of a miss

        /// <summary>A miss: a short beam to <paramref name="end"/> that heals nobody.</summary>
        internal void SetupMiss(Transform tip, Vector3 end)
        {
            miss = true; missEnd = end;
            Build(tip, null, false, 0.45f, 0);
        }

        internal void Setup(Transform tip, PlayerAvatar target, bool authority)
        {
            Build(tip, target, authority, Settings.HealBeamSeconds.Value, Settings.HealBeamPerSecond.Value);
        }

        private void Build(Transform tip, PlayerAvatar target, bool authority, float duration, int healPerTick)
        {
            this.tip = tip; this.target = target; this.authority = authority; this.duration = duration; this.healPerTick = healPerTick;
            // The start point is recorded at once, so a tip that is already gone still gives the
            // beam an anchor.
            lastTip = tip != null ? tip.position : transform.position;
            outer = Line("Beam", 0.07f, new Color(HealingWand.Lime.r, HealingWand.Lime.g, HealingWand.Lime.b, 0.45f));
            core = Line("Core", 0.025f, new Color(0.85f, 1f, 0.7f, 0.95f));
            startLight = LightAt("Tip Light", 1.5f, 2f);
            endLight = LightAt("Target Light", 2.5f, 3f);
            targetFx = new GameObject("Target Sparkles").transform;
            targetFx.SetParent(transform, false);
            HealEffects.Sparkles(targetFx, 0.35f, 40f, Vector3.up * 0.6f);
            // One update runs right away, so the lines have positions on the first rendered frame.
            LateUpdate();
        }

        private LineRenderer Line(string name, float width, Color color)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(transform, false);
            LineRenderer lr = o.AddComponent<LineRenderer>();
            lr.positionCount = Points; lr.useWorldSpace = true;
            lr.widthMultiplier = width; lr.numCapVertices = 4;
            if (FireballFx.Glow != null) lr.sharedMaterial = FireballFx.Glow;
            lr.startColor = color; lr.endColor = color;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return lr;
        }

        private Light LightAt(string name, float range, float intensity)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(transform, false);
            Light l = o.AddComponent<Light>();
            l.type = LightType.Point; l.color = HealingWand.Lime; l.range = range; l.intensity = intensity;
            return l;
        }

        private void LateUpdate()
        {
            age += Time.deltaTime;
            bool gone = !miss && target == null;
            // A beam with its patient gone is removed at once. Otherwise it lives for duration
            // plus a 0.3 s fade.
            if (age >= duration + 0.3f || gone) { Destroy(gameObject); return; }
            // Heals run while nextTick is within duration. Example: a 3 s beam heals at 1, 2 and 3
            // s, with the 0.01 covering frame rounding. A frame hitch catches up by at most one
            // tick per frame.
            if (!miss && authority && age >= nextTick && nextTick <= duration + 0.01f) { HealEffects.Heal(target, healPerTick); nextTick += 1f; }
            if (tip != null) lastTip = tip.position;
            Vector3 start = lastTip, end = miss ? missEnd : HealEffects.Chest(target);
            // The beam fades in over 0.15 s and out over the last 0.3 s.
            float fade = Mathf.Clamp01(age / 0.15f) * Mathf.Clamp01((duration + 0.3f - age) / 0.3f);
            Vector3 axis = end - start;
            Vector3 right = Vector3.Cross(axis.normalized, Vector3.up);
            // For a nearly vertical beam the cross product with up vanishes, so a fixed right axis
            // is used instead.
            if (right.sqrMagnitude < 0.01f) right = Vector3.right;
            right.Normalize();
            Vector3 up = Vector3.Cross(right, axis.normalized);
            for (int i = 0; i < Points; i++)
            {
                // The sway goes to zero at both ends, so the beam always touches the tip and the
                // chest.
                float t = i / (float)(Points - 1);
                // both lines sway, most in the middle - the core at less than half the amplitude.
                float taper = Mathf.Sin(t * Mathf.PI);
                float sway = Mathf.Sin(t * 9f - age * 14f) * 0.05f * taper;
                float sway2 = Mathf.Cos(t * 7f - age * 11f) * 0.05f * taper;
                Vector3 p = Vector3.Lerp(start, end, t);
                outer.SetPosition(i, p + right * sway + up * sway2);
                core.SetPosition(i, p + right * (sway * 0.4f) + up * (sway2 * 0.4f));
            }
            outer.widthMultiplier = 0.07f * fade * (1f + 0.15f * Mathf.Sin(age * 20f));
            core.widthMultiplier = 0.025f * fade;
            startLight.transform.position = start; startLight.intensity = 2f * fade;
            endLight.transform.position = end; endLight.intensity = 3f * fade;
            targetFx.position = end;
        }
    }
}
