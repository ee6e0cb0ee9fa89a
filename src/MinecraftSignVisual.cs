/*
 * Keeps a child object holding the text meshes for both faces of one placed sign, rebuilding it
 * only when the sign's text or orientation changes. Refresh gets a mesh per material per face from
 * the font builder, and wall-hanging signs also get a trigger box. The meshes are owned here and
 * destroyed on rebuild or destroy.
 */
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

/// <summary>Renders sign text as meshes built from the font glyph atlas.</summary>
public sealed class MinecraftSignVisual : MonoBehaviour
{
    readonly List<Mesh> ownedMeshes = new List<Mesh>();
    GameObject textRoot;
    string signature;

    public void Refresh(MinecraftPlacedBlock block)
    {
        var wall = MinecraftSigns.IsWallHanging(block.blockId);
        var front = MinecraftSigns.ReadFace(block, true);
        var back = MinecraftSigns.ReadFace(block, false);
        // This signature covers block id, angle and both faces' JSON; if it is unchanged and the
        // old root is still active, the rebuild is skipped.
        var value = block.blockId + "/" + MinecraftSigns.Angle(block.blockId, block.state) + "/"
            + JsonUtility.ToJson(front) + "/" + JsonUtility.ToJson(back);
        if (value == signature && textRoot && textRoot.activeSelf) return;
        signature = value;
        Clear();
        textRoot = new GameObject("Sign text");
        textRoot.transform.SetParent(transform, false);
        foreach (var side in new[] { true, false })
        {
            var text = side ? front : back;
            // The 2.5 scale here matches the one applied to the collider below.
            var transform = Matrix4x4.Scale(Vector3.one * 2.5f) * MinecraftSigns.TextTransform(block.blockId, block.state, side);
            foreach (var result in MinecraftSignFont.Build(text, MinecraftSigns.LineHeight(block.blockId),
                MinecraftSigns.LineWidth(block.blockId), transform))
            {
                var child = new GameObject(side ? "Front text" : "Back text");
                child.transform.SetParent(textRoot.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = result.mesh;
                var renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = result.material;
                renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // Only the meshes are tracked for destruction; the materials come from the font's
                // shared cache.
                ownedMeshes.Add(result.mesh);
            }
        }
        if (wall)
        {
            var collider = textRoot.AddComponent<BoxCollider>();
            var angle = MinecraftSigns.Angle(block.blockId, block.state);
            // Chooses the thin axis of the box from the facing: angle 0 leaves forward on z,
            // giving a thin z depth, while angle 90 turns it onto x.
            var facingX = Mathf.Abs((Quaternion.AngleAxis(-angle, Vector3.up) * Vector3.forward).x) > .5f;
            collider.isTrigger = true;
            // The centre height is half of the 10/16 box height.
            collider.center = new Vector3(.5f, .625f / 2, .5f) * 2.5f;
            collider.size = new Vector3(facingX ? .125f : .875f, 10f / 16, facingX ? .875f : .125f) * 2.5f;
        }
    }

    void Clear()
    {
        // Deactivates first, because Destroy only takes effect at the end of the frame.
        if (textRoot) { textRoot.SetActive(false); Destroy(textRoot); }
        foreach (var mesh in ownedMeshes) if (mesh) Destroy(mesh);
        ownedMeshes.Clear();
    }

    void OnDestroy() { Clear(); }
}
