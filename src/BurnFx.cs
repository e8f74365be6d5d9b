/*
 * Builds a fire effect sized to a target's bounds and keeps it on that target each frame: a
 * box-shaped particle emitter and a flickering point light. The three static entry points each
 * work out an offset from the target's pivot to its body centre and a half-size, then pass both to
 * Create. Create clamps the half-size, derives one scale factor from it and sizes the particles,
 * emission and light with that factor. Stop ends emission, fades the light over half a second and
 * destroys the object after one second; LateUpdate calls Stop itself once the followed transform
 * is destroyed.
 */
using UnityEngine;

namespace TaldaRo
{
    // The flames and light worn by a burning enemy, player, or burning prop, following
    // its position.
    internal class BurnFx : MonoBehaviour
    {
        /// <summary>
        /// The effect is placed at follow.position + offset every frame, so the offset stays in
        /// world axes and does not turn with the target.
        /// </summary>
        private Transform follow;
        private Vector3 offset;
        private ParticleSystem flames;
        private Light glow;
        /// <summary>
        /// Set once by Stop; stopAt is the time the light fade counts from.
        /// </summary>
        private bool stopping;
        private float stopAt;

        /// <summary>
        /// Centres on the body bounds when they are found, and otherwise uses the centre transform
        /// with a default half-size of 0.35 x 0.5 x 0.35. That default gives a scale of exactly 1
        /// in Create.
        /// </summary>
        internal static BurnFx OnEnemy(Enemy e)
        {
            Transform t = LightningTargets.CentreTransform(e);
            bool has = LightningTargets.BodyBounds(e, out Bounds b);
            Vector3 offset = has && t != null ? b.center - t.position : Vector3.zero;
            return Create(t, offset, has ? b.extents : new Vector3(0.35f, 0.5f, 0.35f));
        }

        internal static BurnFx OnPlayer(PlayerAvatar p)
        {
            // The local player's own effect is lower and flatter than on other players: offset
            // 0.35 and half-height 0.35, against 0.8 and 0.75.
            bool mine = p == PlayerAvatar.instance;
            return Create(p.transform, new Vector3(0f, mine ? 0.35f : 0.8f, 0f),
                new Vector3(0.3f, mine ? 0.35f : 0.75f, 0.3f));
        }

        internal static BurnFx OnCollider(Collider c)
        {
            Bounds b = c.bounds;
            // Bounds are in world space, so the offset runs from the collider's transform to the
            // centre of its bounds.
            return Create(c.transform, b.center - c.transform.position, b.extents);
        }

        private static BurnFx Create(Transform follow, Vector3 offset, Vector3 extents)
        {
            var go = new GameObject("HWP Burning Flames");
            var fx = go.AddComponent<BurnFx>();
            fx.follow = follow;
            fx.offset = offset;
            // Placed at once, so the effect does not sit at the world origin until the first
            // LateUpdate.
            go.transform.position = (follow != null ? follow.position : Vector3.zero) + offset;

            extents = new Vector3(
                Mathf.Clamp(extents.x, 0.15f, 2f),
                Mathf.Clamp(extents.y, 0.2f, 2.5f),
                Mathf.Clamp(extents.z, 0.15f, 2f));
            // Example for another player: half-sizes 0.3 + 0.75 + 0.3 = 1.35, and 1.35 / 1.2 gives
            // 1.125. That yields particle sizes of 0.1575 to 0.36, about 50.6 particles a second
            // and a light range of about 2.81.
            float scale = Mathf.Clamp((extents.x + extents.y + extents.z) / 1.2f, 0.6f, 3f);

            var flamesGo = new GameObject("Flames");
            flamesGo.transform.SetParent(go.transform, false);
            ParticleSystem ps = flamesGo.AddComponent<ParticleSystem>();
            // Stopped and cleared so nothing is emitted with default settings before the Play call
            // below.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.14f * scale, 0.32f * scale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // World space leaves emitted particles behind a moving target, so they trail it
            // instead of moving with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Negative gravity makes the particles drift upward.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.25f);
            main.maxParticles = 500;

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(45f * scale);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Extents are half-sizes, so 1.6 times the extents gives a box 0.8 times the size of
            // the clamped bounds.
            shape.scale = extents * 1.6f;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.9f, 0.5f), 0f), new GradientColorKey(new Color(1f, 0.45f, 0.08f), 0.4f), new GradientColorKey(new Color(0.7f, 0.1f, 0.03f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.1f), new GradientAlphaKey(0.45f, 0.6f), new GradientAlphaKey(0f, 1f) });
            color.color = grad;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.6f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.3f)));

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.3f;
            noise.frequency = 1.5f;
            noise.scrollSpeed = 1.5f;

            ParticleSystemRenderer r = flamesGo.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = SoftGlow.SharedMaterial != null ? SoftGlow.SharedMaterial : FireballFx.Glow;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            fx.flames = ps;

            var lightGo = new GameObject("Burn Light");
            lightGo.transform.SetParent(go.transform, false);
            fx.glow = lightGo.AddComponent<Light>();
            fx.glow.type = LightType.Point;
            fx.glow.color = new Color(1f, 0.45f, 0.12f);
            fx.glow.range = 2.5f * scale;
            fx.glow.intensity = 1.5f;
            return fx;
        }

        internal void Stop()
        {
            // Unity's equality makes this check true on a destroyed effect. The stopping flag
            // turns repeat calls into no-ops, so neither stopAt nor the destroy timer is reset.
            if (this == null || stopping) return;
            stopping = true;
            stopAt = Time.time;
            if (flames != null)
            {
                ParticleSystem.EmissionModule e = flames.emission;
                e.enabled = false;
            }
            // One second outlasts the longest particle lifetime of 0.7 s, so particles already
            // emitted can finish.
            Destroy(gameObject, 1f);
        }

        private void LateUpdate()
        {
            // A destroyed target compares equal to null here, so the effect stops itself once its
            // target is gone.
            if (follow != null) transform.position = follow.position + offset;
            else if (!stopping) Stop();

            if (glow != null)
            {
                // Example: 0.25 s after Stop, fade is 0.5. The light reaches zero at 0.5 s, well
                // before the object is destroyed at 1 s.
                float fade = stopping ? Mathf.Clamp01(1f - (Time.time - stopAt) / 0.5f) : 1f;
                glow.intensity = 1.5f * fade * UnityEngine.Random.Range(0.75f, 1.2f);
            }
        }
    }
}
