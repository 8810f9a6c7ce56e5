/*
 * Tests each part on its own Demo, driven either by Frame or by single messages from Send. Results
 * are checked through private fields read with Demo.Get and through what Graphics and Material
 * recorded. The engine's statics outlive a test: Graphics' last calls and Pre.heightmap are read
 * only after the test's own calls set them. Application.quitRequested, once set, stays set.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Each part of the demo through the scripts as the example's scene joins them. One class, so the
/// tests run one at a time: the engine's statics (Camera.main, Graphics, Random) are shared.
/// </summary>
public class DemoTests
{
    [Fact]
    public void FlockMovesEveryBoidEveryStepAndDrawsEveryInstance()
    {
        var demo = new Demo();
        var boids = demo.AddFlock();
        // A bound just inside the edge of a grid cell (cells are 1 wide, centred on whole
        // numbers), so clamping a boid onto it moves it back into the next cell.
        boids.transform.localScale = Vector3.one * 4.45f;
        demo.Enable();
        const int steps = 300;
        var travelled = new float[100];
        var last = Demo.BoidPositions(boids);
        for (int step = 0; step < steps; step++)
        {
            // FixedUpdate is sent directly rather than through Frame, so each of the 300
            // iterations is exactly one fixed step.
            demo.Send("FixedUpdate");
            var now = Demo.BoidPositions(boids);
            for (int i = 0; i < now.Length; i++)
            {
                // Each boid should cover speed × fixedDeltaTime per step, so its summed path must
                // land within 5% of 300 such steps.
                travelled[i] += (now[i] - last[i]).magnitude;
            }
            last = now;
        }
        demo.Send("LateUpdate");

        float stepLength = boids.speed * Time.fixedDeltaTime;
        Assert.All(travelled, distance => Assert.InRange(distance, stepLength * steps * 0.95f, stepLength * steps * 1.05f));
        // The bounds are checked on the steering steps, one in four.
        float limit = 4.45f + 4 * stepLength;
        Assert.All(last, p => Assert.True(Mathf.Abs(p.x) <= limit && Mathf.Abs(p.y) <= limit && Mathf.Abs(p.z) <= limit, p.ToString()));
        var grid = (IDictionary)Demo.Get(boids, "_accelerationStructure");
        // The grid's lists, merged and sorted, must be exactly 0..99: every boid index sits in one
        // cell, with none twice and none lost.
        Assert.Equal(Enumerable.Range(0, 100), grid.Values.Cast<IEnumerable>().SelectMany(list => list.Cast<int>()).OrderBy(i => i));
        // 1000 = count 100 × upscaleCount 10 from AddFlock, recorded by the LateUpdate sent above.
        Assert.Equal(1000, Graphics.lastInstanced.count);
        Assert.Equal(1000, Graphics.lastInstanced.matrices.Length);
    }

    [Fact]
    public void CityLinesItsRoadsWithBuildings()
    {
        var layoutDemo = new Demo();
        var layout = layoutDemo.AddCity(true);
        var demo = new Demo();
        var city = demo.AddCity(false);
        // Both cities share every setting except layoutMode, so the full city's vertices must
        // start with the layout's, equal to the last bit.
        layoutDemo.Enable();
        demo.Enable();

        var roads = layout.GetComponent<MeshFilter>().sharedMesh.vertices;
        var full = city.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(full.vertices.Length, full.triangles.Length);
        Assert.True(full.vertices.Length > roads.Length);
        Assert.Equal(roads, full.vertices.Take(roads.Length));
        Assert.Contains(full.vertices.Skip(roads.Length), v => v.y > 0);
    }

    [Fact]
    public void CityLayoutIsRoadsAloneEachLevelGrowingOffTheLast()
    {
        var demo = new Demo();
        var city = demo.AddCity(true);
        Demo.Set(city, "depth", 4);
        Demo.Set(city, "seed", 20);
        Demo.Set(city, "initialScale", 10f);
        demo.Enable();

        // edges is fetched once here, so the counts checked after the later OnEnable sends hold
        // only if the city refills this same collection.
        var edges = (ICollection)Demo.Get(Demo.Get(city, "mesh"), "edges");
        var vertices = city.GetComponent<MeshFilter>().sharedMesh.vertices;
        // 30 vertices per road, so 428 roads give 12840 vertices.
        Assert.Equal(30 * edges.Count, vertices.Length);
        Assert.All(vertices, v => Assert.True(v.y <= 0));
        // 1 + 3 + 12 + 60 + 360 roads less the ones that collapse to a point: with the window
        // starting too early, roads of an older level spawn again and 434 grow.
        Assert.Equal(428, edges.Count);

        // With one level the blend from diverge.x to diverge.y must not divide 0 by 0.
        Demo.Set(city, "depth", 1);
        demo.Send("OnEnable");
        Assert.All(city.GetComponent<MeshFilter>().sharedMesh.vertices, v => Assert.True(float.IsFinite(v.x + v.z), v.ToString()));

        // Five levels need more vertices than 16-bit indices reach.
        Demo.Set(city, "depth", 5);
        demo.Send("OnEnable");
        vertices = city.GetComponent<MeshFilter>().sharedMesh.vertices;
        Assert.True(edges.Count * 30 > 65536);
        // The mesh refuses more than 65536 vertices under 16-bit indices, so the full count needs
        // the city's mesh set to 32-bit indices. The ?. lets a refusal fail the assert instead of
        // throwing.
        Assert.Equal(30 * edges.Count, vertices?.Length);
    }

    [Fact]
    public void TerrainDrawsItsQuadsAroundItselfAndItsParentWithTheHeightmap()
    {
        var demo = new Demo();
        var gen = demo.AddTerrain();
        demo.Enable();
        gen.transform.parent.localPosition = new Vector3(5, -1, 7);
        demo.Frame();

        var draw = Graphics.lastProcedural;
        Assert.Equal(64 * 64 * 4, draw.vertexCount);
        Assert.Equal(MeshTopology.Quads, draw.topology);
        // Gen's local (-32, 0, -32) plus the moved parent's (5, -1, 7) gives (-27, -1, -25). Plain
        // addition holds because no rotation or scale is set.
        var centre = gen.transform.localPosition + new Vector3(5, -1, 7);
        Assert.Equal(centre, draw.bounds.center);
        Assert.Equal(centre, draw.material.GetVector(Shader.PropertyToID("_Position")));
        Assert.NotNull(Pre.heightmap);
        Assert.Same(Pre.heightmap, Graphics.lastBlit.dest);
        Assert.Same(Pre.heightmap, draw.material.GetTexture(Shader.PropertyToID("_Heightmap")));
    }

    [Fact]
    public void CameraPlaysBothShotsThenQuits()
    {
        var demo = new Demo();
        var camera = demo.AddCamera();
        demo.AddCameraRig();
        demo.Enable();
        var effects = camera.GetComponent<PostProcessingStack>().stack;

        while (demo.time < 1.5f)
        {
            demo.Frame();
        }
        // Frames stop at the first time past 1.5 s, so t is about 0.5: fov near 75 and x near 0.5,
        // between keys 0 and 1.
        float t = demo.music.time / 3;
        Assert.Equal(60 + 30 * t, camera.fieldOfView, 3);
        Assert.Equal(t, effects[1].mtl.GetFloat("_Chromab"), 3);
        Assert.Equal(t, camera.transform.localPosition.x, 3);
        // Key 1's rotation y is sin 0.2, so the interpolated y is checked against sin(0.2 t), near
        // 0.1 here.
        Assert.Equal(Mathf.Sin(0.2f * t), camera.transform.localRotation.y, 3);

        while (demo.time < 4.5f)
        {
            demo.Frame();
        }
        // The second shot runs from 3 to 6 s between keys 2 and 3: kaleido goes from 1 to 1.5 and
        // fade from 0 to 1.
        t = (demo.music.time - 3) / 3;
        Assert.Equal(30 + 15 * t, camera.fieldOfView, 3);
        Assert.Equal(1 + 0.5f * t, effects[0].mtl.GetFloat("_Kaleido"), 3);
        Assert.Equal(t, effects[0].mtl.GetFloat("_Fade"), 3);
        Assert.False(Application.quitRequested);

        while (!Application.quitRequested && demo.time < 7)
        {
            demo.Frame();
        }
        Assert.True(Application.quitRequested);
        // The quit must come within three frames of 6 s, since 0.05 s is three frames of 1/60 s.
        Assert.InRange(demo.time, 6, 6.05f);
        // Quitting is a request that the editor ignores: the next frame quits again.
        demo.Frame();
    }

    [Fact]
    public void LogoJittersToACornerEveryThirdFrame()
    {
        var demo = new Demo();
        var logo = demo.AddLogo(demo.AddCamera().transform);
        demo.Enable();
        var corners = new System.Collections.Generic.HashSet<Vector3>();
        for (int frame = 0; frame < 300; frame++)
        {
            var before = logo.transform.localPosition;
            demo.Frame();
            var p = logo.transform.localPosition;
            // The logo moves only on the first frame and every third after it; on the other frames
            // it must not move at all.
            if (frame % 3 != 0)
            {
                Assert.Equal(before, p);
                continue;
            }
            Assert.Equal(0.001f, Mathf.Abs(p.x));
            Assert.Equal(0, p.y);
            Assert.Equal(0.001f, Mathf.Abs(p.z));
            corners.Add(p);
        }
        // Over 100 moves, each of the four corners (±0.001, 0, ±0.001) turns up.
        Assert.Equal(4, corners.Count);
    }

    [Fact]
    public void TrackHoldsTheEndKeysAndLerpsBetween()
    {
        var track = new MaterialFloatTrack
        {
            keys = new[]
            {
                new FloatKey { time = 1, value = 10 },
                new FloatKey { time = 3, value = 20 },
                new FloatKey { time = 4, value = 0 }
            }
        };
        // Before the first key, the first value holds. At 2, halfway from 10 at time 1 to 20 at
        // time 3, the value is 15; at 3.5, halfway from 20 to 0, it is 10. Past the last key the
        // value is 0, and no keys at all also give 0.
        Assert.Equal(10, track.Evaluate(0));
        Assert.Equal(15, track.Evaluate(2));
        Assert.Equal(10, track.Evaluate(3.5f));
        Assert.Equal(0, track.Evaluate(9));
        Assert.Equal(0, new MaterialFloatTrack { keys = new FloatKey[0] }.Evaluate(2));
    }
}
