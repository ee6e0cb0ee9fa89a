/*
 * Builds several blocks and items through MinecraftBlockModels and MinecraftBlockItemVisuals, then
 * checks their meshes, bounds, materials, hand transform and GUI icon against expected values.
 * Each passed check adds a PASS line to a shared report. The first failed check throws, so later
 * checks are skipped and no file is written. When all checks pass, the report is written to a text
 * file under Temp and returned.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
public static class MinecraftBlockVisualValidation
{
    /// <summary>
    /// Throws before adding anything, so the report only ever holds checks that passed.
    /// </summary>
    private static void Check(bool value, string name, List<string> report)
    {
        if (!value) throw new System.Exception("FAILED: " + name);
        report.Add("PASS: " + name);
    }
    /// <summary>
    /// Absolute tolerance of 1e-5, used for float bounds and vertex heights instead of exact
    /// equality.
    /// </summary>
    private static bool Near(float a, float b) { return Mathf.Abs(a - b) < 0.00001f; }
    public static string Run()
    {
        List<string> report = new List<string>();
        MinecraftBlockModels.Geometry cube = MinecraftBlockModels.Build("minecraft:stone", null, 0);
        // Faces share no vertices: 6 faces × 4 corners = 24 vertices, and 12 triangles × 3 = 36
        // indices.
        Check(!cube.IsEmpty && cube.mesh.vertexCount == 24 && cube.mesh.triangles.Length == 36,
            "source cube six faces and twelve triangles", report);
        // Squared distance of each bounds corner to (0,0,0) and (1,1,1) must be near zero.
        Check((cube.mesh.bounds.min - Vector3.zero).sqrMagnitude < 1e-10 &&
            (cube.mesh.bounds.max - Vector3.one).sqrMagnitude < 1e-10,
            "source cube0..1 bounds", report);
        Check(cube.materials.Length == 1 && cube.materials[0].mainTexture != null,
            "source face texture resolves", report);

        MinecraftBlockModels.Geometry bottom = MinecraftBlockModels.Build("minecraft:oak_slab",
            new Dictionary<string, string> { { "type", "bottom" } }, 0);
        Check(!bottom.IsEmpty && Near(bottom.mesh.bounds.min.y, 0f) && Near(bottom.mesh.bounds.max.y, .5f),
            "bottom slab source half-height", report);
        MinecraftBlockModels.Geometry top = MinecraftBlockModels.Build("minecraft:oak_slab",
            new Dictionary<string, string> { { "type", "top" } }, 0);
        Check(!top.IsEmpty && Near(top.mesh.bounds.min.y, .5f) && Near(top.mesh.bounds.max.y, 1f),
            "top slab source half-height", report);

        MinecraftBlockModels.Geometry stairs = MinecraftBlockModels.Build("minecraft:oak_stairs",
            new Dictionary<string, string> { { "facing", "east" }, { "half", "bottom" },
                { "shape", "straight" } }, 0);
        // 11 quads give 11 × 4 = 44 vertices and 11 × 6 = 66 indices; vertices at y 0.5 and y 1
        // show both the lower and upper cuboid are present.
        Check(!stairs.IsEmpty && stairs.mesh.vertexCount == 44 && stairs.mesh.triangles.Length == 66 &&
            System.Array.Exists(stairs.mesh.vertices, v => Near(v.y, .5f)) &&
            System.Array.Exists(stairs.mesh.vertices, v => Near(v.y, 1f)),
            "stairs retain both source cuboids and eleven source faces", report);

        MinecraftBlockModels.Geometry grass = MinecraftBlockModels.Build("minecraft:grass_block", null, 0);
        // 40 vertices is 10 quads of 4 vertices each.
        Check(!grass.IsEmpty && grass.mesh.vertexCount == 40 && grass.mesh.subMeshCount >= 3,
            "grass keeps source side overlay and texture layers", report);

        MinecraftBlockModels.Geometry glass = MinecraftBlockModels.Build("minecraft:glass", null, 0);
        Check(!glass.IsEmpty && glass.materials[0].shader.name == "Minecraft/SourceBlockTranslucent",
            "source forced-translucent glass shader", report);

        MinecraftBlockModels.Geometry itemFence = MinecraftBlockModels.BuildItem("minecraft:oak_fence", null);
        MinecraftBlockModels.Geometry worldFence = MinecraftBlockModels.Build("minecraft:oak_fence", null, 0);
        // Compares the item model with the world model built from empty block states.
        Check(!itemFence.IsEmpty && !worldFence.IsEmpty &&
            itemFence.mesh.vertexCount > worldFence.mesh.vertexCount,
            "inventory fence uses source inventory model", report);

        // A null result means the door item gets no 3D block mesh.
        Check(MinecraftBlockItemVisuals.Geometry(new MinecraftItemStack("oak_door", 1)) == null,
            "generated door item keeps source flat sprite", report);
        Matrix4x4 hand = MinecraftBlockModels.GetHandTransform("minecraft:stone", false, true);
        // Column 0 is the transformed x axis, so its length gives that axis' scale whatever the
        // rotation.
        Check(Near(((Vector3)hand.GetColumn(0)).magnitude, .4f), "source first-person cube scale0.4", report);
        Texture icon = MinecraftBlockItemVisuals.Icon(new MinecraftItemStack("stone", 1), 0);
        Check(icon != null && icon.width == MinecraftGuiIconRenderer.Resolution && icon.height == MinecraftGuiIconRenderer.Resolution, "source cube GUI icon renders", report);
        // Creating the directory first lets the write succeed on a fresh run; the relative path
        // follows the working directory.
        string text = string.Join("\n", report); Directory.CreateDirectory("Temp/MinecraftValidation");
        File.WriteAllText("Temp/MinecraftValidation/block-visuals.txt", text); return text;
    }
}
