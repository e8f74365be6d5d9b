// Stand-in for Unity's AnimationCurve, Keyframe, Gradient and its keys: holders of what the callers set. Nothing
// evaluates a curve or a gradient here (nothing is drawn), so only what is read back is kept: a curve's keys.
using System;

namespace UnityEngine;

public struct Keyframe
{
    private float m_Time;
    private float m_Value;

    // Unity's key also has in and out tangents, which only shape an evaluated curve.
    public Keyframe(float time, float value)
    {
        m_Time = time;
        m_Value = value;
    }

    public float time { get => m_Time; set => m_Time = value; }
    public float value { get => m_Value; set => m_Value = value; }
}

public class AnimationCurve
{
    private Keyframe[] m_Keys;

    // Keys are kept sorted by time, as Unity keeps them.
    public AnimationCurve(params Keyframe[] keys)
    {
        SetSorted(keys);
    }

    // A copy, so that changing the returned array does not change the curve (as in Unity).
    public Keyframe[] keys
    {
        get => (Keyframe[])m_Keys.Clone();
        set => SetSorted(value);
    }

    // In Unity the two differ only in their keys' tangents (flat ends, or the straight line's slope), which the
    // stand-in does not keep; both hold the two end keys (one when the times meet).
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        Ends(timeStart, valueStart, timeEnd, valueEnd);

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        Ends(timeStart, valueStart, timeEnd, valueEnd);

    private static AnimationCurve Ends(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        timeStart == timeEnd
            ? new AnimationCurve(new Keyframe(timeStart, valueStart))
            : new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

    private void SetSorted(Keyframe[] keys)
    {
        m_Keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
        // Stable by index so equal times keep the caller's order.
        int[] order = new int[m_Keys.Length];
        for (int i = 0; i < order.Length; i++)
        {
            order[i] = i;
        }
        Keyframe[] source = m_Keys;
        Array.Sort(order, (x, y) => source[x].time != source[y].time ? source[x].time.CompareTo(source[y].time) : x.CompareTo(y));
        Keyframe[] sorted = new Keyframe[source.Length];
        for (int i = 0; i < order.Length; i++)
        {
            sorted[i] = source[order[i]];
        }
        m_Keys = sorted;
    }
}

// The keys and the gradient only take what the callers give them: nothing reads a gradient back.
public struct GradientColorKey
{
    public GradientColorKey(Color col, float time)
    {
    }
}

public struct GradientAlphaKey
{
    public GradientAlphaKey(float alpha, float time)
    {
    }
}

public class Gradient
{
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
    }
}
