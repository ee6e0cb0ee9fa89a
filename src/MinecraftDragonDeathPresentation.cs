/*
 * Plays the death effect of a dragon entity. Initialize swaps the given body renderers to a
 * dissolve material and creates a child mesh for light rays. Present is then called each frame
 * with the actor's death age to set the dissolve amount and rebuild the rays. The ray mesh is
 * rebuilt only when progress changes and always uses the same seed, so existing rays stay in place
 * while new ones are added. OnDestroy restores the original materials and destroys the material
 * and mesh objects this component created.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class MinecraftDragonDeathPresentation : MonoBehaviour
{
    /// <summary>
    /// Parallel to originalMaterials: entry i's material is restored onto renderer i in OnDestroy.
    /// </summary>
    readonly List<MeshRenderer> body = new List<MeshRenderer>();
    readonly List<Material> originalMaterials = new List<Material>();
    /// <summary>
    /// A capacity of 540 fits the maximum of 60 rays × 3 triangles × 3 vertices.
    /// </summary>
    readonly List<Vector3> vertices = new List<Vector3>(540);
    readonly List<Color> colors = new List<Color>(540);
    readonly List<int> indices = new List<int>(540);
    Material dissolveMaterial, rayMaterial;
    Mesh rayMesh;
    Transform rays;
    /// <summary>
    /// Starts at -1 so the first Present always builds the mesh.
    /// </summary>
    float lastProgress = -1;

    public void Initialize(IEnumerable<MeshRenderer> renderers)
    {
        Shader shader = Resources.Load<Shader>("MinecraftDragonDissolve");
        // Without the dissolve shader, the renderers keep their materials and body stays empty.
        if (shader != null)
        {
            dissolveMaterial = new Material(shader) { name = "26.3 dying dragon" };
            dissolveMaterial.SetTexture("_MainTex", Resources.Load<Texture2D>("MinecraftEntities/Textures/ender_dragon"));
            dissolveMaterial.SetTexture("_DissolveMask", Resources.Load<Texture2D>("MinecraftEntities/Textures/ender_dragon_exploding"));
            foreach (MeshRenderer renderer in renderers) if (renderer != null) { body.Add(renderer); originalMaterials.Add(renderer.sharedMaterial); renderer.sharedMaterial = dissolveMaterial; }
        }
        // The rays are set up even when the dissolve shader is missing.
        shader = Resources.Load<Shader>("MinecraftDragonRays");
        if (shader == null) return;
        rayMaterial = new Material(shader) { name = "26.3 dragon death rays" };
        rays = new GameObject("Dragon death rays", typeof(MeshFilter), typeof(MeshRenderer)).transform; rays.gameObject.layer = gameObject.layer; rays.SetParent(transform, false); rays.localScale = Vector3.one * 2.5f;
        rayMesh = new Mesh { name = "26.3 seed-432 dragon rays" }; rayMesh.MarkDynamic();
        rays.GetComponent<MeshFilter>().sharedMesh = rayMesh;
        MeshRenderer renderer2 = rays.GetComponent<MeshRenderer>(); renderer2.sharedMaterial = rayMaterial;
        renderer2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer2.receiveShadows = false;
    }

    public void Present(MinecraftEntityWorld.Actor actor, float partial)
    {
        // progress=clamp((age+partial)/200,0,1), remaining=1-progress.
        float progress = Mathf.Clamp01((actor.deathAge + partial) / 200);
        if (dissolveMaterial != null) dissolveMaterial.SetFloat("_Remaining", 1 - progress);
        if (rays == null || rayMesh == null) return;
        // Pitch is ten times the height difference between history samples 5 and 10; for example,
        // heights 12 and 11 give 10 degrees. Yaw is taken relative to the body's current yaw.
        float pitch = (actor.DragonHistoricalY(5) - actor.DragonHistoricalY(10)) * 10;
        float yaw = Mathf.DeltaAngle(actor.health.transform.eulerAngles.y, actor.DragonHistoricalYaw(7));
        Quaternion dragonRotation = Quaternion.Euler(pitch, yaw, 0);
        rays.localPosition = dragonRotation * new Vector3(0, 2.501f, 1) * 2.5f;
        rays.localRotation = dragonRotation;
        // The ray transform follows the dragon every call, but the mesh is rebuilt only on a new
        // progress value, so it stops changing once progress reaches 1.
        if (progress == lastProgress) return; lastProgress = progress;
        vertices.Clear(); colors.Clear(); indices.Clear();
        // Fades in over the last 20% of progress: 0.9 gives 0.5.
        float alpha = Mathf.Clamp01((progress - .8f) / .2f);
        // Grows quadratically up to 60 rays; progress 0.5 gives (0.5 + 0.25) / 2 × 60 = 22.5,
        // floored to 22.
        int count = Mathf.FloorToInt((progress + progress * progress) / 2 * 60);
        // Reseeding on every rebuild keeps the first rays identical to the previous frame.
        RayRandom random = new RayRandom(432); Quaternion orientation = Quaternion.identity;
        // The first colour goes to each triangle's shared origin vertex and fades as alpha rises.
        // The second colour, with zero alpha, goes to the far corners.
        Color outer = new Color(1, 1, 1, 1 - alpha), inner = new Color(1, 0, 1, 0);
        for (int i = 0; i < count; i++)
        {
            // orientation accumulates, so each ray is rotated relative to the previous one, and
            // progress × 90 adds a growing twist.
            Quaternion layers = RotationXYZ(random.NextFloat() * 360, random.NextFloat() * 360, random.NextFloat() * 360)
                * RotationXYZ(random.NextFloat() * 360, random.NextFloat() * 360, random.NextFloat() * 360 + progress * 90);
            // Height ranges from 5 to 25 plus up to 10 more, and radius from 1 to 3 plus up to 2
            // more.
            orientation *= layers; float height = random.NextFloat() * 20 + 5 + alpha * 10, radius = random.NextFloat() * 2 + 1 + alpha * 2;
            // Three corners 120 degrees apart on a circle of the given radius at that height,
            // using cos 30° ≈ 0.866 and sin 30° = 0.5.
            Vector3 left = Convert(orientation * new Vector3(-.8660254f * radius, height, -.5f * radius));
            Vector3 right = Convert(orientation * new Vector3(.8660254f * radius, height, -.5f * radius));
            Vector3 tip = Convert(orientation * new Vector3(0, height, radius));
            Triangle(left, right, outer, inner); Triangle(right, tip, outer, inner); Triangle(tip, left, outer, inner);
        }
        rayMesh.Clear(); rayMesh.SetVertices(vertices); rayMesh.SetColors(colors); rayMesh.SetTriangles(indices, 0); rayMesh.RecalculateBounds();
    }

    static Quaternion RotationXYZ(float x, float y, float z) => Quaternion.AngleAxis(x, Vector3.right) * Quaternion.AngleAxis(y, Vector3.up) * Quaternion.AngleAxis(z, Vector3.forward);
    /// <summary>
    /// Negates y and z, which is a 180 degree turn about the x axis.
    /// </summary>
    static Vector3 Convert(Vector3 source) => new Vector3(source.x, -source.y, -source.z);
    /// <summary>
    /// Each triangle gets its own origin vertex, so no vertices are shared between triangles.
    /// </summary>
    void Triangle(Vector3 a, Vector3 b, Color center, Color edge)
    {
        int start = vertices.Count; vertices.Add(Vector3.zero); vertices.Add(a); vertices.Add(b);
        colors.Add(center); colors.Add(edge); colors.Add(edge); indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
    }
    void OnDestroy()
    {
        // A material is restored only where the renderer still uses this dissolve material.
        for (int i = 0; i < body.Count; i++) if (body[i] != null && body[i].sharedMaterial == dissolveMaterial) body[i].sharedMaterial = originalMaterials[i];
        if (dissolveMaterial != null) Destroy(dissolveMaterial);
        if (rayMaterial != null) Destroy(rayMaterial);
        if (rayMesh != null) Destroy(rayMesh);
    }

    struct RayRandom
    {
        /// <summary>
        /// A 48-bit linear congruential generator. NextFloat keeps the top 24 of the 48 bits and
        /// divides by 2^24, giving a value in [0, 1).
        /// </summary>
        long state; public RayRandom(long seed) { state = (seed ^ 0x5DEECE66DL) & 0xFFFFFFFFFFFFL; }
        public float NextFloat() { state = ((state * 0x5DEECE66DL) + 0xBL) & 0xFFFFFFFFFFFFL; return (state >> 24) / 16777216f; }
    }
}
