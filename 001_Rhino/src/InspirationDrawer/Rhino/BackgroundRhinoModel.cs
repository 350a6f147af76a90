/*
 * Runs one modeling request against a Rhino document kept in a checkpoint file. Each call takes a
 * directory lock and opens working.3dm headlessly, or starts an empty millimetre document. It then
 * runs the context, inspect, build or preview tool, and only build writes the checkpoint back,
 * after the whole step has validated. Build steps construct boxes, cylinders, spheres, extrusions,
 * lofts, revolves and SubD cages, or move, rotate, remove, union and subtract parts, checking
 * solids, part limits, material binding, witness points and preserved parts along the way. Export
 * copies the checkpoint under a random token, reads the copy back both as a document and as a
 * plain archive, and compares every object before publishing it with an optional PNG. Previews
 * mesh parts with Rhino, flat-shade the triangles and rasterize them with a depth buffer into a
 * four-view sheet.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace InspirationDrawer.Rhino;

/// <summary>Serialises one Rhino recipe step through a headless Rhino SDK document. It never creates UI.</summary>
internal static class BackgroundRhinoModel
{
    /// <summary>
    /// Absolute tolerance in millimetres. It is applied to the document and reused for joining,
    /// capping, planarity, Boolean, point-inside and readback bounds checks, so gaps of 0.01 mm or
    /// less count as closed.
    /// </summary>
    const double Tolerance = 0.01;
    /// <summary>
    /// Upper bound on the document object count. Construction steps check the count left after
    /// consumed targets are deleted; AddSubD checks it only when adding without replacing a part.
    /// </summary>
    const int MaxParts = 256;
    /// <summary>
    /// Only Breps and SubDs count as model parts. Inventory, preview, the remove guard and
    /// preserved-part checks ignore every other object type.
    /// </summary>
    private const ObjectType ModelObjectTypes = ObjectType.Brep | ObjectType.SubD;
    /// <summary>
    /// Each of the four preview tiles is 576 by 362 pixels under a 42-pixel header, so the 2-by-2
    /// sheet is 1152 by 808. Padding keeps the projected model 20 pixels clear of each tile edge
    /// and insets the titles and scale bars.
    /// </summary>
    const int TileWidth = 576, TileHeight = 362, HeaderHeight = 42, Padding = 20;

    /// <summary>
    /// When the staged file's full path is this many characters or longer, export reads back a
    /// hash-checked copy under a shorter temporary root instead of the staged file itself.
    /// </summary>
    private const int NativeReviewPathLimit = 240;
    /// <summary>
    /// Drops alpha and writes uppercase hex, so RGB 255,128,0 gives #FF8000. Material names and all
    /// diffuse comparisons go through this, so equal colors always compare as equal strings.
    /// </summary>
    static string Rgb(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    /// <summary>
    /// Returns null unless the object takes its material from itself with a non-negative index, so
    /// layer or parent materials count as none. A set index must resolve to a material with a
    /// non-empty ID and a finite transparency in 0..1; otherwise the call throws rather than
    /// returning a partial binding.
    /// </summary>
    static AssignedMaterial? ObjectMaterial(ObjectAttributes attributes, Func<int, Material?> lookup)
    {
        if (attributes.MaterialSource != ObjectMaterialSource.MaterialFromObject || attributes.MaterialIndex < 0) return null;
        var material = lookup(attributes.MaterialIndex) ?? throw new InvalidDataException($"Missing material for {attributes.ObjectId}.");
        if (material.Id == Guid.Empty || !double.IsFinite(material.Transparency) || material.Transparency < 0 || material.Transparency > 1)
            throw new InvalidDataException($"Invalid object material for {attributes.ObjectId}.");
        return new(material.Id, Rgb(material.DiffuseColor), material.Transparency);
    }

    /// <summary>
    /// Captures one object for review. Objects whose color is not set on the object itself are
    /// drawn and compared in the fixed grey-blue 137,164,177 rather than a resolved layer color.
    /// </summary>
    static ReviewPart ReviewObject(ObjectAttributes attributes, GeometryBase shape, Func<int, Material?> lookup) =>
        new(attributes.ObjectId, attributes.Name, shape,
            attributes.ColorSource == ObjectColorSource.ColorFromObject ? attributes.ObjectColor : Color.FromArgb(137, 164, 177),
            ObjectMaterial(attributes, lookup));

    /// <summary>
    /// Reads every object of a 3DM archive as a review part. A null object, null attributes or null
    /// geometry throws instead of being skipped, so a partial read cannot pass as a smaller model.
    /// </summary>
    static ReviewPart[] ReadArchiveParts(File3dm archive)
    {
        var table = archive.Objects;
        var count = table.Count;
        var parts = new List<ReviewPart>(count);
        foreach (var item in table)
        {
            if (item?.Attributes is not { } attributes || item.Geometry is not { } geometry)
                throw new InvalidDataException($"3DM readback: missing object, attributes or geometry at enumerated row {parts.Count} of {count}.");
            // Materials are looked up in the archive's own material table, so readback checks the
            // binding as it is stored in the file.
            parts.Add(ReviewObject(attributes, geometry, archive.AllMaterials.FindIndex));
        }
        // Guards against the enumerator yielding a different number of objects than the table
        // reports.
        if (parts.Count != count) throw new InvalidDataException($"3DM readback: table reports {count} objects but enumerated {parts.Count}.");
        // Sorting by ID gives a stable order, which fixes the part numbers used for seam shading
        // in the preview. Readback matching itself is done by ID.
        return [.. parts.OrderBy(p => p.Id)];
    }

    /// <summary>
    /// Geometry checksum of a part named in preserveIds, taken before a difference and compared
    /// after it.
    /// </summary>
    private readonly record struct PreservedPart(Guid Id, uint GeometryCrc);

    /// <summary>
    /// Bounding-box corners are reported as plain [x, y, z] arrays in JSON results.
    /// </summary>
    static double[] Coordinates(Point3d p) => [p.X, p.Y, p.Z];

    /// <summary>
    /// All state lives in working.3dm. Each call opens that file, or an empty document when it does
    /// not yet exist, works on the opened copy and lets the using block dispose it. Nothing except
    /// an explicit Save therefore changes the model between calls.
    /// </summary>
    internal static object Execute(string tool, JsonObject input, string directory)
    {
        // Held with FileShare.None for the whole call. A second worker on the same directory fails
        // to open the lock while this one runs, instead of reading or writing the checkpoint at
        // the same time.
        using var _ = new FileStream(
            Path.Combine(directory, "kernel.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        var checkpoint = Path.Combine(directory, "working.3dm");
        if (tool == "export") return ExportCheckpoint(directory, checkpoint); // delivery-only; never opens a live modeling document
        using var doc = File.Exists(checkpoint) ? RhinoDoc.OpenHeadless(checkpoint) : RhinoDoc.CreateHeadless(null);
        if (doc is null) throw new InvalidOperationException("Could not open the Rhino modeling document.");
        // Units and tolerance are set on every open, before any tool runs, so each step uses
        // millimetres and 0.01 mm.
        doc.ModelUnitSystem = UnitSystem.Millimeters;
        doc.ModelAbsoluteTolerance = Tolerance;
        // Only build saves; context, inspect and preview read the document and leave the
        // checkpoint untouched. An unknown tool name throws ArgumentException, which is not
        // wrapped because CommitStep is not on that path.
        return tool switch
        {
            "context" => Context(doc),
            "inspect" => Inspect(doc, input),
            "build" => CommitStep(doc, input, checkpoint),
            "preview" => new { mimeType = "image/png", data = Convert.ToBase64String(Preview(doc)) },
            _ => throw new ArgumentException("Unknown background Rhino tool.")
        };
    }
    /// <summary>Distinguish a rejected step from a dead worker.</summary>
    static object CommitStep(RhinoDoc doc, JsonObject input, string checkpoint)
    {
        // Argument, invalid-operation, format and overflow errors mean the request or its geometry
        // was refused. They are rethrown as InvalidOperationException with the
        // RHINO_HEADLESS_GEOMETRY_REJECTED prefix, keeping the original as the inner exception.
        // Any other exception type passes through unchanged, and neither path saves the
        // checkpoint.
        try { return Build(doc, input, checkpoint); }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        {
            throw new InvalidOperationException("RHINO_HEADLESS_GEOMETRY_REJECTED: " + error.Message, error);
        }
    }
    static object Context(RhinoDoc doc)
    {
        // Builds a 2 by 3 by 4 mm box through the same BoxShape path a build step uses and
        // requires a valid closed solid. This confirms the headless process can create solid
        // geometry before capabilities are reported.
        try { using var cube = BoxShape(Plane.WorldXY, new JsonArray(2.0, 3.0, 4.0)); if (!cube.IsValid || !cube.IsSolid) throw new InvalidOperationException("Solid self-check failed."); }
        catch (global::Rhino.Runtime.NotLicensedException e)
        {
            // Licensing failure is reported separately. The catch below handles every other
            // failure, including the InvalidOperationException the self-check itself throws.
            throw new InvalidOperationException($"Rhino {RhinoApp.Version} 的独立后台进程未获得授权。", e);
        }
        catch (Exception e)
        {
            throw new InvalidOperationException($"Rhino {RhinoApp.Version} 未通过后台几何检查。可打开目标 Rhino 文档，在灵感抽屉插件面板继续建模。", e);
        }
        // The capability flags are fixed values, not probed; only the box self-check above
        // actually runs.
        return new
        {
            documentPath = "Background Rhino document",
            units = "Millimeters",
            providerVersion = RhinoApp.Version.ToString(),
            capabilities = new { solidBoolean = true, constructorTools = true, pushPull = true, sweep = true, profileCurve = true, boundingBox = true, undoRedo = true, subDCage = true },
            objects = Inventory(doc)
        };
    }
    /// <summary>
    /// Lists every Brep and SubD with its bounds and solidity. Volume is computed only for closed
    /// Breps, and vertex and face counts only for SubDs, so those fields are null for everything
    /// else.
    /// </summary>
    static object[] Inventory(RhinoDoc doc) => doc.Objects.GetObjectList(ModelObjectTypes).Select(obj =>
    {
        // Bounds are requested with accurate evaluation (true), so min and max follow the geometry
        // rather than a loose estimate.
        var g = obj.Geometry; var box = g.GetBoundingBox(true);
        var solid = g as Brep is { IsSolid: true } || g as SubD is { IsSolid: true };
        using var volume = g is Brep { IsSolid: true } s ? VolumeMassProperties.Compute(s) : null;
        // The material comes from ObjectMaterial, which throws on an unresolvable or invalid
        // object material. The inventory then fails rather than listing a broken binding.
        return new
        {
            id = obj.Id,
            name = obj.Name,
            valid = g.IsValid,
            geometryType = g is SubD ? "SubD" : "Brep",
            solid,
            min = Coordinates(box.Min),
            max = Coordinates(box.Max),
            material = ObjectMaterial(obj.Attributes, doc.Materials.FindIndex),
            volume = volume?.Volume,
            vertexCount = (g as SubD)?.Vertices.Count,
            faceCount = (g as SubD)?.Faces.Count
        };
    }).ToArray();

    /// <summary>
    /// Checks option keys against the operation and resolves IDs before any object changes. The
    /// chosen branch then edits the document, and the method returns the inventory after saving. An
    /// exception before Save leaves the checkpoint as it was, because the edited document is
    /// discarded.
    /// </summary>
    static object Build(RhinoDoc doc, JsonObject input, string checkpoint)
    {
        // The operation may be absent. Operation-specific keys are then refused below, and
        // construction falls through to the unsupported-operation error.
        var operation = input["operation"]?.GetValue<string>();
        if (input.ContainsKey("roundedRectangleSections") && operation != "loft")
            throw new ArgumentException("roundedRectangleSections is only supported for loft.");
        if (input.ContainsKey("profileCurve") && operation != "loft")
            throw new ArgumentException("profileCurve is only supported for loft.");
        if (input.ContainsKey("perforations") && operation != "extrude")
            throw new ArgumentException("perforations is only supported for extrude.");
        if (input.ContainsKey("cutterExtension") && operation != "difference")
            throw new ArgumentException("cutterExtension is only supported for difference.");
        // The pattern covers all four names, so transparency is refused only for move, rotate,
        // remove and edit_subd; every other operation may set it.
        if (input.ContainsKey("transparency") && operation is "move" or "rotate" or "remove" or "edit_subd")
            throw new ArgumentException("transparency applies to construction, replacement and Boolean results.");
        // Witness points are parsed before any change, so a malformed list rejects the step with
        // the document untouched.
        var materialProof = ReadRemovedMaterialPoints(input, operation);
        object? materialResult = null;
        var name = input["name"]?.GetValue<string>()?.Trim();
        // Guid.Parse throws FormatException on a malformed ID, which CommitStep reports as a
        // geometry rejection.
        var ids = (input["ids"] as JsonArray)?.Select(id => Guid.Parse(id!.GetValue<string>())).ToArray() ?? [];
        // At most 16 distinct IDs are allowed. A repeated ID is refused rather than deduplicated.
        if (ids.Length > 16 || ids.Distinct().Count() != ids.Length) throw new ArgumentException("Provide up to 16 different object IDs.");
        // Every target must exist now, and order is kept. For difference, the first target is the
        // body and the rest are cutters.
        var targets = ids.Select(id => doc.Objects.FindId(id) ?? throw new ArgumentException($"Object {id} does not exist. Inspect current geometry.")).ToArray();
        // Preserved parts are checksummed before any edit, so StoreBrepResults can prove
        // afterwards that the difference left them alone.
        var preserved = SnapshotPreservedParts(doc, input, operation, ids);
        if (operation == "remove")
        {
            if (targets.Length == 0) throw new ArgumentException("Remove requires explicit object IDs.");
            // With requireRemainingPart set, removing every model part is refused before any
            // deletion. For example, a document with parts A and B and ids [A, B] is refused.
            // Non-model objects do not count as remaining.
            if ((input["requireRemainingPart"]?.GetValue<bool>() ?? false)
                && doc.Objects.GetObjectList(ModelObjectTypes).All(obj => ids.Contains(obj.Id)))
                throw new ArgumentException("WOULD_EMPTY_WORKSPACE: 本轮需要交付非空模型。删除未执行；如需替换，请先创建新部件，再移除旧件。");
            // Deletes one by one. If a later delete fails, the earlier deletions exist only in
            // this discarded document, not in the checkpoint.
            foreach (var target in targets) if (!doc.Objects.Delete(target.Id, true)) throw new InvalidOperationException("Could not remove the specified object.");
        }
        else if (operation is "move" or "rotate")
        {
            if (targets.Length == 0) throw new ArgumentException("A transform requires object IDs.");
            // Rotation takes degrees in -360..360 about a unit axis through origin; for example,
            // 90 becomes π/2 radians.
            var transform = operation == "move"
                ? Transform.Translation(Vector(input["vector"]))
                : Transform.Rotation(Number(input["angleDegrees"], -360, 360) * Math.PI / 180, Direction(input["axis"]), Point(input["origin"]));
            // Each target is transformed on a copy, which is swapped in only if it transforms and
            // stays valid. A failure therefore leaves that object's old geometry in the document.
            foreach (var target in targets) using (var duplicate = target.Geometry.Duplicate())
                if (duplicate is null || !duplicate.Transform(transform) || !duplicate.IsValid || !ReplaceGeometry(doc, target.Id, duplicate))
                    throw new InvalidOperationException("The transformation did not produce valid geometry.");
        }
        else if (operation == "subd")
        {
            AddSubD(doc, input, targets, name);
        }
        else if (operation == "edit_subd")
        {
            EditSubD(doc, input, targets);
        }
        else
        {
            // Boolean operations cast every target to Brep, so SubD targets are refused here
            // before the cast.
            if (operation is "union" or "difference")
                if (targets.Any(target => target.Geometry is not Brep)) throw new ArgumentException("This Boolean operation takes Brep solids. Keep SubD parts editable and model the matching opening in the control cage.");
            // Construction frame: origin defaults to the world origin and axis to +Z. A given axis
            // is unitized, and a zero axis throws.
            var origin = input["origin"] is null ? Point3d.Origin : Point(input["origin"]);
            var plane = new Plane(origin, input["axis"] is null ? Vector3d.ZAxis : Direction(input["axis"]));
            // Each case yields new Breps owned by this method. Union and difference need at least
            // two targets, otherwise the request falls to the unsupported-operation error. Sphere
            // uses only origin and ignores axis.
            Brep[] shapes = operation switch
            {
                "box" => [BoxShape(plane, input["size"]!)],
                "cylinder" => [new Cylinder(new Circle(plane, Length(input["radius"])), Length(input["height"])).ToBrep(true, true)],
                "sphere" => [new Sphere(origin, Length(input["radius"])).ToBrep()],
                "extrude" => [input.ContainsKey("perforations") ? ExtrudePerforations(input) : Extrude(input)],
                "loft" => Loft(input),
                "revolve" => [Revolve(plane, input["points"])],
                "union" when targets.Length >= 2 => Brep.CreateBooleanUnion(
                    targets.Select(obj => (Brep)obj.Geometry), Tolerance) ?? [],
                "difference" when targets.Length >= 2 => Difference(targets, input),
                _ => throw new ArgumentException("Unsupported operation or missing target and cutter IDs.")
            };
            // Every candidate is validated before the document changes. The outer finally disposes
            // each candidate Brep whether or not the step succeeds.
            try
            {
                if (shapes.Length == 0) throw new InvalidOperationException(operation + ": Rhino returned no solid. Check operand intersections and geometry.");
                // More than 16 result pieces are refused even when the document limit would still
                // allow them.
                if (shapes.Length > 16) throw new InvalidOperationException($"{operation}: produced {shapes.Length} pieces; at most 16 results per operation.");
                // Projected count after consumed targets are deleted. With 255 objects, a body and
                // one cutter giving 3 pieces leaves 255 - 2 + 3 = 256, which is allowed; 4 pieces
                // would leave 257 and be refused.
                var resultCount = doc.Objects.Count - targets.Length + shapes.Length;
                if (resultCount > MaxParts) throw new InvalidOperationException($"{operation}: this step would leave {resultCount} objects; the document limit is {MaxParts}.");
                // Union must merge into exactly one solid; inputs that stay apart as several
                // pieces are refused.
                if (operation == "union" && shapes.Length != 1) throw new InvalidOperationException("The parts did not join into one solid. Check the mating surfaces.");
                // A construction with one target replaces that part. Several targets are refused
                // for anything but union and difference.
                if ((operation is "union" or "difference") == false && targets.Length > 1)
                    throw new ArgumentException("A new construction may replace only one existing part.");
                foreach (var shape in shapes)
                {
                    if (shape is null || !shape.IsValid || !shape.IsSolid) throw new InvalidOperationException("The operation did not produce a valid closed solid. Correct its profiles or intersections.");
                    // Inward-facing closed solids are flipped so the orientation and volume checks
                    // below see outward normals.
                    if (shape.SolidOrientation == BrepSolidOrientation.Inward) shape.Flip();
                    using var volume = VolumeMassProperties.Compute(shape);
                    // Volume must be finite and above 1e-6 mm³, which rejects degenerate slivers.
                    if (shape.SolidOrientation != BrepSolidOrientation.Outward || volume is null || !double.IsFinite(volume.Volume) || volume.Volume <= 0.001 * 0.001)
                        throw new InvalidOperationException("The solid has invalid orientation or volume.");
                }
                if (operation == "difference")
                {
                    // Body volume minus the total volume of all result pieces must exceed 1e-4
                    // mm³. A 1000 mm³ body with a 1000 mm³ result means nothing was cut, so it is
                    // rejected.
                    using var targetVolume = VolumeMassProperties.Compute(targets[0].Geometry as Brep);
                    var removedVolume = shapes.Sum(shape => { using var part = VolumeMassProperties.Compute(shape); return part.Volume; });
                    if (targetVolume is null || !double.IsFinite(targetVolume.Volume - removedVolume) || targetVolume.Volume - removedVolume <= 1e-4)
                        throw new InvalidOperationException("The cutter did not remove a measurable volume. Check the fit and penetration.");
                }
                // A replacement keeps the previous part's name, color and material
                // unless the request overrides them.
                var attributes = PartAttributes(doc, input, name, targets.FirstOrDefault(), operation ?? "Part");
                // Results are stored and checked in one call, then the material on every new
                // object is verified against the attributes. The attributes are disposed whatever
                // happens.
                try { materialResult = StoreBrepResults(doc, targets, shapes, attributes, materialProof, preserved, out var newIds); VerifyStoredMaterial(doc, attributes, input, newIds); }
                finally { attributes?.Dispose(); }
            }
            finally { foreach (var shape in shapes) shape?.Dispose(); }
        }
        // The inventory is taken before Save, so the reply describes exactly the document that
        // gets written.
        var inventory = Inventory(doc);
        Save(doc, checkpoint);
        // The material field appears only when removedMaterialPoints were checked; it carries the
        // proof object from StoreBrepResults.
        return materialResult is null ? new { applied = true, operation, objects = inventory } : new { applied = true, operation, objects = inventory, material = materialResult };
    }

    /// <summary>Replace a transformed Brep or SubD in place.</summary>
    static bool ReplaceGeometry(RhinoDoc doc, Guid id, GeometryBase geometry) => geometry switch
    {
        Brep brep => doc.Objects.Replace(id, brep),
        SubD subD => doc.Objects.Replace(id, subD),
        _ => false
    };

    /// <summary>
    /// Builds the attributes for a new or replacing part. The name is the trimmed request name cut
    /// to 100 characters, else the previous part's name, else defaultName. An explicit #RRGGBB
    /// color wins; otherwise an object-sourced color of the previous part is kept. A material is
    /// set only when transparency is requested or the previous part had an object material.
    /// </summary>
    static ObjectAttributes PartAttributes(RhinoDoc doc, JsonObject input, string? name, RhinoObject? previous, string defaultName)
    {
        var color = Color.Empty;
        if (input["color"] is JsonValue value && value.TryGetValue(out string? hex))
        {
            // Only the exact #RRGGBB form is accepted. A bad hex digit makes Convert.ToInt32 throw
            // FormatException, which CommitStep reports as a rejection.
            if (hex.Length != 7 || hex[0] != '#') throw new ArgumentException("Color must be #RRGGBB.");
            // Color.FromArgb(int) reads the value with zero alpha, so alpha is forced to 255;
            // #FF8000 becomes opaque 255,128,0.
            color = Color.FromArgb(255, Color.FromArgb(Convert.ToInt32(hex[1..], 16)));
        }
        var old = previous?.Attributes;
        // Reading the previous material throws if its binding is broken, which stops the
        // replacement.
        var retained = old is null ? null : ObjectMaterial(old, doc.Materials.FindIndex);
        // A requested transparency must lie in 0..1. Without one, the previous part's transparency
        // carries over; null means no material is set.
        var transparency = input.ContainsKey("transparency") ? Number(input["transparency"], 0, 1) : retained?.transparency;
        var attributes = new ObjectAttributes
        {
            Name = !string.IsNullOrWhiteSpace(name) ? name[..Math.Min(name.Length, 100)] : previous?.Name ?? defaultName
        };
        // Preserve existing part appearance unless the caller provides an explicit color.
        if (old is { ColorSource: ObjectColorSource.ColorFromObject } && color.IsEmpty)
        {
            attributes.ObjectColor = old.ObjectColor;
            attributes.ColorSource = old.ColorSource;
        }
        if (transparency is not null)
        {
            // Diffuse color for the material, in priority order: the requested color, the retained
            // material's diffuse, the kept object color, then light grey 200,200,200.
            var diffuse = !color.IsEmpty ? color
                : retained is not null ? ColorTranslator.FromHtml(retained.diffuse)
                : attributes.ColorSource == ObjectColorSource.ColorFromObject ? attributes.ObjectColor : Color.FromArgb(200, 200, 200);
            // The old material index is reused only when diffuse and transparency both match
            // exactly; otherwise MaterialIndex finds or adds a match. For example, recoloring a
            // part at T=0.5 from #FF8000 to #0080FF selects a different material.
            attributes.MaterialIndex = retained is not null && retained.diffuse == Rgb(diffuse) && retained.transparency == transparency
                ? old!.MaterialIndex : MaterialIndex(doc, diffuse, transparency.Value);
            attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        }
        // Applied last so the new color overrides any copied color; it was already used as the
        // diffuse above.
        if (!color.IsEmpty) { attributes.ObjectColor = color; attributes.ColorSource = ObjectColorSource.ColorFromObject; }
        return attributes;
    }

    /// <summary>
    /// Rereads the material through the document after storing. A requested transparency must match
    /// exactly, and each object in ids must resolve to a material with the same diffuse and
    /// transparency. When no material is assigned, only the transparency test runs.
    /// </summary>
    static void VerifyStoredMaterial(RhinoDoc doc, ObjectAttributes attributes, JsonObject input, Guid[] ids)
    {
        var assigned = ObjectMaterial(attributes, doc.Materials.FindIndex);
        // If transparency was requested but no material resolves, assigned is null and the
        // comparison fails, so this throws.
        if (input.ContainsKey("transparency") && assigned?.transparency != Number(input["transparency"], 0, 1))
            throw new InvalidOperationException("Rhino did not retain the requested material transparency.");
        if (assigned is null) return;
        foreach (var id in ids) if (ObjectMaterial((doc.Objects.FindId(id) ?? throw new InvalidOperationException("The material target is missing.")).Attributes, doc.Materials.FindIndex) is not { } material || material.diffuse != assigned.diffuse || material.transparency != assigned.transparency)
            throw new InvalidOperationException($"Rhino did not bind the intended object material to {id}.");
    }

    /// <summary>
    /// Reuses a live material whose generated name, diffuse hex and transparency all match, else
    /// adds one. Names use invariant round-trip formatting, so #FF8000 with 0.5 always gives Drawer
    /// #FF8000 T=0.5.
    /// </summary>
    static int MaterialIndex(RhinoDoc doc, Color diffuse, double transparency)
    {
        var existing = doc.Materials.FirstOrDefault(m => !m.IsDeleted
            && m.Name == FormattableString.Invariant($"Drawer {Rgb(diffuse)} T={transparency:R}")
            && Rgb(m.DiffuseColor) == Rgb(diffuse) && m.Transparency == transparency);
        if (existing is not null) return existing.MaterialIndex;
        using var material = new Material { Name = FormattableString.Invariant($"Drawer {Rgb(diffuse)} T={transparency:R}"), DiffuseColor = diffuse, Transparency = transparency };
        // A negative index means Rhino did not add the material.
        var index = doc.Materials.Add(material);
        if (index < 0) throw new InvalidOperationException("Rhino did not add the object material.");
        return index;
    }

    /// <summary>
    /// Draws a closed rectangle from the plane origin, with sides along the plane's X and Y axes,
    /// and extrudes it along the normal. Each size goes through Length, so every side must be
    /// 0.05–100000 mm. The self-check's [2,3,4] gives a 2 by 3 base raised 4.
    /// </summary>
    static Brep BoxShape(Plane plane, JsonNode dimensions) { var size = Vector(dimensions); var dx = Length(size.X); var dy = Length(size.Y);
        using var profile = JoinLines([plane.Origin, plane.PointAt(dx, 0), plane.PointAt(dx, dy), plane.PointAt(0, dy), plane.Origin]);
        return Extrude(profile, plane.Normal * Length(size.Z)); }

    /// <summary>
    /// Joins consecutive points with line segments into one polycurve. Steps no longer than the
    /// tolerance are skipped, so repeated points add no zero-length segment. If Append refuses a
    /// segment, the partial curve is disposed and the method throws.
    /// </summary>
    static PolyCurve JoinLines(Point3d[] points)
    {
        var curve = new PolyCurve();
        for (var i = 1; i < points.Length; i++)
        {
            if (points[i - 1].DistanceTo(points[i]) <= Tolerance) continue;
            using var segment = new LineCurve(points[i - 1], points[i]);
            if (curve.Append(segment)) continue;
            curve.Dispose();
            throw new ArgumentException("The profile segments could not be joined.");
        }
        return curve;
    }
    static PolyCurve Profile(JsonNode input)
    {
        // Closes the outline. A gap above tolerance adds the first point again; a gap within
        // tolerance snaps the last point exactly onto the first. For example,
        // (0,0,0),(10,0,0),(10,5,0) gains a closing (0,0,0) and becomes a three-segment triangle.
        var points = Points(input); if (points[0].DistanceTo(points[^1]) > Tolerance) points = [.. points, points[0]]; else points[^1] = points[0];
        // The curve must be valid, closed and planar within 0.01 mm. Otherwise it is disposed here
        // before throwing, since the caller never receives it.
        var curve = JoinLines(points); if (!curve.IsValid || !curve.IsClosed || !curve.IsPlanar(Tolerance)) { curve.Dispose(); throw new ArgumentException("The profile must be closed, planar and valid."); }
        return curve;
    }

    static Brep Extrude(JsonObject input)
    {
        // The profile is disposed on return. The vector may have any components within ±100000,
        // but Extrude rejects a length of 0.01 mm or less.
        using var profile = Profile(input["points"]!);
        return Extrude(profile, Vector(input["vector"]!));
    }

    /// <summary>
    /// Sweeps the curve straight along direction into a surface, converts it to a Brep and returns
    /// that Brep with its planar openings capped. The surface and uncapped Brep are disposed. A
    /// null at any step throws ArgumentException.
    /// </summary>
    static Brep Extrude(Curve profile, Vector3d direction)
    {
        if (direction.Length <= Tolerance) throw new ArgumentException("The extrusion vector is too small.");
        using var surface = Surface.CreateExtrusion(profile, direction);
        using var brep = surface?.ToBrep();
        return brep?.CapPlanarHoles(Tolerance) ?? throw new ArgumentException("Could not cap the extrusion.");
    }

    /// <summary>
    /// Revolves the point profile a full turn about the line through the plane origin along its
    /// normal, capping both ends of the revolution.
    /// </summary>
    static Brep Revolve(Plane plane, JsonNode? points)
    {
        using var profile = JoinLines(Points(points));
        using var surface = RevSurface.Create(profile, new Line(plane.Origin, plane.Origin + plane.Normal), 0, 2 * Math.PI);
        return surface is not null ? Brep.CreateFromRevSurface(surface, true, true)
            : throw new ArgumentException("Could not revolve the profile around the specified axis.");
    }

    /// <summary>
    /// Every numeric input is read as a double and must be finite and within min..max, by default
    /// ±100000. A missing node or an out-of-range value throws ArgumentException; a non-numeric
    /// node makes GetValue throw.
    /// </summary>
    static double Number(JsonNode? node, double min = -100000, double max = 100000) { if (node is null) throw new ArgumentException("A numeric argument is missing."); var value = node.GetValue<double>(); return double.IsFinite(value) && value >= min && value <= max ? value : throw new ArgumentException("A numeric argument is out of range."); }
    /// <summary>
    /// Lengths must be 0.05–100000 mm. The double overload applies the same range to values already
    /// read, such as box sizes.
    /// </summary>
    static double Length(JsonNode? node) => Number(node, .05, 100000);
    static double Length(double value) => value >= .05 && value <= 100000 ? value : throw new ArgumentException("A dimension is out of range.");
    /// <summary>
    /// An XYZ input must be a JSON array of exactly three numbers, each within Number's default
    /// range.
    /// </summary>
    static Vector3d Vector(JsonNode? node) { if (node is not JsonArray a || a.Count != 3) throw new ArgumentException("An XYZ array needs exactly three numbers."); return new Vector3d(Number(a[0]), Number(a[1]), Number(a[2])); }
    static Point3d Point(JsonNode? node) { var value = Vector(node); return new Point3d(value.X, value.Y, value.Z); }
    /// <summary>
    /// Unitize fails on a zero vector, so [0,0,0] is refused as an axis.
    /// </summary>
    static Vector3d Direction(JsonNode? node) { var value = Vector(node); return value.Unitize() ? value : throw new ArgumentException("The axis cannot be zero."); }

    /// <summary>
    /// Writes a version 8 3DM to a staging file beside the checkpoint, then moves it over the
    /// checkpoint, so a failed write leaves the previous checkpoint in place. The finally removes
    /// any staging file left behind.
    /// </summary>
    static void Save(RhinoDoc doc, string path)
    {
        var staging = path + ".tmp.3dm";
        try
        {
            if (!doc.Write3dmFile(staging, new FileWriteOptions { FileVersion = 8, SuppressDialogBoxes = true })) throw new IOException("Rhino could not save the 3DM file.");
            File.Move(staging, path, true);
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    /// <summary>The review sheet of every object in an archive, such as snapshot.3dm.</summary>
    internal static byte[] PreviewArchive(string path)
    {
        // Reads the archive directly, without opening a document or taking the directory lock.
        using var archive = File3dm.Read(path) ?? throw new InvalidDataException("Rhino could not read the archive.");
        return ReviewSheet(ReadArchiveParts(archive));
    }

    /// <summary>This is the modeling kernel's own preview. It is produced from the actual Rhino Meshes.</summary>
    static byte[] Preview(RhinoDoc doc) => ReviewSheet(CurrentReviewParts(doc));

    /// <summary>Review parts for the document's model objects, ordered by object ID.</summary>
    private static ReviewPart[] CurrentReviewParts(RhinoDoc doc) => [.. doc.Objects.GetObjectList(ModelObjectTypes).Select(obj => ReviewObject(obj.Attributes, obj.Geometry, doc.Materials.FindIndex)).OrderBy(p => p.Id)];

    /// <summary>
    /// Object material as exposed to callers: material ID, diffuse as #RRGGBB, and transparency in
    /// 0..1. Record equality lets readback compare bindings directly.
    /// </summary>
    sealed record AssignedMaterial(Guid id, string diffuse, double transparency);
    /// <summary>
    /// One model object prepared for preview or readback comparison. Color is the drawn color, not
    /// the material diffuse.
    /// </summary>
    sealed record ReviewPart(Guid Id, string Name, GeometryBase Shape, Color Color, AssignedMaterial? Material);
    /// <summary>
    /// Comparable per-object facts for readback. The material fields stay null when the object has
    /// no object-sourced material.
    /// </summary>
    internal sealed record ReviewObjectFacts(Guid id, string name, string geometryType, bool valid, bool isMesh, bool solid, int boundaryEdgeCount, double[] min, double[] max,
        Guid? materialId = null, string? materialDiffuse = null, double? transparency = null);
    internal readonly record struct ReviewPoint(double X, double Y, double Z);
    /// <summary>
    /// Triangle in world coordinates with its lit color and 1-based part number; 0 is reserved for
    /// background pixels in seam detection.
    /// </summary>
    internal readonly record struct ReviewTriangle(ReviewPoint A, ReviewPoint B, ReviewPoint C, int Argb, int Part);

    /// <summary>
    /// Publishes the saved checkpoint without opening a working document. PublishReviewedFiles
    /// copies the checkpoint, then this delegate opens the copy as a document, requires at least
    /// one model part and compares it with a separate archive read of the same file.
    /// </summary>
    static object ExportCheckpoint(string directory, string checkpoint)
    {
        // Export requires a checkpoint; without working.3dm nothing has been built.
        if (!File.Exists(checkpoint)) throw new InvalidOperationException("There is no model to export.");
        return PublishReviewedFiles(directory, checkpoint, path =>
        {
            // The opened document is disposed when the delegate returns; only its review parts are
            // kept.
            using var saved = RhinoDoc.OpenHeadless(path) ?? throw new InvalidDataException("Could not open the saved Rhino checkpoint.");
            var current = CurrentReviewParts(saved);
            if (current.Length == 0) throw new InvalidOperationException("There is no model to export.");
            var (readback, preview) = ReviewSavedFile(path, current);
            // The part count fills the delegate's first slot, which PublishReviewedFiles returns
            // as triangles.
            return (current.Length, readback, preview);
        });
    }

    /// <summary>
    /// Reads the file again as a plain archive, requires millimetre units and verifies it against
    /// the parts from the opened document. Rendering failures of the listed types only drop the
    /// preview; readback failures still throw.
    /// </summary>
    static (object Readback, byte[]? Preview) ReviewSavedFile(string path, ReviewPart[] current)
    {
        using var read = File3dm.Read(path) ?? throw new InvalidDataException("Rhino could not read back the exported 3DM.");
        if (read.Settings.ModelUnitSystem != UnitSystem.Millimeters) throw new InvalidDataException("3DM readback: expected millimeters.");
        var savedParts = ReadArchiveParts(read);
        var readback = VerifyReadback(current, savedParts, Describe, NativeMismatch, Tolerance);
        try { return (readback, ReviewSheet(savedParts)); }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException or ArgumentException or ExternalException) { return (readback, null); }
    }

    /// <summary>
    /// Turns a review part into comparable facts. It throws if the geometry is invalid, cannot be
    /// duplicated into a valid copy, or has invalid bounds. Boundary edges are naked Brep edges or
    /// SubD edges with one face, so a closed solid reports 0.
    /// </summary>
    private static ReviewObjectFacts Describe(ReviewPart part)
    {
        var shape = part.Shape;
        if (shape is null || !shape.IsValid) throw new InvalidDataException("3DM review: invalid geometry for " + part.Id + '.');
        using var duplicate = shape.Duplicate();
        if (duplicate is null || !duplicate.IsValid) throw new InvalidDataException("3DM review: could not detach valid geometry for " + part.Id + '.');
        var bounds = duplicate.GetBoundingBox(true);
        if (!bounds.IsValid) throw new InvalidDataException("3DM review: invalid bounds for " + part.Id + '.');
        var solid = (shape as Brep) is { IsSolid: true } || (shape as SubD) is { IsSolid: true };
        return new ReviewObjectFacts(part.Id, part.Name, shape.ObjectType.ToString(), shape.IsValid, shape is Mesh, solid,
            (shape as Brep)?.Edges.Count(e => e.Valence == EdgeAdjacency.Naked) ?? (shape as SubD)?.Edges.Count(e => e.FaceCount == 1) ?? 0,
            Coordinates(bounds.Min), Coordinates(bounds.Max), part.Material?.id, part.Material?.diffuse, part.Material?.transparency);
    }

    /// <summary>
    /// Returns null when the parts match natively, otherwise a short reason. ARGB colors must
    /// match. SubDs are compared cage to cage. Breps must agree in solidity and orientation and
    /// pass IsDuplicate at 1e-9, or else agree in topology counts and checksum and pass IsDuplicate
    /// as detached copies. Any other type pairing is a mismatch.
    /// </summary>
    private static string? NativeMismatch(ReviewPart live, ReviewPart saved)
    {
        if (live.Color.ToArgb() != saved.Color.ToArgb()) return $"color ARGB {live.Color.ToArgb():X8} -> {saved.Color.ToArgb():X8}";
        if (live.Shape is SubD lsd && saved.Shape is SubD csd) return SameCage(lsd, csd) ? null : "SubD control cage mismatch";
        if (live.Shape is not Brep lb || saved.Shape is not Brep cb) return "unsupported or changed native geometry type";
        if (lb.IsSolid != cb.IsSolid || lb.SolidOrientation != cb.SolidOrientation) return "Brep solidity/orientation mismatch";
        // This is the fast path; the checks below run only when it fails, to explain the failure
        // or overturn it.
        if (lb.IsDuplicate(cb, 1e-9)) return null;
        if (lb.Faces.Count != cb.Faces.Count || lb.Edges.Count != cb.Edges.Count || lb.Vertices.Count != cb.Vertices.Count || lb.Trims.Count != cb.Trims.Count || lb.Loops.Count != cb.Loops.Count)
            return "Brep topology counts mismatch";
        var originalCrc = lb.DataCRC(0);
        var savedCrc = cb.DataCRC(0);
        // Equal topology counts with a different checksum are reported with both CRC values in
        // hex.
        if (originalCrc != savedCrc) return $"Brep IsDuplicate failed and geometry CRC differs ({originalCrc:X8} -> {savedCrc:X8})";
        using var original = lb.DuplicateBrep();
        using var restored = cb.DuplicateBrep();
        return original is not null && restored is not null && original.IsValid && restored.IsValid && original.IsDuplicate(restored, 1e-9)
            ? null
            : "native Brep geometry differs (detached IsDuplicate, tolerance 1e-9)";
    }

    /// <summary>
    /// True only when both cages have the same solidity and counts, and every vertex, edge and face
    /// is found in the other under the same component ID. Matching vertices need the same control
    /// point and tag, edges the same tag and endpoints, faces the same vertex order. Equal shapes
    /// with renumbered components count as different.
    /// </summary>
    private static bool SameCage(SubD a, SubD b)
    {
        if (a.IsSolid != b.IsSolid || a.Vertices.Count != b.Vertices.Count || a.Edges.Count != b.Edges.Count || a.Faces.Count != b.Faces.Count)
            return false;
        for (var va = a.Vertices.First; va is not null; va = va.Next)
        {
            if (b.Vertices.Find(va.Id) is not { } vb || va.ControlNetPoint != vb.ControlNetPoint || va.Tag != vb.Tag) return false;
        }
        foreach (var ea in a.Edges)
        {
            if (b.Edges.Find(ea.Id) is not { } eb || ea.Tag != eb.Tag || ea.VertexFrom.Id != eb.VertexFrom.Id || ea.VertexTo.Id != eb.VertexTo.Id) return false;
        }
        foreach (var fa in a.Faces)
        {
            if (b.Faces.Find(fa.Id) is not { } fb || fb.VertexCount != fa.VertexCount) return false;
            // Face vertices are compared in order from index 0, so a face whose vertex loop starts
            // at another vertex does not match.
            for (var i = 0; i < fa.VertexCount; i++) if (fa.VertexAt(i).Id != fb.VertexAt(i).Id) return false;
        }
        return true;
    }

    /// <summary>
    /// Pairs saved parts with live parts by ID and checks each pair field by field, then natively.
    /// The first difference throws InvalidDataException naming it. Counts must be equal and
    /// nonzero, and a duplicate live ID makes ToDictionary throw. The result summarises the saved
    /// objects and their overall bounds.
    /// </summary>
    internal static object VerifyReadback<T>(T[] current, T[] saved, Func<T, ReviewObjectFacts> inspect, Func<T, T, string?> nativeMismatch, double tolerance)
    {
        if (saved.Length == 0 || saved.Length != current.Length) throw new InvalidDataException($"3DM readback: expected {current.Length} objects, found {saved.Length}.");
        var expected = current.Select(part => (part, inspect(part))).ToDictionary(p => p.Item2.id);
        var objects = saved.Select(part =>
        {
            var disk = inspect(part);
            // Remove both finds the match and consumes it, so a repeated saved ID or one with no
            // live counterpart fails. With equal counts, every live part is therefore matched
            // exactly once.
            if (disk.id == Guid.Empty || !expected.Remove(disk.id, out var expectedPart))
                throw ReadbackFailure("unexpected, empty or repeated object ID");
            var live = expectedPart.Item2;
            if (!disk.valid || !live.valid) throw ReadbackFailure($"valid live={live.valid}, file={disk.valid}");
            if (disk.geometryType != live.geometryType) throw ReadbackFailure("type " + live.geometryType + " -> " + disk.geometryType);
            if (disk.name != live.name) throw ReadbackFailure($"name '{live.name}' -> '{disk.name}'");
            if (disk.isMesh != live.isMesh) throw ReadbackFailure($"isMesh {live.isMesh} -> {disk.isMesh}");
            if (disk.solid != live.solid) throw ReadbackFailure($"solid {live.solid} -> {disk.solid}");
            if (disk.boundaryEdgeCount != live.boundaryEdgeCount) throw ReadbackFailure($"boundaryEdgeCount {live.boundaryEdgeCount} -> {disk.boundaryEdgeCount}");
            // Materials must match exactly, including transparency compared as a double.
            if (disk.materialId != live.materialId || disk.materialDiffuse != live.materialDiffuse || disk.transparency != live.transparency) throw ReadbackFailure("object material binding, diffuse color or transparency mismatch");
            CheckBox("min", live.min, disk.min);
            CheckBox("max", live.max, disk.max);
            var nativeProblem = nativeMismatch(expectedPart.Item1, part);
            if (nativeProblem is not null) throw ReadbackFailure(nativeProblem);
            return disk;

            InvalidDataException ReadbackFailure(string detail) => new($"3DM readback: {disk.id} ({disk.geometryType}): {detail}.");

            // Each corner coordinate may differ by at most tolerance, and the negated comparison
            // also fails on NaN. With 0.01, 10.000 against 10.008 passes and 10.000 against 10.02
            // fails.
            void CheckBox(string label, double[] wanted, double[] found)
            {
                if (wanted.Length != 3 || found.Length != 3) throw ReadbackFailure("invalid bounds." + label + " dimensions");
                for (var i = 0; i < 3; i++)
                    if (!(Math.Abs(wanted[i] - found[i]) <= tolerance))
                        throw ReadbackFailure($"bounds.{label}.{"XYZ"[i]} {wanted[i]:R} -> {found[i]:R}, tolerance {tolerance:R}");
            }
        }).ToArray();
        // triangles here is the number of saved objects whose facts mark them as meshes; hasMesh
        // is true when there is any.
        var triangles = objects.Count(p => p.isMesh);
        // The reported min and max are per-axis extremes over every saved object's bounds.
        return new
        {
            ok = true, units = "Millimeters", objectCount = objects.Length, solidCount = objects.Count(p => p.solid), triangles, hasMesh = triangles != 0,
            min = Enumerable.Range(0, 3).Select(i => objects.Min(p => p.min[i])).ToArray(),
            max = Enumerable.Range(0, 3).Select(i => objects.Max(p => p.max[i])).ToArray(),
            objects
        };
    }

    /// <summary>
    /// Returns the first full path for name, under the system temp folder and then the local
    /// application data folder, that is shorter than 240 characters, and creates that root folder.
    /// If neither root is short enough, it throws IOException.
    /// </summary>
    static string ShortReviewFile(string name)
    {
        foreach (var root in new[] { Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InspirationDrawer", "Temp") })
        {
            var candidate = Path.GetFullPath(Path.Combine(root, name));
            if (candidate.Length < NativeReviewPathLimit) { Directory.CreateDirectory(root); return candidate; }
        }
        throw new IOException("Rhino readback needs a shorter local temporary directory.");
    }

    /// <summary>
    /// Copies the checkpoint to a staging file and runs review on it, through a hash-checked short
    /// copy when the path is too long. It then writes the optional PNG and renames the staged model
    /// to token.3dm. Returns the file entry with its byte size plus the review results.
    /// </summary>
    internal static object PublishReviewedFiles(string directory, string checkpoint, Func<string, (int Triangles, object Metadata, byte[]? Preview)> review)
    {
        // Never let a human file's basename influence publication. Rhino readback uses a
        // short shadow; everyone else sees this randomized staging identity only.
        var token = Guid.NewGuid().ToString("N");
        // Published names are token.3dm and token.png in the directory. The staging copy uses dr-
        // plus the first 16 hex digits of the token, which keeps its name short.
        var stagedModel = Path.Combine(directory, token + ".3dm");
        var stagedPreview = Path.Combine(directory, token + ".png");
        var tempName = "dr-" + token[..16] + ".3dm";
        var temp = Path.GetFullPath(Path.Combine(directory, tempName));
        // shortReview records a shadow copy to delete. published marks the staging copy for
        // deletion until it is renamed. previewPublished marks a PNG that exists and must be
        // removed on failure.
        string? shortReview = null; var published = false; var previewPublished = false;
        try
        {
            // CreateNew refuses to overwrite an existing file. The flag is set before copying so a
            // failed copy still deletes the partial file, and Flush(true) asks the OS to write the
            // copy to disk before review.
            using (var source = File.OpenRead(checkpoint)) using (var target = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { published = true; source.CopyTo(target); target.Flush(true); }
            long bytes;
            (int triangles, object metadata, byte[]? preview) preparedReview;
            using (var read = File.OpenRead(temp))
            {
                bytes = read.Length;
                // temp.Length is the full path's character count; a 250-character path sends
                // review to a shadow copy instead.
                if (temp.Length < NativeReviewPathLimit) preparedReview = review(temp);
                else
                {
                    var shortName = ShortReviewFile(tempName);
                    // The shadow is recorded as soon as it is created, so the finally deletes it
                    // even if the copy fails.
                    using (var shadow = new FileStream(shortName, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { shortReview = shortName; read.CopyTo(shadow); }
                    using var shortRead = File.OpenRead(shortName); read.Position = 0;
                    // The staging stream is rewound after copying. The shadow must have the same
                    // length and SHA-256, so review reads exactly the bytes that get published.
                    if (shortRead.Length != bytes || !SHA256.HashData(shortRead).SequenceEqual(SHA256.HashData(read))) throw new InvalidDataException("The short review copy differs from the staged 3DM.");
                    preparedReview = review(shortName);
                }
            }
            byte[]? preview = preparedReview.preview;
            // A preview write that fails with an IO or access error is tolerated; the model is
            // still published, just without a preview.
            if (preview is not null)
            {
                try
                {
                    using var previewFile = new FileStream(stagedPreview, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    // The flag is set before writing, so a partial PNG is deleted by the catch
                    // below or by the outer catch.
                    previewPublished = true; previewFile.Write(preview); previewFile.Flush(true);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // The preview counts only once the complete PNG has been flushed;
                    // do not leave a torn sidecar behind.
                    if (previewPublished) File.Delete(stagedPreview); previewPublished = false;
                }
            }
            // The move publishes the model. Clearing the flag stops the finally from deleting the
            // renamed file.
            File.Move(temp, stagedModel); published = false;
            // Without a saved preview, the file entry omits the preview path.
            if (!previewPublished) return new { files = new[] { new { id = token, name = "Rhino 模型.3dm", path = stagedModel, kind = "3dm", bytes } }, triangles = preparedReview.triangles, readback = preparedReview.metadata, proofOfSave = true };
            return new { files = new[] {
                new { id = token, name = "Rhino 模型.3dm", path = stagedModel, kind = "3dm", preview = stagedPreview, bytes } }, triangles = preparedReview.triangles, readback = preparedReview.metadata, proofOfSave = true };
        }
        catch { if (previewPublished) File.Delete(stagedPreview); throw; }
        finally { if (shortReview is not null) File.Delete(shortReview); if (published) File.Delete(temp); }
    }

    /// <summary>Subtract the cutters from the first target, optionally extending a single cutter
    /// along a world axis first; explain an empty result from the bounding boxes.</summary>
    static Brep[] Difference(RhinoObject[] targets, JsonObject input)
    {
        // The first target is the body and each further target is a cutter. With cutterExtension,
        // the single cutter is swapped for an extended copy that is disposed when this method
        // returns.
        var target = (Brep)targets[0].Geometry;
        var cutters = targets.Skip(1).Select(obj => (Brep)obj.Geometry).ToArray();
        using var oppositeFaceCutter = input.ContainsKey("cutterExtension") ? ExtendCutter(cutters, input["cutterExtension"]) : null;
        if (oppositeFaceCutter is not null) cutters[0] = oppositeFaceCutter;
        // A null or empty Boolean result is explained, not returned. When every cutter's bounding
        // box lies strictly inside the body's, the message says the cutter never breaks through.
        // Otherwise it points at missing intersection, tangency or total removal.
        var result = Brep.CreateBooleanDifference([target], cutters, Tolerance);
        if (result is not null && result.Length > 0) return result;
        var targetBox = target.GetBoundingBox(true);
        var encloses = cutters.Select(cutter => cutter.GetBoundingBox(true)).All(cutterBox => targetBox.Contains(cutterBox.Min, true) && targetBox.Contains(cutterBox.Max, true));
        throw new InvalidOperationException(encloses
            ? "差集未返回实体。刀具包围盒完全位于主体包围盒内。若要开口，按清单坐标让刀具越过开口端面，保留底厚，再验证去料点。"
            : "差集未返回实体。请检查主体和刀具是否相交、是否仅相切，或主体是否被全部切除。");
    }

    /// <summary>
    /// Stretches a copy of the single cutter along a signed world axis by distance, scaling about
    /// the opposite face so that side stays fixed. A cutter spanning Z 0..10 with +Z and 5 gets
    /// scale 1.5 about Z=0 and then spans 0..15.
    /// </summary>
    static Brep ExtendCutter(Brep[] cutters, JsonNode? node)
    {
        if (cutters.Length != 1 || node is not JsonObject o) throw new ArgumentException("cutterExtension requires a single cutter and {direction, distance}.");
        var direction = o["direction"]?.GetValue<string>();
        if (direction is not ("+X" or "-X" or "+Y" or "-Y" or "+Z" or "-Z")) throw new ArgumentException("cutterExtension.direction must be a signed world axis.");
        var distance = Length(o["distance"]);
        var cutterBox = cutters[0].GetBoundingBox(true);
        // direction[1] picks X, Y or Z, giving index 0, 1 or 2 into the bounding-box coordinates.
        var axis = "XYZ".IndexOf(direction[1]);
        var span = cutterBox.Max[axis] - cutterBox.Min[axis];
        // A span at or below tolerance would make distance / span huge, so it is refused.
        if (!cutterBox.IsValid || span <= Tolerance) throw new ArgumentException("Cutter has no usable span along this axis.");
        var scale = new[] { 1D, 1, 1 }; scale[axis] += distance / span;
        // For a plus sign the box minimum is the fixed point and the maximum moves outward; for a
        // minus sign it is the reverse.
        var plane = Plane.WorldXY; plane.Origin = direction[0] == '+' ? cutterBox.Min : cutterBox.Max;
        var extended = cutters[0].DuplicateBrep();
        try
        {
            // The stretched copy must stay a valid closed solid. On any failure it is disposed
            // before rethrowing.
            if (!extended.Transform(Transform.Scale(plane, scale[0], scale[1], scale[2])) || !extended.IsSolid || !extended.IsValid)
                throw new InvalidOperationException("Axial extension did not produce a valid solid cutter.");
            return extended;
        }
        catch { extended.Dispose(); throw; }
    }

    /// <summary>
    /// Reads 3 to 80 points. Each must be a three-number array, so a malformed point throws
    /// ArgumentException.
    /// </summary>
    static Point3d[] Points(JsonNode? input)
    {
        if (input is not JsonArray a || a.Count is < 3 or > 80) throw new ArgumentException("A profile needs 3–80 3D points.");
        return a.Select(Point).ToArray();
    }

    /// <summary>
    /// Validates one smooth loft section and, after the first, reorders its points to match the
    /// previous section. A closing point within tolerance of the first is dropped. At least four
    /// points must remain, all pairwise more than 0.01 mm apart, and every section needs the same
    /// count.
    /// </summary>
    static Point3d[] SmoothRing(JsonNode section, Point3d[]? previous)
    {
        static Point3d Center(Point3d[] ring) => new(ring.Average(p => p.X), ring.Average(p => p.Y), ring.Average(p => p.Z));
        var ring = Points(section);
        if (ring[0].DistanceTo(ring[^1]) <= Tolerance) ring = ring[..^1];
        if (ring.Length < 4 || previous is not null && previous.Length != ring.Length)
            throw new ArgumentException("Smooth loft sections need matching counts of at least four distinct points.");
        for (var i = 1; i < ring.Length; i++) for (var j = 0; j < i; j++) if (ring[i].DistanceTo(ring[j]) <= Tolerance) throw new ArgumentException("Smooth loft section points coincide.");
        if (previous is null) return ring;

        // A smooth section is periodic, so only its vertex order matters. Pick the
        // rotation/direction pair that best matches the previous section once the
        // centroids are aligned.
        var shift = Center(previous) - Center(ring);
        // A square listed from its second corner in the same direction gets start 1, so its
        // corners line up with the previous square again. Reversed input is caught by step -1.
        var count = ring.Length;
        (int Start, int Step, double Error) best = (0, 1, double.PositiveInfinity);
        foreach (var step in new[] { 1, -1 }) for (var start = 0; start < count; start++)
        {
            var error = 0.0;
            // Adding count before the modulo keeps the index non-negative when step is -1.
            for (var i = 0; i < count; i++) error += previous[i].DistanceToSquared(ring[(start + step * i + count) % count] + shift);
            // Strict less-than keeps the first best candidate, so the given order (start 0, step
            // 1) wins ties.
            if (error < best.Error) best = (start, step, error);
        }
        return [.. Enumerable.Range(0, count).Select(i => ring[(best.Start + best.Step * i + count) % count])];
    }

    /// <summary>
    /// Checksum of a Brep or SubD part's geometry data. A missing ID or any other object type is
    /// refused.
    /// </summary>
    static uint PartCrc(RhinoDoc doc, Guid id)
    {
        var geometry = doc.Objects.FindId(id)?.Geometry;
        return (geometry is Brep or SubD ? geometry : null)?.DataCRC(0) is { } crc
            ? crc : throw new ArgumentException($"preserveIds: part {id} is missing or not a model part.");
    }

    /// <summary>
    /// Returns nothing when preserveIds is absent. The key is allowed only for difference, with
    /// 1–16 distinct IDs that are not among the targets, because the seen set starts with the
    /// consumed IDs. Each ID must name an existing Brep or SubD.
    /// </summary>
    static PreservedPart[] SnapshotPreservedParts(RhinoDoc doc, JsonObject input, string? op, Guid[] consumed)
    {
        if (!input.ContainsKey("preserveIds")) return [];
        if (op != "difference" || input["preserveIds"] is not JsonArray array || array.Count is < 1 or > 16)
            throw new ArgumentException("preserveIds requires difference and 1–16 distinct existing part IDs.");
        var seen = new HashSet<Guid>(consumed);
        return [.. array.Select(node =>
        {
            // Each entry must be a string holding a non-empty GUID.
            if (node is not JsonValue value || !value.TryGetValue(out string? text) || !Guid.TryParse(text, out var id) || id == Guid.Empty)
                throw new ArgumentException("preserveIds needs valid object IDs from inventory.");
            if (!seen.Add(id)) throw new ArgumentException("preserveIds must be distinct and disjoint from all consumed IDs.");
            return new PreservedPart(id, PartCrc(doc, id));
        })];
    }

    /// <summary>
    /// Adds every result, checks removed-material witnesses against the original body, deletes all
    /// targets and then proves the preserved parts unchanged. Results are added before targets are
    /// deleted, so the body geometry the witness check uses is still available. Returns a proof
    /// object only when witnesses were given.
    /// </summary>
    static object? StoreBrepResults(RhinoDoc doc, RhinoObject[] targets, Brep[] shapes, ObjectAttributes? attributes, Point3d[]? witnesses, PreservedPart[] preserved, out Guid[] resultIds)
    {
        var consumed = targets.Select(obj => obj.Id).ToArray();
        resultIds = new Guid[shapes.Length];
        for (var i = 0; i < shapes.Length; i++)
        {
            // All results share one attributes instance, so they get the same name, color and
            // material.
            resultIds[i] = doc.Objects.AddBrep(shapes[i], attributes);
            if (resultIds[i] == Guid.Empty) throw new InvalidOperationException("Rhino did not add the verified solid.");
        }
        if (witnesses is not null)
        {
            // Results are looked up again in the document, so the check runs on the stored Breps.
            VerifyRemovedMaterial((Brep)targets[0].Geometry, [.. resultIds.Select(ResultBrep)], witnesses);
        }
        // Every target is deleted, the body and all cutters alike.
        foreach (var oldId in consumed) if (!doc.Objects.Delete(oldId, true)) throw new InvalidOperationException("Could not replace a consumed object.");
        // Each checksum must equal the one taken before any edit. Any change fails the step, and
        // the document is then not saved.
        foreach (var part in preserved) if (PartCrc(doc, part.Id) != part.GeometryCrc) throw new InvalidOperationException($"preserveIds: geometry changed for {part.Id}.");
        if (witnesses is null) return null;
        // Confirms each result is still a Brep in the document after the deletions.
        foreach (var id in resultIds) ResultBrep(id);
        // consumed[0] is the difference body; preservedIds appear only when parts were preserved.
        return preserved.Length == 0 ? new { status = "passed", witnessCount = witnesses.Length, consumed = consumed[0], resultIds }
            : new { status = "passed", witnessCount = witnesses.Length, consumed = consumed[0], resultIds, preservedIds = preserved.Select(part => part.Id).ToArray() };

        Brep ResultBrep(Guid id) => doc.Objects.FindId(id)?.Geometry as Brep ?? throw new InvalidOperationException("Verified difference result is missing from the working document.");
    }
    /// <summary>
    /// Witness points are accepted only for difference, 1–32 of them. Null means no
    /// removed-material check runs.
    /// </summary>
    static Point3d[]? ReadRemovedMaterialPoints(JsonObject input, string? op)
    {
        if (!input.ContainsKey("removedMaterialPoints")) return null;
        if (op != "difference" || input["removedMaterialPoints"] is not JsonArray array || array.Count is < 1 or > 32)
            throw new ArgumentException("removedMaterialPoints requires difference and 1–32 XYZ points.");
        return [.. array.Select(Point)];
    }

    /// <summary>
    /// Each witness must lie inside the original body and more than 0.01 mm from its surface. It
    /// must also lie outside every result piece and more than 0.01 mm from its surface, proving
    /// material was cut away there. The center of a drilled hole, for instance, is inside the body
    /// but outside the drilled result.
    /// </summary>
    static void VerifyRemovedMaterial(Brep body, Brep[] results, Point3d[] points)
    {
        if (!body.IsValid || !body.IsSolid || !body.IsManifold || results.Any(result => !result.IsValid || !result.IsSolid || !result.IsManifold))
            throw new ArgumentException("Material removal checks require manifold closed solids.");
        for (var i = 0; i < points.Length; i++)
        {
            var point = points[i];
            if (!FullyInside(body, point) || !body.IsPointInside(point, Tolerance, true)) throw new ArgumentException($"removedMaterialPoints[{i}] is not strictly inside the original body.");
            if (results.Any(result => !FullyInside(result, point) || result.IsPointInside(point, Tolerance, false))) throw new ArgumentException($"removedMaterialPoints[{i}] is not strictly outside every difference result.");
        }
    }

    /// <summary>True when the point lies farther than the tolerance from the solid's surface.</summary>
    internal static bool FullyInside(Brep solid, Point3d p)
    {
        // An invalid closest point returns false, which the witness check treats as a failure.
        var closest = solid.ClosestPoint(p);
        return closest.IsValid && closest.DistanceTo(p) > Tolerance;
    }

    /// <summary>Orthogonal plate with many deterministic elliptical openings.</summary>
    static Brep ExtrudePerforations(JsonObject input)
    {
        // Builds the outline in a local frame: n is the unit thickness direction, u the first
        // outer edge with its n component removed, and v = n × u. Every vertex must lie within
        // 1e-8 mm of the plane through the first vertex perpendicular to n.
        var outer = Points(input["points"]!);
        // An exact repeat of the first point at the end is dropped; unlike Profile, no tolerance
        // is applied here.
        if (outer[0] == outer[^1]) outer = outer[..^1];
        if (outer.Length < 3) throw new ArgumentException("Perforated extrude needs three distinct outer vertices.");
        var origin = outer[0]; var vector = Vector(input["vector"]!); var n = vector; if (vector.Length <= Tolerance || !n.Unitize()) throw new ArgumentException("Perforated extrude needs nonzero thickness above tolerance.");
        // u -= (u·n)n removes the component along n, since u * n on two Vector3d values is their
        // dot product.
        var u = outer[1] - origin; u -= u * n * n; if (u.Length <= Tolerance || !u.Unitize()) throw new ArgumentException("Cannot define U from the first outer edge.");
        var v = Vector3d.CrossProduct(n, u);
        // Each vertex becomes (U, V) coordinates in that frame, which is the form
        // PerforationLayout.Create receives.
        var uv = outer.Select(p => { var q = p - origin; if (Math.Abs(q * n) > 1e-8) throw new ArgumentException("Perforated extrude needs a planar polygon perpendicular to vector (1e-8 mm)."); return new PlateUV(q * u, q * v); }).ToArray();
        // The layout supplies hole centers, one shared pair of ellipse radii, and whether the
        // outline order must be reversed. The reversal is applied before the profile is built.
        var layout = PerforationLayout.Create(input["perforations"]!, uv, Tolerance);
        if (layout.ReverseOuter) Array.Reverse(uv);
        // The profile lies in a local XY plane at Z=0 and is closed by repeating its first point.
        // SetPathAndUp then places it along the path from origin to origin + vector, with v as up.
        using var profile = new PolylineCurve(uv.Append(uv[0]).Select(p => new Point3d(p.U, p.V, 0)));
        using var extrusion = new Extrusion();
        if (!profile.IsValid || !profile.IsClosed || !extrusion.SetPathAndUp(origin, origin + vector, v) || !extrusion.SetOuterProfile(profile, true)) throw new ArgumentException("Could not set the closed exterior of the perforated plate.");
        for (var i = 0; i < layout.Centers.Length; i++)
        {
            var center = layout.Centers[i];
            // An X axis with a -Y axis gives the plane a -Z normal, so each ellipse runs clockwise
            // seen from +Z.
            var holePlane = new Plane(new Point3d(center.U, center.V, 0), Vector3d.XAxis, -Vector3d.YAxis);
            using var hole = new Ellipse(holePlane, layout.Radii.U, layout.Radii.V).ToNurbsCurve();
            if (hole is null || !hole.IsValid || !hole.IsClosed || !extrusion.AddInnerProfile(hole)) throw new ArgumentException($"Could not add closed elliptical profile {i}.");
        }
        var holeCount = layout.Centers.Length;
        // Expects one outer profile plus one per hole, and two caps; anything less means a hole
        // was dropped.
        if (extrusion.ProfileCount != holeCount + 1 || extrusion.CapCount != 2 || !extrusion.IsValid) throw new ArgumentException("Extrusion lost profiles or could not be capped.");
        var brep = extrusion.ToBrep(true) ?? throw new ArgumentException("Could not form the perforated Brep.");
        try
        {
            // The plate must be a valid closed manifold with at least three faces before its caps
            // are inspected.
            if (!brep.IsValid || !brep.IsSolid || !brep.IsManifold || brep.Faces.Count < 3)
                throw new ArgumentException("Perforated plate did not form a valid closed manifold solid.");
            // The two cap faces are the last two faces. Both caps must be planar
            // with exactly one outer loop and the requested inner loops.
            for (var i = brep.Faces.Count - 2; i < brep.Faces.Count; i++)
            {
                var face = brep.Faces[i];
                if (!face.IsPlanar(Tolerance) || face.Loops.Count != holeCount + 1 || face.Loops.Count(l => l.LoopType == BrepLoopType.Outer) != 1 || face.Loops.Count(l => l.LoopType == BrepLoopType.Inner) != holeCount)
                    throw new ArgumentException($"Cap lacks the requested {holeCount} inner loops; no plate accepted.");
            }
            return brep;
        }
        catch { brep.Dispose(); throw; }
    }

    /// <summary>Render a Rhino-meshed four-view technical sheet.</summary>
    static byte[] ReviewSheet(ReviewPart[] parts, string unit = "mm")
    {
        // Meshes each part with Rhino, splits quads into triangles, shades each triangle from its
        // own normal and passes all of them to the four-view renderer. Every part must add at
        // least one triangle, and more than 200000 triangles in total are refused.
        var triangles = new List<ReviewTriangle>();
        using var parameters = MeshingParameters.Default;
        for (var partIndex = 0; partIndex < parts.Length; partIndex++)
        {
            var part = parts[partIndex];
            // A SubD is meshed at density 2, and an existing mesh is duplicated so disposing it
            // below leaves the part intact. An Extrusion is meshed through a temporary Brep. Other
            // types give no meshes and then fail the per-part check.
            Mesh[]? meshes = part.Shape switch
            {
                Brep brep => Mesh.CreateFromBrep(brep, parameters),
                SubD subd => Mesh.CreateFromSubD(subd, 2) is { } mesh ? [mesh] : null,
                Mesh mesh => [mesh.DuplicateMesh()],
                Extrusion extrusion => MeshExtrusion(extrusion, parameters),
                _ => null
            };
            var before = triangles.Count;
            try
            {
                foreach (var mesh in meshes ?? [])
                {
                    // A null or empty mesh fails the whole preview rather than drawing a part only
                    // partly.
                    if (mesh is null || mesh.Faces.Count == 0) throw new InvalidOperationException("Incomplete preview mesh for " + part.Id + '.');
                    foreach (var f in mesh.Faces)
                    {
                        var a = mesh.Vertices.Point3dAt(f.A); var b = mesh.Vertices.Point3dAt(f.B); var c = mesh.Vertices.Point3dAt(f.C);
                        // A quad a,b,c,d is split into triangles a,b,c and a,c,d.
                        Add(a, b, c); if (f.IsQuad) Add(a, c, mesh.Vertices.Point3dAt(f.D));
                    }
                }
            }
            finally { if (meshes is not null) foreach (var mesh in meshes) mesh?.Dispose(); }
            // Triangles are counted per part, so a part whose faces all collapse to zero area
            // still fails here.
            if (triangles.Count == before) throw new InvalidOperationException("No drawable preview geometry for " + part.Id + '.');

            void Add(Point3d a, Point3d b, Point3d c)
            {
                if (!a.IsValid || !b.IsValid || !c.IsValid) throw new InvalidOperationException("Invalid preview vertex for " + part.Id + '.');
                // A zero-area triangle cannot unitize its normal, so it is skipped without error.
                var normal = Vector3d.CrossProduct(b - a, c - a); if (!normal.Unitize()) return;
                var color = LitColor(part.Color, normal.X, normal.Y, normal.Z);
                // Part numbers start at 1, so an owner of 0 marks background in the seam pass.
                triangles.Add(new(new(a.X, a.Y, a.Z), new(b.X, b.Y, b.Z), new(c.X, c.Y, c.Z), color, partIndex + 1));
                // The limit counts triangles across all parts and is checked as each one is added.
                if (triangles.Count > 200000) throw new InvalidOperationException("The mesh is too complex for the chat preview.");
            }
        }
        return RenderReviewSheet(triangles, unit);
    }

    static Mesh[] MeshExtrusion(Extrusion extrusion, MeshingParameters parameters)
    {
        // The temporary Brep is disposed after meshing, and a failed conversion yields no meshes.
        using var brep = extrusion.ToBrep(true); return brep is null ? [] : Mesh.CreateFromBrep(brep, parameters);
    }

    /// <summary>
    /// Flat shading from a fixed light: light = |0.24·nx − 0.45·ny + 0.85·nz|, so faces facing
    /// either way along it are lit equally, and shade runs from 0.55 to about 0.976. Each channel
    /// becomes (20 + 0.87·q)·shade, between 11 and about 236. A +Z face gets shade 0.9155, so white
    /// 255 becomes 221.
    /// </summary>
    internal static int LitColor(Color color, double nx, double ny, double nz)
    {
        var light = Math.Abs(.24 * nx - .45 * ny + .85 * nz); var shade = .55 + .43 * light;
        int channel(byte q) => (int)((20 + .87 * q) * shade);
        return Color.FromArgb(channel(color.R), channel(color.G), channel(color.B)).ToArgb();
    }

    /// <summary>
    /// Tiles are drawn in the order Front, Oblique, Right, Top, filling the 2-by-2 grid row by row.
    /// </summary>
    private enum ReviewView { Front, Oblique, Right, Top }

    /// <summary>
    /// Maps world coordinates to screen X, downward screen Y and depth, where larger depth is
    /// nearer. Front looks along +Y with Z up, Right looks along −X, and Top looks down −Z with Y
    /// up. Oblique is an orthonormal view from direction (1, −1, 1).
    /// </summary>
    static ReviewPoint Project(ReviewView view, ReviewPoint p) => view switch
    {
        ReviewView.Front => new(p.X, -p.Z, -p.Y),
        ReviewView.Right => new(p.Y, -p.Z, p.X),
        ReviewView.Top => new(p.X, -p.Y, p.Z),
        _ => new((p.X + p.Y) / Math.Sqrt(2), (p.X - p.Y - 2 * p.Z) / Math.Sqrt(6), (p.X - p.Y + p.Z) / Math.Sqrt(3))
    };

    /// <summary>
    /// Draws the four tiles into a 1152 by 808 white sheet with titles, the mode label and a scale
    /// bar per tile, then encodes it as PNG. An empty scene, or a PNG over 2,475,000 bytes, throws.
    /// </summary>
    internal static byte[] RenderReviewSheet(IReadOnlyList<ReviewTriangle> scene, string unitName = "mm", string mode = "OPAQUE GEOMETRY VIEW")
    {
        if (scene.Count == 0) throw new InvalidOperationException("There is no visible geometry to preview.");
        using var sheet = new Bitmap(TileWidth * 2, (TileHeight + HeaderHeight) * 2);
        using (var graphics = Graphics.FromImage(sheet))
        using (var titleFont = new Font("Segoe UI", 18f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var labelFont = new Font("Segoe UI", 14f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var ink = new SolidBrush(Color.FromArgb(46, 58, 64)))
        {
            graphics.Clear(Color.White);
            (ReviewView View, string Title)[] views = [(ReviewView.Front, "FRONT  /  XZ"), (ReviewView.Oblique, "OBLIQUE"), (ReviewView.Right, "RIGHT  /  YZ"), (ReviewView.Top, "TOP  /  XY")];
            for (var i = 0; i < views.Length; i++)
            {
                // i % 2 picks the column and i / 2 the row, so Front and Oblique fill the top row
                // and Right and Top the bottom row.
                var left = i % 2 * TileWidth;
                var top = i / 2 * (TileHeight + HeaderHeight);
                // Each tile is fitted separately, so its pixels per model unit differ between
                // views; that is why every tile gets its own scale bar.
                using var tile = RenderView(scene, views[i].View, out var pixelsPerMm);
                graphics.DrawImageUnscaled(tile, left, top + HeaderHeight);
                graphics.DrawString(views[i].Title, titleFont, ink, left + Padding, top + 8);
                graphics.DrawString(mode, labelFont, ink, left + 185, top + 13);
                // Aims for a bar of about 90 pixels and rounds its length down to 1, 2 or 5 times
                // a power of ten. At 2.5 px/mm the wanted 36 mm has magnitude 10 and ratio 3.6,
                // which gives a 20 mm bar 50 pixels long.
                var wanted = 90 / pixelsPerMm;
                var magnitude = Math.Pow(10, Math.Floor(Math.Log10(wanted)));
                var barLength = magnitude * (wanted / magnitude >= 5 ? 5 : wanted / magnitude >= 2 ? 2 : 1);
                var barEnd = left + TileWidth - Padding;
                var barStart = barEnd - (float)(barLength * pixelsPerMm);
                var label = FormattableString.Invariant($"{barLength:G3} {unitName}");
                // The label is right-aligned to the bar's end near the top of the header, with the
                // bar and its two end ticks below it.
                graphics.DrawString(label, labelFont, ink, barEnd - graphics.MeasureString(label, labelFont).Width, top + 2);
                graphics.DrawLine(Pens.DimGray, barStart, top + 30, barEnd, top + 30);
                graphics.DrawLine(Pens.DimGray, barStart, top + 26, barStart, top + 30);
                graphics.DrawLine(Pens.DimGray, barEnd, top + 26, barEnd, top + 30);
            }
            // A white line over the column boundary at x = 576 separates the two tile columns.
            graphics.DrawLine(Pens.White, TileWidth, 0, TileWidth, sheet.Height);
        }
        using var stream = new MemoryStream();
        sheet.Save(stream, ImageFormat.Png);
        if (stream.Length > 2475000) throw new InvalidOperationException("Review PNG exceeds the chat image limit.");
        return stream.ToArray();
    }

    /// <summary>
    /// Rasterizes the whole scene for one view into a 576 by 362 tile. The projected extents set
    /// one uniform scale that fits the model inside the padded area and centres it. Pixels start
    /// light grey with depth −∞ and owner 0, and every triangle is drawn with a depth test.
    /// </summary>
    static Bitmap RenderView(IReadOnlyList<ReviewTriangle> scene, ReviewView view, out double pixelsPerMm)
    {
        double left = double.PositiveInfinity, right = double.NegativeInfinity, top = left, bottom = right;
        foreach (var triangle in scene) { Include(triangle.A); Include(triangle.B); Include(triangle.C); }
        var width = right - left;
        var height = bottom - top;
        // A zero extent on one axis divides to +∞ there, and Min takes the other axis; a flat
        // plate seen edge-on in the Front view is an example. Zero extent on both axes leaves +∞,
        // which is refused.
        var scale = Math.Min((TileWidth - 2 * Padding) / width, (TileHeight - 2 * Padding) / height);
        if (!double.IsFinite(scale) || scale <= 0) throw new InvalidOperationException("Invalid projected model extents.");
        pixelsPerMm = scale;
        var pixels = new int[TileWidth * TileHeight];
        Array.Fill(pixels, Color.FromArgb(240, 243, 245).ToArgb());
        var depth = new double[pixels.Length];
        Array.Fill(depth, double.NegativeInfinity);
        var owners = new int[pixels.Length];
        // After rasterizing, the seam pass compares each pixel from the second row on with its
        // left and upper neighbours. Where both carry parts and the owners differ, it halves every
        // channel; masking with 0xFEFEFE before the shift stops bits from crossing into the next
        // channel.
        foreach (var triangle in scene) Rasterize(Pixel(triangle.A), Pixel(triangle.B), Pixel(triangle.C), triangle.Argb, triangle.Part, pixels, depth, owners);
        // Darken pixels where two different parts meet.
        for (var i = TileWidth; i < pixels.Length; i++)
            if (owners[i] != 0 && (owners[i - 1] != 0 && owners[i] != owners[i - 1] || owners[i - TileWidth] != 0 && owners[i] != owners[i - TileWidth]))
                pixels[i] = (pixels[i] & 0xFEFEFE) >> 1;
        // Format32bppRgb ignores the alpha byte, so both the packed Color.ToArgb values and the
        // halved seam pixels show by their RGB alone.
        var bitmap = new Bitmap(TileWidth, TileHeight, PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, TileWidth, TileHeight), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        // The bits are unlocked even if the copy throws.
        try { Marshal.Copy(pixels, 0, data.Scan0, pixels.Length); }
        finally { bitmap.UnlockBits(data); }
        return bitmap;

        void Include(ReviewPoint vertex)
        {
            // Include widens the extents with each projected vertex; top and bottom are the
            // screen-Y minimum and maximum.
            var p = Project(view, vertex);
            left = Math.Min(left, p.X); right = Math.Max(right, p.X);
            top = Math.Min(top, p.Y); bottom = Math.Max(bottom, p.Y);
        }

        ReviewPoint Pixel(ReviewPoint vertex)
        {
            var p = Project(view, vertex);
            // Centres the projected extents in the tile; a point at the middle of the extents
            // lands at (288, 181).
            return new((p.X - left - width / 2) * scale + TileWidth / 2.0, (p.Y - top - height / 2) * scale + TileHeight / 2.0, p.Z);
        }
    }

    /// <summary>
    /// Fills a triangle row by row after sorting its corners by screen Y. Each row from ceil(a.Y)
    /// to just below c.Y runs from the long edge a–c to edge a–b or b–c, with depth interpolated
    /// linearly along it. Plot keeps a pixel only when its depth beats the stored one, and
    /// near-zero-area triangles are drawn as their three edges instead.
    /// </summary>
    static void Rasterize(ReviewPoint a, ReviewPoint b, ReviewPoint c, int color, int part, int[] pixels, double[] depth, int[] owners)
    {
        if (a.Y > b.Y) (a, b) = (b, a);
        if (b.Y > c.Y) (b, c) = (c, b);
        if (a.Y > b.Y) (a, b) = (b, a);
        // This is twice the signed screen area. Below 1e-7 the triangle is seen edge-on and is
        // outlined, so it still shows as a line.
        if (Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) < 1e-7)
        {
            Line(a, b); Line(b, c); Line(c, a);
            return;
        }
        for (var y = (int)Math.Ceiling(a.Y); y < c.Y; y++)
        {
            var start = Lerp(a, c, (y - a.Y) / (c.Y - a.Y));
            // Above the middle corner b the row ends on edge a–b; from b downward it ends on edge
            // b–c.
            var end = y < b.Y ? Lerp(a, b, (y - a.Y) / (b.Y - a.Y)) : Lerp(b, c, (y - b.Y) / (c.Y - b.Y));
            if (end.X < start.X) (start, end) = (end, start);
            var span = end.X - start.X;
            // When the span is zero the row is one pixel wide and takes the nearer of the two
            // depths.
            for (var x = (int)Math.Ceiling(start.X); x <= end.X; x++)
                Plot(x, y, span > 0 ? start.Z + (end.Z - start.Z) * ((x - start.X) / span) : Math.Max(start.Z, end.Z));
        }

        static ReviewPoint Lerp(ReviewPoint from, ReviewPoint to, double t) =>
            new(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t, from.Z + (to.Z - from.Z) * t);

        void Plot(int x, int y, double z)
        {
            var index = y * TileWidth + x;
            // Ties keep the earlier triangle, since only a strictly nearer depth overwrites.
            if (z <= depth[index]) return;
            depth[index] = z;
            pixels[index] = color;
            owners[index] = part;
        }

        void Line(ReviewPoint from, ReviewPoint to)
        {
            // Takes one sample per pixel along the longer screen axis, at least one step, so both
            // endpoints are plotted; a 3.2-pixel edge takes 4 steps and 5 samples.
            var steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(from.X - to.X), Math.Abs(from.Y - to.Y))));
            for (var i = 0; i <= steps; i++)
            {
                var p = Lerp(from, to, (double)i / steps);
                Plot((int)Math.Round(p.X), (int)Math.Round(p.Y), p.Z);
            }
        }
    }

    /// <summary>
    /// Builds a closed rounded rectangle at center's Z from exactly eight segments: four straight
    /// sides alternating with four circular corner arcs, starting with the bottom side. The radius
    /// must leave each side longer than 0.01 mm; width 40, depth 20 and radius 5 leave 10 mm. Any
    /// failed append or check disposes the curve and throws.
    /// </summary>
    static PolyCurve RoundedRectangleProfile(Point3d center, double width, double depth, double radius)
    {
        if (Math.Min(width, depth) - 2 * radius <= Tolerance)
            throw new ArgumentException("Rounded rectangle radius must leave four straight sides longer than 0.01 mm.");
        var halfWidth = width / 2;
        var halfDepth = depth / 2;
        // Each pair holds one side's start and end, inset from the corners by the radius. For 40
        // by 20 with radius 5, the bottom side runs from x −15 to 15 at y −10.
        Point3d[] corners =
        [
            At(-halfWidth + radius, -halfDepth), At(halfWidth - radius, -halfDepth),
            At(halfWidth, -halfDepth + radius), At(halfWidth, halfDepth - radius),
            At(halfWidth - radius, halfDepth), At(-halfWidth + radius, halfDepth),
            At(-halfWidth, halfDepth - radius), At(-halfWidth, -halfDepth + radius)
        ];
        var curve = new PolyCurve();
        try
        {
            for (var i = 0; i < corners.Length; i += 2)
            {
                var side = new Line(corners[i], corners[i + 1]);
                // The arc starts at the side's end, leaves tangent to it and ends at the next
                // side's start, wrapping to the first point after the last side. Its radius must
                // come out equal to the requested one within tolerance.
                var arc = new Arc(side.To, side.UnitTangent, corners[(i + 2) % 8]);
                if (!arc.IsValid || Math.Abs(arc.Radius - radius) > Tolerance || !curve.Append(side) || !curve.Append(arc))
                    throw new ArgumentException("Could not construct the tangent lines and circular arcs of the rounded rectangle.");
            }
            // Closure and the bounding box are checked against the full width and depth; 40 by 20
            // must span exactly −20..20 by −10..10 around center.
            var bounds = curve.GetBoundingBox(true);
            if (!curve.IsClosed || !curve.IsValid || curve.SegmentCount != 8 || !bounds.Min.EpsilonEquals(At(-halfWidth, -halfDepth), Tolerance) || !bounds.Max.EpsilonEquals(At(halfWidth, halfDepth), Tolerance))
                throw new ArgumentException("Rounded rectangle section failed closure or dimension verification.");
            return curve;
        }
        catch { curve.Dispose(); throw; }

        Point3d At(double x, double y) => new(center.X + x, center.Y + y, center.Z);
    }

    /// <summary>
    /// Lofts 2–12 rounded rectangle sections into one capped solid. Section Z heights must move in
    /// one direction by more than 0.01 mm at each step. Matching segments of all rings are lofted
    /// straight into eight strips, which are joined into one shell and capped at both ends.
    /// </summary>
    static Brep RoundedRectangleLoft(JsonNode? input)
    {
        if (input is not JsonArray sections || sections.Count is < 2 or > 12)
            throw new ArgumentException("roundedRectangleSections needs 2–12 XY sections with ordered Z heights.");
        var rings = new List<PolyCurve>();
        var patches = new List<Brep>();
        try
        {
            var previousZ = 0.0;
            var direction = 0;
            foreach (var node in sections)
            {
                // Only the center, width, depth and radius keys are allowed; width, depth and
                // radius are lengths of 0.05–100000 mm.
                if (node is not JsonObject section || section.Any(p => p.Key is not ("center" or "width" or "depth" or "radius")))
                    throw new ArgumentException("Each rounded rectangle section takes center [x,y,z], width, depth and radius in mm.");
                var center = Point(section["center"]);
                if (rings.Count > 0)
                {
                    var step = center.Z - previousZ;
                    // The first step fixes the direction. Heights 0, 10, 5 fail at 5 because the
                    // step changes sign, while 0, 10, 20 pass.
                    if (Math.Abs(step) <= Tolerance || direction != 0 && Math.Sign(step) != direction)
                        throw new ArgumentException("Rounded rectangle Z heights must be strictly ordered, more than 0.01 mm apart.");
                    direction = Math.Sign(step);
                }
                rings.Add(RoundedRectangleProfile(center, Length(section["width"]), Length(section["depth"]), Length(section["radius"])));
                previousZ = center.Z;
            }
            // Every ring has the same eight segments in the same order, so segment i corresponds
            // across all sections.
            for (var segment = 0; segment < 8; segment++)
            {
                // The extracted segment curves are disposed by this loop after lofting.
                var curves = rings.Select(ring => ring.SegmentCurve(segment)).ToArray();
                try
                {
                    var lofted = Brep.CreateFromLoft(curves, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
                    if (lofted is null || lofted.Length == 0) throw new ArgumentException("Could not loft corresponding rounded rectangle segments.");
                    patches.AddRange(lofted);
                }
                finally { foreach (var curve in curves) curve.Dispose(); }
            }
            var joined = Brep.JoinBreps(patches, Tolerance) ?? [];
            try
            {
                // The eight strips must join into exactly one shell before its planar ends are
                // capped. The capped result is returned, and every joined shell is disposed.
                if (joined.Length != 1) throw new ArgumentException("Rounded rectangle loft did not join into one shell.");
                return joined[0].CapPlanarHoles(Tolerance) ?? throw new ArgumentException("Could not close the rounded rectangle loft.");
            }
            finally { foreach (var shell in joined) shell.Dispose(); }
        }
        finally
        {
            // Patches and rings are disposed on success and failure alike.
            foreach (var patch in patches) patch.Dispose();
            foreach (var ring in rings) ring.Dispose();
        }
    }

    /// <summary>
    /// Without subdId, returns the full inventory. With one, it must parse as the GUID of an
    /// existing object, and the cage report comes from RhinoSubD.InspectCage.
    /// </summary>
    static object Inspect(RhinoDoc doc, JsonObject input)
    {
        if (input["subdId"] is null) return new { units = "Millimeters", objects = Inventory(doc) };
        if (!Guid.TryParse(input["subdId"]!.GetValue<string>(), out var id) || doc.Objects.FindId(id) is not { } target)
            throw new ArgumentException("Inspect needs an existing SubD object ID.");
        return RhinoSubD.InspectCage(target, "Millimeters");
    }

    /// <summary>
    /// Creates a SubD from the request and adds it with attributes derived the same way as other
    /// parts. Its material is verified before the replaced part is deleted, so a failed add leaves
    /// the old part in place. The part limit is checked only when nothing is replaced.
    /// </summary>
    static void AddSubD(RhinoDoc doc, JsonObject input, RhinoObject[] targets, string? name)
    {
        if (targets.Length > 1) throw new ArgumentException("A SubD cage may replace only one existing part.");
        if (targets.Length == 0 && doc.Objects.Count >= MaxParts) throw new ArgumentException("The document has reached its part limit.");
        using var subD = RhinoSubD.Create(input);
        using var attributes = PartAttributes(doc, input, name, targets.FirstOrDefault(), "SubD");
        var id = doc.Objects.AddSubD(subD, attributes);
        if (id == Guid.Empty) throw new InvalidOperationException("Rhino did not add the SubD object.");
        VerifyStoredMaterial(doc, attributes, input, [id]);
        if (targets.Length == 1 && !doc.Objects.Delete(targets[0].Id, true))
            throw new InvalidOperationException("Could not replace the previous part.");
    }

    /// <summary>
    /// Edits exactly one SubD target through RhinoSubD.Edit and replaces its geometry in place
    /// under the same object ID.
    /// </summary>
    static void EditSubD(RhinoDoc doc, JsonObject input, RhinoObject[] targets)
    {
        if (targets.Length != 1 || targets[0].Geometry is not SubD subD) throw new ArgumentException("Provide one SubD object ID from inspection.");
        using var edited = RhinoSubD.Edit(subD, input);
        if (!doc.Objects.Replace(targets[0].Id, edited)) throw new InvalidOperationException("Rhino did not save the edited SubD.");
    }

    /// <summary>
    /// Lofts sections into capped solids; roundedRectangleSections must stand alone. Otherwise 2–12
    /// sections are read either as polyline profiles (the default when profileCurve is absent) or
    /// as smooth periodic curves aligned to the previous section. A smooth loft must give a single
    /// shell, while polyline lofts may give several, each capped and returned.
    /// </summary>
    static Brep[] Loft(JsonObject input)
    {
        if (input.ContainsKey("roundedRectangleSections"))
        {
            if (input.ContainsKey("sections") || input.ContainsKey("profileCurve"))
                throw new ArgumentException("For exact rounded rectangles use roundedRectangleSections alone, without sections or profileCurve.");
            return [RoundedRectangleLoft(input["roundedRectangleSections"])];
        }
        if (input["sections"] is not JsonArray sections || sections.Count is < 2 or > 12)
            throw new ArgumentException("Loft needs 2–12 ordered corresponding profiles.");
        // An explicit null profileCurve reads as null and fails the check below.
        var profileCurve = input.ContainsKey("profileCurve") ? input["profileCurve"]?.GetValue<string>() : "polyline";
        if (profileCurve is not ("polyline" or "smooth")) throw new ArgumentException("profileCurve must be polyline or smooth.");
        var curves = new List<Curve>();
        var capped = new List<Brep>();
        try
        {
            Point3d[]? previous = null;
            foreach (var section in sections)
            {
                if (profileCurve == "polyline") curves.Add(Profile(section!));
                else
                {
                    // previous holds the aligned point order, so each smooth section is matched to
                    // the reordered one before it.
                    var ring = SmoothRing(section!, previous);
                    curves.Add(SmoothProfile(ring));
                    previous = ring;
                }
            }
            // Normal loft, not closed, with unset start and end points. A null result becomes an
            // empty array, which Build reports as no solid for polyline sections.
            var lofted = Brep.CreateFromLoft(curves, Point3d.Unset, Point3d.Unset, LoftType.Normal, false) ?? [];
            try
            {
                if (profileCurve == "smooth" && lofted.Length != 1) throw new ArgumentException("Smooth profiles did not loft to one shell.");
                // Every shell must cap. The first failure throws, and the catch below disposes the
                // caps made so far.
                foreach (var shell in lofted) capped.Add(shell.CapPlanarHoles(Tolerance) ?? throw new ArgumentException("Could not cap the loft."));
                return [.. capped];
            }
            finally { foreach (var shell in lofted) shell.Dispose(); }
        }
        catch { foreach (var brep in capped) brep.Dispose(); throw; }
        finally { foreach (var curve in curves) curve.Dispose(); }
    }

    /// <summary>
    /// Interpolates a cubic uniform periodic curve through the ring, repeating the first point to
    /// close it. The result must be a valid, planar, closed periodic NURBS curve with no
    /// self-intersections; on failure the curve is disposed before throwing.
    /// </summary>
    static Curve SmoothProfile(Point3d[] ring)
    {
        var curve = Curve.CreateInterpolatedCurve([.. ring, ring[0]], 3, CurveKnotStyle.UniformPeriodic)
            ?? throw new ArgumentException("Could not interpolate the smooth loft section.");
        try
        {
            if (curve is not NurbsCurve || !curve.IsValid || !curve.IsPeriodic || !curve.IsClosed || !curve.IsPlanar(Tolerance))
                throw new ArgumentException("Smooth loft sections must interpolate to valid planar, closed periodic NURBS.");
            using var intersections = Intersection.CurveSelf(curve, Tolerance);
            // A null intersection result counts as a failure too.
            if (intersections is null || intersections.Count != 0) throw new ArgumentException("Smooth loft section is not a simple closed curve.");
            return curve;
        }
        catch { curve.Dispose(); throw; }
    }
}
