using UnityEngine;

namespace TaldaRo;

// The lightning orb released by the staff: a glowing sphere that flies on, bounces off
// obstacles, turns gradually towards the nearest enemy in range and periodically strikes the
// nearest enemy. Every client runs its own copy; the authoritative one picks the strikes and
// sends its position and velocity, which the others ease towards.
internal class LightningOrb : MonoBehaviour
{
    // The orb's visual size, and the radius used for its sphere casts.
    private float size;
    /// <summary>
    /// A third of the visual size, kept between 0.1 and 0.5, so large orbs still fit through gaps.
    /// </summary>
    private float bounceRadius;

    // How often the position is synced and the homing target looked up, and the fade at the end.
    private const float SyncInterval = 0.25f;
    private const float FadeSeconds = 0.5f;

    // The staff which spawned this orb, and whether this copy is authoritative.
    private LightningStaff staff;
    private bool authority;

    private float speed;
    private float life;
    private float age;
    private float nextStrike;
    private float nextSync;

    // The next homing lookup and the current homing target.
    private float nextHomingLook;
    private Enemy homingTarget;

    // The part of the last correction still to be applied, and the built visuals.
    private Vector3 correction;
    private SoftGlow core;
    private SoftGlow halo;
    private Light glow;
    private ShockEffect arcs;

    internal int Id { get; private set; }
    internal Vector3 Velocity { get; private set; }

    /// <summary>
    /// -1 means not yet resolved; the layer mask is looked up once on first use and cached.
    /// </summary>
    private static int obstacleMask = -1;
    private static int ObstacleMask => obstacleMask == -1
        ? obstacleMask = LayerMask.GetMask(
            "Default", "PhysGrabObject", "PhysGrabObjectCart",
            "PhysGrabObjectHinge", "StaticGrabObject")
        : obstacleMask;

    internal static LightningOrb Spawn(
        LightningStaff staff, int id, Vector3 start, Vector3 direction,
        bool authority, Sound buzz)
    {
        GameObject go = new GameObject("HWP Lightning Orb " + id);
        go.transform.position = start;
        LightningOrb orb = go.AddComponent<LightningOrb>();
        orb.Setup(staff, id, direction, authority, buzz);
        return orb;
    }

    private void Setup(
        LightningStaff staff, int id, Vector3 direction,
        bool authority, Sound buzz)
    {
        this.staff = staff;
        Id = id;
        this.authority = authority;
        speed = Settings.LStaffOrbSpeed.Value;
        size = Mathf.Max(0.1f, Settings.LStaffOrbRadius.Value);
        bounceRadius = Mathf.Clamp(size / 3f, 0.1f, 0.5f);
        life = Settings.LStaffOrbSeconds.Value;
        // The first strike comes within a second even when the configured interval is longer.
        nextStrike = Mathf.Min(1f, Settings.LStaffOrbStrikeInterval.Value);
        // A zero direction falls back to world forward so the orb never has zero velocity.
        Velocity = (direction.sqrMagnitude > 0.000001f
            ? direction.normalized
            : Vector3.forward) * speed;

        halo = SoftGlow.Create(transform, Vector3.zero, "Orb Halo");
        core = SoftGlow.Create(transform, Vector3.zero, "Orb Core");

        glow = gameObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = LightningWand.Yellow;
        glow.range = Mathf.Max(4f, size * 8f);
        glow.intensity = 0f;

        // The shock outlives the flight by the fade time, so the arcs fade out together with the
        // glow.
        arcs = ShockEffect.Create(transform, Vector3.zero, Vector3.one * size * 0.85f,
            life + FadeSeconds, buzz, 1.5f);

        // Run once on spawn so the visuals are sized before the first rendered frame.
        LateUpdate();
    }

    // Takes the authoritative position and velocity: a small difference is eased out over
    // the next steps, a large one is snapped.
    internal void Correct(Vector3 position, Vector3 velocity)
    {
        correction = position - transform.position;
        // A gap over 3 units is snapped at once; smaller ones are eased out in FixedUpdate.
        if(correction.magnitude > 3f)
        {
            transform.position = position;
            correction = Vector3.zero;
        }

        Velocity = velocity;
    }

