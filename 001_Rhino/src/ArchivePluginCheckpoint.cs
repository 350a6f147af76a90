/*
 * Reads snapshot.3dm from the given directory under a Rhino 9 core and copies each visible Brep or
 * SubD object, with its id and colour settings, into a new millimetre model. The result is written
 * beside the source as plugin-preview.3dm, and Prepare returns how many objects it holds. A
 * non-millimetre source, visible geometry of any other type, an empty result or unusable output
 * throws before the file is written.
 */
using System.Text.Json;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

internal static class ArchivePluginCheckpoint
{
    internal static int Prepare(string directory)
    {
        if (RhinoApp.Version.Major != 9) throw new InvalidOperationException("需要 Rhino 9 内核。");
        using File3dm source = File3dm.Read(Path.Combine(directory, "snapshot.3dm")) ?? throw new InvalidDataException("Rhino 9 无法读取归档。");
        if (source.Settings.ModelUnitSystem != UnitSystem.Millimeters)
            throw new InvalidDataException("此后台插件预览只支持毫米模型。");

        using File3dm preview = new();
        preview.Settings.ModelUnitSystem = UnitSystem.Millimeters;
        preview.Settings.ModelAbsoluteTolerance = source.Settings.ModelAbsoluteTolerance;
        foreach (File3dmObject item in source.Objects)
        {
            ObjectAttributes old = item.Attributes;
            // Hidden objects, block definition members and objects on hidden layers are skipped
            // before the type check, so unsupported geometry only fails when it would be visible.
            if (old.Mode is ObjectMode.Hidden or ObjectMode.InstanceDefinitionObject || source.AllLayers.FindIndex(old.LayerIndex) is { IsVisible: false }) continue;
            if (item.Geometry is not (Brep or SubD)) throw new InvalidDataException($"Rhino 9 后台插件无法完整预览 {item.Geometry.ObjectType}。");
            using ObjectAttributes copy = new()
            {
                ObjectId = old.ObjectId,
                ColorSource = old.ColorSource,
                ObjectColor = old.ObjectColor,
            };
            // Add returns the id it assigned, so a mismatch means the original object id was not
            // kept.
            if (preview.Objects.Add(item.Geometry, copy) != old.ObjectId)
                throw new InvalidDataException("无法复制归档几何。");
        }

        if (preview.Objects.Count == 0) throw new InvalidDataException("归档没有可见模型。");
        byte[] bytes = preview.ToByteArray(new File3dmWriteOptions { Version = 9, SaveUserData = false });
        // Accepts between 1 byte and 128 MiB (134,217,728 bytes).
        if (bytes is not { Length: > 0 and <= 128 * 1024 * 1024 })
            throw new InvalidDataException("无法生成后台预览快照。");
        using FileStream stream = new(Path.Combine(directory, "plugin-preview.3dm"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // The stream was opened with CreateNew, so an existing plugin-preview.3dm makes the open
        // throw rather than be overwritten.
        stream.Write(bytes);
        return preview.Objects.Count;
    }
}
