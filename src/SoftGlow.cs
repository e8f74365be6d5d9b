/*
 * Makes camera-facing glow sprites. They share one lazily built white radial-falloff texture and
 * material, and each instance tints its own quad with a MaterialPropertyBlock and keeps a size in
 * world metres. Create is the only place that sets the quad and block, so SetColor needs an
 * instance built through it. Every LateUpdate re-applies the size against the current parent and
 * item scale, then turns the quad toward the main camera.
 */
using UnityEngine;

namespace TaldaRo
{
    internal class SoftGlow : MonoBehaviour
    {
        /// <summary>
        /// Built once by the Material getter and kept across scene loads with DontDestroyOnLoad, so
        /// every glow shares the same texture and material.
        /// </summary>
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
                // Only a built material is cached; when Shader.Find fails the getter returns null,
                // and Create then leaves the quad's default material in place.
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
                        // Pixel centres are mapped to -1..1; for example x = 0 gives 0.5 / 64 * 2
                        // - 1 ≈ -0.984.
                        float ux = (x + 0.5f) / size * 2f - 1f;
                        float uy = (y + 0.5f) / size * 2f - 1f;
                        // Distance from the centre, clamped so the corners outside the circle get
                        // u = 1 and so alpha 0.
                        float u = Mathf.Clamp01(Mathf.Sqrt(ux * ux + uy * uy));
                        // Cubic halo falloff: at u = 0.5 it is 0.125.
                        float v = Mathf.Pow(1f - u, 3f);
                        // The core only exists inside u < 0.2; at u = 0.1 it is 0.5² = 0.25.
                        float core = Mathf.Pow(Mathf.Clamp01(1f - u / 0.2f), 2f);
                        // At the centre alpha is 0.85 + 0.25, clamped to 1; at u = 0.5 it is about
                        // 0.106.
                        pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(v * 0.85f + core * 0.25f));
                    }
                }
                texture.SetPixels(pixels);
                // Uploads without mips and drops the CPU-side copy, so the pixels cannot be read
                // or changed afterwards.
                texture.Apply(false, true);
                DontDestroyOnLoad(texture);

                Shader shader = Shader.Find("Sprites/Default");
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
            // DestroyImmediate removes the collider at once rather than at the end of the frame,
            // so the quad never blocks physics or raycasts.
            DestroyImmediate(child.GetComponent<Collider>());
            child.transform.SetParent(host.transform, false);
            glow.quad = child.GetComponent<MeshRenderer>();
            if (Material != null) glow.quad.sharedMaterial = Material;
            glow.quad.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glow.quad.receiveShadows = false;
            // The per-instance block lets each glow take its own colour while the material stays
            // shared.
            glow.block = new MaterialPropertyBlock();

            // The nearest PhysGrabObject above the parent is kept so that Apply can shrink the
            // glow with that item.
            PhysGrabObject owner = parent != null ? parent.GetComponentInParent<PhysGrabObject>() : null;
            if (owner != null) glow.item = owner.transform;

            // A size of 0 disables the quad, so a new glow stays hidden until it is given a size.
            glow.SetSize(0f);
            return glow;
        }

        internal void SetColor(Color c)
        {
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
            float parentScale = transform.parent != null ? Mathf.Abs(transform.parent.lossyScale.x) : 1f;
            // The item's scale is clamped to at most 1, so an enlarged item never enlarges the
            // glow. With metres 0.3, parent scale 2 and item scale 0.5, intended is 0.15 and the
            // local scale is 0.075.
            float itemScale = item != null ? Mathf.Clamp01(Mathf.Abs(item.lossyScale.x)) : 1f;
            float intended = metres * itemScale;

            // Also avoids dividing by a near-zero parent scale.
            if (parentScale < 0.0001f || intended <= 0.0001f)
            {
                quad.enabled = false;
                return;
            }

            quad.enabled = true;
            float scale = intended / parentScale;
            quad.transform.localScale = new Vector3(scale, scale, scale);
        }

        private void LateUpdate()
        {
            Apply();

            // Faces the camera. The item rolls and spins in the hand, so the rotation is read off the
            // camera rather than worked out from the item.
            Camera cam = Camera.main;
            // The forward axis points from the camera to the quad, which turns the quad's visible
            // face toward the camera.
            if (cam != null)
                quad.transform.rotation = Quaternion.LookRotation(quad.transform.position - cam.transform.position, cam.transform.up);
        }
    }
}
