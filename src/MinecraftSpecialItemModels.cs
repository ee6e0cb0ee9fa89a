/*
 * Builds the trident and shield meshes from axis-aligned boxes, each mesh built on first access
 * and cached in a static field, and loads their textures lazily. AddCube unwraps a box's six faces
 * around a pixel offset in the texture, and Face adds each quad with Y flipped, coordinates scaled
 * by 1/16 and UVs on a 64-unit grid. ShieldGuiMesh copies ShieldMesh, mirrors it in Z and reverses
 * the winding. A texture that fails to load stays null and is tried again on the next access.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Fixed vanilla geometry for the two non-sprite attack-item models.
/// </summary>
public static class MinecraftSpecialItemModels
{
    static Mesh shieldMesh;
    static Mesh shieldGuiMesh;
    static Mesh tridentMesh;
    static Texture2D shieldTexture;
    static Texture2D tridentTexture;

    public static Mesh TridentMesh {
        get {
            if (tridentMesh != null) return tridentMesh;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> triangles = new List<int>();
            // A 1x25x1 shaft, a 3x2x1 cross bar and three one-wide spikes hanging below it, which
            // point up once Face flips Y.
            AddCube(vertices, uv, triangles, new Vector3(-0.5f, 2f, -0.5f), new Vector3(1f, 25f, 1f), 0f, 6f);
            AddCube(vertices, uv, triangles, new Vector3(-1.5f, 0f, -0.5f), new Vector3(3f, 2f, 1f), 4f, 0f);
            AddCube(vertices, uv, triangles, new Vector3(-2.5f, -3f, -0.5f), new Vector3(1f, 4f, 1f), 4f, 3f);
            AddCube(vertices, uv, triangles, new Vector3(-0.5f, -4f, -0.5f), new Vector3(1f, 4f, 1f), 0f, 0f);
            AddCube(vertices, uv, triangles, new Vector3(1.5f, -3f, -0.5f), new Vector3(1f, 4f, 1f), 4f, 3f);
            // Rescales the 64-grid UVs to a 32-unit grid anchored at the top: v = 6 first gives 1
            // - 6/64 = 0.90625 and becomes 0.8125 = 1 - 6/32.
            for (int i = 0; i < uv.Count; i++) uv[i] = new Vector2(uv[i].x * 2f, uv[i].y * 2f - 1f);
            tridentMesh = new Mesh { name = "26.3 TridentModel" };
            tridentMesh.SetVertices(vertices);
            tridentMesh.SetUVs(0, uv);
            tridentMesh.SetTriangles(triangles, 0);
            // Each face has its own four vertices, so the recalculated normals are flat per face.
            tridentMesh.RecalculateNormals();
            tridentMesh.RecalculateBounds();
            return tridentMesh;
        }
    }

    public static Texture2D TridentTexture {
        get {
            if (tridentTexture == null)
                tridentTexture = Resources.Load<Texture2D>("MinecraftItems/entity_trident_trident");
            return tridentTexture;
        }
    }

    public static Mesh ShieldMesh {
        get {
            if (shieldMesh != null) return shieldMesh;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> triangles = new List<int>();
            // A 12x22x1 plate unwrapped from texture offset (0,0) and a 2x6x6 handle from (26,0).
            AddCube(vertices, uv, triangles, new Vector3(-6f, -11f, -2f), new Vector3(12f, 22f, 1f), 0f, 0f);
            AddCube(vertices, uv, triangles, new Vector3(-1f, -3f, -1f), new Vector3(2f, 6f, 6f), 26f, 0f);
            shieldMesh = new Mesh { name = "26.3 ShieldModel plate and handle" };
            shieldMesh.SetVertices(vertices);
            shieldMesh.SetUVs(0, uv);
            shieldMesh.SetTriangles(triangles, 0);
            shieldMesh.RecalculateNormals();
            shieldMesh.RecalculateBounds();
            return shieldMesh;
        }
    }

    /// <summary>
    /// Copy of the shield mesh mirrored along Z for GUI rendering.
    /// </summary>
    public static Mesh ShieldGuiMesh {
        get {
            if (shieldGuiMesh != null) return shieldGuiMesh;
            // Instantiate makes a separate mesh, so mirroring leaves ShieldMesh untouched;
            // HideAndDontSave keeps the copy out of the hierarchy and out of scene saving.
            shieldGuiMesh = Object.Instantiate(ShieldMesh);
            shieldGuiMesh.name = "26.3 ShieldModel GUI local transformation";
            shieldGuiMesh.hideFlags = HideFlags.HideAndDontSave;
            Vector3[] vertices = shieldGuiMesh.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i].z = -vertices[i].z;
            int[] triangles = shieldGuiMesh.triangles;
            // Negating one axis turns every triangle inside out, and swapping two indices of each
            // triangle restores outward-facing winding.
            for (int i = 0; i < triangles.Length; i += 3) {
                int temp = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = temp;
            }
            shieldGuiMesh.vertices = vertices;
            shieldGuiMesh.triangles = triangles;
            shieldGuiMesh.RecalculateNormals();
            shieldGuiMesh.RecalculateBounds();
            return shieldGuiMesh;
        }
    }

    public static Texture2D ShieldTexture {
        get {
            if (shieldTexture == null) {
                shieldTexture = MinecraftGuiAssets.Load<Texture2D>("MinecraftItems/entity_shield_base_nopattern");
                // Point filtering keeps the small texture's texels sharp when magnified.
                if (shieldTexture != null) shieldTexture.filterMode = FilterMode.Point;
            }
            return shieldTexture;
        }
    }

    /// <summary>
    /// For the plate, size (12,22,1) at (0,0), the z-min face sits at (1,1), the z-max face at
    /// (14,1), the x faces at (0,1) and (13,1), and the y faces at (1,0) and (13,0).
    /// </summary>
    static void AddCube(List<Vector3> vertices, List<Vector2> uv, List<int> triangles,
        Vector3 min, Vector3 size, float u, float v) {
        Vector3 max = min + size;
        float x0 = min.x, y0 = min.y, z0 = min.z;
        float x1 = max.x, y1 = max.y, z1 = max.z;
        float x = size.x, y = size.y, z = size.z;

        Face(vertices, uv, triangles, new[] {
            new Vector3(x0,y0,z0), new Vector3(x1,y0,z0), new Vector3(x1,y1,z0), new Vector3(x0,y1,z0) },
            u + z, v + z, x, y);
        Face(vertices, uv, triangles, new[] {
            new Vector3(x1,y0,z1), new Vector3(x0,y0,z1), new Vector3(x0,y1,z1), new Vector3(x1,y1,z1) },
            u + z + x + z, v + z, x, y);
        Face(vertices, uv, triangles, new[] {
            new Vector3(x0,y0,z1), new Vector3(x0,y0,z0), new Vector3(x0,y1,z0), new Vector3(x0,y1,z1) },
            u, v + z, z, y);
        Face(vertices, uv, triangles, new[] {
            new Vector3(x1,y0,z0), new Vector3(x1,y0,z1), new Vector3(x1,y1,z1), new Vector3(x1,y1,z0) },
            u + z + x, v + z, z, y);
        Face(vertices, uv, triangles, new[] {
            new Vector3(x0,y0,z1), new Vector3(x1,y0,z1), new Vector3(x1,y0,z0), new Vector3(x0,y0,z0) },
            u + z, v, x, z);
        Face(vertices, uv, triangles, new[] {
            new Vector3(x0,y1,z0), new Vector3(x1,y1,z0), new Vector3(x1,y1,z1), new Vector3(x0,y1,z1) },
            u + z + x, v, x, z);
    }

    static void Face(List<Vector3> vertices, List<Vector2> uv, List<int> triangles,
        Vector3[] corners, float u, float v, float width, float height) {
        // Vertex count before adding, so this quad's triangle indices point at its own four
        // vertices.
        int start = vertices.Count;
        // Y is negated and all coordinates divided by 16, so the shaft top at y = 27 lands at
        // -1.6875.
        foreach (Vector3 corner in corners) vertices.Add(new Vector3(corner.x, -corner.y, corner.z) / 16f);
        // Layout rows count down from the top while UV V grows upward, hence 1 - v/64; the four
        // UVs follow the corner order: origin, +width, +width and +height, then +height.
        uv.Add(new Vector2(u / 64f, 1f - v / 64f));
        uv.Add(new Vector2((u + width) / 64f, 1f - v / 64f));
        uv.Add(new Vector2((u + width) / 64f, 1f - (v + height) / 64f));
        uv.Add(new Vector2(u / 64f, 1f - (v + height) / 64f));
        // Two triangles, 0-1-2 and 0-2-3, cover the quad.
        triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
        triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
    }

    /// <summary>
    /// Enqueue the shield base texture before icon queries.
    /// </summary>
    public static bool PrepareShieldIcon() {
        // True once the texture is loaded; otherwise reports whatever Prepare returns for the
        // shield base texture.
        return shieldTexture != null ||
            MinecraftGuiAssets.Prepare<Texture2D>("MinecraftItems/entity_shield_base_nopattern");
    }

    public static Texture ShieldIcon() {
        return MinecraftItemTintTextures.ShieldIcon(new MinecraftItemStack("minecraft:shield", 1), 0);
    }
}
