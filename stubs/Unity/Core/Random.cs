// Stand-in for Unity's Random: one shared generator, with Unity's inclusive/exclusive range rules.
using System;

namespace UnityEngine;

public static class Random
{
    private static System.Random rng = new System.Random(12345);

    /// <summary>A float in [0, 1], both ends included as in Unity.</summary>
    public static float value => (float)(rng.Next(0, 16777217) / 16777216.0);

    /// <summary>A float in [min, max], both ends included.</summary>
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    /// <summary>An int in [min, max): max is excluded; an empty range gives min.</summary>
    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);

    public static Vector3 onUnitSphere
    {
        get
        {
            // Uniform direction: uniform z and uniform angle round it.
            float z = Range(-1f, 1f);
            float a = Range(0f, 2f * Mathf.PI);
            float r = Mathf.Sqrt(Math.Max(0f, 1f - z * z));
            return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
        }
    }

    public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
}
