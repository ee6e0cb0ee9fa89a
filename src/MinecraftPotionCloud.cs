/*
 * Keeps a lingering potion cloud in step with the owner player's simulation tick counter, running
 * one Tick per elapsed simulation tick. After a 10-tick wait the cloud shrinks every tick. Every
 * fifth tick it applies a cloned potion to NPCs and to the owner player who stand inside its
 * cylinder. Each hit adds a 20-tick cooldown for that target and takes 0.5 off the radius, and the
 * cloud destroys itself when it times out or the radius drops below 0.5.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MinecraftPotionCloud : MonoBehaviour
{
    MinecraftCombat owner;
    MinecraftItemStack payload;
    float radius = 3f;
    int ticks;
    int lastSimTick;
    int playerLastHit = -100;
    bool playerOwned;
    /// <summary>
    /// Stores the cloud's own tick of each NPC's last hit, which sets the 20-tick cooldown per NPC.
    /// </summary>
    readonly Dictionary<MinecraftNpcHealth, int> victims = new Dictionary<MinecraftNpcHealth, int>();
    Color color;

    public static void Create(MinecraftCombat owner, MinecraftItemStack payload, Vector3 position, bool playerOwned = true)
    {
        GameObject go = new GameObject("Minecraft lingering potion");
        go.transform.position = position;
        MinecraftPotionCloud cloud = go.AddComponent<MinecraftPotionCloud>();
        cloud.owner = owner;
        cloud.payload = payload.Clone();
        cloud.playerOwned = playerOwned;
        // Starting from the owner's current tick means the first Update catches up nothing that
        // happened before the cloud existed.
        cloud.lastSimTick = owner.GetComponent<MinecraftPlayerController>().Simulation.ticks;
        cloud.color = MinecraftItemTintTextures.ColorOf(MinecraftItemTintTextures.PotionColor(payload, 0x385DC6));
        MinecraftCommandEntity.Register(go, "minecraft:area_effect_cloud", "Area Effect Cloud", .5f, () => go.transform.position, p => go.transform.position = p, () => Destroy(go));
    }

    void Update()
    {
        if (owner == null || MinecraftIntegrationManager.Instance == null ||
            !MinecraftIntegrationManager.Instance.isMinecraftMode)
        {
            Destroy(gameObject);
            return;
        }
        if (MinecraftIntegrationManager.Instance.WorldPaused) return;
        int simTick = owner.GetComponent<MinecraftPlayerController>().Simulation.ticks;
        // If the simulation counter goes backwards, the cloud re-syncs to it instead of waiting
        // for it to catch up.
        if (simTick < lastSimTick) lastSimTick = simTick;
        while (lastSimTick < simTick)
        {
            lastSimTick++;
            if (!Tick()) return;
        }
    }

    bool Tick()
    {
        ticks++;
        bool waiting = ticks < 10;
        MinecraftThrowableParticles.Cloud(transform.position, radius, waiting, color);
        if (waiting) return true;
        radius -= .005f;
        // With no hits, decay alone takes a radius of 3 below 0.5 at about tick 510.
        if (ticks >= 610 || radius < .5f)
        {
            Destroy(gameObject);
            return false;
        }
        if (ticks % 5 != 0) return true;

        float unit = owner.GetComponent<MinecraftPlayerController>().unitsPerBlock;
        // The loop runs over a copy, so All may change while potions are applied.
        foreach (MinecraftNpcHealth health in MinecraftNpcHealth.All.ToArray())
        {
            if (health == null || !health.IsAvailable) continue;
            if (victims.TryGetValue(health, out int last) && ticks - last < 20) continue;
            Vector3 horizontal = (health.FeetPosition - transform.position) / unit;
            Bounds bounds = health.HitBounds;
            // A target is inside when its hit bounds overlap the half block above the cloud and
            // its feet lie within the horizontal radius, measured in blocks.
            if (bounds.max.y < transform.position.y || bounds.min.y > transform.position.y + .5f * unit ||
                horizontal.x * horizontal.x + horizontal.z * horizontal.z > radius * radius) continue;
            bool harmed = false;
            // An undead target is skipped only if every effect ends in "poison" or "regeneration".
            // Any other effect counts as a hit.
            foreach (MinecraftItemUse.PotionEffect effect in MinecraftProjectile.PotionEffects(payload))
                if (!health.undead || (!effect.id.EndsWith("poison") && !effect.id.EndsWith("regeneration")))
                    harmed = true;
            if (!harmed) continue;
            victims[health] = ticks;
            MinecraftProjectile.ApplyPotion(health, payload, 1f, false, playerOwned ? owner.transform.position : (Vector3?)null, .5f, playerOwned);
            radius -= .5f;
            if (radius < .5f)
            {
                Destroy(gameObject);
                return false;
            }
        }

        Vector3 player = (owner.transform.position - transform.position) / unit;
        MinecraftPlayerController controller = owner.GetComponent<MinecraftPlayerController>();
        // The player check works in blocks, like the NPC check: the feet must be no higher than
        // 0.5 above the cloud, and the top of the body, feet plus height, must not be below it.
        if (!MinecraftIntegrationManager.Instance.isSpectator && !owner.GetComponent<MinecraftPlayerStats>().IsDead &&
            ticks - playerLastHit >= 20 && player.y <= .5f && player.y + controller.Simulation.Height >= 0d &&
            player.x * player.x + player.z * player.z <= radius * radius)
        {
            MinecraftProjectile.ApplyPotionPlayer(owner, payload, 1f, .5f, true, false);
            playerLastHit = ticks;
            radius -= .5f;
        }
        if (radius < .5f)
        {
            Destroy(gameObject);
            return false;
        }
        return true;
    }
}
