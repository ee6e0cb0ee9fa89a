/*
 * Poses entity models each frame from simulation actor state. It covers the villager's unhappy
 * head shake and its placement when sleeping in a bed, the wild passive mobs (bee, armadillo, fox,
 * panda, polar bear, parrot and allay) and the breeze. The wild and breeze paths put their bone
 * edits between BeginSourcePose and CommitSourcePose, and species helpers adjust sourceBones
 * angles, offsets and visibility in between. After the commit, a held-item mesh is attached to a
 * bone that has already been posed. Most interpolation uses the fraction of the current tick that
 * has elapsed, clamp01(age - (a.age - 1)), to blend each Old value toward its current value.
 */
using UnityEngine;
using System;
using SchoolMinecraft;
/// <summary>
/// Animates the entity geometry exported from Minecraft 26.3.
/// </summary>
public sealed partial class MinecraftEntityPose : MonoBehaviour {
    /// <summary>
    /// Resets the model's own transform on every call, so an earlier bed placement does not carry
    /// over once the villager wakes. Non-villager models return before the reset.
    /// </summary>
    public void AnimateVillager(MinecraftEntityWorld.Actor a, float age) {
        if (Kind != "villager") return;

        transform.localPosition = Vector3.zero; transform.localRotation = Quaternion.identity;
        // An unhappy villager shakes its head. Pitch is fixed at 0.4 rad, yaw is the negated
        // interpolated head yaw, and roll swings by 0.3·sin(0.45·age). For example, at age 10,
        // sin(4.5) ≈ -0.98, which gives a roll of about -0.29 rad.
        if (a.villagerUnhappy > 0) foreach (Bone b in bones) if (b.name == "head")
                b.transform.localRotation = JavaSpecialRotation(new Vector3(.4f,
                    -Mathf.LerpAngle(a.headYawOld, a.headYaw, Mathf.Clamp01(age - (a.age - 1))) * Mathf.Deg2Rad,
                    .3f * MinecraftPhysics.Sin(.45f * age)));
        // The head shake alone applies unless the villager is sleeping.
        if (!a.VillagerSleeping) return; var d = a.VillagerBedDirection;
        // Maps the bed direction to a yaw: +z gives 90, -x gives 0, -z gives 270, and anything
        // else, including +x or a zero vector, falls through to 180. Babies use half the adult
        // height value.
        float y = d.z > 0 ? 90 : d.x < 0 ? 0 : d.z < 0 ? 270 : 180, s = a.IsBaby ? .81f : 1.62f;
        var p = transform.parent.rotation;
        // The offset is built in world space along the reverse bed direction and then rotated by
        // the inverse of the parent rotation, so it stays aligned with the bed however the parent
        // is turned. For an adult the length is (1.62 - 0.1)·2.5 = 3.8 units.
        transform.localPosition = Quaternion.Inverse(p) * (-d * (s - .1f) * 2.5f);
        // A19 rotates the model by the bed yaw, translates it, then tips the
        // half-height pose 90 degrees onto its side.
        transform.localRotation = Quaternion.Inverse(p) * Quaternion.AngleAxis(y, Vector3.up) * Quaternion.AngleAxis(90, Vector3.forward) * Quaternion.AngleAxis(90, Vector3.up);

        // Runs after the whole-body tip and restores legs and head to each bone's stored rotation.
        // For a sleeping villager, this also replaces any unhappy head shake set above.
        foreach (Bone b in bones) if (b.name.Contains("leg") || b.name == "head") b.transform.localRotation = b.rotation;
    }

