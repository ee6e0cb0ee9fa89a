/*
 * Drives a Unity camera from a player body: Update turns mouse input into body yaw and camera
 * pitch, TickView advances smoothed per-tick state (eye height, FOV factor, walk distance, bob,
 * look sway, body yaw), and LateUpdate renders by blending each old/new pair with the controller's
 * RenderAlpha. Render places the camera for first-person or one of two third-person views, applies
 * bob and hurt tilt, and poses the first-person hand. MinecraftCameraCollision then shortens the
 * path from the body's eye to the wanted camera point by sweeping a small box against world shapes
 * in block units. Every entry point calls Initialize, which does nothing until playerBody is
 * assigned.
 */
using UnityEngine;

[DefaultExecutionOrder(150)]
public class MinecraftCamera : MonoBehaviour
{
    public enum CameraPerspective
    {
        FirstPerson,
        ThirdPersonBack,
        ThirdPersonFront
    }
    /// <summary>
    /// Both are overwritten: sensitivity from options on each Update, and the distance (in blocks,
    /// later multiplied by unitsPerBlock) reset to 4 in Initialize.
    /// </summary>
    public float mouseSensitivity = 2f, thirdPersonDistance = 4f;
    /// <summary>
    /// A mask value of 0 is passed to the collision query as -1.
    /// </summary>
    public LayerMask collisionMask = ~0;
    public bool viewBobbing = true;
    public float sprintFovMultiplier = 1.15f;
    /// <summary>
    /// Eye height is in blocks. Each old/current pair holds the value from the previous and latest
    /// tick so Render can interpolate between them.
    /// </summary>
    private float eye = 1.62f, oldEye = 1.62f;
    /// <summary>
    /// Multiplier on baseFov, where 1 leaves the configured FOV unchanged.
    /// </summary>
    private float fov = 1f, oldFov = 1f;
    private float baseFov = 70f;
    public float xRotation;
    private Transform model, hand, handProjection;
    private Camera cam;
    public Transform playerBody;
    public CameraPerspective currentPerspective = CameraPerspective.FirstPerson;
    private MinecraftPlayerController controller;
    private MinecraftPlayerStats stats;
    private MinecraftIntegrationManager manager;
    private float walk, oldWalk;
    private float bob, oldBob;
    private float xBob, oldXBob;
    private float yBob, oldYBob;
    /// <summary>
    /// javaYaw accumulates the negated body yaw by per-tick deltas, so it never wraps at 360.
    /// lastUnityYaw is the yaw seen at the last tick.
    /// </summary>
    private float javaYaw, lastUnityYaw;
    private float bodyYaw, oldBodyYaw;
    private float lookYaw, oldLookYaw;
    private SchoolMinecraft.DVec lastBodyPosition;
    private MinecraftCombat combat;
    private MinecraftDarknessView darkness;
    public Matrix4x4 FirstPersonMotion { get; private set; } = Matrix4x4.identity;
    private bool initialized;
    private readonly MinecraftCameraCollision cameraCollision = new MinecraftCameraCollision();
    public float RenderBodyYaw => Mathf.LerpAngle(oldBodyYaw, bodyYaw, controller != null ? controller.RenderAlpha : 1f);
    public float RenderLookYaw => Mathf.LerpAngle(oldLookYaw, lookYaw, controller != null ? controller.RenderAlpha : 1f);
    /// <summary>
    /// Idempotent setup. It finds the third-person model under the rig follower, or else under an
    /// object named MinecraftRig. The hand is moved under a new HandProjection child so Render can
    /// scale the projection without touching the hand's own pose.
    /// </summary>
    void Initialize()
    {
        if (initialized || playerBody == null) return;
        controller = playerBody.GetComponent<MinecraftPlayerController>();
        stats = playerBody.GetComponent<MinecraftPlayerStats>();
        manager = playerBody.GetComponent<MinecraftIntegrationManager>();
        combat = playerBody.GetComponent<MinecraftCombat>();
        cam = GetComponent<Camera>(); baseFov = MinecraftOptions.FieldOfView;
        darkness = GetComponent<MinecraftDarknessView>();
        if (darkness == null) darkness = gameObject.AddComponent<MinecraftDarknessView>();
        darkness.Initialize(playerBody);
        var renderedModel = Object.FindObjectOfType<MinecraftRigFollower>();
        if (renderedModel != null) model = renderedModel.transform.Find("MinecraftPlayerModel");
        if (model == null)
        {
            var rig = GameObject.Find("MinecraftRig");
            if (rig != null) model = rig.transform.Find("MinecraftPlayerModel");
        }
        hand = transform.Find("FirstPersonHand");
        if (hand != null)
        {
            handProjection = new GameObject("HandProjection").transform;
            handProjection.SetParent(transform, false);
            hand.SetParent(handProjection, false); hand.localScale = Vector3.one;
        }
        thirdPersonDistance = 4f;
        currentPerspective = CameraPerspective.FirstPerson;
        initialized = true;
        MinecraftFirstPersonRenderer.Ensure(this);
        ResetLookSway();
        UpdateVisibility();
    }
    private void OnEnable() { Initialize(); }
    public void SyncRotation(float pitch) { xRotation = Mathf.Clamp(pitch, -90f, 90f); }
    void Update()
    {
        Initialize();
        mouseSensitivity = MinecraftOptions.LookSensitivity;
        baseFov = MinecraftOptions.FieldOfView;
        viewBobbing = MinecraftVideoOptions.ViewBobbing;
        // Options above are still refreshed while input is ignored.
        if (controller == null || !controller.isActive || manager.InputBlocked) return;
        // Cycles FirstPerson, ThirdPersonBack, ThirdPersonFront, then back to FirstPerson.
        if (MinecraftOptions.GetKeyDown("perspective")) { currentPerspective = (CameraPerspective)(((int)currentPerspective+1)%3); UpdateVisibility(); }
        // Pitch is clamped to ±90. Yaw is applied to the body, not the camera.
        xRotation = Mathf.Clamp(xRotation - Input.GetAxis("Mouse Y") * mouseSensitivity * (MinecraftControlOptions.InvertMouse ? -1 : 1), -90, 90);
        playerBody.Rotate(Vector3.up * Input.GetAxis("Mouse X") * mouseSensitivity);
    }
    void UpdateVisibility()
    {
        bool first = currentPerspective == CameraPerspective.FirstPerson;
        // Spectators see neither the model nor the hand. Otherwise the model shows only in third
        // person and the hand only in first person.
        if (model != null) model.gameObject.SetActive(!first && (manager == null || !manager.isSpectator));
        if (hand != null) hand.gameObject.SetActive(first && (manager == null || !manager.isSpectator));
    }
    /// <summary>
    /// Advances one tick of state, saving each previous value first so Render blends from old to
    /// new.
    /// </summary>
    public void TickView()
    {
        Initialize();
        if (controller == null || controller.Simulation == null) return;
        darkness?.Tick();
        var physics = controller.Simulation;
        oldBodyYaw = bodyYaw;
        oldLookYaw = lookYaw;
        lookYaw = playerBody.eulerAngles.y;
        var movement = physics.position - lastBodyPosition;
        lastBodyPosition = physics.position;
        bodyYaw = TickBodyYaw(bodyYaw, lookYaw, movement, controller.TickSwingProgress > 0f,
            combat != null && combat.IsBlocking);
        oldXBob = xBob; oldYBob = yBob;
        float unityYaw = playerBody.eulerAngles.y;
        // DeltaAngle keeps wrap-around from causing jumps: yaw going from 359 to 1 counts as +2,
        // not -358.
        javaYaw -= Mathf.DeltaAngle(lastUnityYaw, unityYaw);
        lastUnityYaw = unityYaw;
        // The sway values close half the gap each tick. For example, if pitch jumps from 0 to 20,
        // xBob becomes 10 and then 15, so the lag that drives hand sway is 10 and then 5.
        xBob += (xRotation - xBob) * .5f; yBob += (javaYaw - yBob) * .5f;
        oldEye = eye; eye += (physics.EyeHeight - eye) * .5f;
        // MovementSpeed 0.1 gives speed 1 and a target of 1. A MovementSpeed of 0.13 gives 1.3 and
        // a target of 1.15, and flying multiplies the target by 1.1.
        oldFov = fov; float speed = physics.MovementSpeed / 0.1f;
        float target = (physics.flying ? 1.1f : 1f) * ((speed + 1f) / 2f);
        fov += (target - fov) * .5f;
        oldWalk = walk; walk += (float)System.Math.Sqrt(physics.lastMovement.HorizontalSquared) * .6f;
        // Bob targets horizontal speed capped at 0.1, or drops to 0 when airborne or dead. It
        // eases 40% of the way each tick.
        oldBob = bob; float targetBob = physics.onGround && stats != null && !stats.IsDead
            ? Mathf.Min(0.1f, (float)System.Math.Sqrt(physics.velocity.HorizontalSquared)) : 0f;
        bob += (targetBob - bob) * .4f;
    }
    void LateUpdate()
    {
        if (!initialized || controller == null || !controller.isActive || manager.WorldPaused) return;
        UpdateVisibility(); Render(false);
    }
    /// <summary>
    /// With snap, the raw body position and current values are used instead of interpolated ones.
    /// </summary>
    void Render(bool snap)
    {
        float scale = controller.unitsPerBlock; float amount = snap ? 1 : controller.RenderAlpha;
        Vector3 pivot = (snap ? playerBody.position : controller.RenderPosition) + Vector3.up * Mathf.Lerp(oldEye, eye, amount) * scale;
        Quaternion orientation = playerBody.rotation * Quaternion.Euler(xRotation, 0, 0);
        bool first = currentPerspective == CameraPerspective.FirstPerson;
        // The front view turns 180 degrees and negates pitch so the camera faces the player.
        if (currentPerspective == CameraPerspective.ThirdPersonFront) orientation = playerBody.rotation * Quaternion.Euler(-xRotation, 180, 0);
        // FovEffects blends between no change and the speed factor. An underwater head narrows the
        // view by a fixed factor.
        cam.fieldOfView = baseFov * Mathf.Lerp(1f, Mathf.Lerp(oldFov, fov, amount), MinecraftVideoOptions.FovEffects) * (controller.HeadUnderwater ? 0.85714287f : 1f);
        float tangent = Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * .5f);
        // This is the distance to a frustum corner at unit depth. Dividing the near distance by it
        // keeps near-plane corners within desiredNear of the eye. For example, at 70° and 16:9
        // this is about 1.744, giving 0.057×scale, which is then capped at 0.05×scale.
        float diagonal = Mathf.Sqrt(1 + tangent * tangent * (1 + cam.aspect * cam.aspect));
        float desiredNear = .1f * scale; cam.nearClipPlane = Mathf.Max(.001f, Mathf.Min(.05f * scale, desiredNear / diagonal));
        float backwardsWalk = BackwardsInterpolatedWalkDistance(oldWalk, walk, amount);
        float currentBob = viewBobbing ? Mathf.Lerp(oldBob, bob, amount) : 0;
        // For example, hurtTime 0.42 gives (0.84)^4≈0.5 and sin≈1, so about 14 degrees. hurtTime
        // 0.5 gives sin(π)=0. The DamageTilt option scales the result.
        float hurtTilt = stats != null && stats.hurtTime > 0 ? 14 * Mathf.Sin(Mathf.Pow(stats.hurtTime / .5f, 4) * Mathf.PI) * MinecraftVideoOptions.DamageTilt : 0;
        // Adds yaw turned since the last tick so sway reacts within the frame.
        float currentYaw = javaYaw - Mathf.DeltaAngle(lastUnityYaw, playerBody.eulerAngles.y);
        FirstPersonMotion = first ? EvaluateFirstPersonMotion(backwardsWalk, currentBob, hurtTilt,
            xRotation - Mathf.Lerp(oldXBob, xBob, amount), currentYaw - Mathf.Lerp(oldYBob, yBob, amount)) : Matrix4x4.identity;
        Matrix4x4 viewRoot;
        if (!first)
        {
            // Third person pushes the pivot back along the view direction, 8 blocks when riding a
            // happy ghast.
            Vector3 behindBody = -(orientation * Vector3.forward);
            var entityWorld = controller.GetComponent<MinecraftEntityWorld>();
            float distance = (entityWorld?.IsRidingHappyGhast ?? false ? 8f : thirdPersonDistance) * scale;
            pivot += behindBody * distance;
        }
        // The inverse bob matrix's translation column becomes a camera offset in view space,
        // scaled to world units.
        viewRoot = EvaluateViewMotion(backwardsWalk, currentBob, hurtTilt).inverse;
        Vector3 ideal = pivot + orientation * (Vector3)viewRoot.GetColumn(3) * scale;
        // Collision starts from the body's current, uninterpolated eye, and spectators skip it.
        Vector3 target = playerBody.position + Vector3.up * controller.EyeHeight * scale;
        Vector3 safe = manager.isSpectator ? ideal : cameraCollision.Resolve(controller, target, ideal, desiredNear,
            collisionMask.value == 0 ? -1 : collisionMask.value);
        transform.SetPositionAndRotation(safe, orientation * Quaternion.LookRotation(
            (Vector3)viewRoot.GetColumn(2), (Vector3)viewRoot.GetColumn(1)));
        if (hand != null & first)
        {
            Matrix4x4 handMotion = FirstPersonMotion * MinecraftHandPose.Evaluate(controller.swingProgress);
            hand.localPosition = handMotion.GetColumn(3);
            hand.localRotation = Quaternion.LookRotation(handMotion.GetColumn(2), handMotion.GetColumn(1));
            // The scale keeps the hand the same on-screen size as at 70° FOV. For example, at 90°
            // it is tan45/tan35≈1.43.
            float aspect = Mathf.Tan(cam.fieldOfView*Mathf.Deg2Rad/2)/Mathf.Tan(35*Mathf.Deg2Rad);
            handProjection.localScale = new Vector3(aspect,aspect,1);
        }
    }
    /// <summary>
    /// Built from the unsmoothed eye and pitch, ignoring perspective and bob.
    /// </summary>
    public Ray InteractionRay()
    {
        Initialize();
        return new Ray(playerBody.position+Vector3.up*controller.EyeHeight*controller.unitsPerBlock,playerBody.rotation*Quaternion.Euler(xRotation,0,0)*Vector3.forward);
    }
    /// <summary>
    /// Clears all smoothing so the next frames start from rest, then renders at once.
    /// </summary>
    public void SnapToTarget()
    {
        Initialize();
        if (controller == null) return;
        eye = oldEye = controller.EyeHeight;
        bob = oldBob = 0;
        walk = oldWalk = 0;
        fov = oldFov = 1;
        ResetLookSway();
        Render(true);
    }
    void ResetLookSway()
    {
        lastUnityYaw = playerBody != null ? playerBody.eulerAngles.y : 0f;
        // With javaYaw equal to the sway values, both sway deltas start at zero.
        javaYaw = yBob = oldYBob = -lastUnityYaw;
        xBob = oldXBob = xRotation;
        bodyYaw = oldBodyYaw = lookYaw = oldLookYaw = lastUnityYaw;
        lastBodyPosition = controller != null && controller.Simulation != null ? controller.Simulation.position : default;
    }

    /// <summary>
    /// Above 0.05 blocks of horizontal movement per tick, the body aims along movement. When
    /// movement is 95–265 degrees off the look direction it faces the reverse, for walking
    /// backwards. It eases 30% toward the target, then clamps to within 50 degrees of look, or 15
    /// when blocking. For example, standing with body 0 and look 80 gives 80-50=30.
    /// </summary>
    public static float TickBodyYaw(float body, float look, SchoolMinecraft.DVec movement,
        bool swinging, bool blocking)
    {
        float target = body;
        if (movement.HorizontalSquared > 0.0025f)
        {
            float movementYaw = (float)System.Math.Atan2(movement.z, movement.x) * Mathf.Rad2Deg - 90f;
            float lookDelta = Mathf.Abs(Mathf.DeltaAngle(0f, -look) - movementYaw);
            target = -(lookDelta > 95f && lookDelta < 265f ? movementYaw - 180f : movementYaw);
        }
        if (swinging) target = look;
        body += Mathf.DeltaAngle(body, target) * 0.3f;
        float difference = Mathf.DeltaAngle(body, look);
        float allowed = blocking ? 15f : 50f;
        if (Mathf.Abs(difference) > allowed) body += difference - Mathf.Sign(difference) * allowed;
        return body;
    }
    /// <summary>
    /// Adds hand sway of a tenth of the lag. For example, a pitch lag of 10 turns the hand -1
    /// degree about x.
    /// </summary>
    public static Matrix4x4 EvaluateFirstPersonMotion(float backwardsWalk, float amount, float hurtTilt,
        float pitchDelta, float javaYawDelta)
    {
        return EvaluateViewMotion(backwardsWalk, amount, hurtTilt)
            * Matrix4x4.Rotate(Quaternion.AngleAxis(-pitchDelta * 0.1f, Vector3.right))
            * Matrix4x4.Rotate(Quaternion.AngleAxis(-javaYawDelta * 0.1f, Vector3.up));
    }
    /// <summary>
    /// Phase advances π per unit of walk. Sideways sway is 0.5×amount×sin, and the downward dip is
    /// amount×|cos|. The roll of 3×amount×sin and pitch of 5×amount×|cos(phase-0.2)| are in
    /// degrees, with hurt tilt applied outermost. For example, at amount 0.1 and phase π/2: x 0.05,
    /// roll 0.3.
    /// </summary>
    public static Matrix4x4 EvaluateViewMotion(float backwardsWalk, float amount, float hurtTilt)
    {
        float phase = backwardsWalk * Mathf.PI;
        Vector3 translation = new Vector3(SchoolMinecraft.MinecraftPhysics.Sin(phase) * amount * 0.5f,
            -Mathf.Abs(SchoolMinecraft.MinecraftPhysics.Cos(phase) * amount), 0);
        float roll = SchoolMinecraft.MinecraftPhysics.Sin(phase) * amount * 3;
        float pitch = Mathf.Abs(SchoolMinecraft.MinecraftPhysics.Cos(phase - .2f) * amount) * 5;
        return Matrix4x4.Rotate(Quaternion.AngleAxis(-hurtTilt, Vector3.forward))
            * Matrix4x4.Translate(translation)
            * Matrix4x4.Rotate(Quaternion.AngleAxis(roll, Vector3.forward))
            * Matrix4x4.Rotate(Quaternion.AngleAxis(-pitch, Vector3.right));
    }
    /// <summary>
    /// Extrapolates from current rather than lerping, then negates. For example, previous 1,
    /// current 1.5 and partialTick 0.5 give -1.75.
    /// </summary>
    public static float BackwardsInterpolatedWalkDistance(float previous, float current, float partialTick)
    {
        return -(current + (current - previous) * partialTick);
    }
}

