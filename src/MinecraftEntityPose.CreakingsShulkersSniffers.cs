/*
 * Poses Minecraft entity models every frame from an actor's state, for creakings, drowned,
 * endermites, phantoms, shulkers and sniffers, alongside the shared bone, renderer and cache
 * fields this partial class declares. Most animators use the same three steps: BeginSourcePose for
 * a model kind, then angle, offset or clip calls, then CommitSourcePose. Each one first works out
 * the fraction of the current tick from the render age and the actor's integer age, and uses that
 * fraction to blend old and new head yaw and walk values. Extra parts are built lazily on first
 * use and registered with the actor's health component: creaking eyes, phantom eyes and the
 * drowned outer layer.
 */
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;
using TMPro;

public sealed partial class MinecraftEntityPose : MonoBehaviour {
    /// <summary>
    /// Keeps each bone's rest rotation and position, so animators such as AnimateEndermite can add
    /// offsets to the rest pose instead of stacking them on last frame's result.
    /// </summary>
    struct Bone { public string name; public Transform transform; public Quaternion rotation; public Vector3 position; }
    readonly List<Bone> bones = new List<Bone>();
    readonly List<MeshRenderer> aquaticBase = new List<MeshRenderer>();
    readonly List<MeshRenderer> fishPattern = new List<MeshRenderer>();
    readonly Dictionary<string, Transform> bossBones = new Dictionary<string, Transform>();
    readonly List<MeshRenderer> bossBase = new List<MeshRenderer>();
    readonly List<MeshRenderer> bossArmor = new List<MeshRenderer>();
    readonly List<Mesh> bossOwnedMeshes = new List<Mesh>();
    readonly List<MeshRenderer> companionBase = new List<MeshRenderer>();
    readonly List<MeshRenderer> passiveBase = new List<MeshRenderer>();
    readonly List<MeshRenderer> llamaDecor = new List<MeshRenderer>();
    readonly List<GameObject> mushrooms = new List<GameObject>();
    readonly List<MeshRenderer> rideableRenderers = new List<MeshRenderer>();
    /// <summary>
    /// Static caches are shared by every pose instance and keyed by name, so each material or mesh
    /// is built only once per key.
    /// </summary>
    static readonly Dictionary<string, Material> aquaticMaterials = new Dictionary<string, Material>(), specialMaterials = new Dictionary<string, Material>();
    static readonly Dictionary<string, Mesh> aquaticPatternMeshes = new Dictionary<string, Mesh>();
    static readonly float[] GuardianSpikeX = { 0, 0, 8, -8, -8, 8, 8, -8, 0, 0, 8, -8 },
        GuardianSpikeY = { -8, -8, -8, -8, 0, 0, 0, 0, 8, 8, 8, 8 },
        GuardianSpikeZ = { 8, -8, 0, 0, -8, -8, 8, 8, 8, -8, 0, 0 };
    static readonly int[] FishColors = { 16383998, 16351261, 13061821, 3847130, 16701501, 8439583,
        15961002, 4673362, 10329495, 1481884, 8991416, 3949738, 8606770, 6192150, 11546150, 1908001 };
    static readonly string[] CompanionHind = { "right_hind_leg", "left_hind_leg" },
        CompanionFront = { "right_front_leg", "left_front_leg" },
        RabbitTextures = { "brown", "white", "black", "white_splotched", "gold", "salt" };
    static readonly Dictionary<string, Mesh> companionMeshes = new Dictionary<string, Mesh>(), decorMeshes = new Dictionary<string, Mesh>();
    readonly List<SimpleBone> simpleBones = new List<SimpleBone>();
    sealed class CompanionLayer {
        public Transform root;
        public readonly Dictionary<string, Transform> parts = new Dictionary<string, Transform>();
        public readonly List<MeshRenderer> renderers = new List<MeshRenderer>();
    }
    sealed class SimpleBone { public Bone bone; public Vector3 sourceRotation; }
    /// <summary>
    /// HorseMarkings starts with null, so index 0 stands for no marking texture at all.
    /// </summary>
    static readonly string[] HorseColors = { "white", "creamy", "chestnut", "brown", "black", "gray", "darkbrown" },
        HorseMarkings = { null, "white", "whitefield", "whitedots", "blackdots" };
    static readonly Dictionary<string, Mesh> wildlifeWeaponMeshes = new Dictionary<string, Mesh>();
    static readonly Dictionary<string, Material> wildlifeWeaponMaterials = new Dictionary<string, Material>();
    static readonly Dictionary<string, Mesh> witchPotionMeshes = new Dictionary<string, Mesh>();
    static readonly Dictionary<string, Material> witchPotionMaterials = new Dictionary<string, Material>();
    static readonly Dictionary<string, string> villagerHats = new Dictionary<string, string>();
    static readonly Dictionary<string, Material> villagerMaterials = new Dictionary<string, Material>();
    [System.Serializable] sealed class VillagerHat { public string texture, hat; }
    [System.Serializable] sealed class VillagerHats { public VillagerHat[] hats; }
    sealed class SourceBone {
        public Transform transform;
        public Vector3 origin, angles, position, rotation, scale;
        public float baseScale;
    }
    static readonly Dictionary<string, GenericSourceAnimation> sourceAnimations = new Dictionary<string, GenericSourceAnimation>();
    /// <summary>
    /// This format marks smoothing with a catmull flag, while SourceFrame below carries an
    /// interpolation string instead.
    /// </summary>
    [System.Serializable] sealed class GenericSourceFrame { public float time; public float[] value; public bool catmull; }
    [System.Serializable] sealed class GenericSourceChannel { public string bone, target; public GenericSourceFrame[] frames; }
    [System.Serializable] sealed class GenericSourceAnimation { public string id; public float length; public bool loop; public GenericSourceChannel[] channels; }
    [System.Serializable] sealed class GenericSourceAnimationCatalog { public GenericSourceAnimation[] animations; }
    /// <summary>
    /// Not serialized, so Unity leaves this runtime bone lookup alone when it saves the component.
    /// </summary>
    [System.NonSerialized] Dictionary<string, SourceBone> sourceBones = new Dictionary<string, SourceBone>();
    [System.Serializable] sealed class SourceFrame { public float time; public float[] value; public string interpolation; }
    [System.Serializable] sealed class SourceChannel { public string bone, target; public SourceFrame[] frames; }
    [System.Serializable] sealed class SourceAnimation { public string id; public float length; public bool looping; public SourceChannel[] channels; }
    [System.Serializable] sealed class SourceAnimations { public SourceAnimation[] animations; }
    static readonly Dictionary<string, SourceAnimation> wardenAnimations = new Dictionary<string, SourceAnimation>();
    static readonly Dictionary<string, Material> UtilityTranslucent = new Dictionary<string, Material>();
    readonly List<SpecialBone> specialBones = new List<SpecialBone>();
    readonly Dictionary<string, SpecialBone> specialBoneNames = new Dictionary<string, SpecialBone>();
    sealed class SpecialBone {
        public string name; public Transform transform;
        public Vector3 basePosition, baseRotation, position, rotation, scale;
        public MeshRenderer renderer;
    }
    sealed class EmissivePart { public MeshRenderer renderer; public string layer; }
    readonly List<EmissivePart> emissiveParts = new List<EmissivePart>();
    int golemCrackStage = -1;
    readonly List<MeshRenderer> wildBaseRenderers = new List<MeshRenderer>();
    /// <summary>
    /// Holds the last shulker color applied to the materials, so AnimateShulker swaps materials
    /// only when the color changes.
    /// </summary>
    int renderedShulkerColor = -1;
    static readonly Dictionary<Texture2D, Mesh> wildItemMeshes = new Dictionary<Texture2D, Mesh>();
    static readonly string[] WildLegs = { "right_hind_leg", "left_hind_leg", "right_front_leg", "left_front_leg" };
    public void AnimateCreaking(MinecraftEntityWorld.Actor a, float age) {
        if (Kind != "creaking") return;
        BeginSourcePose("creaking");
        // Fraction of the way through the current tick: with actor age 100 and render age 99.4
        // this gives 0.4, and values outside 0 to 1 are clamped.
        float frame = Mathf.Clamp01(age - (a.age - 1));
        SourcePoseAngle("head", 1, -Mathf.LerpAngle(a.headYawOld, a.headYaw, frame) * Mathf.Deg2Rad);
        // The walk position is moved back by the unfinished part of a tick, and the blended speed
        // becomes the clip weight, capped at 1.
        if (a.CreakingCanMove) ApplySourceAnimation("creaking/creaking_walk", (a.walk - a.walkSpeed * (1 - frame)) * .05f, Mathf.Min(Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, frame), 1));
        // The attack clip plays for 15 ticks after it starts and the invulnerable sway for 8. Tick
        // counts are scaled by 0.05 to get clip time.
        if (a.age - a.CreakingAttackStart < 15) ApplySourceAnimation("creaking/creaking_attack", (age - a.CreakingAttackStart) * .05f);
        if (a.age - a.CreakingSwayStart < 8) ApplySourceAnimation("creaking/creaking_invulnerable", (age - a.CreakingSwayStart) * .05f);
        if (a.CreakingTearingDown) ApplySourceAnimation("creaking/creaking_death", (age - a.CreakingDeathStart) * .05f);
        CommitSourcePose();
        // The eyes are built only once and copy the head bone's mesh under an emissive material.
        // If the head has no MeshFilter, no eyes are made and the search runs again on the next
        // call.
        if (creakingEyes == null) {
            if (creakingEyesMaterial == null) creakingEyesMaterial = new Material(Resources.Load<Shader>("MinecraftEntityEmissive")) { mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/creaking_eyes"), name = "Creaking eyes" };
            foreach (var bone in bones) if (bone.name == "head") {
                var mesh = bone.transform.GetComponent<MeshFilter>();
                if (mesh == null) break;
                creakingEyes = new GameObject("Creaking eyes").transform;
                creakingEyes.SetParent(bone.transform, false);
                creakingEyes.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                var eyeRenderer = creakingEyes.gameObject.AddComponent<MeshRenderer>();
                eyeRenderer.sharedMaterial = creakingEyesMaterial;
                a.health.RegisterVisualRenderer(eyeRenderer);
                break;
            }
        }
        // While tearing down, the eyes follow the separate CreakingEyes flag; at other times they
        // show only while the creaking is active.
        if (creakingEyes != null) creakingEyes.gameObject.SetActive(a.CreakingTearingDown ? a.CreakingEyes : a.CreakingActive);
    }
    public void AnimateDrowned(MinecraftEntityWorld.Actor a, float age, bool overlay = false) {
        if (a.definition.id != "minecraft:drowned") return;
        BeginSourcePose(Kind);
        float frame = Mathf.Clamp01(age - (a.age - 1)), walk = a.walk - a.walkSpeed * (1 - frame), speed = Mathf.Min(1, Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, frame));
        // Swing runs from 0 to 1 over six ticks of WildlifeSwingTicks. For example, 3 ticks left
        // at frame 0.5 gives 1 - 2.5/6 ≈ 0.58.
        float swing = a.WildlifeSwingTicks > 0 ? 1 - (a.WildlifeSwingTicks - frame) / 6 : 0;
        // Adults always use the right-arm pose; babies use it only when they have no weapon.
        bool right = !a.IsBaby || a.WildlifeWeapon == null;
        // Both arms get the raise. Its base tilt is steeper with a target (-π/1.5) than without
        // one (-π/2.25), and it is zero when right is false. Thrust pushes the arms apart in
        // opposite directions through across.
        float thrust = MinecraftPhysics.Sin(swing * Mathf.PI), raise = (right ? -Mathf.PI / (a.HasPlayerTarget || a.TargetEntity != null ? 1.5f : 2.25f) : 0) + thrust * 1.2f - MinecraftPhysics.Sin((1 - (1 - swing) * (1 - swing)) * Mathf.PI) * .4f, across = .1f - (right ? thrust : -thrust) * .6f;
        SourcePoseAngle("head", 1, -Mathf.LerpAngle(a.headYawOld, a.headYaw, frame) * Mathf.Deg2Rad);
        SourcePoseRotation("right_arm", new Vector3(raise, -across, 0));
        SourcePoseRotation("left_arm", new Vector3(raise, across, 0));
        // The legs swing half a cycle apart (offset π), with amplitude 1.4 scaled by walk speed.
        SourcePoseAngle("right_leg", 0, MinecraftPhysics.Cos(walk * .6662f) * 1.4f * speed);
        SourcePoseAngle("left_leg", 0, MinecraftPhysics.Cos(walk * .6662f + Mathf.PI) * 1.4f * speed);
        // Throwing and swimming poses are set after the base pose, so within this call they are
        // the last values given for those bones.
        if (a.DrownedThrowing) SourcePoseRotation("right_arm", new Vector3(-Mathf.PI, 0, 0));
        if (a.DrownedSwimming) {
            float scull = MinecraftPhysics.Sin(age * .1f);
            SourcePoseRotation("right_arm", new Vector3(-2.5132742f + .35f * scull, 0, -.15f));
            SourcePoseRotation("left_arm", new Vector3(-2.5132742f - .35f * scull, 0, .15f));
            SourcePoseAngle("right_leg", 0, MinecraftPhysics.Cos(walk * .6662f) * 1.4f * speed + .55f * scull);
            SourcePoseAngle("left_leg", 0, MinecraftPhysics.Cos(walk * .6662f + Mathf.PI) * 1.4f * speed - .55f * scull);
        }
        CommitSourcePose();
        // The outer layer animates itself by calling this method with overlay true, and this
        // return stops it from building a layer of its own.
        if (overlay) return;
        if (drownedOverlay == null) {
            // The layer is scaled by the ratio of body bounds height to actor height, so it fits
            // the body it covers.
            drownedOverlay = MinecraftEntityModels.Create(transform, a.IsBaby ? "drowned_baby_outer_layer" : "drowned_outer_layer",
                a.health.BodyBounds.size.y / a.Height);
            foreach (var r in drownedOverlay.GetComponentsInChildren<MeshRenderer>()) {
                r.sharedMaterial = MinecraftEntityModels.Material("drowned_outer_layer");
                a.health.RegisterVisualRenderer(r);
            }
        }
        drownedOverlay.AnimateDrowned(a, age, true);
        // The weapon is updated only from the main model, because the overlay call has already
        // returned above.
        if (a.WildlifeWeapon != null && !a.WildlifeWeapon.IsEmpty) UpdateWildlifeWeapon(a);
    }
    public void AnimateEndermite(float age) {
        foreach (var bone in bones) if (bone.name.StartsWith("segment")
            && int.TryParse(bone.name.Substring(7), out int segment)) {
            // Each segment lags the one before by 0.15π. The twist grows with distance from
            // segment 2: segment 0 swings three times as far as segment 2, and segment 2 has no
            // sideways shift at all.
            float phase = age * .9f + segment * .15f * Mathf.PI,
                rotation = MinecraftPhysics.Cos(phase) * Mathf.PI * .01f * (1 + Mathf.Abs(segment - 2)),
                scale = MinecraftPhysics.Sin(phase) * Mathf.PI * .1f * Mathf.Abs(segment - 2);
            // The sideways shift is divided by 16 before it is added to the rest position.
            bone.transform.localPosition = bone.position + Vector3.right * scale / 16;
            bone.transform.localRotation = Quaternion.Euler(0, -rotation * Mathf.Rad2Deg, 0);
        }
    }
    public void AnimatePhantom(MinecraftEntityWorld.Actor a, float age) {
        if (Kind != "phantom") return;
        BeginSourcePose("phantom");
        // The instance ID shifts the phase so phantoms flap out of step. The angle advances
        // 7.448451 degrees per tick, and wrapping it in double precision keeps large IDs exact.
        float index = (float)((a.health.GetInstanceID() * 3d + age) * 7.448451 * System.Math.PI / 180 % (2 * System.Math.PI)),
            wing = MinecraftPhysics.Cos(index) * 16 * Mathf.Deg2Rad;
        SourcePoseAngle("left_wing_base", 2, wing);
        SourcePoseAngle("left_wing_tip", 2, wing);
        SourcePoseAngle("right_wing_base", 2, -wing);
        SourcePoseAngle("right_wing_tip", 2, -wing);
        // 5 + 5·cos gives 0 to 10, so the tail tilts between 0 and -10 degrees.
        float tail = -(5 + MinecraftPhysics.Cos(index * 2) * 5) * Mathf.Deg2Rad;
        SourcePoseAngle("tail_base", 0, tail);
        SourcePoseAngle("tail_tip", 0, tail);
        CommitSourcePose();
        // Each size step adds 15%: PhantomSize 2 gives scale 1.3.
        transform.localScale = Vector3.one * (1 + .15f * a.PhantomSize);
        transform.localRotation = Quaternion.Euler(-a.PhantomPitch, 0, 0);
        // The eye overlays are built only once per pose. Every bone with a MeshFilter gets its own
        // copy of its mesh under the emissive material.
        if (phantomEyesReady) return;
        phantomEyesReady = true;
        if (phantomEyesMaterial == null) phantomEyesMaterial = new Material(Resources.Load<Shader>("MinecraftEntityEmissive"))
            { mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/phantom_eyes"), name = "Phantom eyes" };
        // One/One blending adds the eye texture to what is already drawn.
        phantomEyesMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        phantomEyesMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
        foreach (var bone in bones) {
            var mesh = bone.transform.GetComponent<MeshFilter>();
            if (mesh == null) continue;
            var eyes = new GameObject("Phantom eyes");
            eyes.transform.SetParent(bone.transform, false);
            eyes.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
            var eyeRenderer = eyes.AddComponent<MeshRenderer>();
            eyeRenderer.sharedMaterial = phantomEyesMaterial;
            a.health.RegisterVisualRenderer(eyeRenderer);
        }
    }
    public void AnimateShulker(MinecraftEntityWorld.Actor a, float age) {
        if (a.definition.id != "minecraft:shulker") return;
        float size = a.health.BodyBounds.size.x;
        size = 2.5f;
        Vector3[] faces = { Vector3.down, Vector3.up, Vector3.back, Vector3.forward, Vector3.left, Vector3.right };
        // The model's up axis is turned to point against the attach face. The index is clamped to
        // 0–5, so it stays inside faces.
        var face = Quaternion.FromToRotation(Vector3.up, -faces[Mathf.Clamp(a.ShulkerAttachFace, 0, 5)]);
        transform.localRotation = face;
        // Rotates around a point half the size above the origin. With size 2.5 and face 1 (up),
        // the 180° turn gives a position of 1.25 - (-1.25) = 2.5 upward.
        transform.localPosition = Vector3.up * .5f * size - face * (Vector3.up * .5f * size);
        BeginSourcePose("shulker");
        // At open 0 the phase is 0.5π, lift is 1 and the lid offset is 16 + 8 - 24 = 0. At open 1
        // the lift is -1, so the offset is -16 plus tremor. Tremor starts once open passes 0.5.
        float open = Mathf.Lerp(a.ShulkerOpenOld, a.ShulkerOpen, Mathf.Clamp01(age - (a.age - 1))),
            phase = (.5f + open) * Mathf.PI, lift = MinecraftPhysics.Sin(phase),
            tremor = phase > Mathf.PI ? MinecraftPhysics.Sin(age * .1f) * .7f : 0;
        SourcePoseOffset("lid", Vector3.up * (16 + lift * 8 + tremor - 24));
        // The lid turns only above 0.3 open. At open 0.5, lift is 0, which gives (−1)^4·π/8 = π/8.
        SourcePoseAngle("lid", 1, open > .3f ? Mathf.Pow(-1 + lift, 4) * Mathf.PI * .125f : 0);
        SourcePoseAngle("head", 1, -a.headYaw * Mathf.Deg2Rad);
        CommitSourcePose();
        if (renderedShulkerColor != a.ShulkerColor) {
            renderedShulkerColor = a.ShulkerColor;
            // Colors 0–15 pick a dye suffix, such as "shulker_" + Dyes[3]. Any other value uses
            // the plain shulker material.
            string id = a.ShulkerColor >= 0 && a.ShulkerColor < 16 ? MinecraftCompanionData.Dyes[a.ShulkerColor] : null;
            foreach (var renderer in GetComponentsInChildren<MeshRenderer>())
                renderer.sharedMaterial = MinecraftEntityModels.Material(id == null ? "shulker" : "shulker_" + id);
        }
    }
    public void AnimateSniffer(MinecraftEntityWorld.Actor a, float age) {
        if (a.definition.id != "minecraft:sniffer") return;
        float frame = Mathf.Clamp01(age - (a.age - 1)),
            walk = (a.walk - a.walkSpeed * (1 - frame)) * (a.IsBaby ? 3 : 1),
            speed = Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, frame);
        BeginSourcePose(a.IsBaby ? "sniffer_baby" : "sniffer");
        SourcePoseAngle("head", 1, -Mathf.LerpAngle(a.headYawOld, a.headYaw, frame) * Mathf.Deg2Rad);
        // The searching state replaces the walk loop with the search loop. Weight min(speed·100,
        // 1) reaches full strength once speed is 0.01.
        ApplySourceAnimation("sniffer/" + (a.snifferState == "searching" ? "sniffer_sniff_search" : "sniffer_walk"),
            walk * .05f * 9, Mathf.Min(speed * 100, 1));
        // A state not named here maps to null, and then no extra clip is applied.
        string state = a.snifferState == "digging" ? "sniffer_dig" : a.snifferState == "sniffing" ? "sniffer_longsniff" :
            a.snifferState == "rising" ? "sniffer_stand_up" : a.snifferState == "feeling_happy" ? "sniffer_happy" :
            a.snifferState == "scenting" ? "sniffer_sniffsniff" : null;
        // Clip time is the number of ticks since the state began divided by 20.
        if (state != null) ApplySourceAnimation("sniffer/" + state, (age - a.snifferStateStart) / 20);
        // Babies always get the baby_transform clip at time 0, added on top of the other clips.
        if (a.IsBaby) ApplySourceAnimation("sniffer/baby_transform", 0);
        CommitSourcePose();
    }
}
