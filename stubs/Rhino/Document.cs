// The plain stand-in for Rhino 9 (RhinoCommon), not Rhino itself: see README.md.
// Documents, their tables, and the stand-in's own JSON file (not the openNURBS format).
using System.Drawing;
using System.Text.Json.Nodes;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>
    /// Only None and Millimeters are declared here; RhinoCommon's UnitSystem has many more, such as
    /// Meters and Inches, each with its own value.
    /// </summary>
    public enum UnitSystem { None = 0, Millimeters = 2 }

    public sealed class RhinoDoc : IDisposable
    {
        readonly Archive archive;
        RhinoDoc(Archive model) { archive = model; Objects = new(model); Materials = new(model.Materials); }

        public ObjectTable Objects { get; }
        public MaterialTable Materials { get; }
        public UnitSystem ModelUnitSystem { get => archive.Units; set => archive.Units = value; }
        public double ModelAbsoluteTolerance { get => archive.Tolerance; set => archive.Tolerance = value; }

        /// <summary>
        /// The template path is ignored: every new document starts with one layer, millimetres and
        /// a tolerance of 0.001, whereas RhinoCommon loads the template when a path is given.
        /// </summary>
        public static RhinoDoc CreateHeadless(string? file3dmTemplatePath) => new(new Archive());
        /// <summary>The document in the file, or null when it cannot be read.</summary>
        public static RhinoDoc? OpenHeadless(string file3dmPath) => Archive.Read(file3dmPath) is { } model ? new(model) : null;

        /// <summary>
        /// The options are ignored, so FileVersion selects no format, and true comes back whenever
        /// File.WriteAllBytes does not throw.
        /// </summary>
        public bool Write3dmFile(string path, FileWriteOptions options)
        {
            File.WriteAllBytes(path, archive.ToBytes());
            return true;
        }

        public void Dispose() { }
    }
}

