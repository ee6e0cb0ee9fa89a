/*
 * Poses raid mobs, evoker fangs, rideable animals and school wildlife each frame by interpolating
 * between the previous and current game tick. Each animated path brackets its bone edits between
 * BeginSourcePose and CommitSourcePose, so every SourcePose call must happen after the begin and
 * before the commit. Rideables build their renderer list and companion overlays once, through
 * SetupRideable, and then swap textures only when the wanted name changes. Cached fields such as
 * vexSkin, rideableTexture and horseMarkTexture hold the last applied material so materials are
 * not reassigned every frame. Held weapons are positioned after the pose is committed.
 */
using System;
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public sealed partial class MinecraftEntityPose : MonoBehaviour
{
    public void AnimateRaidMob(MinecraftEntityWorld.Actor a, float age)
    {
        // Sheep are only tinted, never posed, so this branch returns before any source pose is
        // started.
        if (Kind == "sheep")
        {
            // Wool renderers are found once, by material name, including inactive children, and
            // then cached together with a single reused property block.
            if (sheepWool == null)
            {
                List<Renderer> renderers = new List<Renderer>();
                foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer.sharedMaterial != null && renderer.sharedMaterial.name.Contains("sheep_wool"))
                        renderers.Add(renderer);
                }
                sheepWool = renderers.ToArray();
                sheepTint = new MaterialPropertyBlock();
            }
            Color tint = SheepFleeceTint(a.SheepColor);
            // A hurt sheep's fleece is multiplied toward red. For example, a white fleece (1,1,1)
            // becomes (1,0.35,0.35) while HurtTicks is above zero.
            if (a.health.HurtTicks > 0)
                tint *= new Color(1f, 0.35f, 0.35f);
            foreach (Renderer renderer in sheepWool)
            {
                if (renderer != null)
                {
                    // Reading the existing block first keeps any other per-renderer properties, so
                    // only _Color is overwritten.
                    renderer.GetPropertyBlock(sheepTint);
                    sheepTint.SetColor("_Color", tint);
                    renderer.SetPropertyBlock(sheepTint);
                }
            }
            return;
        }
        if (!MinecraftEntityWorld.IsRaidMob(a.definition.id))
            return;
        // Alpha is the fraction of the way from the previous tick to the current one. With a.age
        // 100 and a render age of 99.4, alpha is 0.4. The walk phase is then rewound by the part
        // of this tick's stride not yet reached.
        float alpha = Mathf.Clamp01(age - (a.age - 1));
        float walk = a.walk - a.walkSpeed * (1f - alpha);
        float speed = Mathf.Min(1f, Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, alpha));
        float yaw = -Mathf.LerpAngle(a.headYawOld, a.headYaw, alpha) * Mathf.Deg2Rad;
        BeginSourcePose(Kind);

        if (Kind == "evoker")
        {
            SourcePoseRotation("head", new Vector3(0f, yaw, 0f));
            // The two legs use the same cosine half a turn apart (PI offset), so they always swing
            // in opposite directions. The amplitude of 0.7 is scaled by the clamped walk speed, so
            // a standing mob has still legs.
            SourcePoseAngle("right_leg", 0, MinecraftPhysics.Cos(walk * 0.6662f) * 0.7f * speed);
            SourcePoseAngle("left_leg", 0, MinecraftPhysics.Cos(walk * 0.6662f + Mathf.PI) * 0.7f * speed);
            if (a.EvokerSpellTicks > 0)
            {
                // While casting, both arms are held up and mirrored on z and share one slow pitch
                // wobble driven by the render age.
                float spell = MinecraftPhysics.Cos(age * 0.6662f) * 0.25f;
                SourcePoseRotation("right_arm", new Vector3(spell, 0f, 2.3561945f));
                SourcePoseRotation("left_arm", new Vector3(spell, 0f, -2.3561945f));
            }
            // The folded "arms" bone and the separate arm bones are never visible together:
            // casting shows the separate arms, otherwise the folded one. The hat is hidden in both
            // cases.
            foreach (Bone bone in bones)
            {
                if (bone.name == "arms") bone.transform.gameObject.SetActive(a.EvokerSpellTicks <= 0);
                else if (bone.name == "right_arm" || bone.name == "left_arm") bone.transform.gameObject.SetActive(a.EvokerSpellTicks > 0);
                else if (bone.name == "hat") bone.transform.gameObject.SetActive(false);
            }
        }
        else if (Kind == "vex")
        {
            SourcePoseRotation("head", new Vector3(0f, yaw, 0f));
            // The wave is a small cosine of the render age. It is added to one arm's roll and
            // subtracted from the other's, so both arms sway symmetrically.
            float wave = MinecraftPhysics.Cos(age * 5.5f * Mathf.Deg2Rad) * 0.1f;
            SourcePoseAngle("right_arm", 2, 0.62831855f + wave);
            SourcePoseAngle("left_arm", 2, -0.62831855f - wave);
            SourcePoseAngle("body", 0, a.VexCharging ? 0f : 0.15707964f);
            // Charging replaces the right arm's whole rotation after its roll was set above, so
            // this must come after the roll is set.
            if (a.VexCharging)
                SourcePoseRotation("right_arm", new Vector3(3.6651917f, 0.2617994f, -0.47123888f - wave));
            // The wings flap around a fixed base angle by up to 16.2 degrees. The left and right
            // wings use opposite yaw signs so they mirror each other.
            float flap = 1.0995574f + MinecraftPhysics.Cos(age * 45.836624f * Mathf.Deg2Rad) * Mathf.Deg2Rad * 16.2f;
            SourcePoseRotation("left_wing", new Vector3(0.47123888f, flap, -0.47123888f));
            SourcePoseRotation("right_wing", new Vector3(0.47123888f, -flap, 0.47123888f));
            string skin = a.VexCharging ? "vex_charging" : "vex";
            // The material is reassigned only when the charging state flips. vexSkin remembers the
            // last applied skin name.
            if (vexSkin != skin)
            {
                vexSkin = skin;
                foreach (Bone bone in bones)
                {
                    MeshRenderer renderer = bone.transform.GetComponent<MeshRenderer>();
                    if (renderer != null) renderer.sharedMaterial = MinecraftEntityModels.Material(skin);
                }
            }
        }
        else
        {
            // Both tick counters are reduced by alpha for smooth motion between ticks and floored
            // at zero. Attack takes priority over stun and roar below.
            float attack = Mathf.Max(0f, a.RavagerAttackTicks - alpha);
            float stun = Mathf.Max(0f, a.RavagerStunTicks - alpha);
            if (attack > 0f)
            {
                float wave = SpecialTriangleWave(attack, 10f);
                float ease = (1f + wave) * 0.5f;
                // Cubing the eased wave keeps the neck back for most of the cycle and thrusts it
                // near the peak. At ease 1 the z offset is -12+12 = 0, and at ease 0 it is -12.
                float bite = ease * ease * ease * 12f;
                SourcePoseOffset("neck", new Vector3(0f, 0f, -12f + bite));
                // Above 5 remaining attack ticks, the mouth follows a sine of (attack-4)/4. In the
                // last 5 ticks it closes along a small half-sine that reaches zero at attack 0.
                SourcePoseAngle("mouth", 0, attack > 5f
                    ? MinecraftPhysics.Sin((-4f + attack) / 4f) * Mathf.PI * 0.4f
                    : 0.15707964f * MinecraftPhysics.Sin(Mathf.PI * attack / 10f));
            }
            else
            {
                SourcePoseAngle("neck", 0, stun > 0f ? 0.21991149f : 0f);
                SourcePoseAngle("mouth", 0, Mathf.PI * (stun > 0f ? 0.05f : 0.01f));
                // A stunned neck sways sideways by up to 3 units, driven by the remaining stun
                // ticks. A roar opens the mouth only when the mob is neither attacking nor
                // stunned.
                if (stun > 0f)
                    SourcePoseOffset("neck", new Vector3(Mathf.Sin(stun / 40f * 10f) * 3f, 0f, 0f));
                else if (a.RavagerRoarTicks > 0)
                    SourcePoseAngle("mouth", 0, 1.5707964f * Mathf.Sin((a.RavagerRoarTicks - alpha) * Mathf.PI * 0.25f));
            }
            SourcePoseRotation("head", new Vector3(0f, yaw, 0f));
            // Diagonal legs share a phase: the right hind and left front legs move together,
            // opposite to the other pair. This gives a trotting gait.
            SourcePoseAngle("right_hind_leg", 0, MinecraftPhysics.Cos(walk * 0.6662f) * 0.4f * speed);
            SourcePoseAngle("left_front_leg", 0, MinecraftPhysics.Cos(walk * 0.6662f) * 0.4f * speed);
            SourcePoseAngle("left_hind_leg", 0, MinecraftPhysics.Cos(walk * 0.6662f + Mathf.PI) * 0.4f * speed);
            SourcePoseAngle("right_front_leg", 0, MinecraftPhysics.Cos(walk * 0.6662f + Mathf.PI) * 0.4f * speed);
        }

        CommitSourcePose();

        // The held item is posed after the mob's model-part tree, so
        // it rides whatever rotation the head carries this frame - including
        // Ravager roar and stun kinematics above.
        if (a.WildlifeWeapon != null) UpdateWildlifeWeapon(a);
  }

    /// <summary>
    /// The visible model is assumed to be the first child of this transform. Progress is treated as
    /// running from 0 to 1, with the fade applied above 0.9.
    /// </summary>
    public void AnimateEvokerFangs(float progress)
    {
        BeginSourcePose("evoker_fangs");
        // The jaws start fully open and close by the cube of twice the progress. At progress 0 the
        // jaws sit at PI∓0.35·PI. From progress 0.5 onward jaw is 0, and both jaws rest at PI.
        float jaw = Mathf.Min(progress * 2f, 1f);
        jaw = 1f - jaw * jaw * jaw;
        SourcePoseAngle("upper_jaw", 2, Mathf.PI - jaw * 0.35f * Mathf.PI);
        SourcePoseAngle("lower_jaw", 2, Mathf.PI + jaw * 0.35f * Mathf.PI);
        SourcePoseOffset("base", new Vector3(0f, -(progress + MinecraftPhysics.Sin(progress * 2.7f)) * 7.2f, 0f));
        CommitSourcePose();

        if (transform.childCount == 0)
            return;
        Transform visual = transform.GetChild(0);
        // The first call records the model's original scale. A value of zero means it has not been
        // captured yet, so later shrinking never compounds.
        if (fangModelUnits == 0f)
            fangModelUnits = visual.localScale.x;
        // Over the last tenth of progress the fangs shrink linearly, and the model sinks as it
        // shrinks. At progress 0.95, visible is 0.5 and the y position is (1.501-14/16) model
        // units. At visible 0 the y position is 0.001 units.
        float visible = progress > 0.9f ? (1f - progress) / 0.1f : 1f;
        visual.localScale = Vector3.one * fangModelUnits * visible;
        visual.localPosition = Vector3.up * (1.501f - (24f - 20f * visible) / 16f) * fangModelUnits;
    }

    private void SetupRideable(MinecraftEntityWorld.Actor a)
    {
        // Setup runs once per pose component. rideableReady is set before any overlay work, so a
        // later baby-to-adult change does not rerun it.
        if (rideableReady)
            return;
        rideableReady = true;
        foreach (Bone bone in bones)
        {
            MeshRenderer renderer = bone.transform.GetComponent<MeshRenderer>();
            if (renderer != null)
                rideableRenderers.Add(renderer);
        }
        // Babies get only the renderer list: no saddle or armor overlays are created for them.
        if (a.IsBaby)
            return;
        // The type is the id with the length of "minecraft:" cut from the front, so the id is
        // expected to carry that prefix.
        string type = a.definition.id.Substring("minecraft:".Length);
        string saddle = type + "_saddle";
        if (type == "zombie_nautilus")
            saddle = "nautilus_saddle";
        rideableSaddle = CompanionOverlay(a, saddle, saddle);
        if (MinecraftEntityWorld.AnimalHasArmorSlot(a.definition.id))
        {
            // Nautilus types use nautilus armor, horses use horse armor, and every other equine
            // with an armor slot uses undead horse armor. The iron texture is only the starting
            // material; AnimateRideable replaces it with the actual armor kind.
            string armor = type.Contains("nautilus") ? "nautilus_armor"
                : type == "horse" ? "horse_armor" : "undead_horse_armor";
            rideableArmor = CompanionOverlay(a, armor, "horse_armor_iron");
            if (type == "horse")
                rideableArmorOverlay = CompanionOverlay(a, armor, "horse_armor_leather_overlay");
        }
    }

    private void RideableHorsePose(MinecraftEntityWorld.Actor a, float age, float alpha, float walk, float amount)
    {
        // The head turns at most 20 degrees either way, whatever the actor's head yaw.
        float headYaw = -Mathf.Clamp(Mathf.LerpAngle(a.headYawOld, a.headYaw, alpha), -20f, 20f) * Mathf.Deg2Rad;
        // The head only bobs with the stride once the walk amount exceeds 0.2.
        float headX = amount > 0.2f ? Mathf.Cos(walk * 0.8f) * 0.15f * amount : 0f;
        float eat = Mathf.Lerp(a.mountEatOld, a.mountEat, alpha);
        float rear = Mathf.Lerp(a.mountRearOld, a.mountRear, alpha);
        float mouth = Mathf.Lerp(a.mountMouthOld, a.mountMouth, alpha);
        // Rearing, eating and the normal stance are blended by weight. Stand and 1-max(rear,eat)
        // fade out the normal pose as the other two take over.
        float stand = 1f - rear;
        // Walking in water slows the hind leg cycle to a fifth of its land rate.
        float hindCycle = Mathf.Cos((a.FluidKind == "water" ? 0.2f : 1f) * walk * 0.6662f + Mathf.PI);
        // With rear at 1, mouthPitch is 0 and the head pitch becomes 15 degrees plus headX. With
        // eat at 1, the head pitch becomes about 125 degrees.
        float mouthPitch = (1f - Mathf.Max(rear, eat))
            * (30f * Mathf.Deg2Rad + headX + mouth * Mathf.Sin(age) * 0.05f);
        SourcePoseAngle("head_parts", 0, rear * (15f * Mathf.Deg2Rad + headX)
            + eat * (125f * Mathf.Deg2Rad + Mathf.Sin(age) * 0.05f) + mouthPitch);
        SourcePoseAngle("head_parts", 1, rear * headYaw + (1f - Mathf.Max(rear, eat)) * headYaw);
        // For an adult, the head drops 8 units while rearing. Eating then lerps that toward +7
        // units, so full eating wins over rearing.
        SourcePoseOffset("head_parts", Vector3.up * Mathf.Lerp(Mathf.Lerp(0f,
            a.IsBaby ? -2f : -8f, rear), a.IsBaby ? 2f : 7f, eat));
        // These edits change the source bone fields directly after the SourcePose calls above. The
        // head is pulled toward z -4 as rear rises.
        if (sourceBones.TryGetValue("head_parts", out SourceBone headParts))
            headParts.position.z = Mathf.Lerp(headParts.position.z, -4f, rear);
        if (sourceBones.TryGetValue("body", out SourceBone body))
            body.rotation.x = rear * -45f * Mathf.Deg2Rad + stand * body.rotation.x;
        // Front legs are lifted by up to 12 units (4 for babies) and moved forward as the horse
        // rears.
        foreach (string leg in new[] { "left_front_leg", "right_front_leg" })
            SourcePoseOffset(leg, new Vector3(0f, -(a.IsBaby ? 4f : 12f) * rear, (a.IsBaby ? 0f : 4f) * rear));
        float frontCycle = Mathf.Cos(age * 0.6f + Mathf.PI);
        float hindAngle = hindCycle * 0.8f * amount;
        SourcePoseAngle("left_hind_leg", 0, 15f * Mathf.Deg2Rad * rear - hindCycle * 0.5f * amount * stand);
        SourcePoseAngle("right_hind_leg", 0, 15f * Mathf.Deg2Rad * rear + hindCycle * 0.5f * amount * stand);
        SourcePoseAngle("left_front_leg", 0, (-60f * Mathf.Deg2Rad + frontCycle) * rear + hindAngle * stand);
        SourcePoseAngle("right_front_leg", 0, (-60f * Mathf.Deg2Rad - frontCycle) * rear - hindAngle * stand);
        // Babies start the tail a quarter turn lower. The tail lifts further as the walk amount
        // rises.
        SourcePoseAngle("tail", 0, (a.IsBaby ? -1.5707964f : 0f) + 30f * Mathf.Deg2Rad + amount * 0.75f);
        SourcePoseOffset("tail", new Vector3(0f, amount, amount * 2f) * (a.IsBaby ? 0.7f : 1f));
        // The tail flicks sideways only during the first 8 ticks of every 200-tick window of the
        // actor's age.
        SourcePoseAngle("tail", 1, a.age % 200 < 8 ? Mathf.Cos(age * 0.7f) : 0f);
        foreach (string name in new[] { "left_chest", "right_chest" })
            if (sourceBones.TryGetValue(name, out SourceBone chest))
                chest.transform.gameObject.SetActive(a.mountChest);
    }

    private void RideableStriderPose(MinecraftEntityWorld.Actor a, float age, float walk, float amount)
    {
        // Strider leg and body motion is capped at a walk amount of 0.25, so fast movement never
        // exaggerates the swing.
        amount = Mathf.Min(amount, 0.25f);
        float frequency = walk * 1.5f;
        // An unridden strider turns its body to the head yaw. A ridden one keeps the body yaw at
        // zero.
        SourcePoseAngle("body", 1, a.mountRidden ? 0f : -a.headYaw * Mathf.Deg2Rad);
        SourcePoseAngle("body", 0, 0f);
        SourcePoseAngle("body", 2, 0.1f * Mathf.Sin(frequency) * 4f * amount);
        SourcePoseAngle("left_leg", 0, Mathf.Sin(frequency * 0.5f) * 2f * amount);
        SourcePoseAngle("right_leg", 0, Mathf.Sin(frequency * 0.5f + Mathf.PI) * 2f * amount);
        SourcePoseAngle("left_leg", 2, 0.17453294f * Mathf.Cos(frequency * 0.5f) * amount);
        SourcePoseAngle("right_leg", 2, 0.17453294f * Mathf.Cos(frequency * 0.5f + Mathf.PI) * amount);
        // The body bobs on the full frequency while each leg rises and falls at half the
        // frequency, half a turn out of phase. Babies use their own base heights.
        if (sourceBones.TryGetValue("body", out SourceBone body))
            body.position.y = (a.IsBaby ? 17.25f : 2f) - (a.IsBaby ? 2f : 4f) * Mathf.Cos(frequency) * amount;
        if (sourceBones.TryGetValue("left_leg", out SourceBone left))
            left.position.y = (a.IsBaby ? 20f : 8f) + 4f * Mathf.Sin(frequency * 0.5f + Mathf.PI) * amount;
        if (sourceBones.TryGetValue("right_leg", out SourceBone right))
            right.position.y = (a.IsBaby ? 20f : 8f) + 4f * Mathf.Sin(frequency * 0.5f) * amount;
        float bristle = Mathf.Cos(frequency + Mathf.PI) * amount;
        // The three bristle rows share the gait term at growing strengths (0.6, 1.2, 1.3). Each
        // row also adds its own slow idle sine of the render age.
        float[] angles =
        {
            bristle * 0.6f + 0.1f * Mathf.Sin(age * 0.4f),
            bristle * 1.2f + 0.1f * Mathf.Sin(age * 0.2f),
            bristle * 1.3f + 0.05f * Mathf.Sin(age * -0.4f),
        };
        if (a.IsBaby)
        {
            // Baby bones are named bristle2 down to bristle0, so row i maps to bristle(2-i). The
            // angle is added to the existing rotation instead of replacing it.
            for (int i = 0; i < 3; i++)
                if (sourceBones.TryGetValue("bristle" + (2 - i), out SourceBone pose))
                    pose.rotation.x += angles[i];
        }
        else
        {
            string[] rows = { "top", "middle", "bottom" };
            float[] baselines = { 50f * Mathf.Deg2Rad, 65f * Mathf.Deg2Rad, 70f * Mathf.Deg2Rad };
            for (int i = 0; i < 3; i++)
            {
                // Adult bristles fan out from per-row base angles of 50, 65 and 70 degrees. The
                // right side uses the negated base, so the two sides mirror.
                SourcePoseAngle("right_" + rows[i] + "_bristle", 2, -baselines[i] + angles[i]);
                SourcePoseAngle("left_" + rows[i] + "_bristle", 2, baselines[i] + angles[i]);
            }
        }
    }

    public void AnimateRideable(MinecraftEntityWorld.Actor a, float age)
    {
        if (!MinecraftEntityWorld.IsRideableAnimal(a.definition.id))
            return;
        SetupRideable(a);
        string type = a.definition.id.Substring("minecraft:".Length);
        string suffix = a.IsBaby ? "_baby" : "";
        string tex = type + suffix;
        float alpha = Mathf.Clamp01(age - (a.age - 1));
        // Baby walk phases run three times faster, so their shorter legs cycle more quickly.
        float walk = (a.walk - a.walkSpeed * (1f - alpha)) * (a.IsBaby ? 3f : 1f);
        float amount = Mathf.Min(Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, alpha), 1f);
        // Horse coat indices outside 0 to 6 are clamped onto the table instead of throwing.
        if (type == "horse")
            tex = "horse_" + HorseColors[Mathf.Clamp(a.mountVariant, 0, 6)] + suffix;
        if (type == "strider")
            tex = "strider" + (a.striderCold ? "_cold" : "") + suffix;
        // Nautilus types skip both the texture swap and the posing below. For other types,
        // materials are reassigned only when the texture name differs from the last applied one.
        if (!type.Contains("nautilus") && tex != rideableTexture)
        {
            rideableTexture = tex;
            foreach (MeshRenderer renderer in rideableRenderers)
                renderer.sharedMaterial = MinecraftEntityModels.Material(tex);
        }
        if (!type.Contains("nautilus"))
        {
            BeginSourcePose(a.definition.model + suffix);
            if (MinecraftEntityWorld.IsEquine(a.definition.id))
                RideableHorsePose(a, age, alpha, walk, amount);
            else if (type == "strider")
                RideableStriderPose(a, age, walk, amount);
            else
            {
                string camelAsset = a.IsBaby ? "camel_baby/camel_baby_" : "camel/camel_";
                // The camel's head yaw is limited to 30 degrees. Its pitch follows the dash
                // counter: at 55 dash ticks the pitch is 45 degrees, clamped between -25 and 70.
                SourcePoseAngle("head", 1, -Mathf.Clamp(Mathf.LerpAngle(a.headYawOld, a.headYaw, alpha), -30f, 30f) * Mathf.Deg2Rad);
                SourcePoseAngle("head", 0, Mathf.Clamp(45 * a.camelDashTicks / 55f, -25f, 70f) * Mathf.Deg2Rad);
                // The walk clip's weight saturates at a walk amount of 0.4 or more. Later clips
                // are applied after it, so sit, stand-up, idle and dash layer on top.
                ApplySourceAnimation(camelAsset + "walk", walk * 0.1f, Mathf.Min(amount * 2.5f, 1f));
                // Sit counts the ticks since the last sit or stand change. A sitting camel plays
                // the sit clip for 40 ticks and then holds sit_pose. A standing camel plays
                // stand-up for the first 52 ticks.
                float sit = age - a.camelLastPoseTick;
                if (a.camelSitting)
                    ApplySourceAnimation(camelAsset + (sit < 40f ? "sit" : "sit_pose"), sit * 0.05f, 1f);
                else if (sit < 52f)
                    ApplySourceAnimation(camelAsset + "standup", sit * 0.05f, 1f);
                if (a.camelIdleStart >= 0)
                    ApplySourceAnimation(camelAsset + "idle", (age - a.camelIdleStart) * 0.05f, 1f);
                if (a.camelDashTicks > 0)
                    ApplySourceAnimation(camelAsset + "dash", (55 - a.camelDashTicks + alpha) * 0.05f, 1f);
            }
            CommitSourcePose();
        }

        if (type == "horse")
        {
            // Marking indices are clamped to 0 to 4. A null table entry means no markings, which
            // leaves the layer hidden.
            string marking = HorseMarkings[Mathf.Clamp(a.horseMarkings, 0, 4)];
            if (marking != null)
            {
                string markTex = "horse_markings_" + marking + suffix;
                // The markings layer is created on first need. Its texture is then swapped only
                // when the marking name changes.
                if (horseMarkLayer == null) horseMarkLayer = CompanionOverlay(a, "horse" + suffix, markTex);
                if (horseMarkTexture != markTex && horseMarkLayer != null)
                {
                    horseMarkTexture = markTex;
                    foreach (MeshRenderer renderer in horseMarkLayer.renderers)
                        renderer.sharedMaterial = MinecraftEntityModels.Material(markTex);
                }
            }
            SyncCompanionOverlay(horseMarkLayer, marking != null, Color.white, a.health);
        }
        // The saddle shows only on an adult that has one. Reins and saddle lines appear only while
        // the animal is ridden.
        SyncCompanionOverlay(rideableSaddle, a.mountSaddle && !a.IsBaby, Color.white, a.health);
        if (rideableSaddle != null)
            foreach (string reins in new[] { "left_saddle_line", "right_saddle_line", "reins" })
                if (rideableSaddle.parts.TryGetValue(reins, out Transform part))
                    part.gameObject.SetActive(a.mountRidden);
        bool hasArmor = !a.IsBaby && a.mountArmor != null && !a.mountArmor.IsEmpty;
        // The armor kind is the first underscore-separated word after the "minecraft:" prefix. For
        // example, "minecraft:iron_horse_armor" gives "iron" and the texture horse_armor_iron.
        // Golden armor is renamed to gold to match the texture names.
        string armor = hasArmor ? a.mountArmor.id.Substring("minecraft:".Length).Split('_')[0] : null;
        if (armor == "golden") armor = "gold";
        string armorTex = (type.Contains("nautilus") ? "nautilus_armor_" : "horse_armor_") + armor;
        if (hasArmor && rideableArmor != null && rideableArmorTexture != armorTex)
        {
            rideableArmorTexture = armorTex;
            foreach (MeshRenderer renderer in rideableArmor.renderers)
                renderer.sharedMaterial = MinecraftEntityModels.Material(armorTex);
        }
        Color dye = Color.white;
        // Leather armor takes its dye from the item, with 10511680 as the fallback. The packed
        // 0xRRGGBB integer is split into 0–1 channels.
        if (hasArmor && armor == "leather")
        {
            int rgb = MinecraftItemTintTextures.DyedColor(a.mountArmor, 10511680);
            dye = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
        }
        SyncCompanionOverlay(rideableArmor, hasArmor, dye, a.health);
        // The leather overlay is shown only for leather armor, and it always stays white.
        SyncCompanionOverlay(rideableArmorOverlay, hasArmor && armor == "leather", Color.white, a.health);
    }

    public void AnimateSchoolWildlife(MinecraftEntityWorld.Actor a, float age)
    {
        if (!MinecraftEntityWorld.IsSchoolWildlife(a.definition.id))
            return;
        float alpha = Mathf.Clamp01(age - (a.age - 1));
        float walk = a.walk - a.walkSpeed * (1f - alpha);
        float speed = Mathf.Min(1f, Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, alpha));
        float yaw = -Mathf.LerpAngle(a.headYawOld, a.headYaw, alpha) * Mathf.Deg2Rad;
        BeginSourcePose(Kind);

        if (Kind == "bat")
        {
            // Only a resting bat turns its head with the yaw. The clip time is the ticks since
            // BatAnimationStart divided by 20.
            if (a.BatResting)
                SourcePoseAngle("head", 1, yaw);
            ApplySourceAnimation(a.BatResting ? "bat/bat_resting" : "bat/bat_flying", (age - a.BatAnimationStart) / 20f, 1f);
        }
        else if (Kind == "silverfish")
        {
            for (int segment = 0; segment < 7; segment++)
            {
                // Each segment lags the previous one by 0.15·PI in phase, so a wave runs along the
                // body.
                float phase = age * 0.9f + segment * 0.15f * Mathf.PI;
                // Both amplitudes grow with distance from segment 2. Segment 2 has no sway and the
                // smallest pitch, acting as the pivot; for example, segment 6 sways with a factor
                // of 4·0.2·PI.
                float pitch = MinecraftPhysics.Cos(phase) * Mathf.PI * 0.05f * (1 + Mathf.Abs(segment - 2));
                float sway = MinecraftPhysics.Sin(phase) * Mathf.PI * 0.2f * Mathf.Abs(segment - 2);
                SourcePoseAngle("segment" + segment, 1, pitch);
                SourcePoseOffset("segment" + segment, Vector3.right * sway);
                // Three overlay layers follow particular segments: layer0 follows segment 2,
                // layer1 follows segment 4, and layer2 follows segment 1. Layer0 gets no offset
                // because segment 2's sway is always zero.
                int layer = segment == 2 ? 0 : segment == 4 ? 1 : segment == 1 ? 2 : -1;
                if (layer >= 0)
                {
                    SourcePoseAngle("layer" + layer, 1, pitch);
                    if (layer > 0) SourcePoseOffset("layer" + layer, Vector3.right * sway);
                }
            }
        }
        else if (Kind == "bogged" || Kind == "parched")
        {
            AnimateWildlifeSkeleton(a, age, walk, speed, yaw);
            foreach (Bone bone in bones)
                if (bone.name == "mushrooms") bone.transform.gameObject.SetActive(!a.sheared);
        }
        else
            AnimateIllager(a, age, walk, speed, yaw);

        CommitSourcePose();

        if (Kind == "bogged")
        {
            if (boggedClothing == null)
            {
                // The outer clothing is created once, at a model unit derived from the body bounds
                // height divided by the actor's height. Each of its renderers is registered with
                // the health component.
                float modelUnit = a.health.BodyBounds.size.y / a.Height;
                boggedClothing = MinecraftEntityModels.Create(transform, "bogged_outer_layer", modelUnit);
                foreach (MeshRenderer renderer in boggedClothing.GetComponentsInChildren<MeshRenderer>())
                {
                    renderer.sharedMaterial = MinecraftEntityModels.Material("bogged_overlay");
                    a.health.RegisterVisualRenderer(renderer);
                }
            }
            // The clothing copies the seated state and runs the same skeleton animation with
            // identical inputs, so it stays aligned with the body under it.
            boggedClothing.BeginSourcePose("bogged_outer_layer");
            boggedClothing.SetSeated(seated);
            boggedClothing.AnimateWildlifeSkeleton(a, age, walk, speed, yaw);
            boggedClothing.CommitSourcePose();
        }

        // The held item is posed whenever the mob holds one; otherwise it is hidden.
        if (a.WildlifeWeapon != null && !a.WildlifeWeapon.IsEmpty)
            UpdateWildlifeWeapon(a);
        else if (wildlifeWeapon != null)
            wildlifeWeapon.gameObject.SetActive(false);
    }

    /// <summary>
    /// Skeleton legs swing twice as far as illager legs (1.4 instead of 0.7). Seating overrides the
    /// legs with a fixed pose and lowers both arms by 0.628.
    /// </summary>
    private void AnimateWildlifeSkeleton(MinecraftEntityWorld.Actor a, float age, float walk, float speed, float yaw)
    {
        SourcePoseRotation("head", new Vector3(0f, yaw, 0f));
        SourcePoseRotation("right_leg", new Vector3(MinecraftPhysics.Cos(walk * 0.6662f) * 1.4f * speed, 0f, 0f));
        SourcePoseRotation("left_leg", new Vector3(MinecraftPhysics.Cos(walk * 0.6662f + Mathf.PI) * 1.4f * speed, 0f, 0f));
        float right = MinecraftPhysics.Cos(walk * 0.6662f + Mathf.PI) * speed;
        float left = MinecraftPhysics.Cos(walk * 0.6662f) * speed;
        if (seated)
        {
            right -= 0.62831855f;
            left -= 0.62831855f;
            SourcePoseRotation("right_leg", new Vector3(-1.4137167f, 0.31415927f, 0.07853982f));
            SourcePoseRotation("left_leg", new Vector3(-1.4137167f, -0.31415927f, -0.07853982f));
        }
        // Holding a bow or having any target raises both arms straight forward, offset by the head
        // yaw. It returns early, so the idle sway below never applies while aiming.
        if (a.usingBow || a.HasPlayerTarget || a.TargetEntity != null)
        {
            SourcePoseRotation("right_arm", new Vector3(-1.5707964f, yaw - 0.1f, 0f));
            SourcePoseRotation("left_arm", new Vector3(-1.5707964f, yaw + 0.5f, 0f));
            return;
        }
        // The idle swing is a roll that stays between 0 and 0.1. The small wave is added to one
        // arm's pitch and subtracted from the other's.
        float swing = MinecraftPhysics.Cos(age * 0.09f) * 0.05f + 0.05f;
        float wave = MinecraftPhysics.Sin(age * 0.067f) * 0.05f;
        SourcePoseRotation("right_arm", new Vector3(right + wave, 0f, swing));
        SourcePoseRotation("left_arm", new Vector3(left - wave, 0f, -swing));
    }

    private void AnimateIllager(MinecraftEntityWorld.Actor a, float age, float walk, float speed, float yaw)
    {
        SourcePoseRotation("head", new Vector3(0f, yaw, 0f));
        float right = MinecraftPhysics.Cos(walk * 0.6662f + Mathf.PI) * speed;
        float left = MinecraftPhysics.Cos(walk * 0.6662f) * speed;
        SourcePoseRotation("right_leg", new Vector3(MinecraftPhysics.Cos(walk * 0.6662f) * 0.7f * speed, 0f, 0f));
        SourcePoseRotation("left_leg", new Vector3(MinecraftPhysics.Cos(walk * 0.6662f + Mathf.PI) * 0.7f * speed, 0f, 0f));
        if (seated)
        {
            // A seated illager gets both arms at the same fixed angle, replacing the walking arm
            // swing.
            right = left = -0.62831855f;
            SourcePoseRotation("right_leg", new Vector3(-1.4137167f, 0.31415927f, 0.07853982f));
            SourcePoseRotation("left_leg", new Vector3(-1.4137167f, -0.31415927f, -0.07853982f));
        }
        SourcePoseRotation("right_arm", new Vector3(right, 0f, 0f));
        SourcePoseRotation("left_arm", new Vector3(left, 0f, 0f));
        bool combat = a.HasPlayerTarget || a.TargetEntity != null;
        // Only a vindicator without a target folds its arms. Any other kind, or a vindicator in
        // combat, shows the separate arm bones.
        bool armsCrossed = Kind == "vindicator" && !combat;
        // The crossbow users listed here always hold an aiming pose, even without a target.
        if (Kind == "pillager" || Kind == "piglin" || Kind == "piglin_baby")
        {
            // In state 1, alpha is the share of the charge completed. With 10 use ticks, no frame
            // fraction and a 20-tick charge duration, alpha is 0.5, so the left arm is halfway
            // from its start angle toward -PI/2.
            if (a.CrossbowState == 1)
            {
                float alpha = Mathf.Clamp01((a.CrossbowUseTicks + Mathf.Clamp01(age - (a.age - 1))) / a.CrossbowChargeDuration);
                SourcePoseRotation("right_arm", new Vector3(-0.97079635f, -0.8f, 0f));
                SourcePoseRotation("left_arm", new Vector3(Mathf.Lerp(-0.97079635f, -1.5707964f, alpha),
                    Mathf.Lerp(0.4f, 0.85f, alpha), 0f));
            }
            else
            {
                SourcePoseRotation("right_arm", new Vector3(-1.4707963f, yaw - 0.3f, 0f));
                SourcePoseRotation("left_arm", new Vector3(-1.5f, yaw + 0.6f, 0f));
            }
        }
        else if (combat)
        {
            float alpha = Mathf.Clamp01(age - (a.age - 1));
            // The melee swing runs over 6 ticks from when WildlifeSwingTicks starts at 6. With 3
            // ticks left and alpha 0, progress is 0.5, bob is 1 and the right arm lifts by 2.2.
            float progress = a.WildlifeSwingTicks > 0
                ? Mathf.Clamp01((6 - a.WildlifeSwingTicks + alpha) / 6f) : 0f;
            float bob = MinecraftPhysics.Sin(progress * Mathf.PI);
            float swing = MinecraftPhysics.Sin((1f - (1f - progress) * (1f - progress)) * Mathf.PI);
            float idleSwing = MinecraftPhysics.Cos(age * 0.09f) * 0.05f + 0.05f;
            float wave = MinecraftPhysics.Sin(age * 0.067f) * 0.05f;
            right = -1.8849558f + MinecraftPhysics.Cos(age * 0.09f) * 0.15f
                + bob * 2.2f - swing * 0.4f + wave;
            left = MinecraftPhysics.Cos(age * 0.19f) * 0.5f + bob * 1.2f - swing * 0.4f - wave;
            SourcePoseRotation("right_arm", new Vector3(right, 0.15707964f, idleSwing));
            SourcePoseRotation("left_arm", new Vector3(left, -0.15707964f, -idleSwing));
        }
        foreach (Bone bone in bones)
        {
            // Bone visibility is set after posing, so a folded vindicator hides any arm rotation
            // computed above. The hat is hidden for every kind handled here.
            if (bone.name == "arms") bone.transform.gameObject.SetActive(armsCrossed);
            else if (bone.name == "right_arm" || bone.name == "left_arm") bone.transform.gameObject.SetActive(!armsCrossed);
            else if (bone.name == "hat") bone.transform.gameObject.SetActive(false);
        }
    }

}
