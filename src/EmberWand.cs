using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// The ember wand: hold the trigger to grow a red fireball at the tip, then
/// launch it; it explodes with fire where it lands.
/// </summary>
public class EmberWand : ChargedWand
{
    internal static readonly Color Red = new Color(1.0f, 0.04f, 0.02f);
    internal static readonly Color DarkRed = new Color(0.25f, 0.02f, 0.02f);

    FireballFx growing;
    Sound fireSound;
    protected override Color TipColor => Red;
    protected override Color TipDarkColor => DarkRed;
    protected override float ChargeSeconds => Settings.EmberChargeSeconds.Value;
    protected override string ChargeLines => Settings.EmberChargeLines.Value;
    protected override Vector3 TipLocalPosition => WandBuilder.TipPosition;

    protected override void Awake()
    {
        base.Awake();
        fireSound = MakeSound("inferno_burn.pcm", 0.4f);
    }

    protected override void ChargeBegin(float[] data)
    {
        // This ball is only a charging visual. ChargeEnd destroys it, and Launch spawns a separate
        // fireball.
        growing = FireballFx.Create("HWP Fireball (charging)", Tip.position, Tip.rotation, false);
        growing.Size = 0.04f;
    }

    protected override void ChargeTick(float progress, float elapsed)
    {
        if (growing == null) return;
        // Progress 0.5 gives a size of 0.52.
        growing.Size = Mathf.Lerp(0.04f, 1f, progress);
        growing.transform.SetPositionAndRotation(
            Tip.position + Tip.forward * FireballFx.FullRadius * growing.Size * 0.9f, Tip.rotation);
    }

    protected override void ChargeEnd()
    {
        if (growing != null) Destroy(growing.gameObject);
        // Clearing the reference makes ChargeTick stop moving a destroyed ball.
        growing = null;
    }

    protected override void Launch()
    {
        int id = NextId();
        // Spawn just past the tip along its axis so the fireball doesn't
        // start inside the gem mesh.
        Vector3 spawn = Tip.position + Tip.forward * 0.09f;
        Fireball fireball = Fireball.Spawn(this, id, spawn, Tip.rotation, IsHost);
        // Only a fireball that actually spawned is tracked under its id.
        if (fireball != null) Track(id, fireball.gameObject);
    }

    protected override void ImpactEffect(Vector3 position)
    {
        Fireball.Explode(position, fireSound);
    }
}
