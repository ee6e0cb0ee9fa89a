// Stand-in for the school game's script AmbienceScript: plays a random ambient clip now and then.
using UnityEngine;

public class AmbienceScript : MonoBehaviour
{
    public AudioSource audioDevice;
    public AudioClip[] sounds = new AudioClip[0];

    public void PlayAudio()
    {
        if (audioDevice == null || sounds.Length == 0 || Random.Range(0, 10) != 0) return;
        audioDevice.PlayOneShot(sounds[Random.Range(0, sounds.Length)]);
    }
}
