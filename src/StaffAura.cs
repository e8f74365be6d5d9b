/*
 * Follows a transform with a glow, a point light and particle systems that show a staff's charge.
 * Create stores the settings and calls Build, which makes the child glows, the light and the
 * particle systems. Callers then feed charge and armed state through SetState, which times the
 * charge sound and starts a flash on arming. Every LateUpdate moves the aura to the followed
 * transform and eases an amount toward the state's target. That amount drives glow size and alpha,
 * light intensity and range, and emission rates, while a separate flash timer adds a fading flare
 * on top. The aura destroys itself once the followed transform is gone.
 */
using UnityEngine;

namespace TaldaRo
{
    /// <summary>
    /// Glow, swirling motes and light around a staff while it charges, and a flash with sparks once it
    /// is armed. Colours come from a palette.
    /// </summary>
    internal class StaffAura : MonoBehaviour
    {
        private const float FlashSeconds = 0.4f;

        /// <summary>
        /// Glow colours the glow, light and particle midpoint; Hot and Cool are the two ends of the
        /// particle colour gradient; Gravity applies only to the burst sparks.
        /// </summary>
        internal class Palette
        {
            public Color Glow, Hot, Cool;
            public float Gravity;
        }

        /// <summary>
        /// Only Ember's sparks fall; the other palettes keep them floating.
        /// </summary>
        internal static readonly Palette Ember = new Palette
        {
            Glow = new Color(1f, 0.32f, 0.05f),
            Hot = new Color(1f, 0.9f, 0.55f),
            Cool = new Color(0.95f, 0.15f, 0.02f),
            Gravity = 0.25f,
        };

        internal static readonly Palette Frost = new Palette
        {
            Glow = FrostWand.Cyan,
            Hot = new Color(0.92f, 0.99f, 1f),
            Cool = new Color(0.25f, 0.75f, 1f),
            Gravity = 0f,
        };

        internal static readonly Palette Lightning = new Palette
        {
            Glow = new Color(1f, 0.86f, 0.12f),
            Hot = new Color(1f, 0.98f, 0.8f),
            Cool = new Color(1f, 0.7f, 0.05f),
            Gravity = 0f,
        };

        private Transform follow;
        private Palette palette;
        private Sound sound;
        private float soundLead;
        private float chargeSeconds;

        internal static StaffAura Create(Transform follow, Palette palette, Sound sound, float soundLead, float chargeSeconds)
        {
            StaffAura aura = new GameObject("HWP Staff Aura").AddComponent<StaffAura>();
            aura.follow = follow;
            aura.palette = palette;
            aura.sound = sound;
            aura.soundLead = Mathf.Max(0f, soundLead);
            aura.chargeSeconds = Mathf.Max(0.05f, chargeSeconds);
            // Build must come after palette is set, because Particles reads its colours.
            aura.Build();
            return aura;
        }

        private SoftGlow glow, flare;
        private Light glowLight;
        private ParticleSystem swirl, motes, burst, puffs;

        private void Build()
        {
            glow = SoftGlow.Create(transform, Vector3.zero, "Aura Glow");
            flare = SoftGlow.Create(transform, Vector3.zero, "Flash");
            glow.SetSize(0f);
            flare.SetSize(0f);

            GameObject lightHost = new GameObject("Aura Light");
            lightHost.transform.SetParent(transform, false);
            glowLight = lightHost.AddComponent<Light>();
            glowLight.type = LightType.Point;
            glowLight.color = palette.Glow;
            glowLight.intensity = 0f;
            glowLight.range = 1.5f;

            // Local space with zero start speed, so the swirl's motion comes only from the
            // velocity module and the orbits move with the staff.
            swirl = Particles("Swirl", ParticleSystemSimulationSpace.Local, 0.14f, 0f, 0f, 0.5f, 0.9f,
                0.012f, 0.028f, 200, Glow());
            var swirlModule = swirl.velocityOverLifetime;
            swirlModule.enabled = true;
            swirlModule.space = ParticleSystemSimulationSpace.Local;
            // All three linear axes are set in the same two-constant mode, because Unity requires
            // the x, y and z velocity curves to share one mode.
            swirlModule.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            swirlModule.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            swirlModule.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            swirlModule.orbitalX = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            swirlModule.orbitalY = new ParticleSystem.MinMaxCurve(4f, 6f);
            swirlModule.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
            // A negative radial velocity pulls the swirling particles inward.
            swirlModule.radial = new ParticleSystem.MinMaxCurve(-0.2f, -0.1f);

            // World space, so motes are left behind as the staff moves; the negative gravity
            // modifier makes them rise slowly.
            motes = Particles("Motes", ParticleSystemSimulationSpace.World, 0.08f, 0.1f, 0.3f, 0.7f, 1.2f,
                0.04f, 0.09f, 60, SoftGlow.SharedMaterial ?? Glow());
            var motesMain = motes.main;
            motesMain.gravityModifier = -0.04f;

            // Fast, short-lived sparks that only Flash emits.
            burst = Particles("Burst", ParticleSystemSimulationSpace.World, 0.03f, 2.5f, 5.5f, 0.3f, 0.65f,
                0.015f, 0.035f, 300, Glow());
            var burstMain = burst.main;
            burstMain.gravityModifier = palette.Gravity;

            puffs = Particles("Puffs", ParticleSystemSimulationSpace.World, 0.04f, 0.6f, 1.3f, 0.35f, 0.6f,
                0.15f, 0.3f, 40, SoftGlow.SharedMaterial ?? Glow());
        }

