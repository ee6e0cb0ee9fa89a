// Stand-in for the school game's script JumpRopeScript: the jump rope screen; five jumps with Space end it.
using UnityEngine;

public class JumpRopeScript : MonoBehaviour
{
    public PlayerScript ps;
    public PlaytimeScript playtime;
    public int jumps;

    void OnEnable()
    {
        jumps = 0;
    }

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Space)) return;
        jumps++;
        if (jumps < 5) return;
        if (playtime != null) playtime.playCool = 15f;
        if (ps != null) ps.DeactivateJumpRope();
    }
}
