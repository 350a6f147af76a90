// The plain stand-in for Rhino 9 (RhinoCommon), not Rhino itself: see README.md.
// Meshes of triangles and quads, and the meshing of Breps, SubD cages and closed polylines.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public sealed class MeshingParameters : IDisposable
    {
        /// <summary>
        /// Each call gives a new object with no settings, and the meshing in this stub never reads
        /// it.
        /// </summary>
        public static MeshingParameters Default => new();
        public void Dispose() { }
    }

    public readonly record struct MeshFace(int A, int B, int C, int D)
    {
        public bool IsQuad => C != D;
        internal int[] Corners => IsQuad ? [A, B, C, D] : [A, B, C];
    }

    public sealed class MeshVertexList
    {
        internal readonly List<Point3d> Items = [];
        /// <summary>
        /// Only a flag here: vertices are held as double-precision points either way.
        /// </summary>
        public bool UseDoublePrecisionVertices { get; set; }
        public int Count => Items.Count;
        public int Add(Point3d vertex) { Items.Add(vertex); return Items.Count - 1; }
        public Point3d Point3dAt(int index) => Items[index];
    }

    public sealed class MeshFaceList(Mesh mesh) : IEnumerable<MeshFace>
    {
        internal readonly List<MeshFace> Items = [];
        public int Count => Items.Count;
        public int AddFace(int vertex1, int vertex2, int vertex3) => Add(new(vertex1, vertex2, vertex3, vertex3));
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => Add(new(vertex1, vertex2, vertex3, vertex4));

        /// <summary>-1 for an index outside the vertices or a corner repeated.</summary>
        int Add(MeshFace face)
        {
            var corners = face.Corners;
            if (corners.Any(i => i < 0 || i >= mesh.Vertices.Count) || corners.Distinct().Count() != corners.Length) return -1;
            Items.Add(face);
            return Items.Count - 1;
        }

        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Mesh : GeometryBase
    {
        public Mesh() => Faces = new(this);
        public MeshVertexList Vertices { get; } = new();
        public MeshFaceList Faces { get; }

        public override ObjectType ObjectType => ObjectType.Mesh;
        internal override IEnumerable<Point3d> Points => Vertices.Items;
        public override bool IsValid => IsValidWithLog(out _);

        /// <summary>Valid when it has faces and every face has area.</summary>
        public bool IsValidWithLog(out string log)
        {
            var bad = Faces.Items.FindIndex(f => f.Corners.Select(Vertices.Point3dAt).ToList() is var p && Vector3d.CrossProduct(p[1] - p[0], p[^1] - p[0]).Length <= 1e-12
                && (!f.IsQuad || Vector3d.CrossProduct(p[2] - p[1], p[3] - p[2]).Length <= 1e-12));
            log = Faces.Count == 0 ? "Mesh has no faces." : bad >= 0 ? $"Mesh face {bad} has no area." : !base.IsValid ? "Mesh has an invalid vertex." : "";
            return log.Length == 0;
        }

        /// <summary>Directed edges of every face, keyed by their undirected vertex pair.</summary>
        Dictionary<(int, int), List<(int Face, bool Forward)>> EdgeUses()
        {
            var uses = new Dictionary<(int, int), List<(int, bool)>>();
            for (var f = 0; f < Faces.Count; f++)
            {
                var c = Faces.Items[f].Corners;
                for (var i = 0; i < c.Length; i++)
                {
                    int a = c[i], b = c[(i + 1) % c.Length];
                    var key = a < b ? (a, b) : (b, a);
                    if (!uses.TryGetValue(key, out var list)) uses[key] = list = [];
                    list.Add((f, a < b));
                }
            }
            return uses;
        }

        public bool IsManifold(bool topologicalTest, out bool isOriented, out bool hasBoundary)
        {
            // The topologicalTest argument is ignored; edges are matched by vertex index alone.
            var uses = EdgeUses().Values;
            isOriented = uses.All(u => u.Count != 2 || u[0].Forward != u[1].Forward);
            hasBoundary = uses.Any(u => u.Count == 1);
            return uses.All(u => u.Count <= 2);
        }

        /// <summary>Turns faces so that each shared edge runs both ways, from the first face of each piece.</summary>
        public int UnifyNormals()
        {
            var uses = EdgeUses(); var flip = new bool?[Faces.Count]; var flipped = 0;
            var neighbours = uses.Values.Where(u => u.Count == 2).SelectMany(u => new[] { (u[0], u[1]), (u[1], u[0]) }).ToLookup(p => p.Item1.Face);
            for (var seed = 0; seed < Faces.Count; seed++)
            {
                if (flip[seed] is not null) continue;
                flip[seed] = false; var queue = new Queue<int>([seed]);
                while (queue.TryDequeue(out var f))
                    foreach (var (mine, other) in neighbours[f])
                        if (flip[other.Face] is null)
                        {
                            // Same direction on a shared edge means the neighbour turns unless this face did.
                            flip[other.Face] = (mine.Forward == other.Forward) != flip[f];
                            queue.Enqueue(other.Face);
                        }
            }
            for (var f = 0; f < Faces.Count; f++) if (flip[f] == true) { FlipFace(f); flipped++; }
            return flipped;
        }

        void FlipFace(int f) { var c = Faces.Items[f].Corners.Reverse().ToArray(); Faces.Items[f] = c.Length == 4 ? new(c[0], c[1], c[2], c[3]) : new(c[0], c[1], c[2], c[2]); }

        /// <summary>+1 for a closed mesh facing outward, -1 inward, 0 when open.</summary>
        public int SolidOrientation()
        {
            if (!IsManifold(true, out var oriented, out var boundary) || !oriented || boundary || Faces.Count == 0) return 0;
            var volume = Faces.Items.Sum(f =>
            {
                var p = f.Corners.Select(i => Vertices.Point3dAt(i) - Point3d.Origin).ToArray();
                return Enumerable.Range(1, p.Length - 2).Sum(i => p[0] * Vector3d.CrossProduct(p[i], p[i + 1]));
            });
            return Math.Sign(volume);
        }

        public bool Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            // Only face orientation changes. Vertex and face normals are not stored in this stub,
            // so those flags do nothing, and the result is always true.
            if (faceOrientation) for (var f = 0; f < Faces.Count; f++) FlipFace(f);
            return true;
        }

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh(); copy.Vertices.UseDoublePrecisionVertices = Vertices.UseDoublePrecisionVertices;
            copy.Vertices.Items.AddRange(Vertices.Items); copy.Faces.Items.AddRange(Faces.Items);
            return copy;
        }
        public override GeometryBase Duplicate() => DuplicateMesh();
        public override bool Transform(Transform xform) { for (var i = 0; i < Vertices.Count; i++) Vertices.Items[i] = xform.Apply(Vertices.Items[i]); return true; }

        /// <summary>One triangle mesh of all the Brep's faces.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            // The meshing parameters are ignored; each face is split into triangles over its own
            // corner points alone.
            var mesh = new Mesh(); var index = new Dictionary<(long, long, long), int>();
            int At(Point3d p) => index.TryGetValue(Key.Of(p), out var i) ? i : index[Key.Of(p)] = mesh.Vertices.Add(p);
            foreach (var (a, b, c) in brep.Triangles()) mesh.Faces.AddFace(At(a), At(b), At(c));
            return mesh.Faces.Count == 0 ? [] : [mesh];
        }

        /// <summary>The control net of the cage, at any level.</summary>
        public static Mesh? CreateFromSubD(SubD subd, int displayDensity)
        {
            // displayDensity is ignored, and the result is the control net itself, not the mesh of
            // the limit surface that RhinoCommon gives. Faces of more than four corners are fanned
            // into triangles.
            var mesh = new Mesh(); var index = new Dictionary<uint, int>();
            foreach (var v in subd.Vertices) index[v.Id] = mesh.Vertices.Add(v.ControlNetPoint);
            foreach (var f in subd.Faces)
            {
                var c = Enumerable.Range(0, f.VertexCount).Select(i => index[f.VertexAt(i).Id]).ToArray();
                if (c.Length == 3) mesh.Faces.AddFace(c[0], c[1], c[2]);
                else if (c.Length == 4) mesh.Faces.AddFace(c[0], c[1], c[2], c[3]);
                else for (var i = 1; i + 1 < c.Length; i++) mesh.Faces.AddFace(c[0], c[i], c[i + 1]);
            }
            return mesh.Faces.Count == 0 ? null : mesh;
        }

        /// <summary>Triangles over a closed planar polyline, using its own points only.</summary>
        public static Mesh? CreateFromClosedPolyline(Polyline polyline)
        {
            if (polyline.Count < 4 || polyline[0] != polyline[^1]) return null;
            var ring = polyline.Take(polyline.Count - 1).ToList();
            var mesh = new Mesh();
            foreach (var p in ring) mesh.Vertices.Add(p);
            var order = ring.Select((p, i) => (Key.Of(p), i)).ToDictionary(e => e.Item1, e => e.i);
            foreach (var (a, b, c) in new BrepFaceData([ring]).Triangles()) mesh.Faces.AddFace(order[Key.Of(a)], order[Key.Of(b)], order[Key.Of(c)]);
            return mesh;
        }
    }
}
