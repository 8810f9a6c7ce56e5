// A stand-in for the Unity engine: what only feeds the GPU keeps what it was given, so it can be
// read back, and draws nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();

        /// <summary>
        /// The same name always gives the same id.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id))
            {
                id = _ids.Count;
                _ids[name] = id;
            }
            return id;
        }
    }

    public class Material
    {
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public void SetFloat(string name, float value) => _properties[Shader.PropertyToID(name)] = value;
        public void SetVector(int id, Vector3 value) => _properties[id] = value;
        public void SetTexture(int id, Texture value) => _properties[id] = value;

        public float GetFloat(string name) => Get<float>(Shader.PropertyToID(name));
        public Vector3 GetVector(int id) => Get<Vector3>(id);
        public Texture GetTexture(int id) => Get<Texture>(id);

        private T Get<T>(int id) => _properties.TryGetValue(id, out object value) ? (T)value : default;
    }

    public class Texture
    {
    }

    public class RenderTexture : Texture
    {
        public int width { get; }
        public int height { get; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Mesh
    {
        private Vector3[] _vertices;

        public IndexFormat indexFormat = IndexFormat.UInt16;

        /// <summary>
        /// As in the engine, more vertices than 16-bit indices reach are refused with an error.
        /// </summary>
        public Vector3[] vertices
        {
            get { return _vertices; }
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65536)
                {
                    Debug.LogError("Mesh.vertices is too large for 16-bit indices");
                    return;
                }
                _vertices = value;
            }
        }
        public Color[] colors { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }

        /// <summary>
        /// Does nothing in this stub, as does RecalculateTangents, unlike Unity, which computes
        /// them from the triangles.
        /// </summary>
        public void RecalculateNormals()
        {
        }

        public void RecalculateTangents()
        {
        }
    }

    public enum MeshTopology
    {
        Quads
    }

    /// <summary>
    /// Each kind of call keeps what its last call was given.
    /// </summary>
    public static class Graphics
    {
        public record InstancedDraw(Mesh mesh, Material material, Matrix4x4[] matrices, int count, ShadowCastingMode castShadows);
        public record ProceduralDraw(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount, ShadowCastingMode castShadows);
        public record BlitCall(Texture source, RenderTexture dest, Material material);

        public static InstancedDraw lastInstanced { get; private set; }
        public static ProceduralDraw lastProcedural { get; private set; }
        public static BlitCall lastBlit { get; private set; }

        /// <summary>
        /// Only records the call, unlike Unity, which draws the instances; the matrices array is
        /// held by reference.
        /// </summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties, ShadowCastingMode castShadows)
        {
            lastInstanced = new InstancedDraw(mesh, material, matrices, count, castShadows);
        }

        public static void DrawProcedural(Material material, Bounds bounds, MeshTopology topology, int vertexCount, int instanceCount, Camera camera, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows)
        {
            lastProcedural = new ProceduralDraw(material, bounds, topology, vertexCount, instanceCount, castShadows);
        }

        /// <summary>
        /// Only records the call, unlike Unity, which runs the material's shader into dest, so a
        /// texture filled here holds no pixels.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material material)
        {
            lastBlit = new BlitCall(source, dest, material);
        }
    }

    public class MaterialPropertyBlock
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}
