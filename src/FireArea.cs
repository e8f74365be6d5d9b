/*
 * Lays a burning disc on the floor below a point and runs it for a set time. It shows particle
 * flames, embers, two lights and a repeating sound, and every quarter second it checks an area and
 * ignites the enemies, dummies and players within reach through Burning. A static list of live
 * areas lets ExtinguishIn end an area early. LateUpdate drives everything from the area's own age:
 * checks run while age is within duration, then emission stops and the lights fade over
 * FadeSeconds. The object is destroyed 1.2 s after the fade ends.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo
{
    // A patch of burning ground. It stays where it was laid and, for the whole of its
    // life, sets alight whoever and whatever is in it. The overlap check does not look
    // for cover, so it also reaches through walls.
    internal class FireArea : MonoBehaviour
    {
        private const float CheckInterval = 0.25f;
        private const float Height = 1.6f;
        private const float FadeSeconds = 0.8f;

        /// <summary>
        /// Each area adds itself in Awake and removes itself in OnDestroy, so the list holds only
        /// live areas.
        /// </summary>
        private static readonly List<FireArea> all = new List<FireArea>();

        private float age;
        /// <summary>
        /// Can be cut down to the current age by ExtinguishIn, which ends the burning phase at
        /// once.
        /// </summary>
        private float duration;
        private float radius;
        private float nextCheck;
        private float nextSound;
        private float soundUntil;
        private Vector3 floor;
        private ParticleSystem flames;
        private ParticleSystem embers;
        private Light[] lights;
        private Sound sound;
        private AudioSource soundSource;

        private void Awake() => all.Add(this);
        private void OnDestroy() => all.Remove(this);

        // ---- the ice wall ------------------------------------------------------------

        // An ice wall going up where fire is: whatever the wall covers is quenched. The
        // fire's life ends there, so it fades and goes rather than burning under the wall.
        internal static void ExtinguishIn(Vector3 centre, Vector3 half, Quaternion rotation)
        {
            // Iterates over a copy of the list. Each fire's floor point is turned into the wall's
            // local frame, so the box test works for any wall rotation.
            foreach (FireArea f in all.ToArray())
            {
                if (f == null || f.age >= f.duration) continue;
                Vector3 local = Quaternion.Inverse(rotation) * (f.floor - centre);
                // Example: half.x 2 and fire radius 2 give reach 1, so a fire whose floor point
                // lies up to 3 along the wall's x axis is put out.
                float reach = f.radius * 0.5f; // the part of the disc that is fire
                if (Mathf.Abs(local.x) > half.x + reach) continue;
                if (Mathf.Abs(local.z) > half.z + reach) continue;
                if (Mathf.Abs(local.y) > half.y + 0.6f) continue;
                // Setting duration to the current age starts the normal fade on the next frame.
                f.duration = f.age;
                Steam.Spawn(f.floor + Vector3.up * 0.3f, Mathf.Clamp(f.radius, 0.8f, 2f));
            }
        }

        // ---- spawning ----------------------------------------------------------------

        // radiusOverride / secondsOverride: 0 or negative means "just read the tuning".
        internal static FireArea Spawn(Vector3 burst, Sound burning, float radiusOverride = -1f, float secondsOverride = -1f)
        {
            // Zero or negative seconds, from either the override or the setting, means no area is
            // made.
            float seconds = secondsOverride > 0f ? secondsOverride : Settings.EmberFireSeconds.Value;
            if (seconds <= 0f) return null;

            int mask = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");
            Vector3 rayStart = burst + Vector3.up * 0.2f;
            // Looks for floor up to 3 m below the burst point, starting 0.2 above it. With no
            // floor hit, no fire is made.
            if (!Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit, 3.2f, mask, QueryTriggerInteraction.Ignore))
                return null;

            var go = new GameObject("HWP Fire Area");
            var f = go.AddComponent<FireArea>();
            f.Setup(hit.point, seconds,
                radiusOverride > 0f ? radiusOverride : Settings.EmberFireRadius.Value, burning);
            return f;
        }

        private void Setup(Vector3 floorPoint, float seconds, float areaRadius, Sound burning)
        {
            floor = floorPoint;
            duration = seconds;
            radius = areaRadius;
            sound = burning;
            transform.position = floor;

            // Squaring the radius ratio makes emission follow the disc's area. Example: radius 2.4
            // gives (2.4 / 1.2)^2 = 4, for 360 flame particles and 100 embers a second; the result
            // is clamped to between 0.3 and 8.
            float scale = Mathf.Clamp(Mathf.Pow(radius / 1.2f, 2f), 0.3f, 8f);

            var flamesGo = new GameObject("Flames");
            flamesGo.transform.SetParent(transform, false);
            // A cone emits along its local z axis, so this turn of -90 degrees points the flames
            // straight up.
            flamesGo.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            flames = flamesGo.AddComponent<ParticleSystem>();
            flames.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = flames.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.9f, 1.7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.55f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 3000;

            var emission = flames.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(90f * scale);

            var shape = flames.shape;
            shape.shapeType = ParticleSystemShapeType.Cone; // shooting up off the ground
            shape.angle = 3f;
            shape.radius = radius * 0.95f;

            var color = flames.colorOverLifetime;
            color.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.88f, 0.5f), 0f), new GradientColorKey(new Color(1f, 0.45f, 0.08f), 0.35f), new GradientColorKey(new Color(0.75f, 0.12f, 0.03f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.1f), new GradientAlphaKey(0.45f, 0.6f), new GradientAlphaKey(0f, 1f) });
            color.color = grad;

            var size = flames.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.7f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.3f)));

            var noise = flames.noise;
            noise.enabled = true;
            noise.strength = 0.35f;
            noise.frequency = 1.2f;
            noise.scrollSpeed = 1.5f;

            ParticleSystemRenderer r = flamesGo.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = SoftGlow.SharedMaterial != null ? SoftGlow.SharedMaterial : FireballFx.Glow;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            flames.Play();

            embers = Inferno.Embers(transform, radius, 0.8f, 2f, 0.015f, 0.035f);
            var emberEmission = embers.emission;
            emberEmission.rateOverTime = new ParticleSystem.MinMaxCurve(25f * scale);

            // Two lights, kept cheap: one at floor level, one higher up, both flickering.
            lights = new Light[2];
            for (int i = 0; i < lights.Length; i++)
            {
                var lightGo = new GameObject("Fire Light " + i);
                lightGo.transform.SetParent(transform, false);
                lightGo.transform.localPosition = Vector3.up * (0.3f + 0.5f * i);
                lights[i] = lightGo.AddComponent<Light>();
                lights[i].type = LightType.Point;
                lights[i].color = new Color(1f, 0.45f, 0.12f);
                // The range is at least 4 m, so a small fire still lights its surroundings.
                lights[i].range = Mathf.Max(4f, radius * 4f);
                // Lights start dark; LateUpdate raises them with the fade-in.
                lights[i].intensity = 0f;
            }

            // The first check runs at once. nextCheck starts at 0, so the first LateUpdate checks
            // again and starts the 0.25 s rhythm.
            Check();
        }

        // ---- ticking -----------------------------------------------------------------

        private void LateUpdate()
        {
            age += Time.deltaTime;
            // Destroyed 2 s after duration ends, which leaves time for the 0.9 s flame particles
            // and the fade.
            if (age >= duration + FadeSeconds + 1.2f) { Destroy(gameObject); return; }

            // Fading out while it dies, so it does not just switch off.
            float fade = Mathf.Clamp01(age / 0.3f) * Mathf.Clamp01((duration + FadeSeconds - age) / FadeSeconds);
            for (int i = 0; i < lights.Length; i++)
                lights[i].intensity = (i == 0 ? 3f : 1.8f) * fade * UnityEngine.Random.Range(0.85f, 1.15f);

            // Once past duration, emission stops and no more checks run, so a dying fire sets
            // nothing alight.
            if (age > duration)
            {
                ParticleSystem.EmissionModule flameEmission = flames.emission;
                flameEmission.enabled = false;
                ParticleSystem.EmissionModule emberEmission = embers.emission;
                emberEmission.enabled = false;
            }
            else if (age >= nextCheck)
            {
                nextCheck = age + CheckInterval;
                Check();
            }

            if (sound != null && age < duration && age >= nextSound)
            {
                AudioClip first = sound.Sounds != null && sound.Sounds.Length > 0 ? sound.Sounds[0] : null;
                float length = first != null ? first.length : 2f;
                // The clips do not loop: restart the sound before it falls silent.
                nextSound = age + Mathf.Max(0.5f, length - FadeSeconds);
                try
                {
                    soundSource = sound.Play(floor + Vector3.up * 0.5f);
                    soundUntil = Time.time + length;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Fire sound failed: {e}");
                    // Dropping the sound stops a failing clip from being retried every frame.
                    sound = null;
                }
            }
            if (age > duration + FadeSeconds && soundSource != null)
            {
                // After the fade, the last source is stopped only if its clip still has more than
                // 0.05 s to play. The reference is cleared either way.
                if (Time.time < soundUntil - 0.05f && soundSource.isPlaying) soundSource.Stop();
                soundSource = null;
            }
        }

        private void Check()
        {
            Vector3 a = floor + Vector3.up * 0.1f;
            Vector3 b = floor + Vector3.up * Height;
            // A column from 0.1 m to 1.6 m above the floor, with the disc's radius.
            Collider[] hits = Physics.OverlapCapsule(a, b, radius, ProjectileHits.Mask, QueryTriggerInteraction.Ignore);

            // Only what is actually within reach of the floor point, sideways as well as
            // up: OverlapCapsule is a column.
            var inReach = new List<Collider>();
            foreach (Collider c in hits)
            {
                if (c == null) continue;
                // Uses the collider's point nearest the spot 0.5 m above the floor, so a large
                // collider only partly inside the disc still counts if that point is within the
                // radius sideways.
                Vector3 closest = c.ClosestPoint(floor + Vector3.up * 0.5f);
                Vector3 d = closest - floor;
                if (new Vector2(d.x, d.z).magnitude > radius) continue;
                inReach.Add(c);
            }

            Burning.IgniteColliders(inReach.ToArray());
            // Players are ignited separately here, because IgniteColliders skips player colliders.
            foreach (PlayerAvatar p in Burning.PlayersIn(floor, radius, Height)) Burning.Ignite(p);
        }
    }
}
