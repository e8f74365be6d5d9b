using System.Collections.Generic;
using UnityEngine;

namespace TaldaRo;

/// <summary>
/// A translucent, gently pulsing sphere with a soft blue light that rides along with a
/// player. All bubbles pop together, and each removes itself after a safety timeout.
/// </summary>
internal class FriendBubble : MonoBehaviour
{
    /// <summary>
    /// Every live bubble, so PopAll can remove them all at once. Entries leave in OnDestroy,
    /// whether a bubble pops, times out or goes with its rider.
    /// </summary>
    private static readonly List<FriendBubble> all = new();

    internal static void Attach(Transform rider, float radius)
    {
        var bubble = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        bubble.name = "Friendship Bubble";
        Destroy(bubble.GetComponent<Collider>()); // purely visual
        bubble.transform.SetParent(rider, false);
        bubble.transform.localPosition = Vector3.zero;
        // The child scales with its rider's body, so compensate until the bubble is
        // exactly the diameter we promised on whatever the rider has grown into.
        var s = rider.lossyScale;
        // The sphere primitive is 1 unit across, so the scale is diameter over the rider's largest
        // axis. Radius 0.5 on a rider scaled 2 gives a local scale of 0.5. The 0.01 floor avoids
        // dividing by zero on a zero-scaled rider.
        float max = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
        bubble.transform.localScale = Vector3.one * (radius * 2f / max);
        var fb = bubble.AddComponent<FriendBubble>();
        fb.born = Time.time;
        var mr = bubble.GetComponent<MeshRenderer>();
        fb.mat = new Material(Shader.Find("Sprites/Default"))
            { color = new Color(0.45f, 0.82f, 1f, 0.28f) };
        mr.sharedMaterial = fb.mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // A soft light inside the bubble.
        fb.glow = bubble.AddComponent<Light>();
        fb.glow.type = LightType.Point;
        fb.glow.color = new Color(0.45f, 0.82f, 1f);
        fb.glow.range = 3f;
        fb.glow.intensity = 2f;
        fb.glow.shadows = LightShadows.None;
        all.Add(fb);
    }

    internal static void PopAll(Vector3 at)
    {
        // Iterates a copy, and skips entries whose objects are already destroyed.
        foreach (var fb in all.ToArray())
        {
            if (fb != null)
            {
                Destroy(fb.gameObject);
            }
        }
        all.Clear();
        // A burst where the bubbles pop.
        try
        {
            OrbFx.Burst(at, 0.8f);
        }
        catch
        {
            // The effect is cosmetic; the bubbles are already gone.
        }
    }

    private Material mat;
    private Light glow;
    private float born;

    private void Update()
    {
        if (mat != null)
        {
            // Alpha swings between 0.14 and 0.30, six times faster than one cycle per second.
            mat.color = new Color(0.45f, 0.82f, 1f,
                0.22f + 0.08f * Mathf.Sin((Time.time - born) * 12f));
        }

        // Keep a world-aligned orientation however the rider turns.
        transform.rotation = Quaternion.identity;

        // Safety net in case nothing pops the bubble.
        if (Time.time - born > Settings.FriendBubbleSeconds.Value + 2f)
        {
            // With a 5 second setting, an unpopped bubble lasts 7 seconds.
            Destroy(gameObject);
        }
    }

    private void OnDestroy()
    {
        all.Remove(this);
        if (mat != null)
        {
            // Each bubble owns its own material, so it is freed here.
            Destroy(mat);
        }
    }
}
