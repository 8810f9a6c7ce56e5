using System.Collections.Generic;
using UnityEngine;

public static class ExtensionMethods
{
    /// <summary>
    /// Component-wise product. Example: (1, -1, 0.5) times (5, 5, 2) is (5, -5, 1).
    /// </summary>
    public static Vector3 Mul(Vector3 a, Vector3 b)
    {
        return Vector3.Scale(a, b);
    }

    /// <summary>
    /// Returns the value under key, first storing a new one where there is none.
    /// </summary>
    public static TValue SetDefaultNew<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
    {
        if (!dictionary.TryGetValue(key, out TValue value))
        {
            value = new TValue();
            dictionary[key] = value;
        }

        return value;
    }

    /// <summary>
    /// The z of the 3-D cross product of a and b in the x-y plane, positive when b lies
    /// counter-clockwise of a.
    /// </summary>
    public static float Cross(Vector2 a, Vector2 b)
    {
        return a.x * b.y - a.y * b.x;
    }
}