public sealed class MinecraftCameraCollision
{
    private readonly System.Collections.Generic.List<SchoolMinecraft.DBox> shapes = new System.Collections.Generic.List<SchoolMinecraft.DBox>();

    /// <summary>
    /// Works in block units with the scale floored at 0.01. It sweeps a box of half-size radius
    /// around the eye and takes the smallest hit fraction over all shapes found near the path. It
    /// returns desired unchanged when there is no world.
    /// </summary>
    public Vector3 Resolve(MinecraftPlayerController controller, Vector3 eye, Vector3 desired,
        float radius, int layerMask)
    {
        if (controller == null || controller.World == null) return desired;
        double scale = System.Math.Max(.01, controller.unitsPerBlock);
        double safeRadius = radius / scale;
        var start = new SchoolMinecraft.DVec(eye.x / scale, eye.y / scale, eye.z / scale);
        var movement = new SchoolMinecraft.DVec(
            (desired.x - eye.x) / scale, (desired.y - eye.y) / scale, (desired.z - eye.z) / scale);
        var inset = new SchoolMinecraft.DVec(safeRadius, safeRadius, safeRadius);
        var camera = new SchoolMinecraft.DBox(start - inset, start + inset);
        var search = camera.Expand(movement);
        // The list is cleared and reused on each call.
        shapes.Clear();
        controller.World.GetCameraShapes(search, shapes, layerMask);
        double fraction = 1.0;
        foreach (var shape in shapes)
            fraction = System.Math.Min(fraction, shape.detail is MinecraftOrientedShape oriented
                ? oriented.CameraSweepFraction(camera, movement) : SweepFraction(start, movement, shape, safeRadius));
        double length = System.Math.Sqrt(movement.LengthSquared);
        // Backs off 0.002 blocks along the path. For example, a hit at 0.5 over 4 blocks becomes
        // 0.4995, never below 0.
        if (fraction < 1 && length > 1e-10) fraction = System.Math.Max(0, fraction - 0.002 / length);
        return eye + (desired - eye) * (float)fraction;
    }

