/*
 * Draws caller-supplied vertices as textured quads. SetGlyphs stores the atlas and the vertex list
 * and marks the material and mesh dirty, and OnPopulateMesh turns each run of four vertices into
 * two triangles.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public sealed class MinecraftMenuGlyphLayer : MaskableGraphic
{
    private Texture2D atlas;
    private List<UIVertex> quads;

    public override Texture mainTexture =>
        atlas != null ? atlas : Texture2D.whiteTexture;

    public void SetGlyphs(Texture2D texture, List<UIVertex> vertices)
    {
        atlas = texture;
        quads = vertices;
        SetMaterialDirty();
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if (quads == null)
            return;
        // Vertices left over after the last full group of four are ignored; for example, 10
        // vertices give two quads.
        for (int start = 0; start + 3 < quads.Count; start += 4)
        {
            int index = vh.currentVertCount;
            for (int i = 0; i < 4; i++)
                vh.AddVert(quads[start + i]);
            vh.AddTriangle(index, index + 1, index + 2);
            vh.AddTriangle(index, index + 2, index + 3);
        }
    }
}
