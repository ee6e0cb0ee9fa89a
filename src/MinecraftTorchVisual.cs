/*
 * Drives the light and particles of one torch-like block. Create attaches a child object with a
 * point light to the block. An outside caller must then call Tick once per game tick: it refreshes
 * the light from the block's id and state, ages, moves and removes particles, and sometimes spawns
 * new ones. Positions are kept in block units (0..1 inside the block) and multiplied by 2.5 when
 * placed on transforms. Particles share one static quad and a static per-texture material cache,
 * and LateUpdate turns them toward the game camera.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

/// <summary>Torch light and flame, smoke and dust emission particles.</summary>
public sealed class MinecraftTorchVisual : MonoBehaviour
{
  static Mesh quad;
  /// <summary>
  /// Shared by every torch and keyed by texture name under MinecraftDecorations; an entry whose
  /// material was destroyed is rebuilt by Material.
  /// </summary>
  static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
  readonly List<Particle> particles = new List<Particle>();
  readonly System.Random random = new System.Random();
  MinecraftPlacedBlock block;
  Light sourceLight;
  sealed class Particle { public GameObject go; public Vector3 position, velocity; public int age, lifetime; public float size, color; public bool smoke, dust; }
  public int ParticleCount { get { return particles.Count; } }
  public int EmissionLevel { get { return block != null ? LightLevel(block.blockId, block.state) : 0; } }
  /// <summary>
  /// Ids with redstone are checked first and give 7 when Value returns "true" for lit (with "true"
  /// as its default), else 0; other ids give 10 if they contain soul, else 14.
  /// </summary>
  public static int LightLevel(string id, Dictionary<string, string> state = null)
  {
    if (id.Contains("redstone")) return (MinecraftBlockConnections.Value(state, "lit", "true") == "true") ? 7 : 0;
    return id.Contains("soul") ? 10 : 14;
  }
  public static Vector3 EmissionPosition(string id, Dictionary<string, string> state = null)
  {
    Vector3 p = new Vector3(.5f, .7f, .5f);
    // Wall torches sit higher and lean out of the wall: 0.22 up and 0.27 against the facing
    // vector, e.g. (.5, .92, .5) minus .27 times that vector.
    if (id.EndsWith("wall_torch", StringComparison.Ordinal))
      p += Vector3.up * .22f - (Vector3)MinecraftBlockConnections.Facing(MinecraftBlockConnections.Value(state, "facing", "north")) * .27f;
    return p;
  }
  public static MinecraftTorchVisual Create(MinecraftPlacedBlock block)
  {
    GameObject go = new GameObject("Minecraft torch light and particles");
    go.transform.SetParent(block.transform, false);
    MinecraftTorchVisual visual = go.AddComponent<MinecraftTorchVisual>();
    visual.block = block;
    GameObject light = new GameObject("Source torch emission");
    light.transform.SetParent(go.transform, false);
    light.transform.localPosition = EmissionPosition(block.blockId, block.state) * 2.5f;
    visual.sourceLight = light.AddComponent<Light>();
    visual.sourceLight.type = LightType.Point; visual.sourceLight.shadows = LightShadows.None;
    visual.RefreshLight();
    return visual;
  }
  void RefreshLight()
  {
    // Level 0 switches the light off; level 14 gives range 35 and intensity 1.4, and level 7 gives
    // range 17.5 and intensity 0.7.
    int level = EmissionLevel; sourceLight.enabled = level > 0;
    sourceLight.range = level * 2.5f; sourceLight.intensity = level / 14f * 1.4f;
    sourceLight.color = block.blockId.Contains("soul") ? new Color(.3f, .85f, 1f)
      : block.blockId.Contains("copper") ? new Color(.3f, 1f, .7f)
      : block.blockId.Contains("redstone") ? new Color(1f, .12f, .05f) : new Color(1f, .78f, .45f);
    sourceLight.transform.localPosition = EmissionPosition(block.blockId, block.state) * 2.5f;
  }
  static Material Material(string key)
  {
    Material material;
    if (materials.TryGetValue(key, out material) && material != null) return material;
    material = new Material(Resources.Load<Shader>("MinecraftBlock")) { name = "26.3 torch particle " + key,
      mainTexture = Resources.Load<Texture2D>("MinecraftDecorations/" + key) };
    if (material.mainTexture != null) { material.mainTexture.filterMode = FilterMode.Point; material.mainTexture.wrapMode = TextureWrapMode.Clamp; }
    materials[key] = material;
    return material;
  }
  static Mesh Quad()
  {
    if (quad != null) return quad;
    quad = new Mesh { name = "Minecraft source particle billboard" };
    quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
    quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
    quad.colors = new[] { Color.white, Color.white, Color.white, Color.white }; quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
    quad.RecalculateBounds(); return quad;
  }
  float RandomFloat() { return (float)random.NextDouble(); }
  void Emit(bool smoke, bool dust)
  {
    // Nothing spawns when the video options refuse it or 48 particles are alive.
    if (!MinecraftVideoOptions.ShouldSpawnParticle(false) || particles.Count >= 48) return;
    // Lifetime is 8 / (r*0.8 + 0.2) truncated, so 8 to 40 ticks, plus 4 for flames; r = 0.5 gives
    // 13.3, so 13 for smoke and 17 for flame.
    Particle p = new Particle { smoke = smoke, dust = dust, age = 0, lifetime = (int)(8d / (random.NextDouble() * .8 + .2)) + (smoke ? 0 : 4),
      size = (.1f + RandomFloat() * .1f) * (smoke ? .75f : 1f), color = smoke ? RandomFloat() * .3f : 1f };
    p.position = EmissionPosition(block.blockId, block.state);
    p.velocity = new Vector3(RandomFloat() - .5f, RandomFloat() * .5f, RandomFloat() - .5f) * (smoke ? .01f : .002f);
    if (!smoke) p.position += new Vector3(RandomFloat() - RandomFloat(), RandomFloat() - RandomFloat(), RandomFloat() - RandomFloat()) * .05f;
    p.go = new GameObject(smoke ? "Source smoke" : "Source flame"); p.go.transform.SetParent(transform, false);
    p.go.AddComponent<MeshFilter>().sharedMesh = Quad(); p.go.AddComponent<MeshRenderer>();
    particles.Add(p); Render(p);
  }
  public void Tick(int tick)
  {
    if (block == null) return;
    RefreshLight();
    // Walks backward so RemoveAt does not skip a particle.
    for (int i = particles.Count - 1; i >= 0; i--)
    {
      Particle p = particles[i];
      // The check uses the age before the increment, so the last render sees age equal to
      // lifetime, a fraction of 1.
      if (p.age++ >= p.lifetime) { Destroy(p.go); particles.RemoveAt(i); }
      else { if (p.smoke) p.velocity.y += .004f; p.position += p.velocity; p.velocity *= .96f; Render(p); }
    }
    // About one tick in four spawns: redstone torches give only red dust, and others give one
    // flame and one smoke particle.
    if (EmissionLevel > 0 && random.Next(4) == 0)
    {
      if (block.blockId.Contains("redstone")) Emit(false, true);
      else { Emit(false, false); Emit(true, false); }
    }
  }
  void Render(Particle p)
  {
    float age = (float)p.age / p.lifetime;
    // Smoke steps from generic_7 to generic_0: age 5 of 20 gives 40/20 = 2, so generic_5, and at
    // age 20 the index 8 clamps to 7, giving generic_0.
    string key = p.smoke ? "generic_" + (7 - Mathf.Clamp(p.age * 8 / p.lifetime, 0, 7)) : (block.blockId.Contains("soul") ? "soul_fire_flame"
      : block.blockId.Contains("copper") ? "copper_fire_flame" : "flame");
    Renderer renderer = p.go.GetComponent<MeshRenderer>(); renderer.sharedMaterial = Material(key);
    MaterialPropertyBlock properties = new MaterialPropertyBlock();
    properties.SetColor("_Color", p.dust ? new Color(1, .05f, .01f) : new Color(p.color, p.color, p.color));
    renderer.SetPropertyBlock(properties);
    p.go.transform.localPosition = p.position * 2.5f;
    // Smoke grows from zero to full size in the first 1/32 of its life, and flames shrink to half
    // size by the end.
    float size = p.size * (p.smoke ? Mathf.Clamp01(age * 32f) : 1f - age * age * .5f);
    p.go.transform.localScale = Vector3.one * (size * 2f * 2.5f);
  }
  void LateUpdate()
  {
    Camera cam = MinecraftIntegrationManager.Instance?.minecraftCamera;
    if (cam != null) foreach (Particle p in particles) if (p.go != null) p.go.transform.rotation = cam.transform.rotation;
  }
}
