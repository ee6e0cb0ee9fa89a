/*
 * Simulates one primed TNT entity in block units. Each SimulateTick applies gravity, collision,
 * drag and ground bounce, updates the model's swell and flash, and counts the fuse down, calling
 * MinecraftExplosives.Explode when it reaches zero. Initialize must run before any tick, and it
 * also registers teleport and kill handlers with the command system.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class MinecraftPrimedTnt : MonoBehaviour
{
    public string OwnerName;
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    /// <summary>
    /// Position and velocity are kept in block units, and the transform is derived from them on
    /// each tick.
    /// </summary>
    private SchoolMinecraft.DVec position;
    private SchoolMinecraft.DVec velocity;
    private Transform model;
    private Renderer[] renderers;
    private MaterialPropertyBlock flash;
    private readonly List<SchoolMinecraft.DBox> shapes = new();
    public int FuseTicks { get; private set; }

    public void Initialize(MinecraftIntegrationManager owner, Vector3 feet, int fuse)
    {
        manager = owner;
        motor = owner.minecraftController;
        position = motor.ToBlocks(feet);
        // The fuse is at least one tick.
        FuseTicks = Mathf.Max(1, fuse);
        MinecraftCommandEntity.Register(gameObject, "minecraft:tnt", "Primed TNT", .98f, () => transform.position,
            destination =>
            {
                position = motor.ToBlocks(destination);
                transform.position = destination;
            },
            () =>
            {
                // Killing zeroes the fuse, so the entity is pruned and does not explode.
                FuseTicks = 0;
                gameObject.SetActive(false);
                UnityEngine.Object.Destroy(gameObject);
            });
        // Minecraft's random horizontal push and upward bias.
        double angle = Random.value * System.Math.PI * 2d;
        velocity = new SchoolMinecraft.DVec(-System.Math.Sin(angle) * .02, .2, -System.Math.Cos(angle) * .02);
        transform.position = feet;
        model = new GameObject("TNT model").transform;
        model.SetParent(transform, false);
        // Shifts the .98-block model back by half its width so it sits centered over the feet
        // position.
        model.localPosition = new Vector3(-.49f, 0f, -.49f) * motor.unitsPerBlock;
        MinecraftBlockModels.Create(model, "minecraft:tnt", null, .98f * motor.unitsPerBlock, 0, true);
        renderers = GetComponentsInChildren<Renderer>();
        flash = new MaterialPropertyBlock();
    }

    public void SimulateTick()
    {
        if (manager == null || !manager.isMinecraftMode || manager.WorldPaused || FuseTicks <= 0) return;
        velocity.y -= .04;
        var entityBox = new SchoolMinecraft.DBox(position - new SchoolMinecraft.DVec(.49, 0, .49), position + new SchoolMinecraft.DVec(.49, .98, .49));
        shapes.Clear(); motor.World.GetShapes(entityBox.Expand(velocity), shapes);
        var resolved = SchoolMinecraft.MinecraftPhysics.Resolve(entityBox, velocity, shapes);
        // Grounded when collision cut short a downward move.
        bool grounded = resolved.y != velocity.y && velocity.y < 0;
        position += resolved;
        if (resolved.x != velocity.x) velocity.x = 0;
        if (resolved.z != velocity.z) velocity.z = 0;
        velocity *= .98;
        // On landing, horizontal speed keeps 70% and vertical speed reverses at half strength.
        if (grounded) velocity = velocity.Multiply(.7, -.5, .7);
        transform.position = motor.ToWorld(position);
        // Swell during the final ticks.
        float growth = 1f + Mathf.Pow(Mathf.Clamp01(1f - FuseTicks / 10f), 4f) * .3f;
        // At 5 ticks left the scale is 1 + .5^4 * .3, about 1.019; at 1 tick it is about 1.197.
        model.localScale = Vector3.one * growth;
        // Alternates between a bright and a normal tint every 5 ticks.
        flash.SetColor("_Color", FuseTicks / 5 % 2 == 0 ? new Color(2f, 2f, 2f, 1f) : Color.white);
        foreach (var renderer in renderers) if (renderer != null) renderer.SetPropertyBlock(flash);
        if (--FuseTicks <= 0)
        {
            // Deactivating first removes its own colliders and visuals from the scene before the
            // blast, which has radius 4 and is centered just above the feet.
            gameObject.SetActive(false);
            // With tnt_explodes off, the entity just disappears.
            if (MinecraftCommandRules.GetBool("tnt_explodes"))
                MinecraftExplosives.Explode(transform.position + Vector3.up * .06125f * motor.unitsPerBlock, 4f, gameObject, true);
            Destroy(gameObject);
        }
    }
}
