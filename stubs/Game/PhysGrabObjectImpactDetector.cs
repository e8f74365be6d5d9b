// Stand-in for the host game's PhysGrabObjectImpactDetector: what happens to a grab object when it is struck. A
// valuable loses value with each break; the object can also be destroyed outright.
using UnityEngine;

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    // The share of a valuable's original value each kind of break takes.
    private const float LightBreak = 0.1f;
    private const float MediumBreak = 0.25f;
    private const float HeavyBreak = 0.5f;

    private ValuableObject valuable;
    private PhysGrabObject physGrabObject;

    private void Awake()
    {
        valuable = GetComponentInParent<ValuableObject>();
        physGrabObject = GetComponentInParent<PhysGrabObject>();
    }

    // The breaks take value only when loseValue is set (a scrape that should not cost money passes false). A
    // valuable with no value left is destroyed.
    public void BreakLight(Vector3 contactPoint, bool loseValue) => Break(LightBreak, loseValue);

    public void BreakMedium(Vector3 contactPoint, bool loseValue) => Break(MediumBreak, loseValue);

    // minimumBreak, when above the heavy share, is the share taken instead.
    public void BreakHeavy(Vector3 contactPoint, bool loseValue, float minimumBreak) =>
        Break(Mathf.Max(HeavyBreak, minimumBreak), loseValue);

    // Removes the object from the game. effects asks for the break effect, which the stand-in does not draw; the
    // second flag (a silent removal) changes nothing either, since the removal is always silent here.
    public void DestroyObject(bool effects, bool silent)
    {
        if (physGrabObject != null)
            physGrabObject.DestroyPhysGrabObject();
        else
            Destroy(gameObject);
    }

    private void Break(float share, bool loseValue)
    {
        if (!loseValue || valuable == null || valuable.valueCurrent <= 0f)
            return;
        valuable.valueCurrent = Mathf.Max(0f, valuable.valueCurrent - valuable.valueOriginal * share);
        if (valuable.valueCurrent <= 0f)
            DestroyObject(true, false);
    }
}