        /// <summary>The fireball's glow material, shared.</summary>
        private static Material Glow()
        {
            return FireballFx.Glow;
        }

        private ParticleSystem Particles(string name, ParticleSystemSimulationSpace space,
            float radius, float minSpeed, float maxSpeed, float minLife, float maxLife,
            float minSize, float maxSize, int max, Material material)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(transform, false);
            ParticleSystem ps = host.AddComponent<ParticleSystem>();
            // A new ParticleSystem plays at once; it is stopped and cleared while being set up,
            // and the Play call at the end restarts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
            main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            // Start colour is random between Hot and Glow and is then multiplied by the lifetime
            // gradient below.
            main.startColor = new ParticleSystem.MinMaxGradient(palette.Hot, palette.Glow);
            main.simulationSpace = space;
            main.maxParticles = max;

            var emission = ps.emission;
            // Nothing is emitted over time until LateUpdate raises the rate or Flash emits
            // directly.
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = Mathf.Max(0.005f, radius);

            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            Gradient gradient = new Gradient();
            // Particles fade in over the first 10% of their life, sit at 0.8 alpha by 60%, and
            // fade out by the end, moving from Hot through Glow to Cool.
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(palette.Hot, 0f), new GradientColorKey(palette.Glow, 0.4f), new GradientColorKey(palette.Cool, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;

            ParticleSystemRenderer renderer = host.GetComponent<ParticleSystemRenderer>();
            if (material != null) renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            ps.Play();
            return ps;
        }

        /// <summary>
        /// progress is 0..1 while charging and 1 once armed. The sound starts soundLead seconds before
        /// the charge completes.
        /// </summary>
        private float progress;

        internal void SetState(float charge, bool armed)
        {
            progress = armed ? 1f : Mathf.Clamp01(charge);

            // With chargeSeconds 1 and soundLead 0.3, the sound plays once progress reaches 0.7.
            // It plays at most once per charge, and never when the state jumps straight to armed.
            if (!armed && progress > 0f && !soundPlayed && (1f - progress) * chargeSeconds <= soundLead)
            {
                soundPlayed = true;
                if (sound != null && follow != null)
                    try { sound.Play(follow, 1f, 1f, 1f, 1f); }
                    catch (System.Exception e)
                    {
                        // One failure is taken to mean it never will work; the sound is dropped.
                        Plugin.Log.LogWarning($"Staff charge sound failed: {e}");
                        sound = null;
                    }
            }

            // The flash fires only on the change from unarmed to armed.
            if (armed && !wasArmed) Flash();
            // The sound may play again only after the charge has dropped back to zero.
            if (!armed && progress <= 0f) soundPlayed = false;
            wasArmed = armed;
        }

        /// <summary>Starts the flash and throws out sparks and puffs.</summary>
        private void Flash()
        {
            // A flashAge of 0 or more starts the flash branch in LateUpdate; -1 means no flash is
            // running.
            flashAge = 0f;
            burst.Emit(90);
            puffs.Emit(10);
        }

        private float age;
        private float amount;
        private bool soundPlayed;
        private bool wasArmed;

        private void LateUpdate()
        {
            age += Time.deltaTime;

            if (follow == null)
            {
                // The Unity null check also catches a destroyed transform, so the aura goes away
                // with its staff.
                Destroy(gameObject);
                return;
            }

            transform.position = follow.position;

            // Full once armed; while charging it grows with the square of the progress up to half.
            float target = wasArmed ? 1f : 0.5f * progress * progress;
            // Rises at 3 per second and falls at 4 per second, so a full fade from 1 takes 0.25 s.
            amount = Mathf.MoveTowards(amount, target, Time.deltaTime * (target > amount ? 3f : 4f));

            // Pulses the glow by ±15% with a period of about 0.9 s.
            float breathe = 1f + 0.15f * Mathf.Sin(age * 7f);
            glow.SetSize(0.3f * amount * breathe);
            glow.SetColor(new Color(palette.Glow.r, palette.Glow.g, palette.Glow.b, Mathf.Clamp01(0.85f * amount)));

            glowLight.intensity = 2.5f * amount * breathe;
            glowLight.range = 1.5f + 1f * amount;

            var emission = swirl.emission;
            emission.rateOverTime = 130f * amount;

            // Drifting motes only once armed.
            var mote = motes.emission;
            mote.rateOverTime = (wasArmed ? 14f : 0f) * amount;

            if (flashAge >= 0f)
            {
                flashAge += Time.deltaTime;
                float t = Mathf.Clamp01(flashAge / FlashSeconds);
                // Quadratic fade: at t = 0.5 it is 0.25.
                float fade = (1f - t) * (1f - t);

                // Grows while it fades, from white toward the palette's glow colour.
                flare.SetSize(Mathf.Lerp(0.25f, 1.3f, Mathf.Sqrt(t)));
                Color flash = Color.Lerp(Color.white, palette.Glow, t);
                flare.SetColor(new Color(flash.r, flash.g, flash.b, fade));
                // This adds to the values set earlier in the same frame, so the boost never builds
                // up across frames.
                glowLight.intensity += 12f * fade;
                glowLight.range += 4f * fade;

                if (t >= 1f)
                {
                    // Returns to idle and hides the flare.
                    flashAge = -1f;
                    flare.SetSize(0f);
                }
            }
        }

        private float flashAge = -1f;
    }
}