    /// <summary>
    /// A name with no matching source bone is ignored. With descendants true, the whole GameObject
    /// is toggled, which also hides its children. With false, only this bone's MeshRenderer is
    /// switched, so child bones stay visible.
    /// </summary>
    void WildBoneVisible(string name, bool visible, bool descendants = true) {
        if (!sourceBones.TryGetValue(name, out SourceBone bone)) return;
        if (descendants) bone.transform.gameObject.SetActive(visible);
        else if (bone.transform.TryGetComponent(out MeshRenderer renderer)) renderer.enabled = visible;
    }
    /// <summary>
    /// Legs swing in diagonal pairs: right hind and left front share one phase, and the other pair
    /// is half a cycle behind. The amplitude is 1.4·amount rad, so at walk 0 and amount 1 the pairs
    /// sit at +1.4 and -1.4.
    /// </summary>
    void WildQuadruped(float walk, float amount) {
        float front = Mathf.Cos(walk * .6662f) * 1.4f * amount,
            rear = Mathf.Cos(walk * .6662f + Mathf.PI) * 1.4f * amount;
        SourcePoseAngle("right_hind_leg", 0, front); SourcePoseAngle("left_front_leg", 0, front);
        SourcePoseAngle("left_hind_leg", 0, rear); SourcePoseAngle("right_front_leg", 0, rear);
    }
    void WildBeePose(MinecraftEntityWorld.Actor a, float age, float alpha) {
        // The stinger stays hidden for as long as the actor is marked stung.
        WildBoneVisible("stinger", !a.beeStung);
        if (!a.grounded) { // BeeRenderState supplies A19's ageInTicks * 120.32113 degree flap.
            // The flap amplitude is 0.15π, about 0.47 rad. The two wings get mirrored roll with
            // their yaw zeroed.
            float flap = Mathf.Cos(age * 120.32113f * Mathf.Deg2Rad) * Mathf.PI * .15f;
            SourcePoseAngle("right_wing", 1, 0); SourcePoseAngle("right_wing", 2, flap);
            SourcePoseAngle("left_wing", 1, 0); SourcePoseAngle("left_wing", 2, -flap);
            foreach (string leg in new[] { "front_legs", "middle_legs", "back_legs" }) SourcePoseAngle(leg, 0, 45 * Mathf.Deg2Rad);
            // The slow hover drift only plays while the bee is not angry. Because drift stays
            // within [-1, 1], the body bob stays within ±0.9.
            if (a.wildAngryTicks <= 0) {
                float drift = Mathf.Cos(age * .18f);
                SourcePoseAngle("bone", 0, .1f + drift * Mathf.PI * .025f); SourcePoseOffset("bone", Vector3.down * (drift * .9f));
                SourcePoseAngle("front_legs", 0, -drift * Mathf.PI * .1f + 22.5f * Mathf.Deg2Rad);
                SourcePoseAngle("back_legs", 0, -drift * Mathf.PI * .05f + 45 * Mathf.Deg2Rad);
            }
        }
        // Applied last, after the flight edits. The body pitch is blended toward 177.13522° by the
        // interpolated stand value: at 0 the pitch is unchanged and at 1 it is fully reached.
        // LerpAngle takes the shorter way around, so the pitch is converted to degrees and back.
        if (sourceBones.TryGetValue("bone", out SourceBone body))
            body.rotation.x = Mathf.LerpAngle(body.rotation.x * Mathf.Rad2Deg, 177.13522f, Mathf.Lerp(a.wildStandOld, a.wildStand, alpha)) * Mathf.Deg2Rad;
    }
    void WildArmadilloPose(MinecraftEntityWorld.Actor a, float age, float walk, float amount) {
        // Only the "scared" state shows the rolled cube. The body toggle uses the renderer-only
        // mode, so the body's children are not hidden with it.
        bool rolled = a.armadilloState == "scared";
        WildBoneVisible("body", !rolled, false); WildBoneVisible("cube", rolled); WildBoneVisible("tail", !rolled);
        foreach (string leg in WildLegs)
            WildBoneVisible(leg, !rolled);
        string root = a.IsBaby ? "armadillo_baby" : "armadillo";
        // Idle plays the walk clip driven by walk phase, and its weight reaches full at amount
        // 0.4. Rolling and unrolling play from wildPoseStart at age/20. Any other state, including
        // scared, holds the roll_up clip at 0.5.
        if (a.armadilloState == "idle") ApplySourceAnimation(root + "/" + root + "_walk", walk * .05f * 16.5f, Mathf.Min(amount * 2.5f, 1));
        else if (a.armadilloState == "rolling")
            ApplySourceAnimation(root + "/" + root + "_roll_up", (age - a.wildPoseStart) / 20f, 1);
        else if (a.armadilloState == "unrolling")
            ApplySourceAnimation(root + "/" + root + "_roll_out", (age - a.wildPoseStart) / 20f, 1);
        else ApplySourceAnimation(root + "/" + root + "_roll_up", .5f, 1);
    }
    void WildFoxPose(MinecraftEntityWorld.Actor a, float age, float walk, float amount) {
        // Legs are hidden while asleep, and the walk cycle is skipped then as well.
        foreach (string leg in WildLegs)
            WildBoneVisible(leg, !a.wildSleeping);
        if (a.IsBaby && !a.wildSleeping) ApplySourceAnimation("fox_baby/fox_baby_walk", walk * .05f, Mathf.Min(amount * 2.5f, 1));
        else if (!a.wildSleeping) WildQuadruped(walk, amount);
        float bend = Mathf.Clamp01(age - (a.age - 1)),
            crouch = Mathf.Lerp(a.foxCrouchOld, a.foxCrouch, bend);
        // The whole model pitches only during a pounce or faceplant. Otherwise the rotation is
        // reset to identity on every frame, so a finished pounce leaves no tilt behind.
        transform.localRotation = Quaternion.AngleAxis(a.foxPounceTicks > 0 || a.foxFaceplantTicks > 0
            ? Mathf.LerpAngle(a.foxPitchOld, a.foxPitch, bend) : 0, Vector3.right);
        if (crouch > 0) { // A19 FoxModel#setCrouchingPose.
            // The crouch lifts the head by the crouch value (half for babies) and the adult body
            // by the same amount. A pounce then lowers both by crouch/2, so an adult's body ends
            // up raised by crouch/2.
            SourcePoseOffset("head", Vector3.up * crouch * (a.IsBaby ? .5f : 1));
            if (!a.IsBaby) SourcePoseOffset("body", Vector3.up * crouch);
            if (a.foxPounceTicks > 0) { SourcePoseOffset("body", Vector3.down * crouch / 2); SourcePoseOffset("head", Vector3.down * crouch / 2); }
            else { if (sourceBones.TryGetValue("body", out SourceBone b)) b.rotation.x += 6 * Mathf.Deg2Rad;
                // A crouch without a pounce adds a 6° body pitch and a cos(age)·0.05 body yaw
                // sway. Leg roll follows the sway, at half strength on the front legs.
                float sway = Mathf.Cos(age) * .05f; SourcePoseAngle("body", 1, sway);
                foreach (string leg in WildLegs)
                    SourcePoseAngle(leg, 2, sway * (leg.Contains("front") ? .5f : 1)); }
        }
        // The walk argument is divided by 0.6662 to cancel the factor inside WildQuadruped, so the
        // legs run at cos(age·0.67·0.4662). Amount 1/14 cuts the amplitude to 1.4/14 = 0.1 rad.
        if (a.foxFaceplantTicks > 0) WildQuadruped(age * .67f * .4662f / .6662f, 1 / 14f);
        if (!a.wildSleeping) return;
        // A sleeping fox lies on its side with the body rolled -90°. Babies and adults then use
        // separate offsets for body, tail and head.
        SourcePoseAngle("body", 2, -Mathf.PI / 2);
        if (a.IsBaby) {
            SourcePoseAngle("body", 0, -10 * Mathf.Deg2Rad); SourcePoseOffset("body", new Vector3(-1.5f, 1.5f, -1.5f));
            SourcePoseAngle("tail", 0, -125 * Mathf.Deg2Rad); SourcePoseOffset("tail", new Vector3(-.7f, .9f, .6f));
            SourcePoseOffset("head", new Vector3(-2, 2.8f, -4));
        } else { SourcePoseOffset("body", Vector3.up * 5);
            SourcePoseAngle("tail", 0, -(45 + 105) * Mathf.Deg2Rad); SourcePoseOffset("head", new Vector3(2, 2.99f, 0)); }
        // A19 laying head turns aside with a slow wag.
        SourcePoseRotation("head", new Vector3(0, -120 * Mathf.Deg2Rad, Mathf.Cos(age * .027f) / 22));
    }
    void WildPandaPose(MinecraftEntityWorld.Actor a, float age, float alpha, float walk, float amount) {
        WildQuadruped(walk, amount);
        // The sit value blends wildSitOld toward wildSitAmount, so every sitting target below is
        // reached in proportion to it.
        float sit = Mathf.Lerp(a.wildSitOld, a.wildSitAmount, alpha);
        if (sit > 0) { // A19 PandaModel#setSittingPose.
            // Babies move body, head and legs toward fixed positions. Adults only pitch the body
            // toward π/2 + 0.17.
            if (a.IsBaby) { if (sourceBones.TryGetValue("body", out var b)) { b.rotation.x = Mathf.Lerp(b.rotation.x, 10 * Mathf.Deg2Rad, sit); b.position.z = Mathf.Lerp(b.position.z, -1.5f, sit); }
                if (sourceBones.TryGetValue("head", out var h)) { h.position.z = Mathf.Lerp(h.position.z, -11.5f, sit); h.position.y = Mathf.Lerp(h.position.y, 17.5f, sit); }
                foreach (string leg in WildLegs)
                    if (sourceBones.TryGetValue(leg, out var l)) l.position.z = Mathf.Lerp(l.position.z, leg.Contains("front") ? -5 : 3, sit);
            } else if (sourceBones.TryGetValue("body", out var b)) b.rotation.x = Mathf.Lerp(b.rotation.x, Mathf.PI / 2 + .17f, sit);
            if (sourceBones.TryGetValue("head", out var headBone)) headBone.rotation.x = Mathf.Lerp(headBone.rotation.x, 90 * Mathf.Deg2Rad, sit);
            // At full sit, the front legs roll by ±(π/2 - 1.3), about 0.27 rad, and the hind legs
            // by ±(π/2 - 1), about 0.57 rad, mirrored by side.
            SourcePoseAngle("right_front_leg", 2, -(Mathf.PI / 2 - 1.3f) * sit); SourcePoseAngle("left_front_leg", 2, (Mathf.PI / 2 - 1.3f) * sit);
            SourcePoseAngle("right_hind_leg", 2, (Mathf.PI / 2 - 1) * sit); SourcePoseAngle("left_hind_leg", 2, -(Mathf.PI / 2 - 1) * sit);
        }
        if (a.wildEatTicks > 0) { float yawn = Mathf.Sin(age * .6f); // A19 PandaModel#setEatingPose.
            SourcePoseAngle("head", 0, Mathf.PI / 2 + .2f * yawn);
            SourcePoseAngle("right_front_leg", 0, -(.4f + .2f * yawn)); SourcePoseAngle("left_front_leg", 0, -(.4f + .2f * yawn)); }
        // A19 baby lunges lower the head, then raise it again over the last five ticks.
        if (a.IsBaby && a.wildAttackTicks > 0) { float attack = 20 - a.wildAttackTicks;
            // Here attack counts up from 0 as the ticks run down from 20. The head lowers linearly
            // to -45° by attack 14, stays there at 15, then rises back to 0 by 20. At 8 ticks
            // left, attack is 12 and the head is at about -38.6°.
            SourcePoseAngle("head", 0, attack < 15 ? -45 * Mathf.Deg2Rad * attack / 14 : -45 * Mathf.Deg2Rad * (1 - (attack - 15) / 5)); }
    }
    void WildBearPose(MinecraftEntityWorld.Actor a, float alpha, float walk, float amount) {
        WildQuadruped(walk, amount); // A19 PolarBearModel separates hind and front limb phases.
        // A19 uses PolarBear#getStandingAnimationScale(alpha)'s squared pose value.
        float c = Mathf.Pow(Mathf.Lerp(a.wildStandOld, a.wildStand, alpha), 2), s = a.IsBaby ? .5f : 1;
        if (sourceBones.TryGetValue("body", out var body))
            body.rotation.x -= c * Mathf.PI * .35f;
        SourcePoseOffset("body", Vector3.up * (c * s * 2));
        foreach (string part in CompanionFront) {
            SourcePoseOffset(part, new Vector3(0, -20, 4) * (c * s));
            if (sourceBones.TryGetValue(part, out var leg)) leg.rotation.x -= c * Mathf.PI * .45f;
        }
        SourcePoseOffset("head", new Vector3(0, -24, 13) * c);
        if (sourceBones.TryGetValue("head", out var head)) head.rotation.x += c * Mathf.PI * .15f;
    }
    void WildParrotPose(MinecraftEntityWorld.Actor a, float age, float alpha, float walk, float amount) {
        // The flap value is (sin(phase) + 1) times the interpolated flap speed, so it runs from 0
        // up to twice the speed.
        float flap = (Mathf.Sin(Mathf.Lerp(a.flapOld, a.flap, alpha)) + 1) * Mathf.Lerp(a.flapSpeedOld, a.flapSpeed, alpha);
        // A sitting parrot returns here, so wing flap, leg swing, dance and bob are all skipped.
        if (a.wildSit) { // 26.3 ParrotModel#prepareMobModel raises the whole seated pose by 1.9 pixels.
            foreach (string name in new[] { "head", "tail", "body", "left_wing", "right_wing", "left_leg", "right_leg" }) SourcePoseOffset(name, Vector3.up * 1.9f);
            if (sourceBones.TryGetValue("tail", out var tail)) tail.rotation.x += 30 * Mathf.Deg2Rad;
            foreach (string name in new[] { "left_leg", "right_leg" }) if (sourceBones.TryGetValue(name, out var leg)) leg.rotation.x += Mathf.PI / 2;
            return;
        }
        // 26.3 ParrotModel swings the legs in opposite phase and tucks them back in flight.
        float leftLeg = Mathf.Cos(walk * .6662f) * 1.4f * amount, rightLeg = Mathf.Cos(walk * .6662f + Mathf.PI) * 1.4f * amount;
        // In the air, both legs are tucked to 40° whatever the walk phase.
        if (!a.grounded) rightLeg = leftLeg = 40 * Mathf.Deg2Rad;
        if (sourceBones.TryGetValue("left_leg", out var leftBone)) leftBone.rotation.x += leftLeg;
        if (sourceBones.TryGetValue("right_leg", out var rightBone)) rightBone.rotation.x += rightLeg;
        // The wings rest at ±0.0873 rad, about 5°, and open further by the flap value.
        SourcePoseAngle("left_wing", 2, -.0873f - flap); SourcePoseAngle("right_wing", 2, .0873f + flap);
        // Dancing moves the upper parts around a unit circle in x and y and rolls the head by up
        // to 0.4 rad. The leg roll is fixed at ±0.349 rad.
        if (a.wildDancing) { // A19 PartyParrotModel.setupAnim.
            float forward = Mathf.Cos(age), side = Mathf.Sin(age);
            foreach (string name in new[] { "head", "body", "tail", "left_wing", "right_wing" })
                SourcePoseOffset(name, new Vector3(forward, side, 0));
            SourcePoseRotation("head", new Vector3(0, 0, side * .4f));
            SourcePoseAngle("left_leg", 2, -.34906587f); SourcePoseAngle("right_leg", 2, .34906587f);
        } else {
            foreach (string name in new[] { "head", "body", "tail", "left_wing", "right_wing", "left_leg", "right_leg" }) SourcePoseOffset(name, Vector3.up * (flap * .3f));
            if (sourceBones.TryGetValue("tail", out var tail)) tail.rotation.x += Mathf.Cos(walk * .6662f) * .3f * amount;
        }
    }
    void WildAllayPose(MinecraftEntityWorld.Actor a, float age, float alpha, float walk, float amount) {
        // Carry reaches 1 once the clamped walk amount is 0.3. Wing pitch, root hover bob and arm
        // roll swing all fade as it rises, while the body pitches forward up to π/4.
        float wing = Mathf.Cos(age * 20 * Mathf.Deg2Rad + walk) * Mathf.PI * .15f + amount,
            hover = age * 9 * Mathf.Deg2Rad, carry = Mathf.Min(amount / .3f, 1),
            sit = Mathf.Lerp(a.wildSitOld, a.wildSitAmount, alpha);
        if (a.wildDancing) { float side = age * 8 * Mathf.Deg2Rad + amount; SourcePoseAngle("root", 2, Mathf.Cos(side) * 16 * Mathf.Deg2Rad);
            SourcePoseAngle("head", 1, Mathf.Cos(side) * 30 * Mathf.Deg2Rad); SourcePoseAngle("head", 2, Mathf.Cos(side) * 14 * Mathf.Deg2Rad); }
        SourcePoseAngle("right_wing", 0, 25 * Mathf.Deg2Rad * (1 - carry)); SourcePoseAngle("right_wing", 1, -45 * Mathf.Deg2Rad + wing);
        SourcePoseAngle("left_wing", 0, 25 * Mathf.Deg2Rad * (1 - carry)); SourcePoseAngle("left_wing", 1, 45 * Mathf.Deg2Rad - wing);
        SourcePoseAngle("body", 0, carry * Mathf.PI / 4); SourcePoseOffset("root", Vector3.up * (Mathf.Cos(hover) * .25f * (1 - carry)));
        // The first arm component grows with sit, from -60° to -65° as carry rises. The roll
        // oscillation is also damped by sit, so a fully seated allay holds its arms still at 25°.
        float yaw = sit * Mathf.Lerp(-60 * Mathf.Deg2Rad, -65 * Mathf.Deg2Rad, carry),
            roll = 25 * Mathf.Deg2Rad - Mathf.Cos(hover + 1.5f * Mathf.PI) * Mathf.PI * .075f * (1 - carry) * (1 - sit);
        SourcePoseRotation("right_arm", new Vector3(yaw, 16 * Mathf.Deg2Rad * sit, roll));
        SourcePoseRotation("left_arm", new Vector3(yaw, -16 * Mathf.Deg2Rad * sit, -roll));
    }

