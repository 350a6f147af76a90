// The plain stand-in for Rhino 9 (RhinoCommon), not Rhino itself: see README.md.
// Brep Booleans: a BSP-tree union and difference of the triangulated solids, split into connected pieces.
namespace Rhino.Geometry
{
    /// <summary>
    /// Booleans here run on each Brep's triangles against a fixed plane tolerance of 1e-5, so the
    /// caller's tolerance plays no part, and every result comes back as flat polygon faces.
    /// RhinoCommon computes Booleans on the exact surfaces at the tolerance it is given.
    /// </summary>
    internal sealed class Csg
    {
        const double Epsilon = 1e-5;

        sealed record Polygon(List<Point3d> Points, Vector3d Normal, double W)
        {
            internal static Polygon From(List<Point3d> points)
            {
                var n = Vector3d.CrossProduct(points[1] - points[0], points[2] - points[0]).Unit();
                return new(points, n, n * (points[0] - Point3d.Origin));
            }
            internal Polygon Flipped() => new(Enumerable.Reverse(Points).ToList(), -Normal, -W);
        }

        readonly List<Polygon> polygons;
        Csg(List<Polygon> list) => polygons = list;

        internal static Csg Solid(Brep brep) => new([.. brep.Triangles()
            .Where(t => Vector3d.CrossProduct(t.B - t.A, t.C - t.A).Length > 1e-12)
            .Select(t => Polygon.From([t.A, t.B, t.C]))]);

        internal static Csg Union(Csg a, Csg b)
        {
            Node na = new(a.polygons), nb = new(b.polygons);
            na.ClipTo(nb); nb.ClipTo(na); nb.Invert(); nb.ClipTo(na); nb.Invert();
            na.Build(nb.All());
            return new(na.All());
        }

        internal static Csg Difference(Csg a, Csg b)
        {
            Node na = new(a.polygons), nb = new(b.polygons);
            na.Invert(); na.ClipTo(nb); nb.ClipTo(na); nb.Invert(); nb.ClipTo(na); nb.Invert();
            na.Build(nb.All()); na.Invert();
            return new(na.All());
        }

        /// <summary>The result's polygons, their coinciding points welded, as one Brep a connected piece.</summary>
        internal static Brep[] Pieces(Csg solid)
        {
            var welded = new Dictionary<(long, long, long), Point3d>();
            var faces = solid.polygons.Select(p => Brep.Face([.. p.Points.Select(q => welded.TryAdd(Key.Of(q), q) ? q : welded[Key.Of(q)])]))
                .OfType<BrepFaceData>().Where(f => f.Area().Length > 1e-10).ToList();
            return [.. Brep.Connected(faces).Select(piece => new Brep(piece))];
        }

        static void Split(Polygon polygon, Polygon plane, List<Polygon> coplanarFront, List<Polygon> coplanarBack, List<Polygon> front, List<Polygon> back)
        {
            const int Coplanar = 0, Front = 1, Back = 2, Spanning = 3;
            var types = polygon.Points.Select(p => plane.Normal * (p - Point3d.Origin) - plane.W is var t && t < -Epsilon ? Back : t > Epsilon ? Front : Coplanar).ToList();
            var type = types.Aggregate(0, (all, t) => all | t);
            switch (type)
            {
                case Coplanar: (plane.Normal * polygon.Normal > 0 ? coplanarFront : coplanarBack).Add(polygon); break;
                case Front: front.Add(polygon); break;
                case Back: back.Add(polygon); break;
                default:
                    List<Point3d> f = [], b = [];
                    for (var i = 0; i < polygon.Points.Count; i++)
                    {
                        var j = (i + 1) % polygon.Points.Count;
                        Point3d vi = polygon.Points[i], vj = polygon.Points[j];
                        if (types[i] != Back) f.Add(vi);
                        if (types[i] != Front) b.Add(vi);
                        if ((types[i] | types[j]) == Spanning)
                        {
                            var t = (plane.W - plane.Normal * (vi - Point3d.Origin)) / (plane.Normal * (vj - vi));
                            var v = vi + (vj - vi) * t;
                            f.Add(v); b.Add(v);
                        }
                    }
                    if (f.Count >= 3) front.Add(polygon with { Points = f });
                    if (b.Count >= 3) back.Add(polygon with { Points = b });
                    break;
            }
        }

        sealed class Node
        {
            Polygon? plane;
            Node? front, back;
            List<Polygon> polygons = [];

            internal Node(List<Polygon> list) => Build(list);

            internal void Invert()
            {
                polygons = [.. polygons.Select(p => p.Flipped())];
                plane = plane?.Flipped();
                front?.Invert(); back?.Invert();
                (front, back) = (back, front);
            }

            List<Polygon> Clip(List<Polygon> list)
            {
                if (plane is null) return [.. list];
                List<Polygon> f = [], b = [];
                foreach (var p in list) Split(p, plane, f, b, f, b);
                return [.. front is null ? f : front.Clip(f), .. back is null ? [] : back.Clip(b)];
            }

            internal void ClipTo(Node other)
            {
                polygons = other.Clip(polygons);
                front?.ClipTo(other); back?.ClipTo(other);
            }

            internal List<Polygon> All() => [.. polygons, .. front?.All() ?? [], .. back?.All() ?? []];

            internal void Build(List<Polygon> list)
            {
                if (list.Count == 0) return;
                plane ??= list[0];
                List<Polygon> f = [], b = [];
                foreach (var p in list) Split(p, plane, polygons, polygons, f, b);
                if (f.Count > 0) (front ??= new([])).Build(f);
                if (b.Count > 0) (back ??= new([])).Build(b);
            }
        }
    }
}
