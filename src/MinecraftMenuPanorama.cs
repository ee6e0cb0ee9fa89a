/*
 * Renders a spinning cubemap panorama into a screen-sized RenderTexture that a RawImage displays.
 * ResourcesReady lazily loads the shader and six face textures into a Cubemap. Each face is copied
 * on the GPU when the platform supports it and through a CPU readback otherwise. Present advances
 * the spin from real time and recreates the render target when the screen size changes. It then
 * sets view, aspect, field of view and optional blur on the material and blits into the target.
 * Update calls Present every frame in play mode, OnEnable and Initialize force a frame, and
 * OnDisable and OnDestroy release every generated object.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

/// <summary>
/// Renders the rotating cubemap panorama into a UI RawImage.
/// </summary>
[ExecuteAlways]
public sealed class MinecraftMenuPanorama : MonoBehaviour
{
    public bool Blurred;

    [SerializeField] private RawImage image;
    private Cubemap cube;
    private Material material;
    private RenderTexture target;
    /// <summary>
    /// A negative previousTime means no frame has been timed yet, so the next Present starts with a
    /// spin delta of zero.
    /// </summary>
    private double nextFrame, previousTime = -1d;
    private float spin;
    private int renderedWidth, renderedHeight;

    public void Initialize(RawImage destination)
    {
        image = destination;
        if (image != null)
        {
            image.raycastTarget = false;
            image.color = Color.white;
        }
        Present(true);
    }

    private void OnEnable()
    {
        previousTime = -1d;
        nextFrame = 0d;
        if (image != null)
            Present(true);
    }

    private void Update()
    {
        if (Application.isPlaying)
            Present(false);
    }

    private bool ResourcesReady()
    {
        // Once both the material and the cube exist, later calls skip all resource loading.
        if (material != null && cube != null)
            return true;
        Shader shader = Resources.Load<Shader>("MinecraftMenu/Panorama");
        if (shader == null)
            return false;
        // HideAndDontSave keeps generated objects out of the scene and unsaved, so they have to be
        // destroyed explicitly, as OnDisable does.
        if (material == null)
            material = new Material(shader) { name = "26.3 menu panorama", hideFlags = HideFlags.HideAndDontSave };
        if (cube == null)
        {
            // Cubemap face index i is filled from panorama file faces[i]; for example, face 0
            // comes from panorama_1.
            int[] faces = { 1, 3, 5, 4, 0, 2 };
            Texture2D[] textures = new Texture2D[faces.Length];
            for (int i = 0; i < faces.Length; i++)
            {
                textures[i] = Resources.Load<Texture2D>("MinecraftMenu/panorama_" + faces[i]);
                // If any face is missing, nothing is created and the method returns false, so the
                // next Present tries again.
                if (textures[i] == null)
                    return false;
            }
            for (int i = 0; i < faces.Length; i++)
            {
                Texture2D texture = textures[i];
                // The cubemap size is taken from the first face's width, and every later face is
                // copied into a cubemap of that size.
                if (cube == null)
                    cube = new Cubemap(texture.width, TextureFormat.RGBA32, false) { name = "26.3 menu cubemap", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                if ((SystemInfo.copyTextureSupport & CopyTextureSupport.DifferentTypes) != 0)
                    Graphics.CopyTexture(texture, 0, 0, cube, i, 0);
                else
                    CopyFaceThroughReadback(texture, (CubemapFace)i);
            }
            // Faces written with SetPixels reach the GPU only after Apply, which here also makes
            // the cube's pixels non-readable.
            if ((SystemInfo.copyTextureSupport & CopyTextureSupport.DifferentTypes) == 0)
                cube.Apply(false, true);
        }
        material.SetTexture("_Cube", cube);
        material.SetTexture("_Overlay", Resources.Load<Texture2D>("MinecraftMenu/panorama_overlay"));
        return true;
    }

    private void CopyFaceThroughReadback(Texture2D texture, CubemapFace face)
    {
        // Blitting into a temporary target and reading it back lets the face be copied on the CPU
        // even when the source texture itself is not readable. The finally block restores the
        // previously active target and frees the temporaries even if a step throws.
        RenderTexture temporary = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
        RenderTexture previous = RenderTexture.active;
        Texture2D readable = null;
        try
        {
            Graphics.Blit(texture, temporary);
            RenderTexture.active = temporary;
            readable = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0, false);
            cube.SetPixels(readable.GetPixels(), face);
        }
        finally
        {
            RenderTexture.active = previous;
            if (readable != null) Dispose(readable);
            RenderTexture.ReleaseTemporary(temporary);
        }
    }

    private void Present(bool force)
    {
        // Keep the previously presented panorama while startup loading blocks.
        if (Application.isPlaying && MinecraftStartupLoading.IsBlocking)
            return;
        if (image == null || !image.enabled || !image.gameObject.activeInHierarchy)
            return;
        double now = Time.realtimeSinceStartupAsDouble;
        if (previousTime < 0d) previousTime = now;
        // The spin advances 2 degrees per second of real time and wraps at 360, and the first call
        // adds nothing.
        spin = Mathf.Repeat(spin + (float)(now - previousTime) * 2f, 360f);
        previousTime = now;
        // In edit mode, unforced frames are limited to one every 2/60 seconds, i.e. 30 per second.
        // In play mode every Update draws.
        if (!force && !Application.isPlaying && now < nextFrame)
            return;
        nextFrame = now + 2d / 60d;
        if (!ResourcesReady())
            return;
        // Screen sizes are floored at 1 so the aspect division and the RenderTexture size stay
        // valid.
        int width = Mathf.Max(1, Screen.width), height = Mathf.Max(1, Screen.height);
        if (target == null || width != renderedWidth || height != renderedHeight)
        {
            ReleaseTarget();
            renderedWidth = width; renderedHeight = height;
            target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "26.3 menu panorama image",
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            target.Create();
            image.texture = target;
        }
        // Reassigns the target if something else has replaced the image's texture.
        if (image.texture != target) image.texture = target;
        // Tilt by 190 degrees around X, then spin around Y.
        material.SetMatrix("_InverseView", Matrix4x4.Rotate(Quaternion.AngleAxis(190f, Vector3.right) * Quaternion.AngleAxis(-spin, Vector3.up)).inverse);
        material.SetFloat("_Aspect", width / (float)height);
        // The vertical field of view is 85 degrees, so the shader receives tan(42.5°), about
        // 0.916.
        material.SetFloat("_TanHalfFov", Mathf.Tan(85f * Mathf.Deg2Rad * .5f));
        // The blur step is 2.5 pixels in UV units, about 0.0013 horizontally at 1920 wide. It is
        // zero when Blurred is off.
        material.SetVector("_BlurStep", Blurred ? new Vector4(2.5f / width, 2.5f / height, 0f, 0f) : Vector4.zero);
        Graphics.Blit(null, target, material);
    }

    private void ReleaseTarget()
    {
        if (target == null) return;
        if (image != null && image.texture == target) image.texture = null;
        target.Release(); Dispose(target); target = null;
    }

    /// <summary>
    /// Destroy is deferred and allowed only in play mode, so edit mode uses DestroyImmediate.
    /// </summary>
    private static void Dispose(Object value)
    {
        if (value == null) return;
        if (Application.isPlaying) Destroy(value); else DestroyImmediate(value);
    }

    private void OnDisable()
    {
        ReleaseTarget(); Dispose(material); material = null; Dispose(cube); cube = null;
    }

    private void OnDestroy()
    {
        // Running the release a second time is harmless because every release step checks for null
        // first.
        OnDisable();
    }
}