    /// <summary>
    /// Slab test of the start point against the box grown by radius on each side. It returns the
    /// entry fraction in [0,1], or 1 for no hit.
    /// </summary>
    private static double SweepFraction(SchoolMinecraft.DVec start, SchoolMinecraft.DVec movement,
        SchoolMinecraft.DBox shape, double radius)
    {
        double enter = double.NegativeInfinity, leave = double.PositiveInfinity;
        bool inside = true;
        for (int axis = 0; axis < 3; axis++)
        {
            double origin = start.Get(axis), velocity = movement.Get(axis);
            double min = shape.min.Get(axis) - radius, max = shape.max.Get(axis) + radius;
            inside &= origin > min + 1e-7 && origin < max - 1e-7;
            // Without motion on this axis, a start outside the slab can never hit.
            if (System.Math.Abs(velocity) < 1e-12) { if (origin <= min || origin >= max) return 1; continue; }
            double t0 = (min - origin) / velocity, t1 = (max - origin) / velocity;
            if (t0 > t1) { double old = t0; t0 = t1; t1 = old; }
            enter = System.Math.Max(enter, t0); leave = System.Math.Min(leave, t1);
            if (enter > leave) return 1;
        }
        if (leave < 0 || enter > 1) return 1;
        // A start strictly inside is blocked, with 0, only if the end stays inside too, so moving
        // out is allowed. For example, start x 0, move 4, box 2–3 with radius 0.1 enters at 0.475.
        if (inside)
        {
            var end = start + movement;
            return end.x > shape.min.x - radius && end.x < shape.max.x + radius
                && end.y > shape.min.y - radius && end.y < shape.max.y + radius
                && end.z > shape.min.z - radius && end.z < shape.max.z + radius ? 0 : 1;
        }
        return enter < 0 ? 1 : enter;
    }
}
