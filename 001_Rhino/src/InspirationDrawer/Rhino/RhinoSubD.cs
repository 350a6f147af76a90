/*
 * Builds, inspects and edits Rhino SubD objects from JSON requests. InspectCage reports a SubD's
 * control vertices and edges by component ID, and Edit takes those IDs to move control points and
 * change crease tags on a duplicate. Create accepts either explicit cage vertices with triangle or
 * quad faces, or ordered section rings that CreateSectionCage turns into a quad cage with optional
 * triangulated caps. The cage is checked, assembled into a Mesh, converted with
 * SubD.CreateFromMesh and then creased. Every numeric input passes through Number, and each
 * returned SubD first passes ValidateSubD; a SubD that fails a later check is disposed before the
 * exception propagates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using IndexedPoint = System.ValueTuple<Rhino.Geometry.Point3d, int>;

namespace InspirationDrawer.Rhino
{
    internal static class RhinoSubD
    {
        /// <summary>
        /// Per-request limits. Edit reuses the vertex limit for control point edits and the crease
        /// limit for crease edits.
        /// </summary>
        private const int MaxCageVertices = 384, MaxCageFaces = 512, MaxCreaseEdges = 128;

        /// <summary>
        /// Returns an anonymous object for serialization: each control vertex with its ID and
        /// control net point, and each edge with its endpoint vertex IDs. These IDs are the ones
        /// Edit looks up.
        /// </summary>
        internal static object InspectCage(RhinoObject item, string units)
        {
            if (item.Geometry is not SubD subD) throw new ArgumentException("Inspect needs an existing SubD object ID.");
            var vertices = new List<object>(subD.Vertices.Count);
            // SubD vertices form a linked list, so they are walked through First and Next rather
            // than indexed.
            for (var vertex = subD.Vertices.First; vertex != null; vertex = vertex.Next)
                vertices.Add(new { vertexId = vertex.Id, point = Coordinates(vertex.ControlNetPoint) });
            return new
            {
                units,
                objectId = item.Id,
                objectType = "SubD",
                isSolid = subD.IsSolid,
                cageVertices = vertices,
                cageEdges = subD.Edges.Select(edge => new
                {
                    edgeId = edge.Id,
                    from = edge.VertexFrom.Id,
                    to = edge.VertexTo.Id,
                    crease = edge.Tag == SubDEdgeTag.Crease,
                    boundary = edge.FaceCount == 1
                }).ToArray()
            };
        }

        /// <summary>Create a SubD from an ordered, connected manifold cage.</summary>
        internal static SubD Create(JsonObject input)
        {
            // A missing or false requireClosed means open cages are allowed.
            var requireClosed = input["requireClosed"]?.GetValue<bool>() == true;
            Point3d[] points;
            int[][] faceIndices;
            if (input["sections"] is JsonArray sections)
            {
                // Sections and an explicit cage are mutually exclusive, so a request cannot mix
                // both.
                if (input["cageVertices"] != null || input["cageFaces"] != null)
                    throw new ArgumentException("Provide either sections or an explicit cage, not both.");
                (points, faceIndices) = CreateSectionCage(sections, requireClosed);
            }
            else
            {
                // Vertex count must be 3–384 and face count 1–512; either array missing also fails
                // here.
                if (input["cageVertices"] is not JsonArray rawVertices || rawVertices.Count is < 3 or > MaxCageVertices
                    || input["cageFaces"] is not JsonArray rawFaces || rawFaces.Count is < 1 or > MaxCageFaces)
                    throw new ArgumentException($"A SubD cage needs 3–{MaxCageVertices} vertices and 1–{MaxCageFaces} faces.");
                points = rawVertices.Select((value, index) => ReadCageValue(
                    $"cageVertices[{index}]", () => Point(value))).ToArray();
                faceIndices = rawFaces.Select((value, index) => ReadCageValue(
                    $"cageFaces[{index}]", () => CageIndices(value, 3, 4, points.Length))).ToArray();
            }
            // Points are grouped by exact coordinate equality. Uniqueness matters twice: adjoining
            // faces must share one index, and the crease step maps SubD control points back to
            // cage indices by coordinate.
            var duplicatePoints = points.Select((point, index) => new IndexedPoint(point, index)).GroupBy(entry => entry.Item1)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicatePoints != null) throw new ArgumentException("Duplicate cageVertices at indices "
                + string.Join(", ", duplicatePoints.Take(8).Select(entry => entry.Item2)) + ". Use one shared vertex index in the adjoining faces.");
            var mesh = new Mesh();
            try
            {
                // Double precision keeps mesh vertices equal to the input points, which the
                // coordinate lookup during creasing relies on.
                mesh.Vertices.UseDoublePrecisionVertices = true;
                foreach (var point in points) mesh.Vertices.Add(point);
            var used = new HashSet<int>();
            // Maps each undirected edge to the faces that use it, plus whether each face runs it
            // from the lower index to the higher. The flags are used only for error messages.
            var edgeUsage = new Dictionary<(int A, int B), List<(int Face, bool SameOrientation)>>();
            var seenFaceLoops = new HashSet<(int Start, int A, int B, int C)>();
            for (var faceIndex = 0; faceIndex < faceIndices.Length; faceIndex++)
            {
                var indexes = faceIndices[faceIndex];
                // A face repeating an earlier vertex cycle, rotated or reversed, is skipped
                // silently. It then adds nothing to used vertices or edge usage.
                if (!seenFaceLoops.Add(FaceLoop(indexes))) continue;
                used.UnionWith(indexes);
                var added = indexes.Length == 3
                    ? mesh.Faces.AddFace(indexes[0], indexes[1], indexes[2])
                    : mesh.Faces.AddFace(indexes[0], indexes[1], indexes[2], indexes[3]);
                if (added < 0) throw new ArgumentException($"Rhino rejected cageFaces[{faceIndex}]. Supply an ordered triangle or quad with distinct vertices.");
                for (var edge = 0; edge < indexes.Length; edge++)
                {
                    var start = indexes[edge];
                    var end = indexes[(edge + 1) % indexes.Length];
                    var key = UndirectedEdge(start, end);
                    if (!edgeUsage.TryGetValue(key, out var uses)) edgeUsage[key] = uses = new List<(int, bool)>();
                    // For faces oriented consistently, a shared edge runs in opposite directions,
                    // so its two flags differ. For example, face [0,1,2] gives (0,1) true, and
                    // face [1,0,3] gives (0,1) false.
                    uses.Add((faceIndex, start < end));
                }
            }
            // Reports up to eight vertex indices that no face references.
            if (used.Count != points.Length)
                throw new ArgumentException("Unused cageVertices indices: " + string.Join(", ", Enumerable.Range(0, points.Length).Where(index => !used.Contains(index)).Take(8))
                    + ". Reference them in cageFaces, or remove them and update face and crease indices.");
            foreach (var (edge, uses) in edgeUsage)
            {
                // Three or more faces on one edge cannot form a manifold cage.
                if (uses.Count > 2) throw new ArgumentException($"Non-manifold edge {edge} is shared by cageFaces indices {string.Join(", ", uses.Take(8).Select(face => face.Face))}. At most two faces may share an edge.");
            }
            if (!mesh.IsValidWithLog(out var invalidLog))
            {
                invalidLog ??= "";
                // Rhino's validity log is cut to 400 characters to keep the message short.
                throw new ArgumentException("Invalid cage mesh. " + invalidLog[..Math.Min(invalidLog.Length, 400)].Trim() + " Check for degenerate or crossed cageFaces.");
            }
            // The topological manifold check also reports orientability and whether naked boundary
            // edges exist. Those results decide the orientation repair and the closed-cage check.
            if (!mesh.IsManifold(true, out var orientable, out var boundaryTopology)) throw new ArgumentException("The cage contains non-manifold connections. Check for coincident vertices or overlapping faces.");
            if (!orientable)
            {
                // Rhino first tries to reorient the faces. Only if they are still not orientable
                // is a conflicting pair looked up from the recorded edge directions.
                mesh.UnifyNormals();
                if (!mesh.IsManifold(true, out orientable, out boundaryTopology) || !orientable)
                {
                    var conflict = edgeUsage.FirstOrDefault(entry => entry.Value.Count == 2 && entry.Value[0].SameOrientation == entry.Value[1].SameOrientation);
                    throw new ArgumentException("The cage face directions cannot be made consistent."
                        + (conflict.Value is null ? "" : $" For example, original cageFaces[{conflict.Value[0].Face}] and cageFaces[{conflict.Value[1].Face}] share edge {conflict.Key} in the same direction.")
                        + " Reorder connected faces so each shared edge runs in opposite directions.");
                }
            }
            // Lists up to eight edges used by only one face when a closed SubD was requested.
            if (requireClosed && boundaryTopology)
            {
                var boundary = edgeUsage.Where(entry => entry.Value.Count == 1).Take(8)
                    .Select(entry => $"{entry.Key} on cageFaces[{entry.Value[0].Face}]");
                throw new ArgumentException("The closed SubD request has boundary edges: " + string.Join(", ", boundary) + ". Join or cap the intended boundary.");
            }
            // A closed cage whose normals point inward is flipped so the SubD faces outward.
            if (!boundaryTopology && mesh.SolidOrientation() < 0) mesh.Flip(true, true, true);
            var subD = SubD.CreateFromMesh(mesh, SubDCreationOptions.Smooth) ?? throw new ArgumentException("Rhino could not create a SubD from the cage.");
            try
            {
                if (input["creaseEdges"] is JsonArray creases && creases.Count > 0)
                {
                    if (creases.Count > MaxCreaseEdges) throw new ArgumentException("Too many creases in one step.");
                    // SubD edges are identified by matching their control points back to cage
                    // indices. This depends on the exact, duplicate-free points checked earlier.
                    var byPoint = points.Select((point, index) => new IndexedPoint(point, index)).ToDictionary(entry => entry.Item1, entry => entry.Item2);
                    var nativeEdges = subD.Edges.ToDictionary(edge => UndirectedEdge(byPoint[edge.VertexFrom.ControlNetPoint],
                        byPoint[edge.VertexTo.ControlNetPoint]));
                    var updated = creases.Select(crease =>
                    {
                        var index = CageIndices(crease, 2, 2, points.Length);
                        if (!nativeEdges.TryGetValue(UndirectedEdge(index[0], index[1]), out var edge))
                            throw new ArgumentException("Each crease must follow an edge shared by the specified cage vertices.");
                        return edge;
                    }).DistinctBy(edge => edge.Id).ToArray();
                    subD.Edges.SetEdgeTags(updated, SubDEdgeTag.Crease);
                    // The tags are read back so a tag Rhino silently refused is reported as an
                    // error.
                    if (updated.Any(edge => edge.Tag != SubDEdgeTag.Crease)) throw new InvalidOperationException("Rhino could not apply the requested creases.");
                }
                ValidateSubD(subD, requireClosed);
                return subD;
            }
            catch { subD.Dispose(); throw; }
            }
            finally
            {
                mesh?.Dispose();
            }
        }

        /// <summary>
        /// Builds a key that is the same for every rotation and direction of a face loop. It starts
        /// at the smallest index, and the smaller neighbour goes first. Example: quad [5,2,7,3] and
        /// its reverse [3,7,2,5] both give (2,5,3,7). Triangle [4,1,9] gives (1,4,9,-1).
        /// </summary>
        static (int Start, int First, int Second, int Max) FaceLoop(int[] face)
        {
            var start = Array.IndexOf(face, face.Min());
            var next = (start + 1) % face.Length;
            var previous = (start + face.Length - 1) % face.Length;
            return (face[start], Math.Min(face[next], face[previous]),
                face.Length == 3 ? Math.Max(face[next], face[previous]) : face[(start + 2) % 4],
                face.Length == 3 ? -1 : Math.Max(face[next], face[previous]));
        }

        /// <summary>Create a one-to-one cage. Rings follow the input direction, leaving SubD in charge of fairness.</summary>
        static (Point3d[] Points, int[][] Faces) CreateSectionCage(JsonArray sections, bool closed)
        {
            // Accepts 2–12 rings, each with 3–80 points.
            if (sections.Count is < 2 or > 12) throw new ArgumentException("Provide 2–12 ordered SubD sections.");
            var rings = sections.Select((node, index) =>
            {
                if (node is not JsonArray array || array.Count is < 3 or > 80)
                    throw new ArgumentException($"sections[{index}] needs 3–80 ordered vertices, without a repeated endpoint.");
                return array.Select((point, vertex) => ReadCageValue(
                    $"sections[{index}][{vertex}]", () => Point(point))).ToArray();
            }).ToArray();
            var width = rings[0].Length;
            // All rings need the same point count, and the total is capped at 384. For example,
            // twelve rings of 32 points use exactly 384.
            if (width * rings.Length > MaxCageVertices || rings.Any(ring => ring.Length != width))
                throw new ArgumentException($"Sections need equal vertex counts and at most {MaxCageVertices} total vertices.");
            var faces = new List<int[]>();
            // Each ring is closed around its circumference, and consecutive rings are joined by
            // quads. With width 4, ring 0, vertex 3 wraps to give the face [3,0,4,7]. This yields
            // (rings − 1) × width quads.
            for (var ring = 0; ring + 1 < rings.Length; ring++) for (var vertex = 0; vertex < width; vertex++)
            {
                var next = (vertex + 1) % width;
                faces.Add(new[] { ring * width + vertex, ring * width + next, (ring + 1) * width + next, (ring + 1) * width + vertex });
            }
            // Only a closed request caps the first and last rings, adding width − 2 triangles at
            // each end.
            if (closed)
            {
                AddSectionCap(rings[0], 0, faces);
                AddSectionCap(rings[^1], width * (rings.Length - 1), faces);
            }
            if (faces.Count > MaxCageFaces) throw new ArgumentException($"Sections generate more than {MaxCageFaces} cage faces.");
            return (rings.SelectMany(ring => ring).ToArray(), faces.ToArray());
        }

        /// <summary>Add a native planar cap. Its ear triangles do not introduce new SubD control vertices.</summary>
        static void AddSectionCap(Point3d[] ring, int offset, List<int[]> faces)
        {
            // Appending the first point closes the polyline for the cap triangulation.
            var outline = new Polyline(ring) { ring[0] };
            using var cap = Mesh.CreateFromClosedPolyline(outline);
            // Exactly ring.Length − 2 triangles means the cap uses only the ring's own points,
            // with none added.
            if (cap is null || !cap.IsValid || cap.Faces.Count != ring.Length - 2)
                throw new ArgumentException("Cannot cap a SubD section. Use a simple outline with consistent vertex order.");
            var mapped = new int[cap.Vertices.Count];
            for (var index = 0; index < mapped.Length; index++)
            {
                var point = cap.Vertices.Point3dAt(index);
                // Cap vertices are matched back to ring points at single precision, so float
                // rounding in the cap mesh still finds the original point.
                var original = Array.FindIndex(ring, p => (float)p.X == (float)point.X && (float)p.Y == (float)point.Y && (float)p.Z == (float)point.Z);
                if (original < 0) throw new ArgumentException("The cap could not keep the section's original vertices.");
                mapped[index] = offset + original;
            }
            // Every ring point must map to a distinct cap vertex. Otherwise two cap vertices
            // collapsed onto one ring index.
            if (mapped.Distinct().Count() != ring.Length) throw new ArgumentException("The cap could not keep the section's original vertex indices.");
            foreach (var face in cap.Faces) faces.Add(new[] { mapped[face.A], mapped[face.B], mapped[face.C] });
        }

        /// <summary>
        /// Applies control point moves and crease tag changes to a duplicate, leaving the original
        /// untouched. At least one edit is required.
        /// </summary>
        internal static SubD Edit(SubD original, JsonObject input)
        {
            var cageEdits = input["cageEdits"] as JsonArray ?? new JsonArray();
            var creaseEdits = input["creaseEdits"] as JsonArray ?? new JsonArray();
            if (cageEdits.Count > MaxCageVertices || creaseEdits.Count > MaxCreaseEdges || cageEdits.Count + creaseEdits.Count == 0)
                throw new ArgumentException("Provide at least one control point or crease edit within the step limits.");
            var subD = (SubD)original.Duplicate();
            try
            {
                var edited = new HashSet<uint>();
                foreach (var node in cageEdits)
                {
                    var id = ComponentId(node?["vertexId"]);
                    var vertex = subD.Vertices.Find(id);
                    // A vertex ID may appear only once per request. IDs come from InspectCage.
                    if (vertex is null || !edited.Add(id)) throw new ArgumentException($"Control vertex {id} is missing or repeated. Inspect the target's control cage.");
                    vertex.ControlNetPoint = Point(node?["point"]);
                }
                var editedEdges = new HashSet<uint>();
                var edits = creaseEdits.Select(node =>
                {
                    var id = ComponentId(node?["edgeId"]);
                    var edge = subD.Edges.Find(id);
                    if (edge is null || !editedEdges.Add(id)) throw new ArgumentException($"Control edge {id} is missing or repeated. Inspect the target's control cage.");
                    var crease = node?["crease"]?.GetValue<bool>() ?? throw new ArgumentException("Specify the new crease state.");
                    // Edges with a single face cannot be made smooth, so a request to smooth one
                    // fails.
                    if (!crease && edge.FaceCount == 1) throw new ArgumentException("Open boundary edges must remain creased.");
                    return (Edge: edge, Tag: crease ? SubDEdgeTag.Crease : SubDEdgeTag.Smooth);
                }).ToArray();
                // SetEdgeTags takes one tag per call, so edits are grouped by their target tag.
                foreach (var group in edits.GroupBy(edit => edit.Tag)) subD.Edges.SetEdgeTags(group.Select(edit => edit.Edge), group.Key);
                if (edits.Any(edit => (edit.Edge.Tag == SubDEdgeTag.Crease) != (edit.Tag == SubDEdgeTag.Crease)))
                    throw new InvalidOperationException("Rhino could not update the requested creases.");
                // A solid original must stay solid even when requireClosed is absent.
                ValidateSubD(subD, original.IsSolid || input["requireClosed"]?.GetValue<bool>() == true);
                return subD;
            }
            catch { subD.Dispose(); throw; }
        }

        static void ValidateSubD(SubD subd, bool requireClosed)
        {
            // Tags, sector coefficients and cached evaluation are refreshed after edits, before
            // validity, bounds and solidity are checked.
            subd.UpdateAllTagsAndSectorCoefficients();
            subd.ClearEvaluationCache();
            if (!subd.IsValid || !subd.GetBoundingBox(true).IsValid || requireClosed && !subd.IsSolid)
                throw new ArgumentException("The operation did not produce the requested valid SubD. Check the cage topology, dimensions and edge tags.");
        }

        static uint ComponentId(JsonNode value)
        {
            // IDs must be whole numbers from 1 to uint.MaxValue, so 0 and fractions such as 2.5
            // are rejected.
            var raw = Number(value, 1, uint.MaxValue);
            if (Math.Truncate(raw) != raw) throw new ArgumentException("A component ID must be an integer.");
            return (uint)raw;
        }

        /// <summary>
        /// Rethrows argument, invalid-operation and format errors with the JSON path as a prefix,
        /// for example "cageFaces[2]: …", keeping the original as the inner exception.
        /// </summary>
        static T ReadCageValue<T>(string path, Func<T> read)
        {
            try { return read(); }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException)
            { throw new ArgumentException(path + ": " + exception.Message, exception); }
        }

        /// <summary>
        /// Reads min–max distinct integer indices, each in 0..vertexCount−1. Faces use 3–4 indices
        /// and creases exactly 2.
        /// </summary>
        static int[] CageIndices(JsonNode value, int min, int max, int vertexCount)
        {
            if (value is not JsonArray array || array.Count < min || array.Count > max)
                throw new ArgumentException("Cage faces must have three or four vertices and crease edges exactly two.");
            var indices = array.Select(index =>
            {
                var raw = Number(index, 0, vertexCount - 1);
                if (Math.Truncate(raw) != raw) throw new ArgumentException("Cage vertex indices must be integers.");
                return (int)raw;
            }).ToArray();
            if (indices.Distinct().Count() != indices.Length) throw new ArgumentException("A face or crease cannot repeat a vertex.");
            return indices;
        }

        internal static double[] Coordinates(Point3d point) => new[] { point.X, point.Y, point.Z };

        static Point3d Point(JsonNode value)
        {
            if (value is not JsonArray array || array.Count != 3) throw new ArgumentException("An XYZ array needs exactly three numbers.");
            // Each coordinate must lie within ±100000.
            return new Point3d(Number(array[0], -100000, 100000), Number(array[1], -100000, 100000), Number(array[2], -100000, 100000));
        }

        /// <summary>
        /// Null, non-finite and out-of-range values all raise ArgumentException.
        /// </summary>
        static double Number(JsonNode node, double min, double max)
        {
            if (node is null) throw new ArgumentException("A numeric argument is missing.");
            var value = node.GetValue<double>();
            if (!double.IsFinite(value) || value < min || value > max) throw new ArgumentException("A numeric argument is out of range.");
            return value;
        }

        /// <summary>
        /// Orders an index pair so both directions share one key, for example (7,3) becomes (3,7).
        /// </summary>
        static (int, int) UndirectedEdge(int a, int b) => a < b ? (a, b) : (b, a);
    }
}
