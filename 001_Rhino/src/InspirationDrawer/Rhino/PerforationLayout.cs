using System.Text.Json.Nodes;

namespace InspirationDrawer.Rhino;

/// <summary>A point in the plate's u, v frame.</summary>
internal readonly record struct PlateUV(double U, double V);

/// <summary>
/// Elliptical openings on a rows × columns grid: the outline's u, v bounding box is cut into equal
/// cells with one opening centred in each. Schema: { "rows": R, "columns": C, "radii": [ru, rv] }.
/// </summary>
internal sealed record PerforationLayout(PlateUV[] Centers, PlateUV Radii, bool ReverseOuter)
{
    internal static PerforationLayout Create(JsonNode perforations, PlateUV[] outline, double tolerance)
    {
        if (perforations is not JsonObject o || o["radii"] is not JsonArray { Count: 2 } radii)
            throw new ArgumentException("perforations takes rows, columns and radii [ru, rv].");
        var rows = Count(o["rows"]); var columns = Count(o["columns"]);
        var size = new PlateUV(radii[0]!.GetValue<double>(), radii[1]!.GetValue<double>());
        if (!double.IsFinite(size.U) || !double.IsFinite(size.V) || size.U <= tolerance || size.V <= tolerance)
            throw new ArgumentException("Perforation radii must be finite and larger than the tolerance.");
        double minU = outline.Min(p => p.U), maxU = outline.Max(p => p.U), minV = outline.Min(p => p.V), maxV = outline.Max(p => p.V);
        double cellU = (maxU - minU) / columns, cellV = (maxV - minV) / rows;
        // Neighbouring openings sit one cell apart, so each gap is the cell less both radii.
        if (columns > 1 && cellU - 2 * size.U <= tolerance || rows > 1 && cellV - 2 * size.V <= tolerance)
            throw new ArgumentException("Perforations must stay more than the tolerance apart from their neighbours.");
        var centers = (from row in Enumerable.Range(0, rows) from column in Enumerable.Range(0, columns)
                       select new PlateUV(minU + (column + 0.5) * cellU, minV + (row + 0.5) * cellV)).ToArray();
        var clearance = Math.Max(size.U, size.V) + tolerance;
        foreach (var center in centers)
            if (!Inside(outline, center) || Enumerable.Range(0, outline.Length).Any(i => Distance(center, outline[i], outline[(i + 1) % outline.Length]) <= clearance))
                throw new ArgumentException("Each perforation must lie inside the outline, farther than its larger radius plus the tolerance from every edge.");
        // Twice the signed area: negative when the outline runs clockwise.
        var area = Enumerable.Range(0, outline.Length).Sum(i => outline[i].U * outline[(i + 1) % outline.Length].V - outline[(i + 1) % outline.Length].U * outline[i].V);
        return new(centers, size, area < 0);
    }

    static int Count(JsonNode? node)
    {
        var value = node?.GetValue<double>() ?? throw new ArgumentException("perforations needs rows and columns.");
        return value is >= 1 and <= 32 && Math.Truncate(value) == value ? (int)value : throw new ArgumentException("Perforation rows and columns must be whole numbers from 1 to 32.");
    }

    /// <summary>Even-odd test: a ray towards +u crosses the outline an odd number of times.</summary>
    static bool Inside(PlateUV[] outline, PlateUV p)
    {
        var inside = false;
        for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
            if ((outline[i].V > p.V) != (outline[j].V > p.V)
                && p.U < outline[j].U + (p.V - outline[j].V) * (outline[i].U - outline[j].U) / (outline[i].V - outline[j].V))
                inside = !inside;
        return inside;
    }

    static double Distance(PlateUV p, PlateUV a, PlateUV b)
    {
        double du = b.U - a.U, dv = b.V - a.V, length2 = du * du + dv * dv;
        var t = length2 > 0 ? Math.Clamp(((p.U - a.U) * du + (p.V - a.V) * dv) / length2, 0, 1) : 0;
        return Math.Sqrt(Math.Pow(p.U - a.U - t * du, 2) + Math.Pow(p.V - a.V - t * dv, 2));
    }
}
