/*
 * Every third Update, starting with the first, jumps the local position to a random diagonal
 * offset of ±0.001 in x and z.
 */
using System;
using UnityEngine;

[ExecuteAlways]
public class LogoAnim : MonoBehaviour {

    int frame = 0;
    void Update() {
        if(frame == 0){

            var v = Vector3.zero;
            v.x = UnityEngine.Random.value < 0.5 ? -0.001f : 0.001f;
            v.z = UnityEngine.Random.value < 0.5 ? -0.001f : 0.001f;

            transform.localPosition = v;
        }
        frame = (frame + 1) % 3;
    }
}
