// The plain stand-in for Rhino 9 (RhinoCommon), not Rhino itself: see README.md.
// A SubD is its control cage: vertices, edges and faces with their component ids and tags.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public enum SubDEdgeTag { Smooth = 1, Crease = 2 }
    public enum SubDVertexTag { Smooth = 1, Crease = 2, Corner = 3, Dart = 4 }

    public sealed class SubDCreationOptions
    {
        public static SubDCreationOptions Smooth => new();
    }

    public sealed class SubDVertex
    {
        internal SubDVertex? next;
        internal SubDVertex(uint id, Point3d point, SubDVertexTag tag) => (Id, ControlNetPoint, Tag) = (id, point, tag);
        public uint Id { get; }
        public Point3d ControlNetPoint { get; set; }
        public SubDVertexTag Tag { get; internal set; }
        public SubDVertex? Next => next;
    }

    public sealed class SubDEdge
    {
        internal SubDEdge(uint id, SubDVertex from, SubDVertex to, SubDEdgeTag tag) => (Id, VertexFrom, VertexTo, Tag) = (id, from, to, tag);
        public uint Id { get; }
        public SubDVertex VertexFrom { get; }
        public SubDVertex VertexTo { get; }
        public int FaceCount { get; internal set; }
        public SubDEdgeTag Tag { get; internal set; }
    }

    public sealed class SubDFace
    {
        readonly SubDVertex[] vertices;
        internal SubDFace(uint id, SubDVertex[] corners) => (Id, vertices) = (id, corners);
        public uint Id { get; }
        public int VertexCount => vertices.Length;
        public SubDVertex VertexAt(int index) => vertices[index];
    }

    /// <summary>One table of cage components: enumerable in order, and found by id.</summary>
    public class SubDComponentList<T>(List<T> items, Func<T, uint> id) : IEnumerable<T>
    {
        internal readonly List<T> Items = items;
        public int Count => Items.Count;
        public T? Find(uint componentId) => Items.FirstOrDefault(item => id(item) == componentId);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class SubDVertexList(List<SubDVertex> items) : SubDComponentList<SubDVertex>(items, v => v.Id)
    {
        public SubDVertex? First => Items.FirstOrDefault();
    }

    public sealed class SubDEdgeList(List<SubDEdge> items) : SubDComponentList<SubDEdge>(items, e => e.Id)
    {
        public void SetEdgeTags(IEnumerable<SubDEdge> edges, SubDEdgeTag tag) { foreach (var edge in edges) if (Items.Contains(edge)) edge.Tag = tag; }
    }

    public class SubD : GeometryBase
    {
        /// <summary>A cage from vertices (id, point, tag), edges (id, from id, to id, tag) and faces (id,
        /// corner ids); each edge's face count comes from the faces.</summary>
        internal SubD(IEnumerable<(uint Id, Point3d Point, SubDVertexTag Tag)> vertices, IEnumerable<(uint Id, uint From, uint To, SubDEdgeTag Tag)> edges, IEnumerable<(uint Id, uint[] Corners)> faces)
        {
            var byId = vertices.Select(v => new SubDVertex(v.Id, v.Point, v.Tag)).ToDictionary(v => v.Id);
            var list = byId.Values.ToList();
            for (var i = 0; i + 1 < list.Count; i++) list[i].next = list[i + 1];
            Vertices = new(list);
            Faces = new([.. faces.Select(f => new SubDFace(f.Id, [.. f.Corners.Select(c => byId[c])]))], f => f.Id);
            Edges = new([.. edges.Select(e => new SubDEdge(e.Id, byId[e.From], byId[e.To], e.Tag))]);
            var uses = Faces.SelectMany(f => Enumerable.Range(0, f.VertexCount).Select(i => Pair(f.VertexAt(i).Id, f.VertexAt((i + 1) % f.VertexCount).Id)))
                .GroupBy(p => p).ToDictionary(g => g.Key, g => g.Count());
            foreach (var edge in Edges) edge.FaceCount = uses.GetValueOrDefault(Pair(edge.VertexFrom.Id, edge.VertexTo.Id));
        }

        static (uint, uint) Pair(uint a, uint b) => a < b ? (a, b) : (b, a);

        public SubDVertexList Vertices { get; }
        public SubDEdgeList Edges { get; }
        public SubDComponentList<SubDFace> Faces { get; }

        public override ObjectType ObjectType => ObjectType.SubD;
        internal override IEnumerable<Point3d> Points => Vertices.Select(v => v.ControlNetPoint);
        public bool IsSolid => Faces.Count > 0 && Edges.All(e => e.FaceCount == 2);
        public override bool IsValid => Faces.Count > 0 && Faces.All(f => f.VertexCount >= 3) && Edges.All(e => e.FaceCount >= 1) && base.IsValid;

        /// <summary>Vertex, face and edge ids from 1 in the mesh's order; edges with one face are creased.</summary>
        public static SubD? CreateFromMesh(Mesh mesh, SubDCreationOptions options)
        {
            // The options are ignored in this stub, whereas Rhino uses them to choose creases and
            // corners.
            if (mesh.Faces.Count == 0) return null;
            var faces = mesh.Faces.Items.Select((f, i) => ((uint)i + 1, f.Corners.Select(c => (uint)c + 1).ToArray())).ToList();
            var edges = new List<(uint, uint, uint, SubDEdgeTag)>(); var seen = new Dictionary<(uint, uint), int>();
            foreach (var corner in faces.Select(f => f.Item2)) for (var i = 0; i < corner.Length; i++)
            {
                uint a = corner[i], b = corner[(i + 1) % corner.Length];
                if (seen.TryAdd(Pair(a, b), 1)) edges.Add(((uint)edges.Count + 1, a, b, SubDEdgeTag.Smooth)); else seen[Pair(a, b)]++;
            }
            var subd = new SubD(mesh.Vertices.Items.Select((p, i) => ((uint)i + 1, p, SubDVertexTag.Smooth)), edges, faces);
            foreach (var edge in subd.Edges) if (edge.FaceCount == 1) edge.Tag = SubDEdgeTag.Crease;
            subd.UpdateAllTagsAndSectorCoefficients();
            return subd;
        }

        /// <summary>Vertex tags from the creased edges at each vertex: none smooth, one a dart, two a crease, more a corner.</summary>
        public bool UpdateAllTagsAndSectorCoefficients()
        {
            // Only vertex tags are set; no sector coefficients exist in this stub, unlike Rhino.
            foreach (var v in Vertices)
                v.Tag = Edges.Count(e => e.Tag == SubDEdgeTag.Crease && (e.VertexFrom == v || e.VertexTo == v)) switch
                { 0 => SubDVertexTag.Smooth, 1 => SubDVertexTag.Dart, 2 => SubDVertexTag.Crease, _ => SubDVertexTag.Corner };
            return true;
        }

        /// <summary>
        /// Empty because this stub caches nothing, while Rhino drops its cached evaluation here.
        /// </summary>
        public void ClearEvaluationCache() { }

        public override GeometryBase Duplicate() => new SubD(Vertices.Select(v => (v.Id, v.ControlNetPoint, v.Tag)),
            Edges.Select(e => (e.Id, e.VertexFrom.Id, e.VertexTo.Id, e.Tag)), Faces.Select(f => (f.Id, Enumerable.Range(0, f.VertexCount).Select(i => f.VertexAt(i).Id).ToArray())));

        public override bool Transform(Transform xform)
        {
            if (!xform.IsValid) return false;
            foreach (var v in Vertices) v.ControlNetPoint = xform.Apply(v.ControlNetPoint);
            return true;
        }
    }
}
