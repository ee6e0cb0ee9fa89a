// Component that keeps each mode's own state while the other runs: the school's notebook count and player position, the block mode's notebook count, player simulation and mob motion.
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftUniverseState : MonoBehaviour
{
    /// <summary>
    /// True once the block universe has been set up by its first entry; later entries restore it
    /// instead of starting it afresh.
    /// </summary>
    public bool Initialized { get; private set; }
    private int schoolNotebooks, minecraftNotebooks;
    private Vector3 schoolPosition;
    private MinecraftPhysics minecraftSimulation;

    /// <summary>
    /// Keeps the school's progress and position; called on entering, before the block mode moves
    /// the player.
    /// </summary>
    public void CaptureSchool(GameControllerScript gc)
    {
        schoolPosition = transform.position;
        if (gc != null) schoolNotebooks = gc.notebooks;
    }

    /// <summary>
    /// Puts the school's progress and position back; called on leaving, after the block mode's
    /// subsystems have exited.
    /// </summary>
    public void RestoreSchool(GameControllerScript gc)
    {
        transform.position = schoolPosition;
        if (gc != null) gc.notebooks = schoolNotebooks;
    }

    /// <summary>
    /// Keeps the block universe's progress, simulation and mob motion; called on leaving, before
    /// its subsystems exit and drop them.
    /// </summary>
    public void CaptureMinecraft(MinecraftPlayerController controller, GameControllerScript gc)
    {
        if (gc != null) minecraftNotebooks = gc.notebooks;
        minecraftSimulation = controller.Simulation;
        foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All) if (npc != null) npc.CaptureUniverseMotion();
    }

    /// <summary>
    /// Hands the block universe back its own progress, simulation and mob motion once its
    /// subsystems have entered. The first entry keeps the school's count and only marks the
    /// universe set up.
    /// </summary>
    public void RestoreMinecraft(MinecraftPlayerController controller, GameControllerScript gc)
    {
        if (Initialized)
        {
            if (gc != null) gc.notebooks = minecraftNotebooks;
            controller.RestoreUniverseSimulation(minecraftSimulation);
            foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All) if (npc != null) npc.RestoreUniverseMotion();
        }
        Initialized = true;
    }
}