    void WildHeldItem(MinecraftEntityWorld.Actor a, float age) {
        // A19 HeldItemLayer follows the rendered item "hand" position, not a generic
        // wrist socket. Fox has separate mouth/sleeping corrections measured from the
        // vanilla head matrix; allay reads its right arm's xRot directly.
        string kind = a.definition.id.Substring(10);
        bool useHead = kind == "fox", useBody = kind == "allay",
            pandaSitting = kind == "panda" && a.wildSit;
        // Only a fox, an allay or a sitting panda shows its held item, and only when the held
        // stack is not empty.
        bool showHeld = !a.wildHeld.IsEmpty && (useHead || useBody || pandaSitting);
        // No held-item object exists until it is first needed. After that it is kept and just
        // deactivated.
        if (wildHeldRoot == null && !showHeld) return;
        if (wildHeldRoot == null) { // A26.3's pose-stack held-item renderer mesh, not the legacy first-person cube.
            wildHeldRoot = new GameObject("26.3 held item").transform; wildHeldRoot.SetParent(transform.GetChild(0), false);
            wildHeldRoot.gameObject.AddComponent<MeshFilter>();
            wildHeldRenderer = wildHeldRoot.gameObject.AddComponent<MeshRenderer>();
            a.health.RegisterVisualRenderer(wildHeldRenderer); }
        wildHeldRoot.gameObject.SetActive(showHeld);
        if (!showHeld) return;
        string key = MinecraftBlockItemVisuals.Key(a.wildHeld);
        // The mesh and material are rebuilt only when the item key changes. The fallback texture
        // order is the tint layer, then the item model texture, then the world sprite.
        if (key != wildHeldKey) { // The held item uses its block geometry when it has one.
            var geometry = MinecraftBlockItemVisuals.Geometry(a.wildHeld); Mesh mesh;
            if (geometry != null) { mesh = geometry.mesh; wildHeldRenderer.sharedMaterials = geometry.materials; }
            else { string model = MinecraftHeldItemView.ModelFor(a.wildHeld, null, 0); Texture2D clothLayer = MinecraftItemTintTextures.Texture(a.wildHeld, model),
                    texture = clothLayer ?? MinecraftItemModels.Texture(model) as Texture2D
                        ?? MinecraftItemRegistry.WorldSprite(a.wildHeld) as Texture2D;
                // This returns without storing the key, so the lookup is tried again on the next
                // frame.
                if (texture == null) { wildHeldRoot.gameObject.SetActive(false); return; }
                // Meshes are cached by texture and rebuilt if the cached one is null or empty.
                if (!wildItemMeshes.TryGetValue(texture, out mesh) || mesh == null || mesh.vertexCount == 0) {
                    mesh = MinecraftHeldItemView.BuildMesh(texture);
                    if (mesh == null || mesh.vertexCount == 0) { wildHeldRoot.gameObject.SetActive(false); return; }
                    wildItemMeshes[texture] = mesh; }
                // One material is made per pose and retargeted to each new texture.
                if (wildItemMaterial == null) wildItemMaterial = new Material(Resources.Load<Shader>("MinecraftEntity"));
                wildItemMaterial.mainTexture = texture; wildHeldRenderer.sharedMaterial = wildItemMaterial; }
            if (mesh == null || mesh.vertexCount == 0) { wildHeldRoot.gameObject.SetActive(false); return; }
            wildHeldRoot.GetComponent<MeshFilter>().sharedMesh = mesh; wildHeldKey = key; }
        // The held item follows the invisibility effect: it renders only while the amplifier is
        // negative.
        wildHeldRenderer.enabled = a.health.Amplifier("invisibility") < 0;
        wildHeldRoot.localScale = Vector3.one;
        // One sixteenth of a unit, a single model pixel.
        const float painting = 1 / 16f;
        // The fox's item is reparented to the head each frame. The sleeping offsets and a -90°
        // roll differ from the awake mouth position, and babies scale everything by 0.75.
        if (kind == "fox" && sourceBones.TryGetValue("head", out var head)) { // A19 FoxHeldItemLayer head matrix.
            wildHeldRoot.SetParent(head.transform, false);
            float foxScale = a.IsBaby ? .75f : 1;
            Vector3 foxEat = a.wildSleeping ? (a.IsBaby ? new Vector3(.4f, .26f, .15f) : new Vector3(.46f, .26f, .22f))
                : new Vector3(.06f, a.IsBaby ? .26f : .27f, -.5f);
            wildHeldRoot.localPosition = new Vector3(foxEat.x, -foxEat.y, -foxEat.z) * foxScale;
            wildHeldRoot.localRotation = Quaternion.AngleAxis(90, Vector3.right) *
                (a.wildSleeping ? Quaternion.AngleAxis(-90, Vector3.forward) : Quaternion.identity);
            wildHeldRoot.localScale = Vector3.one * foxScale;
        } else if (kind == "allay" && sourceBones.TryGetValue("body", out var allayBody)) {
            // A19 ItemInHandLayer uses armWithItem's mirrored -xRotation pivot.
            wildHeldRoot.SetParent(allayBody.transform, false);
            // Follows the right arm's current pitch, so the item rises and falls with the arm. It
            // is placed 0.7 pixel along the rotated x axis, below and behind the body origin.
            Quaternion allayMatrix = Quaternion.AngleAxis(sourceBones["right_arm"].rotation.x * Mathf.Rad2Deg, Vector3.right);
            wildHeldRoot.localPosition = new Vector3(0, -painting, -3 * painting) + allayMatrix * new Vector3(.7f * painting, 0, 0);
            wildHeldRoot.localRotation = allayMatrix;
            wildHeldRoot.localScale = Vector3.one * .7f;
        } else { // A26.3 gives normal mob hands a ground eating bob while eatTicks is active.
            wildHeldRoot.SetParent(transform.GetChild(0), false);
            float bob = Mathf.Sin(age * .6f);
            // While eating, with bob = sin(0.6·age), y = -(1.4 - 0.09·bob) and z = 0.8 + 0.2·bob.
            // At bob 1 these are -1.31 and 1.0.
            wildHeldRoot.localPosition = new Vector3(.1f, -(1.4f - (a.wildEatTicks > 0 ? .09f * bob : 0)),
                .6f - (a.wildEatTicks > 0 ? (-.2f - .2f * bob) : 0)); wildHeldRoot.localRotation = Quaternion.identity; }
    }

