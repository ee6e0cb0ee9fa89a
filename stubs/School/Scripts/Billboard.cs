// Stand-in for the school game's script Billboard: turns a sprite to face the camera.
using UnityEngine;

public class Billboard : MonoBehaviour
{
    public Transform view;

    void LateUpdate()
    {
        if (view != null) transform.rotation = Quaternion.Euler(0f, view.eulerAngles.y, 0f);
    }
}
