/*
 * Runs a camera image effect that fades a darkness fog in and out while the player has a darkness
 * effect. Initialize wires up the player components and leaves the component disabled. Tick runs
 * once per simulation tick: it steps a 0..1 fade factor from the effect's remaining duration and
 * turns the component on or off. OnRenderImage then interpolates that factor between ticks through
 * Blend and passes fog distances, a pulse, the frustum extents and a darkened sky colour to the
 * shader.
 */
using SchoolMinecraft;
using UnityEngine;

// Gradually fades in a screen-space fog toward a darkened sky colour while the
// darkness effect is active. The pulse is client-only and time-based.
[RequireComponent(typeof(Camera))]
public sealed class MinecraftDarknessView : MonoBehaviour
{
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftPlayerEffects effects;
    private Camera view;
    private Material material;
    /// <summary>
    /// factor is the fade at the current tick and previous is the fade at the tick before it, both
    /// in 0..1.
    /// </summary>
    private float factor, previous;
    private bool addedDepthNormals;

    /// <summary>
    /// Interpolates between ticks: with previous 0.5, factor 0.545 and RenderAlpha 0.5, Blend is
    /// about 0.523.
    /// </summary>
    public float Blend { get { return motor == null ? 0 : Mathf.Lerp(previous, factor, motor.RenderAlpha); } }

    public float Pulse
    {
        get
        {
            if (!isActiveAndEnabled || manager == null || !manager.isMinecraftMode ||
                motor == null || !motor.isActive) return 0;
            float alpha = motor.RenderAlpha;
            float ticks = motor.Simulation != null ? motor.Simulation.ticks : 0;
            // The argument advances by π·0.025 per tick, so one full cycle spans 80 ticks; the
            // result is scaled by 0.45·Blend, and negative values are clamped to 0.
            return Mathf.Max(0, MinecraftPhysics.Cos((ticks - alpha) * Mathf.PI * 0.025f) * 0.45f * Blend);
        }
    }

    public void Initialize(Transform player)
    {
        if (player == null) return;
        manager = player.GetComponent<MinecraftIntegrationManager>();
        motor = player.GetComponent<MinecraftPlayerController>();
        effects = player.GetComponent<MinecraftPlayerEffects>();
        view = GetComponent<Camera>();
        // The component starts disabled, and only Tick turns it on once there is a fade to draw.
        enabled = false;
    }

    public void Tick()
    {
        // previous is captured before factor changes so that Blend can interpolate across this
        // tick.
        previous = factor;
        if (effects == null && manager != null) effects = manager.GetComponent<MinecraftPlayerEffects>();
        if (manager == null || !manager.isMinecraftMode || effects == null)
        {
            // Clearing both values cuts the fog off at once rather than fading it out.
            factor = previous = 0;
            enabled = false;
            return;
        }

        MinecraftPlayerEffects.Effect darkness = null;
        foreach (var e in effects.Entries)
        {
            // Accepts both the bare and the namespaced effect id.
            if (e.id == "darkness" || e.id == "minecraft:darkness") { darkness = e; break; }
        }
        if (darkness == null)
        {
            factor = previous = 0;
            enabled = false;
            return;
        }

        // Active when the effect is infinite (-1) or has more than 22 ticks left; at a step of
        // 1/22 per tick, a fade from 0 to 1 takes 22 ticks, so the fade-out starts 22 ticks before
        // the effect ends.
        bool active = darkness.duration == -1 || darkness.duration > 22;
        factor = Mathf.MoveTowards(factor, active ? 1 : 0, 1f / 22f);
        bool needed = factor > 0 || previous > 0;
        if (needed && !enabled)
        {
            // The material is created on the first enable; if the shader resource is missing, the
            // component stays disabled while factor keeps updating.
            if (material == null)
            {
                Shader shader = Resources.Load<Shader>("MinecraftDarkness");
                if (shader != null) material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
            if (material == null) return;
            enabled = true;
        }
        else if (!needed) enabled = false;
    }

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (material == null || manager == null || !manager.isMinecraftMode || motor == null || !motor.isActive)
        { Graphics.Blit(source, destination); return; }

        float amount = Blend, pulse = Pulse;
        // The fog start moves from the far clip plane at Blend 0 to 15 blocks at Blend 1, and the
        // end sits at 75% of the start; with unitsPerBlock 1 and Blend 1, start is 15 and end is
        // 11.25.
        float start = Mathf.Lerp(view.farClipPlane, 15f * motor.unitsPerBlock, amount);
        float end = start * 0.75f;
        Color sky = RenderSettings.fog ? RenderSettings.fogColor : view.backgroundColor;
        // The sky darkens by (1−amount)², so it is at 25% brightness when amount is 0.5.
        sky *= Mathf.Pow(1 - amount, 2);
        sky.a = 1;
        // The half-FOV tangent, widened by the aspect ratio, lets the shader rebuild view rays
        // from screen position.
        float tangent = Mathf.Tan(view.fieldOfView * Mathf.Deg2Rad * 0.5f);

        material.SetVector("_Darkness", new Vector4(pulse, end, start, view.farClipPlane));
        material.SetVector("_ViewFrustum", new Vector4(tangent * view.aspect, tangent, 0, 0));
        material.SetColor("_FogColor", sky);
        Graphics.Blit(source, destination, material);
    }

    private void OnEnable()
    {
        if (view == null || Mathf.Max(factor, previous) <= 0) return;
        // The flag records whether this component added DepthNormals, so OnDisable removes only
        // what it added.
        addedDepthNormals = (view.depthTextureMode & DepthTextureMode.DepthNormals) == 0;
        view.depthTextureMode |= DepthTextureMode.DepthNormals;
    }

    private void OnDisable()
    {
        if (view != null && addedDepthNormals) view.depthTextureMode &= ~DepthTextureMode.DepthNormals;
        addedDepthNormals = false;
    }

    private void OnDestroy() { if (material != null) Destroy(material); }
}
