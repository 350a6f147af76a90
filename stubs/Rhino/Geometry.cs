// The plain stand-in for Rhino 9 (RhinoCommon), not Rhino itself: see README.md.
// Geometry objects. Every curve is a polyline inside; surfaces hold the planar faces they will give a Brep.
using Rhino.DocObjects;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, SubD = 0x40000, Extrusion = 0x40000000
    }
}

namespace Rhino.Geometry
{
    public enum CurveKnotStyle { UniformPeriodic = 3 }

    public abstract class GeometryBase : IDisposable
    {
        public abstract ObjectType ObjectType { get; }
        public virtual bool IsValid => Points.Any() && Points.All(p => p.IsValid);
        /// <summary>
        /// The accurate flag is ignored here. The box always spans the stored points, whereas
        /// RhinoCommon may return a looser box when the flag is false.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Points);
        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xform);
        /// <summary>A CRC-32 of every coordinate, chained from the given value.</summary>
        public uint DataCRC(uint currentRemainder)
        {
            var crc = ~currentRemainder;
            foreach (var p in Points) foreach (var value in new[] { p.X, p.Y, p.Z })
                foreach (var b in BitConverter.GetBytes(value))
                {
                    crc ^= b;
                    for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            return ~crc;
        }
        /// <summary>
        /// Empty in this stub. In RhinoCommon, Dispose releases the native geometry that the
        /// managed object wraps.
        /// </summary>
        public void Dispose() { }
        /// <summary>Every point that fixes the shape, in a stable order.</summary>
        internal abstract IEnumerable<Point3d> Points { get; }
    }

    /// <summary>A curve as the polyline through its points; a closed one repeats its first point last.</summary>
    public class Curve : GeometryBase
    {
        internal List<Point3d> Vertices;
        internal Curve(IEnumerable<Point3d> points) => Vertices = [.. points];

        public override ObjectType ObjectType => ObjectType.Curve;
        public override bool IsValid => Vertices.Count >= 2 && base.IsValid;
        public bool IsClosed => Vertices.Count > 3 && Vertices[0].EpsilonEquals(Vertices[^1], 1e-9);
        public virtual bool IsPeriodic => false;
        public bool IsPlanar(double tolerance) => Planes.Fit(Vertices) is { } plane && Vertices.All(p => Math.Abs((p - plane.Origin) * plane.Normal) <= tolerance);
        public override GeometryBase Duplicate() => new Curve(Vertices);
        public override bool Transform(Transform xform) { Vertices = [.. Vertices.Select(xform.Apply)]; return true; }
        internal override IEnumerable<Point3d> Points => Vertices;

