/*
 * Plays the totem activation effect. Activate starts a 40-tick overlay of the item's sprite mesh,
 * parented to the game camera, and a 30-tick run of glitter bursts around the player. Tick, called
 * once per game tick from outside, counts down, emits bursts, and moves particles in block units
 * with gravity, drag and collision against world shapes from the player controller. LateUpdate
 * then poses the overlay through Evaluate with sub-tick interpolation and places and billboards
 * the particles. Reset ends it all early, and leaving Minecraft mode triggers it.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

/// Totem activation overlay animation and particle simulation.
[DefaultExecutionOrder(350)]
public sealed class MinecraftTotemPresentation : MonoBehaviour
{
  public int RemainingTicks { get; private set; }
  public int ActivationCount { get; private set; }
  public bool IsActive { get { return RemainingTicks > 0; } }
  public int ParticleCount { get { return particles.Count; } }
  public Matrix4x4 CurrentPose { get; private set; }

  Transform item; GameObject particleRoot; Mesh mesh; Material material;
  readonly Sprite[] frames = new Sprite[8];
  readonly List<Particle> particles = new List<Particle>();
  readonly List<DBox> shapes = new List<DBox>();
  MinecraftIntegrationManager manager; MinecraftPlayerController motor;
  /// <summary>
  /// Screen offsets in [-1, 1] chosen per activation; emitterTicks counts the remaining burst
  /// ticks.
  /// </summary>
  float offX, offY; int emitterTicks;
  sealed class Particle { public SpriteRenderer visual; public DVec position, previous, velocity; public int age, life; public float size; public Color color; }
  /// <summary>
  /// Components are found lazily on the same GameObject, so any entry point can run first.
  /// </summary>
  void Resolve() { if (manager == null) manager = GetComponent<MinecraftIntegrationManager>(); if (motor == null) motor = GetComponent<MinecraftPlayerController>(); }

  public void Activate(MinecraftItemStack consumed)
  {
    // Reset clears a running effect, so a second activation restarts both timers.
    Resolve(); Reset(); RemainingTicks = 40; emitterTicks = 30; ActivationCount++;
    offX = UnityEngine.Random.value * 2 - 1; offY = UnityEngine.Random.value * 2 - 1;
    Texture2D sprite = MinecraftItemRegistry.WorldSprite(consumed) as Texture2D;
    // The overlay object and material are made once and reused; the mesh is rebuilt per activation
    // and the old one destroyed.
    if (sprite != null && item == null)
    {
      GameObject go = new GameObject("Totem activation", typeof(MeshFilter), typeof(MeshRenderer));
      item = go.transform; item.SetParent(manager.minecraftCamera.transform, false);
      material = new Material(Resources.Load<Shader>("MinecraftTotemOverlay"));
      go.GetComponent<MeshRenderer>().sharedMaterial = material;
    }
    if (sprite != null)
    {
      if (mesh != null) Destroy(mesh);
      mesh = MinecraftHeldItemView.BuildMesh(sprite);
      if (mesh != null) { item.GetComponent<MeshFilter>().sharedMesh = mesh; material.mainTexture = sprite; item.gameObject.SetActive(true); }
    }
    // The first burst happens here, so with this decrement there are 30 bursts in all.
    MinecraftAudio.PlayAt("item.totem.use", transform.position); Emit(); emitterTicks--;
  }

  /// Pose of the activation overlay for a progress in [0, 1].
  public static Matrix4x4 Evaluate(float progress, float offsetX, float offsetY, float aspect)
  {
    // The polynomial is 0 at s = 0 and 1 at s = 1, so phase runs from 0 to pi: depth goes from 10
    // to 1 where phase is pi/2 and back to 10, the sideways offset is 0 at those three points, and
    // the spin reaches 900 degrees there.
    float s = Mathf.Clamp01(progress), s2 = s * s, s3 = s * s2,
      phase = (10.25f * s3 * s2 - 24.95f * s2 * s2 + 25.5f * s3 - 13.8f * s2 + 4 * s) * 3.1415927f,
      translate = Mathf.Abs(Mathf.Sin(phase * 2));
    Vector3 pos = new Vector3(offsetX * .3f * aspect * translate, offsetY * .3f * translate,
      10 - 9 * Mathf.Sin(phase));
    Quaternion rot = Quaternion.AngleAxis(-900 * Mathf.Abs(Mathf.Sin(phase)), Vector3.up)
      * Quaternion.AngleAxis(-6 * Mathf.Cos(s * 8), Vector3.right) * Quaternion.AngleAxis(6 * Mathf.Cos(s * 8), Vector3.forward);
    return Matrix4x4.TRS(pos, rot, Vector3.one * .8f);
  }

  public void Tick()
  {
    // Timers and particles freeze while paused or outside Minecraft mode.
    Resolve(); if (manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
    if (RemainingTicks > 0) RemainingTicks--;
    if (emitterTicks > 0) { Emit(); emitterTicks--; }
    for (int i = particles.Count - 1; i >= 0; i--)
    {
      Particle p = particles[i]; if (++p.age >= p.life) { Destroy(p.visual.gameObject); particles.RemoveAt(i); continue; }
      p.previous = p.position; p.velocity.y -= .05;
      // The collision box is 0.2 block wide, deep and tall, with its bottom at the particle
      // position.
      DBox box = new DBox(p.position - new DVec(.1, 0, .1), p.position + new DVec(.1, .2, .1)); shapes.Clear();
      // Shapes are gathered over the box swept by the velocity, and Resolve returns the move
      // clipped against them; with no world the list stays empty.
      motor.World?.GetShapes(box.Expand(p.velocity), shapes); DVec move = MinecraftPhysics.Resolve(box, p.velocity, shapes);
      p.position += move; if (move.x != p.velocity.x) p.velocity.x = 0; if (move.z != p.velocity.z) p.velocity.z = 0;
      // A clipped downward move means the particle landed; velocity keeps 60% per tick, and a
      // landed particle loses a further 30% sideways.
      bool fell = move.y != p.velocity.y && p.velocity.y < 0; p.velocity *= .6; if (fell) p.velocity = p.velocity.Multiply(.7, 1, .7);
      // Frames run from glitter_7 to glitter_0 over the life; in the second half alpha falls, e.g.
      // life 60 at age 59 gives 1 - 29/60, about 0.52.
      p.visual.sprite = frames[Mathf.Min(7, p.age * 8 / p.life)]; Color color = p.color; if (p.age > p.life / 2) color.a = 1f - (p.age - p.life / 2f) / p.life;
      p.visual.color = color;
    }
  }

  void Emit()
  {
    if (particleRoot == null) particleRoot = new GameObject("Minecraft totem particles");
    // Only missing frames load, so a failed load is retried on the next burst.
    for (int i = 0; i < 8; i++) if (frames[i] == null)
    {
      Texture2D t = Resources.Load<Texture2D>("MinecraftParticles/glitter_" + (7 - i)); if (t != null) { t.filterMode = FilterMode.Point; frames[i] = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), t.width); }
    }
    for (int i = 0; i < 16; i++)
    {
      Vector3 raw = new Vector3(UnityEngine.Random.value * 2 - 1, UnityEngine.Random.value * 2 - 1, UnityEngine.Random.value * 2 - 1);
      // Samples outside the unit sphere are dropped, so a burst has at most 16 particles.
      if (raw.sqrMagnitude > 1) continue;
      float height = motor.Simulation != null ? (float)motor.Simulation.Height : 1.8f;
      // Spawns up to 0.15 block sideways and between a quarter and three quarters of the player
      // height.
      Vector3 pos = transform.position + new Vector3(raw.x * .6f / 4, (.5f + raw.y / 4) * height, raw.z * .6f / 4) * motor.unitsPerBlock;
      GameObject go = new GameObject("Totem particle", typeof(SpriteRenderer)); go.transform.SetParent(particleRoot.transform, false);
      SpriteRenderer r = go.GetComponent<SpriteRenderer>(); r.sprite = frames[0];
      Color color = UnityEngine.Random.Range(0, 4) == 0 ? new Color(.6f + UnityEngine.Random.value * .2f, .6f + UnityEngine.Random.value * .3f, UnityEngine.Random.value * .2f)
        : new Color(.1f + UnityEngine.Random.value * .2f, .4f + UnityEngine.Random.value * .3f, UnityEngine.Random.value * .2f);
      float size = .1f * (UnityEngine.Random.value * .5f + .5f) * 2 * .75f;
      r.color = color; go.transform.localScale = Vector3.one * size * 2 * motor.unitsPerBlock;
      // Positions are stored in blocks for the physics; velocity is the sphere sample plus 0.2 up,
      // and life is 60 to 71 ticks.
      Particle p = new Particle { visual = r, position = motor.ToBlocks(pos), previous = motor.ToBlocks(pos), velocity = new DVec(raw.x, raw.y + .2, raw.z), color = color, size = size, life = 60 + UnityEngine.Random.Range(0, 12) };
      particles.Add(p); go.transform.position = pos;
    }
  }

  void LateUpdate()
  {
    Resolve();
    if (manager == null || !manager.isMinecraftMode) { if (IsActive || particles.Count > 0) Reset(); return; }
    if (item != null)
    {
      item.gameObject.SetActive(IsActive);
      if (IsActive)
      {
        // Adding the render fraction to elapsed ticks smooths motion between ticks.
        CurrentPose = Evaluate(((40 - RemainingTicks) + motor.RenderAlpha) / 40f, offX, offY, manager.minecraftCamera.aspect);
        // Ratio of the view's half-angle tangent to that of a 70-degree view, e.g. 1 at 70
        // degrees; scaling x and y by it keeps the overlay's screen size across fields of view.
        float size = Mathf.Tan(manager.minecraftCamera.fieldOfView * Mathf.Deg2Rad / 2) / Mathf.Tan(35 * Mathf.Deg2Rad);
        item.localPosition = Vector3.Scale(CurrentPose.GetColumn(3), new Vector3(size, size, 1)); item.localRotation = CurrentPose.rotation;
        item.localScale = Vector3.Scale(CurrentPose.lossyScale, new Vector3(size, size, 1));
      }
    }
    foreach (Particle p in particles) if (p.visual != null) { p.visual.transform.position = Vector3.Lerp(motor.ToWorld(p.previous), motor.ToWorld(p.position), motor.RenderAlpha); p.visual.transform.rotation = manager.minecraftCamera.transform.rotation; }
  }
  public void Reset()
  {
    // The overlay object, mesh and material stay for reuse.
    RemainingTicks = emitterTicks = 0; if (item != null) item.gameObject.SetActive(false);
    foreach (Particle p in particles) if (p.visual != null) Destroy(p.visual.gameObject); particles.Clear();
  }
  /// <summary>
  /// Destroys every object, mesh, material and sprite this component created.
  /// </summary>
  void OnDestroy() { Reset(); if (item != null) Destroy(item.gameObject); if (particleRoot != null) Destroy(particleRoot); if (mesh != null) Destroy(mesh); if (material != null) Destroy(material); foreach (Sprite s in frames) if (s != null) Destroy(s); }
}
