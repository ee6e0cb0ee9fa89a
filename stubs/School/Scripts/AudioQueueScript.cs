// Stand-in for the school game's script AudioQueueScript: plays queued voice lines one after another.
using System.Collections.Generic;
using UnityEngine;

public class AudioQueueScript : MonoBehaviour
{
    public AudioSource audioDevice;
    readonly Queue<AudioClip> queue = new Queue<AudioClip>();

    public void QueueAudio(AudioClip clip)
    {
        queue.Enqueue(clip);
    }

    void Update()
    {
        if (audioDevice != null && !audioDevice.isPlaying && queue.Count > 0) audioDevice.PlayOneShot(queue.Dequeue());
    }
}
