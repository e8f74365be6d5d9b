/*
 * Runs the Evolution Crystal's effect on a wand. Begin creates a standalone effect object at the
 * crystal, marks the wand as busy and picks a curved beam path. Build creates the beam lines, orb,
 * halo, light and three particle systems. Update then plays a timeline on the elapsed time t: the
 * beam grows along a quadratic Bezier curve and fades, the orb rises around the wand, grows,
 * flashes, holds, dissolves in a burst, and finally the object destroys itself. On the host,
 * FixedUpdate floats the wand upward until the swap, and Update calls Swap once, which replaces
 * the wand with the evolved item and may start SetPrice. The static busy set is shared by every
 * instance, so Busy can refuse a wand that is already evolving.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo
{
    /// <summary>
    /// The Evolution Crystal's effect: a beam runs from the crystal to the
    /// wand, a glowing orb rises around the wand and grows, and the host then
    /// replaces the wand with the item it evolves into. In the shop the new
    /// item takes a share of the wand's price.
    /// </summary>
    internal class EvolutionFx : MonoBehaviour
    {
        /// <summary>
        /// Time for the beam to reach the wand. The orb's rise and the host's lift both start at
        /// this moment.
        /// </summary>
        private const float BeamSeconds = 0.45f;
        /// <summary>
        /// Moment of the flash. Orb growth fills the 0.35 s before it, and the host swaps 0.05 s
        /// after it.
        /// </summary>
        private const float SwapAt = 1.9f;
        /// <summary>
        /// After SwapAt the orb holds full size for HoldSeconds, then dissolves over FadeSeconds,
        /// from 2.45 s to 3.35 s.
        /// </summary>
        private const float HoldSeconds = 0.55f;
        private const float FadeSeconds = 0.9f;
        private const float WandOrb = 0.75f;
        private const float StaffOrb = 1.8f;
        /// <summary>
        /// Distance along the new item's forward axis from its pivot to its middle. It is used to
        /// place that middle on the orb centre.
        /// </summary>
        private const float StaffMiddle = 0.24f;
        /// <summary>
        /// Seconds of zero gravity given to the newly spawned item.
        /// </summary>
        private const float HangSeconds = 1.3f;

        /// <summary>
        /// Shared by all instances: Begin adds the wand and OnDestroy removes it.
        /// </summary>
        private static readonly HashSet<GameObject> busy = new HashSet<GameObject>();
        /// <summary>
        /// Reused each frame for the beam's points, so no new list is allocated per frame.
        /// </summary>
        private readonly List<Vector3> points = new List<Vector3>();

        private GameObject wand;
        private string wandItemName;
        private Vector3 origin;
        /// <summary>
        /// Control point of the quadratic Bezier curve from origin to centre.
        /// </summary>
        private Vector3 control;
        private Vector3 centre;
        /// <summary>
        /// Chosen once, on the first lifting step.
        /// </summary>
        private Vector3 liftTarget;
        /// <summary>
        /// Seconds since the effect began. Every phase of the timeline is keyed on this value.
        /// </summary>
        private float t;
        private bool host;
        private bool lifting;
        /// <summary>
        /// Also set when the wand disappears before the swap, which stops both lifting and
        /// swapping.
        /// </summary>
        private bool swapped;
        private bool burst;
        private bool riseStarted;
        private bool flashed;
        private Sound rise;
        private Sound flash;
        private LineRenderer beamCore;
        private LineRenderer beamGlow;
        private SoftGlow beamHead;
        private SoftGlow halo;
        private MeshRenderer orb;
        private Material orbMaterial;
        private Light orbLight;
        private ParticleSystem inward;
        private ParticleSystem outward;
        private ParticleSystem shards;

        /// <summary>
        /// A null wand counts as not busy.
        /// </summary>
        internal static bool Busy(GameObject wand) =>
            wand != null && busy.Contains(wand);

        /// <summary>
        /// Expects a live wand, because its components and centre are read at once.
        /// </summary>
        internal static void Begin(Vector3 origin, GameObject wand, Sound rise, Sound flash)
        {
            var fx = new GameObject("HWP Evolution") { transform = { position = origin } }
                .AddComponent<EvolutionFx>();
            fx.origin = origin;
            fx.wand = wand;
            fx.rise = rise;
            fx.flash = flash;
            fx.host = SemiFunc.IsMasterClientOrSingleplayer();
            var attributes = wand.GetComponent<ItemAttributes>();
            // Captured up front because the final log line in Swap still uses it after the wand
            // has been destroyed.
            fx.wandItemName = attributes != null && attributes.item != null
                ? attributes.item.name
                : null;
            busy.Add(wand);

            fx.centre = EvolutionCrystal.Centre(wand);
            // The control point is the midpoint raised by 0.6 and shifted sideways by up to 0.4.
            // For origin (0,0,0) and centre (2,0,0) the side is (0,0,1), giving (1, 0.6, r).
            var middle = (origin + fx.centre) * 0.5f;
            var side = Vector3.Cross(fx.centre - origin, Vector3.up);
            // If the path is nearly vertical, the cross product with up is near zero, so
            // Vector3.right is used as the side instead.
            side = side.sqrMagnitude > 0.0001f ? side.normalized : Vector3.right;
            fx.control = middle + Vector3.up * 0.6f
                + side * UnityEngine.Random.Range(-0.4f, 0.4f);
            fx.Build();
        }

        private void Build()
        {
            // A wide translucent glow line under a thin opaque core line. Both follow the same
            // points.
            beamGlow = LightningLook.Line(
                transform, "Beam Glow", 0.09f, new Color(1f, 1f, 1f, 0.35f));
            beamCore = LightningLook.Line(transform, "Beam Core", 0.03f, Color.white);

            beamHead = SoftGlow.Create(transform, Vector3.zero, "Beam Head");
            beamHead.SetSize(0.35f);
            beamHead.SetColor(new Color(1f, 1f, 1f, 0.9f));

            var orbObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removed so the orb has no physical presence while the wand sits inside it.
            DestroyImmediate(orbObject.GetComponent<Collider>());
            orbObject.name = "Orb";
            orbObject.transform.SetParent(transform, false);
            orb = orbObject.GetComponent<MeshRenderer>();
            var shader = Shader.Find("Sprites/Default");
            // Without the shader the sphere keeps its default material, and Update's alpha fade is
            // skipped because orbMaterial stays null.
            if (shader != null)
            {
                orbMaterial = new Material(shader) { name = "HWP Evolution Orb" };
                orb.sharedMaterial = orbMaterial;
            }
            orb.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            orb.receiveShadows = false;
            // Kept hidden until Update gives it a size.
            orb.enabled = false;

            halo = SoftGlow.Create(transform, Vector3.zero, "Orb Halo");
            orbLight = gameObject.AddComponent<Light>();
            orbLight.type = LightType.Point;
            orbLight.color = EvolutionCrystal.White;
            // The light starts dark; Update raises its intensity from the rise onward.
            orbLight.intensity = 0f;
            orbLight.range = 4f;

            // Negative speed, together with a sphere shell of radius 1.1 and zero thickness, makes
            // particles spawn on the shell and fly inward. The rate stays 0 until the rise starts.
            inward = Particles("Gather", 0.7f, 0.9f, -1.6f, -1.1f, 0.015f, 0.04f, 0f);
            var shape = inward.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1.1f;
            shape.radiusThickness = 0f;
            var emission = inward.emission;
            emission.rateOverTime = 0f;
            inward.Play();

            // Its rate stays 0, so it only shows the single Emit(90) at the start of the dissolve.
            outward = Particles("Burst", 0.6f, 1.2f, 2f, 5f, 0.02f, 0.06f, 0.2f);
            shape = outward.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;

            // One burst of 40 shards at the crystal at the very start. Gravity 1 makes them fall.
            shards = Particles("Crystal Shards", 0.4f, 0.8f, 1f, 3.5f, 0.012f, 0.035f, 1f);
            shape = shards.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f;
            shards.transform.position = origin;
            shards.Emit(40);

            // Runs one step at once so the beam and positions are set before the first frame. This
            // also advances t by one frame's delta.
            Update();
        }

        /// <summary>
        /// Creates a child particle system that is stopped, cleared and set to zero emission, so
        /// callers decide when it emits. World simulation space keeps emitted particles in place
        /// when the effect object moves. Alpha fades in to full by 15% of each particle's life and
        /// back out to 0 at its end.
        /// </summary>
        private ParticleSystem Particles(
            string name,
            float lifeMin,
            float lifeMax,
            float speedMin,
            float speedMax,
            float sizeMin,
            float sizeMax,
            float gravity)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = new ParticleSystem.MinMaxGradient(
                Color.white, new Color(0.8f, 0.9f, 1f, 1f));
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0f, 1f)
                });
            colour.color = gradient;
            var particleRenderer = go.GetComponent<ParticleSystemRenderer>();
            if (SoftGlow.SharedMaterial != null)
            {
                particleRenderer.sharedMaterial = SoftGlow.SharedMaterial;
            }
            particleRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }

        /// <summary>
        /// Quadratic Bezier by nested lerps. u=0 gives a, u=1 gives c, and u=0.5 gives 0.25a + 0.5b
        /// + 0.25c.
        /// </summary>
        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float u) =>
            Vector3.Lerp(Vector3.Lerp(a, b, u), Vector3.Lerp(b, c, u), u);

        private void Update()
        {
            t += Time.deltaTime;
            // The orb follows the wand every frame. If the wand is gone before the swap, the swap
            // is treated as done and the orb stays at its last centre.
            if (wand != null)
            {
                centre = EvolutionCrystal.Centre(wand);
            }
            else if (!swapped)
            {
                swapped = true;
            }

            // Full brightness until 0.45 s, then a linear fade to 0 at 0.80 s. For example, t =
            // 0.625 gives 0.5.
            var beamBrightness = t < BeamSeconds
                ? 1f
                : Mathf.Clamp01(1f - (t - BeamSeconds) / 0.35f);
            var beaming = beamBrightness > 0f;
            beamCore.enabled = beamGlow.enabled = beaming;
            // The beam head is shown only for the first 0.55 s.
            beamHead.gameObject.SetActive(t < 0.55f);
            if (beaming)
            {
                var reach = Mathf.Clamp01(t / BeamSeconds);
                // Ease-out of the beam's growth. Halfway through the time (0.5) the beam already
                // covers 0.75 of the curve.
                reach = 1f - (1f - reach) * (1f - reach);
                // The point count scales with reach: at least 2, and 25 at full reach.
                var count = Mathf.Max(2, Mathf.CeilToInt(24f * reach) + 1);
                points.Clear();
                for (var i = 0; i < count; i++)
                {
                    // u runs from 0 to reach, so the beam ends partway along the curve until reach
                    // is 1 and it touches the wand centre.
                    var u = reach * i / (count - 1);
                    var point = Bezier(origin, control, centre, u);
                    // Only interior points are jittered, so both ends stay fixed.
                    if (i > 0 && i < count - 1)
                    {
                        point += UnityEngine.Random.insideUnitSphere * 0.01f;
                    }
                    points.Add(point);
                }
                LightningLook.Apply(beamCore, points);
                LightningLook.Apply(beamGlow, points);
                beamCore.startColor = beamCore.endColor =
                    new Color(1f, 1f, 1f, beamBrightness);
                beamGlow.startColor = beamGlow.endColor =
                    new Color(1f, 1f, 1f, 0.35f * beamBrightness);
                beamHead.transform.position = points[points.Count - 1];
            }

            var risen = t - BeamSeconds;
            if (risen >= 0f)
            {
                // One-time start of the rise: the rise sound plays and the inward particles begin
                // gathering.
                if (!riseStarted)
                {
                    riseStarted = true;
                    EvolutionCrystal.Play(rise, centre);
                    var gathered = inward.emission;
                    gathered.rateOverTime = 70f;
                }

                var orbAlpha = 0.92f;
                // rise01 eases from 0 to 1 between 0.45 s and 0.95 s. grow01 eases from 0 to 1
                // between 1.55 s and 1.9 s.
                var rise01 = Mathf.SmoothStep(
                    0f, 1f, Mathf.Clamp01(risen / 0.5f));
                var grow01 = Mathf.SmoothStep(
                    0f, 1f, Mathf.Clamp01((t - (SwapAt - 0.35f)) / 0.35f));
                // dissolve01 runs linearly from 0 at 2.45 s to 1 at 3.35 s.
                var dissolve01 = Mathf.Clamp01((t - SwapAt - HoldSeconds) / FadeSeconds);
                var bobbing = 0.04f * Mathf.Sin(t * 14f);

                // The orb rises to 0.75 and then grows to 1.8. At t = 1.725, grow01 is 0.5, giving
                // about 1.275 before the ±4% bob. The light goes from 3 to 10 the same way.
                var diameter = Mathf.Lerp(WandOrb * rise01, StaffOrb, grow01) * (1f + bobbing);
                var light = Mathf.Lerp(3f * rise01, 10f, grow01);
                // During the dissolve the diameter shrinks from 1.8 to 0.4 without bobbing, while
                // alpha and light fade to 0.
                if (dissolve01 > 0f)
                {
                    // One-time burst: gathering stops and 90 particles fly outward from the
                    // centre.
                    if (!burst)
                    {
                        burst = true;
                        var gathered = inward.emission;
                        gathered.rateOverTime = 0f;
                        outward.transform.position = centre;
                        outward.Emit(90);
                    }
                    diameter = Mathf.Lerp(StaffOrb, 0.4f, dissolve01);
                    orbAlpha *= 1f - dissolve01;
                    light *= 1f - dissolve01;
                }

                // Runs on every client, not only the host, so each client hears the flash once.
                if (t >= SwapAt && !flashed)
                {
                    flashed = true;
                    EvolutionCrystal.Play(flash, centre);
                }

                var position = centre;
                transform.position = position;
                inward.transform.position = position;
                // Hidden while too small or too faint, for example at the very start of the rise
                // when the diameter is 0.
                orb.enabled = diameter > 0.01f && orbAlpha > 0.01f;
                orb.transform.position = position;
                orb.transform.localScale = Vector3.one * diameter;
                if (orbMaterial != null)
                {
                    orbMaterial.color = new Color(1f, 1f, 1f, orbAlpha);
                }
                halo.transform.position = position;
                halo.SetSize(diameter * 2.6f);
                halo.SetColor(new Color(1f, 1f, 1f, 0.95f * (1f - dissolve01)));
                orbLight.intensity = light;
                // The light's range grows with the orb but never drops below 3.
                orbLight.range = Mathf.Max(3f, diameter * 4f);

                // The dissolve ends at 3.35 s, so the 4.55 s bound is the one that decides.
                // Destroying the root also removes every child, particles included.
                if (dissolve01 >= 1f && t > 4.55f)
                {
                    Destroy(gameObject);
                    return;
                }
            }

            // Only the host swaps, and only once, 0.05 s after the flash. Swap sets swapped before
            // anything that can fail.
            if (host && !swapped && wand != null && t >= SwapAt + 0.05f)
            {
                Swap();
            }
        }

        private void FixedUpdate()
        {
            // Only the host floats the wand, from the end of the beam until the swap.
            if (!host || swapped || wand == null || t < BeamSeconds)
            {
                return;
            }
            var body = wand.GetComponent<Rigidbody>();
            var grab = wand.GetComponent<PhysGrabObject>();
            if (body == null || grab == null)
            {
                return;
            }
            // The lift target is up to 1 m above the centre of mass. A Default-layer ceiling
            // within 2 m shortens it to the ceiling distance minus 0.95, clamped to 0.2–1. A
            // ceiling at 1.5 m gives 0.55.
            if (!lifting)
            {
                lifting = true;
                var bodyCentre = body.worldCenterOfMass;
                var lift = 1f;
                if (Physics.Raycast(
                        bodyCentre,
                        Vector3.up,
                        out var ceiling,
                        2f,
                        LayerMask.GetMask("Default"),
                        QueryTriggerInteraction.Ignore))
                {
                    lift = Mathf.Clamp(ceiling.distance - 0.95f, 0.2f, 1f);
                }
                liftTarget = bodyCentre + Vector3.up * lift;
            }
            // Renewed every physics step, so these overrides run out shortly after the lift stops.
            grab.OverrideZeroGravity(0.3f);
            grab.OverrideGrabDisable(0.5f);
            // Velocity is 3 times the remaining gap, capped at 2.5. A 0.5 m gap gives 1.5 m/s, so
            // the wand slows as it arrives. The spin eases 10% per step toward 2.5 about the
            // vertical axis.
            body.linearVelocity = Vector3.ClampMagnitude(
                (liftTarget - body.worldCenterOfMass) * 3f, 2.5f);
            body.angularVelocity =
                Vector3.Lerp(body.angularVelocity, Vector3.up * 2.5f, 0.1f);
        }

        private void Swap()
        {
            // Set first, so an early return below still prevents a second attempt.
            swapped = true;
            var position = EvolutionCrystal.Centre(wand);
            centre = position;

            Item staffItem = null;
            // Two lookups: the evolution table gives the new item's name, then the stats
            // dictionary gives the Item. If either lookup fails, the wand is left in place while
            // the visuals continue.
            if (wandItemName != null
                && EvolutionCrystal.Evolutions.TryGetValue(wandItemName, out var staffItemName)
                && StatsManager.instance != null)
            {
                StatsManager.instance.itemDictionary.TryGetValue(staffItemName, out staffItem);
            }
            if (staffItem == null || staffItem.prefab == null)
            {
                Plugin.Log.LogError(
                    $"Evolution Crystal: no staff found for '{wandItemName}'.");
                return;
            }

            var shop = SemiFunc.RunIsShop();
            var attributes = wand.GetComponent<ItemAttributes>();

            // Stays 0 outside the shop or when the price field is missing, and then no price is
            // set.
            var oldPrice = 0;
            try
            {
                // In the shop, the wand's price is read and the wand is dropped from the shopping
                // list. Elsewhere, the wand's instance is removed from the run's stats and the new
                // item is recorded as purchased. A failure here is logged and the swap goes on.
                if (shop)
                {
                    if (EvolutionCrystal.ValueField != null)
                    {
                        oldPrice = (int)EvolutionCrystal.ValueField.GetValue(attributes);
                    }
                    if (ShopManager.instance != null)
                    {
                        ShopManager.instance.ShoppingListItemRemove(attributes);
                    }
                }
                else
                {
                    var instanceName = EvolutionCrystal.InstanceNameField != null
                        ? EvolutionCrystal.InstanceNameField.GetValue(attributes) as string
                        : null;
                    if (!string.IsNullOrEmpty(instanceName))
                    {
                        StatsManager.instance.ItemRemove(instanceName);
                    }
                    StatsManager.instance.ItemPurchase(staffItem.name);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    $"Evolution Crystal: updating the items failed: {exception}");
            }

            var flat = Vector3.ProjectOnPlane(wand.transform.forward, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f)
            {
                flat = Vector3.forward;
            }
            // The new item's forward axis points straight up, and its up axis follows the wand's
            // horizontal facing. World forward is used when the wand points vertically.
            var rotation = Quaternion.LookRotation(Vector3.up, flat.normalized);
            // rotation's forward is world up, so the spawn point is StaffMiddle (0.24 m) below the
            // centre, which puts the item's middle in the orb.
            var spawnPoint = position - rotation * new Vector3(0f, 0f, StaffMiddle);

            var grab = wand.GetComponent<PhysGrabObject>();
            if (grab != null)
            {
                grab.DestroyPhysGrabObject();
            }
            else
            {
                Destroy(wand);
            }

            GameObject staff = null;
            try
            {
                // In multiplayer the item is a Photon room object, owned by the room rather than a
                // player. In single player the prefab is instantiated directly.
                staff = SemiFunc.IsMultiplayer()
                    ? PhotonNetwork.InstantiateRoomObject(
                        staffItem.prefab.ResourcePath, spawnPoint, rotation, 0)
                    : UnityEngine.Object.Instantiate(staffItem.prefab.Prefab, spawnPoint, rotation);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError(
                    $"Evolution Crystal: spawning the {staffItem.itemName}"
                    + $" failed: {exception}");
            }
            // The wand has already been destroyed by this point, so a failed spawn leaves neither
            // item.
            if (staff == null)
            {
                return;
            }

            // The new item hangs weightless for HangSeconds, cannot be grabbed for 0.6 s and
            // starts at rest.
            var newGrab = staff.GetComponent<PhysGrabObject>();
            if (newGrab != null)
            {
                newGrab.OverrideZeroGravity(HangSeconds);
                newGrab.OverrideGrabDisable(0.6f);
            }
            var staffBody = staff.GetComponent<Rigidbody>();
            if (staffBody != null)
            {
                staffBody.linearVelocity = Vector3.zero;
                staffBody.angularVelocity = Vector3.zero;
            }

            Plugin.Log.LogInfo(
                $"Evolution Crystal: {wandItemName} became {staffItem.name}"
                + (shop ? $" (shop, price {oldPrice} x {Settings.CrystalStaffPriceVsWand.Value})" : "")
                + ".");

            // The new price is the wand's price times the setting, rounded, with a minimum of 1.
            // For example, 40 × 1.5 gives 60. The coroutine runs on this effect, which lives until
            // at least 4.55 s.
            if (shop && oldPrice > 0)
            {
                StartCoroutine(SetPrice(
                    staff,
                    Mathf.Max(1, Mathf.RoundToInt(
                        oldPrice * Settings.CrystalStaffPriceVsWand.Value))));
            }
        }

        /// <summary>
        /// Waits 0.3 s, then writes the price locally and, in multiplayer, sends it to all clients
        /// through the item's PhotonView. Stops quietly if the item or its attributes are gone.
        /// </summary>
        private IEnumerator SetPrice(GameObject staff, int price)
        {
            yield return new WaitForSeconds(0.3f);
            if (staff == null)
            {
                yield break;
            }
            var attributes = staff.GetComponent<ItemAttributes>();
            if (attributes == null)
            {
                yield break;
            }
            try
            {
                if (EvolutionCrystal.ValueField != null)
                {
                    EvolutionCrystal.ValueField.SetValue(attributes, price);
                }
                var photonView = staff.GetComponent<PhotonView>();
                if (SemiFunc.IsMultiplayer() && photonView != null)
                {
                    photonView.RPC("GetValueRPC", RpcTarget.All, price);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    $"Evolution Crystal: setting the staff's price failed: {exception}");
            }
        }

        private void OnDestroy()
        {
            // Removes this wand along with any already-destroyed entries, then frees the material
            // that Build created at runtime.
            busy.RemoveWhere(w => w == null || w == wand);
            if (orbMaterial != null)
            {
                Destroy(orbMaterial);
            }
        }
    }
}
