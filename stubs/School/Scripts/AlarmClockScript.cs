// Stand-in for the school game's script AlarmClockScript: rings after a while, and Baldi hears it.
using UnityEngine;

public class AlarmClockScript : MonoBehaviour
{
    public BaldiScript baldi;
    public float timeLeft = 15f;

    void Update()
    {
        timeLeft -= Time.deltaTime;
        if (timeLeft > 0f) return;
        if (baldi != null) baldi.Hear(transform.position, 8f);
        Destroy(gameObject);
    }
}
