using UnityEngine;
using UnityEngine.UI;

namespace TaldaRo;

/// <summary>A full-screen overlay that darkens the view outside a clear central circle,
/// with a faint blue ring at the edge of the circle. One full-screen image, built on first
/// use and shown or hidden on demand.</summary>
internal static class FriendshipView
{
    internal static void Show()
    {
        if (root == null)
        {
            Build();
        }
        if (root != null)
        {
            root.SetActive(true);
        }
    }

    internal static void Hide()
    {
        if (root != null)
        {
            root.SetActive(false);
        }
    }

    private static GameObject root;

    private static void Build()
    {
        root = new GameObject("HWP Friendship Cannon View");
        // Built once and kept across scenes. Show and Hide only toggle it.
        Object.DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A low sorting order among overlay canvases.
        canvas.sortingOrder = 50;
        var go = new GameObject("Tunnel", typeof(RectTransform));
        go.transform.SetParent(root.transform, false);
        var raw = go.AddComponent<RawImage>();
        raw.texture = Tunnel();
        raw.raycastTarget = false;
        go.AddComponent<TunnelFit>();
        // Starts hidden; Show turns it on.
        root.SetActive(false);
    }

    private static Texture2D Tunnel()
    {
        const int res = 512;
        var tex = new Texture2D(res, res, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, name = "HWP Friendship Tunnel" };
        var ink = new Color(0.15f, 0.45f, 0.7f);
        for (int y = 0; y < res; y++)
        {
            for (int x = 0; x < res; x++)
            {
                // Pixel centres mapped to about -0.5..0.5, so r is distance from the texture
                // centre.
                var uv = new Vector2((x + 0.5f) / res - 0.5f, (y + 0.5f) / res - 0.5f);
                float r = uv.magnitude; // 0.5 at the middle of each edge
                // Clear inside, fading to black past the radius, with a thin blue ring
                // along the transition.
                float darkness = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.14f, 0.175f, r));
                // The ring peaks at r = 0.1575, the middle of the fade, and is zero beyond ±0.02
                // of it.
                float band = 1f - Mathf.Clamp01(Mathf.Abs(r - 0.14f - 0.0175f) / 0.02f);
                var edge = Color.Lerp(Color.black, ink, band * 0.6f);
                // Taking the larger alpha keeps the ring at up to half opacity where it overlaps
                // the clear centre.
                tex.SetPixel(x, y, new Color(edge.r, edge.g, edge.b, Mathf.Max(darkness, band * 0.5f)));
            }
        }
        tex.Apply();
        return tex;
    }

    /// <summary>Keeps the tunnel square across aspect-ratio changes, always centered.</summary>
    private class TunnelFit : MonoBehaviour
    {
        private RectTransform rt;

        private void LateUpdate()
        {
            if (rt == null)
            {
                rt = GetComponent<RectTransform>();
            }
            // Sizing the square to the longer screen side keeps the circle round. On 1920×1080 the
            // side is 1958.4 px, the clear radius about 274 px, and the overflow on the shorter
            // side is simply off screen.
            float side = Mathf.Max(Screen.width, Screen.height) * 1.02f; // slightly oversized
            rt.sizeDelta = new Vector2(side, side);
            rt.anchoredPosition = Vector2.zero;
        }
    }
}
