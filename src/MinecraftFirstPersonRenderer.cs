/*
 * Moves registered hand, held-item and effect hierarchies onto layer 30, turns off their shadows
 * and hides that layer from the level camera. In OnPreCull, when capture conditions hold, a
 * disabled child camera renders only that layer into an offscreen texture cleared to transparent.
 * A command buffer attached at AfterImageEffects then draws a full-viewport quad with the
 * composite material, which receives the texture, the darkness pulse and a gamma value. When
 * conditions fail, the buffer is detached. OnDisable reverses the layer, shadow and culling mask
 * changes and frees the GPU resources, and Ensure adds and initializes the component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Renders the hand, held item and first-person overlay effects in a separate
/// camera pass and composites the result over the level camera after image effects.
/// </summary>
[DefaultExecutionOrder(500)]
[DisallowMultipleComponent]
[RequireComponent(typeof(Camera), typeof(MinecraftCamera))]
public sealed class MinecraftFirstPersonRenderer : MonoBehaviour
{
    public const int Layer = 30;
    const int Mask = 1 << Layer;

    /// <summary>
    /// Holds a renderer's shadow settings from before registration so OnDisable can restore them.
    /// </summary>
    sealed class Shadows { public ShadowCastingMode casting; public bool receive; }
    readonly HashSet<Transform> roots = new HashSet<Transform>();
    /// <summary>
    /// Only the first-seen layer is kept, so registering the same object again cannot store layer
    /// 30 as its original.
    /// </summary>
    readonly Dictionary<GameObject, int> originalLayers = new Dictionary<GameObject, int>();
    readonly Dictionary<Renderer, Shadows> originalShadows = new Dictionary<Renderer, Shadows>();
    MinecraftCamera view;
    MinecraftIntegrationManager manager;
    MinecraftPlayerController motor;
    MinecraftPlayerStats stats;
    Camera levelCamera;
    Camera itemCamera;
    RenderTexture target;
    Material compositeMaterial;
    Mesh screenQuad;
    CommandBuffer composite;
    Rect compositeViewport;
    /// <summary>
    /// rendering is set around the manual Render so a nested OnPreCull returns at once. ownsMask
    /// makes sure the level camera's original visibility of the layer is captured only once.
    /// </summary>
    bool compositeAttached, rendering, ownsMask, originalLayerVisible;

    /// <summary>
    /// Returns null for a null camera or outside play mode. Repeated calls reuse the existing
    /// component, and Initialize only fills in missing references.
    /// </summary>
    public static MinecraftFirstPersonRenderer Ensure(MinecraftCamera camera)
    {
        if (camera == null || !Application.isPlaying) return null;
        var renderer = camera.GetComponent<MinecraftFirstPersonRenderer>();
        if (renderer == null) renderer = camera.gameObject.AddComponent<MinecraftFirstPersonRenderer>();
        renderer.Initialize(camera);
        return renderer;
    }

    void Initialize(MinecraftCamera camera)
    {
        view = camera;
        if (levelCamera == null) levelCamera = GetComponent<Camera>();
        // Player components are resolved once and only when playerBody is set. If they stay null,
        // ShouldCapture returns false.
        if (manager == null && view.playerBody != null)
        {
            manager = view.playerBody.GetComponent<MinecraftIntegrationManager>();
            motor = view.playerBody.GetComponent<MinecraftPlayerController>();
            stats = view.playerBody.GetComponent<MinecraftPlayerStats>();
        }
        // The first-person layer is drawn only by the item pass, never by the level camera.
        if (!ownsMask)
        {
            originalLayerVisible = (levelCamera.cullingMask & Mask) != 0;
            ownsMask = true;
        }
        // Reapplied on every Prepare, which runs every frame, so the layer stays hidden from the
        // level camera even if its mask is reset elsewhere.
        levelCamera.cullingMask &= ~Mask;
        if (itemCamera == null)
        {
            // The camera stays disabled and is rendered only manually. DontSave keeps it out of
            // saved scenes.
            var child = new GameObject("Minecraft first-person depth pass") { hideFlags = HideFlags.DontSave };
            child.transform.SetParent(transform, false);
            itemCamera = child.AddComponent<Camera>();
            itemCamera.enabled = false;
        }
    }

    public void Register(Transform root)
    {
        // Null or already registered roots are ignored. Children added to a root after
        // registration are neither moved nor restored.
        if (root == null || !roots.Add(root)) return;
        foreach (var transform in root.GetComponentsInChildren<Transform>(true))
        {
            var go = transform.gameObject;
            if (!originalLayers.ContainsKey(go)) originalLayers.Add(go, go.layer);
            go.layer = Layer;
        }
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (!originalShadows.ContainsKey(renderer))
                originalShadows.Add(renderer, new Shadows { casting = renderer.shadowCastingMode, receive = renderer.receiveShadows });
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
    }

    /// <summary>
    /// Runs before every capture check. transform.Find returns null for absent children, and
    /// Register ignores null.
    /// </summary>
    void Prepare()
    {
        if (view == null) view = GetComponent<MinecraftCamera>();
        Initialize(view);
        Register(transform.Find("HandProjection"));
        Register(transform.Find("HeldItemProjection"));
        Register(transform.Find("Minecraft first-person fire"));
        var totem = transform.Find("Totem activation");
        Register(totem);
    }

    /// <summary>
    /// A visible totem animation forces capture even in third person or spectator. Death, an active
    /// learning session or an inactive motor stop capture.
    /// </summary>
    bool ShouldCapture()
    {
        bool firstPerson = view.currentPerspective == MinecraftCamera.CameraPerspective.FirstPerson;
        var totem = transform.Find("Totem activation");
        return view.isActiveAndEnabled && levelCamera.isActiveAndEnabled && manager != null && manager.isMinecraftMode && motor != null && motor.isActive
            && (stats == null || !stats.IsDead)
            && (manager.GameController == null || !manager.GameController.IsLearningActive)
            && ((firstPerson && !manager.isSpectator) || (totem != null && totem.gameObject.activeInHierarchy));
    }

    void LateUpdate()
    {
        Prepare();
        if (!ShouldCapture()) DetachComposite();
    }

    void OnPreCull()
    {
        if (rendering) return;
        Prepare();
        if (!ShouldCapture() || !EnsureTarget()) { DetachComposite(); return; }
        // CopyFrom also copies the level camera's transform and settings, so the next lines reset
        // the local pose and override clearing, target, mask and clip planes for the item-only
        // pass.
        itemCamera.CopyFrom(levelCamera);
        itemCamera.enabled = false;
        itemCamera.transform.localPosition = Vector3.zero;
        itemCamera.transform.localRotation = Quaternion.identity;
        itemCamera.clearFlags = CameraClearFlags.SolidColor;
        itemCamera.backgroundColor = Color.clear;
        itemCamera.targetTexture = target;
        itemCamera.rect = new Rect(0f, 0f, 1f, 1f);
        itemCamera.aspect = levelCamera.aspect;
        itemCamera.cullingMask = Mask;
        itemCamera.nearClipPlane = 0.01f;
        // The far plane is at least 16 units, or 8 blocks when that is larger.
        itemCamera.farClipPlane = Mathf.Max(16f, motor.unitsPerBlock * 8f);
        itemCamera.ResetProjectionMatrix();
        itemCamera.useOcclusionCulling = false;
        itemCamera.renderingPath = RenderingPath.Forward;
        itemCamera.depthTextureMode = DepthTextureMode.None;
        itemCamera.allowHDR = false;
        rendering = true;
        try { itemCamera.Render(); }
        finally { rendering = false; }
        var darkness = GetComponent<MinecraftDarknessView>();
        compositeMaterial.SetFloat("_DarknessPulse", darkness != null ? darkness.Pulse : 0f);
        var brightness = GetComponent<MinecraftBrightnessView>();
        float brightnessAmount = brightness != null && brightness.isActiveAndEnabled ? MinecraftVideoOptions.Brightness : .5f;
        // Maps brightness 0 to gamma 1.6, 0.5 to 1 and 1 to 0.5. For example, 0.25 gives Lerp(1.6,
        // 1, 0.5) = 1.3. A missing or disabled brightness view uses 0.5 and gives gamma 1.
        float gamma = brightnessAmount < .5f ? Mathf.Lerp(1.6f, 1f, brightnessAmount * 2f) : Mathf.Lerp(1f, .5f, (brightnessAmount - .5f) * 2f);
        compositeMaterial.SetFloat("_Gamma", gamma);
        AttachComposite();
    }

    /// <summary>
    /// Returns false when the shader is missing or unsupported, or when the camera has no pixels.
    /// The texture is recreated only when width, height or MSAA sample count changes, and the
    /// composite is detached first.
    /// </summary>
    bool EnsureTarget()
    {
        if (compositeMaterial == null)
        {
            var shader = Resources.Load<Shader>("MinecraftFirstPersonComposite");
            if (shader == null || !shader.isSupported) return false;
            compositeMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
        }
        int width = levelCamera.pixelWidth, height = levelCamera.pixelHeight;
        if (width < 1 || height < 1) return false;
        // Matches the quality MSAA sample count when the level camera allows MSAA, and uses a
        // single sample otherwise.
        int antiAliasing = levelCamera.allowMSAA ? Mathf.Max(1, QualitySettings.antiAliasing) : 1;
        if (target != null && target.width == width && target.height == height && target.antiAliasing == antiAliasing) return true;
        DetachComposite();
        ReleaseTarget();
        target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = "Minecraft first-person color", antiAliasing = antiAliasing, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
        target.Create();
        compositeMaterial.mainTexture = target;
        return target.IsCreated();
    }

    void AttachComposite()
    {
        var viewport = levelCamera.pixelRect;
        // Re-adding only when the viewport changes keeps the same buffer from being attached to
        // the camera twice.
        if (compositeAttached && compositeViewport == viewport) return;
        DetachComposite();
        if (screenQuad == null)
        {
            screenQuad = new Mesh { name = "Minecraft first-person composite", hideFlags = HideFlags.HideAndDontSave };
            // The quad spans -1 to 1 in x and y, and its UVs cover the whole 0 to 1 range of the
            // offscreen texture.
            screenQuad.vertices = new[] { new Vector3(-1f, -1f, 0), new Vector3(-1f, 1f, 0), new Vector3(1f, 1f, 0), new Vector3(1f, -1f, 0) };
            screenQuad.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
            screenQuad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            screenQuad.RecalculateBounds();
        }
        composite ??= new CommandBuffer { name = "Minecraft first-person after image effects" };
        composite.Clear();
        composite.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        composite.SetViewport(viewport);
        composite.DrawMesh(screenQuad, Matrix4x4.identity, compositeMaterial);
        // Runs after image effects, so post-processing is not applied to the hand and item layer.
        levelCamera.AddCommandBuffer(CameraEvent.AfterImageEffects, composite);
        compositeAttached = true;
        compositeViewport = viewport;
    }

    void DetachComposite()
    {
        if (compositeAttached && levelCamera != null) levelCamera.RemoveCommandBuffer(CameraEvent.AfterImageEffects, composite);
        compositeAttached = false;
    }

    void ReleaseTarget()
    {
        if (itemCamera != null) itemCamera.targetTexture = null;
        if (target == null) return;
        target.Release();
        // Release frees the GPU memory, and Destroy then removes the RenderTexture object itself.
        Destroy(target);
        target = null;
    }

    /// <summary>
    /// Tears everything down. Because roots is cleared, the next Prepare after re-enabling
    /// registers the children again and captures fresh original layers and shadows.
    /// </summary>
    void OnDisable()
    {
        if (itemCamera != null) itemCamera.enabled = false;
        DetachComposite();
        ReleaseTarget();
        if (composite != null) { composite.Release(); composite = null; }
        if (compositeMaterial != null) { Destroy(compositeMaterial); compositeMaterial = null; }
        if (screenQuad != null) { Destroy(screenQuad); screenQuad = null; }
        // Only the layer's own bit is put back to its original state, and other mask bits are left
        // as they are.
        if (ownsMask && levelCamera != null) levelCamera.cullingMask = originalLayerVisible
            ? levelCamera.cullingMask | Mask : levelCamera.cullingMask & ~Mask;
        ownsMask = false;
        foreach (var pair in originalLayers) if (pair.Key != null) pair.Key.layer = pair.Value;
        foreach (var pair in originalShadows)
        {
            if (pair.Key == null) continue;
            pair.Key.shadowCastingMode = pair.Value.casting;
            pair.Key.receiveShadows = pair.Value.receive;
        }
        originalLayers.Clear();
        originalShadows.Clear();
        roots.Clear();
    }

    void OnDestroy()
    {
        OnDisable();
        // Also removes the child camera object created in Initialize.
        if (itemCamera != null) Destroy(itemCamera.gameObject);
    }
}
