/*
 * Spawns and simulates a single experience orb that falls, bounces and drifts towards one player
 * before being absorbed. Spawn builds the sphere and copies block-unit state from the owner's
 * controller, and Tick, driven from outside, advances physics in block units and tries the pickup.
 * LateUpdate only draws, interpolating between the last two tick positions. The static helpers
 * split experience into orb sizes and spend it on repairing mending items.
 */
using System.Collections.Generic;
using UnityEngine;

public class MinecraftExperienceOrb : MonoBehaviour {
    MinecraftCombat owner;
    MinecraftPlayerController motor;
    readonly List<SchoolMinecraft.DBox> shapes = new List<SchoolMinecraft.DBox>();
    SchoolMinecraft.DVec position;
    SchoolMinecraft.DVec velocity;
    Vector3 oldPosition;
    int value, age;
    bool collected;
    Material material;

    public static MinecraftExperienceOrb Spawn(MinecraftCombat owner, Vector3 worldPosition, int value) {
        var gameObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        gameObject.name = "Minecraft experience orb";
        var collider = gameObject.GetComponent<Collider>();
        collider.enabled = false;
        // The sphere's collider is removed, so Unity physics ignores the orb. Collisions come only
        // from the block shapes queried in Tick.
        Destroy(collider);
        var orb = gameObject.AddComponent<MinecraftExperienceOrb>();
        orb.owner = owner;
        orb.motor = owner.GetComponent<MinecraftPlayerController>();
        orb.value = value;
        orb.position = orb.motor.ToBlocks(worldPosition);
        // Horizontal speed starts in [-0.2, 0.2) and upward speed in [0, 0.4) blocks per tick.
        orb.velocity = new SchoolMinecraft.DVec((Random.value * 0.2 - 0.1) * 2, Random.value * 0.4, (Random.value * 0.2 - 0.1) * 2);
        orb.oldPosition = gameObject.transform.position = worldPosition;
        gameObject.transform.localScale = Vector3.one * 0.25f * orb.motor.unitsPerBlock;
        orb.material = new Material(Shader.Find("Unlit/Color"));
        orb.material.color = new Color(0.55f, 1.00f, 0.10f);
        gameObject.GetComponent<Renderer>().sharedMaterial = orb.material;
        return orb;
    }

    public void Tick() {
        if (collected)
            return;
        // The age limit removes an orb after 6000 ticks. It is also removed once its owner or
        // controller is gone or inactive.
        if (!owner || !motor || !motor.isActive || ++age >= 6000) {
            Destroy(gameObject);
            return;
        }
        oldPosition = motor.ToWorld(position);
        velocity.y -= 0.03;
        var canCollect = !owner.GetComponent<MinecraftIntegrationManager>().isSpectator
                         && !owner.GetComponent<MinecraftPlayerStats>().IsDead;
        var target = motor.ToBlocks(owner.transform.position);
        var toCenter = target + new SchoolMinecraft.DVec(0, motor.EyeHeight / 2, 0) - position;
        var distance = System.Math.Sqrt(toCenter.LengthSquared);
        // Attraction needs the feet within 8 blocks and aims at mid-eye height. At distance 4,
        // pull is 0.5, so the unit direction is scaled by 0.5² × 0.1 = 0.025.
        if (canCollect && (target - position).LengthSquared <= 64 && distance > 1e-7) {
            var pull = 1 - distance / 8;
            velocity += toCenter * (pull * pull * 0.1 / distance);
        }

        var box = new SchoolMinecraft.DBox(position + new SchoolMinecraft.DVec(-0.25, 0, -0.25),
                                           position + new SchoolMinecraft.DVec(0.25, 0.5, 0.25));
        shapes.Clear();
        // Only shapes inside the box swept by this tick's velocity are gathered. Resolve then
        // clips the movement against them.
        motor.World.GetShapes(box.Expand(velocity), shapes);
        var actualVelocity = SchoolMinecraft.MinecraftPhysics.Resolve(box, velocity, shapes);
        position += actualVelocity;
        // A landing is a blocked vertical move while falling. Its pre-clip speed is saved first,
        // because velocity.y is zeroed just below.
        var hitGround = actualVelocity.y != velocity.y && velocity.y < 0;
        var fallenSpeed = velocity.y;
        if (actualVelocity.x != velocity.x) velocity.x = 0;
        if (actualVelocity.z != velocity.z) velocity.z = 0;
        if (actualVelocity.y != velocity.y) velocity.y = 0;
        // EntityXPOrb uses its slipperiness of 0.98 (0.588 on the ground)
        // as its air/ground drag rather than an additional generic friction.
        velocity *= hitGround ? 0.588f : 0.98f;
        if (hitGround && fallenSpeed < -0.03) {
            // Bounce replaces the zeroed speed, so falling at -0.2 rebounds at 0.08. Falls no
            // faster than 0.03 do not bounce.
            velocity.y = -fallenSpeed * 0.4;
        }

        if (canCollect && System.Math.Abs(position.x - target.x) <= 1.55
            && System.Math.Abs(position.z - target.z) <= 1.55
            && position.y <= target.y + motor.Simulation.Height + 0.5 && position.y + 0.5 >= target.y - 0.5
            && owner.TryCollectExperience(value)) {
            collected = true;
            Destroy(gameObject);
        }
    }

    // Splits experience into fixed bundle sizes, descending, taking the
    // largest that is not greater than the remaining XP.
    public static int OrbValue(int maximum) {
        // For example, 100 gives 73 and 5 gives 3. Zero or a negative amount gives 0.
        foreach (int value in new[] { 2477, 1237, 617, 307, 149, 73, 37, 17, 7, 3, 1 })
            if (maximum >= value)
                return value;
        return 0;
    }

    public static int RepairWithExperience(MinecraftInventory inventory, int amount) {
        var candidates = new List<MinecraftItemStack>();
        while (amount > 0) {
            candidates.Clear();
            for (var i = 0; i < inventory.slots.Length; i++) {
                // Only the selected slot and slots from 36 upward are checked.
                if (i != inventory.selected && i < 36) continue;
                var stack = inventory.slots[i];
                if (!stack.IsEmpty && stack.damage > 0 && stack.GetEnchantment("mending") > 0)
                    candidates.Add(stack);
            }
            if (candidates.Count == 0) break;
            var item = candidates[Random.Range(0, candidates.Count)];
            var consumption = amount * 2;
            var repaired = System.Math.Min(consumption, item.damage);
            item.damage -= repaired;
            // Each point of durability costs half a point of experience, rounded down. With amount
            // 5 and damage 3, three points are repaired and amount drops to 4.
            amount -= repaired * amount / consumption;
            inventory.NotifyChanged();
        }
        return amount;
    }

    void LateUpdate() {
        if (!motor) return;
        // The orb is drawn between the tick-start and current positions, blended by the
        // controller's render fraction.
        transform.position = Vector3.Lerp(oldPosition, motor.ToWorld(position), motor.RenderAlpha);
        if (material)
            material.color = Color.Lerp(new Color(0.30f, 1.00f, 0.10f), new Color(1, 1, 0.1f), (Mathf.Sin(Time.time * 10) + 1) / 2);
    }

    void OnDestroy() {
        // Each orb owns the material created in Spawn, so it is freed here.
        if (material) Destroy(material);
    }
}
