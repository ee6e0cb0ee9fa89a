/*
 * Drives a blocky player model's limbs every LateUpdate from the state of a logical player object.
 * Initialize finds that player through a rig follower's target or a scene search, caches its
 * components and the limb transforms, and is retried on each RefreshPose until a player is found.
 * RefreshPose works out whether the player is riding, prone or sneaking, eases the root's rotation
 * and offset, and derives a walk cycle from horizontal movement. It then builds a radian vector
 * per arm that item holding, ApplyUsePose, the attack swing, crouching and idle bob adjust in
 * turn, before writing all transforms. SourceRotation turns those vectors into rotations, and
 * SetArm places each arm around a shoulder point that follows the body twist.
 */
using UnityEngine;

// The client pose runs after the target so first-person follows the finished body.
[DefaultExecutionOrder(230)]
public class MinecraftModelAnimator : MonoBehaviour
{
    public Transform leftArm;
    public Transform rightArm;
    public Transform leftLeg;
    public Transform rightLeg;
    public Transform body;
    public Transform head;

    /// <summary>
    /// Resolved once from the player object in Initialize; any of these may stay null, and the pose
    /// code checks each one before use.
    /// </summary>
    MinecraftPlayerController playerController;
    MinecraftInventory inventory;
    MinecraftCombat combat;
    MinecraftItemUse itemUse;
    MinecraftCamera view;
    Transform modelRoot;
    /// <summary>
    /// Rest position of the model root; the prone offset is added to this rather than to the
    /// current position, so it does not build up over frames.
    /// </summary>
    Vector3 originalLocalPos;
    /// <summary>
    /// World position from the previous refresh, used to measure how far the model moved since
    /// then.
    /// </summary>
    Vector3 lastPos;
    /// <summary>
    /// limbSwing is the walk-cycle phase in radians and only grows; limbSwingAmount is its eased
    /// amplitude, kept between 0 and 1.
    /// </summary>
    float limbSwing = 0f;
    float limbSwingAmount = 0f;
    /// <summary>
    /// Current eased root pitch in degrees, moving toward 90 when prone and toward 0 otherwise.
    /// </summary>
    float proneAngle = 0f;
    /// <summary>
    /// Set only after a player object was found, so Initialize keeps retrying until then.
    /// </summary>
    bool initialized;

    void Start()
    {
        Initialize();
    }

    void Initialize()
    {
        if (initialized)
            return;

        // Firstmount clients may have only the first-person object. Fall back to its logical Player.
        var rigFollower = GetComponentInParent<MinecraftRigFollower>();
        // A rig follower's target takes priority; otherwise the scene object named Player is used.
        var playerObj = rigFollower != null && rigFollower.target != null
            ? rigFollower.target.gameObject
            : GameObject.Find("Player");

        // With no player nothing is cached and initialized stays false, so the next RefreshPose
        // tries again.
        if (playerObj == null)
            return;

        playerController = playerObj.GetComponent<MinecraftPlayerController>();
        inventory = playerObj.GetComponent<MinecraftInventory>();
        combat = playerObj.GetComponent<MinecraftCombat>();
        itemUse = playerObj.GetComponent<MinecraftItemUse>();
        var integration = playerObj.GetComponent<MinecraftIntegrationManager>();
        if (integration != null && integration.minecraftCamera != null)
            view = integration.minecraftCamera.GetComponent<MinecraftCamera>();

        modelRoot = transform;
        // The rest position and movement baseline come from the model's pose at the moment
        // initialization succeeds.
        originalLocalPos = modelRoot.localPosition;
        lastPos = modelRoot.position;

        // Limbs set in the inspector are kept; missing ones are looked up among direct children by
        // name and may still be null.
        if (body == null) body = transform.Find("Body");
        if (head == null) head = transform.Find("Head");
        if (leftArm == null) leftArm = transform.Find("LeftArm");
        if (rightArm == null) rightArm = transform.Find("RightArm");
        if (leftLeg == null) leftLeg = transform.Find("LeftLeg");
        if (rightLeg == null) rightLeg = transform.Find("RightLeg");

        initialized = true;
    }

    void LateUpdate()
    {
        RefreshPose();
    }