        /// <summary>The closed periodic curve through the points (Catmull-Rom spans of PerSpan samples); the
        /// last point repeats the first.</summary>
        public static Curve? CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots)
        {
            var p = points.ToList();
            // The degree argument is ignored, and every knot style but UniformPeriodic gives null.
            // RhinoCommon builds a NURBS curve of the requested degree for its other knot styles
            // too.
            if (knots != CurveKnotStyle.UniformPeriodic || p.Count < 4 || p[0] != p[^1]) return null;
            p.RemoveAt(p.Count - 1);
            var n = p.Count; var samples = new List<Point3d>();
            for (var i = 0; i < n; i++)
            {
                Point3d a = p[(i + n - 1) % n], b = p[i], c = p[(i + 1) % n], d = p[(i + 2) % n];
                for (var k = 0; k < Sampling.PerSpan; k++)
                {
                    double t = (double)k / Sampling.PerSpan, t2 = t * t, t3 = t2 * t;
                    double wa = (-t3 + 2 * t2 - t) / 2, wb = (3 * t3 - 5 * t2 + 2) / 2, wc = (-3 * t3 + 4 * t2 + t) / 2, wd = (t3 - t2) / 2;
                    samples.Add(new(wa * a.X + wb * b.X + wc * c.X + wd * d.X, wa * a.Y + wb * b.Y + wc * c.Y + wd * d.Y, wa * a.Z + wb * b.Z + wc * c.Z + wd * d.Z));
                }
            }
            samples.Add(samples[0]);
            return new NurbsCurve(samples, true);
        }
    }

    public class LineCurve(Point3d from, Point3d to) : Curve([from, to]);

    public class PolylineCurve(IEnumerable<Point3d> points) : Curve(points);

    public class NurbsCurve : Curve
    {
        readonly bool periodic;
        internal NurbsCurve(IEnumerable<Point3d> points, bool periodic) : base(points) => this.periodic = periodic;
        public override bool IsPeriodic => periodic;
        public override GeometryBase Duplicate() => new NurbsCurve(Vertices, periodic);
    }

    public class PolyCurve : Curve
    {
        readonly List<Curve> segments = [];
        public PolyCurve() : base([]) { }

        public int SegmentCount => segments.Count;
        public Curve SegmentCurve(int index) => (Curve)segments[index].Duplicate();
        public bool Append(Curve curve) => Append(curve.Vertices);
        public bool Append(Line line) => Append([line.From, line.To]);
        public bool Append(Arc arc) => Append(arc.Points());

        /// <summary>Joins a segment to the end; false when the curve is closed already or the segment starts
        /// away from the end. Within the model tolerance its start is moved onto the end.</summary>
        bool Append(List<Point3d> points)
        {
            if (points.Count < 2 || IsClosed || Vertices.Count > 0 && Vertices[^1].DistanceTo(points[0]) > 0.01) return false;
            if (Vertices.Count > 0) points = [Vertices[^1], .. points.Skip(1)];
            segments.Add(new Curve(points));
            Vertices = [.. Vertices.SkipLast(1), .. points];
            return true;
        }

        public override GeometryBase Duplicate() { var copy = new PolyCurve(); foreach (var s in segments) copy.Append(s); return copy; }
        public override bool Transform(Transform xform) { foreach (var s in segments) s.Transform(xform); return base.Transform(xform); }
    }

    /// <summary>A surface as the planar faces it will give a Brep.</summary>
    public class Surface : GeometryBase
    {
        internal readonly List<BrepFaceData> Faces;
        internal Surface(List<BrepFaceData> faces) => Faces = faces;
        public override ObjectType ObjectType => ObjectType.Surface;
        public override GeometryBase Duplicate() => new Surface(Faces);
        /// <summary>
        /// Always false in this stub. RhinoCommon transforms a surface and returns true on success.
        /// </summary>
        public override bool Transform(Transform xform) => false;
        internal override IEnumerable<Point3d> Points => Faces.SelectMany(f => f.Points);

        /// <summary>The ruled side of a profile swept along a vector: one face a segment.</summary>
        public static Surface? CreateExtrusion(Curve profile, Vector3d direction) =>
            profile.Vertices.Count < 2 ? null : new Surface(Brep.Strips(profile.Vertices, [.. profile.Vertices.Select(p => p + direction)]));

        public Brep ToBrep() => new(Faces);
    }

    public class RevSurface : Surface
    {
        RevSurface(List<BrepFaceData> faces) : base(faces) { }

        /// <summary>The profile turned about the axis line, PerTurn spans a full turn. A profile point on the
        /// axis stays one point, so the strips there close into triangles.</summary>
        public static RevSurface? Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
        {
            var axis = axisOfRevolution.To - axisOfRevolution.From;
            var sweep = endAngleRadians - startAngleRadians;
            if (!axis.Unitize() || !(sweep > 0) || sweep > 2 * Math.PI + 1e-12 || revoluteCurve.Vertices.Count < 2) return null;
            var fullTurn = sweep >= 2 * Math.PI - 1e-12;
            var steps = Math.Max(1, (int)Math.Ceiling(sweep / (2 * Math.PI) * Sampling.PerTurn - 1e-9));
            var rings = Enumerable.Range(0, fullTurn ? steps : steps + 1).Select(i => revoluteCurve.Vertices.Select(p =>
            {
                var offset = p - axisOfRevolution.From; var radial = offset - axis * (offset * axis);
                return radial.Length <= 1e-9 ? p : Geometry.Transform.Rotation(startAngleRadians + sweep * i / steps, axis, axisOfRevolution.From).Apply(p);
            }).ToList()).ToList();
            if (fullTurn) rings.Add(rings[0]);
            var faces = new List<BrepFaceData>();
            for (var i = 0; i < steps; i++) faces.AddRange(Brep.Strips(rings[i], rings[i + 1]));
            return new RevSurface(faces);
        }
    }

    public class Extrusion : GeometryBase
    {
        internal Point3d Start, End;
        internal Vector3d Up;
        internal readonly List<List<Point3d>> Profiles = [];
        internal bool Capped;

        public override ObjectType ObjectType => ObjectType.Extrusion;
        public int ProfileCount => Profiles.Count;
        public int CapCount => Capped ? 2 : 0;
        public override bool IsValid => Profiles.Count > 0 && Start.DistanceTo(End) > 0 && base.IsValid;
        internal override IEnumerable<Point3d> Points => [Start, End, .. Profiles.SelectMany(p => p)];

        /// <summary>Profiles are drawn in the frame whose Y is up and Z the path.</summary>
        public bool SetPathAndUp(Point3d a, Point3d b, Vector3d up)
        {
            var z = b - a;
            if (!z.Unitize() || Math.Abs(up.Unit() * z) > 1e-9 || !up.Unitize()) return false;
            (Start, End, Up) = (a, b, up);
            return true;
        }

        public bool SetOuterProfile(Curve outerProfile, bool cap)
        {
            if (!outerProfile.IsClosed || Profiles.Count > 0) return false;
            Profiles.Add([.. outerProfile.Vertices]); Capped = cap;
            return true;
        }

        public bool AddInnerProfile(Curve innerProfile)
        {
            if (!innerProfile.IsClosed || Profiles.Count == 0) return false;
            Profiles.Add([.. innerProfile.Vertices]);
            return true;
        }

        /// <summary>Side faces of every profile first, then the start and end caps, each with one outer loop
        /// and one inner loop a hole.</summary>
        public Brep ToBrep(bool splitKinkyFaces)
        {
            // splitKinkyFaces is ignored, so faces are never split at kinks. RhinoCommon can split
            // them when the flag is true.
            var z = End - Start; var frame = new Plane(Start, Vector3d.CrossProduct(Up, z.Unit()), Up);
            var bottom = Profiles.Select(p => p.Select(q => frame.PointAt(q.X, q.Y, q.Z)).ToList()).ToList();
            var top = bottom.Select(p => p.Select(q => q + z).ToList()).ToList();
            var faces = bottom.SelectMany((p, i) => Brep.Strips(p, top[i])).ToList();
            if (Capped)
            {
                faces.Add(new([.. bottom.Select(p => Enumerable.Reverse(p.SkipLast(1)).ToList())]));
                faces.Add(new([.. top.Select(p => p.SkipLast(1).ToList())]));
            }
            return new Brep(faces);
        }

        public override GeometryBase Duplicate()
        {
            var copy = new Extrusion { Start = Start, End = End, Up = Up, Capped = Capped };
            copy.Profiles.AddRange(Profiles.Select(p => p.ToList()));
            return copy;
        }

        /// <summary>
        /// Always false in this stub, whereas RhinoCommon transforms an extrusion.
        /// </summary>
        public override bool Transform(Transform xform) => false;
    }

    /// <summary>Plane fitting for polygons (Newell's method).</summary>
    internal static class Planes
    {
        internal static Plane? Fit(IReadOnlyList<Point3d> points)
        {
            if (points.Count < 2) return null;
            var normal = new Vector3d();
            for (var i = 0; i < points.Count; i++)
            {
                Point3d a = points[i], b = points[(i + 1) % points.Count];
                normal += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            var center = new Point3d(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));
            if (normal.Unitize()) return new Plane(center, normal);
            // Collinear points: any plane through their line will do.
            var line = points[^1] - points[0];
            return line.Unitize() ? new Plane(center, Math.Abs(line.Z) < 0.9 ? Vector3d.CrossProduct(line, Vector3d.ZAxis) : Vector3d.CrossProduct(line, Vector3d.XAxis)) : null;
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public sealed class CurveIntersections : IDisposable
    {
        internal CurveIntersections(int count) => Count = count;
        public int Count { get; }
        public void Dispose() { }
    }

    public static class Intersection
    {
        /// <summary>Crossings between segments of a planar curve that are not neighbours.</summary>
        public static CurveIntersections? CurveSelf(Curve curve, double tolerance)
        {
            // The tolerance is ignored and only a count of proper crossings is kept. RhinoCommon
            // reports each intersection event with its points and parameters. A curve with no
            // fitted plane gives null here.
            if (Planes.Fit(curve.Vertices) is not { } plane) return null;
            var p = curve.Vertices.Select(q => (X: (q - plane.Origin) * plane.XAxis, Y: (q - plane.Origin) * plane.YAxis)).ToList();
            var n = p.Count - 1; var count = 0;
            static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            for (var i = 0; i < n; i++) for (var j = i + 2; j < n; j++)
            {
                if (curve.IsClosed && i == 0 && j == n - 1) continue;
                double d1 = Cross(p[j], p[j + 1], p[i]), d2 = Cross(p[j], p[j + 1], p[i + 1]), d3 = Cross(p[i], p[i + 1], p[j]), d4 = Cross(p[i], p[i + 1], p[j + 1]);
                if (d1 * d2 < 0 && d3 * d4 < 0) count++;
            }
            return new CurveIntersections(count);
        }
    }
}
