// The plain stand-in for Rhino 9 (RhinoCommon), not Rhino itself: see README.md.
// A Brep is a list of planar polygon faces; vertices, edges, trims and loops are derived from them.
using Clipper2Lib;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }
    public enum EdgeAdjacency { None, Naked, Interior, NonManifold }
    public enum BrepLoopType { Unknown, Outer, Inner }
    /// <summary>
    /// Only Normal and Straight are declared here, with RhinoCommon's values; RhinoCommon's
    /// LoftType also has Loose, Tight and Uniform, among others.
    /// </summary>
    public enum LoftType { Normal = 0, Straight = 3 }

    /// <summary>One planar face: its outer loop first, then its holes; the right-hand normal of the outer
    /// loop points out of the solid, and holes run the other way.</summary>
    internal sealed record BrepFaceData(List<List<Point3d>> Loops)
    {
        internal BrepFaceData Map(Func<Point3d, Point3d> map) => new([.. Loops.Select(l => l.Select(map).ToList())]);
        internal Plane? Plane => Planes.Fit(Loops[0]);
        internal IEnumerable<Point3d> Points => Loops.SelectMany(l => l);

        /// <summary>Area vector: normal times area, holes subtracted.</summary>
        internal Vector3d Area()
        {
            var sum = new Vector3d();
            foreach (var loop in Loops) for (var i = 0; i < loop.Count; i++)
                sum += Vector3d.CrossProduct(loop[i] - Point3d.Origin, loop[(i + 1) % loop.Count] - Point3d.Origin) * 0.5;
            return sum;
        }

        /// <summary>Triangles over the face, wound with it, made by Clipper2 from the face's own points.</summary>
        internal IEnumerable<(Point3d A, Point3d B, Point3d C)> Triangles()
        {
            if (Loops.Count == 1 && Loops[0].Count == 3) return [(Loops[0][0], Loops[0][1], Loops[0][2])];
            var normal = Area(); var plane = new Plane(Loops[0][0], normal);
            var byKey = new Dictionary<(long, long), Point3d>();
            var paths = new PathsD(Loops.Select(loop => new PathD(loop.Select(p =>
            {
                var q = new PointD((p - plane.Origin) * plane.XAxis, (p - plane.Origin) * plane.YAxis);
                byKey.TryAdd((Key.Of(q.x), Key.Of(q.y)), p);
                return q;
            }))));
            if (Clipper.Triangulate(paths, Key.Digits, out var solution, true) != TriangulateResult.success || solution.Count == 0)
                return Loops[0].Skip(1).SkipLast(1).Select((p, i) => (Loops[0][0], p, Loops[0][i + 2]));
            return solution.Select(t => t.Select(q => byKey.TryGetValue((Key.Of(q.x), Key.Of(q.y)), out var p) ? p : plane.PointAt(q.x, q.y)).ToArray())
                .Select(t => Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]) * normal >= 0 ? (t[0], t[1], t[2]) : (t[0], t[2], t[1]));
        }
    }

    /// <summary>Points are matched by rounding to a micrometre's thousandth.</summary>
    internal static class Key
    {
        internal const int Digits = 6;
        internal static long Of(double value) => (long)Math.Round(value * 1e6);
        internal static (long, long, long) Of(Point3d p) => (Of(p.X), Of(p.Y), Of(p.Z));
    }

    public sealed class BrepFace
    {
        internal readonly BrepFaceData Data;
        internal BrepFace(BrepFaceData data) => Data = data;
        public IReadOnlyList<BrepLoop> Loops => [.. Data.Loops.Select((_, i) => new BrepLoop(i == 0 ? BrepLoopType.Outer : BrepLoopType.Inner))];
        public bool IsPlanar(double tolerance) => Data.Plane is { } plane && Data.Loops.All(l => l.All(p => Math.Abs((p - plane.Origin) * plane.Normal) <= tolerance));
    }

    public sealed record BrepLoop(BrepLoopType LoopType);
    public sealed record BrepEdge(EdgeAdjacency Valence);

    /// <summary>A count of derived components (vertices, trims or loops).</summary>
    public sealed record BrepComponents(int Count);

    public class Brep : GeometryBase
    {
        internal List<BrepFaceData> FaceData;
        Topology? topology;
        List<(Point3d A, Point3d B, Point3d C)>? triangles;

        internal Brep(IEnumerable<BrepFaceData> faces) => FaceData = [.. faces];

        public override ObjectType ObjectType => ObjectType.Brep;
        internal override IEnumerable<Point3d> Points => FaceData.SelectMany(f => f.Points);

        /// <summary>Every face flat within a millionth of the Brep's size, and every loop at least a triangle.</summary>
        public override bool IsValid
        {
            get
            {
                var box = GetBoundingBox(true); var tolerance = 1e-6 * (1 + box.Max.DistanceTo(box.Min));
                return FaceData.Count > 0 && FaceData.All(f => f.Loops.All(l => l.Count >= 3) && new BrepFace(f).IsPlanar(tolerance)) && base.IsValid;
            }
        }

        public IReadOnlyList<BrepFace> Faces => [.. FaceData.Select(f => new BrepFace(f))];
        public IReadOnlyList<BrepEdge> Edges => Topo.Edges;
        public BrepComponents Vertices => new(Topo.Vertices);
        public BrepComponents Trims => new(Topo.Trims);
        public BrepComponents Loops => new(FaceData.Sum(f => f.Loops.Count));
        public bool IsSolid => FaceData.Count > 0 && Topo.Closed;
        public bool IsManifold => Topo.Edges.All(e => e.Valence != EdgeAdjacency.NonManifold);
        public BrepSolidOrientation SolidOrientation => !IsSolid ? BrepSolidOrientation.None
            : SignedVolume() is var v && v > 0 ? BrepSolidOrientation.Outward : v < 0 ? BrepSolidOrientation.Inward : BrepSolidOrientation.Unknown;

        Topology Topo => topology ??= new Topology(FaceData);

        internal static BrepFaceData? Face(params Point3d[] points)
        {
            var loop = new List<Point3d>();
            foreach (var p in points) if (loop.Count == 0 || Key.Of(loop[^1]) != Key.Of(p)) loop.Add(p);
            if (loop.Count > 1 && Key.Of(loop[0]) == Key.Of(loop[^1])) loop.RemoveAt(loop.Count - 1);
            return loop.Count >= 3 ? new([loop]) : null;
        }

        /// <summary>Ruled faces between corresponding points of two point lists; a quad that is not flat is
        /// split into two triangles.</summary>
        internal static List<BrepFaceData> Strips(IReadOnlyList<Point3d> a, IReadOnlyList<Point3d> b)
        {
            var faces = new List<BrepFaceData?>();
            for (var i = 0; i + 1 < a.Count; i++)
            {
                var quad = Face(a[i], a[i + 1], b[i + 1], b[i]);
                if (quad is null || quad.Loops[0].Count == 3 || new BrepFace(quad).IsPlanar(1e-9 * (1 + a[i].DistanceTo(b[i + 1])))) faces.Add(quad);
                else { faces.Add(Face(a[i], a[i + 1], b[i + 1])); faces.Add(Face(a[i], b[i + 1], b[i])); }
            }
            return [.. faces.OfType<BrepFaceData>()];
        }

        internal double SignedVolume() => FaceData.Sum(f => (f.Loops[0][0] - Point3d.Origin) * f.Area()) / 3;

        public void Flip() { FaceData = [.. FaceData.Select(f => new BrepFaceData([.. f.Loops.Select(l => Enumerable.Reverse(l).ToList())]))]; Changed(); }
        public Brep DuplicateBrep() => new(FaceData.Select(f => f.Map(p => p)));
        public override GeometryBase Duplicate() => DuplicateBrep();

        public override bool Transform(Transform xform)
        {
            if (!xform.IsValid) return false;
            FaceData = [.. FaceData.Select(f => f.Map(xform.Apply))];
            if (xform.Determinant < 0) Flip();
            Changed();
            return true;
        }

        public bool IsDuplicate(Brep other, double tolerance) =>
            FaceData.Count == other.FaceData.Count && FaceData.Zip(other.FaceData).All(pair => pair.First.Loops.Count == pair.Second.Loops.Count
                && pair.First.Loops.Zip(pair.Second.Loops).All(l => l.First.Count == l.Second.Count && l.First.Zip(l.Second).All(p => p.First.DistanceTo(p.Second) <= tolerance)));

        /// <summary>A planar face for every planar loop of naked edges, wound against its neighbours; null when
        /// there was nothing to cap.</summary>
        public Brep? CapPlanarHoles(double tolerance)
        {
            var caps = Topo.NakedLoops().Where(loop => new BrepFace(new([loop])).IsPlanar(tolerance)).Select(loop => new BrepFaceData([loop])).ToList();
            return caps.Count == 0 ? null : new Brep([.. FaceData, .. caps]);
        }

        public Point3d ClosestPoint(Point3d testPoint) =>
            Triangles().Select(t => ClosestOnTriangle(testPoint, t.A, t.B, t.C)).MinBy(p => p.DistanceToSquared(testPoint));

        /// <summary>Inside by the winding number of the triangulated faces; a point within the tolerance of
        /// the surface is inside unless strictlyIn.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (ClosestPoint(point).DistanceTo(point) <= tolerance) return !strictlyIn;
            var solidAngle = Triangles().Sum(t =>
            {
                Vector3d a = t.A - point, b = t.B - point, c = t.C - point;
                double la = a.Length, lb = b.Length, lc = c.Length;
                return 2 * Math.Atan2(a * Vector3d.CrossProduct(b, c), la * lb * lc + (a * b) * lc + (a * c) * lb + (b * c) * la);
            });
            return Math.Abs(solidAngle) > 2 * Math.PI;
        }

        /// <summary>The faces' triangles, made once until the faces change.</summary>
        internal List<(Point3d A, Point3d B, Point3d C)> Triangles() => triangles ??= [.. FaceData.SelectMany(f => f.Triangles())];

        void Changed() { topology = null; triangles = null; }

        static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) return b;
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) return c;
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            double denominator = 1 / (va + vb + vc);
            return a + ab * (vb * denominator) + ac * (vc * denominator);
        }

        /// <summary>Ruled strips between corresponding points of the sections; sections of unequal counts
        /// are first resampled by length to the largest count.</summary>
        public static Brep[]? CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // The stub ignores start, end, loftType and closed, so every result is an open,
            // straight ruled loft of flat faces between corresponding points. RhinoCommon uses
            // those arguments: it fits a smooth surface for LoftType.Normal, closes the loft when
            // closed is true and takes start and end as end points when they are set.
            var sections = curves.Select(c => c.Vertices).ToList();
            if (sections.Count < 2 || sections.Any(s => s.Count < 2)) return null;
            var count = sections.Max(s => s.Count);
            if (sections.Any(s => s.Count != count)) sections = [.. sections.Select(s => Resample(s, count))];
            var faces = new List<BrepFaceData>();
            for (var i = 0; i + 1 < sections.Count; i++) faces.AddRange(Strips(sections[i], sections[i + 1]));
            return faces.Count == 0 ? null : [new Brep(faces)];
        }

        static List<Point3d> Resample(List<Point3d> points, int count)
        {
            var lengths = new List<double> { 0 };
            for (var i = 1; i < points.Count; i++) lengths.Add(lengths[^1] + points[i].DistanceTo(points[i - 1]));
            return [.. Enumerable.Range(0, count).Select(k =>
            {
                var at = lengths[^1] * k / (count - 1); var i = Math.Max(1, lengths.FindIndex(l => l >= at));
                var span = lengths[i] - lengths[i - 1];
                return k == count - 1 ? points[^1] : points[i - 1] + (points[i] - points[i - 1]) * (span > 0 ? (at - lengths[i - 1]) / span : 0);
            })];
        }

        /// <summary>Joins the Breps that share points into one each.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance) =>
            [.. Connected(brepsToJoin.SelectMany(b => b.FaceData).ToList()).Select(faces => new Brep(faces))];

        /// <summary>
        /// capStart and capEnd are ignored, so the result is the revolved surface's faces as they
        /// stand; RhinoCommon can add a cap at either end when asked.
        /// </summary>
        public static Brep? CreateFromRevSurface(RevSurface surface, bool capStart, bool capEnd) => new(surface.Faces);

        /// <summary>Groups faces that share points, directly or through other faces.</summary>
        internal static List<List<BrepFaceData>> Connected(List<BrepFaceData> faces)
        {
            // JoinBreps uses this grouping and ignores its tolerance, so faces that share even a
            // single point end up in one Brep. RhinoCommon joins only along naked edges that match
            // within the tolerance.
            var parent = Enumerable.Range(0, faces.Count).ToArray();
            int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
            var owner = new Dictionary<(long, long, long), int>();
            for (var i = 0; i < faces.Count; i++) foreach (var p in faces[i].Points)
                if (owner.TryGetValue(Key.Of(p), out var j)) parent[Find(i)] = Find(j); else owner[Key.Of(p)] = i;
            return [.. Enumerable.Range(0, faces.Count).GroupBy(Find).Select(g => g.Select(i => faces[i]).ToList())];
        }

        /// <summary>
        /// The tolerance is ignored here, and a failure does not give null as it does in
        /// RhinoCommon: the result is whatever pieces the triangle Boolean leaves. An empty input
        /// throws from Aggregate, since Aggregate has no seed.
        /// </summary>
        public static Brep[]? CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) =>
            Csg.Pieces(breps.Select(Csg.Solid).Aggregate(Csg.Union));

        /// <summary>
        /// The tolerance is ignored here too, where RhinoCommon uses it for the intersections. With
        /// no cutters, each first Brep comes back rebuilt from its triangles rather than unchanged.
        /// </summary>
        public static Brep[]? CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            var cutters = secondSet.ToList();
            return [.. firstSet.SelectMany(first => Csg.Pieces(cutters.Aggregate(Csg.Solid(first), (body, cutter) => Csg.Difference(body, Csg.Solid(cutter)))))];
        }
    }

    /// <summary>Edges, vertices and trims derived from the faces: segments meet where their points coincide,
    /// and a point of one face lying on another face's segment splits that segment.</summary>
    sealed class Topology
    {
        internal readonly List<BrepEdge> Edges = [];
        internal readonly int Vertices, Trims;
        internal readonly bool Closed;
        readonly List<(Point3d From, Point3d To, bool Naked)> halfEdges = [];

        internal Topology(List<BrepFaceData> faces)
        {
            var points = faces.SelectMany(f => f.Points).DistinctBy(Key.Of).ToList();
            var uses = new Dictionary<((long, long, long), (long, long, long)), (int Forward, int Backward)>();
            var segments = new List<(Point3d, Point3d, (long, long, long) A, (long, long, long) B)>();
            foreach (var loop in faces.SelectMany(f => f.Loops)) for (var i = 0; i < loop.Count; i++)
            {
                Point3d a = loop[i], b = loop[(i + 1) % loop.Count];
                var d = b - a; var length2 = d * d;
                var box = BoundingBox.Of([a, b]);
                var cuts = points.Where(p => p.X >= box.Min.X - 1e-6 && p.X <= box.Max.X + 1e-6 && p.Y >= box.Min.Y - 1e-6 && p.Y <= box.Max.Y + 1e-6
                        && p.Z >= box.Min.Z - 1e-6 && p.Z <= box.Max.Z + 1e-6)
                    .Select(p => (Point: p, T: (p - a) * d / length2))
                    .Where(c => c.T > 0 && c.T < 1 && (a + d * c.T).DistanceTo(c.Point) <= 1e-6 && Key.Of(c.Point) != Key.Of(a) && Key.Of(c.Point) != Key.Of(b))
                    .OrderBy(c => c.T).Select(c => c.Point);
                var chain = new List<Point3d> { a }; chain.AddRange(cuts); chain.Add(b);
                for (var k = 0; k + 1 < chain.Count; k++)
                {
                    var (ka, kb) = (Key.Of(chain[k]), Key.Of(chain[k + 1]));
                    if (ka == kb) continue;
                    var forward = ka.CompareTo(kb) < 0; var edge = forward ? (ka, kb) : (kb, ka);
                    uses.TryGetValue(edge, out var u);
                    uses[edge] = forward ? (u.Forward + 1, u.Backward) : (u.Forward, u.Backward + 1);
                    segments.Add((chain[k], chain[k + 1], ka, kb));
                }
            }
            Trims = segments.Count;
            Vertices = uses.Keys.SelectMany(e => new[] { e.Item1, e.Item2 }).Distinct().Count();
            foreach (var (forward, backward) in uses.Values)
                Edges.Add(new(forward + backward switch { 1 => EdgeAdjacency.Naked, 2 => EdgeAdjacency.Interior, _ => EdgeAdjacency.NonManifold }));
            Closed = uses.Count > 0 && uses.Values.All(u => u.Forward == 1 && u.Backward == 1);
            foreach (var (a, b, ka, kb) in segments)
                halfEdges.Add((a, b, uses[ka.CompareTo(kb) < 0 ? (ka, kb) : (kb, ka)] is var u && u.Forward + u.Backward == 1));
        }

        /// <summary>Loops of naked edges, each walked against its face, as a cap over it must run.</summary>
        internal List<List<Point3d>> NakedLoops()
        {
            var next = halfEdges.Where(h => h.Naked).GroupBy(h => Key.Of(h.To)).ToDictionary(g => g.Key, g => new Queue<Point3d>(g.Select(h => h.From)));
            var loops = new List<List<Point3d>>();
            foreach (var start in next.Keys.ToList())
                while (next[start].Count > 0)
                {
                    var loop = new List<Point3d>(); var key = start;
                    while (next.TryGetValue(key, out var queue) && queue.Count > 0)
                    {
                        var p = queue.Dequeue(); loop.Add(p); key = Key.Of(p);
                        if (key == start) break;
                    }
                    if (loop.Count >= 3 && key == start) loops.Add(loop);
                }
            return loops;
        }
    }

    public sealed class VolumeMassProperties : IDisposable
    {
        VolumeMassProperties(double volume) => Volume = volume;
        public double Volume { get; }
        /// <summary>The enclosed volume of a closed Brep, negative when its faces point inward; null when open.</summary>
        public static VolumeMassProperties? Compute(Brep? brep) => brep is { IsSolid: true } ? new(brep.SignedVolume()) : null;
        /// <summary>
        /// Nothing is released here; in RhinoCommon, Dispose frees the native object.
        /// </summary>
        public void Dispose() { }
    }
}
