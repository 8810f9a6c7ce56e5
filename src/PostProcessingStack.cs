using System;
using UnityEngine;

public class PostProcessingStack : MonoBehaviour
{
    [Serializable]
    public class Effect
    {
        public Material mtl;
    }

    /// <summary>
    /// The camera's effects in order: 0 glitch, kaleidoscope and fade, 1 chromatic aberration.
    /// </summary>
    public Effect[] stack;
}
