using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TaldaRo;
using Photon.Pun;
using REPOLib.Modules;
using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo
{
    internal class SoftGlow : MonoBehaviour
    {
        private static Texture2D texture;
        private static Material material;

        private MeshRenderer quad;
        private MaterialPropertyBlock block;
        private float metres;
        private Transform item;

        private static Material Material
        {
            get
            {
                if (material != null) return material;

                // White, with a soft core and a wider halo around it; tinted in use. It needs no mip chain.
                const int size = 64;
                texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    name = "HWP Soft Glow",
                };
                Color[] pixels = new Color[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Maps each pixel centre into -1..1 so the radius is 0 at the middle and 1
                        // at the edge midpoints. For x = 0 with size 64 that gives (0.5 / 64) * 2
                        // - 1 = -0.984. The corners go past 1 and are clamped below.
                        float ux = (x + 0.5f) / size * 2f - 1f;
                        float uy = (y + 0.5f) / size * 2f - 1f;
                        float u = Mathf.Clamp01(Mathf.Sqrt(ux * ux + uy * uy));
                        // The halo falls off with the cube of the radius. The core only exists
                        // inside the inner 20% of the radius (u < 0.2). At the centre the alpha is
                        // 0.85 + 0.25, clamped to 1; at u = 0.5 it is 0.125 * 0.85, about 0.11.
                        float v = Mathf.Pow(1f - u, 3f);
                        float core = Mathf.Pow(Mathf.Clamp01(1f - u / 0.2f), 2f);
                        pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(v * 0.85f + core * 0.25f));
                    }
                }
                texture.SetPixels(pixels);
                // SetPixels has to come first. The second argument marks the texture no longer
                // readable, so its pixels cannot be changed after this call.
                texture.Apply(false, true);
                // The texture and material are cached in static fields, so they are kept across
                // scene loads.
                DontDestroyOnLoad(texture);

                Shader shader = Shader.Find("Sprites/Default");
                // Nothing is cached on this path, so each later access builds the texture again
                // and retries the shader lookup.
                if (shader == null) return null;

                material = new Material(shader)
                {
                    mainTexture = texture,
                    name = "HWP Soft Glow",
                };
                DontDestroyOnLoad(material);
                return material;
            }
        }

        internal static Material SharedMaterial => Material;

        internal static SoftGlow Create(Transform parent, Vector3 localPosition, string name = "Glow")
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(parent, false);
            host.transform.localPosition = localPosition;

            SoftGlow glow = host.AddComponent<SoftGlow>();

            GameObject child = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // DestroyImmediate removes the collider at once, before the quad is parented under an
            // item, so it never joins that item's physics.
            DestroyImmediate(child.GetComponent<Collider>());
            child.transform.SetParent(host.transform, false);
            glow.quad = child.GetComponent<MeshRenderer>();
            if (Material != null) glow.quad.sharedMaterial = Material;
            glow.quad.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glow.quad.receiveShadows = false;
            glow.block = new MaterialPropertyBlock();

            // The owning item's scale is kept so the glow can shrink with it in Apply.
            PhysGrabObject owner = parent != null ? parent.GetComponentInParent<PhysGrabObject>() : null;
            if (owner != null) glow.item = owner.transform;

            // Every glow starts hidden until it is sized.
            glow.SetSize(0f);
            return glow;
        }

        internal void SetColor(Color c)
        {
            // The property block gives each glow its own colour without changing the shared
            // material.
            block.SetColor("_Color", c);
            quad.SetPropertyBlock(block);
        }

        internal void SetSize(float metres)
        {
            this.metres = metres;
            Apply();
        }

        private void Apply()
        {
            if (quad == null) return;

            // The size is in world metres: the parent's scale is undone, but the glow still shrinks
            // with the hosting item when that item is scaled down.
            float parent = transform.parent != null ? Mathf.Abs(transform.parent.lossyScale.x) : 1f;
            // The item's scale is clamped to 1, so it can only shrink the glow, never enlarge it.
            float chain = item != null ? Mathf.Clamp01(Mathf.Abs(item.lossyScale.x)) : 1f;
            float intended = metres * chain;

            // Prevents dividing by a zero or near-zero parent scale, and hides glows that are too
            // small to see.
            if (parent < 0.0001f || intended <= 0.0001f)
            {
                quad.enabled = false;
                return;
            }

            quad.enabled = true;
            // For example, 0.3 m under a parent of scale 0.5 gives a local scale of 0.6, which is
            // 0.3 m in the world.
            float scale = intended / parent;
            quad.transform.localScale = new Vector3(scale, scale, scale);
        }

        private void LateUpdate()
        {
            Apply();

            // Faces the camera. The item rolls and spins in the hand, so the rotation is read off the
            // camera rather than worked out from the item.
            Camera cam = Camera.main;
            if (cam != null)
                quad.transform.rotation = Quaternion.LookRotation(quad.transform.position - cam.transform.position, cam.transform.up);
        }
    }

    internal static class SoundLibrary
    {
        private const int SampleRate = 44100;

        private static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Embedded sounds are raw 16-bit mono PCM at 44.1 kHz with no header.
        /// </summary>
        internal static AudioClip Get(string file)
        {
            // Clips are cached by file name. A missing resource is not cached, so it is logged
            // again on every call.
            if (cache.TryGetValue(file, out AudioClip clip)) return clip;

            string resource = "TaldaRo.Assets." + file;
            using System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
            if (stream == null)
            {
                Plugin.Log.LogError($"Embedded sound '{resource}' is missing.");
                return null;
            }

            // The whole resource is read at once, which relies on the stream reporting its Length.
            byte[] bytes = new byte[stream.Length];
            int read = 0;
            while (read < bytes.Length)
            {
                int chunk = stream.Read(bytes, read, bytes.Length - read);
                // A short read stops the loop. Only the bytes actually read are converted, and an
                // odd last byte is dropped by the division by 2.
                if (chunk <= 0) break;
                read += chunk;
            }

            float[] samples = new float[read / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                // The samples are little-endian: low byte first, then high byte.
                short word = (short)(bytes[2 * i] | (bytes[2 * i + 1] << 8));
                // -32768 maps to -1, and 32767 maps to just under 1.
                samples[i] = word / 32768f;
            }

            clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(file), samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            // Keeps the cached clip from being unloaded as an unused asset while the cache still
            // holds it.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            cache[file] = clip;
            return clip;
        }
    }

    /// <summary>A marker shown on the floor where an armed staff's spell will land.</summary>
    internal abstract class FloorMarker : MonoBehaviour
    {
        internal abstract void Show(Vector3 point, Vector3 normal, float yaw);

        internal void Hide()
        {
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        protected void Appear()
        {
            if (!gameObject.activeSelf) gameObject.SetActive(true);
        }

        protected LineRenderer Line(string name, int points, float width, Color color)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(transform, false);
            LineRenderer line = host.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.loop = true;
            line.positionCount = points;
            line.widthMultiplier = width;
            line.alignment = LineAlignment.TransformZ;
            if (FireballFx.Glow != null) line.sharedMaterial = FireballFx.Glow;
            line.startColor = color;
            line.endColor = color;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }
    }

    /// <summary>
    /// Arms a staff when its holder looks up for the charge time, and finds the floor point the spell
    /// would land on. The holder reports its state; other clients read the latest fresh report.
    /// </summary>
    internal class StaffArming
    {
        private const float ReportMaxAge = 0.6f;
        internal const float ReportInterval = 0.1f;

        private readonly System.Func<FloorMarker> makeMarker;
        // Whether a wall counts as well as the floor (the Ember Staff's inferno burns off a wall).
        private readonly bool walls;
        private FloorMarker marker;
        private bool armed;
        private bool lookingUp;
        private bool valid;
        private bool charging;
        private float chargeStart;
        private float chargeSeconds = 1f;
        private Vector3 point;
        private Vector3 normal = Vector3.up;
        private float yaw;
        private float[] reported;
        private float reportedAt = -10f;
        private float nextReport;

        internal bool ChargeStarted { get; private set; }

        internal StaffArming(System.Func<FloorMarker> makeMarker, bool walls = false)
        {
            this.makeMarker = makeMarker;
            this.walls = walls;
        }

        private float LocalProgress
        {
            get
            {
                if (armed) return 1f;
                if (!charging) return 0f;
                return Mathf.Clamp01((Time.time - chargeStart) / chargeSeconds);
            }
        }

        internal float[] State()
        {
            // Report layout: [0] armed, [1] valid, [2..4] floor point, [5] yaw, [6] charge
            // progress. Receivers accept six or more entries, so index 6 is optional.
            // [7..9] is the surface normal, which NormalOf reads.
            return new float[] { armed ? 1f : 0f, valid ? 1f : 0f, point.x, point.y, point.z, yaw, LocalProgress,
                normal.x, normal.y, normal.z };
        }

        // The surface normal in a state; a report without one counts as the floor's up.
        internal static Vector3 NormalOf(float[] state) =>
            state != null && state.Length >= 10 ? new Vector3(state[7], state[8], state[9]) : Vector3.up;

        internal float Progress(bool heldByLocal, bool hasHolder)
        {
            if (heldByLocal) return LocalProgress;
            if (!hasHolder || !ReportFresh) return 0f;
            if (reported[0] > 0.5f) return 1f;
            return reported.Length < 7 ? 0f : Mathf.Clamp01(reported[6]);
        }

        /// <summary>
        /// A report stays usable for 0.6 s, which is six send intervals of 0.1 s.
        /// </summary>
        private bool ReportFresh => reported != null && reported.Length >= 6 && Time.time - reportedAt <= ReportMaxAge;

        internal bool Armed(bool heldByLocal, bool hasHolder)
        {
            if (heldByLocal) return armed;
            return hasHolder && ReportFresh && reported[0] > 0.5f;
        }

        internal float[] HostState(bool heldByLocal)
        {
            if (heldByLocal) return State();
            return ReportFresh ? reported : null;
        }

        internal void Receive(float[] state)
        {
            if (state == null || state.Length < 6) return;
            // The received array is kept as given, not copied.
            reported = state;
            reportedAt = Time.time;
        }

        internal void Disarm()
        {
            armed = false;
            charging = false;
            valid = false;
            if (marker != null) marker.Hide();
        }

        /// <summary>Returns true when the local holder should send its state now.</summary>
        internal bool Update(bool heldByLocal, float pitch, Transform view, PhysGrabObject self, PlayerAvatar holder,
            float lookUpAngle, float range, float chargeSeconds)
        {
            ChargeStarted = false;
            // A floor of 0.05 s keeps LocalProgress from dividing by zero.
            this.chargeSeconds = Mathf.Max(0.05f, chargeSeconds);

            // Non-holders clear their local state, so whoever picks up the staff next starts
            // unarmed and not charging.
            if (!heldByLocal)
            {
                armed = false;
                lookingUp = false;
                valid = false;
                charging = false;
                if (marker != null) marker.Hide();
                return false;
            }

            // Negative pitch means looking up. With lookUpAngle 60, a pitch of -60 or lower counts
            // as up.
            bool up = pitch <= -lookUpAngle;
            if (armed)
            {
                // Looking up again while armed cancels.
                if (up && !lookingUp) armed = false;
            }
            else if (up)
            {
                // A charge only begins on a fresh look up. This keeps the charge from restarting
                // right after arming or cancelling while the holder is still looking up.
                if (!charging && !lookingUp)
                {
                    charging = true;
                    chargeStart = Time.time;
                    ChargeStarted = true;
                }
                // The staff arms in the first frame where the full charge time has passed. Looking
                // away before then clears charging below.
                if (charging && Time.time - chargeStart >= this.chargeSeconds)
                {
                    armed = true;
                    charging = false;
                }
            }
            else
            {
                charging = false;
            }
            lookingUp = up;

            // The landing point only counts once armed and after looking back down. Without a
            // marker factory there is no floor test at all.
            valid = makeMarker == null
                ? armed && !up
                : armed && !up && FindFloor(view, self, holder, range, out point, out normal);

            if (view != null)
            {
                Vector3 forward = view.forward;
                // When looking almost straight up or down, the horizontal heading is undefined, so
                // the previous yaw is kept.
                if (new Vector2(forward.x, forward.z).sqrMagnitude > 0.0001f)
                    yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            }

            if (valid && makeMarker != null)
            {
                // The marker is created lazily, once, on the first valid frame.
                if (marker == null) marker = makeMarker();
                marker.Show(point, normal, yaw);
            }
            else if (marker != null)
            {
                marker.Hide();
            }

            // Reports are throttled to one per 0.1 s, and never sent in single player.
            if (!SemiFunc.IsMultiplayer() || Time.time < nextReport) return false;
            nextReport = Time.time + ReportInterval;
            return true;
        }

        private bool FindFloor(Transform view, PhysGrabObject self, PlayerAvatar holder, float range,
            out Vector3 point, out Vector3 normal)
        {
            point = default(Vector3);
            normal = Vector3.up;
            if (view == null) return false;

            // RaycastAll returns hits in no particular order, so the nearest accepted hit within
            // range is picked here.
            float nearest = range;
            RaycastHit best = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(view.position, view.forward, range,
                SemiFunc.LayerMaskGetVisionObstruct().value, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.distance >= nearest) continue;
                // Skips the staff itself and its holder, so the ray passes through them.
                if (self != null && hit.collider.GetComponentInParent<PhysGrabObject>() == self) continue;
                if (holder != null && hit.collider.GetComponentInParent<PlayerAvatar>() == holder) continue;
                nearest = hit.distance;
                best = hit;
                found = true;
            }

            // Only fairly flat ground counts (or a wall, when walls count, but never a ceiling), and
            // never a player or a lightning target.
            if (!found || best.normal.y < (walls ? -0.7f : 0.7f)) return false;
            if (best.collider.GetComponentInParent<PlayerAvatar>() != null || LightningTargets.Of(best.collider) != null)
                return false;

            point = best.point;
            normal = best.normal;
            return true;
        }

        internal void Destroy()
        {
            // Only the marker needs destroying; this object is not a component.
            if (marker != null) UnityEngine.Object.Destroy(marker.gameObject);
            marker = null;
        }
    }

    /// <summary>
    /// Glow, swirling motes and light around a staff while it charges, and a flash with sparks once it
    /// is armed. Colours come from a palette.
    /// </summary>
    internal class StaffAura : MonoBehaviour
    {
        private const float FlashSeconds = 0.4f;

        internal class Palette
        {
            public Color Glow, Hot, Cool;
            public float Gravity;
        }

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
            // The same 0.05 s floor as in StaffArming, so the sound timing never divides by zero.
            aura.chargeSeconds = Mathf.Max(0.05f, chargeSeconds);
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

            swirl = Particles("Swirl", ParticleSystemSimulationSpace.Local, 0.14f, 0f, 0f, 0.5f, 0.9f,
                0.012f, 0.028f, 200, Glow());
            var swirlModule = swirl.velocityOverLifetime;
            swirlModule.enabled = true;
            swirlModule.space = ParticleSystemSimulationSpace.Local;
            swirlModule.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            swirlModule.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            swirlModule.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            swirlModule.orbitalX = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            swirlModule.orbitalY = new ParticleSystem.MinMaxCurve(4f, 6f);
            swirlModule.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
            swirlModule.radial = new ParticleSystem.MinMaxCurve(-0.2f, -0.1f);

            motes = Particles("Motes", ParticleSystemSimulationSpace.World, 0.08f, 0.1f, 0.3f, 0.7f, 1.2f,
                0.04f, 0.09f, 60, SoftGlow.SharedMaterial ?? Glow());
            var motesMain = motes.main;
            motesMain.gravityModifier = -0.04f;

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
            // The new system is stopped and cleared before it is configured, and only started
            // again at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(minLife, maxLife);
            main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startColor = new ParticleSystem.MinMaxGradient(palette.Hot, palette.Glow);
            main.simulationSpace = space;
            main.maxParticles = max;

            var emission = ps.emission;
            // Nothing emits automatically. Rates are set each frame in LateUpdate, and bursts come
            // from Emit.
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = Mathf.Max(0.005f, radius);

            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(palette.Hot, 0f), new GradientColorKey(palette.Glow, FlashSeconds), new GradientColorKey(palette.Cool, 1f) },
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

            // The sound starts when the remaining charge time drops to soundLead. For example,
            // with chargeSeconds 1 and soundLead 0.3, it plays at progress 0.7.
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

            // The flash fires only on the frame the staff becomes armed.
            if (armed && !wasArmed) Flash();
            // The sound flag resets only once the charge has fallen back to 0, so the sound plays
            // at most once per charge.
            if (!armed && progress <= 0f) soundPlayed = false;
            wasArmed = armed;
        }

        /// <summary>Starts the flash and throws out sparks and puffs.</summary>
        private void Flash()
        {
            // Setting flashAge to 0 starts the flash animation that LateUpdate runs.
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

            // The aura is not parented to the staff, so it removes itself once the followed
            // transform is gone.
            if (follow == null)
            {
                Destroy(gameObject);
                return;
            }

            transform.position = follow.position;

            // Full once armed; while charging it grows with the square of the progress up to half.
            float target = wasArmed ? 1f : 0.5f * progress * progress;
            // The glow rises at 3 per second and falls at 4. A full charge that has not armed yet
            // reaches 0.5; arming jumps the target to 1.
            amount = Mathf.MoveTowards(amount, target, Time.deltaTime * (target > amount ? 3f : 4f));

            // The glow pulses ±15% with a period of about 0.9 s (2π / 7).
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
                // The flash fades quadratically. At t = 0.5 the alpha is 0.25.
                float fade = (1f - t) * (1f - t);

                // Grows while it fades, from white toward the palette's glow colour.
                flare.SetSize(Mathf.Lerp(0.25f, 1.3f, Mathf.Sqrt(t)));
                Color flash = Color.Lerp(Color.white, palette.Glow, t);
                flare.SetColor(new Color(flash.r, flash.g, flash.b, fade));
                // The flash is added on top of the intensity and range already set this frame, so
                // it does not build up across frames.
                glowLight.intensity += 12f * fade;
                glowLight.range += 4f * fade;

                if (t >= 1f)
                {
                    // -1 marks the flash as idle.
                    flashAge = -1f;
                    flare.SetSize(0f);
                }
            }
        }

        /// <summary>
        /// The aura starts with no flash running.
        /// </summary>
        private float flashAge = -1f;
    }
}
