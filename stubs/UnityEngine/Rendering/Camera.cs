// Stand-in for the game engine: Camera (settings kept, projection to the screen computed for real), Light, render and quality settings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        // Called before any camera culls, for each camera that renders.
        public static CameraCallback onPreCull;

        Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        float? fixedAspect;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.19215687f, .3019608f, .4745098f, 0f);
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        // The enabled cameras of active objects.
        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();

        // The part of the screen, or of the target texture, that the camera draws to, in pixels.
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }

        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;

        // Width over height of the pixel rectangle, unless set.
        public float aspect
        {
            get
            {
                if (fixedAspect.HasValue) return fixedAspect.Value;
                Rect r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
            set => fixedAspect = value;
        }

        /// <summary>
        /// Has no effect; this stub keeps no projection matrix to reset.
        /// </summary>
        public void ResetProjectionMatrix() { }

        // Nothing is drawn; the callbacks run as around a real render.
        public void Render() => onPreCull?.Invoke(this);

        // Takes the other camera's settings, its transform's position and rotation, and its layer.
        public void CopyFrom(Camera other)
        {
            if (other == null) throw new NullReferenceException();
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; targetTexture = other.targetTexture;
            depthTextureMode = other.depthTextureMode; renderingPath = other.renderingPath; allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling; rect = other.rect; fixedAspect = other.fixedAspect;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        // Screen pixels from the bottom left; z is the distance in front of the camera in world units.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = orthographic ? orthographicSize : local.z * Mathf.Tan(fieldOfView * Mathf.Deg2Rad * .5f);
            float halfWidth = halfHeight * aspect;
            float vx = local.x / halfWidth * .5f + .5f, vy = local.y / halfHeight * .5f + .5f;
            Rect r = pixelRect;
            return new Vector3(r.x + vx * r.width, r.y + vy * r.height, local.z);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            var updated = new Dictionary<CameraEvent, List<CommandBuffer>>(buffers);
            var list = updated.TryGetValue(evt, out var old) ? new List<CommandBuffer>(old) : new List<CommandBuffer>();
            list.Add(buffer);
            updated[evt] = list;
            buffers = updated;
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (!buffers.TryGetValue(evt, out var old)) return;
            var updated = new Dictionary<CameraEvent, List<CommandBuffer>>(buffers);
            updated[evt] = old.Where(b => b != buffer).ToList();
            buffers = updated;
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(.212f, .227f, .259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(.5f, .5f, .5f, 1f);
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public static class QualitySettings
    {
        public static int antiAliasing { get; set; } = 2;
        public static int pixelLightCount { get; set; } = 4;
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static bool softParticles { get; set; } = true;
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed set of flags here; Unity reports what the running graphics device supports.
        /// </summary>
        public static CopyTextureSupport copyTextureSupport =>
            CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
    }

    public static class GL
    {
        public static bool invertCulling { get; set; }
    }

    // Nothing is drawn: these check their arguments as the engine does; CopyTexture copies the pixels that are kept.
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            if (dst == null) throw new ArgumentNullException(nameof(dst));
            if (src.width != dst.width || src.height != dst.height) { Debug.LogError("Graphics.CopyTexture called with mismatching texture sizes"); return; }
            // Only a Texture2D copied whole into one face of a Cubemap keeps pixels; every other
            // pair of textures, elements or mips copies nothing, though Unity copies them on the
            // GPU.
            if (src is Texture2D texture && dst is Cubemap cube && srcElement == 0 && srcMip == 0 && dstMip == 0 && dstElement >= 0 && dstElement < 6)
                cube.CopyFace(dstElement, texture.RawPixels);
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterImageEffects = 19 }

    public enum BuiltinRenderTextureType { CameraTarget = 2 }

    public enum BlendMode { Zero = 0, One = 1 }

    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    [Flags]
    public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }

    // Names a target to draw into; nothing is drawn, so it keeps nothing.
    public struct RenderTargetIdentifier
    {
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => default;
        public static implicit operator RenderTargetIdentifier(Texture tex) => default;
    }

    // Records nothing, since nothing is drawn; checks its arguments as the engine does.
    public sealed class CommandBuffer
    {
        public string name { get; set; } = "";

        public void Clear() { }
        public void Release() { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetViewport(Rect pixelRect) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void SetInvertCulling(bool invertCulling) { }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (submeshIndex < 0 || submeshIndex >= Math.Max(1, mesh.subMeshCount))
            {
                Debug.LogWarning(string.Format("Invalid submesh index ({0}) in CommandBuffer.DrawMesh(), mesh has {1} submeshes, will not be rendered.", submeshIndex, mesh.subMeshCount));
                return;
            }
            if (material == null) throw new ArgumentNullException(nameof(material));
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
        }
    }
}
