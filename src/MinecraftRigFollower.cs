using UnityEngine;

/// <summary>
/// Moves and turns this visual root after all Update calls so it tracks the target's final pose for
/// the frame.
/// </summary>
public class MinecraftRigFollower : MonoBehaviour
{
    public Transform target;
    private CharacterController cc;

    private void LateUpdate()
    {
        if (target != null)
        {
            var mc = target.GetComponent<MinecraftPlayerController>();
            if (mc != null && mc.isActive)
            {
                // While the controller is active its render position wins and the capsule
                // alignment below is skipped.
                transform.position = mc.RenderPosition;
                transform.rotation = target.rotation;
                return;
            }
            if (cc == null) cc = target.GetComponent<CharacterController>();
            float offset = 0f;
            if (cc != null)
            {
                // Find the exact vertical offset between MC's true physical center and Baldi's true physical center.
                float baldiCenterY = target.position.y + (cc.center.y * target.localScale.y);
                float baldiHeight = cc.height * target.localScale.y;
                float baldiBottomY = baldiCenterY - (baldiHeight / 2f);
                
                // Position the visual root so MC's bottom inherently aligns with Baldi's bottom.
                offset = target.position.y - baldiBottomY;
            }
            transform.position = new Vector3(target.position.x, target.position.y - offset, target.position.z);
            transform.rotation = target.rotation;
        }
    }
}
