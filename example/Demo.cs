/*
 * Builds a scene in code and plays it without the Unity runtime. Each part is created under a
 * GameObject, its behaviours are recorded through Add, and their private fields are filled by
 * reflection with Set. Main adds the parts, then Enable sends OnEnable and then Start to every
 * recorded behaviour. Frame is called until Application.quitRequested is set; each call advances a
 * fixed clock, catches FixedUpdate up in fixedDeltaTime steps and sends Update and LateUpdate. At
 * the end, Main counts the boids inside the flock's scale and reads back the last draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Does Unity's part for the demo and no more: builds the scene, sets the scripts' serialized
/// fields as Unity's loader does, and runs the frame loop until the demo asks to quit. Art
/// (meshes, materials, shaders) is blank placeholders.
/// </summary>
public class Demo
{
    /// <summary>
    /// Each Frame adds exactly this much time, however long the frame takes to run, so 360 frames
    /// come to about 6 s.
    /// </summary>
    const float frameTime = 1f / 60;
    /// <summary>
    /// Instance members, public or not, so Set and Get reach private serialized fields and Send
    /// finds private methods such as a private Update. Static members, and private members declared
    /// only on a base class, are not found.
    /// </summary>
    const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Holds only behaviours added through Add, in the order they were added, and Send reaches only
    /// these. The Camera, AudioSource and MeshFilter components get no messages.
    /// </summary>
    readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
    public AudioSource music;
    public float time;
    float _fixedTime;

    public static void Main()
    {
        var demo = new Demo();
        var camera = demo.AddCamera();
        demo.AddCameraRig();
        var boids = demo.AddFlock();
        var city = demo.AddCity(false);
        demo.AddTerrain();
        var logo = demo.AddLogo(camera.transform);
        // Called once every part is added: a behaviour added after this gets no OnEnable or Start.
        demo.Enable();

        // Has to come after Enable, because AddCity leaves the MeshFilter's sharedMesh null.
        var mesh = city.GetComponent<MeshFilter>().sharedMesh;
        Console.WriteLine($"city: {mesh.vertices.Length} vertices, {mesh.triangles.Length / 3} triangles");
        Console.WriteLine($"terrain: heightmap {Pre.heightmap.width}x{Pre.heightmap.height} rendered once");

        int frames = 0;
        // The loop's only exit is a call to Application.Quit. In the tests, the camera rig makes
        // that call at about 6 s.
        while (!Application.quitRequested)
        {
            demo.Frame();
            // The second condition also prints the last frame. For example, a quit during frame
            // 361 prints at 360 and again at 361.
            if (++frames % 30 == 0 || Application.quitRequested)
            {
                var effects = camera.GetComponent<PostProcessingStack>().stack;
                Console.WriteLine($"t {demo.time:F2}s: camera fov {camera.fieldOfView:F1} at {camera.transform.localPosition}"
                    + $", kaleido {effects[0].mtl.GetFloat("_Kaleido"):F2}, glitch {effects[0].mtl.GetFloat("_Glitch"):F2}"
                    + $", fade {effects[0].mtl.GetFloat("_Fade"):F2}, chromab {effects[1].mtl.GetFloat("_Chromab"):F2}"
                    + $"; logo at {logo.transform.localPosition.x:F3}, {logo.transform.localPosition.z:F3}");
            }
        }

        var extents = boids.transform.localScale;
        var positions = BoidPositions(boids);
        // localScale acts as half-extents. With AddFlock's scale of 5, a boid counts as inside
        // when each coordinate lies in -5..5.
        int inside = positions.Count(p => Mathf.Abs(p.x) <= extents.x && Mathf.Abs(p.y) <= extents.y && Mathf.Abs(p.z) <= extents.z);
        Console.WriteLine($"flock: {inside} boids inside the bounds {extents}, {positions.Length - inside} outside"
            + $", {Graphics.lastInstanced.count} instances drawn");
        var terrain = Graphics.lastProcedural;
        Console.WriteLine($"terrain: {terrain.vertexCount} vertices as {terrain.topology} around {terrain.bounds.center}");
        Console.WriteLine($"quit after {frames} frames, at {demo.time:F2}s");
    }

    /// <summary>
    /// Sets a field, private ones too, as Unity's loader sets serialized fields from the scene.
    /// </summary>
    public static void Set(object target, string field, object value)
    {
        // A wrong field name gives a null FieldInfo, so the call throws NullReferenceException
        // instead of doing nothing.
        target.GetType().GetField(field, members).SetValue(target, value);
    }

    public static object Get(object target, string field)
    {
        return target.GetType().GetField(field, members).GetValue(target);
    }

    public static Vector3[] BoidPositions(Boids boids)
    {
        return ((Array)Get(boids, "boids")).Cast<object>().Select(b => (Vector3)Get(b, "position")).ToArray();
    }

    T Add<T>(GameObject gameObject) where T : MonoBehaviour, new()
    {
        var behaviour = gameObject.AddComponent<T>();
        _behaviours.Add(behaviour);
        return behaviour;
    }

    public Camera AddCamera()
    {
        var gameObject = new GameObject("Main Camera");
        Camera.main = gameObject.AddComponent<Camera>();
        Add<PostProcessingStack>(gameObject).stack = new[]
        {
            new PostProcessingStack.Effect { mtl = new Material(new Shader()) },
            new PostProcessingStack.Effect { mtl = new Material(new Shader()) }
        };
        return Camera.main;
    }

    /// <summary>
    /// The director with the music and four keyframes: two shots, 60 to 90 degrees over 3 s, then
    /// 30 to 45 over the next 3 s.
    /// </summary>
    public CameraAnimator AddCameraRig()
    {
        var gameObject = new GameObject("Director");
        music = gameObject.AddComponent<AudioSource>();
        // Keys 0 and 1 make the first shot and keys 2 and 3 the second. The tests expect a quit at
        // about 6 s.
        float[] fovs = { 60, 90, 30, 45 };
        float[] durations = { 2, 3, 2, 3 };
        for (int i = 0; i < fovs.Length; i++)
        {
            var key = Add<Keyframe>(new GameObject("Key " + i));
            key.transform.parent = gameObject.transform;
            key.transform.localPosition = new Vector3(i, 2, -10 + i);
            // A turn about y by 0.4·i radians, unit length since sin² + cos² = 1. For example, key
            // 1 has y = sin 0.2 ≈ 0.199.
            key.transform.localRotation = new Quaternion(0, Mathf.Sin(i * 0.2f), 0, Mathf.Cos(i * 0.2f));
            key.fov = fovs[i];
            key.duration = durations[i];
            key.kaleidoSpeed = i * 0.5f;
            key.glitch = i % 2;
            key.chromab = i % 2;
            key.fadeToBlack = i == 3 ? 1 : 0;
        }
        return Add<CameraAnimator>(gameObject);
    }

    public Boids AddFlock()
    {
        var gameObject = new GameObject("Boids");
        gameObject.transform.localScale = new Vector3(5, 5, 5);
        var boids = Add<Boids>(gameObject);
        // count 100 times upscaleCount 10 gives the 1000 drawn instances the flock test expects.
        Set(boids, "count", 100);
        Set(boids, "upscaleCount", 10);
        Set(boids, "mtl", new Material(new Shader()));
        Set(boids, "mdl", new Mesh());
        return boids;
    }

    public CityGen AddCity(bool layoutMode)
    {
        var gameObject = new GameObject("City");
        gameObject.AddComponent<MeshFilter>();
        var city = Add<CityGen>(gameObject);
        Set(city, "depth", 3);
        Set(city, "initialEdgeCount", 3);
        Set(city, "edgeIncrementOverDepth", 1);
        Set(city, "diverge", new Vector2(0.3f, 0.1f));
        Set(city, "initialScale", 40f);
        Set(city, "insetStartEnd", new Vector2(0.3f, 1.2f));
        Set(city, "layoutMode", layoutMode);
        return city;
    }

    /// <summary>
    /// Pre, and the terrain parent with Gen on its child.
    /// </summary>
    public Gen AddTerrain()
    {
        Set(Add<Pre>(new GameObject("Pre")), "shader", new Shader());
        var terrain = new GameObject("Terrain");
        terrain.transform.localPosition = new Vector3(0, -3, 0);
        var gen = Add<Gen>(new GameObject("Gen"));
        gen.transform.parent = terrain.transform;
        // With identity rotations and unit scale, Gen's world position is (-32, -3, -32).
        gen.transform.localPosition = new Vector3(-32, 0, -32);
        Set(gen, "shader", new Shader());
        return gen;
    }

    public LogoAnim AddLogo(Transform parent)
    {
        var logo = Add<LogoAnim>(new GameObject("Logo"));
        logo.transform.parent = parent;
        return logo;
    }

    /// <summary>
    /// Sends a message, by name, to every behaviour that has it, as Unity does.
    /// </summary>
    public void Send(string message)
    {
        foreach (var behaviour in _behaviours)
        {
            // Types without the method are skipped by the ?. operator. Arguments are null, so only
            // parameterless methods can run, and two overloads of the name make GetMethod throw
            // AmbiguousMatchException.
            behaviour.GetType().GetMethod(message, members)?.Invoke(behaviour, null);
        }
    }

    public void Enable()
    {
        Send("OnEnable");
        Send("Start");
    }

    /// <summary>
    /// Advances the time and the music by one frame, runs FixedUpdate for every fixed step it
    /// passed, then Update and LateUpdate.
    /// </summary>
    public void Frame()
    {
        time += frameTime;
        if (music != null)
        {
            music.time = time;
        }
        // Catches up in whole fixed steps. With 0.02 s steps and 1/60 s frames, six frames (0.1 s)
        // run about five FixedUpdates, so roughly one frame in six runs none.
        while (_fixedTime + Time.fixedDeltaTime <= time)
        {
            _fixedTime += Time.fixedDeltaTime;
            Send("FixedUpdate");
        }
        // Every behaviour gets Update before any gets LateUpdate.
        Send("Update");
        Send("LateUpdate");
    }
}