    public void AnimateShoulderParrot(MinecraftEntityWorld.Actor a, float age, float yaw, float pitch) {
        // The shoulder copy shares the parrot pose key but tracks its own colour variant.
        // Materials are reassigned only when the variant differs from the last one applied.
        BeginSourcePose("parrot"); string variant = "parrot_" + a.wildVariant;
        if (variant != wildPoseTexture)
        {
            // A shoulder copy can take a different PartyParrotModel colour from
            // its seat, while the source bone hierarchy and animation stay shared.
            wildPoseTexture = variant;
            foreach (Bone bone in bones)
            {
                MeshRenderer renderer = bone.transform.GetComponent<MeshRenderer>();
                if (renderer != null) renderer.sharedMaterial = MinecraftEntityModels.Material(variant);
            }
        }
        // The head takes the given pitch and negated yaw in degrees rather than the actor's head
        // yaw.
        SourcePoseRotation("head", new Vector3(pitch, -yaw, 0) * Mathf.Deg2Rad);
        // A19 shoulder pose: a fixed wing spread, with the tail swaying at the walk.
        SourcePoseAngle("left_wing", 2, -.0873f); SourcePoseAngle("right_wing", 2, .0873f);
        // The tail swing uses the actor's raw walk values without tick interpolation.
        if (sourceBones.TryGetValue("tail", out var tail)) tail.rotation.x += Mathf.Cos(a.walk * .6662f) * .3f * a.walkSpeed;
        CommitSourcePose();
    }
    public void AnimateWildPassive(MinecraftEntityWorld.Actor a, float age) {
        if (!MinecraftEntityWorld.IsWildPassive(a.definition.id)) return;
        // Alpha is the elapsed fraction of the current tick and drives every Old/current blend in
        // the pose helpers.
        float alpha = Mathf.Clamp01(age - (a.age - 1));
        // Walk is rewound by the unplayed part of this tick's speed. For example, walk 10, speed
        // 0.5 and alpha 0.4 give 9.7. Babies triple the phase so their legs cycle faster. Amount
        // is capped at 1.
        float walk = (a.walk - a.walkSpeed * (1 - alpha)) * (a.IsBaby ? 3 : 1),
            amount = Mathf.Min(Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, alpha), 1);
        string id = a.definition.id.Substring(10), babySuffix = a.IsBaby ? "_baby" : "", poseKey = id + babySuffix;
        BeginSourcePose(poseKey);
        // The base renderers are collected only on the first call, and later texture swaps reuse
        // that list.
        if (!wildPoseReady) {
            wildPoseReady = true;
            foreach (Bone bone in bones) {
                MeshRenderer renderer = bone.transform.GetComponent<MeshRenderer>();
                if (renderer != null) wildBaseRenderers.Add(renderer);
            }
        }
        string texture = poseKey;
        // Each species builds its material name from its own state flags, with the baby suffix
        // last, and the bone renderers are only reassigned when this name changes.
        if (id == "bee") texture = "bee" + (a.wildAngryTicks > 0 ? "_angry" : "") + (a.beeNectar ? "_nectar" : "") + babySuffix;
        else if (id == "fox") texture = "fox" + (a.wildVariant == "snow" ? "_snow" : "") + (a.wildSleeping ? "_sleep" : "") + babySuffix;
        else if (id == "panda") { string gene = MinecraftEntityWorld.VisiblePandaGene(a); texture = "panda" + (gene == "normal" ? "" : "_" + gene) + babySuffix; }
        else if (id == "parrot") texture = "parrot_" + a.wildVariant;
        if (texture != wildPoseTexture) { wildPoseTexture = texture;
            foreach (MeshRenderer renderer in wildBaseRenderers) renderer.sharedMaterial = MinecraftEntityModels.Material(texture); }
        // Head yaw is set before the species pose, so any species helper that touches head yaw
        // runs after it.
        SourcePoseAngle("head", 1, -Mathf.LerpAngle(a.headYawOld, a.headYaw, alpha) * Mathf.Deg2Rad);
        switch (id) { case "bee": WildBeePose(a, age, alpha); break;
            case "armadillo": WildArmadilloPose(a, age, walk, amount); break;
            case "fox": WildFoxPose(a, age, walk, amount); break;
            case "panda": WildPandaPose(a, age, alpha, walk, amount); break;
            case "polar_bear": WildBearPose(a, alpha, walk, amount); break;
            case "parrot": WildParrotPose(a, age, alpha, walk, amount); break;
            case "allay": WildAllayPose(a, age, alpha, walk, amount); break; }
        // The held item is placed after the commit, so it reads and attaches to bones in their
        // final pose.
        CommitSourcePose(); WildHeldItem(a, age);
    }

    public void AnimateBreeze(MinecraftEntityWorld.Actor a, float age, bool layer = false) {
        if (a.definition.id != "minecraft:breeze") return;
        BeginSourcePose(Kind);
        // The idle clip always plays, timed at age/20. A non-idle pose is layered from its start
        // time. Slide_back plays only during the first 20 age units after BreezeSlideBackStart.
        ApplySourceAnimation("breeze/idle", age / 20f, 1);
        if (a.BreezePose != "idle") ApplySourceAnimation("breeze/" + a.BreezePose, (age - a.BreezePoseStart) / 20f, 1);
        if (age - a.BreezeSlideBackStart < 20) ApplySourceAnimation("breeze/slide_back", (age - a.BreezeSlideBackStart) / 20f, 1);
        CommitSourcePose();
        // The wind and eye clones call back here with layer true, so they take only the bone pose
        // and do not recurse.
        if (layer) return;
        // Wind and eyes are layer clones with their own wind and emissive materials.
        // Additive wind would blend pale textures into haze.
        if (breezeWind == null) { float s = 2.5f; breezeWind = MinecraftEntityModels.Create(transform, "breeze_wind", s);
            breezeEyes = MinecraftEntityModels.Create(transform, "breeze_eyes", s);
            if (breezeWindMaterial == null) breezeWindMaterial = new Material(Resources.Load<Shader>("MinecraftBreezeWind"))
                { mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/breeze_wind") };
            if (breezeEyeMaterial == null) breezeEyeMaterial = new Material(Resources.Load<Shader>("MinecraftEntityEmissive"))
                { mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/breeze_eyes") };
            breezeWindRenderers = breezeWind.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer renderer in breezeWindRenderers) { renderer.sharedMaterial = breezeWindMaterial;
                a.health.RegisterVisualRenderer(renderer); }
            foreach (MeshRenderer renderer in breezeEyes.GetComponentsInChildren<MeshRenderer>()) { renderer.sharedMaterial = breezeEyeMaterial;
                a.health.RegisterVisualRenderer(renderer); } }
        // Both clones are posed from the same actor state and age so their bones match the body.
        breezeWind.AnimateBreeze(a, age, true); breezeEyes.AnimateBreeze(a, age, true);
        // The wind texture scrolls along U with age.
        breezeProperties ??= new MaterialPropertyBlock();
        // The U offset wraps every 50 age units. For example, age 75 gives 1.5 mod 1 = 0.5.
        breezeProperties.SetVector("_MainTex_ST", new Vector4(1, 1, (age * .02f) % 1, 0));
        foreach (MeshRenderer renderer in breezeWindRenderers) renderer.SetPropertyBlock(breezeProperties);
    }
}
