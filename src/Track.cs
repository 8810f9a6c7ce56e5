/*
 * Keyframed values sampled by time. Track.Evaluate finds the first key later than the time and
 * blends from the key before it through LerpValues. FloatKey blends linearly, and
 * MaterialFloatTrack supplies its keys from a serialized array.
 */
using System;
using UnityEngine;

[Serializable]
public abstract class Key<T>
{
    public float time;
    public T value;
    public abstract T LerpValues(T rhs, float t);
}

[Serializable]
public abstract class Track<T> where T : new()
{
    private int _cursor = 0;

    protected abstract int NumKeys();
    protected abstract Key<T> Key(int i);

    /// <summary>
    /// Keys must be in ascending time order. Before the first key its value holds, and after the
    /// last the last value holds; with no keys new T() is returned. For keys at 2 and 4, time 3
    /// gives localTime 0.5.
    /// </summary>
    public T Evaluate(float time)
    {
        if (NumKeys() == 0)
        {
            return new T();
        }
        
        if (Key(0).time > time)
        {
            return Key(0).value;
        }

        for (int i = 1; i < NumKeys(); ++i)
        {
            if (Key(i).time > time)
            {
                float localTime = Mathf.Clamp01((time - Key(i - 1).time) / (Key(i).time - Key(i - 1).time));
                return Key(i - 1).LerpValues(Key(i).value, localTime);
            }
        }

        return Key(NumKeys() - 1).value;
    }
}

// ----------------------------------------------------------------------------
// FLOAT KEY
// ----------------------------------------------------------------------------

[Serializable]
public class FloatKey : Key<float>
{
    public override float LerpValues(float rhs, float t)
    {
        return Mathf.Lerp(value, rhs, t);
    }
}

// ----------------------------------------------------------------------------
// MATERIAL FLOAT TRACK
// ----------------------------------------------------------------------------

[Serializable]
public class MaterialFloatTrack : Track<float>
{
    public Material mtl;
    public string property;
    public FloatKey[] keys;

    protected override int NumKeys()
    {
        return keys.Length;
    }

    protected override Key<float> Key(int i)
    {
        return keys[i];
    }
}
