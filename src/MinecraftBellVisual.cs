/*
 * Builds and animates a textured bell body attached to a placed block. Create parents a scaled
 * root under the block and adds a pivot holding a mesh and a material; both are built on the first
 * call and then shared by every later instance. SetRing rotates only that pivot, using
 * SourceAngles to turn elapsed ticks and a horizontal direction into a shrinking swing about the x
 * or z axis. BuildMesh stacks two boxes, and AddCube lays out each box's faces on a 32-pixel
 * texture.
 */
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftBellVisual : MonoBehaviour
{
    static Mesh bodyMesh;
    static Material material;
    Transform pivot;

    public static bool TextureReady => Resources.Load<Texture2D>("MinecraftDecorations/bell_body") != null;

    public static MinecraftBellVisual Create(MinecraftPlacedBlock block)
    {
        var root = new GameObject("Source bell body");
        root.transform.SetParent(block.transform, false);
        root.transform.localScale = Vector3.one * 2.5f;
        var visual = root.AddComponent<MinecraftBellVisual>();
        visual.pivot = new GameObject("bell_body pivot").transform;
        visual.pivot.SetParent(root.transform, false);
        // Mesh coordinates are in sixteenths of a block, so the pivot sits at (0.5, 0.75, 0.5) and
        // the mesh hangs below it.
        visual.pivot.localPosition = new Vector3(8f, 12f, 8f) / 16f;
        // Static, so the mesh is built once and reused while the type stays loaded.
        if (bodyMesh == null) bodyMesh = BuildMesh();
        if (material == null)
        {
            material = new Material(Resources.Load<Shader>("MinecraftBlock")) { name = "26.3 bell body", mainTexture = Resources.Load<Texture2D>("MinecraftDecorations/bell_body") };
            // Point filtering keeps the small pixel texture sharp; it is skipped when the texture
            // failed to load.
            if (material.mainTexture != null) material.mainTexture.filterMode = FilterMode.Point;
        }
        visual.pivot.gameObject.AddComponent<MeshFilter>().sharedMesh = bodyMesh;
        visual.pivot.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        return visual;
    }

    public static Vector3 SourceAngles(float ticks, Vector3Int direction)
    {
        // The divisor grows with time, from 4 at tick 0 to 14 at tick 30, so the swing shrinks as
        // ticks advance.
        float amount = SchoolMinecraft.MinecraftPhysics.Sin(ticks / Mathf.PI) / (4f + ticks / 3f);
        if (direction == Vector3Int.back) return new Vector3(-amount, 0f, 0f);
        if (direction == Vector3Int.forward) return new Vector3(amount, 0f, 0f);
        if (direction == Vector3Int.right) return new Vector3(0f, 0f, -amount);
        if (direction == Vector3Int.left) return new Vector3(0f, 0f, amount);
        // Up, down and any other direction give no rotation.
        return Vector3.zero;
    }

    public void SetRing(float ticks, Vector3Int direction)
    {
        // SourceAngles returns radians and Quaternion.Euler takes degrees; nothing happens if the
        // pivot is missing.
        if (pivot != null) pivot.localRotation = Quaternion.Euler(SourceAngles(ticks, direction) * Mathf.Rad2Deg);
    }

    public static Mesh BuildMesh()
    {
        var vertices = new System.Collections.Generic.List<Vector3>();
        var uv = new System.Collections.Generic.List<Vector2>();
        var colors = new System.Collections.Generic.List<Color>();
        var indices = new System.Collections.Generic.List<int>();
        // The body spans y from -6 to 1 pixels, and the base below it spans y from -8 to -6 with
        // texture rows starting at 13.
        AddCube(new Vector3(-3, -6, -3), new Vector3(6, 7, 6), Vector2.zero, vertices, uv, colors, indices);
        AddCube(new Vector3(-4, -8, -4), new Vector3(8, 2, 8), new Vector2(0, 13), vertices, uv, colors, indices);
        var mesh = new Mesh { name = "BellModel 26.3 body and base" };
        mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetColors(colors); mesh.SetTriangles(indices, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }

    static void AddCube(Vector3 min, Vector3 size, Vector2 origin, System.Collections.Generic.List<Vector3> vertices, System.Collections.Generic.List<Vector2> uv, System.Collections.Generic.List<Color> colors, System.Collections.Generic.List<int> indices)
    {
        Vector3 max = min + size;
        Vector3[] p = { new Vector3(min.x,min.y,min.z),new Vector3(max.x,min.y,min.z),new Vector3(max.x,max.y,min.z),new Vector3(min.x,max.y,min.z),new Vector3(min.x,min.y,max.z),new Vector3(max.x,min.y,max.z),new Vector3(max.x,max.y,max.z),new Vector3(min.x,max.y,max.z)};
        // Box unwrap columns; for the body, size (6,7,6) from origin 0 gives x1=6, x2=12, x3=18,
        // x5=24 and y1=6, y2=13, which is exactly where the base texture starts.
        float x0=origin.x, x1=x0+size.z, x2=x1+size.x, x3=x2+size.x, x4=x2+size.z, x5=x4+size.x;
        float y0=origin.y, y1=y0+size.z, y2=y1+size.y;
        System.Action<int[],float,float,float,float> face = (order,left,top,right,bottom)=>{
            int o = vertices.Count;
            Vector2[] uvPoints = { new Vector2(right,top), new Vector2(left,top), new Vector2(left,bottom), new Vector2(right,bottom) };
            // Positions become block units, and v is flipped because texture rows are counted from
            // the top.
            for(int i=0;i<4;i++){ vertices.Add(p[order[i]]/16f); uv.Add(new Vector2(uvPoints[i].x/32f, 1f-uvPoints[i].y/32f)); colors.Add(Color.white); }
            // Two triangles per quad share corners o and o+2.
            indices.AddRange(new[]{o,o+1,o+2,o,o+2,o+3});
        };
        // Bottom, then top from the upper strip, then the four sides.
        face(new[]{5,4,0,1}, x1,y0,x2,y1);
        face(new[]{2,3,7,6}, x2,y1,x3,y0);
        face(new[]{0,4,7,3}, x0,y1,x1,y2);
        face(new[]{1,0,3,2}, x1,y1,x2,y2);
        face(new[]{5,1,2,6}, x2,y1,x4,y2);
        face(new[]{4,5,6,7}, x4,y1,x5,y2);
    }
}
