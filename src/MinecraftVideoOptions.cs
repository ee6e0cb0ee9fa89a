/*
 * Keeps the video settings in PlayerPrefs under one key prefix, loading them lazily on first
 * access and clamping each numeric value into its range both when loaded and when assigned.
 * Setters write to PlayerPrefs only when the value really changes, then mark the runtime component
 * dirty and raise Changed; the display setters also push resolution and fullscreen mode to the
 * Screen first. A persistent MonoBehaviour, created before the first scene loads, applies frame
 * rate and VSync every frame. It reapplies quality, camera and canvas settings when marked dirty
 * or resized, and hides NPC renderers beyond a size-scaled distance from the camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class MinecraftVideoOptions
{
    private const string Prefix = "Minecraft.Video.";

    /// <summary>
    /// The field initializers are overwritten by Ensure, so the fields are only meaningful once
    /// loaded is true.
    /// </summary>
    private static bool loaded, vSync, fullscreen;
    private static int renderDistance = 12, maxFrameRate, graphics = 1, particles, guiScale, fullscreenMode, antiAliasing, resolutionIndex;
    private static float entityDistance = 1f, brightness = .5f, fovEffects = 1f, damageTilt = 1f;
    private static bool shadows = true, viewBobbing = true;
    /// <summary>
    /// Built once by BuildResolutions; a zero entry stands for "Current Display", and
    /// resolutionIndex indexes this list.
    /// </summary>
    private static readonly List<Vector2Int> resolutions = new();
    private static string[] resolutionNames;

    /// <summary>
    /// Changed fires after every setter that stores a new value; GuiScaleChanged fires as well,
    /// right after it, when the GUI scale changes.
    /// </summary>
    public static event Action Changed; public static event Action GuiScaleChanged;
    /// <summary>
    /// Ensure always returns true, so the getter's ternary only forces loading before the read.
    /// Setters clamp before comparing, so assigning 40 stores 32 and a repeated out-of-range value
    /// raises no second notification.
    /// </summary>
    public static int RenderDistance { get => Ensure() ? renderDistance : 0; set { Ensure(); SetInt(ref renderDistance, Mathf.Clamp(value, 2, 32), nameof(RenderDistance)); } }
    public static float EntityDistance { get => Ensure() ? entityDistance : 0; set { Ensure(); SetFloat(ref entityDistance, Clamp(value, .5f, 5f, 1), nameof(EntityDistance)); } }
    /// <summary>
    /// Zero means unlimited: any non-positive value maps to 0, and positive values clamp to
    /// 10..260, so 5 becomes 10.
    /// </summary>
    public static int MaxFrameRate { get => Ensure() ? maxFrameRate : 0; set { Ensure(); SetInt(ref maxFrameRate, value <= 0 ? 0 : Mathf.Clamp(value, 10, 260), nameof(MaxFrameRate)); } }
    public static bool VSync { get => Ensure() && vSync; set { Ensure(); SetBool(ref vSync, value, nameof(VSync)); } }
    public static int Graphics { get => Ensure() ? graphics : 0; set { Ensure(); SetInt(ref graphics, Mathf.Clamp(value, 0, 1), nameof(Graphics)); } }
    public static bool Shadows { get => Ensure() && shadows; set { Ensure(); SetBool(ref shadows, value, nameof(Shadows)); } }
    public static float Brightness { get => Ensure() ? brightness : 0; set { Ensure(); SetFloat(ref brightness, Clamp(value, 0, 1, .5f), nameof(Brightness)); } }
    public static int Particles { get => Ensure() ? particles : 0; set { Ensure(); SetInt(ref particles, Mathf.Clamp(value, 0, 2), nameof(Particles)); } }
    public static bool ViewBobbing { get => Ensure() && viewBobbing; set { Ensure(); SetBool(ref viewBobbing, value, nameof(ViewBobbing)); } }
    public static float FovEffects { get => Ensure() ? fovEffects : 0; set { Ensure(); SetFloat(ref fovEffects, Clamp(value, 0, 1, 1), nameof(FovEffects)); } }
    public static float DamageTilt { get => Ensure() ? damageTilt : 0; set { Ensure(); SetFloat(ref damageTilt, Clamp(value, 0, 1, 1), nameof(DamageTilt)); } }
    /// <summary>
    /// Snaps down to a supported sample count: 6 gives 4, 3 gives 2, 1 gives 0.
    /// </summary>
    public static int AntiAliasing { get => Ensure() ? antiAliasing : 0; set { Ensure(); SetInt(ref antiAliasing, value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 0, nameof(AntiAliasing)); } }
    /// <summary>
    /// Zero means automatic (see GetGuiScale).
    /// </summary>
    public static int GuiScale { get => Ensure() ? guiScale : 0; set { Ensure(); value = Mathf.Clamp(value, 0, 4); if (guiScale == value) return; guiScale = value; PlayerPrefs.SetInt(Prefix + nameof(GuiScale), value); Notify(); GuiScaleChanged?.Invoke(); } }
    /// <summary>
    /// The display is pushed before Notify, so listeners run after the screen change has been
    /// requested.
    /// </summary>
    public static bool Fullscreen { get => Ensure() && fullscreen; set { Ensure(); if (fullscreen == value) return; fullscreen = value; PlayerPrefs.SetInt(Prefix + nameof(Fullscreen), value ? 1 : 0); ApplyDisplay(); Notify(); } }
    public static int FullscreenMode { get => Ensure() ? fullscreenMode : 0; set { Ensure(); value = Mathf.Clamp(value, 0, 1); if (fullscreenMode == value) return; fullscreenMode = value; PlayerPrefs.SetInt(Prefix + nameof(FullscreenMode), value); ApplyDisplay(); Notify(); } }
    public static bool ActualFullscreen => Screen.fullScreen;
    public static bool IsBrowser => Application.platform == RuntimePlatform.WebGLPlayer;
    public static bool ResolutionSupported => !IsBrowser;
    public static bool VSyncSupported => !IsBrowser;
    public static string DisplayNote => IsBrowser ? "The browser controls display resolution and VSync. Fullscreen needs a click." : (Application.isEditor ? "Resolution and fullscreen apply in a desktop player." : "Display changes apply immediately in the desktop player.");
    /// <summary>
    /// Returns a copy so callers cannot alter the cached names.
    /// </summary>
    public static string[] ResolutionChoices { get { Ensure(); BuildResolutions(); return (string[])resolutionNames.Clone(); } }
    public static string ResolutionLabel { get { Ensure(); BuildResolutions(); return IsBrowser ? "Browser controlled" : resolutionNames[Mathf.Clamp(resolutionIndex, 0, resolutionNames.Length - 1)]; } }
    /// <summary>
    /// Persists the width and height rather than the index, because the list order depends on this
    /// machine's Screen.resolutions; BuildResolutions finds the saved size again on the next run.
    /// </summary>
    public static int ResolutionIndex { get { Ensure(); BuildResolutions(); return resolutionIndex; } set { Ensure(); BuildResolutions(); value = Mathf.Clamp(value, 0, resolutions.Count - 1); if (resolutionIndex == value) return; resolutionIndex = value; PlayerPrefs.SetInt(Prefix + "Width", resolutions[value].x); PlayerPrefs.SetInt(Prefix + "Height", resolutions[value].y); ApplyDisplay(); Notify(); } }

    /// <summary>
    /// Adding Count keeps the dividend non-negative for a step back: with 8 entries, index 0 and
    /// direction -1 give (0 - 1 + 8) % 8 = 7.
    /// </summary>
    public static void CycleResolution(int direction = 1) { BuildResolutions(); ResolutionIndex = (ResolutionIndex + direction + resolutions.Count) % resolutions.Count; }
    /// <summary>
    /// Automatic scale is the largest whole multiple of a 320x240 base that fits, at least 1:
    /// 1920x1080 gives floor(min(6, 4.5)) = 4. An explicit scale is capped by it, so 4 on a
    /// 1280x720 window yields 3.
    /// </summary>
    public static int GetGuiScale(int width, int height) { Ensure(); int automatic = Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(width / 320f, height / 240f))); return guiScale == 0 ? automatic : Mathf.Clamp(guiScale, 1, automatic); }
    /// <summary>
    /// Level 0 spawns everything, level 1 about half and level 2 about a tenth; important particles
    /// always spawn.
    /// </summary>
    public static bool ShouldSpawnParticle(bool important = false) { int level = Particles; return level == 0 || important || UnityEngine.Random.value < (level == 1 ? .5f : .1f); }
    /// <summary>
    /// Scales by the same fractions and rounds up, so 25 at level 2 gives ceil(2.5) = 3 and 7 gives
    /// 1.
    /// </summary>
    public static int ParticleCount(int count, bool important = false) => count <= 0 ? 0 : Mathf.Max(important ? 1 : 0, Mathf.CeilToInt(count * (Particles == 0 ? 1f : Particles == 1 ? .5f : .1f)));

    /// <summary>
    /// NaN or infinity is replaced by the fallback, because clamping alone would let NaN through.
    /// </summary>
    private static float Clamp(float value, float min, float max, float fallback) => float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, min, max);

    /// <summary>
    /// Reads every setting on the first call only. Defaults differ in the browser: render distance
    /// 8, graphics 0 and shadows off.
    /// </summary>
    private static bool Ensure()
    {
        if (loaded) return true; loaded = true;
        renderDistance = Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "RenderDistance", IsBrowser ? 8 : 12), 2, 32);
        entityDistance = Clamp(PlayerPrefs.GetFloat(Prefix + "EntityDistance", 1), .5f, 5, 1);
        // Mirrors the MaxFrameRate setter rule so a hand-edited stored value obeys the same range.
        maxFrameRate = PlayerPrefs.GetInt(Prefix + "MaxFrameRate", 0); if (maxFrameRate < 0) maxFrameRate = 0; else if (maxFrameRate > 0) maxFrameRate = Mathf.Clamp(maxFrameRate, 10, 260);
        graphics = Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "Graphics", IsBrowser ? 0 : 1), 0, 1);
        particles = Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "Particles", 0), 0, 2);
        guiScale = Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "GuiScale", 0), 0, 4);
        brightness = Clamp(PlayerPrefs.GetFloat(Prefix + "Brightness", .5f), 0, 1, .5f);
        fovEffects = Clamp(PlayerPrefs.GetFloat(Prefix + "FovEffects", 1), 0, 1, 1);
        damageTilt = Clamp(PlayerPrefs.GetFloat(Prefix + "DamageTilt", 1), 0, 1, 1);
        vSync = PlayerPrefs.GetInt(Prefix + "VSync", 0) != 0;
        shadows = PlayerPrefs.GetInt(Prefix + "Shadows", IsBrowser ? 0 : 1) != 0;
        viewBobbing = PlayerPrefs.GetInt(Prefix + "ViewBobbing", 1) != 0;
        int aa = PlayerPrefs.GetInt(Prefix + "AntiAliasing", 0);
        antiAliasing = aa >= 8 ? 8 : aa >= 4 ? 4 : aa >= 2 ? 2 : 0;
        // With nothing saved, fullscreen follows the screen's current state.
        fullscreen = PlayerPrefs.GetInt(Prefix + "Fullscreen", Screen.fullScreen ? 1 : 0) != 0;
        fullscreenMode = Mathf.Clamp(PlayerPrefs.GetInt(Prefix + "FullscreenMode", 0), 0, 1);
        return true;
    }

    /// <summary>
    /// Runs once, guarded by resolutionNames. It merges the zero entry, fixed presets and every
    /// screen mode of at least 640x360 without duplicates, then sorts by width and height, so the
    /// zero entry lands at index 0.
    /// </summary>
    private static void BuildResolutions()
    {
        Ensure(); if (resolutionNames != null) return;
        resolutions.Add(Vector2Int.zero);
        foreach (var preset in new[] { new Vector2Int(854, 480), new Vector2Int(1024, 576), new Vector2Int(1280, 720), new Vector2Int(1366, 768), new Vector2Int(1600, 900), new Vector2Int(1920, 1080) }) resolutions.Add(preset);
        foreach (Resolution resolution in Screen.resolutions) { var value = new Vector2Int(resolution.width, resolution.height); if (value.x >= 640 && value.y >= 360 && !resolutions.Contains(value)) resolutions.Add(value); }
        resolutions.Sort((a, b) => a.x == b.x ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
        int width = PlayerPrefs.GetInt(Prefix + "Width", 0), height = PlayerPrefs.GetInt(Prefix + "Height", 0); var saved = new Vector2Int(width, height);
        // A saved size missing from the list is appended after sorting, so it sits at the end out
        // of order.
        if (width >= 640 && height >= 360 && !resolutions.Contains(saved)) resolutions.Add(saved);
        resolutionNames = new string[resolutions.Count]; for (int i = 0; i < resolutions.Count; i++) resolutionNames[i] = resolutions[i] == Vector2Int.zero ? "Current Display" : resolutions[i].x + " x " + resolutions[i].y;
        // IndexOf returns -1 for an unknown size, which falls back to "Current Display"; an
        // unsaved size is (0,0) and also matches index 0.
        resolutionIndex = Mathf.Max(0, resolutions.IndexOf(saved));
    }

    /// <summary>
    /// Each helper skips the write and the notification when nothing changed; floats use
    /// Approximately so slider jitter does not trigger them.
    /// </summary>
    private static void SetInt(ref int field, int value, string key) { if (field == value) return; field = value; PlayerPrefs.SetInt(Prefix + key, value); Notify(); }
    private static void SetFloat(ref float field, float value, string key) { if (Mathf.Approximately(field, value)) return; field = value; PlayerPrefs.SetFloat(Prefix + key, value); Notify(); }
    private static void SetBool(ref bool field, bool value, string key) { if (field == value) return; field = value; PlayerPrefs.SetInt(Prefix + key, value ? 1 : 0); Notify(); }
    /// <summary>
    /// MarkDirty makes the runtime reapply everything on its next LateUpdate.
    /// </summary>
    private static void Notify() { MinecraftVideoRuntime.MarkDirty(); Changed?.Invoke(); }
    public static void Apply() { Ensure(); MinecraftVideoRuntime.MarkDirty(); ApplyDisplay(); }
    public static void Save() { PlayerPrefs.Save(); }
    /// <summary>
    /// Goes through the public setters, so each changed value is persisted and Changed may fire
    /// once per setting. ResolutionIndex 0 selects "Current Display", and the display setters may
    /// each call ApplyDisplay; Save then flushes to disk.
    /// </summary>
    public static void Reset()
    {
        RenderDistance = IsBrowser ? 8 : 12; EntityDistance = 1; MaxFrameRate = 0; VSync = false; Graphics = IsBrowser ? 0 : 1; Shadows = !IsBrowser;
        Brightness = .5f; Particles = 0; GuiScale = 0; ViewBobbing = true; FovEffects = 1; DamageTilt = 1; AntiAliasing = 0; FullscreenMode = 0; ResolutionIndex = 0; Fullscreen = false;
        Save();
    }
    /// <summary>
    /// Does nothing in the editor or when not playing. The browser only toggles fullscreen. The
    /// zero entry resolves to the monitor resolution when fullscreen and to the current window size
    /// otherwise; mode 1 is exclusive, 0 a fullscreen window, and sizes are floored at 640x360.
    /// </summary>
    private static void ApplyDisplay()
    {
        if (!Application.isPlaying || Application.isEditor) return;
        if (IsBrowser) { Screen.fullScreen = fullscreen; return; }
        BuildResolutions(); Vector2Int size = resolutions[resolutionIndex]; if (size == Vector2Int.zero) size = fullscreen ? new Vector2Int(Screen.currentResolution.width, Screen.currentResolution.height) : new Vector2Int(Screen.width, Screen.height);
        FullScreenMode mode = !fullscreen ? FullScreenMode.Windowed : fullscreenMode == 1 ? FullScreenMode.ExclusiveFullScreen : FullScreenMode.FullScreenWindow;
        Screen.SetResolution(Mathf.Max(640, size.x), Mathf.Max(360, size.y), mode);
    }
    /// <summary>
    /// Runs before the first scene loads, so settings, the runtime host and the display are in
    /// place before any scene script reads them.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] private static void Bootstrap() { Ensure(); MinecraftVideoRuntime.EnsureInstance(); Apply(); }
}

/// <summary>
/// The high execution order runs LateUpdate after components with lower order, so its quality and
/// visibility changes come last.
/// </summary>
[DefaultExecutionOrder(1000), DisallowMultipleComponent]
public sealed class MinecraftVideoRuntime : MonoBehaviour
{
    /// <summary>
    /// dirty starts true so the first LateUpdate applies everything; nextSceneScan and nextCull are
    /// unscaled times for the 2 s rescan and the 0.2 s culling pass.
    /// </summary>
    static MinecraftVideoRuntime instance; bool dirty = true; float nextSceneScan, nextCull; int lastWidth, lastHeight;
    /// <summary>
    /// The list gives iteration order, the dictionary lookup by NPC, and currentActors is a scratch
    /// set for each refresh.
    /// </summary>
    readonly List<ActorView> actors = new(); readonly Dictionary<MinecraftNpcHealth, ActorView> actorViews = new(); readonly HashSet<MinecraftNpcHealth> currentActors = new();
    /// <summary>
    /// The host persists across scene loads; a second host is not made while instance is alive.
    /// </summary>
    public static void EnsureInstance() { if (!Application.isPlaying || instance) return; var host = new GameObject("Minecraft video options"); instance = host.AddComponent<MinecraftVideoRuntime>(); DontDestroyOnLoad(host); }
    /// <summary>
    /// Creates the instance if needed so a flag set before Bootstrap still lands on a live
    /// component.
    /// </summary>
    public static void MarkDirty() { if (!Application.isPlaying) return; EnsureInstance(); instance.dirty = true; }

    void Awake()
    {
        // A duplicate removes its whole GameObject and leaves the existing instance in charge.
        if (instance && instance != this) { Destroy(gameObject); return; }
        instance = this; SceneManager.sceneLoaded += SceneLoaded;
    }
    /// <summary>
    /// A new scene forces a full reapply and an immediate rescan on the next frame.
    /// </summary>
    void SceneLoaded(Scene _, LoadSceneMode __) { dirty = true; nextSceneScan = 0; }

    void LateUpdate()
    {
        if (instance != this) return;
        // The toggle key is ignored while a key binding is being captured.
        if (!MinecraftMainMenu.IsCapturingBinding && MinecraftOptions.GetKeyDown("fullscreen")) MinecraftVideoOptions.Fullscreen = !MinecraftVideoOptions.Fullscreen;
        // A targetFrameRate of -1 leaves the frame rate to the platform default; VSync is forced
        // off where unsupported.
        int wanted = MinecraftVideoOptions.MaxFrameRate == 0 ? -1 : MinecraftVideoOptions.MaxFrameRate;
        int vSync = MinecraftVideoOptions.VSync && MinecraftVideoOptions.VSyncSupported ? 1 : 0;
        // Values are compared before assigning so the engine settings are not rewritten every
        // frame.
        if (Application.targetFrameRate != wanted) Application.targetFrameRate = wanted;
        if (QualitySettings.vSyncCount != vSync) QualitySettings.vSyncCount = vSync;
        // A resize marks dirty because the GUI scale depends on the screen size.
        if (Screen.width != lastWidth || Screen.height != lastHeight) { lastWidth = Screen.width; lastHeight = Screen.height; dirty = true; }
        // Every 2 seconds the actor list is refreshed even when nothing changed; quality and scene
        // settings are reapplied only when dirty. nextCull is reset so culling runs over the new
        // list in the same frame.
        if (dirty || Time.unscaledTime >= nextSceneScan)
        {
            bool graphicsChanged = dirty; dirty = false; nextSceneScan = Time.unscaledTime + 2;
            if (graphicsChanged)
            {
                QualitySettings.antiAliasing = MinecraftVideoOptions.AntiAliasing;
                QualitySettings.pixelLightCount = MinecraftVideoOptions.Graphics == 0 ? 0 : 4;
                QualitySettings.softParticles = MinecraftVideoOptions.Graphics != 0;
                QualitySettings.shadows = !MinecraftVideoOptions.Shadows ? ShadowQuality.Disable : MinecraftVideoOptions.Graphics == 0 ? ShadowQuality.HardOnly : ShadowQuality.All;
                // Render distance in chunks times 16 times 2.5, capped at 160: 2 chunks give 80,
                // and 4 or more give 160.
                QualitySettings.shadowDistance = Mathf.Min(160, MinecraftVideoOptions.RenderDistance * 16 * 2.5f);
            }
            if (graphicsChanged) ApplyScene();
            RefreshActors(); nextCull = 0;
        }
        // Uses unscaled time so culling keeps running while the game's time scale is zero.
        if (Time.unscaledTime < nextCull) return; nextCull = Time.unscaledTime + .2f;
        // Outside Minecraft mode the camera is null, hidden stays false and every actor is shown
        // again.
        var integration = MinecraftIntegrationManager.Instance; var minecraftCamera = integration && integration.isMinecraftMode ? integration.minecraftCamera : null;
        foreach (var actor in actors)
        {
            bool hidden = false;
            if (minecraftCamera && actor.actor)
            {
                // Size is the mean of the bounds' dimensions; range is max(0.25, size) × 64 ×
                // EntityDistance. Bounds 0.6x1.8x0.6 give size 1 and range 64, or 32 at entity
                // distance 0.5. Squared distances avoid a square root.
                var bounds = actor.actor.HitBounds; float size = (bounds.size.x + bounds.size.y + bounds.size.z) / 3;
                if (float.IsNaN(size) || float.IsInfinity(size)) size = 2.5f;
                float range = Mathf.Max(.25f, size) * 64 * MinecraftVideoOptions.EntityDistance; hidden = (bounds.center - minecraftCamera.transform.position).sqrMagnitude > range * range;
            }
            // forceRenderingOff hides a renderer without disabling its component.
            foreach (var renderer in actor.renderers) if (renderer) renderer.forceRenderingOff = hidden;
        }
    }

    void ApplyScene()
    {
        // Includes inactive cameras. The far clip plane is render distance × 40, so 12 chunks give
        // 480, and it stays at least 1 beyond the near plane.
        foreach (var camera in FindObjectsOfType<MinecraftCamera>(true)) if (camera.GetComponent<Camera>() is Camera c && c)
        {
            c.farClipPlane = Mathf.Max(c.nearClipPlane + 1, MinecraftVideoOptions.RenderDistance * 16 * 2.5f); c.allowMSAA = MinecraftVideoOptions.AntiAliasing > 0; camera.viewBobbing = MinecraftVideoOptions.ViewBobbing;
            // The brightness view is added on demand and left disabled at the neutral value 0.5.
            var brightness = camera.GetComponent<MinecraftBrightnessView>(); if (!brightness) brightness = camera.gameObject.AddComponent<MinecraftBrightnessView>(); brightness.enabled = !Mathf.Approximately(MinecraftVideoOptions.Brightness, .5f);
        }
        foreach (var player in FindObjectsOfType<MinecraftPlayerStats>(true)) if (player.minecraftCanvas)
        {
            var scaler = player.minecraftCanvas.GetComponent<CanvasScaler>(); if (!scaler) scaler = player.minecraftCanvas.gameObject.AddComponent<CanvasScaler>();
            // The GUI scale is divided by 4, so scale 4 gives a factor of 1.0 and scale 2 gives
            // 0.5.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize; scaler.scaleFactor = MinecraftVideoOptions.GetGuiScale(Screen.width, Screen.height) / 4f;
        }
    }

    /// <summary>
    /// Syncs the views with MinecraftNpcHealth.All. Old renderers are unhidden before the list is
    /// refilled, so a renderer dropped from an actor is not left hidden. Views whose NPC is
    /// destroyed or no longer listed are unhidden and removed, iterating backward so RemoveAt keeps
    /// the indices valid.
    /// </summary>
    void RefreshActors()
    {
        currentActors.Clear(); var source = MinecraftNpcHealth.All;
        for (int i = 0; i < source.Count; i++) { var actor = source[i]; if (!actor) continue; currentActors.Add(actor); if (!actorViews.TryGetValue(actor, out var view)) { view = new ActorView { actor = actor }; actorViews.Add(actor, view); actors.Add(view); }
            foreach (var renderer in view.renderers) if (renderer) renderer.forceRenderingOff = false; actor.GetComponentsInChildren(true, view.renderers); }
        for (int i = actors.Count - 1; i >= 0; i--) { var view = actors[i]; if (view.actor && currentActors.Contains(view.actor)) continue; foreach (var renderer in view.renderers) if (renderer) renderer.forceRenderingOff = false; actorViews.Remove(view.actor); actors.RemoveAt(i); }
    }
    /// <summary>
    /// Flushes PlayerPrefs on quit so settings survive the session.
    /// </summary>
    void OnApplicationQuit() { MinecraftVideoOptions.Save(); }
    /// <summary>
    /// Unsubscribes and unhides every tracked renderer so no actor stays hidden once the runtime is
    /// gone.
    /// </summary>
    void OnDestroy()
    {
        SceneManager.sceneLoaded -= SceneLoaded;
        foreach (var actor in actors) foreach (var renderer in actor.renderers) if (renderer) renderer.forceRenderingOff = false;
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Pairs an NPC with its renderer list, which is reused between refreshes.
    /// </summary>
    sealed class ActorView { public MinecraftNpcHealth actor; public readonly List<Renderer> renderers = new(); }
}
