/*
 * Drives the main camera and two post-processing materials from keyframe children, timed by the
 * audio source's playback position. Start collects the children in order. Update treats them as
 * pairs, blending from the first key of a pair to the second over the second key's duration, then
 * jumps to the next pair. It quits the application when no full pair remains.
 */
using UnityEngine;

[ExecuteAlways]
public class CameraAnimator : MonoBehaviour
{
    AudioSource _audio;

    Keyframe[] _keys;
    int _cursor;
    float _timeOffset;

    Camera _camera;
    Transform _cameraTransform;
    Material _glitch_kaleido;
    Material _chromab;

    void Start()
    {
        _camera = Camera.main;
        _cameraTransform = _camera.transform;
        var stack = _camera.GetComponent<PostProcessingStack>().stack;
        _glitch_kaleido = stack[0].mtl;
        _chromab = stack[1].mtl; // Chromatic Aberration
        _audio = GetComponent<AudioSource>();
        int childCount = transform.childCount;
        _keys = new Keyframe[childCount];
        for (int i = 0; i < childCount; i++)
        {
            _keys[i] = transform.GetChild(i).GetComponent<Keyframe>();
        }
    }

    void Apply(Keyframe lhs, Keyframe rhs, float t)
    {
        // Converts elapsed segment time to a 0..1 blend factor using the end key's duration.
        t /= rhs.duration;
        // The float properties extrapolate when t leaves 0..1, while Vector3.Lerp and
        // Quaternion.Slerp clamp it.
        _camera.fieldOfView = (rhs.fov - lhs.fov) * t + lhs.fov;
        _glitch_kaleido.SetFloat("_Kaleido", (rhs.kaleidoSpeed - lhs.kaleidoSpeed) * t + lhs.kaleidoSpeed);
        _glitch_kaleido.SetFloat("_Glitch", (rhs.glitch - lhs.glitch) * t + lhs.glitch);
        _glitch_kaleido.SetFloat("_Fade", (rhs.fadeToBlack - lhs.fadeToBlack) * t + lhs.fadeToBlack);
        _chromab.SetFloat("_Chromab", (rhs.chromab - lhs.chromab) * t + lhs.chromab);
        _cameraTransform.localPosition = Vector3.Lerp(lhs.transform.localPosition, rhs.transform.localPosition, t);
        _cameraTransform.localRotation = Quaternion.Slerp(lhs.transform.localRotation, rhs.transform.localRotation, t);
    }

    void Update()
    {
        // Advances at most one pair per frame. Example: if key 1 lasts 4 and key 3 lasts 6, then
        // at audio time 5 the offset becomes 4 and keys 2 to 3 blend at t 1/6.
        if (_cursor + 1 < _keys.Length && _audio.time - _timeOffset > _keys[_cursor + 1].duration)
        {
            _timeOffset += _keys[_cursor + 1].duration;
            _cursor += 2;
        }

        // With an odd key count, the last key is never used.
        if (_cursor + 1 >= _keys.Length)
        {
            Application.Quit();
            return;
        }

        Apply(_keys[_cursor], _keys[_cursor + 1], _audio.time - _timeOffset);
    }
}
