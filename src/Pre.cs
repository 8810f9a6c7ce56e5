using UnityEngine;

[ExecuteAlways]
public class Pre : MonoBehaviour
{
    [SerializeField]
    private Shader shader;
    const int resolution = 1024;

    public static RenderTexture heightmap;

    /// <summary>
    /// Renders the heightmap shader once into the texture that Gen samples every frame.
    /// </summary>
    void Start()
    {
        var mtl = new Material(this.shader);
        heightmap = new RenderTexture(resolution, resolution, 0);
        Graphics.Blit(null, heightmap, mtl);
    }
}
