// Stand-in for the game engine: Mesh and CombineInstance, keeping vertex data and submeshes; bounds, normals and tangents are computed for real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    // Every setter stores a fresh array and no array is changed in place, so a shallow copy of a mesh is a full copy.
    public sealed class Mesh : Object
    {
        Vector3[] positions = new Vector3[0];
        Vector3[] normalData = new Vector3[0];
        Vector4[] tangentData = new Vector4[0];
        Color[] colorData = new Color[0];
        Vector4[][] uvData = new Vector4[8][];
        int[][] subMeshes = { new int[0] };
        Bounds meshBounds;

        public Mesh() { }

        public Bounds bounds { get => meshBounds; set => meshBounds = value; }
        public int vertexCount => positions.Length;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Always true in this stub; in Unity a mesh whose CPU copy has been dropped is not
        /// readable.
        /// </summary>
        public bool isReadable => true;

        public int subMeshCount
        {
            get => subMeshes.Length;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                var resized = new int[value][];
                for (int i = 0; i < value; i++) resized[i] = i < subMeshes.Length ? subMeshes[i] : new int[0];
                subMeshes = resized;
            }
        }

        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = Copy(value); }
        /// <summary>
        /// No length check here: in Unity, normals, colors or UVs whose count differs from the
        /// vertex count are rejected with an error, but this stub stores any length.
        /// RecalculateTangents then gives all-zero tangents, and CombineMeshes pads or cuts each
        /// part's arrays to its vertex count.
        /// </summary>
        public Vector3[] normals { get => (Vector3[])normalData.Clone(); set => normalData = Copy(value); }
        public Color[] colors { get => (Color[])colorData.Clone(); set => colorData = Copy(value); }

        public Color32[] colors32
        {
            get { var result = new Color32[colorData.Length]; for (int i = 0; i < result.Length; i++) result[i] = colorData[i]; return result; }
            set { var data = new Color[value == null ? 0 : value.Length]; for (int i = 0; i < data.Length; i++) data[i] = value[i]; colorData = data; }
        }

        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] indices in subMeshes) all.AddRange(indices);
                return all.ToArray();
            }
            set
            {
                subMeshes = new[] { new int[0] };
                SetTriangles(Copy(value), 0);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => positions = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices, int start, int length) => positions = Slice(inVertices, start, length);
        public void SetNormals(List<Vector3> inNormals) => normalData = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colorData = inColors.ToArray();
        public void SetColors(Color[] inColors, int start, int length) => colorData = Slice(inColors, start, length);

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            var data = new Vector4[uvs.Count];
            for (int i = 0; i < data.Length; i++) data[i] = new Vector4(uvs[i].x, uvs[i].y, 0f, 0f);
            SetChannel(channel, data);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subMeshes.Length) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (triangles.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            var indices = new int[triangles.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = triangles[i] + baseVertex;
                if (indices[i] < 0 || indices[i] >= positions.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            }
            var updated = (int[][])subMeshes.Clone();
            updated[submesh] = indices;
            subMeshes = updated;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Length) { Debug.LogError("Failed getting triangles. Submesh index is out of bounds."); return new int[0]; }
            return (int[])subMeshes[submesh].Clone();
        }

        public bool HasVertexAttribute(VertexAttribute attribute) => attribute switch
        {
            VertexAttribute.Position => positions.Length > 0,
            VertexAttribute.Normal => normalData.Length > 0,
            VertexAttribute.Tangent => tangentData.Length > 0,
            VertexAttribute.Color => colorData.Length > 0,
            >= VertexAttribute.TexCoord0 and <= VertexAttribute.TexCoord7 => uvData[attribute - VertexAttribute.TexCoord0] != null,
            _ => false,
        };

        public void Clear(bool keepVertexLayout = true)
        {
            positions = new Vector3[0];
            normalData = new Vector3[0];
            tangentData = new Vector4[0];
            colorData = new Color[0];
            uvData = new Vector4[8][];
            subMeshes = new[] { new int[0] };
            meshBounds = default;
        }

        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { meshBounds = default; return; }
            Vector3 min = positions[0], max = positions[0];
            foreach (Vector3 p in positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            meshBounds = new Bounds((min + max) * .5f, max - min);
        }

        // Face normals weighted by area, summed on each vertex that the face uses.
        public void RecalculateNormals()
        {
            var result = new Vector3[positions.Length];
            foreach (int[] indices in subMeshes)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                    result[a] += face; result[b] += face; result[c] += face;
                }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            normalData = result;
        }

        // Tangents from the first UV channel, orthogonalized against the normals, with handedness in w.
        public void RecalculateTangents()
        {
            Vector4[] uvs = uvData[0];
            if (uvs == null || normalData.Length != positions.Length) { tangentData = new Vector4[positions.Length]; return; }
            var tan = new Vector3[positions.Length];
            var bitan = new Vector3[positions.Length];
            foreach (int[] indices in subMeshes)
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 e1 = positions[b] - positions[a], e2 = positions[c] - positions[a];
                    float s1 = uvs[b].x - uvs[a].x, s2 = uvs[c].x - uvs[a].x, t1 = uvs[b].y - uvs[a].y, t2 = uvs[c].y - uvs[a].y;
                    float d = s1 * t2 - s2 * t1;
                    float r = Mathf.Abs(d) < 1e-12f ? 0f : 1f / d;
                    Vector3 sdir = (e1 * t2 - e2 * t1) * r, tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bitan[a] += tdir; bitan[b] += tdir; bitan[c] += tdir;
                }
            var result = new Vector4[positions.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 n = normalData[i];
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bitan[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tangentData = result;
        }

        /// <summary>
        /// The hasLightmapData argument is ignored in this stub; Unity uses it to apply each part's
        /// lightmap scale and offset to the second UV channel.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true, bool hasLightmapData = false)
        {
            bool anyNormals = false, anyTangents = false, anyColors = false;
            var anyUv = new bool[8];
            foreach (CombineInstance part in combine)
            {
                if (part.mesh == null) continue;
                anyNormals |= part.mesh.normalData.Length > 0;
                anyTangents |= part.mesh.tangentData.Length > 0;
                anyColors |= part.mesh.colorData.Length > 0;
                for (int c = 0; c < 8; c++) anyUv[c] |= part.mesh.uvData[c] != null;
            }
            var outPositions = new List<Vector3>();
            var outNormals = new List<Vector3>();
            var outTangents = new List<Vector4>();
            var outColors = new List<Color>();
            var outUv = new List<Vector4>[8];
            for (int c = 0; c < 8; c++) if (anyUv[c]) outUv[c] = new List<Vector4>();
            var outSubMeshes = new List<int[]>();
            var merged = new List<int>();
            foreach (CombineInstance part in combine)
            {
                Mesh source = part.mesh;
                if (source == null) continue;
                if (part.subMeshIndex < 0 || part.subMeshIndex >= source.subMeshes.Length) continue;
                int offset = outPositions.Count;
                Matrix4x4 m = useMatrices ? part.transform : Matrix4x4.identity;
                Matrix4x4 normalMatrix = m.inverse.transpose;
                int n = source.positions.Length;
                for (int i = 0; i < n; i++)
                {
                    outPositions.Add(m.MultiplyPoint3x4(source.positions[i]));
                    if (anyNormals) outNormals.Add(i < source.normalData.Length ? normalMatrix.MultiplyVector(source.normalData[i]).normalized : Vector3.zero);
                    if (anyTangents)
                    {
                        Vector4 t = i < source.tangentData.Length ? source.tangentData[i] : Vector4.zero;
                        Vector3 d = m.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        outTangents.Add(new Vector4(d.x, d.y, d.z, t.w));
                    }
                    if (anyColors) outColors.Add(i < source.colorData.Length ? source.colorData[i] : Color.white);
                    for (int c = 0; c < 8; c++)
                        if (anyUv[c]) outUv[c].Add(source.uvData[c] != null && i < source.uvData[c].Length ? source.uvData[c][i] : Vector4.zero);
                }
                int[] indices = source.subMeshes[part.subMeshIndex];
                var shifted = new int[indices.Length];
                for (int i = 0; i < indices.Length; i++) shifted[i] = indices[i] + offset;
                if (mergeSubMeshes) merged.AddRange(shifted);
                else outSubMeshes.Add(shifted);
            }
            Clear();
            positions = outPositions.ToArray();
            normalData = outNormals.ToArray();
            tangentData = outTangents.ToArray();
            colorData = outColors.ToArray();
            for (int c = 0; c < 8; c++) uvData[c] = outUv[c]?.ToArray();
            if (positions.Length > ushort.MaxValue) indexFormat = IndexFormat.UInt32;
            subMeshes = mergeSubMeshes ? new[] { merged.ToArray() } : outSubMeshes.Count > 0 ? outSubMeshes.ToArray() : new[] { new int[0] };
            RecalculateBounds();
        }

        Vector2[] GetUV2(int channel)
        {
            Vector4[] data = uvData[channel];
            if (data == null) return new Vector2[0];
            var result = new Vector2[data.Length];
            for (int i = 0; i < result.Length; i++) result[i] = new Vector2(data[i].x, data[i].y);
            return result;
        }

        void SetUV2(int channel, Vector2[] value)
        {
            if (value == null || value.Length == 0) { SetChannel(channel, null); return; }
            var data = new Vector4[value.Length];
            for (int i = 0; i < data.Length; i++) data[i] = new Vector4(value[i].x, value[i].y, 0f, 0f);
            SetChannel(channel, data);
        }

        void SetChannel(int channel, Vector4[] data)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel), "The uv index is invalid. Must be in the range 0 to 7.");
            var updated = (Vector4[][])uvData.Clone();
            updated[channel] = data;
            uvData = updated;
        }

        static T[] Copy<T>(T[] source) => source == null ? new T[0] : (T[])source.Clone();

        static T[] Slice<T>(T[] source, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > source.Length) throw new ArgumentOutOfRangeException(nameof(start), "Out of range");
            var result = new T[length];
            Array.Copy(source, start, result, 0, length);
            return result;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public enum VertexAttribute
    {
        Position = 0, Normal, Tangent, Color,
        TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7,
        BlendWeight, BlendIndices
    }
}
