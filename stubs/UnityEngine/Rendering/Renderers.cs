// Stand-in for the game engine: renderers and mesh filters; they keep what is set on them and answer their world bounds, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    // Arrays and the property values are replaced, never changed in place, so a shallow copy of a renderer is a full copy.
    public class Renderer : Component
    {
        Material[] slots = new Material[0];
        Dictionary<int, object> properties;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public int realtimeLightmapIndex { get; set; } = -1;
        public Vector4 realtimeLightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public Transform probeAnchor { get; set; }
        public GameObject lightProbeProxyVolumeOverride { get; set; }

        public Material sharedMaterial
        {
            get => slots.Length > 0 ? slots[0] : null;
            set
            {
                var updated = slots.Length > 0 ? (Material[])slots.Clone() : new Material[1];
                updated[0] = value;
                slots = updated;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])slots.Clone();
            set => slots = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            this.properties = properties == null || properties.values.Count == 0 ? null : new Dictionary<int, object>(properties.values);

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null) throw new ArgumentNullException(nameof(dest));
            dest.values = properties == null ? new Dictionary<int, object>() : new Dictionary<int, object>(properties);
        }

        // The bounds in the object's own space, from its mesh or sprite.
        public virtual Bounds localBounds => default;

        // The world box around the local bounds, as placed by the transform.
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 center = m.MultiplyPoint3x4(local.center), e = local.extents;
                var extents = new Vector3(
                    Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                    Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                    Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
                return new Bounds(center, extents * 2f);
            }
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }

        public override Bounds localBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
            }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }

        public override Bounds localBounds => sprite != null ? sprite.bounds : default;
    }

    /// <summary>
    /// LineRenderer does not override localBounds, so its bounds are an empty box at the
    /// transform's position, whereas Unity's bounds cover the line's points.
    /// </summary>
    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2];

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => points.Length;
            set
            {
                var updated = new Vector3[Math.Max(0, value)];
                Array.Copy(points, updated, Math.Min(points.Length, updated.Length));
                points = updated;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            var updated = (Vector3[])points.Clone();
            updated[index] = position;
            points = updated;
        }
    }

    /// <summary>
    /// TrailRenderer and ParticleSystemRenderer keep the base localBounds of default, so bounds is
    /// a zero-size box at the object's position, while Unity bounds the trail or the particles;
    /// they hold no trail or particle data.
    /// </summary>
    public sealed class TrailRenderer : Renderer { }

    public sealed class ParticleSystemRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
