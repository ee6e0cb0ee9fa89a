// Stand-in for the school game's script AILocationSelectorScript: moves itself to a random one of its locations, as a wander target.
using UnityEngine;

public class AILocationSelectorScript : MonoBehaviour
{
    public Transform[] newLocation = new Transform[0];
    public AmbienceScript ambience;

    public void GetNewTarget()
    {
        if (newLocation.Length == 0) return;
        transform.position = newLocation[Random.Range(0, newLocation.Length)].position;
        if (ambience != null) ambience.PlayAudio();
    }
}