    // Preview and networked poses call this after their model transform changes.
    public void RefreshPose()
    {
        // Called every time so a pose requested before Start, or before the player exists, still
        // initializes.
        Initialize();

        // While paused or while the player is inactive, the last pose is left untouched.
        if (!initialized || playerController == null || !playerController.isActive || Time.timeScale == 0f)
            return;

        // Any mount component reporting a ride counts; the null-conditional calls let the player
        // lack any of these components.
        bool riding = playerController.GetComponent<MinecraftCushions>()?.IsRiding == true
            || playerController.GetComponent<MinecraftBoats>()?.IsRiding == true
            || playerController.GetComponent<MinecraftRails>()?.IsRiding == true
            || playerController.GetComponent<MinecraftEntityWorld>()?.IsRidingLlama == true
            || playerController.GetComponent<MinecraftEntityWorld>()?.IsRidingAnimal == true;

        // Prone requires leaving the normal looking/walking pose entirely.
        var swimming = !riding && (playerController.isSwimming || playerController.isCrawling || playerController.isGliding);
        var sneaking = !riding && playerController.isSneaking;

        float targetProneAngle = swimming ? 90 : 0;
        // Frame-rate independent easing factor: at 60 fps it is 1 - e^-0.25, about 0.22 of the
        // remaining gap per frame.
        float poseLerp = 1f - Mathf.Exp(-15f * Time.deltaTime);

        // The first-person root is CameraHolder; the body is kept separately and follows
        // only enough to prevent extreme neck twisting.
        float renderBodyYaw = view != null ? view.RenderBodyYaw : playerController.transform.eulerAngles.y;
        float renderLookYaw = view != null ? view.RenderLookYaw : playerController.transform.eulerAngles.y;
        // The root receives only the difference between the rendered body yaw and the player's own
        // yaw, wrapped to -180..180, so without a camera it is zero.
        float renderModelYaw = Mathf.DeltaAngle(playerController.transform.eulerAngles.y, renderBodyYaw);
        proneAngle = Mathf.Lerp(proneAngle, targetProneAngle, poseLerp);

        // The posture rotation is applied after the body yaw, so the head pitch remains fixed in local axes.
        modelRoot.localRotation = Quaternion.Euler(0f, renderModelYaw, 0f) * Quaternion.Euler(proneAngle, 0f, 0f);

        modelRoot.localPosition = Vector3.Lerp(
            modelRoot.localPosition,
            originalLocalPos + (swimming ? new Vector3(0f, 0.35f, -0.8f) : Vector3.zero),
            poseLerp
        );

        // Keep limb amplitude moderate so the walk cycle does not feel exaggerated.
        float moveDist = new Vector2(modelRoot.position.x - lastPos.x, modelRoot.position.z - lastPos.z).magnitude;
        // Only horizontal distance is measured, so jumping or falling does not drive the legs.
        lastPos = modelRoot.position;

        // Speed in blocks per second, or zero for tiny frame times. For example 0.07 units over
        // 1/60 s at one unit per block is 4.2 blocks per second, giving a target amplitude of
        // 0.63.
        float velocity = Time.unscaledDeltaTime > 0.001f
            ? moveDist / Time.unscaledDeltaTime / playerController.unitsPerBlock
            : 0f;
        limbSwingAmount = Mathf.Lerp(
            limbSwingAmount,
            Mathf.Clamp01(velocity * 0.15f),
            Time.unscaledDeltaTime * 10f
        );
        // The phase advances in proportion to the amplitude, so a standing model pauses its cycle
        // instead of resetting it.
        limbSwing += limbSwingAmount * Time.unscaledDeltaTime * 15f;

        // The arms swing half a cycle apart, and the right arm matches the left leg's phase below.
        Vector3 rightShoulder = new Vector3(Mathf.Cos(limbSwing + Mathf.PI) * limbSwingAmount, 0f, 0f);
        Vector3 leftShoulder = new Vector3(Mathf.Cos(limbSwing) * limbSwingAmount, 0f, 0f);

        // Seated poses raise both arms forward.
        if (riding)
        {
            rightShoulder.x = leftShoulder.x = -0.62831855f;
        }

        // Head pitch is the camera's vertical rotation in radians; head yaw is how far the look
        // direction is turned from the body.
        float headPitch = view != null ? view.xRotation * Mathf.Deg2Rad : 0f;
        float headYawFromBody = Mathf.DeltaAngle(renderBodyYaw, renderLookYaw) * Mathf.Deg2Rad;
        // An empty stack stands in when there is no inventory, so both hands count as empty.
        var heldItem = inventory != null ? inventory.Held : new MinecraftItemStack();
        var offhandItem = inventory != null ? inventory.Offhand : new MinecraftItemStack();
        // A held item halves the walk swing on that arm and adds a fixed forward pitch.
        if (!heldItem.IsEmpty)
        {
            rightShoulder.x = rightShoulder.x * 0.5f - 0.31415927f;
        }

        if (!offhandItem.IsEmpty)
        {
            leftShoulder.x = leftShoulder.x * 0.5f - 0.31415927f;
        }

        // Runs after the holding offsets so a use pose can build on them or replace them; the bow
        // and crossbow poses overwrite both arms.
        ApplyUsePose(ref rightShoulder, ref leftShoulder, headPitch, headYawFromBody,
            heldItem, offhandItem, swimming);

        // The swing progress drives the body twist and the attacking arm's path.
        float swingProgress = playerController.swingProgress;
        float bodySwing = 0f;
        // Zero or less means no attack is in progress.
        if (swingProgress > 0f)
        {
            // The square root makes the sine finish a full period as progress runs from 0 to 1,
            // weighted toward the start, giving a twist of up to ±0.2 rad.
            bodySwing = Mathf.Sin(Mathf.Sqrt(swingProgress) * 3.1415927f * 2f) * 0.2f;
            bool spearPoking = heldItem.Definition != null && heldItem.Definition.spear;
            if (spearPoking)
            {
                // Spear poke phases: preparation eases from 0 to 1 over progress 0 to 0.05 (0.5 at
                // 0.025), thrust rises quadratically from 0.05 to 0.2, and hold runs from 0.4 to
                // 1.
                float preparation = -(Mathf.Cos(Mathf.PI * Mathf.Clamp01(swingProgress / 0.05f)) - 1f) / 2f;
                float thrust = Mathf.Pow(Mathf.Clamp01((swingProgress - 0.05f) / 0.15f), 2f);
                float hold = Mathf.Clamp01((swingProgress - 0.4f) / 0.6f);
                // Exponential ease-in-out of hold; the exact 0 and 1 cases keep the endpoints
                // exact, since the formula only approaches them.
                float easedHold = hold == 0f || hold == 1f ? hold : hold < 0.5f
                    ? Mathf.Pow(2f, 20f * hold - 10f) / 2f
                    : (2f - Mathf.Pow(2f, -20f * hold + 10f)) / 2f;
                // When all three phases are complete the offset is 90 - 120 + 30 = 0 degrees,
                // which returns the arm to its starting pitch.
                rightShoulder.x += (90f * preparation - 120f * thrust + 30f * easedHold) * Mathf.Deg2Rad;
            }
            else
            {
                // An ordinary swing twists the right arm three times as much as the left.
                rightShoulder.y += bodySwing * 3f;
                leftShoulder.y += bodySwing;
                leftShoulder.x += bodySwing;

                // attackLift eases out, so the arm rises quickly and ends back at zero because
                // sin(pi) is 0; the second term grows as head pitch moves from 0.7 rad.
                float attackLift = 1f - Mathf.Pow(1f - swingProgress, 4f);
                rightShoulder.x -= Mathf.Sin(attackLift * Mathf.PI) * 1.2f
                    + Mathf.Sin(swingProgress * Mathf.PI) * -(headPitch - 0.7f) * 0.75f;
                rightShoulder.z += Mathf.Sin(swingProgress * Mathf.PI) * -0.4f;
            }
        }

        // Crouching tilts both arms forward by 0.4 rad (about 23 degrees).
        if (sneaking)
        {
            rightShoulder.x += 0.4f;
            leftShoulder.x += 0.4f;
        }

        // Idle arm bob follows the simulation tick clock when available.
        float ageInTicks = playerController.Simulation != null
            ? (float)playerController.Simulation.ticks + playerController.RenderAlpha
            : Time.time * 20f;
        // The idle bob runs continuously; bobX stays between 0 and 0.1 and is mirrored between the
        // arms.
        float bobX = Mathf.Cos(ageInTicks * 0.09f) * 0.05f + 0.05f;
        float bobY = Mathf.Sin(ageInTicks * 0.067f) * 0.05f;
        rightShoulder.z += bobX;
        rightShoulder.x += bobY;
        leftShoulder.z -= bobX;
        leftShoulder.x -= bobY;
        // The radian vectors become rotations only here, after every modifier above has been
        // added.
        var rightRotation = SourceRotation(rightShoulder);
        var leftRotation = SourceRotation(leftShoulder);

        // The body twist is passed so that the shoulder points turn with the torso.
        SetArm(rightArm, false, rightRotation, bodySwing, sneaking);
        SetArm(leftArm, true, leftRotation, bodySwing, sneaking);

        if (body != null)
        {
            // Crouching lowers the body pivot by 0.2 and the head by 0.2625.
            body.localPosition = new Vector3(0f, sneaking ? 1.3f : 1.5f, 0f);
            // Radians: pitch 0 or 0.5, yaw from the swing twist.
            body.localRotation = SourceRotation(new Vector3(sneaking ? 0.5f : 0f, bodySwing, 0f));
        }

        if (head != null)
        {
            head.localPosition = new Vector3(0f, sneaking ? 1.2375f : 1.5f, 0f);
            head.localRotation = SourceRotation(new Vector3(headPitch, headYawFromBody, 0f));
        }

        if (rightLeg != null)
        {
            // Legs follow the walk cycle at 1.4 times the amplitude, in opposite phases; crouching
            // moves both back by 0.25.
            rightLeg.localPosition = new Vector3(0.11875f, 0.75f, sneaking ? -0.25f : 0f);
            rightLeg.localRotation = Quaternion.Euler(Mathf.Cos(limbSwing) * 1.4f * limbSwingAmount * Mathf.Rad2Deg, 0f, 0f);
        }

        if (leftLeg != null)
        {
            leftLeg.localPosition = new Vector3(-0.11875f, 0.75f, sneaking ? -0.25f : 0f);
            leftLeg.localRotation = Quaternion.Euler(Mathf.Cos(limbSwing + Mathf.PI) * 1.4f * limbSwingAmount * Mathf.Rad2Deg, 0f, 0f);
        }

        // Riding overrides the walking leg swing with a seated pose.
        if (riding)
        {
            if (rightLeg != null)
            {
                rightLeg.localRotation = SourceRotation(new Vector3(-1.4137167f, 0.31415927f, 0.07853982f));
            }

            if (leftLeg != null)
            {
                leftLeg.localRotation = SourceRotation(new Vector3(-1.4137167f, -0.31415927f, -0.07853982f));
            }
        }
    }

