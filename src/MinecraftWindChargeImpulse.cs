/*
 * Limits fall damage after a wind-charge launch to the drop below the launch height. Begin reuses
 * or adds the component and records the launch height and a 40-tick window. ApplyLanding then caps
 * the landing tick's damage.
 */
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftWindChargeImpulse : MonoBehaviour
{
    bool active;
    double launchY;
    int graceUntil;

    public static void Begin(MinecraftPlayerController motor, bool preserveLowerImpact = false)
    {
        if (motor == null || motor.Simulation == null) return;
        var impulse = motor.GetComponent<MinecraftWindChargeImpulse>();
        if (impulse == null) impulse = motor.gameObject.AddComponent<MinecraftWindChargeImpulse>();
        // For chained launches with preserveLowerImpact, the lower height is kept, so damage
        // counts from it.
        impulse.launchY = preserveLowerImpact && impulse.active ? System.Math.Min(impulse.launchY, motor.Simulation.position.y) : motor.Simulation.position.y;
        impulse.active = true;
        impulse.graceUntil = motor.Simulation.ticks + 40;
    }

    public void ApplyLanding(MinecraftPhysics simulation)
    {
        if (!active || simulation == null || !simulation.onGround || simulation.landingFallDistanceThisTick <= 0f) return;
        double fall = System.Math.Min((double)simulation.landingFallDistanceThisTick, launchY - simulation.position.y);
        // Launch y=10, land y=4, safe distance 3: floor(6-3)=3, and existing damage is never
        // raised.
        simulation.fallDamageThisTick = System.Math.Min(simulation.fallDamageThisTick, System.Math.Max(0f, (float)System.Math.Floor(fall + 1E-6 - simulation.attributes.safeFallDistance)));
        // Protection continues only after a damage-free landing below launch height within the
        // window.
        if (fall <= 0.0 || simulation.ticks >= graceUntil || simulation.fallDamageThisTick > 0f) ResetContext();
    }

    public void ResetContext() => active = false;
}
