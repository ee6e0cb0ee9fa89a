/*
 * Plays menu music only in the MainMenu scene. Initialize disables every other audio source in
 * that scene and, in play mode, reads a weighted playlist from a JSON resource and creates a child
 * AudioSource. Update then cycles through picking a track by weight, loading it asynchronously and
 * playing it once. When the track ends, it unloads the clip and waits a random pause before the
 * next pick. StopForGameplay and OnDisable halt the cycle, and OnDisable also destroys the child
 * source.
 */
using System;
using UnityEngine;

/// <summary>
/// Random, non-looping menu music.
/// </summary>
[ExecuteAlways]
[DefaultExecutionOrder(-10000)]
[DisallowMultipleComponent]
public sealed class MinecraftMenuMusic : MonoBehaviour
{
    [Serializable] private sealed class Track { public string resource; public int weight = 1; public float volume = 1f; }
    [Serializable] private sealed class Playlist { public Track[] tracks; }

    private AudioSource source;
    private Playlist playlist;
    private ResourceRequest loading;
    private Track requested;
    private float nextSongAt;
    private float checkEndAt;
    private bool initialized;
    private bool stopped;
    private bool playing;

    private void OnEnable()
    {
        // In play mode, re-enabling clears both flags so the playlist and source are set up again.
        if (Application.isPlaying)
        {
            initialized = false;
            stopped = false;
        }
        Initialize();
    }

    public void Initialize()
    {
        if (gameObject.scene.name != "MainMenu")
            return;
        // While startup loading blocks or is visible, setup is skipped and initialized stays
        // false, so a later call to Initialize can still complete it.
        if (Application.isPlaying && (MinecraftStartupLoading.IsBlocking ||
                                      MinecraftStartupLoading.IsVisible))
            return;
        // Silence every other audio source in the menu scene.
        foreach (AudioSource sibling in FindObjectsOfType<AudioSource>(true))
        {
            // Sources under this object, including the music child, are left playing.
            if (sibling.gameObject.scene != gameObject.scene ||
                sibling.transform.IsChildOf(transform))
                continue;
            if (Application.isPlaying)
                sibling.Stop();
            sibling.playOnAwake = false;
            sibling.enabled = false;
        }
        // In edit mode only the other sources are silenced. In play mode the playlist and source
        // are created once per enable.
        if (!Application.isPlaying || initialized)
            return;
        initialized = true;
        TextAsset json = Resources.Load<TextAsset>("MinecraftMenu/menu_music");
        if (json != null)
            playlist = JsonUtility.FromJson<Playlist>(json.text);
        if (playlist == null || playlist.tracks == null || playlist.tracks.Length == 0)
        {
            Debug.LogWarning("Minecraft menu music playlist is missing.", this);
            stopped = true;
            return;
        }
        GameObject child = new GameObject("Minecraft menu music");
        child.transform.SetParent(transform, false);
        source = child.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;
        source.dopplerLevel = 0f;
        source.bypassReverbZones = true;
        source.priority = 0;
        // The first track is requested five seconds after setup.
        nextSongAt = Time.unscaledTime + 5f;
    }

    private void Update()
    {
        if (!Application.isPlaying || !initialized || stopped || source == null)
            return;

        if (loading != null)
        {
            if (!loading.isDone)
                return;
            AudioClip clip = loading.asset as AudioClip;
            loading = null;
            if (clip == null)
            {
                // A clip that fails to load is not retried; the cycle moves straight to the random
                // pause.
                Debug.LogWarning("Missing Minecraft menu track: " + requested.resource, this);
                ScheduleNext();
                return;
            }
            source.clip = clip;
            MinecraftSoundOptions.SetSource(source, MinecraftSoundOptions.Category.Music,
                                            requested.volume);
            source.Play();
            playing = true;
            // The end check below waits a quarter second after Play, and also while clip data is
            // still loading, before it treats a stopped source as finished.
            checkEndAt = Time.unscaledTime + .25f;
            return;
        }

        if (playing)
        {
            if (Time.unscaledTime < checkEndAt || source.isPlaying ||
                source.clip.loadState == AudioDataLoadState.Loading)
                return;
            ReleaseTrack();
            ScheduleNext();
        }

        if (Time.unscaledTime < nextSongAt)
            return;
        // Weights below 1 count as 1, so every track can be picked. With weights 3 and 1, the roll
        // is 0 to 3: rolls 0 to 2 pick the first track and 3 picks the second.
        int totalWeight = 0;
        foreach (Track track in playlist.tracks)
            totalWeight += Mathf.Max(1, track.weight);
        int roll = UnityEngine.Random.Range(0, totalWeight);
        // The last track is the default in case the subtraction loop never drops below zero.
        requested = playlist.tracks[playlist.tracks.Length - 1];
        foreach (Track track in playlist.tracks)
        {
            roll -= Mathf.Max(1, track.weight);
            if (roll < 0)
            {
                requested = track;
                break;
            }
        }
        loading = Resources.LoadAsync<AudioClip>(requested.resource);
    }

    private void ScheduleNext()
    {
        playing = false;
        // The integer Random.Range excludes its upper bound, so the gap is 20 to 600 twentieths of
        // a second, that is 1 to 30 seconds in 0.05-second steps.
        nextSongAt = Time.unscaledTime + UnityEngine.Random.Range(20, 601) / 20f;
    }

    private void ReleaseTrack()
    {
        if (source == null)
            return;
        AudioClip clip = source.clip;
        source.Stop();
        source.clip = null;
        if (clip != null)
            Resources.UnloadAsset(clip);
        playing = false;
    }

    public void StopForGameplay()
    {
        stopped = true;
        if (Application.isPlaying)
            ReleaseTrack();
    }

    private void OnDisable()
    {
        if (!Application.isPlaying)
            return;
        StopForGameplay();
        loading = null;
        if (source != null)
            Destroy(source.gameObject);
        source = null;
        initialized = false;
    }
}
