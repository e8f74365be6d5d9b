// Stand-in for Unity's AnimationCurve, Keyframe, Gradient and its keys: value holders that evaluate
// the way Unity does (Hermite between curve keys, linear between gradient keys, ends held).
using System;

namespace UnityEngine;

public struct Keyframe
{
    private float m_Time;
    private float m_Value;
    private float m_InTangent;
    private float m_OutTangent;

    // Unity's two-argument key is flat (both tangents 0), so a curve of such keys eases in and out
    // of every key rather than running straight between them.
    public Keyframe(float time, float value) : this(time, value, 0f, 0f)
    {
    }

    public Keyframe(float time, float value, float inTangent, float outTangent)
    {
        m_Time = time;
        m_Value = value;
        m_InTangent = inTangent;
        m_OutTangent = outTangent;
    }

    public float time { get => m_Time; set => m_Time = value; }
    public float value { get => m_Value; set => m_Value = value; }
    public float inTangent { get => m_InTangent; set => m_InTangent = value; }
    public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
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

    // Flat ends, so the value glides in and out (Hermite with zero tangents is a smooth step).
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        if (timeStart == timeEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart));
        }
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
    }

    // Both tangents equal the slope, so Hermite gives a straight line.
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        if (timeStart == timeEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart));
        }
        float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
    }

    // Cubic Hermite between the two keys around time, using the left key's out-tangent and the right
    // key's in-tangent; outside the keys the end value is held (Unity's default clamp wrap mode).
    public float Evaluate(float time)
    {
        if (m_Keys.Length == 0)
        {
            return 0f;
        }
        if (time <= m_Keys[0].time)
        {
            return m_Keys[0].value;
        }
        Keyframe last = m_Keys[m_Keys.Length - 1];
        if (time >= last.time)
        {
            return last.value;
        }
        int i = 1;
        while (m_Keys[i].time < time)
        {
            i++;
        }
        Keyframe k0 = m_Keys[i - 1];
        Keyframe k1 = m_Keys[i];
        float dt = k1.time - k0.time;
        if (dt <= 0f)
        {
            return k1.value;
        }
        float t = (time - k0.time) / dt;
        float t2 = t * t;
        float t3 = t2 * t;
        float h00 = 2f * t3 - 3f * t2 + 1f;
        float h10 = t3 - 2f * t2 + t;
        float h01 = -2f * t3 + 3f * t2;
        float h11 = t3 - t2;
        return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
    }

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

public struct GradientColorKey
{
    public Color color;
    public float time;

    public GradientColorKey(Color col, float time)
    {
        color = col;
        this.time = time;
    }
}

public struct GradientAlphaKey
{
    public float alpha;
    public float time;

    public GradientAlphaKey(float alpha, float time)
    {
        this.alpha = alpha;
        this.time = time;
    }
}

public class Gradient
{
    private GradientColorKey[] m_ColorKeys;
    private GradientAlphaKey[] m_AlphaKeys;

    // A new gradient is opaque white throughout, as Unity's is.
    public Gradient()
    {
        m_ColorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        m_AlphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
    }

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        m_ColorKeys = SortColor(colorKeys);
        m_AlphaKeys = SortAlpha(alphaKeys);
    }

    // Colour and alpha are blended separately, each linearly between its own keys (Unity's default
    // blend mode), holding the end keys outside their range.
    public Color Evaluate(float time)
    {
        Color c = Color.white;
        if (m_ColorKeys.Length > 0)
        {
            int n = m_ColorKeys.Length;
            if (time <= m_ColorKeys[0].time)
            {
                c = m_ColorKeys[0].color;
            }
            else if (time >= m_ColorKeys[n - 1].time)
            {
                c = m_ColorKeys[n - 1].color;
            }
            else
            {
                int i = 1;
                while (m_ColorKeys[i].time < time)
                {
                    i++;
                }
                GradientColorKey k0 = m_ColorKeys[i - 1], k1 = m_ColorKeys[i];
                float span = k1.time - k0.time;
                c = span > 0f ? Color.Lerp(k0.color, k1.color, (time - k0.time) / span) : k1.color;
            }
        }
        float alpha = 1f;
        if (m_AlphaKeys.Length > 0)
        {
            int n = m_AlphaKeys.Length;
            if (time <= m_AlphaKeys[0].time)
            {
                alpha = m_AlphaKeys[0].alpha;
            }
            else if (time >= m_AlphaKeys[n - 1].time)
            {
                alpha = m_AlphaKeys[n - 1].alpha;
            }
            else
            {
                int i = 1;
                while (m_AlphaKeys[i].time < time)
                {
                    i++;
                }
                GradientAlphaKey k0 = m_AlphaKeys[i - 1], k1 = m_AlphaKeys[i];
                float span = k1.time - k0.time;
                alpha = span > 0f ? k0.alpha + (k1.alpha - k0.alpha) * ((time - k0.time) / span) : k1.alpha;
            }
        }
        c.a = alpha;
        return c;
    }

    private static GradientColorKey[] SortColor(GradientColorKey[] keys)
    {
        GradientColorKey[] copy = keys == null ? new GradientColorKey[0] : (GradientColorKey[])keys.Clone();
        Array.Sort(copy, (x, y) => x.time.CompareTo(y.time));
        return copy;
    }

    private static GradientAlphaKey[] SortAlpha(GradientAlphaKey[] keys)
    {
        GradientAlphaKey[] copy = keys == null ? new GradientAlphaKey[0] : (GradientAlphaKey[])keys.Clone();
        Array.Sort(copy, (x, y) => x.time.CompareTo(y.time));
        return copy;
    }
}
