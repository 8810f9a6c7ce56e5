/*
 * Base component for objects whose state is set from a time value.
 */
using UnityEngine;


public abstract class AnimatorBase : MonoBehaviour
{
    public abstract void Evaluate(float time);
}
