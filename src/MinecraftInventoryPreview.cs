/*
 * Renders an offscreen snapshot of an equipment model into a render texture for an inventory
 * screen. Render refreshes the equipment and rebuilds a hidden clone hierarchy whenever the source
 * model changes. It then copies each source transform's local pose and active state, and each
 * renderer's mesh, onto the clone, and draws it with a disabled orthographic camera. Clone
 * renderers use cached preview materials keyed by source material, whose texture, tiling and color
 * are recopied on every render. Dispose tears down the clone, camera, texture and materials, and
 * Build calls it first so only one set exists at a time.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class MinecraftInventoryPreview : System.IDisposable {
    /// <summary>
    /// Pairs each source transform with its clone, in the depth-first order CloneVisual visits
    /// them; Render walks it to mirror pose and visibility.
    /// </summary>
    readonly List<KeyValuePair<Transform, Transform>> transforms =
        new List<KeyValuePair<Transform, Transform>>();
    readonly List<RendererLink> renderers = new List<RendererLink>();
    /// <summary>
    /// One preview material per source material, shared by every renderer that uses it; these are
    /// owned here and destroyed in Dispose.
    /// </summary>
    readonly Dictionary<Material, Material> previewMaterials = new Dictionary<Material, Material>();

    /// <summary>
    /// Ties a source renderer and filter to its clone; originals stays null until Render first
    /// assigns materials, which forces that first assignment even without a visual change.
    /// </summary>
    sealed class RendererLink {
        public MeshRenderer source;
        public MeshRenderer copy;
        public MeshFilter sourceFilter;
        public MeshFilter copyFilter;
        public Material[] originals;
        public Material[] copies;
    }
    GameObject root;
    Transform model;
    Camera camera;
    RenderTexture target;
    Transform sourceModel;
    Transform previewHead;
    /// <summary>
    /// VisualVersion of the last render; -1 after construction, Build or Dispose.
    /// </summary>
    int version = -1;
    float lastRender = -1f;

    public int BuildCount { get; private set; }
    public int RenderCount { get; private set; }
    public double LastRenderMilliseconds { get; private set; }

    public Texture Render(MinecraftEquipmentView equipment, Vector2 look, bool force = false) {
        if (equipment == null) return null;
        equipment.Refresh();
        Transform source = equipment.Model;
        if (source == null) return null;
        // Rebuild when nothing exists yet or the equipment now exposes a different model
        // transform.
        if (root == null || sourceModel != source) Build(source);
        bool visual = version != equipment.VisualVersion;
        // Throttle: unless forced or the visuals changed, a call within 1/30 s of the last render
        // returns the old frame. For example, a call 20 ms later reuses the texture. The reset
        // value of lastRender (-1) lets the first call through.
        if (!force && !visual && Time.unscaledTime - lastRender < 1 / 30f) return target;
        var watch = Stopwatch.StartNew();
        version = equipment.VisualVersion;
        foreach (var pair in transforms) {
            if (pair.Value == null) continue;
            // The source transform was destroyed, so its clone is hidden rather than removed.
            if (pair.Key == null) pair.Value.gameObject.SetActive(false);
            else {
                pair.Value.localPosition = pair.Key.localPosition;
                pair.Value.localRotation = pair.Key.localRotation;
                pair.Value.localScale = pair.Key.localScale;
                // The clone root is always shown even if the source root is inactive; every other
                // clone follows its source's own activeSelf, so hierarchy inheritance matches the
                // source.
                pair.Value.gameObject.SetActive(pair.Key == source || pair.Key.gameObject.activeSelf);
            }
        }
        foreach (var link in renderers) {
            if (link.copy == null) continue;
            MeshFilter sourceFilter = link.sourceFilter;
            MeshFilter copyFilter = link.copyFilter;
            Mesh mesh = sourceFilter != null ? sourceFilter.sharedMesh : null;
            // The mesh is reread on each render so mesh swaps on the source appear in the preview.
            if (copyFilter != null) copyFilter.sharedMesh = mesh;
            link.copy.enabled = link.source != null && link.source.enabled && mesh != null &&
                copyFilter != null && link.copy.gameObject.activeInHierarchy;
            if (!link.copy.enabled) continue;
            // Materials are rebuilt only when the visual version changed or this renderer has
            // never been assigned.
            if (!visual && link.originals != null) continue;
            Material[] materials = link.source.sharedMaterials;
            Material[] previews = new Material[materials.Length];
            // Meshes with vertex colors pick the block shader, others the held-item shader.
            bool regularWorldMesh = mesh.HasVertexAttribute(VertexAttribute.Color);
            for (int i = 0; i < previews.Length; i++) {
                Material sourceMaterial = materials[i];
                if (sourceMaterial == null) continue;
                // The cache is keyed by source material only, so the shader chosen for the first
                // mesh that uses a material sticks for later meshes.
                if (!previewMaterials.TryGetValue(sourceMaterial, out Material preview)) {
                    // Shaders under the Minecraft/SourceBlock prefix are reused; otherwise one is
                    // loaded from Resources, with Sprites/Default as fallback.
                    Shader shader = sourceMaterial.shader != null && sourceMaterial.shader.name.StartsWith("Minecraft/SourceBlock") ?
                        sourceMaterial.shader : Resources.Load<Shader>(regularWorldMesh ? "MinecraftBlock" : "MinecraftHeldItem");
                    preview = new Material(shader != null ? shader : Shader.Find("Sprites/Default")) {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    previewMaterials[sourceMaterial] = preview;
                }
                previews[i] = preview;
            }
            link.originals = materials;
            link.copies = previews;
            link.copy.sharedMaterials = previews;
        }
        // Runs on every render, so texture, tiling and tint changes on source materials show up
        // even without a visual version change.
        foreach (var pair in previewMaterials) {
            if (pair.Key == null || pair.Value == null) continue;
            pair.Value.mainTexture = pair.Key.mainTexture;
            pair.Value.mainTextureScale = pair.Key.mainTextureScale;
            pair.Value.mainTextureOffset = pair.Key.mainTextureOffset;
            // Materials without a _Color property get white, so the preview is untinted.
            pair.Value.color = pair.Key.HasProperty("_Color") ? pair.Key.color : Color.white;
        }
        model.localPosition = Vector3.zero;
        model.localScale = Vector3.one;
        // Atan bounds the angle. Look.x of 40 gives atan(1) ≈ 0.785, times 20 ≈ 15.7 degrees of
        // yaw; large inputs approach about 31.4 degrees.
        float yaw = Mathf.Atan(look.x / 40f);
        float pitch = Mathf.Atan(look.y / 40f);
        model.localRotation = Quaternion.AngleAxis(pitch * 20f, Vector3.right) *
            Quaternion.AngleAxis(180f + yaw * 20f, Vector3.up);
        // Overrides the head pose copied above, turning it by the same yaw and opposite pitch
        // relative to the body.
        if (previewHead != null)
            previewHead.localRotation = Quaternion.AngleAxis(yaw * 20f, Vector3.up) *
                Quaternion.AngleAxis(-pitch * 20f, Vector3.right);
        // The camera is disabled, so this is the only draw into target.
        camera.Render();
        RenderCount++;
        lastRender = Time.unscaledTime;
        LastRenderMilliseconds = watch.Elapsed.TotalMilliseconds;
        return target;
    }

    void Build(Transform source) {
        // Frees any previous clone, texture and materials and clears the link lists before new
        // ones are created.
        Dispose();
        sourceModel = source;
        BuildCount++;
        root = new GameObject("Minecraft inventory preview") { hideFlags = HideFlags.HideAndDontSave };
        // The clone is placed far from the origin.
        root.transform.position = Vector3.one * 20000f;
        model = CloneVisual(source, root.transform);
        previewHead = model.Find("Head");
        var camObject = new GameObject("Preview camera") {
            hideFlags = HideFlags.HideAndDontSave
        };
        camObject.transform.SetParent(root.transform, false);
        camera = camObject.AddComponent<Camera>();
        camera.enabled = false;
        camera.orthographic = true;
        camera.orthographicSize = 1.06f;
        camera.nearClipPlane = .01f;
        camera.farClipPlane = 8f;
        camera.transform.localPosition = new Vector3(0f, 1f, -3f);
        // Sees only layer 31, which CloneVisual sets on every clone.
        camera.cullingMask = 1 << 31;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = Color.clear;
        // 204×280 with a 16-bit depth buffer and point filtering; it is cleared to transparent
        // each render.
        target = new RenderTexture(204, 280, 16, RenderTextureFormat.ARGB32) {
            name = "Minecraft inventory preview",
            filterMode = FilterMode.Point
        };
        camera.targetTexture = target;
    }

    Transform CloneVisual(Transform source, Transform parent) {
        // Layer 31 matches the camera's culling mask; HideAndDontSave keeps the clone out of the
        // hierarchy and out of saved scenes.
        var copy = new GameObject(source.name) { hideFlags = HideFlags.HideAndDontSave, layer = 31 };
        copy.transform.SetParent(parent, false);
        transforms.Add(new KeyValuePair<Transform, Transform>(source, copy.transform));
        MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
        MeshRenderer sourceRenderer = source.GetComponent<MeshRenderer>();
        if (sourceFilter != null && sourceRenderer != null) {
            MeshFilter filter = copy.AddComponent<MeshFilter>();
            filter.sharedMesh = sourceFilter.sharedMesh;
            MeshRenderer renderer = copy.AddComponent<MeshRenderer>();
            // Starts with the source's materials; Render replaces them with preview materials.
            renderer.sharedMaterials = sourceRenderer.sharedMaterials;
            renderers.Add(new RendererLink {
                source = sourceRenderer,
                copy = renderer,
                sourceFilter = sourceFilter,
                copyFilter = filter
            });
        }
        // Recurses so every descendant gets a clone and a transforms entry, even if it has no
        // renderer.
        foreach (Transform child in source) CloneVisual(child, copy.transform);
        return copy.transform;
    }

    public void Dispose() {
        // Detach the camera before the texture it targets is destroyed.
        if (camera != null) camera.targetTexture = null;
        if (target != null) {
            target.Release();
            Object.DestroyImmediate(target);
        }
        if (root != null) Object.DestroyImmediate(root);
        // Preview materials are not children of root, so they are destroyed separately.
        foreach (var material in previewMaterials.Values) {
            if (material != null) Object.DestroyImmediate(material);
        }
        previewMaterials.Clear();
        target = null;
        root = null;
        sourceModel = null;
        previewHead = null;
        // Reset the version and timing state so the next Render after a rebuild is not throttled.
        version = -1;
        lastRender = -1f;
        transforms.Clear();
        renderers.Clear();
    }
}
