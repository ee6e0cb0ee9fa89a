/*
 * Keeps the player's control settings (mouse inversion, sneak and sprint toggle modes, wheel
 * sensitivity) in static fields loaded lazily from PlayerPrefs, and turns raw input into sneak,
 * sprint and scroll values. Every accessor calls Ensure first, so stored values are read once on
 * first use. Setters write to PlayerPrefs immediately, but the data is only flushed to disk by
 * Save. Latch and scroll state is transient and cleared by ResetInput.
 */
using UnityEngine;
public static class MinecraftControlOptions {
    /// <summary>
    /// The latches hold the on/off state of toggled sneak and sprint, inputFrame stops a second
    /// call in the same frame from flipping them again, and wheelRemainder keeps the fractional
    /// scroll left between calls.
    /// </summary>
    const string Prefix = "Minecraft.Controls."; static bool loaded, invertMouse, toggleSneak, toggleSprint, sneakLatched,
        sprintLatched; static float wheelSensitivity = 1f, wheelRemainder; static int inputFrame = -1;
    public static bool InvertMouse { get { Ensure(); return invertMouse; } set { Ensure(); invertMouse = value;
        PlayerPrefs.SetInt(Prefix+"InvertMouse", value?1:0); } }
    public static bool ToggleSneak { get { Ensure(); return toggleSneak; } set { Ensure(); toggleSneak = value;
        // Changing the mode clears the latch, so toggle mode always starts with sneak off.
        sneakLatched = false; PlayerPrefs.SetInt(Prefix+"ToggleSneak", value?1:0); } }
    public static bool ToggleSprint { get { Ensure(); return toggleSprint; } set { Ensure(); toggleSprint = value;
        sprintLatched = false; PlayerPrefs.SetInt(Prefix+"ToggleSprint", value?1:0); } }
    public static float WheelSensitivity { get { Ensure(); return wheelSensitivity; } set { Ensure();
        // Non-finite values are ignored without being stored, and the remainder is cleared so a
        // fraction gathered at the old scale is not replayed at the new one.
        if (float.IsNaN(value) || float.IsInfinity(value)) return; wheelSensitivity = Mathf.Clamp(value, 0.1f, 2f);
        wheelRemainder = 0f;
        PlayerPrefs.SetFloat(Prefix+"WheelSensitivity", wheelSensitivity); } }
    /// <summary>
    /// Stored values get the same finite check and 0.1–2 clamp as the setter, so a bad PlayerPrefs
    /// entry cannot escape that range.
    /// </summary>
    static void Ensure() { if (loaded) return; loaded = true;
        invertMouse = PlayerPrefs.GetInt(Prefix+"InvertMouse", 0) != 0;
        toggleSneak = PlayerPrefs.GetInt(Prefix+"ToggleSneak", 0) != 0;
        toggleSprint = PlayerPrefs.GetInt(Prefix+"ToggleSprint", 0) != 0;
        wheelSensitivity = PlayerPrefs.GetFloat(Prefix+"WheelSensitivity", 1f);
        if (float.IsNaN(wheelSensitivity) || float.IsInfinity(wheelSensitivity)) wheelSensitivity = 1f;
        wheelSensitivity = Mathf.Clamp(wheelSensitivity, 0.1f, 2f); }
    public static void Movement(bool blocked, out bool sneak, out bool sprint) { Ensure();
        if (blocked) { sneak = sprint = false; return; }
        // Movement may run several times a frame; only the first call reads GetKeyDown, so one
        // press flips the latch exactly once.
        if (inputFrame != Time.frameCount) { inputFrame = Time.frameCount;
            if (toggleSneak && MinecraftOptions.GetKeyDown("sneak")) sneakLatched = !sneakLatched;
            if (toggleSprint && MinecraftOptions.GetKeyDown("sprint")) sprintLatched = !sprintLatched; }
        sneak = toggleSneak ? sneakLatched : MinecraftOptions.GetKey("sneak");
        sprint = toggleSprint ? sprintLatched : MinecraftOptions.GetKey("sprint"); }
    public static int ScrollSteps(float unityWheel) { if (unityWheel == 0f) return 0; Ensure();
        // Example at sensitivity 0.5: wheel 0.1 adds 0.5, floor(0.5001) gives 0 and keeps 0.5; the
        // next 0.1 reaches 1.0 and yields 1 step. The 1e-4 nudge lets float error such as 0.99999
        // still count as a whole step.
        wheelRemainder += unityWheel * 10f * wheelSensitivity; int whole = wheelRemainder > 0f
            ? Mathf.FloorToInt(wheelRemainder + 1e-4f) : Mathf.CeilToInt(wheelRemainder - 1e-4f);
        wheelRemainder -= whole; return whole; }
    public static void ResetInput() { sneakLatched = sprintLatched = false; inputFrame = -1; wheelRemainder = 0f; }
    public static void Save() { PlayerPrefs.Save(); }
    public static void Reset() { ToggleSprint = ToggleSneak = InvertMouse = false; WheelSensitivity = 1f; ResetInput(); Save(); }
    /// <summary>
    /// Runs at subsystem registration so settings are reloaded and input state cleared at each
    /// start, even where static fields keep values between runs.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Boot() { loaded = false; ResetInput(); }
}
