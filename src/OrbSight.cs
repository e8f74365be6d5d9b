/*
 * Builds a small sight (post, frame, hood, screen quad and a TextMeshPro label) under the parent
 * of a given tube transform, then changes what it displays. Create must run first, because it
 * stores the root, screen material and text that Show and ShowHead read. Show sets a size letter
 * and screen colour. ShowHead swaps in a miniature copy of a player's death-head model, which
 * CopyHeadModel builds by cloning the mesh hierarchy, stripping it to rendering components,
 * measuring its bounds and rescaling it. Cleanup destroys the head copy and the screen material
 * this class created.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaRo;

/// <summary>
/// A tiny gunsight on the cannon's ring. It shows a size letter for the sorted orb (S/M/L),
/// or in head mode a small copy of a player's head.
/// </summary>
internal class OrbSight
{
    /// <summary>
    /// Screen colour when nothing is shown, meaning a negative kind in Show or a null player in
    /// ShowHead.
    /// </summary>
    private static readonly Color Off = new Color(0.02f, 0.02f, 0.025f, 1f);

    /// <summary>
    /// Screen colour while Show displays a kind of 0 or above.
    /// </summary>
    private static readonly Color OnBack = new Color(0.16f, 0.01f, 0.09f, 1f);

    // Screen colour while a player's head is shown.
    private static readonly Color OnBackBlue = new Color(0.02f, 0.10f, 0.16f, 1f);

    /// <summary>
    /// Looked up by name through Harmony's AccessTools, which gives null if no such field exists;
    /// CopyHeadModel checks for that before reading it.
    /// </summary>
    private static readonly FieldInfo DeathHeadField =
        AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");

    /// <summary>Height of the sight above the tube, as a fraction of the tube's width.</summary>
    private const float SleeveRadius = 0.132f;

    /// <summary>How far back the sight sits (-Z).</summary>
    private const float BlenderY = 0.1f;

    private TextMeshPro text;

    private Material screenMat;
    private Transform root;
    /// <summary>
    /// Only decides which display Create sets up first.
    /// </summary>
    private bool headMode;
    /// <summary>
    /// Pivot returned by CopyHeadModel for headOf; it is destroyed when the player changes and in
    /// Cleanup.
    /// </summary>
    private GameObject head;
    /// <summary>
    /// Player whose head is currently copied, compared in ShowHead to avoid rebuilding the same
    /// head.
    /// </summary>
    private PlayerAvatar headOf;

    /// <summary>
    /// Adds the round sight above the tube. Everything is parented to the tube's parent, so
    /// it lives and goes with the weapon's model.
    /// </summary>
    internal static OrbSight Create(Transform tube, Material metal)
    {
        return Create(tube, metal, false);
    }

    internal static OrbSight Create(Transform tube, Material metal, bool headMode)
    {
        // No sight is built for a parentless tube, so callers must handle a null result.
        Transform parent = tube.parent;
        if (parent == null)
            return null;

        // For a tube scaled 0.5 across, the root sits at y = 0.5 × 0.132 = 0.066 and z = -0.1
        // relative to the parent.
        float across = Mathf.Abs(tube.localScale.x);
        OrbSight s = new OrbSight { headMode = headMode };
        int layer = tube.gameObject.layer;

        GameObject root = new GameObject("Orb Sight");
        root.layer = layer;
        root.transform.SetParent(parent, false);
        root.transform.localPosition = new Vector3(0f, across * SleeveRadius, -BlenderY);
        s.root = root.transform;

        // The post rises from the sleeve.
        Box(root.transform, "Sight Post",
            new Vector3(0f, 0.011f, 0f), new Vector3(0.012f, 0.022f, 0.012f),
            metal, layer);

        // A frame behind the screen.
        Box(root.transform, "Sight Frame",
            new Vector3(0f, 0.042f, 0f), new Vector3(0.054f, 0.040f, 0.008f),
            metal, layer);

        // A small hood over the top bar.
        Box(root.transform, "Sight Hood",
            new Vector3(0f, 0.064f, -0.006f), new Vector3(0.054f, 0.004f, 0.016f),
            metal, layer);

        // The screen, just in front of the frame.
        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "Sight Screen";
        // Destroy is deferred to the end of the frame, so the collider still exists briefly.
        UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
        quad.layer = layer;
        quad.transform.SetParent(root.transform, false);
        quad.transform.localPosition = new Vector3(0f, 0.042f, -0.0045f);
        quad.transform.localScale = new Vector3(0.046f, 0.032f, 1f);

        // If the shader isn't found, screenMat stays null, the quad keeps its default material,
        // and Show and ShowHead skip the colour change.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader != null)
        {
            // Each sight owns this material instance, and Cleanup destroys it.
            s.screenMat = new Material(shader) { name = "HWP Orb Sight Screen", color = Off };
            MeshRenderer mesh = quad.GetComponent<MeshRenderer>();
            mesh.sharedMaterial = s.screenMat;
            mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // The letter, a 3D text just in front of the screen, sized to fit.
        GameObject label = new GameObject("Sight Text", typeof(RectTransform));
        label.layer = layer;
        label.transform.SetParent(root.transform, false);
        label.transform.localPosition = new Vector3(0f, 0.042f, -0.005f);
        s.text = label.AddComponent<TextMeshPro>();
        // The box is smaller than the 0.046 × 0.032 screen to leave a margin, and autosizing
        // between 0.01 and 2 fits the glyph inside it.
        s.text.rectTransform.sizeDelta = new Vector2(0.040f, 0.028f);
        s.text.alignment = TextAlignmentOptions.Center;
        s.text.enableAutoSizing = true;
        s.text.fontSizeMin = 0.01f;
        s.text.fontSizeMax = 2f;
        s.text.fontStyle = FontStyles.Bold;
        s.text.textWrappingMode = TextWrappingModes.NoWrap;

        // Both modes start dark with "-": head mode through ShowHead(null), the size mode through
        // Show(-1).
        s.text.text = "-";
        if (headMode)
            s.ShowHead(null, false);
        else
            s.Show(-1);
        return s;
    }

    private static void Box(Transform parent, string name, Vector3 pos, Vector3 size,
        Material mat, int layer)
    {
        GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube);
        o.name = name;
        UnityEngine.Object.Destroy(o.GetComponent<Collider>());
        o.layer = layer;
        o.transform.SetParent(parent, false);
        o.transform.localPosition = pos;
        o.transform.localScale = size;
        if (mat != null)
            o.GetComponent<MeshRenderer>().sharedMaterial = mat;
    }

    /// <summary>Shows a size kind: 0..2 for S/M/L, -2 while copying, anything else as "-".</summary>
    internal void Show(int kind)
    {
        // Only non-negative kinds light the screen, so -2 shows "..." in grey on the dark
        // background.
        bool on = kind >= 0;
        if (screenMat != null)
            screenMat.color = on ? OnBack : Off;

        if (text == null)
            return;

        text.text = kind switch
        {
            0 => "S",
            1 => "M",
            2 => "L",
            -2 => "...",
            _ => "-",
        };
        text.color = on ? OrbTubes.LiquidPinkLight : new Color(0.35f, 0.30f, 0.33f, 1f);
    }

    // Shows a player's head instead of a size.
    internal void ShowHead(PlayerAvatar p, bool cooling)
    {
        if (screenMat != null)
            screenMat.color = p != null ? OnBackBlue : Off;

        if (text != null)
        {
            // With a player the text is emptied so the head copy in front of the screen is not
            // covered.
            text.text = p != null ? "" : (cooling ? "..." : "-");
            text.color = new Color(0.35f, 0.30f, 0.33f, 1f);
        }

        // Returns early when the same player already has a head copy, or when there was no player
        // and still is none. If an earlier copy failed, head is null and the same player is tried
        // again.
        if (p == headOf && (head != null || p == null))
            return;
        if (head != null)
            UnityEngine.Object.Destroy(head);
        head = null;
        headOf = p;
        // After clearing, a null player leaves the screen empty, and without a root there is
        // nothing to attach a copy to.
        if (p == null || root == null)
            return;
        try
        {
            // May be null when the player has no death-head mesh, leaving head null.
            head = CopyHead(p);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Friendship Cannon: copying " + p.name +
                                  "'s head for the screen failed: " + e.Message);
        }
    }

    // The player's own head, small and spinning, in front of the screen.
    private GameObject CopyHead(PlayerAvatar p)
    {
        // About 0.026 units across, centred on the screen at the same height and 0.016 toward -Z,
        // ahead of the screen at -0.0045.
        return CopyHeadModel(p, root, 0.026f, new Vector3(0f, 0.042f, -0.016f), true);
    }

    /// <summary>A copy of a player's head model, scaled to sizeAcross and optionally spinning.</summary>
    internal static GameObject CopyHeadModel(
        PlayerAvatar p, Transform parent, float sizeAcross, Vector3 localPosition, bool spin)
    {
        PlayerDeathHead dh = DeathHeadField != null
            ? DeathHeadField.GetValue(p) as PlayerDeathHead
            : null;
        // Prefers meshHeadParent and falls back to meshParent.
        GameObject src = dh != null
            ? (dh.meshHeadParent != null ? dh.meshHeadParent : dh.meshParent)
            : null;
        if (src == null)
            return null;

        GameObject holder = new GameObject("Head (building)");
        // The clone is made under an inactive holder, so its scripts do not wake or enable before
        // they are stripped.
        holder.SetActive(false);
        GameObject copy = UnityEngine.Object.Instantiate(src, holder.transform);

        // Strip everything but transforms, mesh filters and renderers.
        for (int pass = 0; pass < 3; pass++)
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
            {
                // The strip runs three passes because a component that another still requires may
                // not be removable until the other is gone. Each pass fetches the remaining
                // components again.
                if (c == null || c is Transform || c is MeshFilter || c is MeshRenderer ||
                    c is SkinnedMeshRenderer)
                    continue;
                try
                {
                    // DestroyImmediate removes components right away, so the next pass sees the
                    // result; errors are ignored and left for later passes.
                    UnityEngine.Object.DestroyImmediate(c);
                }
                catch
                {
                }
            }

        // Uses the parent's layer so the copy is drawn by the same cameras as the sight.
        int layer = parent.gameObject.layer;
        foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layer;
            // Objects whose names contain "leg" are switched off, which also keeps them out of the
            // bounds below.
            if (t.name.ToLowerInvariant().Contains("leg"))
                t.gameObject.SetActive(false);
        }

        Bounds b = default;
        bool any = false;
        // Bounds are gathered in the copy's own local space, so the later scale and offset apply
        // directly.
        Matrix4x4 toRoot = copy.transform.worldToLocalMatrix;
        foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
        {
            if (!r.gameObject.activeSelf)
                continue;
            // Counted renderers are forced on and cast no shadows.
            r.enabled = true;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Mesh mesh = r.GetComponent<MeshFilter>() != null
                ? r.GetComponent<MeshFilter>().sharedMesh
                : (r as SkinnedMeshRenderer)?.sharedMesh;
            if (mesh == null)
                continue;
            Matrix4x4 m = toRoot * r.transform.localToWorldMatrix;
            Bounds lb = mesh.bounds;
            // Loops over the eight box corners: bit 0 picks the x sign, bit 1 y and bit 2 z. For
            // example, i = 5 (binary 101) gives (+x, -y, +z).
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f,
                        (i & 4) == 0 ? -1f : 1f)));
                // The first corner seeds the box, so the default bounds at the origin are never
                // included.
                if (!any)
                {
                    b = new Bounds(c, Vector3.zero);
                    any = true;
                }
                else
                    b.Encapsulate(c);
            }
        }

        // A pivot holding a child that spins in place.
        GameObject pivot = new GameObject("Head Copy");
        pivot.layer = layer;
        pivot.transform.SetParent(parent, false);
        pivot.transform.localPosition = localPosition;
        GameObject spinner = new GameObject("Spin");
        spinner.layer = layer;
        spinner.transform.SetParent(pivot.transform, false);
        if (spin)
            spinner.AddComponent<SightSpin>();

        copy.transform.SetParent(spinner.transform, false);
        // Uses 0.30 when no mesh was measured.
        float longest = any ? Mathf.Max(b.size.x, b.size.y, b.size.z) : 0.30f;
        // For example, a longest side of 0.3 with sizeAcross 0.026 gives a scale of about 0.0867;
        // the 0.01 floor prevents dividing by zero.
        float scale = sizeAcross / Mathf.Max(0.01f, longest);
        copy.transform.localScale = Vector3.one * scale;
        copy.transform.localRotation = Quaternion.identity;
        // Shifting by -center × scale puts the middle of the box on the spinner's origin, so the
        // head turns in place.
        copy.transform.localPosition = any ? -b.center * scale : Vector3.zero;
        copy.SetActive(true);

        // The holder is empty by now because the copy has moved under the spinner.
        UnityEngine.Object.Destroy(holder);
        return pivot;
    }

    /// <summary>
    /// Frees only the head copy and the material; the sight's GameObjects stay under the tube's
    /// parent.
    /// </summary>
    internal void Cleanup()
    {
        if (head != null) UnityEngine.Object.Destroy(head);
        if (screenMat != null) UnityEngine.Object.Destroy(screenMat);
    }
}

// Slowly sways a head back and forth.
internal class SightSpin : MonoBehaviour
{
    private void Update()
    {
        // Yaw swings between 145 and 215 degrees, one full cycle taking about 2π / 0.8 ≈ 7.9
        // seconds.
        transform.localRotation = Quaternion.Euler(0f,
            180f + Mathf.Sin(Time.time * 0.8f) * 35f, 0f);
    }
}
