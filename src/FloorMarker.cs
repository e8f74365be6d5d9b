/*
 * Base for a floor marker: a subclass places it through Show, while Hide and Appear switch the
 * object off and on only when its state differs, and Line makes the ring children it draws with.
 */
using UnityEngine;

namespace TaldaRo
{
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

        /// <summary>
        /// Points are left for the caller to set in the marker's local space, so a ring follows the
        /// marker; loop joins the last point to the first, and the shared glow material is applied
        /// only when it exists.
        /// </summary>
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
}
