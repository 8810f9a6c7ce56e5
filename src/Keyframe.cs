/*
 * Plain component holding one keyframe's settings, with duration defaulting to eight.
 */
using UnityEngine;

public class Keyframe : MonoBehaviour
{
    public float fadeToBlack;
    public float glitch;
    public float kaleidoSpeed;
    public float chromab;
    public Transform sunOrientation;
    public float fov = 60;
    //Auto
    public float duration = 8;
}
