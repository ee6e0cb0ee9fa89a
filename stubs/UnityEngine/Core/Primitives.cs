// Stand-in for the game engine: GameObject.CreatePrimitive (a mesh, a renderer and a collider of the primitive's shape).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = SharedMesh(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        /// <summary>A UV sphere of radius 0.5 for the sphere; a unit cube for the other shapes.</summary>
        static Mesh SharedMesh(PrimitiveType type)
        {
            // Every shape except the sphere gets the unit cube mesh here, unlike Unity, whose
            // capsule, cylinder, plane and quad primitives each have a mesh of their own shape.
            var key = type == PrimitiveType.Sphere ? PrimitiveType.Sphere : PrimitiveType.Cube;
            if (meshes.TryGetValue(key, out var cached) && cached) return cached;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            if (key == PrimitiveType.Sphere)
            {
                const int rings = 12, segments = 24;
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= segments; s++)
                    {
                        float theta = Mathf.PI * r / rings, phi = 2f * Mathf.PI * s / segments;
                        vertices.Add(new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi)) * 0.5f);
                    }
                for (int r = 0; r < rings; r++)
                    for (int s = 0; s < segments; s++)
                    {
                        int a = r * (segments + 1) + s, b = a + segments + 1;
                        triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                    }
            }
            else
            {
                Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (var n in normals)
                {
                    Vector3 u = new Vector3(n.y, n.z, n.x), v = Vector3.Cross(n, u);
                    int start = vertices.Count;
                    vertices.Add((n - u - v) * 0.5f); vertices.Add((n - u + v) * 0.5f); vertices.Add((n + u + v) * 0.5f); vertices.Add((n + u - v) * 0.5f);
                    triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                }
            }
            var mesh = new Mesh { name = key.ToString() };
            mesh.SetVertices(vertices);
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return meshes[key] = mesh;
        }
    }
}
