/*
 * Spawns a temporary object that fires bursts of six explosion particles around a point: one burst
 * at once, then one per world tick until eight bursts are done, and then it destroys itself. Spawn
 * sets the manager and the first due tick. Update catches up on ticks while the world is not
 * paused. Leaving Minecraft mode removes the emitter early.
 */
using UnityEngine;

public sealed class MinecraftDragonDeathEmitter : MonoBehaviour
{
    private MinecraftIntegrationManager manager;
    private long nextTick;
    private int age;

    public static void Spawn(MinecraftIntegrationManager owner, Vector3 position)
    {
        if (owner == null || owner.minecraftController == null) return;
        GameObject go = new GameObject("Dragon death explosion emitter");
        go.transform.position = position;
        MinecraftDragonDeathEmitter emitter = go.AddComponent<MinecraftDragonDeathEmitter>();
        emitter.manager = owner;
        // The first burst is emitted right below, so the next one is due on the following tick.
        emitter.nextTick = owner.minecraftController.WorldTickCount + 1;
        emitter.Emit();
    }

    private void Emit()
    {
        float u = manager.minecraftController.unitsPerBlock;
        for (int index = 0; index < 6; index++)
        {
            // Each axis is a difference of two uniform values, so it lies in -1..1 and clusters
            // near zero, then is scaled to at most four blocks.
            Vector3 offset = new Vector3(Random.value - Random.value, Random.value - Random.value, Random.value - Random.value) * 4f * u;
            // Velocity grows with the burst count: burst 0 is still, and burst 7 drifts 7/8 of a
            // block along +x.
            MinecraftVisualEffects.SourceParticle("explosion", transform.position + offset, Vector3.right * (age / 8f) * u);
        }
        age++;
    }

    private void Update()
    {
        if (manager == null || !manager.isMinecraftMode)
        {
            Destroy(gameObject);
            return;
        }
        if (manager.WorldPaused || manager.minecraftController == null) return;
        long currentTick = manager.minecraftController.WorldTickCount;
        // If one frame spans several ticks, the loop emits every missed burst, but never more than
        // eight in total.
        while (age < 8 && currentTick >= nextTick)
        {
            Emit();
            nextTick++;
        }
        if (age >= 8) Destroy(gameObject);
    }
}
