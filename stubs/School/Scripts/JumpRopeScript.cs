// Stand-in for the school game's script JumpRopeScript: the jump rope screen; five jumps (the jump key) end it.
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
        if (!InputManager.Instance.GetActionKeyDown(InputAction.Jump)) return;
        jumps++;
        if (jumps < 5) return;
        if (playtime != null) playtime.playCool = 15f;
        if (ps != null) ps.DeactivateJumpRope();
    }
}
