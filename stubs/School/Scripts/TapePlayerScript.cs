// Stand-in for the school game's script TapePlayerScript: the tape player, whose sound keeps Baldi from hearing.
using UnityEngine;

public class TapePlayerScript : MonoBehaviour
{
    public AudioSource audioDevice;
}
