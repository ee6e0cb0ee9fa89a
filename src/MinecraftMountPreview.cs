/*
 * Mirrors a mount's pose hierarchy into a hidden copy and renders it into a texture for an
 * inventory screen. Build clones each transform under the pose onto layer 31 and links every
 * source to its copy, adding cloned mesh components where the source has both a filter and a
 * renderer. A disabled orthographic camera renders only that layer into a 208 square texture.
 * Render rebuilds when the pose or its transform count changes, and otherwise copies transforms,
 * visibility, meshes, materials and property blocks at most 30 times a second unless the look
 * input moves. Dispose tears down the copy and the texture.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Renders a live copy of a mount's pose into a texture for the inventory screen.
public sealed class MinecraftMountPreview : System.IDisposable
{
    GameObject root;
    Transform model;
    /// <summary>
    /// source and childCount record what the copy was built from; Render rebuilds when either stops
    /// matching.
    /// </summary>
    Transform source;
    Camera camera;
    RenderTexture texture;
    readonly List<Link> links = new List<Link>();
    /// <summary>
    /// A render is skipped before nextRender unless the look input has moved.
    /// </summary>
    float nextRender;
    Vector2 previousLook;
    int childCount;
    MaterialPropertyBlock properties;

    public Texture Render(MinecraftEntityWorld.Actor actor, Vector2 look)
    {
        if (actor?.pose == null)
            return null;

        var pose = actor.pose.transform;
        // The count includes inactive transforms, so toggling parts on or off does not rebuild,
        // but adding or removing one does.
        if (root == null || source != pose || childCount != pose.GetComponentsInChildren<Transform>(true).Length)
            Build(pose);

        if (Time.unscaledTime < nextRender && (look - previousLook).sqrMagnitude < 0.01f)
            return texture;

        previousLook = look;
        nextRender = Time.unscaledTime + 1f / 30f;

        foreach (var link in links)
        {
            // A destroyed source hides its copy rather than forcing a rebuild.
            if (link.source == null)
            {
                link.copy.gameObject.SetActive(false);
                continue;
            }

            link.copy.localPosition = link.source.localPosition;
            link.copy.localRotation = link.source.localRotation;
            link.copy.localScale = link.source.localScale;
            // The copy of the pose root stays active even when its source is inactive.
            link.copy.gameObject.SetActive(link.source == source || link.source.gameObject.activeSelf);
            if (link.renderer == null || link.clone == null)
                continue;

            link.clone.enabled = link.renderer.enabled;
            // Meshes and materials are reassigned on every render, so changes on the source appear
            // without a rebuild.
            link.target.sharedMesh = link.filter.sharedMesh;
            link.clone.sharedMaterials = link.renderer.sharedMaterials;
            link.renderer.GetPropertyBlock(properties);
            link.clone.SetPropertyBlock(properties);
        }

        // Pitch is -atan(y/40) * 20 degrees, the radians taken as degrees as in the inventory
        // preview, and authored yaw is 180.
        model.localPosition = Vector3.zero;
        // A look of (40, 0) gives atan(1) × 20, about 15.7, so the yaw becomes about 164.3
        // degrees.
        model.localRotation = Quaternion.Euler(
            -Mathf.Atan(look.y / 40f) * 20f,
            180f - Mathf.Atan(look.x / 40f) * 20f,
            0f);

        float scale = 2.5f;
        // The camera aims at half the mount's height: a height of 1.6 gives y 2 at z -12.5, with
        // the far plane at 30.
        camera.orthographicSize = 1.5294118f * scale;
        camera.transform.localPosition = new Vector3(0f, actor.definition.height * scale * 0.5f, -5f * scale);
        camera.farClipPlane = 12f * scale;
        camera.Render();
        return texture;
    }

    void Build(Transform pose)
    {
        // Any previous copy and texture are released first, so a rebuild replaces them.
        Dispose();
        source = pose;
        root = new GameObject("Minecraft mount inventory preview") { hideFlags = HideFlags.HideAndDontSave };
        root.transform.position = Vector3.one * 22000f;
        properties = new MaterialPropertyBlock();
        model = Clone(pose, root.transform);
        childCount = pose.GetComponentsInChildren<Transform>(true).Length;

        var cameraObject = new GameObject("Mount preview camera") { hideFlags = HideFlags.HideAndDontSave };
        cameraObject.transform.SetParent(root.transform, false);
        camera = cameraObject.AddComponent<Camera>();
        // Disabled so it draws only on the explicit Render call.
        camera.enabled = false;
        camera.orthographic = true;
        camera.nearClipPlane = 0.01f;
        camera.cullingMask = 1 << 31;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.clear;
        texture = new RenderTexture(208, 208, 24, RenderTextureFormat.ARGB32)
        {
            name = "Minecraft horse inventory model",
            filterMode = FilterMode.Point
        };
        camera.targetTexture = texture;
    }

    Transform Clone(Transform original, Transform parent)
    {
        // Each clone is placed on layer 31, the only layer the camera draws, and the recursion
        // below adds links in depth-first order.
        var copy = new GameObject(original.name) { hideFlags = HideFlags.HideAndDontSave, layer = 31 };
        copy.transform.SetParent(parent, false);
        var link = new Link { source = original, copy = copy.transform };
        links.Add(link);
        link.filter = original.GetComponent<MeshFilter>();
        link.renderer = original.GetComponent<MeshRenderer>();
        if (link.filter != null && link.renderer != null)
        {
            link.target = copy.AddComponent<MeshFilter>();
            link.clone = copy.AddComponent<MeshRenderer>();
            link.clone.shadowCastingMode = ShadowCastingMode.Off;
            link.clone.receiveShadows = false;
        }

        foreach (Transform child in original)
            Clone(child, copy.transform);
        return copy.transform;
    }

    public void Dispose()
    {
        // The camera lets go of the texture before the texture is released.
        if (camera != null)
            camera.targetTexture = null;
        if (texture != null)
        {
            texture.Release();
            Object.DestroyImmediate(texture);
        }
        if (root != null)
            Object.DestroyImmediate(root);
        root = null;
        texture = null;
        camera = null;
        source = null;
        // Resetting nextRender makes the next Render call draw right away.
        links.Clear();
        nextRender = 0f;
    }

    /// <summary>
    /// Pairs a source transform with its copy, plus its mesh filter and renderer with their clones
    /// when both exist.
    /// </summary>
    sealed class Link
    {
        public Transform source, copy;
        public MeshRenderer renderer, clone;
        public MeshFilter filter, target;
    }
}
