/*
 * Drives per-frame poses for several special mob models by writing rotations, positions and scales
 * onto named bones. The warden, enderman and iron golem paths compute their angles from walk
 * phase, age and actor tick counters, and the warden also layers keyframed clips loaded from a
 * JSON resource. Extra meshes, such as a carried block, a golem's flower or a utility mob's held
 * item, are built as child objects and rebuilt only when their identifying key changes. Emissive
 * overlay children are registered once by AddSpecialEmissive, and UpdateSpecialLayers then
 * refreshes their intensity every frame. Meshes copied for held blocks belong to this component
 * and are destroyed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using SchoolMinecraft;

public sealed partial class MinecraftEntityPose : MonoBehaviour {
    /// <summary>
    /// Poses the warden from walk phase and age; alpha is the partial-tick fraction. Walk strength
    /// is capped: amount 0.1 gives animationStrength min(0.5, 0.3) = 0.3 and bodyStrength 0.3,
    /// while amount 1 gives 0.5 and 0.35.
    /// </summary>
    void AnimateSourceWarden(MinecraftEntityWorld.Actor a, float age, float walk, float amount, float yaw, float alpha) {
        float animationStrength = Mathf.Min(0.5f, 3f * amount), bodyStrength = Mathf.Min(0.35f, animationStrength);
        float swing = walk * 0.8662f, sin = MinecraftPhysics.Sin(swing), cos = MinecraftPhysics.Cos(swing);
        float sniff = age * 0.1f;
        // Head pitch is lerped in degrees and then converted to radians. On top of it sit a walk
        // bob a quarter period ahead of the body (swing + PI/2) and a slow sniff sway at age *
        // 0.1.
        SetSpecialRotation("head", new Vector3(Mathf.LerpAngle(a.specialHeadPitchOld, a.specialHeadPitch, alpha) * Mathf.Deg2Rad + 1.2f * MinecraftPhysics.Cos(swing + Mathf.PI / 2f) * bodyStrength + 0.06f * MinecraftPhysics.Sin(sniff), yaw, 0.3f * sin * animationStrength + 0.06f * MinecraftPhysics.Cos(sniff)));
        SetSpecialRotation("body", new Vector3(cos * bodyStrength + 0.025f * MinecraftPhysics.Cos(sniff), 0f, 0.1f * sin * animationStrength + 0.025f * MinecraftPhysics.Sin(sniff)));
        SetSpecialRotation("left_leg", new Vector3(cos * animationStrength, 0f, 0f));
        // The right leg is shifted by PI, so it swings opposite the left.
        SetSpecialRotation("right_leg", new Vector3(MinecraftPhysics.Cos(swing + Mathf.PI) * animationStrength, 0f, 0f));
        // The arms use cos and sin of the same phase, so they are a quarter period apart rather
        // than mirrored.
        SetSpecialRotation("left_arm", new Vector3(-0.8f * cos * animationStrength, 0f, 0f));
        SetSpecialRotation("right_arm", new Vector3(-0.8f * sin * animationStrength, 0f, 0f));
        // The tendril pulse scales a cosine of amplitude PI * 0.1 (about 0.314 rad) running at
        // 2.25 rad per age unit; the two tendrils get opposite signs.
        float t = InterpolatedPulse(a.WardenTendrilTicks, alpha) * (float)(Math.Cos(age * 2.25d) * Math.PI * 0.1f);
        SetSpecialRotation("left_tendril", new Vector3(t, 0f, 0f));
        SetSpecialRotation("right_tendril", new Vector3(-t, 0f, 0f));
        // Attack time advances as WardenAttackTicks counts down, at 20 ticks per second. Ticks 10
        // with alpha 0 gives max(0, -1) = 0 s, and ticks 1 with alpha 0.5 gives 8.5 / 20 = 0.425
        // s.
        if (a.WardenAttackTicks > 0) ApplyWardenAnimation("WARDEN_ATTACK", Mathf.Max(0f, 10 - a.WardenAttackTicks - 1 + alpha) / 20f);
        // An unrecognised WardenPose maps to null, so no pose clip is applied.
        string pose = a.WardenPose == "emerging" ? "WARDEN_EMERGE"
            : a.WardenPose == "digging" ? "WARDEN_DIG"
            : a.WardenPose == "roaring" ? "WARDEN_ROAR"
            : a.WardenPose == "sniffing" ? "WARDEN_SNIFF"
            : a.WardenPose == "sonic_boom" ? "WARDEN_SONIC_BOOM" : null;
        // Pose ticks count up, so ticks 21 with alpha 0 samples the clip at 20 / 20 = 1.0 s.
        // Because bone values are added, this clip stacks on top of any attack clip.
        if (pose != null) ApplyWardenAnimation(pose, Mathf.Max(0f, a.WardenPoseTicks - 1 + alpha) / 20f);
    }

    /// <summary>
    /// Samples one named clip at the given time and adds it onto the bone fields. The flag is set
    /// before the load, so a missing resource is not retried, and clips with the same id overwrite
    /// earlier ones in the dictionary. An unknown id does nothing.
    /// </summary>
    void ApplyWardenAnimation(string id, float seconds) {
        if (!wardenAnimationsLoaded) {
            wardenAnimationsLoaded = true;
            var json = Resources.Load<TextAsset>("MinecraftEntities/warden-animations26_3");
            if (json != null) foreach (var animation in JsonUtility.FromJson<SourceAnimations>(json.text).animations) wardenAnimations[animation.id] = animation;
        }
        SourceAnimation value;
        if (!wardenAnimations.TryGetValue(id, out value)) return;
        // Looping clips wrap the time into [0, length); non-looping clips hold their last frame
        // once past the end.
        if (value.looping) seconds %= value.length;
        foreach (var channel in value.channels) {
            SpecialBone bone;
            // Channels for bones this model lacks, and channels with no frames, are skipped.
            if (!specialBoneNames.TryGetValue(channel.bone, out bone) || channel.frames.Length == 0) continue;
            // Finds the last frame whose successor's time is not strictly below the sampled time,
            // assuming frames are sorted by time. For frames at 0, 0.5 and 1.0 with seconds 0.7,
            // right becomes 1 and next 2, giving delta (0.7 - 0.5) / 0.5 = 0.4. Past the end,
            // right and next are both the last frame, delta is 0, and the last value holds.
            int right = 0;
            while (right + 1 < channel.frames.Length && seconds > channel.frames[right + 1].time) right += 1;
            int next = Mathf.Min(right + 1, channel.frames.Length - 1);
            float delta = next == right ? 0f : Mathf.Clamp01((seconds - channel.frames[right].time)
                / (channel.frames[next].time - channel.frames[right].time));
            Vector3 sampled;
            // The interpolation mode stored on the target frame picks the curve. Catmull-Rom
            // clamps its outer neighbours at the array ends; it returns p1 at delta 0 and exactly
            // p2 at delta 1.
            if (channel.frames[next].interpolation == "CATMULLROM") {
                var p0 = FrameValue(channel.frames[Mathf.Max(0, right - 1)]);
                var p1 = FrameValue(channel.frames[right]);
                var p2 = FrameValue(channel.frames[next]);
                var p3 = FrameValue(channel.frames[Mathf.Min(channel.frames.Length - 1, next + 1)]);
                sampled = 0.5f * (2f * p1 + (-p0 + p2) * delta
                    + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (delta * delta)
                    + (-p0 + 3f * p1 - 3f * p2 + p3) * (delta * delta * delta));
            } else sampled = Vector3.LerpUnclamped(FrameValue(channel.frames[right]), FrameValue(channel.frames[next]), delta);
            // Results are added rather than assigned. Rotations are converted from degrees,
            // positions are divided by 16 with z negated, and scales are stored as an offset from
            // one, so a keyframe scale of (1,1,1) adds nothing.
            if (channel.target == "ROTATION") bone.rotation += sampled * Mathf.Deg2Rad;
            else if (channel.target == "POSITION") bone.position += new Vector3(sampled.x, sampled.y, -sampled.z) / 16f;
            else if (channel.target == "SCALE") bone.scale += sampled - Vector3.one;
        }
    }

    /// <summary>
    /// Reads the first three entries of frame.value, so every frame needs at least three values.
    /// </summary>
    static Vector3 FrameValue(SourceFrame frame) { return new Vector3(frame.value[0], frame.value[1], frame.value[2]); }

    void AnimateSourceEnderman(MinecraftEntityWorld.Actor a, float age, float walk, float amount, float yaw) {
        // Java EndermanModel: walking arm/leg swing uses the exact 0.6662 rate.
        float swing = walk * 0.6662f;
        // Idle breathing has amplitude 0.05 and is added to one arm and subtracted from the other.
        // The arm roll oscillates between 0 and 0.1 rad.
        float idleBreathing = MinecraftPhysics.Sin(age * 0.067f) * 0.05f, arms = MinecraftPhysics.Cos(age * 0.09f) * .05f + .05f;
        // Each leg uses 1.4 times the arm amplitude and is opposite in phase to the arm on the
        // same side.
        float right = MinecraftPhysics.Cos(swing + Mathf.PI) * amount + idleBreathing,
            left = MinecraftPhysics.Cos(swing) * amount - idleBreathing,
            legRight = MinecraftPhysics.Cos(swing) * 1.4f * amount,
            legLeft = MinecraftPhysics.Cos(swing + Mathf.PI) * 1.4f * amount;
        // While seated, the walk values are replaced: both arms are pushed back by 0.2 PI and both
        // legs are fixed at -0.45 PI.
        if (seated) { right -= Mathf.PI * 0.2f; left -= Mathf.PI * 0.2f; legRight = legLeft = -Mathf.PI * 0.45f; }
        // Partial tick is derived from the render age. With a.age 100 and age 99.3, alpha is 99.3
        // - 99 = 0.3, clamped to 0..1.
        float alpha = Mathf.Clamp01((age - (a.age - 1))), headYaw = yaw;
        SetSpecialRotation("head", new Vector3(Mathf.LerpAngle(a.specialHeadPitchOld, a.specialHeadPitch, alpha) * Mathf.Deg2Rad, headYaw, 0f));
        // Swing values are halved and then limited to ±0.4 rad, so a raw value of 1 becomes 0.4.
        SetSpecialRotation("right_arm", new Vector3(Mathf.Clamp(right * 0.5f, -0.4f, 0.4f), 0f, arms));
        SetSpecialRotation("left_arm", new Vector3(Mathf.Clamp(left * 0.5f, -0.4f, 0.4f), 0f, -arms));
        SetSpecialRotation("right_leg", new Vector3(Mathf.Clamp(legRight * 0.5f, -0.4f, 0.4f), seated ? Mathf.PI / 10f : .005f, seated ? Mathf.PI / 40f : .005f));
        SetSpecialRotation("left_leg", new Vector3(Mathf.Clamp(legLeft * 0.5f, -0.4f, .4f), seated ? -Mathf.PI / 10f : -.005f, seated ? -Mathf.PI / 40f : -.005f));
        // A carried block overrides the swing that was just set, holding both arms at a fixed
        // forward angle.
        if (a.EndermanCarriedBlock != null) {
            SetSpecialRotation("right_arm", new Vector3(-0.5f, 0f, 0.05f));
            SetSpecialRotation("left_arm", new Vector3(-0.5f, 0f, -0.05f));
        }
        // In the creepy state, head and hat are shifted by equal and opposite amounts. The whole
        // model jitters with Gaussian noise whose standard deviation is 0.02 times the ratio of
        // actual to defined width; a bounds width of 1.2 over a defined width of 0.6 gives 0.04.
        if (a.EndermanCreepy) {
            SpecialBone head;
            if (specialBoneNames.TryGetValue("head", out head)) head.position += Vector3.up * (5f / 16f);
            SpecialBone hat;
            if (specialBoneNames.TryGetValue("hat", out hat)) hat.position -= Vector3.up * (5f / 16f);
            float scale = a.health.BodyBounds.size.x / a.definition.width;
            transform.localPosition = new Vector3(NextRenderGaussian() * .02f * scale, 0, NextRenderGaussian() * .02f * scale);
        }
        // The carried block is rebuilt only when its id string changes, so a change to
        // EndermanCarriedState alone keeps the old visual. The old object and its owned mesh are
        // destroyed before anything new is built.
        if (carriedVisualId != a.EndermanCarriedBlock) {
            carriedVisualId = a.EndermanCarriedBlock;
            if (carriedVisual != null) Destroy(carriedVisual.gameObject);
            if (carriedMesh != null) Destroy(carriedMesh);
            carriedVisual = null;
            carriedMesh = null;
            if (carriedVisualId != null) {
                // Matrices apply right to left to each vertex: rotate 90° about Y, scale by (-0.5,
                // -0.5, 0.5), translate, rotate 45° about Y and 20° about X, translate again, then
                // flip Y and Z.
                var offset = Matrix4x4.Scale(new Vector3(1, -1, -1)) * Matrix4x4.Translate(new Vector3(0, 0.6875f, -0.75f))
                    * Matrix4x4.Rotate(Quaternion.AngleAxis(20f, Vector3.right)) * Matrix4x4.Rotate(Quaternion.AngleAxis(45f, Vector3.up))
                    * Matrix4x4.Translate(new Vector3(0.25f, 0.1875f, 0.25f))
                    * Matrix4x4.Scale(new Vector3(-0.5f, -0.5f, 0.5f)) * Matrix4x4.Rotate(Quaternion.AngleAxis(90f, Vector3.up));
                // The block is parented to the model's first child. If it cannot be built, both
                // carriedVisual and carriedMesh stay null until the id changes again.
                carriedVisual = CreateSpecialBlock(carriedVisualId, a.EndermanCarriedState, transform.GetChild(0), offset, out carriedMesh);
            }
        }
    }

    /// <summary>
    /// Returns a standard-normal sample drawn from renderNoise. u1 is floored at 1e-12 so the
    /// logarithm never receives zero.
    /// </summary>
    float NextRenderGaussian() {
        // Cosmetic-only Box-Muller sample.
        double u1 = Math.Max(1e-12, renderNoise.NextDouble()), u2 = renderNoise.NextDouble();
        return (float)(Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2));
    }

    /// <summary>
    /// Maps a non-negative value to a triangle wave in -1..1. With period 13, a value of 0 gives 1,
    /// 3.25 gives 0, 6.5 gives -1, and 13 wraps back to 1.
    /// </summary>
    static float SpecialTriangleWave(float value, float period) {
        return (Mathf.Abs(value % period - period * .5f) - period * .25f) / (period * .25f);
    }

    /// <summary>
    /// Arm poses are chosen by priority: the attack swing first, then holding a flower, then
    /// walking.
    /// </summary>
    void AnimateSourceGolem(MinecraftEntityWorld.Actor a, float walk, float amount, float yaw, float alpha) {
        float right, left;
        // Attack ticks 10 with alpha 0 gives a wave of 1, so both arms sit at -0.5 rad. Ticks 5
        // gives a wave of -1, so they sit at -3.5 rad.
        if (a.GolemAttackTicks > 0) right = left = -2f + 1.5f * SpecialTriangleWave(a.GolemAttackTicks - alpha, 10f);
        else if (a.GolemFlowerTicks > 0) {
            // Holding the flower keeps the right arm near -0.8 rad with a ±0.025 wobble over 70
            // ticks, and the left arm at rest.
            right = -0.8f + 0.025f * SpecialTriangleWave(a.GolemFlowerTicks, 70f); left = 0f;
        } else {
            // While walking, the arms swing in opposite directions around -0.2 rad, scaled by
            // amount, on a 13-unit period shared with the legs.
            right = (-0.2f + 1.5f * SpecialTriangleWave(walk, 13f)) * amount;
            left = (-0.2f - 1.5f * SpecialTriangleWave(walk, 13f)) * amount;
        }
        SetSpecialRotation("right_arm", new Vector3(right, 0f, 0f));
        SetSpecialRotation("left_arm", new Vector3(left, 0f, 0f));
        SetSpecialRotation("head", new Vector3(0f, yaw, 0f));
        SetSpecialRotation("right_leg", new Vector3(-1.5f * SpecialTriangleWave(walk, 13f) * amount, 0f, 0f));
        SetSpecialRotation("left_leg", new Vector3(1.5f * SpecialTriangleWave(walk, 13f) * amount, 0f, 0f));
        // Body roll is written only when amount is at least 0.01. Its phase is offset by 6 walk
        // units from the limbs.
        if (amount >= .01f) transform.localRotation = Quaternion.AngleAxis(-6.5f * SpecialTriangleWave(walk + 6f, 13f), Vector3.forward);
        // Source crackiness thresholds: below 25%, below 50%, below 75%.
        int stage = a.health.Health / a.health.MaxHealth < .25f ? 3 :
            a.health.Health / a.health.MaxHealth < .50f ? 2 :
            a.health.Health / a.health.MaxHealth < .75f ? 1 : 0;
        // Materials are swapped only when the crack stage changes. Stage 0 passes a null suffix,
        // and every bone that has a renderer receives the new material.
        if (stage != golemCrackStage) {
            golemCrackStage = stage;
            string suffix = stage == 3 ? "iron_golem_crackiness_high" : stage == 2 ? "iron_golem_crackiness_medium" : stage == 1 ? "iron_golem_crackiness_low" : null;
            foreach (var part in specialBones) if (part.renderer != null) part.renderer.sharedMaterial = MinecraftEntityModels.Material("iron_golem", suffix);
        }
        SpecialBone arm;
        // The flower is built once, on first need, and is afterwards only shown or hidden. If the
        // build returns null, it is attempted again on the next frame.
        if (a.GolemFlowerTicks > 0 && flowerVisual == null && specialBoneNames.TryGetValue("right_arm", out arm)) {
            var offset = Matrix4x4.Scale(new Vector3(1, -1, -1)) * Matrix4x4.Translate(new Vector3(-1.1875f, 1.0625f, -0.9375f))
                * Matrix4x4.Translate(Vector3.one * 0.5f) * Matrix4x4.Scale(Vector3.one * 0.5f)
                * Matrix4x4.Rotate(Quaternion.AngleAxis(-90f, Vector3.right)) * Matrix4x4.Translate(-Vector3.one * 0.5f);
            flowerVisual = CreateSpecialBlock("minecraft:poppy", null, arm.transform, offset, out flowerMesh);
        }
        if (flowerVisual != null) flowerVisual.gameObject.SetActive(a.GolemFlowerTicks > 0);
    }

    /// <summary>
    /// Bakes the matrix into a copy of the block mesh, so the shared geometry is never altered. The
    /// caller owns ownedMesh and must destroy it. When the geometry is missing or empty, the method
    /// returns null with ownedMesh null.
    /// </summary>
    static Transform CreateSpecialBlock(string id, Dictionary<string, string> state, Transform parent, Matrix4x4 matrix, out Mesh ownedMesh) {
        ownedMesh = null;
        var geometry = MinecraftBlockModels.Build(id, state, 0);
        if (geometry == null || geometry.IsEmpty) return null;
        ownedMesh = Object.Instantiate(geometry.mesh);
        ownedMesh.name = "Source held block " + id;
        var vertices = ownedMesh.vertices;
        for (int i = 0; i < vertices.Length; i++) vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
        ownedMesh.vertices = vertices;
        // Normals are rebuilt from the transformed triangles rather than transformed, which also
        // covers the mirroring scales in the callers' matrices.
        ownedMesh.RecalculateNormals();
        ownedMesh.RecalculateBounds();
        var visual = new GameObject("Held " + id);
        visual.transform.SetParent(parent, false);
        visual.AddComponent<MeshFilter>().sharedMesh = ownedMesh;
        visual.AddComponent<MeshRenderer>().sharedMaterials = geometry.materials;
        return visual.transform;
    }

    /// <summary>
    /// Adds an emissive copy of each named bone's mesh as a child object using a material cached
    /// per texture and layer pair. If the shader is missing, nothing is added. Bones that are
    /// unknown or have no mesh are skipped, and each successful call appends to emissiveParts for
    /// UpdateSpecialLayers.
    /// </summary>
    void AddSpecialEmissive(string texture, string layer, params string[] names) {
        string key = texture + "/" + layer;
        Material material;
        if (!specialMaterials.TryGetValue(key, out material)) {
            var shader = Resources.Load<Shader>("MinecraftEntityEmissive");
            if (shader == null) return;
            material = new Material(shader) { name = "Minecraft emissive " + texture,
                mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/" + texture) };
            // The eyes layer uses One/One blending, which is additive.
            if (layer == "eyes") { material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One); material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One); }
            specialMaterials[key] = material;
        }
        foreach (var name in names) {
            SpecialBone bone;
            if (!specialBoneNames.TryGetValue(name, out bone)) continue;
            var source = bone.transform.GetComponent<MeshFilter>();
            if (source == null || source.sharedMesh == null) continue;
            var child = new GameObject(layer);
            child.transform.SetParent(bone.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Overlays neither cast nor receive shadows, so duplicating the mesh does not double
            // the shadows.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            emissiveParts.Add(new EmissivePart { renderer = renderer, layer = layer });
        }
    }

    /// <summary>
    /// Sets each overlay's alpha every frame. spots1 and spots2 are cosines half a period apart,
    /// clamped at zero, so each is lit for half the cycle at most 0.25. heart and tendrils follow
    /// the warden pulses, and any other layer is fully on.
    /// </summary>
    void UpdateSpecialLayers(MinecraftEntityWorld.Actor a, float age, float alpha) {
        foreach (var part in emissiveParts) {
            float intensity = part.layer == "spots1" ? Mathf.Max(0f, MinecraftPhysics.Cos(age * .045f) * .25f)
                : part.layer == "spots2" ? Mathf.Max(0f, MinecraftPhysics.Cos(age * .045f + Mathf.PI) * .25f)
                : part.layer == "heart" ? InterpolatedPulse(a.WardenHeartTicks, alpha)
                : part.layer == "tendrils" ? InterpolatedPulse(a.WardenTendrilTicks, alpha) : 1f;
            // For a warden, an invisibility amplifier of zero or more forces every overlay off.
            if (Kind == "warden" && a.health.Amplifier("invisibility") >= 0) intensity = 0f;
            part.renderer.enabled = intensity > 0f;
            // One property block is shared across parts, so it is cleared before each use to avoid
            // carrying values between renderers.
            specialProperties.Clear();
            specialProperties.SetColor("_Color", new Color(1, 1, 1, intensity));
            part.renderer.SetPropertyBlock(specialProperties);
        }
    }

    /// <summary>
    /// Only the owned meshes need explicit cleanup; the visual objects are children of this
    /// hierarchy.
    /// </summary>
    void OnDestroy() {
        if (carriedMesh != null) Destroy(carriedMesh);
        if (flowerMesh != null) Destroy(flowerMesh);
    }

    /// <summary>
    /// Translucent materials are cached per texture key in a static dictionary, so all instances
    /// share them.
    /// </summary>
    static Material UtilityMaterial(string key) {
        Material material;
        if (!UtilityTranslucent.TryGetValue(key, out material)) {
            material = new Material(Resources.Load<Shader>("MinecraftEntityTranslucent")) {
                mainTexture = Resources.Load<Texture2D>("MinecraftEntities/Textures/" + key)
            };
            UtilityTranslucent[key] = material;
        }
        return material;
    }

    /// <summary>
    /// Handles utility mobs: the sulfur cube with a squash-and-pulse scale, and otherwise the
    /// copper golem with keyframed clips. The type is the definition id with its first ten
    /// characters dropped.
    /// </summary>
    public void AnimateUtilityMob(MinecraftEntityWorld.Actor a, float age) {
        if (!MinecraftEntityWorld.IsUtilityMob(a.definition.id)) return;
        float partialTick = Mathf.Clamp01(age - (a.age - 1));
        string type = a.definition.id.Substring(10);
        string suffix = a.IsBaby ? "_baby" : "";
        // One-time setup decides materials and overlays from the type and baby flag seen on the
        // first call.
        if (!utilityReady) {
            utilityReady = true;
            if (type == "sulfur_cube") {
                foreach (var bone in bones) {
                    var sourceRenderer = bone.transform.GetComponent<MeshRenderer>();
                    if (sourceRenderer != null) sourceRenderer.sharedMaterial = UtilityMaterial(type + suffix);
                }
                utilityInner = CompanionOverlay(a, type + suffix + "_inner", type + suffix + "_inner");
                if (utilityInner != null) foreach (var renderer in utilityInner.renderers) renderer.sharedMaterial = UtilityMaterial(type + suffix + "_inner");
            } else utilityEyes = CompanionOverlay(a, "copper_golem_eyes", "copper_golem_eyes");
        }
        if (type == "sulfur_cube") {
            // Squish is zero while a block is held. With CubeSize 2 the divisor is 2, so a lerped
            // squish of 1 becomes 0.5, giving horizontal 1 / 1.5 ≈ 0.667 and vertical 1.5.
            float squish = a.sulfurBlock.IsEmpty ? Mathf.Lerp(a.CubeSquishOld, a.CubeSquish, partialTick) / (a.CubeSize * .5f + 1f) : 0;
            float horizontal = 1 / (squish + 1), halfHeight = 1f;
            float fuse = a.sulfurFuse - partialTick + 1f;
            // The pulse grows as the fuse nears zero and applies only for fuse values in (0, 10).
            // A fuse of 6 gives 1 + 0.4^4 * 0.3 ≈ 1.008, and a fuse of 1 gives ≈ 1.197.
            float pulse = fuse > 0f && fuse < 10f ? 1f + Mathf.Pow(1f - fuse / 10f, 4f) * .3f : 1f;
            transform.localScale = new Vector3(horizontal, 1 / horizontal, horizontal) * (.999f * halfHeight * pulse);
            transform.localPosition = Vector3.up * .000999f * 2.5f;
            // Bones are reset to their stored rest pose every frame, since the cube has no clip.
            foreach (var bone in bones) { bone.transform.localPosition = bone.position; bone.transform.localRotation = bone.rotation; }
            // The inner offset depends on the baby flag and is scaled by 2.5; the inner overlay
            // and the held block below follow this child.
            if (transform.childCount > 0) transform.GetChild(0).localPosition = Vector3.up * (1.5f - (a.IsBaby ? 1.24f : .98f) + .0625f) * 2.5f;
            SyncCompanionOverlay(utilityInner, a.sulfurBlock.IsEmpty, Color.white, a.health);
            if (utilityInner != null) utilityInner.root.localPosition = transform.GetChild(0).localPosition;
            UpdateUtilityItem(a, ref utilityHeld, ref utilityHeldKey, a.sulfurBlock, transform.GetChild(0), new Vector3(0, -.018f, 0),
                Quaternion.identity, 1f, false);
            return;
        }
        // copperWeather values 1 to 3 select a weathering suffix; any other value uses the base
        // texture.
        string texture = a.copperWeather == 1 ? "_exposed" : a.copperWeather == 2 ? "_weathered" : a.copperWeather == 3 ? "_oxidized" : "";
        // Materials on the bones and eyes are swapped only when the suffix changes.
        if (utilityTexture != texture) {
            utilityTexture = texture;
            foreach (var bone in bones) {
                var sourceRenderer = bone.transform.GetComponent<MeshRenderer>();
                if (sourceRenderer != null) sourceRenderer.sharedMaterial = MinecraftEntityModels.Material("copper_golem" + texture, null);
            }
            if (utilityEyes != null) foreach (var renderer in utilityEyes.renderers) renderer.sharedMaterial = MinecraftEntityModels.Material("copper_golem_eyes" + texture, null);
        }
        // Head yaw, the walk clip, the arm limits and the idle or chest clip are all applied
        // before CommitSourcePose. The held items are attached afterwards, to the resulting bone
        // transforms.
        BeginSourcePose("copper_golem");
        SourcePoseAngle("head", 1, -Mathf.LerpAngle(a.headYawOld, a.headYaw, partialTick) * Mathf.Deg2Rad);
        // Walk phase is rewound by the unfinished part of the tick: walk 10, walkSpeed 0.4 and
        // partialTick 0.25 give 10 - 0.3 = 9.7. A speed of 0.2 gives clip weight min(0.5, 1) =
        // 0.5.
        float walk = a.walk - a.walkSpeed * (1f - partialTick), walkSpeed = Mathf.Min(Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, partialTick), 1f);
        ApplySourceAnimation("copper_golem/copper_golem_walk" + (a.copperHeld.IsEmpty ? "" : "_item"), walk * .1f, Mathf.Min(walkSpeed * 2.5f, 1f));
        if (!a.copperHeld.IsEmpty) {
            SourceBone sourceArm;
            if (sourceBones.TryGetValue("right_arm", out sourceArm)) {
                // While carrying an item, each arm's angles are limited so it stays raised at
                // least this far, with the left arm's y and z mirrored.
                sourceArm.rotation.x = Mathf.Min(sourceArm.rotation.x, -0.87266463f);
                sourceArm.rotation.y = Mathf.Min(sourceArm.rotation.y, -0.11344640f);
                sourceArm.rotation.z = Mathf.Min(sourceArm.rotation.z, -0.064577185f);
            }
            if (sourceBones.TryGetValue("left_arm", out sourceArm)) {
                sourceArm.rotation.x = Mathf.Min(sourceArm.rotation.x, -0.87266463f);
                sourceArm.rotation.y = Mathf.Max(sourceArm.rotation.y, 0.11344640f);
                sourceArm.rotation.z = Mathf.Max(sourceArm.rotation.z, 0.064577185f);
            }
        }
        // The idle clip plays only in state 0 once an idle start is set. States 1 to 3 pick
        // specific chest clips, and any higher state uses item_nodrop. Ticks are converted to
        // seconds by 0.05.
        if (a.copperState == 0 && a.copperIdleStart >= 0) ApplySourceAnimation("copper_golem/copper_golem_idle", (age - a.copperIdleStart) * .05f, 1f);
        else if (a.copperState > 0) ApplySourceAnimation("copper_golem/copper_golem_chest_interaction_" + (a.copperState == 1 ? "noitem_get" : a.copperState == 2 ? "noitem_noget" : a.copperState == 3 ? "item_drop" : "item_nodrop"), (age - a.copperAnimationStart) * .05f, 1f);
        CommitSourcePose();
        SyncCompanionOverlay(utilityEyes, true, Color.white, a.health);
        SourceBone held;
        // Resting items hang lower at scale 0.5, turned 90°, while chest interactions hold them
        // forward at 0.55.
        if (sourceBones.TryGetValue("right_arm", out held)) {
            UpdateUtilityItem(a, ref utilityHeld, ref utilityHeldKey, a.copperHeld, held.transform,
                a.copperState == 0 ? new Vector3(0, -.6f, .125f) : new Vector3(-.125f, -.3125f, .1875f),
                Quaternion.Euler(0, a.copperState == 0 ? 90 : 0, 0), a.copperState == 0 ? .5f : .55f, true);
        }
        SourceBone head;
        if (sourceBones.TryGetValue("head", out head)) UpdateUtilityItem(a, ref utilityAntenna, ref utilityAntennaKey, a.copperAntenna,
            head.transform, new Vector3(0, 1.75f, 0), Quaternion.identity, .5f, false);
    }

    /// <summary>
    /// Keeps one item visual in sync with a stack, keyed by its visual key. It rebuilds when the
    /// key changes or the visual is missing, and destroys the visual when the stack is empty.
    /// Position, rotation and scale are then set every frame.
    /// </summary>
    void UpdateUtilityItem(MinecraftEntityWorld.Actor a, ref Transform visual, ref string key, MinecraftItemStack item,
        Transform parent, Vector3 offset, Quaternion rotation, float scale, bool hand) {
        string value = item == null || item.IsEmpty ? "" : MinecraftBlockItemVisuals.Key(item);
        if (key != value || (value != "" && visual == null)) {
            if (value == "") {
                if (visual != null) Destroy(visual.gameObject);
                visual = null;
                key = value;
            } else {
                var geometry = MinecraftBlockItemVisuals.Geometry(item);
                var mesh = geometry == null ? null : geometry.mesh;
                var materials = geometry == null ? null : geometry.materials;
                // When there is no block geometry, it falls back to a flat mesh built from the
                // first texture found among the tint, model and sprite sources.
                if (mesh == null || mesh.vertexCount == 0) {
                    string model = MinecraftHeldItemView.ModelFor(item, null, 0f);
                    var texture = MinecraftItemTintTextures.Texture(item, model) ?? MinecraftItemModels.Texture(model) ??
                        MinecraftItemRegistry.WorldSprite(item) as Texture2D;
                    // With no texture or mesh, the old visual is hidden and the key is left
                    // unchanged, so the build is attempted again on the next call.
                    if (texture == null) {
                        if (visual != null) visual.gameObject.SetActive(false);
                        return;
                    }
                    mesh = MinecraftHeldItemView.BuildMesh(texture);
                    if (mesh == null || mesh.vertexCount == 0) {
                        if (visual != null) visual.gameObject.SetActive(false);
                        return;
                    }
                    materials = new[] { new Material(Resources.Load<Shader>("MinecraftEntity")) { mainTexture = texture } };
                    geometry = null;
                }
                if (visual != null) Destroy(visual.gameObject);
                visual = new GameObject("Utility mob held " + item.id).transform;
                visual.SetParent(parent, false);
                var ownerMesh = new GameObject("Geometry").transform;
                ownerMesh.SetParent(visual, false);
                // Block geometry is shifted by half a unit to centre it on the pivot; flat sprite
                // meshes are not.
                ownerMesh.localPosition = geometry == null ? Vector3.zero : -Vector3.one * .5f;
                ownerMesh.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = ownerMesh.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = materials;
                // The renderer is registered with the actor's health component, which links the
                // new visual to that actor.
                a.health.RegisterVisualRenderer(renderer);
                key = value;
            }
        }
        if (visual != null) {
            visual.gameObject.SetActive(true);
            visual.localPosition = offset;
            visual.localRotation = rotation;
            visual.localScale = Vector3.one * scale;
        }
    }
}
