using UnityEngine;
using UnityEngine.UI;

namespace TaldaRo
{
    // Fire the wizards take: a ring of flames closing in over the viewport.
    // A screen-space overlay canvas above the HUD, so the flames cover the whole view.
    internal class BurnScreen : MonoBehaviour
    {
        private const float FadeIn = 0.25f;   // seconds to close in over the screen
        private const float FadeOut = 0.6f;   // seconds to burn out
        /// <summary>Length of a hit's flare.</summary>
        private const float FlashSeconds = 0.35f;
        private static BurnScreen instance;
        private static Texture2D texture;

        private RawImage flamesA, flamesB;   // two layers of the same ring: one bright, one dimmer
        private bool on;
        private float level;
        private float flashAt = -10f;

        internal static void Set(bool burning)
        {
            // Putting out a screen that does not exist is a no-op, so a "not burning" call never
            // builds a canvas.
            if (!burning && instance == null) return;
            if (instance == null) instance = Create();
            instance.on = burning;
        }

        // A hit lights the screen up: a brief flare over the steady glow.
        internal static void Flash()
        {
            // Does nothing when no overlay exists, so a hit only flares an already burning screen.
            if (instance != null) instance.flashAt = Time.unscaledTime;
        }

        private static BurnScreen Create()
        {
            GameObject canvasObject = new GameObject("HWP Burning Screen");
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;   // over the whole game view
            canvas.sortingOrder = 31000;                         // above the HUD and overlays
            BurnScreen screen = canvasObject.AddComponent<BurnScreen>();
            screen.flamesA = Layer(canvasObject.transform, "Flames A", new Rect(0f, 0f, 1f, 1f));
            // A negative uv width mirrors the ring horizontally, so the ragged edges of the two
            // layers do not line up.
            screen.flamesB = Layer(canvasObject.transform, "Flames B", new Rect(1f, 0f, -1f, 1f));   // mirrored
            return screen;
        }

        private static RawImage Layer(Transform parent, string name, Rect uv)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RawImage image = go.AddComponent<RawImage>();
            image.texture = Texture();
            image.uvRect = uv;
            // The overlay must not catch clicks meant for the UI beneath it.
            image.raycastTarget = false;
            // Starts fully transparent; Update sets the real alpha on the first frame.
            image.color = new Color(1f, 1f, 1f, 0f);
            RectTransform rt = image.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return image;
        }

        // Transparent at the middle, flame-coloured at the edges, ragged along the
        // edge: built once, shared by both ring layers.
        private static Texture2D Texture()
        {
            // One texture for the whole game. It is shared by every overlay and outlives each one.
            if (texture != null) return texture;
            const int size = 256;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "HWP Burning Screen";
            texture = t;
            Color32[] pixels = new Color32[size * size];
            Color yellow = new Color(1f, 0.62f, 0.15f);
            Color red = new Color(0.85f, 0.12f, 0.02f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // 0 at the middle, 1 at the corners; `ragged` and the angle stir both,
                    // so the front creeps in more from some directions than others.
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    // Dividing by about √2 makes a corner 1 instead of 1.414.
                    float round = Mathf.Sqrt(dx * dx + dy * dy) / 1.4142f;
                    float square = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
                    // Blending 55% toward the square distance lets the sides reach the flames too,
                    // not just the corners. The middle of a side comes to about 0.45 × 0.707 +
                    // 0.55 × 1 ≈ 0.87, a corner to 1.
                    float radius = Mathf.Lerp(round, square, 0.55f);
                    float angle = Mathf.Atan2(dy, dx);
                    float ragged = Mathf.PerlinNoise(angle * 2.2f + 10f, radius * 3f) * 0.7f
                                 + Mathf.PerlinNoise(angle * 6f + 3f, radius * 7f) * 0.5f;
                    // With PerlinNoise near 0..1, ragged spans about 0..1.2, so the inner edge of
                    // the ring falls between radius 0.5 and 0.8.
                    float alpha = Mathf.Clamp01(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f + 0.25f * ragged, 1f, radius)) * 1.25f);
                    // Yellow up to radius 0.6, shading to full red at radius 1.
                    Color colour = Color.Lerp(yellow, red, Mathf.Clamp01((radius - 0.6f) / 0.4f));

                    pixels[y * size + x] = new Color32((byte)(colour.r * 255), (byte)(colour.g * 255), (byte)(colour.b * 255), (byte)(alpha * 255));
                }
            }
            texture.SetPixels32(pixels);
            // Passing true as the second argument frees the CPU copy, so the pixels cannot be read
            // or rewritten after this.
            texture.Apply(false, true);
            return texture;
        }

        private void Update()
        {
            float step = Time.unscaledDeltaTime;
            // Unscaled time keeps the fade running while the game's time scale is 0. Going from 0
            // to 1 takes FadeIn seconds, and falling back takes FadeOut seconds.
            level = on ? Mathf.MoveTowards(level, 1f, step / FadeIn) : Mathf.MoveTowards(level, 0f, step / FadeOut);
            if (!on && level <= 0f)
            {
                // Cleared before Destroy, which only takes effect at the end of the frame, so a
                // Set(true) in that frame builds a fresh overlay.
                instance = null;
                Destroy(gameObject);
                return;
            }

            // The layers flicker on slightly different timings, and a hit adds a
            // bright flare that dies away over a third of a second.
            float t = Time.unscaledTime;
            // flashAt starts at -10, so there is no flare until the first hit. At a hit the flare
            // is 1, and it reaches 0 after 0.35 s.
            float flare = Mathf.Clamp01(1f - (t - flashAt) / FlashSeconds);
            // A rests at 0.55–0.80 and rises to 1.15 at a fresh hit. B rests at 0.35–0.60 and
            // rises to 0.90. The alpha is clamped to 1 after scaling by level.
            float flickerA = 0.55f + 0.25f * Mathf.PerlinNoise(t * 5f, 0.3f) + 0.35f * flare;
            float flickerB = 0.35f + 0.25f * Mathf.PerlinNoise(t * 7f, 5.1f) + 0.3f * flare;
            flamesA.color = new Color(1f, 1f, 1f, Mathf.Clamp01(flickerA * level));
            flamesB.color = new Color(1f, 0.85f, 0.7f, Mathf.Clamp01(flickerB * level));
            // The scale wavers around 1, between about 0.97 and 1.02. A hit shrinks it by up to 2%
            // more.
            flamesA.rectTransform.localScale = Vector3.one * (1.02f - 0.03f * Mathf.PerlinNoise(t * 3f, 1.7f) - 0.02f * flare);
            flamesB.rectTransform.localScale = Vector3.one * (1.04f - 0.04f * Mathf.PerlinNoise(t * 4f, 8.2f));
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}
