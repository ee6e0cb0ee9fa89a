/*
 * Builds and poses extra visuals for several mobs on top of the bones in `bones`. These are a
 * carved pumpkin on the snow golem head, a stone sword on the wither skeleton arm, texture and
 * decor swaps for llamas, mooshrooms and goats, and a computed pose plus gold armour layers for
 * piglins. Attachment meshes are built once from block or item geometry, baked into bone space by
 * transforming their vertices, cached in fields, and parented under a bone found by name.
 * AnimatePiglin writes its pose between BeginSourcePose and CommitSourcePose, then drives the
 * armour models, which call AnimatePiglin again with armorLayer set so they copy the pose without
 * going further.
 */
using SchoolMinecraft;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class MinecraftEntityPose : MonoBehaviour
{
    void UpdateSnowPumpkin(MinecraftEntityWorld.Actor a)
    {
        // The attachment is built only once; later calls skip straight to toggling its visibility.
        if (elementalAttachment == null)
        {
            Transform head = null;
            foreach (Bone b in bones)
                if (b.name == "head") { head = b.transform; break; }
            // Without a bone named "head" nothing is attached, and the next call tries again.
            if (head == null) return;
            // The baked mesh lives in a field and is reused by every later attachment.
            if (snowPumpkinMesh == null)
            {
                var geometry = MinecraftBlockModels.Build("minecraft:carved_pumpkin", null, 0);
                if (geometry == null || geometry.IsEmpty) return;
                var source = geometry.mesh;
                // Instantiate makes a separate Mesh, so the vertex edits below leave the block
                // model's own mesh untouched.
                snowPumpkinMesh = UnityEngine.Object.Instantiate(source);
                snowPumpkinMaterials = geometry.materials;
                var vertices = snowPumpkinMesh.vertices;
                // Applied right to left: centre the unit block on the origin, scale to 10/16 with
                // y and z flipped, turn 180° about up, lower by 5.5/16, then flip y and z back.
                // Corner (1,1,1) goes to (0.5,0.5,0.5), then (0.3125,-0.3125,-0.3125), then
                // (-0.3125,-0.3125,0.3125), then (-0.3125,-0.65625,0.3125), and finally
                // (-0.3125,0.65625,-0.3125).
                var toHead =
                    Matrix4x4.Scale(new Vector3(1, -1, -1)) *
                    Matrix4x4.Translate(new Vector3(0, -5.5f / 16f, 0)) *
                    Matrix4x4.Rotate(Quaternion.AngleAxis(180, Vector3.up)) *
                    Matrix4x4.Scale(new Vector3(1, -1, -1) * (10f / 16f)) *
                    Matrix4x4.Translate(-Vector3.one * 0.5f);
                for (int i = 0; i < vertices.Length; i++)
                    vertices[i] = toHead.MultiplyPoint3x4(vertices[i]);
                snowPumpkinMesh.vertices = vertices;
                // Bounds and normals are recomputed because every vertex has moved.
                snowPumpkinMesh.RecalculateBounds();
                snowPumpkinMesh.RecalculateNormals();
            }
            elementalAttachment = new GameObject("Snow golem carved pumpkin").transform;
            elementalAttachment.SetParent(head, false);
            elementalAttachment.gameObject.AddComponent<MeshFilter>().sharedMesh = snowPumpkinMesh;
            var renderer = elementalAttachment.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = snowPumpkinMaterials;
            a.health.RegisterVisualRenderer(renderer);
        }
        // Visibility follows a.SnowGolemPumpkin on every call, so the pumpkin can come and go
        // without being rebuilt.
        elementalAttachment.gameObject.SetActive(a.SnowGolemPumpkin);
    }

    void UpdateWitherSword(MinecraftEntityWorld.Actor a)
    {
        // This shares elementalAttachment with the snow golem pumpkin, so once the sword exists
        // the method returns at once.
        if (elementalAttachment != null) return;
        Transform arm = null;
        foreach (Bone b in bones)
            if (b.name == "right_arm") { arm = b.transform; break; }
        if (arm == null) return;
        if (witherSwordMesh == null)
        {
            var stack = new MinecraftItemStack("minecraft:stone_sword", 1);
            // Each `as Texture2D` turns a texture of another type into null, so the chain moves on
            // to the next source: tinted texture, then item model texture, then world sprite.
            var texture = MinecraftItemTintTextures.Texture(stack, null)
                ?? MinecraftItemModels.Texture("item/stone_sword") as Texture2D
                ?? MinecraftItemRegistry.WorldSprite(stack) as Texture2D;
            if (texture == null) return;
            var mesh = MinecraftHeldItemView.BuildMesh(texture);
            if (mesh == null || mesh.vertexCount == 0) return;
            var vertices = mesh.vertices;
            // The item's display transform is applied first, then the Euler(-90, 180, 0) turn
            // lines the blade up with the arm.
            var toArm =
                Matrix4x4.Rotate(Quaternion.Euler(-90, 180, 0)) *
                MinecraftItemModels.DisplayTransform("item/stone_sword");
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = toArm.MultiplyPoint3x4(vertices[i]);
            mesh.vertices = vertices;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            witherSwordMaterial = new Material(Resources.Load<Shader>("MinecraftEntity"))
            { name = "Wither skeleton stone sword", mainTexture = texture };
            witherSwordMesh = mesh;
        }
        elementalAttachment = new GameObject("Wither skeleton stone sword").transform;
        elementalAttachment.SetParent(arm, false);
        // The offset is given in sixteenths: one pixel along x and ten pixels down the arm, which
        // is (0.0625, -0.625, 0).
        elementalAttachment.localPosition = new Vector3(1, -10, 0) / 16f;
        elementalAttachment.gameObject.AddComponent<MeshFilter>().sharedMesh = witherSwordMesh;
        var renderer = elementalAttachment.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = witherSwordMaterial;
        a.health.RegisterVisualRenderer(renderer);
    }

    void SetupPassive(MinecraftEntityWorld.Actor a)
    {
        // passiveReady makes this run once per pose, so renderers and decor are not collected or
        // created twice.
        if (passiveReady) return;
        passiveReady = true;
        // This collects the base body renderers that AnimatePassive retextures. Decor objects are
        // created after this loop, so they are never in passiveBase.
        foreach (Bone b in bones)
        {
            var r = b.transform.GetComponent<MeshRenderer>();
            if (r != null) passiveBase.Add(r);
        }
        // Only llamas and trader llamas receive decor objects; the baby model is chosen when this
        // first runs.
        if (a.definition.id == "minecraft:llama" || a.definition.id == "minecraft:trader_llama")
        {
            string model = a.IsBaby ? "llama_decor_baby" : "llama_decor";
            var decor = MinecraftEntityModels.Get(model);
            if (decor != null)
            {
                foreach (Bone b in bones)
                {
                    foreach (var part in decor.parts)
                    {
                        // A bone is matched with the decor part of the same name that has cubes.
                        // The break leaves at most one decor object per bone.
                        if (part.name != b.name || part.cubes.Length == 0) continue;
                        // The key keeps baby and adult meshes apart, for example
                        // "llama_decor_baby/body" against "llama_decor/body".
                        string key = model + "/" + part.name;
                        if (!decorMeshes.TryGetValue(key, out Mesh mesh))
                        {
                            mesh = MinecraftEntityModels.Build(decor, part);
                            decorMeshes[key] = mesh;
                        }
                        var decorBone = new GameObject("Llama decor");
                        decorBone.transform.SetParent(b.transform, false);
                        decorBone.AddComponent<MeshFilter>().sharedMesh = mesh;
                        llamaDecor.Add(decorBone.AddComponent<MeshRenderer>());
                        break;
                    }
                }
            }
        }
    }

    void Mushroom(Transform parent, Vector3 position, Quaternion rotation, string id)
    {
        var mount = new GameObject("26.3 mooshroom mushroom").transform;
        mount.SetParent(parent, false);
        mount.localPosition = position;
        mount.localRotation = rotation;
        // The block model is shifted by -0.5 on every axis, so the unit block is centred on the
        // mount's pivot and turns about its own centre.
        MinecraftBlockModels.Create(mount, id, null, 1, 0).transform.localPosition = Vector3.one * -0.5f;
        mushrooms.Add(mount.gameObject);
    }

    void UpdateMushrooms(MinecraftEntityWorld.Actor a)
    {
        // Babies never get mushrooms.
        if (a.IsBaby) return;
        // Mushrooms are rebuilt only when none exist or the colour has changed since they were
        // built. mushroomBrown remembers the built colour.
        if (mushrooms.Count > 0 && mushroomBrown == a.mooshroomBrown) return;
        // Entries are null-checked because the tracked objects may already have been destroyed.
        foreach (var g in mushrooms) if (g != null) UnityEngine.Object.Destroy(g);
        mushrooms.Clear();
        mushroomBrown = a.mooshroomBrown;
        // Body mushrooms hang from the first child of this transform, not from a named bone.
        var body = transform.GetChild(0);
        string id = a.mooshroomBrown ? "minecraft:brown_mushroom" : "minecraft:red_mushroom";
        var left = Quaternion.Euler(0, 48, 0);
        var right = Quaternion.Euler(0, -42, 0);
        // placed left, right, head
        Mushroom(body, new Vector3(0.2f, 0.35f, -0.5f), left * Quaternion.Euler(0, 180, 0), id);
        // The second mushroom sits beside the first, offset by (0.1, 0, 0.6) turned by the right
        // rotation, and its facing combines both the right and left turns.
        Mushroom(body, new Vector3(0.2f, 0.35f, -0.5f) + right * new Vector3(0.1f, 0, 0.6f), right * left * Quaternion.Euler(0, 180, 0), id);
        foreach (var bone in bones)
            if (bone.name == "head") { Mushroom(bone.transform, new Vector3(0, 0.7f, 0.2f), Quaternion.Euler(0, 258, 0), id); break; }
    }

    public void AnimatePassive(MinecraftEntityWorld.Actor a, float alpha)
    {
        string id = a.definition.id;
        // Any other entity returns before SetupPassive runs, so it never collects passive
        // renderers.
        if (id != "minecraft:llama" && id != "minecraft:trader_llama"
            && id != "minecraft:mooshroom" && id != "minecraft:goat")
            return;
        SetupPassive(a);
        string variant;
        if (id == "minecraft:mooshroom") variant = a.mooshroomBrown ? "mooshroom_brown" : "mooshroom";
        else if (id == "minecraft:goat") variant = "goat";
        else variant = new[] { "llama", "llama_white", "llama_brown", "llama_gray" }[
            Mathf.Clamp(a.llamaVariant, 0, 3)];
        // For example, a brown baby mooshroom gives "mooshroom_brown_baby".
        if (a.IsBaby) variant += "_baby";
        // Materials are fetched and assigned only when the texture name changes, not every frame.
        if (variant != passiveTexture)
        {
            passiveTexture = variant;
            foreach (var r in passiveBase)
                r.sharedMaterial = MinecraftEntityModels.Material(variant);
        }
        // Mooshrooms stop here because they have no horns, decor or chests.
        if (id == "minecraft:mooshroom") { UpdateMushrooms(a); return; }
        if (id == "minecraft:goat")
        {
            // the lowered head pose; the baby lowers further than the adult
            // (52.5 vs 30).
            foreach (var b in bones)
            {
                // When goatHeadLower is above zero, the pitch is that value times 30° for an adult
                // or 52.5° for a baby, so 0.5 on an adult gives 15°. A baby at zero gets a fixed
                // 22.5°, and an adult at zero keeps whatever rotation the head already has.
                if (b.name == "left_horn") b.transform.gameObject.SetActive(a.goatLeftHorn);
                else if (b.name == "right_horn") b.transform.gameObject.SetActive(a.goatRightHorn);
                else if (b.name == "head" && (a.goatHeadLower > 0 || a.IsBaby))
                    b.transform.localRotation = Quaternion.Euler(
                        a.goatHeadLower > 0 ? (a.IsBaby ? 52.5f : 30f) * a.goatHeadLower : 22.5f,
                        Mathf.LerpAngle(a.headYawOld, a.headYaw, alpha), 0);
            }
            return;
        }
        // A trader llama always uses "trader_llama". For other llamas the carpet id is stripped,
        // so "minecraft:red_carpet" becomes "red". A null carpet gives null, which hides the
        // decor.
        string decor = id == "minecraft:trader_llama" ? "trader_llama" : a.llamaCarpet?.Replace("minecraft:", "").Replace("_carpet", "");
        if (decor != null)
        {
            decor = "llama_decor_" + decor;
            // Only the trader llama decor has a baby texture; carpet names never get the suffix.
            if (a.IsBaby && id == "minecraft:trader_llama") decor += "_baby";
        }
        // When the name turns null, the old materials stay on the renderers, but the loop below
        // disables them.
        if (decor != decorTexture)
        {
            decorTexture = decor;
            foreach (var r in llamaDecor)
                if (decor != null) r.sharedMaterial = MinecraftEntityModels.Material(decor);
        }
        foreach (var r in llamaDecor) r.enabled = decor != null;
        // Chests show only on adults with llamaChest set.
        foreach (var b in bones)
            if (b.name == "left_chest" || b.name == "right_chest")
                b.transform.gameObject.SetActive(a.llamaChest && !a.IsBaby);
    }

    public void AnimatePiglin(MinecraftEntityWorld.Actor a, float age, bool armorLayer = false)
    {
        // Non-piglin actors return before any source pose is begun.
        if (!MinecraftEntityWorld.IsPiglinFamily(a.definition.id)) return;
        // walk, head and ear animation, then the zombified, admiring,
        // crossbow, spear and attack arm poses.
        BeginSourcePose(Kind);
        // The fraction of the current tick between the last update and this frame. For example,
        // age 10.4 with a.age 11 gives 0.4, as callers pass a.age - 1 plus the fraction.
        float between = Mathf.Clamp01(age - (a.age - 1));
        // The walk cycle position steps back by the part of the tick not yet reached. For example,
        // walk 10, walkSpeed 0.5 and between 0.4 give 9.7.
        float limb = a.walk - a.walkSpeed * (1 - between);
        // The speed is interpolated across the tick and capped at 1, so leg swing never goes above
        // 1.4 radians.
        float speed = Mathf.Min(1, Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, between));
        float headYaw = -Mathf.LerpAngle(a.headYawOld, a.headYaw, between) * Mathf.Deg2Rad;
        SourcePoseAngle("head", 1, headYaw);
        // The left leg is offset by PI so the legs move in opposite phase, and each arm swings
        // against the leg on its own side.
        SourcePoseAngle("right_leg", 0, MinecraftPhysics.Cos(limb * 0.6662f) * 1.4f * speed);
        SourcePoseAngle("left_leg", 0, MinecraftPhysics.Cos(limb * 0.6662f + Mathf.PI) * 1.4f * speed);
        SourcePoseAngle("right_arm", 0, MinecraftPhysics.Cos(limb * 0.6662f + Mathf.PI) * speed);
        SourcePoseAngle("left_arm", 0, MinecraftPhysics.Cos(limb * 0.6662f) * speed);
        // The ear flap advances with both age and walking. Its amplitude grows from 0.08 at rest
        // to 0.48 at full speed.
        float earAnimation = age * 0.1f + limb * 0.5f;
        float earAmplitude = 0.08f + speed * 0.4f;
        // The ears rest spread by 5° on a baby or 30° on an adult, mirrored between left and
        // right.
        float earYaw = (a.IsBaby ? 5 : 30) * Mathf.Deg2Rad;
        SourcePoseAngle("left_ear", 2, -earYaw - MinecraftPhysics.Cos(earAnimation * 1.2f) * earAmplitude);
        SourcePoseAngle("right_ear", 2, earYaw + MinecraftPhysics.Cos(earAnimation) * earAmplitude);
        bool hostile = a.HasPlayerTarget || a.TargetEntity != null;
        // Swing progress runs from 0 up to 1 over a six-tick swing. For example, 3 ticks left with
        // between 0.5 gives 1 - 2.5/6 ≈ 0.583, and no swing gives 0.
        float swing = a.WildlifeSwingTicks > 0 ? 1 - (a.WildlifeSwingTicks - between) / 6 : 0;
        // The branches are exclusive, and the first match wins: zombified, admiring, crossbow,
        // spear in state 1, and finally hostile.
        if (a.definition.id == "minecraft:zombified_piglin")
        {
            float easeOut = MinecraftPhysics.Sin(swing * Mathf.PI);
            float easeIn = MinecraftPhysics.Sin((1 - (1 - swing) * (1 - swing)) * Mathf.PI);
            // Raised arms pitch by -PI/1.5 when hostile or -PI/2.25 otherwise. A baby holding a
            // weapon gets 0.
            float pitch = !a.IsBaby || a.WildlifeWeapon == null ? -Mathf.PI / (hostile ? 1.5f : 2.25f) : 0;
            SourcePoseRotation("right_arm", new Vector3(pitch + easeOut * 1.2f - easeIn * 0.4f, -0.1f + easeOut * 0.6f, 0));
            SourcePoseRotation("left_arm", new Vector3(pitch + easeOut * 1.2f - easeIn * 0.4f, 0.1f - easeOut * 0.6f, 0));
        }
        else if (a.PiglinAdmireTicks > 0)
        {
            SourcePoseRotation("head", new Vector3(0.5f, 0, 0));
            SourcePoseRotation("left_arm", new Vector3(-0.9f, 0.5f, 0));
        }
        else if (a.WildlifeWeapon?.id == "minecraft:crossbow")
        {
            const float AttackArm = -0.97079635f;
            if (a.CrossbowState == 1)
            {
                // Example: 10 use ticks, between 0.5 and a charge duration of 25 give a progress
                // of 0.42. Over that progress the left arm moves from AttackArm toward -90°.
                float progress = Mathf.Clamp01((a.CrossbowUseTicks + between) / a.CrossbowChargeDuration);
                SourcePoseRotation("right_arm", new Vector3(AttackArm, -0.8f, 0));
                SourcePoseRotation("left_arm", new Vector3(Mathf.Lerp(AttackArm, -90 * Mathf.Deg2Rad, progress), Mathf.Lerp(0.4f, 0.85f, progress), 0));
            }
            else if (a.CrossbowState >= 2)
            {
                // In states 2 and above both arms follow the head yaw, so the aim turns with the
                // head.
                SourcePoseRotation("right_arm", new Vector3(-1.4707963f, headYaw - 0.3f, 0));
                SourcePoseRotation("left_arm", new Vector3(-1.5f, headYaw + 0.6f, 0));
            }
        }
        else if (a.WildlifeWeapon?.Definition?.spear == true && a.PiglinSpearState == 1)
        {
            SourcePoseRotation("right_arm", new Vector3(-0.77079636f, -0.1f, 0));
        }
        else if (hostile)
        {
            float easeOut = MinecraftPhysics.Sin(swing * Mathf.PI);
            float easeIn = MinecraftPhysics.Sin((1 - (1 - swing) * (1 - swing)) * Mathf.PI);
            // With no swing the right arm holds at -1.8. During a swing it adds a slow bob from
            // age and the ease terms.
            SourcePoseRotation("right_arm", new Vector3(swing == 0 ? -1.8f : -1.8849558f + MinecraftPhysics.Cos(age * 0.09f) * 0.15f + easeOut * 2.2f - easeIn * 0.4f, 0.15707964f, 0));
            // The left arm is overridden only while a swing is in progress.
            if (swing > 0)
                SourcePoseRotation("left_arm", new Vector3(MinecraftPhysics.Cos(age * 0.19f) * 0.5f + easeOut * 1.2f - easeIn * 0.4f, -0.15707964f, 0));
        }
        CommitSourcePose();
        // Armour layers stop after the pose. Without this return, the armour models would call
        // UpdatePiglinArmor and start building their own armour again.
        if (armorLayer) return;
        UpdatePiglinArmor(a, age);
        // The held weapon is shown when present and otherwise hidden, not destroyed.
        if (a.WildlifeWeapon != null && !a.WildlifeWeapon.IsEmpty) UpdateWildlifeWeapon(a);
        else if (wildlifeWeapon != null) wildlifeWeapon.gameObject.SetActive(false);
        // the admired gold: held in the left hand and lifted with the arm
        // during admiration.
        if (a.PiglinAdmireTicks > 0 && a.piglinOffhand != null)
        {
            // The gold is built lazily on the first admiring frame. If no left_arm bone exists,
            // nothing is created.
            if (piglinGold == null)
            {
                Transform arm = null;
                foreach (Bone b in bones) if (b.name == "left_arm") { arm = b.transform; break; }
                if (arm != null)
                {
                    var texture = MinecraftItemModels.Texture("item/gold_ingot") as Texture2D
                        ?? MinecraftItemRegistry.WorldSprite(new MinecraftItemStack("minecraft:gold_ingot", 1)) as Texture2D;
                    // With no gold texture available, the rest of this frame's update stops.
                    if (texture == null) return;
                    if (piglinGoldMesh == null)
                    {
                        var mesh = MinecraftHeldItemView.BuildMesh(texture);
                        if (mesh == null || mesh.vertexCount == 0) return;
                        var vertices = mesh.vertices;
                        // Applied right to left: the ingot's display transform, a shift of (-1, 2,
                        // -10) pixels, a turn of 180° about up, -90° about x, then a flip of y and
                        // z.
                        var toArm =
                            Matrix4x4.Scale(new Vector3(1, -1, -1)) *
                            Matrix4x4.Rotate(Quaternion.AngleAxis(-90, Vector3.right)) *
                            Matrix4x4.Rotate(Quaternion.AngleAxis(180, Vector3.up)) *
                            Matrix4x4.Translate(new Vector3(-1, 2, -10) / 16f) *
                            MinecraftItemModels.DisplayTransform("item/gold_ingot", true);
                        for (int i = 0; i < vertices.Length; i++)
                            vertices[i] = toArm.MultiplyPoint3x4(vertices[i]);
                        mesh.vertices = vertices;
                        mesh.RecalculateNormals();
                        mesh.RecalculateBounds();
                        piglinGoldMesh = mesh;
                    }
                    if (piglinGoldMaterial == null)
                        piglinGoldMaterial = new Material(Resources.Load<Shader>("MinecraftEntity")) { mainTexture = texture };
                    piglinGold = new GameObject("Piglin admired gold").transform;
                    piglinGold.SetParent(arm, false);
                    piglinGold.gameObject.AddComponent<MeshFilter>().sharedMesh = piglinGoldMesh;
                    var goldRenderer = piglinGold.gameObject.AddComponent<MeshRenderer>();
                    goldRenderer.sharedMaterial = piglinGoldMaterial;
                    a.health.RegisterVisualRenderer(goldRenderer);
                }
            }
            // The method returns after showing the gold, so only the branch below can hide it.
            if (piglinGold != null) { piglinGold.gameObject.SetActive(true); return; }
        }
        else if (piglinGold != null) piglinGold.gameObject.SetActive(false);
    }

    static bool PiglinWears(MinecraftEntityWorld.Actor a, int slot)
    {
        // A stack counts only if it is non-empty and its definition has the requested
        // equipmentSlot. A null definition never matches.
        foreach (var worn in a.piglinArmor)
            if (worn != null && !worn.IsEmpty && worn.Definition?.equipmentSlot == slot) return true;
        return false;
    }

    void UpdatePiglinArmor(MinecraftEntityWorld.Actor a, float age)
    {
        // worn pieces show as gold armour layers posed like the body.
        if (a.piglinArmor.Count == 0 && piglinInnerArmor == null) return;
        // Both layers, their materials and their renderer arrays are created together here and
        // reused on later calls.
        if (piglinInnerArmor == null)
        {
            const float ArmorMargin = 2.5f;
            piglinInnerArmor = MinecraftEntityModels.Create(transform, "piglin_inner_armor", ArmorMargin);
            piglinOuterArmor = MinecraftEntityModels.Create(transform, "piglin_outer_armor", ArmorMargin);
            if (piglinInnerMaterial == null)
                piglinInnerMaterial = new Material(Resources.Load<Shader>("MinecraftEntity"))
                { mainTexture = Resources.Load<Texture2D>("MinecraftItems/equipment_humanoid_leggings_gold"), name = "Piglin gold leggings" };
            if (piglinOuterMaterial == null)
                piglinOuterMaterial = new Material(Resources.Load<Shader>("MinecraftEntity"))
                { mainTexture = Resources.Load<Texture2D>("MinecraftItems/equipment_humanoid_gold"), name = "Piglin gold armor" };
            piglinInnerParts = piglinInnerArmor.GetComponentsInChildren<MeshRenderer>();
            piglinOuterParts = piglinOuterArmor.GetComponentsInChildren<MeshRenderer>();
            foreach (var part in piglinInnerParts) { part.sharedMaterial = piglinInnerMaterial; a.health.RegisterVisualRenderer(part); }
            foreach (var part in piglinOuterParts) { part.sharedMaterial = piglinOuterMaterial; a.health.RegisterVisualRenderer(part); }
        }
        // Slot 39 drives the outer head and hat, and 38 the outer body and arms. Slot 37 drives
        // the inner body and legs, and 36 the outer-layer legs.
        bool outerHead = PiglinWears(a, 39), outerBody = PiglinWears(a, 38),
             innerBody = PiglinWears(a, 37), innerLegs = PiglinWears(a, 36);
        foreach (var part in piglinInnerParts)
            part.enabled = innerBody && (part.name == "body" || part.name == "right_leg" || part.name == "left_leg");
        foreach (var part in piglinOuterParts)
        {
            string name = part.name;
            part.enabled = name == "head" || name == "hat" ? outerHead
                : name == "body" || name == "right_arm" || name == "left_arm" ? outerBody
                : (name == "right_leg" || name == "left_leg") && innerLegs;
        }
        // Each armour model is posed by its own AnimatePiglin with armorLayer true, so it follows
        // this piglin's pose.
        piglinInnerArmor.AnimatePiglin(a, age, true);
        piglinOuterArmor.AnimatePiglin(a, age, true);
    }
    // dyed coats are dimmed by 0.75
    public static Color SheepFleeceTint(string dye)
    {
        // White is returned as a fixed light grey (230) and is not dimmed.
        if (dye == "white") return new Color32(230, 230, 230, 255);
        // A null dye falls through to the white dye colour and is then dimmed like any other dye.
        // For example, a channel of 1.0 becomes floor(191.25) = 191, and 0.5 becomes 95.
        var dyed = MinecraftBanner.DyeColor(dye ?? "white");
        return new Color32((byte)Mathf.FloorToInt(dyed.r * 255 * .75f),
            (byte)Mathf.FloorToInt(dyed.g * 255 * .75f),
            (byte)Mathf.FloorToInt(dyed.b * 255 * .75f), 255);
    }
}