    /// <summary>
    /// Converts angles in radians to a rotation about the right, up and forward axes; every limb
    /// vector in this class uses this convention.
    /// </summary>
    static Quaternion SourceRotation(Vector3 radians)
    {
        // Composition order is Z * Y * X.
        return Quaternion.AngleAxis(radians.z * Mathf.Rad2Deg, Vector3.forward)
            * Quaternion.AngleAxis(radians.y * Mathf.Rad2Deg, Vector3.up)
            * Quaternion.AngleAxis(radians.x * Mathf.Rad2Deg, Vector3.right);
    }

    /// <summary>
    /// The shoulder point sits 5/16 to the side and turns about the vertical with bodyYaw; at yaw 0
    /// the right shoulder is at x 0.3125, y 1.375, or 1.175 when crouching.
    /// </summary>
    static void SetArm(Transform arm, bool left, Quaternion rotation, float bodyYaw, bool crouch)
    {
        if (arm == null)
            return;

        int side = left ? -1 : 1;
        var shoulder = new Vector3(
            side * Mathf.Cos(bodyYaw) * 5f / 16f,
            1.375f - (crouch ? 0.2f : 0f),
            -side * Mathf.Sin(bodyYaw) * 5f / 16f);
        // The offset is rotated with the arm, so the arm's origin moves with its rotation around
        // the shoulder point.
        arm.localPosition = shoulder + (rotation * new Vector3(side / 16f, 0.125f, 0f));
        arm.localRotation = rotation;
    }

