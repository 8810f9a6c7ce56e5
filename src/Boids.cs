/*
 * Simulates a flock inside a box centred on the object, whose half-size on each axis is the
 * transform's local scale, and draws the flock with GPU instancing. OnEnable seeds the random
 * generator, scatters the boids and files each one in a dictionary of grid cells. FixedUpdate
 * takes each boid out of its cell, steers it against boids in the 27 surrounding cells, moves it
 * and files it under its new cell, so the dictionary must stay in step with the positions.
 * LateUpdate turns the shared boid array into instance matrices every frame, with several drawn
 * copies per boid.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteAlways]
public class Boids : MonoBehaviour
{
    [SerializeField]
    private int count = 100;
    /// <summary>
    /// Number of drawn copies per simulated boid; the instance array holds count times this many
    /// matrices.
    /// </summary>
    [SerializeField]
    private int upscaleCount = 10;
    public float visionRadius = .5f;
    [SerializeField]
    private float align = .15f;
    [SerializeField]
    private float personalSpaceRadius = .2f;
    [SerializeField]
    private float avoidance = .5f;
    [SerializeField]
    private float gravitate = .15f;
    private Vector3 extents;
    private Vector3 offset;
    public float speed = 1;
    private class Boid
    {
        public Vector3 position;
        public Vector3 velocity;
        public float scale;
    }
    private Boid[] boids = new Boid[0];
    /// <summary>
    /// Grid index mapping a cell key from ASKey to the indices of the boids in that cell. A boid
    /// must be listed under the key of its current position, or neighbour searches miss it.
    /// </summary>
    private Dictionary<Vector3, List<int>> _accelerationStructure = new Dictionary<Vector3, List<int>>();
    /// <summary>
    /// Inverse cell width, set in OnEnable to 1/(2·visionRadius). A cell spans two vision radii, so
    /// every boid within vision lies in the boid's own cell or in an adjacent one.
    /// </summary>
    private float _asf = 1;
    [SerializeField]
    private int seed;
    private Vector3[] _randomOffsets;

    /// <summary>
    /// Turns l toward r by at most a radians. With a zero magnitude delta the length of l is kept,
    /// so steering never changes a boid's speed.
    /// </summary>
    Vector3 Align(Vector3 l, Vector3 r, float a)
    {
        return Vector3.RotateTowards(l, r, a, 0);
    }

    Vector3 RandomVec()
    {
        return new Vector3(
            Random.Range(-1f, 1f),
            Random.Range(-1f, 1f),
            Random.Range(-1f, 1f));
    }

    int _chunkId = 0;
    /// <summary>
    /// Each FixedUpdate steers only the boids whose index modulo chunkSize equals _chunkId.
    /// </summary>
    const int chunkSize = 4;

    /// <summary>
    /// Example: with visionRadius .5, _asf is 1, and position (0.7, -0.2, 1.6) falls in cell (1, 0,
    /// 2).
    /// </summary>
    Vector3 ASKey(Vector3 P)
    {
        return new Vector3(
            Mathf.Round(P.x * _asf),
            Mathf.Round(P.y * _asf),
            Mathf.Round(P.z * _asf));
    }

    Vector3[] _asOffsets;

    float _sqrPersonalSpaceRadius;
    float _sqrVisionRadius;
    [SerializeField]
    private bool castShadows = true;

    void OnEnable()
    {
        Random.InitState(seed);
        extents = transform.localScale;
        offset = Vector3.zero;
        boids = new Boid[count];
        _accelerationStructure.Clear();
        for (int i = 0; i < count; i++)
        {
            var boid = new Boid();
            boid.position = ExtensionMethods.Mul(RandomVec(), extents);
            boid.velocity = RandomVec().normalized;
            boid.scale = Random.Range(scale.x, scale.y);

            _asf = 1.0f / (visionRadius + visionRadius);

            ExtensionMethods.SetDefaultNew(_accelerationStructure, ASKey(boid.position)).Add(i);

            boids[i] = boid;
        }

        matrices = new Matrix4x4[count * upscaleCount];
        _randomOffsets = new Vector3[upscaleCount];
        for (int i = 0; i < upscaleCount; i++)
        {
            // These offsets are shared by all boids, so each drawn copy keeps the same place in
            // every boid's cluster.
            _randomOffsets[i] = 2f * Random.onUnitSphere;
        }

        _asOffsets = new Vector3[27];
        for (int z = 0; z < 3; z++)
        for (int y = 0; y < 3; y++)
        for (int x = 0; x < 3; x++)
        {
            // Fills the 27 offsets from (-1,-1,-1) to (1,1,1), including (0,0,0) for the boid's
            // own cell.
            _asOffsets[(z * 3 + y) * 3 + x] = new Vector3(x - 1, y - 1, z - 1);
        }

        // Squared radii let the neighbour loop compare squared distances without taking a square
        // root.
        _sqrPersonalSpaceRadius = personalSpaceRadius * personalSpaceRadius;
        _sqrVisionRadius = visionRadius * visionRadius;
    }

    void FixedUpdate()
    {
        // A count changed in the inspector reruns OnEnable, which reseeds and rebuilds the whole
        // flock.
        if (boids.Length != count)
        {
            OnEnable();
        }

        // Example: when _chunkId is 1, boids 1, 5, 9 and so on steer. Each boid steers every
        // fourth step and flies straight in between.
        _chunkId = (_chunkId + 1) % chunkSize;
        float delta = Time.fixedDeltaTime * speed;
        for (int j = 0; j < count; j++)
        {
            var boid = boids[j];
            Vector3 asKey = ASKey(boid.position);
            // The boid is taken out before the search so it does not count itself, and it is filed
            // again at the end of its iteration. Boids with lower indices are already filed under
            // their new cells.
            ExtensionMethods.SetDefaultNew(_accelerationStructure, asKey).Remove(j);

            if (j % chunkSize == _chunkId)
            {
                int boidCount = 0;
                Vector3 pos = Vector3.zero;
                Vector3 vel = Vector3.zero;
                foreach (var offset in _asOffsets)
                {
                    var k = asKey + offset;
                    var list = ExtensionMethods.SetDefaultNew(_accelerationStructure, k);
                    foreach (var b in list)
                    {
                        var otherBoid = boids[b];

                        Vector3 dif = boid.position - otherBoid.position;
                        float sqrDif = dif.sqrMagnitude;
                        // dif points from the neighbour to this boid, so this turns the velocity
                        // away by up to avoidance radians, once for each close neighbour.
                        if (sqrDif < _sqrPersonalSpaceRadius)
                        {
                            boid.velocity = Align(boid.velocity, dif, avoidance);
                        }

                        if (sqrDif < _sqrVisionRadius)
                        {
                            pos += otherBoid.position;
                            vel += otherBoid.velocity;
                            boidCount += 1;
                        }
                    }
                }

                if (boidCount > 0)
                {
                    // pos becomes the neighbours' centre and vel their mean heading. The boid then
                    // turns toward that heading by align and toward the centre by gravitate.
                    pos *= 1f / boidCount;
                    vel = vel.normalized;

                    boid.velocity = Align(boid.velocity, vel, align);
                    boid.velocity = Align(boid.velocity, pos - boid.position, gravitate);
                }
            }

            boid.position += boid.velocity * delta;

            // Walls are checked only on steering steps, so a boid can stay outside the box for up
            // to three steps before it is reflected.
            if (j % chunkSize == _chunkId)
            {
                if (Mathf.Abs(boid.position.x) > extents.x)
                {
                    // Reflecting off an axis normal flips the sign of that velocity component, and
                    // the position is clamped onto the wall on the side it crossed.
                    boid.velocity = Vector3.Reflect(boid.velocity, Vector3.right);
                    boid.position.x = Mathf.Sign(boid.position.x) * extents.x;
                }
                if (Mathf.Abs(boid.position.y) > extents.y)
                {
                    boid.velocity = Vector3.Reflect(boid.velocity, Vector3.up);
                    boid.position.y = Mathf.Sign(boid.position.y) * extents.y;
                }
                if (Mathf.Abs(boid.position.z) > extents.z)
                {
                    boid.velocity = Vector3.Reflect(boid.velocity, Vector3.forward);
                    boid.position.z = Mathf.Sign(boid.position.z) * extents.z;
                }
            }

            // Listed under the cell of its clamped position, where the next step looks for it.
            var newASKey = ASKey(boid.position);
            ExtensionMethods.SetDefaultNew(_accelerationStructure, newASKey).Add(j);
        }
    }

    [SerializeField]
    private Material mtl;
    [SerializeField]
    private Mesh mdl;
    private Matrix4x4[] matrices;

    void LateUpdate()
    {
        if (boids == null)
        {
            return;
        }
        for (int i = 0; i < boids.Length; i++)
        {
            var boid = boids[i];
            if (boid != null)
            {
                // Speed stays at the unit length set in OnEnable, so size is normally 0.1 before
                // the per-boid scale is applied.
                float size = boid.velocity.magnitude * 0.1f;
                var pos = boid.position + offset;
                // The basis is built from the velocity, so the mesh's local z axis points along
                // the direction of flight.
                Vector3 right = Vector3.Cross(Vector3.up, boid.velocity).normalized * size;
                Vector3 up = Vector3.Cross(boid.velocity, right).normalized * size;
                Vector3 forward = boid.velocity.normalized * size;

                Matrix4x4 matrix = Matrix4x4.zero;
                matrix.SetColumn(0, right * boid.scale);
                matrix.SetColumn(1, up * boid.scale);
                matrix.SetColumn(2, forward * boid.scale);
                for (int j = 0; j < upscaleCount; j++)
                {
                    matrix.SetColumn(3, pos + _randomOffsets[j] * boid.scale + transform.position);
                    // SetColumn widens the Vector3 with w 0, which zeroes m33, so m33 is set back
                    // to 1 after every column write to keep the matrix affine.
                    matrix.m33 = 1;
                    // The copies of boid i fill slots i*upscaleCount through
                    // i*upscaleCount+upscaleCount-1.
                    matrices[i * upscaleCount + j] = matrix;
                }
            }
        }
        Graphics.DrawMeshInstanced(mdl, 0, mtl, matrices, matrices.Length, null, castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off);
    }

    /// <summary>
    /// Range of the per-boid scale: x is the minimum and y the maximum passed to Random.Range.
    /// </summary>
    [SerializeField]
    private Vector2 scale = Vector2.one;
}