    private void FixedUpdate()
    {
        // After its flight time the orb stops moving and striking and only fades out.
        if(age >= life)
            return;

        float step = Time.fixedDeltaTime;
        Vector3 from = transform.position;
        Vector3 direction = Velocity.sqrMagnitude > 0.000001f
            ? Velocity.normalized
            : Vector3.forward;

        // The homing target is looked up at intervals; the orb turns towards it at a capped rate.
        if(age >= nextHomingLook)
        {
            // Homing looks happen every 0.25 seconds, reusing the sync interval.
            nextHomingLook = age + SyncInterval;
            float range = Settings.LStaffOrbHomingRange.Value;
            homingTarget = range > 0f
                ? LightningTargets.NearestFrom(from, range)
                : null;
        }

        if(homingTarget != null && !LightningTargets.Gone(homingTarget))
        {
            Vector3 towards = LightningTargets.Centre(homingTarget) - from;
            // Skipped within 0.1 units of the target, where the direction would swing wildly.
            if(towards.sqrMagnitude > 0.01f)
                direction = Vector3.RotateTowards(
                    direction, towards.normalized,
                    Settings.LStaffOrbHomingTurn.Value * Mathf.Deg2Rad * step, 0f)
                    .normalized;
        }

        float remaining = speed * step;
        // Up to three bounces per step; any distance left after the third is dropped for that
        // step.
        for(int bounce = 0; bounce < 3 && remaining > 1e-4f; bounce++)
        {
            RaycastHit hit;
            bool struck = Physics.SphereCast(
                from, bounceRadius, direction, out hit,
                remaining, ObstacleMask, QueryTriggerInteraction.Ignore);

            // Players and enemies are passed through; anything else is bounced off.
            if(struck &&
                hit.collider.GetComponentInParent<PlayerAvatar>() == null &&
                LightningTargets.Of(hit.collider) == null)
            {
                // Stops just short of the surface and nudges off along the normal so the next cast
                // does not start touching it.
                from += direction * Mathf.Max(0f, hit.distance - 0.005f) +
                    hit.normal * 0.01f;
                direction = Vector3.Reflect(direction, hit.normal).normalized;
                remaining -= hit.distance;
            }
            else
            {
                from += direction * remaining;
                remaining = 0f;
            }
        }

        // Whatever of the last correction is owed is applied gradually.
        if(correction.sqrMagnitude > 0.000001f)
        {
            // About 6 per second: at a 0.02 second step, 12% of the remaining correction is
            // applied each step.
            Vector3 take = correction * Mathf.Clamp01(step * 6f);
            from += take;
            correction -= take;
        }

        transform.position = from;
        // Speed is constant; only the direction changes through homing and bounces.
        Velocity = direction * speed;

        // Non-authoritative copies only move; syncs and strikes come from the authority.
        if(!authority)
            return;

        if(age >= nextSync)
        {
            nextSync = age + SyncInterval;
            if(staff != null)
                staff.HostOrbSync(this);
        }

        if(age >= nextStrike)
        {
            // Added to the schedule rather than to the current age, so strikes keep a steady
            // rhythm; never closer than 0.2 seconds.
            nextStrike += Mathf.Max(0.2f, Settings.LStaffOrbStrikeInterval.Value);

            Enemy picked = LightningTargets.NearestFrom(
                from, Settings.LStaffOrbStrikeRange.Value);
            if(picked != null && staff != null)
            {
                int perBolt = Mathf.Max(1, Settings.LightningChargesPerBolt.Value);
                int maxTargets = Mathf.Clamp(
                    Settings.LightningMaxTargets.Value, 1, perBolt);
                staff.HostOrbStrike(this, LightningTargets.ChainFrom(
                    picked, Settings.LightningChainRange.Value, maxTargets));
            }
        }
    }

    // The orb's glow grows in, flickers and pulses, and fades out at the end of its life.
    private void LateUpdate()
    {
        age += Time.deltaTime;
        // Removed from the staff before destroying, so later syncs or strikes for this id find
        // nothing.
        if(age >= life + FadeSeconds)
        {
            if(staff != null)
                staff.ForgetOrb(this);
            Destroy(gameObject);
            return;
        }

        // Grows in over 0.25 seconds and fades over the last 0.5; level is their product.
        float grow = Mathf.Clamp01(age / 0.25f),
            fade = Mathf.Clamp01((life + FadeSeconds - age) / FadeSeconds),
            level = grow * fade,
            flicker = Random.Range(0.85f, 1.15f);

        core.SetSize(size * 0.9f * level * flicker);
        core.SetColor(new Color(1f, 0.98f, 0.85f, 0.95f * level));
        halo.SetSize(size * 2.2f * level * (1f + 0.1f * Mathf.Sin(age * 9f)));
        halo.SetColor(new Color(
            LightningWand.Yellow.r, LightningWand.Yellow.g,
            LightningWand.Yellow.b, 0.55f * level));
        glow.intensity = 4f * level * flicker;
    }

    private void OnDestroy()
    {
        // The shock is its own object, so it is destroyed here as well to avoid outliving the orb.
        if(arcs != null)
            Destroy(arcs.gameObject);
    }
}
