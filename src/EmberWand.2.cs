using UnityEngine;

namespace TaldaRo;

/// <summary>
/// The Emberwand: charge, then release to launch a fireball from the tip.
/// A fireball grows at the tip while charging.
/// </summary>
public class EmberWand : ChargedWand
{
    internal static readonly Color Red = new Color(1f, 0.04f, 0.02f);
    internal static readonly Color DarkRed = new Color(0.25f, 0.02f, 0.02f);

    protected override Color TipColor => Red;
    protected override Color TipDarkColor => DarkRed;
    protected override float ChargeSeconds => Settings.EmberChargeSeconds.Value;
    protected override string ChargeLines => Settings.EmberChargeLines.Value;
    protected override Vector3 TipLocalPosition => WandBuilder.TipPosition;

    private FireballFx growing;                     // fireball effect shown at the tip while charging

    protected override void ChargeBegin(float[] data)
    {
        // Passes false for the final argument, unlike the launched fireball.
        growing = FireballFx.Create("HWP Fireball (charging)", Tip.position, Tip.rotation, false);
        growing.Size = 0.04f;                       // tiny to start with
    }

    protected override void ChargeTick(float progress, float elapsed)
    {
        if (growing == null)
            return;
        growing.Size = Mathf.Lerp(0.04f, 1f, progress);     // grows to full size with the charge
        // Keeps the charging ball ahead of the tip by a distance that grows with its size.
        growing.transform.SetPositionAndRotation(Tip.position + Tip.forward * (0.1f * growing.Size * 0.9f), Tip.rotation);
    }

    protected override void ChargeEnd()
    {
        if (growing != null)
            Destroy(growing.gameObject);
        // Cleared even if already destroyed, so ChargeTick stops touching it.
        growing = null;
    }

    protected override void Launch()
    {
        // Fired along the wand tip, just in front of it.
        int id = NextId();
        // Same offset as a full-size charging ball (Size 1), so the shot starts where the charged
        // ball sat.
        var pos = Tip.position + Tip.forward * (0.1f * 0.9f);
        var fireball = Fireball.Spawn(this, id, pos, Tip.rotation, IsHost);
        if (fireball != null)
            Track(id, fireball.gameObject);
    }

    protected override void ImpactEffect(Vector3 position) => Fireball.Explode(position);
}