namespace Rhino.DocObjects
{
    /// <summary>
    /// Locked, which RhinoCommon declares as 2, is missing here, so only the other three modes can
    /// be set or read back from the file.
    /// </summary>
    public enum ObjectMode { Normal = 0, Hidden = 1, InstanceDefinitionObject = 3 }
    /// <summary>
    /// RhinoCommon also declares ColorFromMaterial and ColorFromParent here, and MaterialFromParent
    /// in the next enum; this stub has only the first two members of each.
    /// </summary>
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1 }

    public sealed class ObjectAttributes : IDisposable
    {
        public Guid ObjectId { get; set; }
        public string Name { get; set; } = "";
        public ObjectMode Mode { get; set; }
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectMaterialSource MaterialSource { get; set; }
        public int MaterialIndex { get; set; } = -1;
        internal ObjectAttributes Copy() => (ObjectAttributes)MemberwiseClone();
        public void Dispose() { }
    }

    public sealed class Material : IDisposable
    {
        public Guid Id { get; internal set; }
        public string Name { get; set; } = "";
        public Color DiffuseColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public bool IsDeleted { get; internal set; }
        public int MaterialIndex { get; internal set; } = -1;
        public void Dispose() { }
    }

    public sealed class Layer
    {
        public bool IsVisible { get; set; } = true;
    }

    public sealed class RhinoObject
    {
        internal RhinoObject(ObjectAttributes attributes, GeometryBase geometry) => (Attributes, Geometry) = (attributes, geometry);
        public Guid Id => Attributes.ObjectId;
        public string Name => Attributes.Name;
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }

    public sealed class ObjectTable
    {
        readonly Archive archive;
        internal ObjectTable(Archive model) => archive = model;

        public int Count => archive.Objects.Count;
        public IEnumerable<RhinoObject> GetObjectList(ObjectType filter) => [.. archive.Objects.Where(o => (o.Geometry.ObjectType & filter) != 0)];
        public RhinoObject? FindId(Guid id) => archive.Objects.FirstOrDefault(o => o.Id == id);
        public Guid AddBrep(Brep brep, ObjectAttributes? attributes) => archive.Add(brep, attributes);
        public Guid AddSubD(SubD subD, ObjectAttributes? attributes) => archive.Add(subD, attributes);
        public bool Replace(Guid objectId, Brep brep) => Replace(objectId, (GeometryBase)brep);
        public bool Replace(Guid objectId, SubD subD) => Replace(objectId, (GeometryBase)subD);
        /// <summary>
        /// quiet is ignored and the object is simply taken out of the list. In RhinoCommon, quiet
        /// decides whether to report an object that cannot be deleted, such as a locked one.
        /// </summary>
        public bool Delete(Guid objectId, bool quiet) => archive.Objects.RemoveAll(o => o.Id == objectId) == 1;

        bool Replace(Guid objectId, GeometryBase geometry)
        {
            var index = archive.Objects.FindIndex(o => o.Id == objectId);
            if (index < 0 || !geometry.IsValid) return false;
            archive.Objects[index] = new(archive.Objects[index].Attributes, geometry.Duplicate());
            return true;
        }
    }

    public sealed class MaterialTable : ArchiveTable<Material>
    {
        internal MaterialTable(List<Material> items) : base(items) { }

        /// <summary>Adds a copy with a new id; its index in the table.</summary>
        public int Add(Material material)
        {
            Items.Add(new Material { Id = Guid.NewGuid(), Name = material.Name, DiffuseColor = material.DiffuseColor, Transparency = material.Transparency, MaterialIndex = Items.Count });
            return Items.Count - 1;
        }
    }

    public class ArchiveTable<T> : IEnumerable<T> where T : class
    {
        internal readonly List<T> Items;
        internal ArchiveTable(List<T> items) => Items = items;
        public T? FindIndex(int index) => index >= 0 && index < Items.Count ? Items[index] : null;
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.FileIO
{
    public sealed class FileWriteOptions
    {
        public int FileVersion { get; set; }
        public bool SuppressDialogBoxes { get; set; }
    }

    public sealed class File3dmWriteOptions
    {
        public int Version { get; set; }
        public bool SaveUserData { get; set; }
    }

    public sealed class File3dmSettings
    {
        readonly Archive archive;
        internal File3dmSettings(Archive model) => archive = model;
        public UnitSystem ModelUnitSystem { get => archive.Units; set => archive.Units = value; }
        public double ModelAbsoluteTolerance { get => archive.Tolerance; set => archive.Tolerance = value; }
    }

    public sealed class File3dmObject
    {
        readonly RhinoObject item;
        internal File3dmObject(RhinoObject stored) => item = stored;
        public ObjectAttributes Attributes => item.Attributes;
        public GeometryBase Geometry => item.Geometry;
    }

    public sealed class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        readonly Archive archive;
        internal File3dmObjectTable(Archive model) => archive = model;
        public int Count => archive.Objects.Count;
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => archive.Add(geometry, attributes);
        public IEnumerator<File3dmObject> GetEnumerator() => archive.Objects.Select(o => new File3dmObject(o)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class File3dm : IDisposable
    {
        readonly Archive archive;
        public File3dm() : this(new Archive()) { }
        File3dm(Archive model)
        {
            archive = model; Settings = new(model); Objects = new(model);
            AllLayers = new(model.Layers); AllMaterials = new(model.Materials);
        }

        public File3dmSettings Settings { get; }
        public File3dmObjectTable Objects { get; }
        public ArchiveTable<Layer> AllLayers { get; }
        public ArchiveTable<Material> AllMaterials { get; }

        /// <summary>The archive in the file, or null when it cannot be read.</summary>
        public static File3dm? Read(string path) => Archive.Read(path) is { } model ? new(model) : null;
        /// <summary>
        /// The write options are ignored, so Version and SaveUserData change nothing; the bytes are
        /// the same JSON that Write3dmFile writes to disk.
        /// </summary>
        public byte[] ToByteArray(File3dmWriteOptions options) => archive.ToBytes();
        public void Dispose() { }
    }

    /// <summary>What a document or archive holds, and its JSON file: units, tolerance, layers, materials, and
    /// objects with their attributes and Brep, SubD, Mesh or Extrusion geometry. Doubles round-trip exactly.</summary>
    internal sealed class Archive
    {
        internal UnitSystem Units = UnitSystem.Millimeters;
        internal double Tolerance = 0.001;
        internal List<Layer> Layers = [new()];
        internal List<Material> Materials = [];
        internal List<RhinoObject> Objects = [];

        /// <summary>Stores a copy; the attributes' id when it is set and free, else a new one.</summary>
        internal Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
        {
            if (!geometry.IsValid) return Guid.Empty;
            var stored = attributes?.Copy() ?? new ObjectAttributes();
            if (stored.ObjectId == Guid.Empty || Objects.Any(o => o.Id == stored.ObjectId)) stored.ObjectId = Guid.NewGuid();
            Objects.Add(new(stored, geometry.Duplicate()));
            return stored.ObjectId;
        }

        internal static Archive? Read(string path)
        {
            try { return FromJson(JsonNode.Parse(File.ReadAllBytes(path))!.AsObject()); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException
                or FormatException or ArgumentException or NullReferenceException or KeyNotFoundException or IndexOutOfRangeException) { return null; }
        }

        internal byte[] ToBytes() => System.Text.Encoding.UTF8.GetBytes(new JsonObject
        {
            ["units"] = Units.ToString(),
            ["tolerance"] = Tolerance,
            ["layers"] = new JsonArray([.. Layers.Select(l => new JsonObject { ["visible"] = l.IsVisible })]),
            ["materials"] = new JsonArray([.. Materials.Select(m => new JsonObject
            {
                ["id"] = m.Id, ["name"] = m.Name, ["diffuse"] = m.DiffuseColor.ToArgb(), ["transparency"] = m.Transparency, ["deleted"] = m.IsDeleted
            })]),
            ["objects"] = new JsonArray([.. Objects.Select(o => new JsonObject
            {
                ["id"] = o.Id, ["name"] = o.Attributes.Name, ["mode"] = o.Attributes.Mode.ToString(), ["layer"] = o.Attributes.LayerIndex,
                ["colorSource"] = o.Attributes.ColorSource.ToString(), ["color"] = o.Attributes.ObjectColor.ToArgb(),
                ["materialSource"] = o.Attributes.MaterialSource.ToString(), ["material"] = o.Attributes.MaterialIndex,
                ["geometry"] = GeometryJson(o.Geometry)
            })])
        }.ToJsonString());

        static Archive FromJson(JsonObject json)
        {
            var archive = new Archive
            {
                Units = Enum.Parse<UnitSystem>(json["units"]!.GetValue<string>()),
                Tolerance = json["tolerance"]!.GetValue<double>(),
                Layers = [.. json["layers"]!.AsArray().Select(l => new Layer { IsVisible = l!["visible"]!.GetValue<bool>() })],
                Materials = [.. json["materials"]!.AsArray().Select((m, i) => new Material
                {
                    Id = m!["id"]!.GetValue<Guid>(), Name = m["name"]!.GetValue<string>(), DiffuseColor = Color.FromArgb(m["diffuse"]!.GetValue<int>()),
                    Transparency = m["transparency"]!.GetValue<double>(), IsDeleted = m["deleted"]!.GetValue<bool>(), MaterialIndex = i
                })]
            };
            archive.Objects = [.. json["objects"]!.AsArray().Select(o => new RhinoObject(new ObjectAttributes
            {
                ObjectId = o!["id"]!.GetValue<Guid>(), Name = o["name"]!.GetValue<string>(), Mode = Enum.Parse<ObjectMode>(o["mode"]!.GetValue<string>()),
                LayerIndex = o["layer"]!.GetValue<int>(), ColorSource = Enum.Parse<ObjectColorSource>(o["colorSource"]!.GetValue<string>()),
                ObjectColor = Color.FromArgb(o["color"]!.GetValue<int>()), MaterialSource = Enum.Parse<ObjectMaterialSource>(o["materialSource"]!.GetValue<string>()),
                MaterialIndex = o["material"]!.GetValue<int>()
            }, GeometryFrom(o["geometry"]!.AsObject())))];
            return archive;
        }

        static JsonArray Xyz(Point3d p) => [p.X, p.Y, p.Z];
        static JsonArray Xyz(Vector3d v) => [v.X, v.Y, v.Z];
        static JsonArray Ring(IEnumerable<Point3d> points) => [.. points.Select(Xyz)];
        static Point3d PointFrom(JsonNode? node) => new(node![0]!.GetValue<double>(), node[1]!.GetValue<double>(), node[2]!.GetValue<double>());
        static List<Point3d> RingFrom(JsonNode? node) => [.. node!.AsArray().Select(PointFrom)];

        static JsonObject GeometryJson(GeometryBase geometry) => geometry switch
        {
            Brep brep => new() { ["type"] = "Brep", ["faces"] = new JsonArray([.. brep.FaceData.Select(f => new JsonArray([.. f.Loops.Select(Ring)]))]) },
            Mesh mesh => new()
            {
                ["type"] = "Mesh", ["vertices"] = Ring(mesh.Vertices.Items),
                ["faces"] = new JsonArray([.. mesh.Faces.Select(f => new JsonArray([.. f.Corners.Select(c => JsonValue.Create(c))]))])
            },
            SubD subd => new()
            {
                ["type"] = "SubD",
                ["vertices"] = new JsonArray([.. subd.Vertices.Select(v => new JsonObject { ["id"] = v.Id, ["point"] = Xyz(v.ControlNetPoint), ["tag"] = v.Tag.ToString() })]),
                ["edges"] = new JsonArray([.. subd.Edges.Select(e => new JsonObject { ["id"] = e.Id, ["from"] = e.VertexFrom.Id, ["to"] = e.VertexTo.Id, ["tag"] = e.Tag.ToString() })]),
                ["faces"] = new JsonArray([.. subd.Faces.Select(f => new JsonObject
                {
                    ["id"] = f.Id, ["vertices"] = new JsonArray([.. Enumerable.Range(0, f.VertexCount).Select(i => JsonValue.Create(f.VertexAt(i).Id))])
                })])
            },
            Extrusion e => new()
            {
                ["type"] = "Extrusion", ["start"] = Xyz(e.Start), ["end"] = Xyz(e.End), ["up"] = Xyz(e.Up), ["capped"] = e.Capped,
                ["profiles"] = new JsonArray([.. e.Profiles.Select(Ring)])
            },
            _ => throw new InvalidOperationException($"The stand-in file cannot hold {geometry.ObjectType}.")
        };

        static GeometryBase GeometryFrom(JsonObject json)
        {
            switch (json["type"]!.GetValue<string>())
            {
                case "Brep":
                    return new Brep(json["faces"]!.AsArray().Select(f => new BrepFaceData([.. f!.AsArray().Select(RingFrom)])));
                case "Mesh":
                    var mesh = new Mesh { Vertices = { UseDoublePrecisionVertices = true } };
                    foreach (var p in RingFrom(json["vertices"])) mesh.Vertices.Add(p);
                    foreach (var c in json["faces"]!.AsArray().Select(f => f!.AsArray().Select(i => i!.GetValue<int>()).ToArray()))
                        if ((c.Length == 3 ? mesh.Faces.AddFace(c[0], c[1], c[2]) : mesh.Faces.AddFace(c[0], c[1], c[2], c[3])) < 0) throw new FormatException("Bad mesh face.");
                    return mesh;
                case "SubD":
                    return new SubD(
                        json["vertices"]!.AsArray().Select(v => (v!["id"]!.GetValue<uint>(), PointFrom(v["point"]), Enum.Parse<SubDVertexTag>(v["tag"]!.GetValue<string>()))),
                        json["edges"]!.AsArray().Select(e => (e!["id"]!.GetValue<uint>(), e["from"]!.GetValue<uint>(), e["to"]!.GetValue<uint>(), Enum.Parse<SubDEdgeTag>(e["tag"]!.GetValue<string>()))),
                        json["faces"]!.AsArray().Select(f => (f!["id"]!.GetValue<uint>(), f["vertices"]!.AsArray().Select(i => i!.GetValue<uint>()).ToArray())));
                case "Extrusion":
                    var extrusion = new Extrusion { Start = PointFrom(json["start"]), End = PointFrom(json["end"]), Capped = json["capped"]!.GetValue<bool>() };
                    var up = PointFrom(json["up"]); extrusion.Up = new(up.X, up.Y, up.Z);
                    extrusion.Profiles.AddRange(json["profiles"]!.AsArray().Select(RingFrom));
                    return extrusion;
                default:
                    throw new FormatException("Unknown geometry type in the stand-in file.");
            }
        }
    }
}
