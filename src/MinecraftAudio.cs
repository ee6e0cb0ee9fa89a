/*
 * Plays named sound events from a JSON catalog loaded once through Resources, each event listing
 * weighted clips with their own volume and pitch. The static PlayAt finds the integration
 * manager's component, adding one if absent, and Play picks a clip by weight, loads and caches it,
 * then sends it through a pool of at most 32 AudioSources under one shared root. Block sounds use
 * a second catalog that maps block ids to sound types, whose five events serve break, step, place,
 * hit and any other action, and TickFootsteps plays steps through it by distance walked. Update
 * mirrors the world pause onto every voice and stops all of them when the mode is off.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;

/// <summary>Dynamic Resources playback for the game's official 26.3 ogg assets.</summary>
public sealed class MinecraftAudio : MonoBehaviour
{
    /// <summary>
    /// JsonUtility shapes for both catalogs; weight is read with a floor of 1, and a
    /// BlockSoundType's events array is indexed by ActionIndex.
    /// </summary>
    [Serializable] public sealed class Sound { public string path; public float volume = 1f; public float pitch = 1f; public int weight = 1; }
    [Serializable] public sealed class Event { public string id; public Sound[] sounds; }
    [Serializable] sealed class Catalog { public Event[] events; }
    [Serializable] sealed class BlockSoundType { public string id; public string[] events; public float volume = 1f, pitch = 1f; }
    [Serializable] sealed class BlockSoundAssignment { public string id, type; }
    [Serializable] sealed class BlockSoundCatalog { public BlockSoundType[] types; public BlockSoundAssignment[] blocks; }

    /// <summary>
    /// Static caches shared by every instance: sound types by type id, each block id's type id,
    /// events by id and clips by resource path.
    /// </summary>
    static readonly Dictionary<string, BlockSoundType> blockTypes = new Dictionary<string, BlockSoundType>();
    static readonly Dictionary<string, string> blockSounds = new Dictionary<string, string>();
    static readonly Dictionary<string, Event> events = new Dictionary<string, Event>();
    static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Sources owned by this instance; nextVoice is the round-robin cursor used once all 32 exist
    /// and none is idle.
    /// </summary>
    readonly List<AudioSource> voices = new List<AudioSource>();
    static bool blockSoundsLoaded;
    static bool loaded;
    Transform voiceRoot;
    MinecraftIntegrationManager manager;
    int nextVoice;
    bool paused;
    /// <summary>
    /// Scaled distance walked and the threshold at which the next footstep plays.
    /// </summary>
    double stepDistance, nextStep = 1.0;
    public static int EventCount { get { LoadCatalog(); return events.Count; } }
    public static bool HasEvent(string id) { LoadCatalog(); return events.ContainsKey(Normalize(id)); }
    public static int PlayedCount { get; private set; }

    static string Normalize(string id)
    {
        // Strips the ten-character namespace prefix, so a prefixed and a bare id find the same
        // event.
        return id.StartsWith("minecraft:", StringComparison.Ordinal) ? id.Substring(10) : id;
    }
    static void LoadCatalog()
    {
        // loaded is set before reading, so a missing asset is not retried and leaves the catalog
        // empty; events without sounds are skipped, which lets Play fall back to sounds[0].
        if (loaded) return; loaded = true;
        TextAsset asset = Resources.Load<TextAsset>("MinecraftData/audio-catalog"); if (asset == null) return;
        foreach (Event item in JsonUtility.FromJson<Catalog>(asset.text).events)
            if (item.sounds != null && item.sounds.Length > 0) events[item.id] = item;
    }
    void Awake()
    {
        manager = GetComponent<MinecraftIntegrationManager>();
        LoadCatalog();
    }
    System.Collections.IEnumerator Start()
    {
        // Preloads the clips of these events asynchronously, one request at a time, skipping
        // cached paths; a failed load is not cached, so Play retries it synchronously.
        foreach (string id in new[] { "entity.firework_rocket.launch", "entity.firework_rocket.blast",
            "entity.firework_rocket.blast_far", "entity.firework_rocket.large_blast",
            "entity.firework_rocket.large_blast_far", "entity.firework_rocket.twinkle",
            "entity.firework_rocket.twinkle_far", "item.totem.use", "entity.generic.explode",
            "entity.tnt.primed", "entity.player.hurt", "entity.player.attack.strong",
            "entity.zombie.ambient" })
            if (events.TryGetValue(id, out Event evt))
                foreach (Sound sound in evt.sounds)
                    if (!clips.ContainsKey(sound.path))
                    {
                        ResourceRequest request = Resources.LoadAsync<AudioClip>(sound.path);
                        yield return request;
                        if (request.asset != null) clips[sound.path] = (AudioClip)request.asset;
                    }
    }
    void Update()
    {
        // Outside the mode this stops every voice each frame; otherwise pause and resume act only
        // when the pause state changes.
        if (manager == null || !manager.isMinecraftMode) { StopAll(); return; }
        bool shouldPause = manager.WorldPaused;
        if (shouldPause == paused) return;
        paused = shouldPause;
        foreach (AudioSource source in voices) if (source != null) { if (shouldPause) source.Pause(); else source.UnPause(); }
    }
    public void StopAll()
    {
        foreach (AudioSource source in voices) if (source != null) source.Stop();
        // Resetting paused lets the next Update in a paused world register the change again.
        paused = false;
    }
    public void TickFootsteps()
    {
        if (manager == null || !manager.isMinecraftMode || manager.WorldPaused) return;
        MinecraftPlayerController controller = manager.minecraftController;
        var player = controller != null ? controller.Simulation : null;
        // Steps play only on the ground and not while flying, spectating, crouching or riding a
        // boat or rail vehicle.
        if (player == null || !player.onGround || player.flying || player.spectator ||
            player.pose == SchoolMinecraft.PlayerPose.Crouching || (GetComponent<MinecraftBoats>()?.IsRiding ?? false) ||
            (GetComponent<MinecraftRails>()?.IsRiding ?? false)) return;
        // With nextStep 1.0, crossing from 0.9 to 1.2 plays a step and moves the threshold to 2.0;
        // a frame that jumps several units still plays only one step.
        stepDistance += Math.Sqrt(player.lastMovement.HorizontalSquared) * 0.6;
        if (stepDistance <= nextStep) return;
        nextStep = Math.Floor(stepDistance) + 1.0;
        string block = "school:floor";
        // The cell just below the player's position picks the sound, defaulting to the school
        // floor when no placed block is there.
        Vector3Int cell = MinecraftBlockWorld.WorldCell(transform.position - Vector3.up * 0.01f);
        MinecraftPlacedBlock placed = GetComponent<MinecraftBlockWorld>().BlockAt(cell);
        if (placed != null) block = placed.blockId;
        PlayBlock(block, "step", transform.position, null, MinecraftSoundOptions.Category.Players);
        // A step emits a vibration unless the block underfoot has the dampens_vibrations tag;
        // steps on the default floor always emit one.
        if (placed == null || !MinecraftBlockCatalog.HasTag(placed.blockId, "dampens_vibrations"))
            MinecraftSculk.Emit(1, transform.position);
    }
    public static bool PlayAt(string eventId, Vector3 position, float volume = 1f, float pitch = 1f,
        MinecraftSoundOptions.Category? category = null)
    {
        MinecraftIntegrationManager manager = MinecraftIntegrationManager.Instance;
        // Returns false without playing when there is no manager or the mode is off.
        if (manager == null || !manager.isMinecraftMode) return false;
        MinecraftAudio player = manager.GetComponent<MinecraftAudio>();
        if (player == null) player = manager.gameObject.AddComponent<MinecraftAudio>();
        return player.Play(eventId, position, volume, pitch, category);
    }
    bool Play(string id, Vector3 position, float volume, float pitch, MinecraftSoundOptions.Category? category)
    {
        LoadCatalog();
        if (!events.TryGetValue(Normalize(id), out Event evt)) return false;
        // Weights 1 and 3 give total 4; a roll of 2 drops to 1 after the first sound and below
        // zero after the second, choosing the second.
        int total = 0; foreach (Sound item in evt.sounds) total += Math.Max(1, item.weight);
        int pick = UnityEngine.Random.Range(0, total);
        Sound sound = evt.sounds[0];
        foreach (Sound item in evt.sounds) { pick -= Math.Max(1, item.weight); if (pick < 0) { sound = item; break; } }
        // A clip that fails to load is not cached and makes the call return false.
        if (!clips.TryGetValue(sound.path, out AudioClip clip))
        {
            clip = Resources.Load<AudioClip>(sound.path);
            if (clip == null) return false;
            clips[sound.path] = clip;
        }
        AudioSource source = null;
        // An idle source is reused first, a new one is created while fewer than 32 exist, and
        // otherwise the next source in round-robin order is cut off.
        foreach (AudioSource voice in voices) if (!voice.isPlaying) { source = voice; break; }
        if (source == null && voices.Count < 32)
        {
            if (voiceRoot == null) voiceRoot = new GameObject("Minecraft sounds").transform;
            GameObject child = new GameObject("Minecraft sound"); child.transform.SetParent(voiceRoot, false);
            source = child.AddComponent<AudioSource>(); source.playOnAwake = false; voices.Add(source);
        }
        if (source == null) source = voices[nextVoice++ % voices.Count];
        // Stopping first matters when a still-playing voice is taken over; Doppler is disabled for
        // every sound.
        source.Stop(); source.dopplerLevel = 0;
        source.transform.position = position; source.clip = clip;
        MinecraftSoundOptions.SetSource(source, category ?? MinecraftSoundOptions.ForEvent(id),
            Mathf.Clamp01(volume * sound.volume));
        source.pitch = Mathf.Clamp(pitch * sound.pitch, 0.25f, 4f);
        // The totem sound and ui events play as 2D, everything else fully 3D.
        source.spatialBlend = Normalize(id) == "item.totem.use" || Normalize(id).StartsWith("ui.", StringComparison.Ordinal) ? 0f : 1f;
        // Range grows only with volume above 1: volume 1 or less gives a max distance of 40,
        // volume 2 gives 80.
        source.rolloffMode = AudioRolloffMode.Linear; source.minDistance = 2.5f; source.maxDistance = Mathf.Max(16f, 16f * volume) * 2.5f; source.Play();
        ++PlayedCount; return true;
    }
    /// <summary>
    /// The shared root holds every pooled source, so destroying it removes them all.
    /// </summary>
    void OnDestroy() { if (voiceRoot != null) Destroy(voiceRoot.gameObject); }

    static BlockSoundType SoundType(string blockId, Dictionary<string, string> state = null)
    {
        // Read once on first use; as with the event catalog, a missing asset is not retried.
        if (!blockSoundsLoaded)
        {
            blockSoundsLoaded = true;
            TextAsset asset = Resources.Load<TextAsset>("MinecraftData/block_sounds26_3");
            if (asset != null)
            {
                var catalog = JsonUtility.FromJson<BlockSoundCatalog>(asset.text);
                foreach (var soundType in catalog.types) blockTypes[soundType.id] = soundType;
                foreach (var block in catalog.blocks) blockSounds[block.id] = block.type;
            }
        }
        // A null id is treated as stone and an unprefixed id gets the default namespace.
        blockId = blockId ?? "minecraft:stone"; if (!blockId.Contains(":")) blockId = "minecraft:" + blockId;
        string sound;
        // A decorated pot whose state has cracked set to true uses its own sound type.
        if (blockId == "minecraft:decorated_pot" && state != null && state.TryGetValue("cracked", out string cracked) && cracked == "true")
            sound = "DECORATED_POT_CRACKED";
        else if (!blockSounds.TryGetValue(blockId, out sound))
        {
            // Custom item spellings reuse their server analogue; anything else falls back by name or to stone.
            var definition = MinecraftBlockCatalog.ForItem(blockId);
            // The school name checks run in order, so an id containing both door and locker sounds
            // like wood.
            if (definition != null && blockSounds.TryGetValue(definition.id, out string mapped)) sound = mapped;
            else if (blockId.StartsWith("school:", StringComparison.Ordinal))
                sound = blockId.Contains("desk") || blockId.Contains("chair") || blockId.Contains("table") || blockId.Contains("door") ? "WOOD" : blockId.Contains("locker") || blockId.Contains("machine") ? "METAL" : "STONE";
            else sound = "STONE";
        }
        // A type name missing from the types table yields null, which callers turn into
        // block.stone events.
        return blockTypes.TryGetValue(sound, out BlockSoundType type) ? type : null;
    }
    static int ActionIndex(string action)
    {
        // break, step, place and hit map to 0 to 3; every other action maps to 4.
        return action == "break" ? 0 : action == "step" ? 1 : action == "place" ? 2 : action == "hit" ? 3 : 4;
    }
    public static string BlockEvent(string blockId, string action)
    {
        // Without a sound type the event is built from the action, such as block.stone.step; no
        // state is passed, so the cracked pot case never applies here.
        return SoundType(blockId)?.events[ActionIndex(action)] ?? "block.stone." + action;
    }
    public static bool PlayBlock(string blockId, string action, Vector3 position,
        Dictionary<string, string> state = null, MinecraftSoundOptions.Category? category = null)
    {
        var type = SoundType(blockId, state);
        float volume = type?.volume ?? 1f, pitch = type?.pitch ?? 1f;
        // Hits are quiet and low, break and place moderately lowered, steps at 15 percent: a type
        // volume of 1 gives 0.25, 1.0 and 0.15.
        if (action == "hit") { volume = (volume + 1f) / 8f; pitch *= 0.5f; }
        else if (action == "break" || action == "place") { volume = (volume + 1f) / 2f; pitch *= 0.8f; }
        else if (action == "step") volume *= 0.15f;
        return PlayAt(type?.events[ActionIndex(action)] ?? "block.stone." + action, position, volume, pitch, category);
    }
}
