// Stand-in for the school game's script DetentionTextScript: shows how long the player's detention lasts.
using UnityEngine;

public class DetentionTextScript : MonoBehaviour
{
    public DoorScript door;

    void OnGUI()
    {
        if (door != null && door.lockTime > 0f)
            GUI.Label(new Rect(10, 40, 400, 30), "You have detention! " + Mathf.CeilToInt(door.lockTime) + " seconds remain.");
    }
}
