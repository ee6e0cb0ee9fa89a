using System;
using System.Collections.Generic;
using UnityEngine;
/// <summary>
/// Batches first GUI/HUD asset materialization inside Unity's existing async
/// resource request API. The bundle contents and returned asset handles are
/// the same as synchronous Resources.Load; only the I/O wait is scheduled over
/// several frames.
/// </summary>
public static class MinecraftGuiAssets
{
    private static readonly Dictionary<string, UnityEngine.Object> ready = new Dictionary<string, UnityEngine.Object>();
    private static readonly Dictionary<string, ResourceRequest> pending = new Dictionary<string, ResourceRequest>();
    private static readonly List<string> completed = new List<string>();
    /// <summary>
    /// The frame number stops the polling work from running more than once per frame.
    /// </summary>
    private static int frame = -1;
    private static int started;

    public static int PendingCount { get { return pending.Count; } }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetSession()
    {
        // With domain reload disabled, stale UnityEngine.Object wrappers could
        // otherwise survive into a later play session.
        ready.Clear(); pending.Clear(); completed.Clear();
        frame = -1; started = 0;
    }

    /// <summary>
    /// Moves finished requests into ready at most once per frame and resets the per-frame start
    /// budget.
    /// </summary>
    private static void Poll()
    {
        if (frame == Time.frameCount) return;
        frame = Time.frameCount; started = 0; completed.Clear();
        foreach (KeyValuePair<string, ResourceRequest> entry in pending)
            if (entry.Value.isDone) { ready[entry.Key] = entry.Value.asset; completed.Add(entry.Key); }
        // Removal is done in a second pass because the dictionary cannot change while it is being
        // enumerated.
        foreach (string path in completed) pending.Remove(path);
    }

    /// <summary>Schedules a native asynchronous Resources read. Pending objects
    /// are assets, not GameObjects, and do not add renderers, colliders or
    /// active Canvas widgets until a screen instantiates/consumes them.</summary>
    public static bool Prepare<T>(string path) where T : UnityEngine.Object
    {
        Poll();
        if (ready.TryGetValue(path, out UnityEngine.Object cached))
        {
            // A real null is cached as a load that found nothing; only an asset destroyed on the
            // engine side is dropped and requested again.
            if (ReferenceEquals(cached, null) || cached != null) return true;
            ready.Remove(path);
        }
        if (pending.TryGetValue(path, out ResourceRequest request))
        {
            if (!request.isDone) return false;
            ready[path] = request.asset; pending.Remove(path); return true;
        }
        // At most 12 new reads start per frame and 64 are in flight at once; a request turned down
        // returns false and can be asked for again later.
        if (started >= 12 || pending.Count >= 64) return false;
        started++;
        pending[path] = Resources.LoadAsync<T>(path);
        return false;
    }

    /// <summary>
    /// Returns the asset at once, blocking on a synchronous load if it is not ready, and caches the
    /// result even when that result is null.
    /// </summary>
    public static T Load<T>(string path) where T : UnityEngine.Object
    {
        if (ready.TryGetValue(path, out UnityEngine.Object cached))
        {
            if (ReferenceEquals(cached, null) || cached != null) return cached as T;
            ready.Remove(path);
        }
        if (pending.TryGetValue(path, out ResourceRequest request) && request.isDone)
        {
            ready[path] = request.asset; pending.Remove(path); return request.asset as T;
        }
        T loaded = Resources.Load<T>(path);
        ready[path] = loaded;
        return loaded;
    }
}
