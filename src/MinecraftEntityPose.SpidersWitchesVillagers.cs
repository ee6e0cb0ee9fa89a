/*
 * Poses the bones of several mob kinds each frame and attaches held visuals: a main-hand item
 * mesh, a witch's potion, and villager materials layered from type, profession and level textures.
 * Meshes and materials are built once per key, cached in dictionaries, and reassigned only when
 * the displayed key changes. Simple and special mobs capture per-bone base rotations lazily on
 * first use, reset to them each frame, add tick-interpolated walk and head-yaw motion, then write
 * transforms. The source-pose path needs BeginSourcePose first, then any mix of the SourcePose
 * setters and ApplySourceAnimation, and CommitSourcePose last to push the accumulated values into
 * the bone transforms.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class MinecraftEntityPose : MonoBehaviour
{
    private void UpdateWildlifeWeapon(MinecraftEntityWorld.Actor a)
    {
        // Base model id comes from the held stack, with a trident override while the actor is
        // throwing.
        string modelId = MinecraftHeldItemView.ModelFor(a.WildlifeWeapon,
            a.DrownedThrowing ? "trident" : null);
        if ((Kind == "pillager" || Kind == "piglin" || Kind == "piglin_brute") &&
            a.CrossbowState == 1)
        {
            // Example: 15 use ticks of a 25-tick charge gives 0.6, which is at least 0.58, so
            // pulling stage 1 is shown.
            float progress = (float)a.CrossbowUseTicks / (float)a.CrossbowChargeDuration;
            modelId = "item/crossbow_pulling_" + (progress >= 1f ? "2" :
                progress >= 0.58f ? "1" : "0");
        }
        else if ((Kind == "pillager" || Kind == "piglin" || Kind == "piglin_brute") &&
            a.CrossbowState >= 2)
            modelId = "item/crossbow_arrow";
        // Bow stage: 18 or more ticks gives stage 2, 14 to 17 gives stage 1, fewer gives stage 0.
        if ((Kind == "bogged" || Kind == "parched") && a.usingBow)
            modelId = "item/bow_pulling_" + (a.bowTicks >= 18 ? "2" :
                a.bowTicks > 13 ? "1" : "0");
        // The holder is created once under the right_arm bone; without that bone the method
        // returns and nothing is drawn.
        if (wildlifeWeapon == null)
        {
            Transform hand = null;
            foreach (Bone bone in bones) if (bone.name == "right_arm")
            { hand = bone.transform; break; }
            if (hand == null) return;
            wildlifeWeapon = new GameObject("Source mob main-hand item").transform;
            wildlifeWeapon.SetParent(hand, false);
            wildlifeWeapon.gameObject.AddComponent<MeshFilter>();
            MeshRenderer weaponRenderer = wildlifeWeapon.gameObject.AddComponent<MeshRenderer>();
            // The renderer is registered with the actor's health component alongside the body
            // renderers.
            a.health.RegisterVisualRenderer(weaponRenderer);
        }
        wildlifeWeapon.gameObject.SetActive(true);
        // The holder is re-activated above even when the model is unchanged, so an earlier hide is
        // undone before this early exit.
        if (wildlifeWeaponModel == modelId) return;
        // Vex meshes are baked with an extra scale and offset, so they get their own cache key
        // instead of sharing the plain model's mesh.
        string cacheKey = modelId + (Kind == "vex" ? "|vex" : "");
        Mesh mesh;
        // A cached mesh is rebuilt if it is missing, destroyed or has no vertices.
        if (!wildlifeWeaponMeshes.TryGetValue(cacheKey, out mesh) || mesh == null ||
            mesh.vertexCount == 0)
        {
            bool trident = a.WildlifeWeapon.id == "minecraft:trident";
            // Texture fallback order is tinted texture, then item model texture, then the
            // registry's world sprite; tridents always use the special trident texture.
            Texture2D texture = trident ? MinecraftSpecialItemModels.TridentTexture :
                MinecraftItemTintTextures.Texture(a.WildlifeWeapon, modelId) ??
                MinecraftItemModels.Texture(modelId) ??
                MinecraftItemRegistry.WorldSprite(a.WildlifeWeapon) as Texture2D;
            // wildlifeWeaponModel is not updated on failure, so the next call tries the build
            // again.
            if (texture == null) { wildlifeWeapon.gameObject.SetActive(false); return; }
            // The trident mesh is copied with Instantiate so the vertex bake below leaves the
            // shared source mesh untouched.
            mesh = trident ?
                Instantiate(MinecraftSpecialItemModels.TridentMesh) :
                MinecraftHeldItemView.BuildMesh(texture);
            if (mesh == null || mesh.vertexCount == 0)
            { wildlifeWeapon.gameObject.SetActive(false); return; }
            Vector3[] vertices = mesh.vertices;
            // The base flips y and z, the same axis convention SourceToUnity uses for model data.
            Matrix4x4 vanilla = Matrix4x4.Scale(new Vector3(1f, -1f, -1f));
            if (Kind == "vex") vanilla = vanilla *
                Matrix4x4.Scale(Vector3.one * 0.55f) *
                Matrix4x4.Translate(new Vector3(0.046875f, -0.15625f, 0.078125f));
            // Matrices apply right to left: the item's display transform first, then a (1, 2, -10)
            // pixel offset, a 180 degree turn about Y, a -90 degree turn about X, and the flip
            // last.
            Matrix4x4 source = vanilla *
                Matrix4x4.Rotate(Quaternion.AngleAxis(-90f, Vector3.right)) *
                Matrix4x4.Rotate(Quaternion.AngleAxis(180f, Vector3.up)) *
                Matrix4x4.Translate(new Vector3(1f, 2f, -10f) / 16f) *
                MinecraftItemModels.DisplayTransform(modelId, false);
            // Right-multiplied, so the trident is centred and mirrored in z before every other
            // step.
            if (trident) source *= Matrix4x4.Translate(-Vector3.one * 0.5f) *
                Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
            // Left-multiplied, so this one-pixel x shift happens after all other steps, in the
            // arm's space.
            if (Kind == "bogged" || Kind == "parched") source =
                Matrix4x4.Translate(Vector3.right / 16f) * source;
            // The full transform is baked into the vertices, so the holder keeps an identity local
            // pose and the cache stores finished geometry.
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = source.MultiplyPoint3x4(vertices[i]);
            mesh.vertices = vertices;
            // A negative determinant mirrors the mesh and reverses triangle winding; swapping two
            // indices of each triangle turns the faces front-facing again.
            if (trident && source.determinant < 0)
            {
                int[] triangles = mesh.triangles;
                for (int i = 0; i + 2 < triangles.Length; i += 3)
                { int swap = triangles[i + 1]; triangles[i + 1] = triangles[i + 2]; triangles[i + 2] = swap; }
                mesh.triangles = triangles;
            }
            // Normals and bounds must be recomputed because every vertex moved.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Material material = new Material(Resources.Load<Shader>("MinecraftEntity"))
            { mainTexture = texture, name = "Source mob " + modelId };
            // Mesh and material are always stored together under one key, which the material
            // lookup below relies on.
            wildlifeWeaponMeshes[cacheKey] = mesh;
            wildlifeWeaponMaterials[cacheKey] = material;
        }
        wildlifeWeapon.GetComponent<MeshFilter>().sharedMesh = mesh;
        wildlifeWeapon.GetComponent<MeshRenderer>().sharedMaterial = wildlifeWeaponMaterials[cacheKey];
        wildlifeWeaponModel = modelId;
    }

    public void AnimateSimpleMob(MinecraftEntityWorld.Actor actor, float age)
    {
        // This runs before the kind filter, so plain villagers get their layered materials even
        // though they receive no pose here.
        if (Kind == "villager" || Kind == "zombie_villager")
            UpdateVillagerAppearance(actor);
        bool spider = Kind == "spider" || Kind == "cave_spider";
        bool witch = Kind == "witch";
        bool husk = Kind == "husk" || Kind == "zombie_villager";
        bool stray = Kind == "stray";
        // Only spiders, cave spiders, witches, husks, zombie villagers and strays are posed by
        // this method.
        if (!spider && !witch && !husk && !stray) return;
        // Base rotations are read from the model named Kind or Kind_baby on the first call only
        // and reused afterwards.
        if (!simplePoseReady)
        {
            simplePoseReady = true;
            MinecraftEntityModels.Model model = MinecraftEntityModels.Get(Kind + (actor.IsBaby ? "_baby" : ""));
            foreach (Bone bone in bones)
            {
                Vector3 rotation = Vector3.zero;
                if (model != null) foreach (MinecraftEntityModels.Part source in model.parts)
                    if (source.name == bone.name)
                    { rotation = new Vector3(source.rotation[0], source.rotation[1], source.rotation[2]); break; }
                simpleBones.Add(new SimpleBone { bone = bone, sourceRotation = rotation });
            }
        }
        // partial is the fraction of the current tick: with actor.age 40 and age 39.25 it is 0.25,
        // and walk is pulled back by the 0.75 of this tick's speed not yet elapsed.
        float partial = Mathf.Clamp01(age - (actor.age - 1));
        float walk = actor.walk - actor.walkSpeed * (1f - partial);
        float speed = Mathf.Min(1f, Mathf.Lerp(actor.walkSpeedOld, actor.walkSpeed, partial));
        // Negated and converted to radians to match the JavaSpecialRotation convention.
        float yaw = -Mathf.LerpAngle(actor.headYawOld, actor.headYaw, partial) * Mathf.Deg2Rad;
        foreach (SimpleBone item in simpleBones)
        {
            Bone bone = item.bone;
            Vector3 rotation = item.sourceRotation;
            // Position is reset every frame because the drinking witch's nose is moved away from
            // its rest position below.
            bone.transform.localPosition = bone.position;
            if (bone.name == "head") { rotation.x = 0; rotation.y = yaw; }
            if (spider && bone.name.Contains("leg"))
            {
                // Phase by leg group: middle_hind π, middle_front π/2, other names ending in
                // front_leg 3π/2, and 0 for the rest; middle_front is tested first because it also
                // ends in front_leg.
                float oppositeGroupOffset =
                    bone.name.Contains("middle_hind") ? Mathf.PI :
                    bone.name.Contains("middle_front") ? Mathf.PI * 0.5f :
                    (bone.name.EndsWith("front_leg", StringComparison.Ordinal) ?
                    Mathf.PI * 1.5f : 0f);
                // Right legs use +1 and all others -1, mirroring the swing between the two sides.
                float side = bone.name.StartsWith("right", StringComparison.Ordinal) ? 1f : -1f;
                // The y swing runs at twice the walk frequency; the z lift takes the absolute
                // value, so its sign comes only from side.
                rotation.y += -SchoolMinecraft.MinecraftPhysics.Cos(walk * 0.6662f * 2f + oppositeGroupOffset) * 0.4f * speed * side;
                rotation.z += Mathf.Abs(SchoolMinecraft.MinecraftPhysics.Sin(walk * 0.6662f + oppositeGroupOffset) * 0.4f) * speed * side;
            }
            else if (bone.name == "right_leg" || bone.name == "left_leg")
            {
                // Left and right legs are half a cycle apart; witches swing at half amplitude.
                rotation.x = SchoolMinecraft.MinecraftPhysics.Cos(walk * 0.6662f +
                    (bone.name == "left_leg" ? Mathf.PI : 0f)) * 1.4f * speed * (witch ? 0.5f : 1f);
                // A seated mob replaces the walk swing with a fixed pose, with y and z mirrored
                // between the two legs.
                if (seated)
                {
                    rotation.x = -1.4137167f;
                    rotation.y = bone.name == "right_leg" ? 0.31415927f : -0.31415927f;
                    rotation.z = bone.name == "right_leg" ? 0.07853982f : -0.07853982f;
                }
            }
            else if (husk && (bone.name == "right_arm" || bone.name == "left_arm"))
            {
                // Arms are raised further with a target: -π/1.5 (120 degrees) versus -π/2.25 (80
                // degrees) without one.
                rotation.x = -Mathf.PI / (actor.HasPlayerTarget || actor.TargetEntity != null ? 1.5f : 2.25f);
                rotation.y = bone.name == "right_arm" ? -0.1f : 0.1f;
                rotation.z = 0;
            }
            else if (stray && (bone.name == "right_arm" || bone.name == "left_arm"))
            {
                // With a target both arms point forward and follow the head yaw; otherwise they
                // swing against the legs through the negated cosine.
                if (actor.HasPlayerTarget || actor.TargetEntity != null)
                {
                    rotation.x = -Mathf.PI * 0.5f;
                    rotation.y = yaw + (bone.name == "right_arm" ? -0.1f : 0.5f);
                    rotation.z = 0;
                }
                else rotation.x = -SchoolMinecraft.MinecraftPhysics.Cos(walk * 0.6662f +
                    (bone.name == "left_arm" ? Mathf.PI : 0f)) * 1.4f * speed;
            }
            else if (witch && bone.name == "nose")
            {
                // Speed is 0.01 times the instance id's last digit, e.g. id -37 gives 0.07; an id
                // ending in 0 gives a still nose.
                float getSpeed = 0.01f * Math.Abs(actor.health.GetInstanceID() % 10);
                rotation.x = SchoolMinecraft.MinecraftPhysics.Sin(age * getSpeed) * 4.5f * Mathf.Deg2Rad;
                rotation.z = SchoolMinecraft.MinecraftPhysics.Cos(age * getSpeed) * 2.5f * Mathf.Deg2Rad;
                if (actor.WitchDrinking)
                {
                    // The nose is moved to (0, -1, 1.5) pixels and tilted by -0.9 radians while
                    // drinking.
                    bone.transform.localPosition = new Vector3(0, -1f, 1.5f) / 16f;
                    rotation.x = -0.9f;
                }
            }
            bone.transform.localRotation = JavaSpecialRotation(rotation);
        }
        // A converting zombie villager shakes about Y with an angle from the floor of age, so it
        // changes once per whole unit of age; otherwise the root rotation is reset.
        transform.localRotation = actor.ZombieVillagerConverting ?
            Quaternion.Euler(0, -(float)(Math.Cos(Math.Floor(age) * 3.25) * Math.PI * 0.4), 0) : Quaternion.identity;
        // The potion is updated after the bones, so the nose it hangs from is already posed for
        // this frame.
        if (witch) UpdateWitchPotion(actor);
    }

    private void UpdateWitchPotion(MinecraftEntityWorld.Actor actor)
    {
        // The holder is hidden rather than destroyed, so it is reused the next time the witch
        // drinks.
        if (!actor.WitchDrinking || string.IsNullOrEmpty(actor.WitchPotion))
        {
            if (witchHeldPotion != null) witchHeldPotion.gameObject.SetActive(false);
            return;
        }
        if (witchHeldPotion == null)
        {
            Transform nose = null;
            foreach (Bone bone in bones) if (bone.name == "nose") { nose = bone.transform; break; }
            // Without a nose bone the potion is never created or shown.
            if (nose == null) return;
            witchHeldPotion = new GameObject("Witch drinking potion").transform;
            witchHeldPotion.SetParent(nose, false);
            witchHeldPotion.gameObject.AddComponent<MeshFilter>();
            MeshRenderer renderer = witchHeldPotion.gameObject.AddComponent<MeshRenderer>();
            actor.health.RegisterVisualRenderer(renderer);
            Quaternion rotation = Quaternion.AngleAxis(-180f, Vector3.forward) *
                Quaternion.AngleAxis(140f, Vector3.right) *
                Quaternion.AngleAxis(-10f, Vector3.forward) *
                Quaternion.AngleAxis(180f, Vector3.right);
            // The item is placed one pixel across and four down from the nose, then shifted three
            // pixels along its own rotated down axis, at half scale.
            witchHeldPotion.localPosition = new Vector3(1f, -4f, 0f) / 16f +
                rotation * new Vector3(0f, -3f, 0f) / 16f;
            witchHeldPotion.localRotation = rotation;
            witchHeldPotion.localScale = Vector3.one * 0.5f;
        }
        witchHeldPotion.gameObject.SetActive(true);
        // No rebuild while the same potion is already on display.
        if (witchVisualPotion == actor.WitchPotion) return;
        string potion = actor.WitchPotion;
        Mesh mesh;
        if (!witchPotionMeshes.TryGetValue(potion, out mesh) || mesh == null || mesh.vertexCount == 0)
        {
            // The texture comes from a potion stack whose potion_contents names the potion, e.g.
            // "healing" becomes {potion:"minecraft:healing"}.
            Texture2D texture = MinecraftItemTintTextures.Texture(
                new MinecraftItemStack("minecraft:potion", 1)
                { components = { ["minecraft:potion_contents"] = "{potion:\"minecraft:" + potion + "\"}" } });
            // witchVisualPotion is left unchanged on failure, so the next frame tries again.
            if (texture == null) { witchHeldPotion.gameObject.SetActive(false); return; }
            mesh = MinecraftHeldItemView.BuildMesh(texture);
            if (mesh == null || mesh.vertexCount == 0)
            { witchHeldPotion.gameObject.SetActive(false); return; }
            Material material = new Material(Resources.Load<Shader>("MinecraftEntity"))
            { name = "Witch " + potion, mainTexture = texture };
            witchPotionMeshes[potion] = mesh;
            witchPotionMaterials[potion] = material;
        }
        witchHeldPotion.GetComponent<MeshFilter>().sharedMesh = mesh;
        witchHeldPotion.GetComponent<MeshRenderer>().sharedMaterial = witchPotionMaterials[potion];
        witchVisualPotion = potion;
    }

    private void UpdateVillagerAppearance(MinecraftEntityWorld.Actor actor)
    {
        // Missing type falls back to plains and missing profession to none.
        string type = actor.VillagerType ?? "plains", profession = actor.VillagerProfession ?? "none";
        string prefix = Kind + (actor.IsBaby ? "_baby" : ""), typeName = Kind + (actor.IsBaby ? "_baby_type_" : "_type_") + type;
        // Babies and the none profession get no profession layer; nitwits get a profession layer
        // but no level layer.
        string professionName = !actor.IsBaby && profession != "none" ? Kind + "_profession_" + profession : null;
        string[] levels = new[] { "stone", "iron", "gold", "emerald", "diamond" };
        // Level is clamped to 1..5 before indexing, so level 0 shows stone and level 7 shows
        // diamond.
        string levelName = professionName != null && profession != "nitwit" ? Kind + "_profession_level_" +
            levels[Mathf.Clamp(actor.VillagerLevel, 1, 5) - 1] : null;
        // Null layer names become empty segments, e.g. an adult villager with no profession gives
        // "villager/villager_type_plains//".
        string appearance = prefix + "/" + typeName + "/" + professionName + "/" + levelName;
        // Materials are reassigned only when this combined key changes.
        if (appearance == villagerAppearance) return;
        villagerAppearance = appearance;
        if (!hatsLoaded)
        {
            hatsLoaded = true;
            TextAsset catalog = Resources.Load<TextAsset>("MinecraftEntities/villager-appearance");
            if (catalog != null) foreach (VillagerHat entry in JsonUtility.FromJson<VillagerHats>(catalog.text).hats)
                villagerHats[entry.texture] = entry.hat;
            // A 1x1 transparent texture stands in for any absent layer, so every shader slot gets
            // a texture.
            clearVillagerTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "Empty villager layer" };
            clearVillagerTexture.SetPixel(0, 0, Color.clear);
            clearVillagerTexture.Apply();
        }
        string typeHat, profHat;
        // Hat lookups use the non-baby names; entries missing from the catalog count as none.
        string hat = villagerHats.TryGetValue(Kind + "_type_" + type, out typeHat) ? typeHat : "none";
        string prof = villagerHats.TryGetValue(Kind + "_profession_" + profession, out profHat) ? profHat : "none";
        // The head drops the type layer only when the profession hat is full, or partial while the
        // type hat is full; in every other case noTypeHead is true.
        bool noTypeHead = prof == "none" || (prof == "partial" && hat != "full");
        foreach (Bone bone in bones)
        {
            MeshRenderer renderer = bone.transform.GetComponent<MeshRenderer>();
            if (renderer == null) continue;
            bool isHead = false;
            // Walks up the parent chain to the mob's root to find whether this bone sits under the
            // head bone.
            for (Transform item = bone.transform; item != null && item != transform; item = item.parent)
                if (item.name == "head") { isHead = true; break; }
            // Head bones that drop the type layer get a separate material key; all other bones
            // share the /full material.
            string key = appearance + (isHead && !noTypeHead ? "/no_type_head" : "/full");
            Material material;
            // Materials are cached per key and shared by every bone with that key.
            if (!villagerMaterials.TryGetValue(key, out material))
            {
                material = new Material(Resources.Load<Shader>("MinecraftVillager"))
                {
                    name = "26.3 " + key,
                    mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/" + prefix)
                };
                material.SetTexture("_TypeTex", VillagerTexture(typeName));
                material.SetTexture("_ProfessionTex", VillagerTexture(professionName));
                material.SetTexture("_LevelTex", VillagerTexture(levelName));
                material.SetFloat("_UseType", isHead && !noTypeHead ? 0 : 1);
                villagerMaterials[key] = material;
            }
            renderer.sharedMaterial = material;
        }
    }

    private static Texture2D VillagerTexture(string name)
    {
        // Null names and textures missing from Resources both fall back to the transparent
        // texture.
        return name == null ? clearVillagerTexture :
            Resources.Load<Texture2D>("MinecraftEntities/Textures/" + name) ?? clearVillagerTexture;
    }

    private static Vector3 SourceVector(float[] p)
    {
        // Null gives zero; otherwise the array must hold at least three values.
        return p == null ? Vector3.zero : new Vector3(p[0], p[1], p[2]);
    }

    private static Vector3 SourceToUnity(Vector3 p)
    {
        // Converts pixels to units and flips y and z, e.g. (16, 8, 4) becomes (1, -0.5, -0.25).
        return new Vector3(p.x, -p.y, -p.z) / 16f;
    }

    private static Quaternion SourceRotation(Vector3 r)
    {
        // x is applied first, then y, then z, with y and z negated for the flipped axes; angles
        // arrive in radians.
        return Quaternion.AngleAxis(-r.z * Mathf.Rad2Deg, Vector3.forward) *
            Quaternion.AngleAxis(-r.y * Mathf.Rad2Deg, Vector3.up) *
            Quaternion.AngleAxis(r.x * Mathf.Rad2Deg, Vector3.right);
    }

    public void BeginSourcePose(string modelId)
    {
        // The dictionary is created lazily; clearing sourcePoseModel forces the rebuild below.
        if (sourceBones == null)
        { sourceBones = new Dictionary<string, SourceBone>(); sourcePoseModel = null; }
        // Bones are rebound only when the model changes; if the model is missing, sourcePoseModel
        // stays null and the dictionary stays empty, so every setter does nothing and the next
        // call tries again.
        if (sourcePoseModel != modelId)
        {
            sourcePoseModel = null; sourceBones.Clear();
            MinecraftEntityModels.Model model = MinecraftEntityModels.Get(modelId);
            if (model == null) return;
            // Only model parts that have a bone of the same name are kept, bound to the first such
            // bone.
            foreach (MinecraftEntityModels.Part source in model.parts)
                foreach (Bone bone in bones) if (bone.name == source.name)
                {
                    sourceBones[source.name] = new SourceBone
                    {
                        transform = bone.transform,
                        origin = SourceVector(source.offset),
                        angles = SourceVector(source.rotation),
                        baseScale = source.scale
                    };
                    break;
                }
            sourcePoseModel = modelId;
        }
        // Each call resets the working values to the model's rest pose, so setters and animations
        // start from rest every frame.
        foreach (SourceBone bone in sourceBones.Values)
        {
            bone.position = bone.origin;
            bone.rotation = bone.angles;
            bone.scale = Vector3.one * bone.baseScale;
        }
    }

    public void SourcePoseRotation(string bone, Vector3 radians)
    {
        SourceBone target;
        // Replaces the whole rotation; unknown bone names are ignored, as in the other setters.
        if (sourceBones.TryGetValue(bone, out target)) target.rotation = radians;
    }

    public void SourcePoseOffset(string bone, Vector3 pixels)
    {
        SourceBone target;
        // Offsets add to the current position in source pixels, so several offsets in one frame
        // accumulate.
        if (sourceBones.TryGetValue(bone, out target)) target.position += pixels;
    }

    public void SourcePoseAngle(string bone, int axis, float radians)
    {
        SourceBone target;
        // axis indexes the Vector3, so it must be 0, 1 or 2.
        if (sourceBones.TryGetValue(bone, out target)) target.rotation[axis] = radians;
    }

    public void ApplySourceAnimation(string id, float seconds, float weight = 1f)
    {
        // The animation catalog is loaded once; unknown ids make the call a no-op.
        if (!sourceAnimationsLoaded)
        {
            sourceAnimationsLoaded = true;
            TextAsset catalog = Resources.Load<TextAsset>("MinecraftEntities/source-animations");
            if (catalog != null) foreach (GenericSourceAnimation item in
                JsonUtility.FromJson<GenericSourceAnimationCatalog>(catalog.text).animations)
                    sourceAnimations[item.id] = item;
        }
        GenericSourceAnimation animation;
        if (!sourceAnimations.TryGetValue(id, out animation)) return;
        // Negative time is clamped to zero, and looping animations wrap at their length.
        seconds = Mathf.Max(0f, seconds);
        if (animation.loop && animation.length > 0f) seconds %= animation.length;
        foreach (GenericSourceChannel channel in animation.channels)
        {
            SourceBone target;
            if (!sourceBones.TryGetValue(channel.bone, out target) || channel.frames.Length == 0)
                continue;
            GenericSourceFrame[] keyframes = channel.frames;
            // Finds the first keyframe at or after the time: with keyframes at 0, 1 and 2 s and
            // 1.5 s, next is 2, current 1 and alpha 0.5.
            int next = 0;
            while (next < keyframes.Length && seconds > keyframes[next].time) next++;
            int current = Mathf.Max(0, next - 1);
            // Past the last keyframe current and next coincide, alpha is 0 and the last value
            // holds; before the first, alpha is 0 and the first value is used.
            next = Mathf.Min(keyframes.Length - 1, current + 1);
            float alpha = next == current ? 0f : Mathf.Clamp01((seconds -
                keyframes[current].time) / (keyframes[next].time - keyframes[current].time));
            Vector3 a = SourceVector(keyframes[current].value), b = SourceVector(keyframes[next].value);
            Vector3 value;
            // The destination keyframe's flag selects Catmull-Rom, with the outer neighbours
            // clamped to the ends of the array.
            if (keyframes[next].catmull)
            {
                Vector3 before = SourceVector(keyframes[Mathf.Max(0, current - 1)].value);
                Vector3 after = SourceVector(keyframes[Mathf.Min(keyframes.Length - 1, next + 1)].value);
                float alpha2 = alpha * alpha, alpha3 = alpha2 * alpha;
                value = 0.5f * (2f * a + (-before + b) * alpha +
                    (2f * before - 5f * a + 4f * b - after) * alpha2 +
                    (-before + 3f * a - 3f * b + after) * alpha3);
            }
            else value = Vector3.LerpUnclamped(a, b, alpha);
            // Channels add to the rest pose scaled by weight: rotations arrive in degrees, and
            // position has y negated.
            value *= weight;
            if (channel.target == "rotation")
                target.rotation += value * Mathf.Deg2Rad;
            else if (channel.target == "position")
                target.position += new Vector3(value.x, -value.y, value.z);
            else if (channel.target == "scale")
                target.scale += value - Vector3.one * weight;
        }
    }

    public void CommitSourcePose()
    {
        // Must follow BeginSourcePose, which creates the dictionary this loop reads.
        foreach (SourceBone bone in sourceBones.Values)
        {
            bone.transform.localPosition = SourceToUnity(bone.position);
            bone.transform.localRotation = SourceRotation(bone.rotation);
            bone.transform.localScale = bone.scale;
        }
    }

    public void AnimateSpecial(MinecraftEntityWorld.Actor a, float age)
    {
        // Only wardens, endermen, iron golems and ghasts are animated here.
        if (Kind != "warden" && Kind != "enderman" && Kind != "iron_golem" &&
            Kind != "ghast")
            return;
        EnsureSpecialPose();
        float partial = Mathf.Clamp01(age - (a.age - 1));
        float walk = a.walk - a.walkSpeed * (1f - partial);
        float speed = Mathf.Min(Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, partial), 1f);
        float yaw = -Mathf.LerpAngle(a.headYawOld, a.headYaw, partial) * Mathf.Deg2Rad;
        // Bones and the root are reset every frame, so the per-kind animators work from rest
        // instead of last frame's pose.
        foreach (SpecialBone bone in specialBones)
        {
            bone.position = bone.basePosition;
            bone.rotation = bone.baseRotation;
            bone.scale = Vector3.one;
        }
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
        if (Kind == "warden")
            AnimateSourceWarden(a, age, walk, speed, yaw, partial);
        else if (Kind == "enderman")
            AnimateSourceEnderman(a, age, walk, speed, yaw);
        else if (Kind == "iron_golem")
            AnimateSourceGolem(a, walk, speed, yaw, partial);
        else
        {
            // Nine tentacles each swing about x by 0.4 ± 0.2 radians, phase-shifted by their
            // index.
            for (int tentacle = 0; tentacle < 9; tentacle++)
                SetSpecialRotation("tentacle" + tentacle,
                    new Vector3(0.2f * SchoolMinecraft.MinecraftPhysics.Sin(age * 0.3f + tentacle) + 0.4f, 0, 0));
            string texture = a.GhastCharging ? "ghast_shooting" : "ghast";
            // Materials are swapped only when the charging state flips between the two textures.
            if (baseTexture != texture)
            {
                baseTexture = texture;
                foreach (SpecialBone bone in specialBones)
                    if (bone.renderer != null)
                        bone.renderer.sharedMaterial =
                            MinecraftEntityModels.Material(texture);
            }
        }
        // The accumulated pose is written to the transforms in one pass before the layers are
        // updated.
        foreach (SpecialBone bone in specialBones)
        { bone.transform.localPosition = bone.position; bone.transform.localRotation = JavaSpecialRotation(bone.rotation); bone.transform.localScale = bone.scale; }
        UpdateSpecialLayers(a, age, partial);
    }

    private void EnsureSpecialPose()
    {
        // Runs once per component; later calls return immediately.
        if (specialReady) return; specialReady = true;
        specialProperties = new MaterialPropertyBlock();
        // Seeding with the instance id gives each entity its own repeatable noise sequence.
        renderNoise = new System.Random(GetInstanceID());
        MinecraftEntityModels.Model model = MinecraftEntityModels.Get(Kind);
        foreach (Bone bone in bones)
        {
            Vector3 rotation = Vector3.zero;
            if (model != null) foreach (MinecraftEntityModels.Part part in model.parts)
                if (part.name == bone.name)
                { rotation = new Vector3(part.rotation[0], part.rotation[1], part.rotation[2]); break; }
            SpecialBone data = new SpecialBone { name = bone.name, transform = bone.transform,
                basePosition = bone.position, baseRotation = rotation,
                renderer = bone.transform.GetComponent<MeshRenderer>() };
            specialBones.Add(data); specialBoneNames[bone.name] = data;
        }
        if (Kind == "warden")
        {
            // Warden overlays are set up for the listed bones; only endermen also get one, on the
            // head.
            AddSpecialEmissive("warden_bioluminescent_layer", "bio", "head", "left_arm", "right_arm", "left_leg", "right_leg");
            AddSpecialEmissive("warden_pulsating_spots_1", "spots1", "body", "head", "left_arm", "right_arm", "left_leg", "right_leg");
            AddSpecialEmissive("warden_pulsating_spots_2", "spots2", "body", "head", "left_arm", "right_arm", "left_leg", "right_leg");
            AddSpecialEmissive("warden", "tendrils", "left_tendril", "right_tendril");
            AddSpecialEmissive("warden_heart", "heart", "body");
        }
        else if (Kind == "enderman") AddSpecialEmissive("enderman_eyes", "eyes", "head");
    }

    private static Quaternion JavaSpecialRotation(Vector3 rotation)
    {
        // The same axis order and signs as SourceRotation: x first, then negated y, then negated
        // z.
        return Quaternion.AngleAxis(-rotation.z * Mathf.Rad2Deg, Vector3.forward) *
            Quaternion.AngleAxis(-rotation.y * Mathf.Rad2Deg, Vector3.up) *
            Quaternion.AngleAxis(rotation.x * Mathf.Rad2Deg, Vector3.right);
    }

    private void SetSpecialRotation(string name, Vector3 rotation)
    { SpecialBone bone; if (specialBoneNames.TryGetValue(name, out bone)) bone.rotation = rotation; }

    private void AddSpecialRotation(string name, Vector3 rotation)
    { SpecialBone bone; if (specialBoneNames.TryGetValue(name, out bone)) bone.rotation += rotation; }

    /// <summary>
    /// remaining 10 ramps up as alpha; below that the value fades, e.g. 5 with alpha 0.3 gives 5.7
    /// / 10 = 0.57; zero or less gives 0, and counts above 10 clamp to 1.
    /// </summary>
    private static float InterpolatedPulse(int remaining, float alpha)
    { return Mathf.Clamp01((remaining == 10 ? 10f * alpha :
        remaining > 0 ? remaining + 1 - alpha : 0f) / 10f); }
}