    /// <summary>
    /// Replaces arm angles for an item in use. Combat use takes priority, horn tooting is the
    /// fallback, and a charged crossbow poses the arms even when nothing is in use.
    /// </summary>
    void ApplyUsePose(ref Vector3 right, ref Vector3 left, float headX, float headY,
        MinecraftItemStack main, MinecraftItemStack off, bool prone)
    {
        bool usingItem = combat != null && combat.IsUsing;
        // Any using slot other than 40 counts as the main hand.
        bool mainHand = usingItem && combat.UsingSlot != 40;
        string kind = usingItem ? combat.UsingKind : null;
        if (!usingItem && itemUse != null && itemUse.IsTootingInstrument)
        {
            usingItem = true;
            mainHand = itemUse.UsingSlot != 40;
            kind = "toot_horn";
        }

        // A crossbow counts as charged when its components contain the charged projectiles key.
        bool mainCharged = main.Definition != null
            && main.Definition.crossbow
            && main.components.ContainsKey("minecraft:charged_projectiles");
        bool offCharged = off.Definition != null
            && off.Definition.crossbow
            && off.components.ContainsKey("minecraft:charged_projectiles");

        // Bow aiming follows head pitch and yaw with both arms, and the return skips all remaining
        // pose code.
        if (kind == "bow")
        {
            right = new Vector3(-Mathf.PI / 2f + headX, headY + (mainHand ? -0.1f : -0.5f), 0f);
            left = new Vector3(-Mathf.PI / 2f + headX, headY + (mainHand ? 0.5f : 0.1f), 0f);
            return;
        }

        if (kind == "crossbow" || (!usingItem && (mainCharged || offCharged)))
        {
            // While using, the crossbow side is the using hand; otherwise the main hand is chosen
            // if it is charged, and the off hand if not.
            bool charged = usingItem ? mainHand : mainCharged;
            int side = charged ? 1 : -1;
            Vector3 hold;
            Vector3 aim;
            if (usingItem)
            {
                // Quick Charge shortens the draw time only, not the hand height/offset.
                var item = charged ? main : off;
                float duration = item.GetEnchantment("quick_charge");
                // Draw progress runs over 25 - 5 × value ticks, never fewer than one. A value of 2
                // gives 15 ticks, so 7.5 use ticks is a charge of 0.5.
                float charge = Mathf.Clamp01(combat.UseTicks / Mathf.Max(1f, 25f - 5f * duration));
                hold = new Vector3(-Mathf.PI / 2f + 0.6f, -0.8f * side, 0f);
                aim = new Vector3(Mathf.Lerp(-Mathf.PI / 2f + 0.6f, -Mathf.PI / 2f, charge),
                    Mathf.Lerp(0.4f, 0.85f, charge) * side, 0f);
            }
            else
            {
                hold = new Vector3(-Mathf.PI / 2f + headX + 0.1f, headY - 0.3f * side, 0f);
                aim = new Vector3(-1.5f + headX, headY + 0.6f * side, 0f);
            }

            // The crossbow hand takes the hold pose and the other hand takes the aim pose.
            if (charged) { right = hold; left = aim; }
            else { left = hold; right = aim; }
            return;
        }

        if (usingItem)
        {
            // Vector3 is a struct, so use is a copy that has to be written back to the chosen arm
            // at the end.
            var use = mainHand ? right : left;
            if (kind == "shield")
            {
                // The shield arm pitches forward and follows head pitch within fixed limits; its
                // yaw turns inward per hand and follows head yaw within ±30 degrees.
                use.x = use.x * 0.5f - 0.9424779f + Mathf.Clamp(headX, -1.3962634f, 0.43633232f);
                use.y = (mainHand ? -30 : 30) * Mathf.Deg2Rad + Mathf.Clamp(headY, -0.5235988f, 0.5235988f);
            }
            else if (kind == "trident")
            {
                use.x = use.x * 0.5f - Mathf.PI;
                use.y = 0f;
            }
            else if (kind == "spear")
            {
                // Spear aim follows head pitch, drops further when prone, and is clamped between
                // -120 and 30 degrees.
                use.x = Mathf.Clamp(-Mathf.PI / 2f + headX + 0.8f - (prone ? 0.9599311f : 0f),
                    -2f * Mathf.PI / 3f, Mathf.PI / 6f);
                use.y = mainHand ? -0.1f : 0.1f;
            }
            else if (kind == "toot_horn")
            {
                use.x = Mathf.Clamp(headX, -1.2f, 1.2f) - 1.4835298f;
                use.y = headY + (mainHand ? -0.5235988f : 0.5235988f);
            }
            if (mainHand) right = use;
            else left = use;
        }
    }
}
