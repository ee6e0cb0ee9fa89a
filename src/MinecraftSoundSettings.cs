/*
 * Keeps eleven per-category volume levels and a mute-on-lost-focus flag in PlayerPrefs and applies
 * them to live AudioSources, each through an attached MinecraftSoundSource route. The Master level
 * goes to AudioListener.volume, which is zeroed when muting on lost focus is on and the app is
 * unfocused; every other level multiplies a source's authored volume. Before the first scene
 * loads, a persistent runtime object is created to forward focus, pause and quit. Each loaded
 * scene is then scanned, and AudioSources without a route are classified by parent components,
 * object names and clip prefixes. ForEvent maps string event ids to categories and caches the
 * answers.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;

/// <summary>
/// Single route for all original MCOQ sound, ambience, music, UI, and voice
/// authority.  The audio files remain in their existing AudioSources; live
/// volume changes write only authored-volume times these gains.
/// </summary>
public static class MinecraftSoundOptions
{
    /// <summary>
    /// levels is indexed by (int)Category and sized 11, so a new member needs a larger array; saved
    /// keys are Prefix plus the member name, so renaming a member loses its stored level.
    /// </summary>
    public enum Category { Master, Music, Records, Weather, Blocks, Hostile, Friendly, Players, Ambient, Voice, UI }
    const string Prefix = "Baldcraft.Sound.";
    static readonly float[] levels = new float[11];
    /// <summary>
    /// Live routes; SetVolume walks them to reapply only those in the changed category.
    /// </summary>
    static readonly HashSet<MinecraftSoundSource> sources = new HashSet<MinecraftSoundSource>();
    /// <summary>
    /// Keyed by the id with any "minecraft:" prefix already stripped, so both spellings share one
    /// entry.
    /// </summary>
    static readonly Dictionary<string, Category> eventCategories = new Dictionary<string, Category>(StringComparer.Ordinal);
    static bool loaded, muteOnLostFocus, focused = true;
    public static event Action Changed;
    public static float GetVolume(Category category) { Ensure(); return levels[(int)category]; }
    public static void SetVolume(Category category, float volume) {
        Ensure();
        // A NaN or infinite request is ignored and the previous level stays.
        if (float.IsNaN(volume) || float.IsInfinity(volume)) return;
        volume = Mathf.Clamp01(volume);
        // Skipping near-equal values avoids a PlayerPrefs write and a Changed event for no real
        // change.
        if (Mathf.Approximately(levels[(int)category], volume)) return;
        levels[(int)category] = volume;
        PlayerPrefs.SetFloat(Prefix + category, volume);
        // Outside play mode only the stored level and the event change; in play mode the listener
        // and every route in this category pick up the new gain at once.
        if (Application.isPlaying) { ApplyMaster(); foreach (var source in sources) if (source != null && source.Category == category) source.Apply(); }
        Changed?.Invoke();
    }
    public static bool MuteOnLostFocus {
        get { Ensure(); return muteOnLostFocus; }
        set {
            Ensure(); if (value == muteOnLostFocus) return; muteOnLostFocus = value;
            PlayerPrefs.SetInt(Prefix + "MuteOnLostFocus", value ? 1 : 0);
            if (Application.isPlaying) ApplyMaster();
            Changed?.Invoke();
        }
    }
    public static void Save() { PlayerPrefs.Save(); }
    public static void Reset() {
        // Going through SetVolume saves and raises Changed only for levels that were not already
        // 1.
        foreach (Category c in Enum.GetValues(typeof(Category))) SetVolume(c, 1f);
        MuteOnLostFocus = false; Save();
    }
    static void Ensure() {
        // Missing keys read as 1, NaN or infinite saved values become 1, and others are clamped,
        // so a stored 1.4 loads as 1.
        if (loaded) return; loaded = true;
        foreach (Category c in Enum.GetValues(typeof(Category))) { float v = PlayerPrefs.GetFloat(Prefix + c, 1f); levels[(int)c] = float.IsNaN(v) || float.IsInfinity(v) ? 1f : Mathf.Clamp01(v); }
        muteOnLostFocus = PlayerPrefs.GetInt(Prefix + "MuteOnLostFocus", 0) != 0;
    }
    /// <summary>
    /// Master returns 1 because it is applied once at the listener; with master 0.5 and music 0.8,
    /// a source authored at 1 gets 0.8 and is heard at 0.4.
    /// </summary>
    internal static float Gain(Category c) { return c == Category.Master ? 1f : GetVolume(c); }
    internal static void Register(MinecraftSoundSource s) { if (s != null) sources.Add(s); }
    /// <summary>
    /// ReferenceEquals lets a destroyed component, which compares equal to null in Unity, still be
    /// removed from the set.
    /// </summary>
    internal static void Unregister(MinecraftSoundSource s) { if (!ReferenceEquals(s, null)) sources.Remove(s); }
    internal static void Focus(bool value) { focused = value; ApplyMaster(); }
    /// <summary>
    /// With master 0.7 the listener gets 0.7, or 0 while unfocused when muting on lost focus is on.
    /// </summary>
    static void ApplyMaster() { if (Application.isPlaying) AudioListener.volume = GetVolume(Category.Master) * (MuteOnLostFocus && !focused ? 0f : 1f); }
    /// <summary>Attach the route and preserve the existing asset's volume as its authored value.</summary>
    public static void SetSource(AudioSource source, Category category, float authoredVolume = 1f) {
        if (source == null) return;
        authoredVolume = float.IsNaN(authoredVolume) || float.IsInfinity(authoredVolume) ? 1f : Mathf.Clamp01(authoredVolume);
        // In edit mode only the clamped volume is written and no route component is added.
        if (!Application.isPlaying) { source.volume = authoredVolume; return; }
        EnsureRuntime();
        MinecraftSoundSource route = null;
        // A GameObject can hold several AudioSources, so the route matching this Target is reused
        // rather than stacking another.
        foreach (var existing in source.GetComponents<MinecraftSoundSource>()) if (existing.Target == source) { route = existing; break; }
        if (route == null) route = source.gameObject.AddComponent<MinecraftSoundSource>();
        route.Bind(source, category, authoredVolume);
    }
    /// <summary>
    /// Inactive children are included; sources with a route keep their category, and the rest use
    /// their current volume as the authored value.
    /// </summary>
    public static void RegisterHierarchy(Transform root) {
        if (root == null || !Application.isPlaying) return;
        foreach (var source in root.GetComponentsInChildren<AudioSource>(true)) {
            MinecraftSoundSource route = null;
            foreach (var existing in source.GetComponents<MinecraftSoundSource>()) if (existing.Target == source) { route = existing; break; }
            if (route != null) { Register(route); route.Apply(); }
            else SetSource(source, ClassifySource(source), source.volume);
        }
    }
    /// <summary>
    /// The first match wins, so a source named "MusicBox" under a DoorScript is Music, since the
    /// name check comes before the door check; anything unmatched falls back to Ambient.
    /// </summary>
    static Category ClassifySource(AudioSource source) {
        string owner = source.name.ToLowerInvariant();
        string clip = source.clip != null ? source.clip.name.ToLowerInvariant() : "";
        if (owner.Contains("music") || clip.StartsWith("mus_", StringComparison.Ordinal)) return Category.Music;
        if (source.GetComponentInParent<AmbienceScript>() != null || owner.Contains("ambien")) return Category.Ambient;
        if (source.GetComponentInParent<DoorScript>() != null || source.GetComponentInParent<SwingingDoorScript>() != null || source.GetComponentInParent<AlarmClockScript>() != null) return Category.Blocks;
        if (source.GetComponentInParent<TapePlayerScript>() != null) return Category.Records;
        // Starts at the source's own transform and compares each ancestor's name exactly and
        // case-sensitively.
        for (Transform p = source.transform; p != null; p = p.parent) {
            if (p.name == "NPC") return Category.Voice;
        }
        if (source.GetComponentInParent<GameControllerScript>() != null ||
            source.GetComponentInParent<AudioQueueScript>() != null ||
            source.GetComponentInParent<MathGameScript>() != null) return Category.Voice;
        if (clip.StartsWith("bal_", StringComparison.Ordinal) ||
            clip.StartsWith("pri_", StringComparison.Ordinal) ||
            clip.StartsWith("pt_", StringComparison.Ordinal)) return Category.Voice;
        var npc = source.GetComponentInParent<MinecraftNpcHealth>();
        // School NPCs count as Voice; other NPCs go to Hostile or Friendly by their
        // naturallyHostile flag.
        if (npc != null) return !npc.IsSchoolNpc ? (!npc.naturallyHostile ? Category.Friendly : Category.Hostile) : Category.Voice;
        if (source.GetComponentInParent<PlayerScript>() != null) return Category.Players;
        return Category.Ambient;
    }
    public static Category ForEvent(string id) {
        // Null or empty ids return Ambient without touching the cache.
        if (string.IsNullOrEmpty(id)) return Category.Ambient;
        if (id.StartsWith("minecraft:", StringComparison.Ordinal)) id = id.Substring(10);
        Category cached;
        if (eventCategories.TryGetValue(id, out cached)) return cached;
        // Players is the fallback for any id that matches no prefix or whose entity has no
        // definition.
        Category type = Category.Players;
        if (id.StartsWith("music.", StringComparison.Ordinal)) type = Category.Music;
        else if (id.StartsWith("music_disc.", StringComparison.Ordinal) ||
            id.StartsWith("block.note_block.", StringComparison.Ordinal) ||
            id.StartsWith("item.goat_horn.", StringComparison.Ordinal)) type = Category.Records;
        else if (id.StartsWith("weather.", StringComparison.Ordinal) ||
            id.StartsWith("entity.lightning_bolt.", StringComparison.Ordinal)) type = Category.Weather;
        else if (id.StartsWith("ambient.", StringComparison.Ordinal)) type = Category.Ambient;
        else if (id.StartsWith("ui.", StringComparison.Ordinal)) type = Category.UI;
        else if (id.StartsWith("block.", StringComparison.Ordinal) ||
            id.StartsWith("entity.tnt.", StringComparison.Ordinal) ||
            id == "entity.generic.explode") type = Category.Blocks;
        else if (id.StartsWith("entity.", StringComparison.Ordinal)) {
            // "entity." is seven characters, so the next dot ends the entity kind; for
            // "entity.zombie.hurt" end is 13 and kind is "zombie", while "entity..x" gives end 7
            // and is rejected.
            int end = id.IndexOf('.', 7);
            if (end > 7) {
                string kind = id.Substring(7, end - 7);
                if (kind == "ghastling") kind = "happy_ghast";
                var definition = MinecraftEntityWorld.GetDefinition("minecraft:" + kind);
                if (definition != null) type = definition.hostile ? Category.Hostile : Category.Friendly;
            }
        }
        // Every computed answer, the Players fallback included, is cached, so later calls skip the
        // entity lookup.
        eventCategories[id] = type;
        return type;
    }
    /// <summary>
    /// Clears static state at the start of each play session, which otherwise carries over when
    /// domain reload is disabled.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetRuntime() { loaded = false; runtime = null; sources.Clear(); eventCategories.Clear(); SceneManager.sceneLoaded -= SceneLoaded; }
    /// <summary>
    /// Removing the handler before adding it keeps a single subscription if this runs more than
    /// once.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] static void Bootstrap() { EnsureRuntime(); SceneManager.sceneLoaded -= SceneLoaded; SceneManager.sceneLoaded += SceneLoaded; }
    static MinecraftSoundRuntime runtime;
    static void SceneLoaded(Scene scene, LoadSceneMode mode) { EnsureRuntime(); foreach (var root in scene.GetRootGameObjects()) RegisterHierarchy(root.transform); ApplyMaster(); }
    /// <summary>
    /// Only one runtime object exists; DontDestroyOnLoad keeps it, and its focus callbacks, alive
    /// across scene loads.
    /// </summary>
    static void EnsureRuntime() {
        if (!Application.isPlaying) return;
        Ensure();
        if (runtime != null) return;
        GameObject go = new GameObject("Minecraft sound settings");
        UnityEngine.Object.DontDestroyOnLoad(go);
        runtime = go.AddComponent<MinecraftSoundRuntime>();
        focused = Application.isFocused;
        ApplyMaster();
    }
}
/// <summary>
/// Forwards application focus, pause and quit to MinecraftSoundOptions from the persistent runtime
/// object.
/// </summary>
public sealed class MinecraftSoundRuntime : MonoBehaviour
{
    void OnApplicationFocus(bool focused) { MinecraftSoundOptions.Focus(focused); }
    /// <summary>
    /// A pause counts as unfocused, and resuming restores focus only if the application actually
    /// has it.
    /// </summary>
    void OnApplicationPause(bool paused) { MinecraftSoundOptions.Focus(!paused && Application.isFocused); }
    void OnApplicationQuit() { MinecraftSoundOptions.Save(); }
}

/// <summary>Dynamic gain, including gain restored by Unity scene scripts every frame.</summary>
[DefaultExecutionOrder(32000)]
public sealed class MinecraftSoundSource : MonoBehaviour
{
    /// <summary>
    /// The AudioSource this route drives; a route with no target does nothing.
    /// </summary>
    [SerializeField] AudioSource target;
    public AudioSource Target { get { return target; } }
    public MinecraftSoundOptions.Category Category { get { return state.category; } }
    /// <summary>
    /// authored is the volume before the category gain, and applied is the last value written; its
    /// start value of -1 can never match a clamped volume.
    /// </summary>
    [Serializable] sealed class RouteState { public MinecraftSoundOptions.Category category; public bool initialized; public float authored = 1f; public float applied = -1f; }
    [SerializeField] RouteState state = new RouteState();
    /// <summary>
    /// Unlike Apply, this writes the gained volume unconditionally, so the given authored value
    /// wins over whatever the source currently holds.
    /// </summary>
    public void Bind(AudioSource source, MinecraftSoundOptions.Category category, float authored) { target = source; state.category = category; state.authored = authored; state.initialized = true; MinecraftSoundOptions.Register(this); WriteGain(); }
    /// <summary>
    /// Awake and OnEnable may both register; the HashSet makes the second call harmless.
    /// </summary>
    void Awake() { if (Application.isPlaying && target != null) { MinecraftSoundOptions.Register(this); Apply(); } }
    void OnEnable() { if (Application.isPlaying && target != null) { MinecraftSoundOptions.Register(this); Apply(); } }
    /// <summary>
    /// A volume that differs from the last written value was set by another script, so it becomes
    /// the new authored value: with authored 0.8 and gain 0.5 the source holds 0.4, and if a script
    /// writes 1 then authored becomes 1 and 0.5 is written.
    /// </summary>
    public void Apply() { if (!Application.isPlaying || target == null) return; float current = target.volume; if (!state.initialized || !Mathf.Approximately(current, state.applied)) { state.authored = current; state.initialized = true; } float desired = Mathf.Clamp01(state.authored * MinecraftSoundOptions.Gain(state.category)); state.applied = desired; if (!Mathf.Approximately(current, desired)) target.volume = desired; }
    void WriteGain() { if (target == null) return; state.applied = Mathf.Clamp01(state.authored * MinecraftSoundOptions.Gain(state.category)); target.volume = state.applied; }
    /// <summary>
    /// The high execution order makes this run after most scripts' LateUpdate, so volumes they
    /// restore each frame are regained in the same frame.
    /// </summary>
    void LateUpdate() { if (target != null && !Mathf.Approximately(target.volume, state.applied)) Apply(); }
    void OnDestroy() { MinecraftSoundOptions.Unregister(this); }
}
