/*
 * Draws a procedural grid of quads each frame with a material built from the chosen shader in
 * Start. LateUpdate moves the bounds to the local position plus the parent's local position, if
 * any. It then passes that centre, the world scale and Pre.heightmap to the shader and draws 64 ×
 * 64 × 4 vertices as quads.
 */
using UnityEngine;
using UnityEngine.Rendering;

[ExecuteAlways]
public class Gen : MonoBehaviour
{
    [SerializeField]
    private Shader shader;
    [SerializeField]
    private bool castShadows = true;
    private Material mtl;
    const int divisions = 64;

    private static readonly int position = Shader.PropertyToID("_Position");
    private static readonly int scale = Shader.PropertyToID("_Scale");
    private static readonly int heightmap = Shader.PropertyToID("_Heightmap");

    Transform _transform;
    Transform _parentTransform;
    Vector3 _offset;
    Vector3 _boundsSize;
    Bounds _bounds;

    void Start()
    {
        this.mtl = new Material(this.shader);
        _transform = this.transform;
        _parentTransform = _transform.parent;
        _offset = Vector3.zero;
        // Sized 640 times the world scale at Start; only the centre changes later.
        _bounds = new Bounds(_transform.localPosition + _offset, _transform.lossyScale * 640);
    }

    void LateUpdate()
    {
        if(_parentTransform != null)
        {
            _offset = _parentTransform.localPosition;
        }
        _bounds.center = _transform.localPosition + _offset;
        this.mtl.SetVector(position, _bounds.center);
        this.mtl.SetVector(scale, _transform.lossyScale);
        this.mtl.SetTexture(heightmap, Pre.heightmap);
        Graphics.DrawProcedural(this.mtl, _bounds, MeshTopology.Quads, divisions * divisions * 4, 1, null, null, castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off, true);
    }
}
