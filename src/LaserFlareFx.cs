using UnityEngine;

namespace TaldaRo
{
    // The Ethereal Rapier fires a laser beam — this is the energy spent to produce it:
    // a bright white flash from the cell that draws out into the beam, a material-coloured
    // glow sheath, and a flat shock ring at the muzzle, with a brief light snap.
    internal class LaserFlareFx : MonoBehaviour
    {
        /// <summary>
        /// Seconds for the flash head to reach full length. Length is in local units along +Z.
        /// </summary>
        private const float Grow = 0.06f;
        private const float Life = 0.28f;
        private const float Length = 2.5f;

        private LineRenderer core, glow, ring;
        private Light lamp;
        private Color color, lightColor;
        private float t;

        /// <summary>
        /// c tints the glow and lamp, and l tints the core and ring. The final Tick draws t = 0
        /// before the first Update.
        /// </summary>
        internal void Setup(Color c, Color l)
        {
            color = c;
            lightColor = l;
            core = Line("Core", 2, false);
            glow = Line("Glow", 2, false);
            // Angles run 0..2π inclusive, so the last of the 33 points equals the first.
            ring = Line("Ring", 33, true);
            lamp = gameObject.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = c;
            lamp.range = 5f;
            lamp.intensity = 7f;
            lamp.shadows = LightShadows.None;
            Tick();
        }

        private LineRenderer Line(string name, int points, bool loop)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(transform, false);
            var lr = obj.AddComponent<LineRenderer>();
            // Local space keeps every line attached to the moving muzzle.
            lr.useWorldSpace = false;
            lr.positionCount = points;
            lr.loop = loop;
            lr.numCapVertices = 4;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            if (OrbFx.Unlit != null) lr.sharedMaterial = OrbFx.Unlit;
            return lr;
        }

        private void Update()
        {
            t += Time.deltaTime;
            Tick();
            if (t >= Life) Destroy(gameObject);
        }

        private void Tick()
        {
            float grow = Mathf.Clamp01(t / Grow);
            // Stays at 1 until Grow, then falls to 0 at Life. At t = 0.17 it is 0.5.
            float fade = 1f - Mathf.Clamp01((t - Grow) / (Life - Grow));

            // The flash: a white bead pulsing from the cell, drawing out into the beam.
            float headZ = Length * (1f - (1f - grow) * (1f - grow));
            // The tail chases the head to 1.5, so the visible beam shrinks from 2.5 to 1.0 long.
            float tailZ = Length * Mathf.Clamp01((t - Grow) / (Life - Grow)) * 0.6f;
            var hot = Color.Lerp(lightColor, Color.white, 0.6f);
            core.SetPosition(0, new Vector3(0f, 0f, tailZ));
            core.SetPosition(1, new Vector3(0f, 0f, headZ));
            // The small constant keeps a hairline width while alpha reaches 0.
            core.widthMultiplier = 0.05f * fade + 0.005f;
            core.startColor = new Color(hot.r, hot.g, hot.b, fade);
            core.endColor = new Color(lightColor.r, lightColor.g, lightColor.b, 0f);

            glow.SetPosition(0, new Vector3(0f, 0f, tailZ * 0.8f));
            glow.SetPosition(1, new Vector3(0f, 0f, headZ * 0.9f));
            glow.widthMultiplier = 0.22f * fade + 0.02f;
            glow.startColor = new Color(color.r, color.g, color.b, 0.55f * fade);
            glow.endColor = new Color(color.r, color.g, color.b, 0f);

            // Shock ring at the muzzle expanding around the beam.
            float ringR = Mathf.Lerp(0.08f, 0.55f, Mathf.Clamp01(t / Life));
            for (int i = 0; i < ring.positionCount; i++)
            {
                // Dividing by positionCount − 1 needs at least 2 points.
                float a = (float)i / (ring.positionCount - 1) * Mathf.PI * 2f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(a) * ringR,
                    Mathf.Sin(a) * ringR, 0.05f + ringR * 0.2f));
            }
            ring.widthMultiplier = 0.03f * fade;
            ring.startColor = new Color(lightColor.r, lightColor.g, lightColor.b, 0.8f * fade);
            ring.endColor = ring.startColor;

            if (lamp != null)
                lamp.intensity = 7f * fade;
        }
    }
}
