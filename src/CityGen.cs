/*
 * Builds a city mesh from a seed each time the component is enabled, in the editor as well as in
 * play. OnEnable grows a branching road graph from one starting edge into the shared Geo of
 * points, edges and polygons, then GenerateRoads turns every edge into a road box. Unless
 * layoutMode is set, it then splits edges where another road ends on them and walks the
 * angle-sorted connectivity to find enclosed blocks. GenerateBuildings then insets each block and
 * extrudes wall segments and corner pieces along it. Every triangle goes into one Output, which
 * becomes the MeshFilter's shared mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
 
 
 
/// <summary>
/// ExecuteAlways makes OnEnable run in edit mode too, so the city is rebuilt in the editor whenever
/// the component is enabled.
/// </summary>
[ExecuteAlways]
public class CityGen : MonoBehaviour
{
    /// <summary>
    /// Working geometry shared by every stage: AddPoint merges near-equal points, and Edges and
    /// Polygons refer to points by index, so a merged point is shared by all of them.
    /// </summary>
    Geo mesh = new Geo();
 
    // Spawn roads
    [SerializeField] private int depth;
    /// <summary>
    /// Roads spawned per edge at the first depth level; each later level adds
    /// edgeIncrementOverDepth, so 3 and 1 give 3, 4, 5 per edge.
    /// </summary>
    [SerializeField] private int initialEdgeCount = 3;
    [SerializeField] private int edgeIncrementOverDepth = 1;
    /// <summary>
    /// Largest random turn, in radians, of a spawned road away from perpendicular: x at the first
    /// level, blending to y at the last.
    /// </summary>
    [SerializeField] private Vector2 diverge;
    [SerializeField] private int seed;
    /// <summary>
    /// Half-length of the seed road, which runs from (-initialScale, 0) to (initialScale, 0).
    /// </summary>
    [SerializeField] private float initialScale;
    /// <summary>
    /// When set, OnEnable stops after emitting roads, with no splitting, blocks or buildings.
    /// </summary>
    [SerializeField] private bool layoutMode;
 
    /// <summary>
    /// Rotates v in place by angle a, clockwise for positive a with y up; e.g. (1, 0) by π/2 gives
    /// (0, -1).
    /// </summary>
    void Rotate(ref Vector2 v, float a)
    {
        float c = Mathf.Cos(a), s = Mathf.Sin(a);
        var vx = v.x * c + v.y * s;
        v.y = v.y * c - v.x * s;
        v.x = vx;
    }

    /// <summary>
    /// Grows count roads from edge source and returns s after count sign flips, so the next call
    /// continues the side alternation. Each road starts at a random spot on the parent and heads
    /// off roughly perpendicular. It is cut at the nearest crossing with another edge, or at 0.4 of
    /// its trial length if it crosses none.
    /// </summary>
    int Spawn(int s, int source, int count, float diversion)
    {
        Edge edge = mesh.edges[source];
        List<float> ps = new List<float>();
        for (int i = 0; i < count; i++)
        {
            ps.Add(UnityEngine.Random.Range(0f, 1f));
        }

        // Sorted so that positions from a toward b take alternating sides in order.
        ps.Sort();
        List<Vector2> spawns = new List<Vector2>();
        foreach (var p in ps)
            spawns.Add(mesh.PointOnEdge(source, p));

        // Kept at full length, so a child's trial length scales with its parent's length.
        Vector2 d = edge.b - edge.a;

        foreach (var o in spawns)
        {
            // s is ±1, so its sign picks the side and the random factor the length; a parent 10
            // long gives a trial road 8 to 14 long.
            float axialMagnitude = s * UnityEngine.Random.Range(0.8f, 1.4f);
            // Flipping here alternates sides for each spawn, across this edge and later ones.
            s = -s;
            Vector2 axial = d * axialMagnitude;
            // Turns the road up to ±diversion radians off perpendicular.
            Rotate(ref axial, UnityEngine.Random.Range(-1f, 1f) * diversion);
            // (axial.y, -axial.x) is axial turned a quarter turn, so the new road leaves
            // roughly perpendicular to its parent edge.
            Line next = new Line(o, new Vector2(o.x + axial.y, o.y - axial.x));

            // Lower parameter is the intersection causing early road termination
            float minTerm = 1f;
            // Only tested against null below, to tell whether any crossing was found.
            Edge minEdge = null;
            // Check for intersections on next

            foreach (var e in mesh.edges)
            {
                // The parent is skipped because every child starts on it.
                if (e == edge)
                    continue;
                // Both parameters must lie strictly inside (0, 1), so the crossing is inside both
                // segments; a zero result from Intersect fails this and counts as no crossing.
                Vector2 inter = next.Intersect(e);
                if (inter.y > 0 && inter.y < 1 && inter.x > 0 && inter.x < 1)
                {
                    if (inter.x < minTerm)
                    {
                        minTerm = inter.x;
                        minEdge = e;
                    }
                }
            }

            if (minEdge == null)
            {
                // With no crossing the road ends at 0.4 of its trial length, e.g. 3.2 to 5.6 for a
                // parent 10 long; otherwise minTerm ends it exactly on the crossed edge.
                minTerm *= 0.4f;
            }

            // Construct terminating edge
            int ai = mesh.AddPoint(next.a);
            int bi = mesh.AddPoint(new Vector2(next.a.x + axial.y * minTerm, next.a.y - axial.x * minTerm));
            // If both ends merged into one point, no edge is added.
            if (ai != bi)
            {
                Edge newEdge = new Edge(mesh, ai, bi);
                mesh.edges.Add(newEdge);
            }
        }

        return s;
    }

    /// <summary>
    /// Runs the whole pipeline. Clearing mesh and output first makes each enable a full rebuild
    /// rather than an append to the last result.
    /// </summary>
    void OnEnable()
    {
        mesh.Clear();
        output.Clear();
        mesh.edges.Add(new Edge(mesh,new Vector2(-initialScale, 0), new Vector2(initialScale, 0)));

        // Seeding before the first draw makes the same settings repeat the same road layout.
        UnityEngine.Random.InitState(seed);


        int windowStart = 0;
        int remainingDepth = depth;
        int spawnCount = initialEdgeCount;
        // Carried across every Spawn call, so sides keep alternating from edge to edge.
        int side = 1;
        // Each depth level spawns only from edges added in the previous level, tracked by the
        // window [windowStart, windowEnd).
        while (remainingDepth > 0)
        {
            // t runs from 1 at the first level to 0 at the last, blending diverge.x to diverge.y;
            // a single level takes diverge.x.
            float t = depth > 1 ? (remainingDepth - 1) / (depth - 1f) : 1;
            // Captured before spawning, so edges added during this level wait until the next one.
            int windowEnd = mesh.edges.Count;
            for (var edgeIndex = windowStart; edgeIndex < windowEnd; edgeIndex++)
            {
                // With depth 3 and diverge (1, 0.2), the levels use diversions 1, 0.6 and 0.2.
                side = Spawn(side, edgeIndex, spawnCount, Mathf.Lerp(diverge.x, diverge.y, t));
            }

            windowStart = windowEnd;

            remainingDepth--;
            spawnCount += edgeIncrementOverDepth;
        }

        // Roads are emitted from the edges as they stand now, before the splitting below changes
        // them.
        GenerateRoads();
        if (layoutMode)
        {
            GetComponent<MeshFilter>().sharedMesh = output.GenerateMesh();
            return;
        }

        //Break cyclic edges

        const float cyclicBreakSqrMagnitudeMax = 0.0000001f;

        // Records, for each edge, every other point lying on it within about 0.0003 (the root of
        // the threshold), with its parameter t; these are the spots where a road ended on another.
        var edgeSplits = new Dictionary<Edge, List<Split>>();
        foreach (var e in mesh.edges)
        {
            for (int i = 0; i < mesh.points.Count; i++)
            {
                if (i == e.ai || i == e.bi)
                    continue;
                // The parameter is clamped to [0, 1], so exactly 0 or 1 means the nearest spot is
                // an endpoint, and such points are skipped.
                var t = e.ClosestPointParameter(mesh.points[i]);
                if (t == 0 || t == 1)
                    continue;
                Vector2 cp = e.a + e.delta * t;
                if ((mesh.points[i] - cp).sqrMagnitude <= cyclicBreakSqrMagnitudeMax)
                {
                    edgeSplits.SetDefaultNew(e).Add(new Split(i, t));
                }
            }
        }

        // Cuts each edge at its points in order of t. A new edge runs from the current start to
        // the point, then the start moves there, so the original Edge keeps the last piece. Splits
        // at 0.3 and 0.7 on a→b give a→p1, p1→p2 and the kept p2→b.
        foreach (var es in edgeSplits)
        {
            var e = es.Key;
            if (e.ai == e.bi)
            {
                Debug.LogError("Degenerate edge found (before splitting)");
            }

            foreach (var s in es.Value.OrderBy(x => x.t))
            {
                // A split point equal to the current start would give a zero-length edge.
                if (e.ai == s.pid)
                    continue;
                mesh.edges.Add(new Edge(mesh,e.ai, s.pid));
                e.ai = s.pid;
            }
        }

        // Each point's edges sorted by the angle they leave at, which the face walk below steps
        // through.
        var connectivity = mesh.AngleSortedPointConnectivity();

        //Determine enclosed areas


        for (int f = 0; f < 2; f++)
        {
            for (int i = 0; i < mesh.points.Count; i++)
            {
                foreach (var first in connectivity[i])
                {
                    Edge cur = first;
                    List<Edge> es = new List<Edge>();
                    List<int> ps = new List<int>();
                    
                    es.Add(cur);
                    ps.Add(i);
                    
                    // The far end of the first edge, whichever way round its indices are stored.
                    int curPoint = cur.bi == i ? cur.ai : cur.bi;
                    ps.Add(curPoint);

                    // Pass 0 steps to the previous edge in the angle order at each point and pass
                    // 1 to the next, so each block is traced from both sides of its edges.
                    int dir = f == 0 ? -1 : 1;
                    do
                    {
                        var polygonAroundPoint = connectivity[curPoint];
                        // Stepping from the arriving edge to its neighbour in the angle order,
                        // wrapping at the ends, picks the next edge of the face.
                        cur = polygonAroundPoint[Math.Mod(polygonAroundPoint.IndexOf(cur) + dir, polygonAroundPoint.Count)];
                        
                        // note, this only occurs when the polygon is degenerate (overlaps itself)
                        if (es.Contains(cur))
                        {
                            break;
                        }
                     
                        curPoint = cur.bi == curPoint ? cur.ai : cur.bi;
                        es.Add(cur);
                        ps.Add(curPoint);
                        
                    } while (curPoint != i);

                    // resulting list is incosistent, points are offset by 1 or there was a degenerate polygon.
                    if (ps[ps.Count - 1] != i)
                        continue;

                    // Drops the closing repeat of i, leaving each corner once.
                    ps.RemoveAt(ps.Count - 1);

                    // Two corners cannot enclose an area.
                    if (ps.Count == 2)
                        continue;

                    // Reversing the dir -1 results gives both passes the same winding.
                    if (dir < 0)
                        ps.Reverse();
                    var poly = new Polygon(mesh, ps);
                    // Polygon.Equals ignores order and start, so a face found again from another
                    // point or pass is added once.
                    if (!mesh.polygons.Contains(poly))
                    {
                        mesh.polygons.Add(poly);
                    }
                }
            }
        }
        
        GenerateBuildings();
    }

    /// <summary>
    /// y is the first inset of each block outline, x − y is the building depth (wall), and x is
    /// also the road half-width in GenerateRoads; the default (0, 1) gives wall −1.
    /// </summary>
    [SerializeField]
    private Vector2 insetStartEnd = Vector2.up;

    /// <summary>
    /// Visits blocks from last to first, so removing a degenerate block does not shift those still
    /// to visit. Footprints appended during the loop sit past the current index and are never
    /// treated as blocks. Each block is inset, cleaned, baked into new points, then walked edge by
    /// edge, emitting wall segments and a corner piece per vertex.
    /// </summary>
    void GenerateBuildings()
    {
        // Start time for the 20-second budget checked inside the corner loop.
        float origT = Time.realtimeSinceStartup;
        for (int pi = mesh.polygons.Count - 1; pi >= 0; pi--)
        {
            Polygon poly = mesh.polygons[pi];
            // Tangents need inset 0, which CalculateTangents sets; the inset is applied after, so
            // Vertex returns inset positions.
            poly.CalculateTangents();
            poly.inset = insetStartEnd.y;
            var count = poly.vertices.Count;

            //Scrub colinear points
            for (int i = count - 1; i >= 0; i--)
            {
                Vector2 cur = poly.Vertex(i);
                Vector2 dprev = poly.Vertex(Math.Mod(i - 1, count)) - cur;
                Vector2 dnext = poly.Vertex((i + 1) % count) - cur;
                float colinearity = Mathf.Abs(Vector2.Dot(dprev.normalized, dnext.normalized));
                // Removes a corner whose neighbours lie in line with it, either straight through
                // or folded back (|cos| ≥ 0.999, within about 2.6°); scanning backwards keeps
                // removals from skipping indices.
                if (colinearity >= 0.999f)
                {
                    poly.vertices.RemoveAt(i);
                    poly.insetVectors.RemoveAt(i);
                    count--;
                }
            }

            count = poly.vertices.Count;
            //Self intersect summarization
            for (int i = count - 1; i >= 0; i--)
            {
                // Where insetting reverses an edge's direction against the uninset edge, that edge
                // has collapsed.
                int next = (i + 1) % count;
                
                Vector2 curA = poly.Vertex(i);
                Vector2 curB = poly.Vertex(next);

                Vector2 cur0A = poly.Vertex(i, 0);
                Vector2 cur0B = poly.Vertex(next, 0);

                if (Vector2.Dot(curB - curA, cur0B - cur0A) < 0)
                {
                    // line self intersection case.
                    Vector2 prev = poly.Vertex(Math.Mod(i - 1, count));
                    Vector2 twonext = poly.Vertex((i + 2) % count);
                    var l0 = new Line(curA, prev);
                    var l1 = new Line(curB, twonext);
                    Vector2 intersection = l0.Intersect(l1);
                    // Corner i is removed, and next's inset vector is rewritten so Vertex(next)
                    // lands where the line through i and i−1 meets the line through next and
                    // next+1.
                    poly.insetVectors[next] = (curB + (twonext - curB) * intersection.y - cur0B) / poly.inset;
                    poly.vertices.RemoveAt(i);
                    poly.insetVectors.RemoveAt(i);
                    count--;
                }
            }

            //Degenerate poly detection
            if (poly.SignedArea() < 0.05f || poly.vertices.Count <= 2)
            {
                // Drops blocks with signed area under 0.05, which includes every negative area, or
                // with two or fewer corners.
                mesh.polygons.RemoveAt(pi);
                continue;
            }

            // Bakes the inset outline into points and clears the inset, so the second
            // CalculateTangents works from the inset outline.
            poly.Freeze();
            poly.CalculateTangents();
            // Signed building depth; insetStartEnd (2, 0.5) gives 1.5.
            var wall = insetStartEnd.x - insetStartEnd.y;


            for (int i = 0; i < poly.vertices.Count; i++)
            {
                //This is to prevent vertex blowup from rogue polygons
                if (Time.realtimeSinceStartup - origT > 20)
                {
                    // The budget is measured with realtimeSinceStartup from the start of
                    // GenerateBuildings.
                    return;
                }
                /*
                 *    origin  last
                 *          [2]
                 *portB  [0][1]
                 *        next
                 */
                
                int next = (i + 1) % count;
                // Corner next is the origin; mainEdge points back to corner i and parBase on to
                // corner i+2.
                Vector2 origin = poly.Vertex(next);
                Vector2 mainEdge = poly.Vertex(i) - origin;
                Vector2 parBase = poly.Vertex((i + 2) % count) - origin;
                float mainSegmentMagnitude = mainEdge.magnitude;
                mainEdge /= mainSegmentMagnitude;
                // mainEdge turned a quarter turn counterclockwise, so perpBase × wall spans the
                // depth of each segment.
                var perpBase = new Vector2(-mainEdge.y, mainEdge.x);

                // Splits the edge into pieces about 2|wall| long, rounding up; an edge 10 long
                // with wall −1 gives 5 pieces of 2.
                int subdivisions = (int)Mathf.Ceil(mainSegmentMagnitude / Mathf.Abs(wall + wall));

                float lastSubdivisionEnd = 0;
                for (int j = 0; j <= subdivisions; j++)
                {
                    // Distance along the edge to this piece's far end; j = 0 only primes
                    // lastSubdivisionEnd.
                    float subdivisionStart = (float)j / subdivisions * mainSegmentMagnitude;

                    if (j == 0)
                    {
                        lastSubdivisionEnd = subdivisionStart;
                        continue;
                    }

                    //First subdiv is scrubbed
                    var h = UnityEngine.Random.Range(0f, 1f);
                    // Height is 0.5 to 2.5 times |wall|, cubed toward the low end; h = 0.5 gives
                    // 0.75|wall|.
                    var extrusion = Vector3.up * (Mathf.Pow(h, 3) * 2 + 0.5f) * Mathf.Abs(wall);

                    // The footprint's corners go through AddPoint, so a segment met again from a
                    // neighbouring block has the same indices and is skipped.
                    List<int> v = new List<int>();
                    v.Add(mesh.AddPoint(origin + mainEdge * lastSubdivisionEnd));
                    v.Add(mesh.AddPoint(origin + mainEdge * subdivisionStart));
                    v.Add(mesh.AddPoint(origin + mainEdge * subdivisionStart + perpBase * wall));
                    v.Add(mesh.AddPoint(origin + mainEdge * lastSubdivisionEnd + perpBase * wall));
                    var segment = new Polygon(mesh, v);
                    if (mesh.polygons.Contains(segment))
                    {
                        lastSubdivisionEnd = subdivisionStart;
                        continue;
                    }

                    mesh.polygons.Add(segment);

                    Vector3 o0 = XZPlane(origin + mainEdge * lastSubdivisionEnd);
                    Vector3 o1 = XZPlane(origin + mainEdge * subdivisionStart);
                    Vector3 o2 = XZPlane(origin + mainEdge * lastSubdivisionEnd + perpBase * wall);
                    Vector3 o3 = XZPlane(origin + mainEdge * subdivisionStart + perpBase * wall);
                    Vector3 t0 = o0 + extrusion;
                    Vector3 t1 = o1 + extrusion;
                    Vector3 t2 = o2 + extrusion;
                    Vector3 t3 = o3 + extrusion;
                    // Red holds h; alpha is 0 on these quads and 1 on the two end triangles.
                    var color = new Color(h, 0, 0, 0);
                    // Quad takes bottom-left, bottom-right, top-left, top-right; the order sets
                    // which way the face points.
                    output.Quad(o0,
                                o1,
                                t0,
                                t1,
                                color);

                    output.Quad(o3,
                                o2,
                                t3,
                                t2,
                                color);

                    // Ridge ends midway across the top, shifted by −wall/2; wall −1 lifts them 0.5
                    // above the wall tops.
                    Vector3 to0 = (t0 + t2) * 0.5f - Vector3.up * (wall * 0.5f);
                    Vector3 to1 = (t1 + t3) * 0.5f - Vector3.up * (wall * 0.5f);
                    output.Quad(t0,
                                t1,
                                to0,
                                to1,
                                color);

                    output.Quad(to0,
                                to1,
                                t2,
                                t3,
                                color);

                    output.Quad(o2,
                                o0,
                                t2,
                                t0,
                                color);

                    output.Quad(o1,
                                o3,
                                t1,
                                t3,
                                color);

                    color = new Color(h, 0, 0, 1);
                    output.Tri(t0, to0, t2, color);
                    output.Tri(t3, to1, t1, color);
                    
                    lastSubdivisionEnd = subdivisionStart;
                }

                // Chooses the two directions that span the corner piece; the pair depends on the
                // sign of wall.
                if (wall > 0)
                {
                    Vector2 swap = parBase;
                    parBase = mainEdge;
                    mainEdge = swap;
                }
                else
                {
                    mainEdge = perpBase;
                    parBase = new Vector2(parBase.y, -parBase.x);
                }

                // The corner footprint spans origin, a point wall along each chosen direction, and
                // corner next inset by wall.
                var corner = new List<int>();
                corner.Add(mesh.AddPoint(origin));
                corner.Add(mesh.AddPoint(origin + mainEdge.normalized * wall));
                corner.Add(mesh.AddPoint(poly.Vertex(next, wall)));
                corner.Add(mesh.AddPoint(origin + parBase.normalized * wall));
                var p0 = new Polygon(mesh, corner);
                // A corner already emitted is skipped, moving on to the next corner of the block.
                if (mesh.polygons.Contains(p0))
                    continue;
                mesh.polygons.Add(p0);

                float h2 = UnityEngine.Random.Range(0f, 1f);
                // Same height rule as the segments, drawn separately for the corner.
                var extrusion2 = Vector3.up * (Mathf.Pow(h2, 3) * 2 + 0.5f) * Mathf.Abs(wall);

                var o = XZPlane(origin);
                var p = XZPlane(origin + mainEdge.normalized * wall);
                var r = XZPlane(poly.Vertex(next, wall));
                var q = XZPlane(origin + parBase.normalized * wall);

                var t = o + extrusion2;
                var u = p + extrusion2;
                var v2 = q + extrusion2;
                var w = r + extrusion2;

                // Ridge points over the middles of the three top edges from t, shifted by −wall/2
                // as for segments.
                var to = (t + u) * 0.5f - Vector3.up * (wall * 0.5f);
                var to2 = (t + v2) * 0.5f - Vector3.up * (wall * 0.5f);
                var tw = (t + w) * 0.5f - Vector3.up * (wall * 0.5f);
                var cornerColor = new Color(h2, 0, 0, 0);

                output.Tri(t, to, tw, cornerColor);
                output.Tri(t, tw, to2, cornerColor);
                output.Quad(to2, tw, v2, w, cornerColor);
                output.Quad(tw, to, w, u, cornerColor);
                output.Quad(u, t, p, o, cornerColor);
                output.Quad(t, v2, o, q, cornerColor);
                output.Quad(w, u, r, p, cornerColor);
                output.Quad(v2, w, q, r, cornerColor);

                cornerColor = new Color(h2, 0, 0, 1);
                output.Tri(t, to2, v2, cornerColor);
                output.Tri(t, u, to, cornerColor);
            }

            poly.inset = wall * 0.5f;
        }

        // Replaces the MeshFilter's shared mesh with everything collected in output, roads
        // included.
        GetComponent<MeshFilter>().sharedMesh = output.GenerateMesh();
    }

    /// <summary>
    /// Maps plan coordinates onto the ground: x stays x, y becomes z, height 0.
    /// </summary>
    private Vector3 XZPlane(Vector2 v)
    {
        return new Vector3(v.x, 0.0f, v.y);
    }

    /// <summary>
    /// Wraps each edge in a box insetStartEnd.x either side of its centre line, from height 0 down
    /// to −1: a top, two long sides and two end caps, with no bottom.
    /// </summary>
    void GenerateRoads()
    {
        foreach (var e in mesh.edges)
        {
            //************
            // ab
            // cd
            // eg
            // fh
            //************

            var ab = XZPlane(e.a);
            var cd = XZPlane(e.b);
            // Perpendicular to the edge in the ground plane, scaled to the road half-width.
            var norm = new Vector3(cd.z - ab.z, 0, ab.x - cd.x).normalized * insetStartEnd.x;
            
            var eg = ab - norm - Vector3.up;
            var fh = cd - norm - Vector3.up;
            var cg = ab - norm;
            var dh = cd - norm;
            var ei = ab + norm - Vector3.up;
            var fj = cd + norm - Vector3.up;
            var ek = ab + norm;
            var fl = cd + norm;
            var col = Color.black;
            this.output.Quad(eg, fh, cg, dh, col);
            this.output.Quad(cg, dh, ek, fl, col);
            this.output.Quad(fj, ei, fl, ek, col);
            this.output.Quad(ei, eg, ek, cg, col);
            this.output.Quad(fh, fj, dh, fl, col);
        }
    }

    /// <summary>
    /// Collects every triangle from roads and buildings until GenerateMesh builds the Mesh.
    /// </summary>
    Output output = new Output();

    private class Geo
    {
        public List<Vector2> points = new List<Vector2>();
        public List<Edge> edges = new List<Edge>();
        public List<Polygon> polygons = new List<Polygon>();

        /// <summary>
        /// Linear scan returning the first point closer than epsilon, else appending; adding (1,
        /// 0.0005) after (1, 0) returns the existing index.
        /// </summary>
        public int AddPoint(Vector2 point, float epsilon = 0.001f)
        {
            float epsilonSq = epsilon * epsilon;
            for (int i = 0; i < points.Count; i++)
            {
                if ((points[i] - point).sqrMagnitude < epsilonSq)
                    return i;
            }

            points.Add(point);
            return points.Count - 1;
        }

        public Vector2 PointOnEdge(int edge, float t)
        {
            return edges[edge].Lerp(t);
        }

        public void Clear()
        {
            edges.Clear();
            points.Clear();
            polygons.Clear();
        }

        /// <summary>
        /// Maps each point index to its edges, sorted by the angle they leave that point at. Edges
        /// stored with the point as bi are flipped, so every direction leads away from it. Atan2
        /// orders them counterclockwise from −π to π; edges going east, north and west sort in that
        /// order.
        /// </summary>
        public Dictionary<int, List<Edge>> AngleSortedPointConnectivity()
        {
            var connectivity = new Dictionary<int, List<Edge>>();
            foreach (var e in edges)
            {
                connectivity.SetDefaultNew(e.ai).Add(e);
                connectivity.SetDefaultNew(e.bi).Add(e);
            }

            foreach (var key in connectivity.Keys.ToList())
            {
                connectivity[key] = connectivity[key].OrderBy(x =>
                {
                    Vector2 d = x.delta;
                    if (x.bi == key)
                        d = -d;
                    return Mathf.Atan2(d.y, d.x);
                }).ToList();
            }

            return connectivity;
        }
    }

    /// <summary>
    /// Segment math shared by Line and Edge; a and b are virtual, so delta and the helpers use
    /// whichever endpoint storage the subclass has.
    /// </summary>
    private abstract class EdgeBase
    {
        public virtual Vector2 a { get; }
        public virtual Vector2 b { get; }

        public Vector2 delta
        {
            get { return b - a; }
        }

        /// <summary>
        /// Projects c onto the segment and clamps to [0, 1]; with a (0, 0), b (10, 0) and c (3, 5)
        /// it returns 0.3.
        /// </summary>
        public float ClosestPointParameter(Vector2 c)
        {
            c -= a;
            return Mathf.Clamp01(Vector2.Dot(delta, c) / delta.sqrMagnitude);
        }

        public Vector2 Lerp(float t)
        {
            return Vector2.Lerp(a, b, t);
        }

        // x is the parameter along this edge, y the parameter along the other edge
        public Vector2 Intersect(EdgeBase other)
        {
            Vector2 otherStart = other.a;
            Vector2 start = a;
            Vector2 otherDir = other.b - other.a;
            Vector2 dir = b - a;
            // Solves for the crossing of the two infinite lines, so values outside [0, 1] put it
            // beyond an end; a zero denominator returns (0, 0).
            float denom = ExtensionMethods.Cross(otherDir, dir);
            if (denom == 0)
                return Vector2.zero;
            Vector2 diff = start - otherStart;
            float otherT = ExtensionMethods.Cross(diff, dir) / denom;
            return new Vector2(ExtensionMethods.Cross(diff, otherDir) / denom, otherT);
        }
    }

    /// <summary>
    /// Segment with its own endpoints, for trial roads and inset lines that are not in the Geo.
    /// </summary>
    private class Line : EdgeBase
    {
        private Vector2 _a;
        private Vector2 _b;

        public Line(Vector2 a, Vector2 b)
        {
            _a = a;
            _b = b;
        }

        public override Vector2 a
        {
            get { return _a; }
        }

        public override Vector2 b
        {
            get { return _b; }
        }
    }

    /// <summary>
    /// Segment whose ends are indices into owner.points; splitting rewrites ai in place.
    /// </summary>
    private class Edge : EdgeBase
    {
        public Geo owner;
        public int ai;
        public int bi;

        public override Vector2 a
        {
            get { return owner.points[ai]; }
        }

        public override Vector2 b
        {
            get { return owner.points[bi]; }
        }

        /// <summary>
        /// Both ends go through AddPoint, so they merge with existing points within 0.001.
        /// </summary>
        public Edge(Geo owner, Vector2 a, Vector2 b)
        {
            this.owner = owner;
            ai = owner.AddPoint(a);
            bi = owner.AddPoint(b);
        }

        public Edge(Geo owner, int ai, int bi)
        {
            this.owner = owner;
            this.ai = ai;
            this.bi = bi;
        }
    }

    /// <summary>
    /// Closed loop of point indices; while inset is nonzero, Vertex pushes each corner along its
    /// insetVectors entry by inset, moving the outline without changing the shared points.
    /// </summary>
    private class Polygon : IEquatable<Polygon>
    {
        public Geo owner;
        public List<int> vertices;
        public float inset;
        public List<Vector2> insetVectors = new List<Vector2>();

        public Polygon(Geo owner, List<int> vertices)
        {
            this.owner = owner;
            this.vertices = vertices;
        }

        /// <summary>
        /// Stores at each corner a unit bisector divided by the sine of the angle between edge and
        /// bisector, so an inset of d moves each edge about d. A right-angle corner gets length
        /// 1/sin 45° ≈ 1.41.
        /// </summary>
        public void CalculateTangents()
        {
            if (inset != 0)
            {
                Debug.LogWarning("Don't recompute tangents on meshes with active insets. Unexpected results.");
            }

            inset = 0;
            insetVectors.Clear();
            int count = vertices.Count;
            insetVectors.AddRange(Enumerable.Repeat(Vector2.zero, count));
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                Vector2 origin = Vertex(next);
                Vector2 toPrev = (Vertex(i) - origin).normalized;
                Vector2 toNext = (Vertex((i + 2) % count) - origin).normalized;
                Vector2 bisector;
                // Beyond 120° between the edge directions, the sum would be short and unstable, so
                // the perpendicular of their difference is used.
                if (Vector2.Dot(toPrev, toNext) < -0.5f)
                {
                    bisector = new Vector2(toNext.y - toPrev.y, toPrev.x - toNext.x).normalized;
                }
                else
                {
                    bisector = (toPrev + toNext).normalized;
                    // Flips the bisector according to which way the outline turns at this corner.
                    if (ExtensionMethods.Cross(toNext, toPrev) > 0)
                        bisector = -bisector;
                }

                float cos = Vector2.Dot(toPrev, bisector);
                float sin = Mathf.Sqrt(Mathf.Clamp01(1 - cos * cos));
                // At very sharp corners (sin ≤ 0.1) the vector stays unit length instead of
                // growing tenfold or more.
                if (sin > 0.1f)
                    bisector /= sin;
                // Stored at next because this pass's corner is next, not i.
                insetVectors[next] = bisector;
            }
        }

        /// <summary>
        /// Replaces each index with the point at its current inset position, then clears the inset
        /// so Vertex returns those points as they are.
        /// </summary>
        public void Freeze()
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                vertices[i] = owner.AddPoint(Vertex(i));
            }

            insetVectors.Clear();
            inset = 0;
        }

        public Vector2 Vertex(int i)
        {
            if (inset == 0)
                return owner.points[vertices[i]];
            return owner.points[vertices[i]] + insetVectors[i] * inset;
        }

        public Vector2 Vertex(int i, float insetOverride)
        {
            return owner.points[vertices[i]] + insetVectors[i] * insetOverride;
        }

        /// <summary>
        /// Equal when counts match and every index here appears in the other, regardless of order
        /// or start; [1, 2, 3] equals [3, 1, 2] and its reverse.
        /// </summary>
        public bool Equals(Polygon other)
        {
            if (vertices.Count != other.vertices.Count)
                return false;
            for (int i = 0; i < vertices.Count; i++)
            {
                if (!other.vertices.Contains(vertices[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Trapezoid sum of Δx times mean y over the inset corners; with y up it is positive for
        /// clockwise loops, e.g. (0,0), (0,1), (1,1), (1,0) gives 1.
        /// </summary>
        public float SignedArea()
        {
            int count = vertices.Count;
            float area = 0;
            for (int i = 0; i < count; i++)
            {
                Vector2 cur = Vertex(i);
                Vector2 next = Vertex((i + 1) % count);
                area += (next.x - cur.x) * ((next.y + cur.y) * 0.5f);
            }

            return area;
        }
    }

    /// <summary>
    /// A point lying on an edge and its parameter along it, ordered by t when the edge is split.
    /// </summary>
    private struct Split
    {
        public int pid;
        public float t;

        public Split(int pid, float t)
        {
            this.pid = pid;
            this.t = t;
        }
    }

    /// <summary>
    /// Triangle list with no shared vertices: each Quad or Tri appends fresh vertices with matching
    /// uv and colour entries, and indices just count up.
    /// </summary>
    private class Output
    {
        public List<Vector3> vertices = new List<Vector3>();
        public List<Vector2> uvs = new List<Vector2>();
        public List<Color> colors = new List<Color>();
        public List<int> indices = new List<int>();

        public void Clear()
        {
            vertices.Clear();
            uvs.Clear();
            colors.Clear();
            indices.Clear();
        }

        /// <summary>
        /// Emits triangles bl-br-tr and bl-tr-tl. UVs are in world lengths along the bottom and
        /// left edges, so texture scale is the same across quads; a 2 × 3 quad reaches (2, 3).
        /// </summary>
        public void Quad(Vector3 bl, Vector3 br, Vector3 tl, Vector3 tr, Color color)
        {
            int start = vertices.Count;
            vertices.Add(bl);
            vertices.Add(br);
            vertices.Add(tr);
            vertices.Add(bl);
            vertices.Add(tr);
            vertices.Add(tl);
            Vector2 right = Vector2.right * (br - bl).magnitude;
            Vector2 up = Vector2.up * (tl - bl).magnitude;
            uvs.Add(Vector2.zero);
            uvs.Add(right);
            uvs.Add(right + up);
            uvs.Add(Vector2.zero);
            uvs.Add(right + up);
            uvs.Add(up);
            for (int i = 0; i < 6; i++)
            {
                indices.Add(start + i);
                colors.Add(color);
            }
        }

        /// <summary>
        /// One triangle; the tip's u is half the base width and its v its height above bl.
        /// </summary>
        public void Tri(Vector3 bl, Vector3 tip, Vector3 br, Color color)
        {
            int start = vertices.Count;
            vertices.Add(bl);
            vertices.Add(tip);
            vertices.Add(br);
            Vector2 right = Vector2.right * (br - bl).magnitude;
            Vector2 up = Vector2.up * (tip.y - bl.y);
            uvs.Add(Vector2.zero);
            uvs.Add(right * 0.5f + up);
            uvs.Add(right);
            for (int i = 0; i < 3; i++)
            {
                indices.Add(start + i);
                colors.Add(color);
            }
        }

        public Mesh GenerateMesh()
        {
            var result = new Mesh
            {
                // 32-bit indices, as a city passes the 65536 vertices that 16 bits reach.
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = vertices.ToArray(),
                colors = colors.ToArray(),
                uv = uvs.ToArray(),
                triangles = indices.ToArray()
            };
            // No vertex is shared between triangles, so the recalculated normals give each face
            // flat shading.
            result.RecalculateNormals();
            result.RecalculateTangents();
            return result;
        }
    }
}
