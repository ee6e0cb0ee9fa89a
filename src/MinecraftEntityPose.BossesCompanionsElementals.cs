/*
 * Poses the boss, companion and elemental mob models every frame from an actor's ticked state,
 * interpolating between ticks with the fraction age - (actor.age - 1), clamped to 0..1. Bosses
 * drive named boss parts through BossRotation and BossPosition. Companions go through a
 * source-pose cycle: BeginSourcePose, per-species posing, CommitSourcePose, and then overlay
 * layers copy the posed source bones. Companion overlays and their renderer lists are built once
 * per pose object and guarded by companionReady. Elemental mobs rewrite bone transforms from each
 * bone's stored rest position and rotation, so nothing carries over between frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SchoolMinecraft;

public sealed partial class MinecraftEntityPose : MonoBehaviour
{
	/// <summary>
	/// Poses the wither or the ender dragon and returns at once for any other Kind. The wither
	/// branch ends with its own return, so everything after it is dragon-only.
	/// </summary>
	public void AnimateBoss(MinecraftEntityWorld.Actor actor, float age)
	{
		if (Kind != "wither" && Kind != "ender_dragon") return;
		EnsureBossPose();
		// A dead dragon still runs the full flight pose below; the death presentation is layered
		// on top of it.
		if (Kind == "ender_dragon" && actor.health.IsDead)
		{
			// The presentation component is added and initialized with the base renderers only
			// once, then reused on every later frame.
			if (dragonDeathPresentation == null)
			{
				dragonDeathPresentation = gameObject.AddComponent<MinecraftDragonDeathPresentation>();
				dragonDeathPresentation.Initialize(bossBase);
			}
			// The clamped value is the in-tick fraction: with age 100.4 and actor.age 101 it is
			// 0.4.
			dragonDeathPresentation.Present(actor, Mathf.Clamp01(age - (actor.age - 1)));
		}
		if (Kind == "wither")
		{
			// Remaining invulnerable ticks minus the in-tick fraction, never below zero. It grows
			// the wither as the timer runs out.
			float scale = Mathf.Max(0f, actor.WitherInvulnerableTicks - (age - (actor.age - 1)));
			// A remaining value of 220 gives (2 - 0.5) / 2 = 0.75, and 0 gives full size 1.
			transform.localScale = Vector3.one * (2f - scale / 220f * 0.5f) / 2f;
			// Above 80 ticks the invulnerable texture stays on. Below that it blinks in 5-tick
			// blocks: 72 gives 14 % 2 = 0 (invulnerable), 77 gives 15 % 2 = 1 (normal).
			string texture = actor.WitherInvulnerableTicks > 0 &&
				(actor.WitherInvulnerableTicks > 80 || actor.WitherInvulnerableTicks / 5 % 2 != 1)
				? "wither_invulnerable" : "wither";
			// Materials are reassigned only when the chosen texture changes; bossTexture remembers
			// the last one.
			if (bossTexture != texture)
			{
				bossTexture = texture;
				foreach (MeshRenderer r in bossBase) r.sharedMaterial = MinecraftEntityModels.Material(texture);
			}
			foreach (MeshRenderer r in bossArmor) r.enabled = actor.WitherPowered;
			// The overlay texture scrolls slowly with age: it sways sideways and drifts steadily
			// on the second axis.
			bossOverlay.mainTextureOffset = new Vector2(Mathf.Cos(age * 0.02f) * 3f, age * 0.01f);
			float wobble = MinecraftPhysics.Cos(age * 0.1f);
			float rib = (0.065f + 0.05f * wobble) * Mathf.PI;
			BossRotation("ribcage", rib, 0f, 0f);
			// The tail hangs from the end of the ribcage, 10 units out along the rib angle, so it
			// follows the ribcage's breathing.
			BossPosition("tail", -2f, 6.9f + Mathf.Cos(rib) * 10f, -0.5f + Mathf.Sin(rib) * 10f);
			BossRotation("tail", (0.265f + 0.1f * wobble) * Mathf.PI, 0f, 0f);
			// Index 0 drives the right head and index 1 the left. Each yaw is made relative to the
			// body's current yaw and then negated into radians.
			for (int i = 0; i < 2; i++)
				BossRotation(i == 0 ? "right_head" : "left_head",
					actor.WitherHeadPitch[i] * Mathf.Deg2Rad, -Mathf.DeltaAngle(actor.health.transform.eulerAngles.y,
						actor.WitherHeadYaw[i]) * Mathf.Deg2Rad, 0f);
			BossRotation("center_head", 0f, -actor.headYaw * Mathf.Deg2Rad, 0f);
			return;
		}

		// From here on the code is dragon-only: the flap phase is interpolated between the old and
		// new value and mapped to a full 2π cycle.
		float alpha = Mathf.Clamp01(age - (actor.age - 1));
		float flap = Mathf.Lerp(actor.dragonFlapOld, actor.dragonFlap, alpha) * 2f * Mathf.PI;
		// With s = sin(flap - 1) + 1 in 0..2, the value (s² + 2s) * 0.05 lies in 0..0.4. At s = 2
		// it is (4 + 4) * 0.05 = 0.4, and that value lowers the body and bends every leg.
		float dragonDeath = MinecraftPhysics.Sin(flap - 1f) + 1f;
		dragonDeath = (dragonDeath * dragonDeath + dragonDeath * 2f) * 0.05f;
		BossRotation("jaw", (MinecraftPhysics.Sin(flap) + 1f) * 0.2f, 0f, 0f);
		if (bossMeshRoot != null)
		{
			const float dragonScale = 2.5f;
			// The mesh root sinks by the flap value before the 2.5 scale is applied, so the whole
			// model bobs with the wings.
			bossMeshRoot.localPosition = new Vector3(0f, 3.501f - dragonDeath, 2f) * dragonScale;
			float dragonRoll = Mathf.DeltaAngle(actor.health.transform.eulerAngles.y,
				actor.DragonHistoricalYaw(7));
			// Pitch comes from the height difference between history samples 5 and 10, times 10,
			// plus a flap term. Yaw follows history sample 7 relative to the current body yaw.
			bossMeshRoot.localRotation = Quaternion.Euler(
				(actor.DragonHistoricalY(5) - actor.DragonHistoricalY(10)) * 10f + dragonDeath * 2f,
				dragonRoll, 0f);
		}
		const int segments = 12;
		// Sample 6 is the reference yaw and height for the neck chain; bodyRoll is the yaw change
		// between samples 10 and 5.
		float yaw = actor.DragonHistoricalYaw(6), historyY = actor.DragonHistoricalY(6);
		float bodyRoll = -Mathf.DeltaAngle(actor.DragonHistoricalYaw(10), actor.DragonHistoricalYaw(5));
		float bodyYaw = actor.DragonHistoricalYaw(5) - bodyRoll * 0.5f;
		// Running position of the neck chain. Each segment is placed here, then the position
		// advances 10 units along that segment's own yaw and pitch, so the segments stay joined.
		float mx = 0f, my = 20f, mz = -12f;
		for (int i = 0; i < 5; i++)
		{
			// Segment i reads history sample 5 - i, so the five segments read samples 5 down to 1.
			float historyYaw = actor.DragonHistoricalYaw(5 - i);
			float historyPitch = actor.DragonHistoricalY(5 - i);
			float yawSeg = -Mathf.DeltaAngle(yaw, historyYaw) * Mathf.Deg2Rad * 1.5f;
			// A ripple is added that is offset by 0.45 rad per segment, plus the head offset from
			// DragonHeadOffset amplified 7.5 times.
			float pitchSeg = MinecraftPhysics.Cos(i * 0.45f + flap) * 0.15f +
				DragonHeadOffset(actor, i, historyY, historyPitch) * Mathf.Deg2Rad * 1.5f * 5f;
			float bodySeg = Mathf.DeltaAngle(bodyYaw, historyYaw) * Mathf.Deg2Rad * 1.5f;
			BossPosition("neck" + i, mx, my, mz);
			BossRotation("neck" + i, pitchSeg, yawSeg, bodySeg);
			mx -= Mathf.Sin(yawSeg) * Mathf.Cos(pitchSeg) * 10f;
			my += Mathf.Sin(pitchSeg) * 10f;
			mz -= Mathf.Cos(yawSeg) * Mathf.Cos(pitchSeg) * 10f;
		}
		// The head sits at the end of the neck chain and is turned from sample 0 against the same
		// reference yaw and height.
		BossPosition("head", mx, my, mz);
		BossRotation("head",
			DragonHeadOffset(actor, 6, historyY, actor.DragonHistoricalY(0)) * Mathf.Deg2Rad * 7.5f,
			-Mathf.DeltaAngle(yaw, actor.DragonHistoricalYaw(0)) * Mathf.Deg2Rad,
			Mathf.DeltaAngle(bodyYaw, actor.DragonHistoricalYaw(0)) * Mathf.Deg2Rad);
		BossRotation("body", 0f, 0f, -bodyRoll * 1.5f * Mathf.Deg2Rad);
		float wingPitch = 0.125f - MinecraftPhysics.Cos(flap) * 0.2f;
		float wingRoll = -(MinecraftPhysics.Sin(flap) + 0.125f) * 0.8f;
		float tipRoll = (MinecraftPhysics.Sin(flap + 2f) + 0.5f) * 0.75f;
		BossRotation("left_wing", wingPitch, -0.25f, wingRoll);
		BossRotation("right_wing", wingPitch, 0.25f, -wingRoll);
		BossRotation("left_wing_tip", 0f, 0f, tipRoll);
		BossRotation("right_wing_tip", 0f, 0f, -tipRoll);
		// Both sides get identical leg angles; each is a fixed rest angle nudged by a tenth of the
		// flap value.
		foreach (string side in new[] { "left", "right" })
		{
			BossRotation(side + "_hind_leg", 1f + dragonDeath * 0.1f, 0f, 0f);
			BossRotation(side + "_hind_leg_tip", 0.5f + dragonDeath * 0.1f, 0f, 0f);
			BossRotation(side + "_hind_foot", 0.75f + dragonDeath * 0.1f, 0f, 0f);
			BossRotation(side + "_front_leg", 1.3f + dragonDeath * 0.1f, 0f, 0f);
			BossRotation(side + "_front_leg_tip", -0.5f - dragonDeath * 0.1f, 0f, 0f);
			BossRotation(side + "_front_foot", 0.75f + dragonDeath * 0.1f, 0f, 0f);
		}
		// The tail chain starts behind the body, uses sample 11 as its reference and reads samples
		// 12 to 23.
		mx = 0f; my = 10f; mz = 60f;
		float tailSway = 0f;
		yaw = actor.DragonHistoricalYaw(11);
		historyY = actor.DragonHistoricalY(11);
		for (int i = 0; i < segments; i++)
		{
			float historyYaw = actor.DragonHistoricalYaw(12 + i);
			float historyPitch = actor.DragonHistoricalY(12 + i);
			// The sway accumulates, so later segments bend further than earlier ones.
			tailSway += MinecraftPhysics.Sin(i * 0.45f + flap) * 0.05f;
			// The extra 180° turns the chain around. With no yaw change, cos(tailYaw) = -1, so mz
			// grows by about 10 per segment and the tail extends from z = 60 outward.
			float tailYaw = (-Mathf.DeltaAngle(yaw, historyYaw) * 1.5f + 180f) * Mathf.Deg2Rad;
			float tailPitch = tailSway + (historyPitch - historyY) * Mathf.Deg2Rad * 7.5f;
			float tailRoll = -Mathf.DeltaAngle(bodyYaw, historyYaw) * Mathf.Deg2Rad * 1.5f;
			BossPosition("tail" + i, mx, my, mz);
			BossRotation("tail" + i, tailPitch, tailYaw, tailRoll);
			my += Mathf.Sin(tailPitch) * 10f;
			mz -= Mathf.Cos(tailYaw) * Mathf.Cos(tailPitch) * 10f;
			mx -= Mathf.Sin(tailYaw) * Mathf.Cos(tailPitch) * 10f;
		}
	}

	/// <summary>
	/// Builds a separate transform hierarchy for an overlay model, sized to match the actor's base
	/// model, and returns null if either model is missing.
	/// </summary>
	MinecraftEntityPose.CompanionLayer CompanionOverlay(MinecraftEntityWorld.Actor actor, string id, string texture)
	{
		MinecraftEntityModels.Model source = MinecraftEntityModels.Get(id);
		if (source == null)
			return null;
		MinecraftEntityModels.Model baseModel = MinecraftEntityModels.Get(actor.definition.model + (actor.IsBaby ? "_baby" : ""));
		if (baseModel == null)
			return null;
		CompanionLayer layer = new CompanionLayer();
		layer.root = new GameObject("26.3 " + texture + " overlay").transform;
		layer.root.SetParent(transform, false);
		// One overlay unit is the first child's x scale divided by the base model's rootScale *
		// scale, so the overlay ends up at the same on-screen size as the base mesh.
		float unit = transform.GetChild(0).localScale.x / (baseModel.rootScale * baseModel.scale);
		layer.root.localScale = Vector3.one * unit * source.scale * source.rootScale;
		layer.root.localPosition = (Vector3.up * 1.5f + SourceToUnity(SourceVector(source.rootOffset))) * unit * source.scale;
		foreach (MinecraftEntityModels.Part part in source.parts)
		{
			GameObject go = new GameObject(part.name);
			Transform parent;
			// A part attaches to its named parent only if that parent appeared earlier in
			// source.parts; otherwise it hangs from the layer root.
			go.transform.SetParent(part.parent != null && layer.parts.TryGetValue(part.parent, out parent) ?
				parent : layer.root, false);
			go.transform.localPosition = SourceToUnity(SourceVector(part.offset));
			go.transform.localRotation = SourceRotation(SourceVector(part.rotation));
			go.transform.localScale = Vector3.one * part.scale;
			layer.parts[part.name] = go.transform;
			if (part.cubes.Length > 0)
			{
				// Meshes are cached per model id and part name, so layers that share a model, like
				// the three wolf armor layers, build each mesh once.
				string key = id + "/" + part.name;
				Mesh mesh;
				if (!companionMeshes.TryGetValue(key, out mesh))
				{
					mesh = MinecraftEntityModels.Build(source, part);
					companionMeshes[key] = mesh;
				}
				go.AddComponent<MeshFilter>().sharedMesh = mesh;
				MeshRenderer renderer = go.AddComponent<MeshRenderer>();
				renderer.sharedMaterial = MinecraftEntityModels.Material(texture);
				layer.renderers.Add(renderer);
				// Each overlay renderer is also handed to the health component, together with the
				// layer's own renderer list.
				actor.health.RegisterVisualRenderer(renderer);
			}
		}
		return layer;
	}

	/// <summary>
	/// Runs its body once per pose object; the flag is set first, so a second call returns even if
	/// the first produced no layers.
	/// </summary>
	void SetupCompanion(MinecraftEntityWorld.Actor actor)
	{
		if (companionReady) return;
		companionReady = true;
		foreach (Bone bone in bones)
		{
			MeshRenderer renderer = bone.transform.GetComponent<MeshRenderer>();
			if (renderer != null) companionBase.Add(renderer);
		}
		// The first ten characters of the definition id are dropped to get the short species name
		// compared below.
		string id = actor.definition.id.Substring(10);
		string suffix = actor.IsBaby ? "_baby" : "";
		if (id == "wolf")
		{
			// A baby wolf's collar uses the baby wolf model. Armor layers exist only for adults,
			// and all three share the wolf_armor model with different textures.
			companionCollar = CompanionOverlay(actor, "wolf" + suffix, "wolf_collar" + suffix);
			if (!actor.IsBaby)
			{
				wolfArmorLayer = CompanionOverlay(actor, "wolf_armor", "wolf_armor");
				wolfDyeLayer = CompanionOverlay(actor, "wolf_armor", "wolf_armor_overlay");
				wolfCracksLayer = CompanionOverlay(actor, "wolf_armor", "wolf_armor_crackiness_low");
			}
		}
		else if (id == "cat")
		{
			companionCollar = CompanionOverlay(actor, "cat_collar" + suffix, "cat_collar" + suffix);
		}
	}

	/// <summary>
	/// Tints renderers through one shared property block that is created on first use. A hurt actor
	/// gets a fixed red tint instead of the given color.
	/// </summary>
	void CompanionColor(List<MeshRenderer> renderers, Color color, MinecraftNpcHealth health)
	{
		if (companionTint == null) companionTint = new MaterialPropertyBlock();
		if (health.HurtTicks > 0) color = new Color(1f, 0.35f, 0.35f, 1f);
		foreach (MeshRenderer renderer in renderers)
		{
			// The block is read back from each renderer first, so properties already set on that
			// renderer are kept and only _Color changes.
			renderer.GetPropertyBlock(companionTint);
			companionTint.SetColor("_Color", color);
			renderer.SetPropertyBlock(companionTint);
		}
	}

	/// <summary>
	/// A null layer is ignored, and a hidden layer skips all work after it is deactivated.
	/// </summary>
	void SyncCompanionOverlay(CompanionLayer layer, bool visible, Color color, MinecraftNpcHealth health)
	{
		if (layer == null) return;
		layer.root.gameObject.SetActive(visible);
		if (!visible) return;
		// Each overlay part copies the committed pose of the source bone with the same name; parts
		// with no match keep their last transform.
		foreach (KeyValuePair<string, Transform> part in layer.parts)
		{
			SourceBone source;
			if (!sourceBones.TryGetValue(part.Key, out source)) continue;
			part.Value.localPosition = SourceToUnity(source.position);
			part.Value.localRotation = SourceRotation(source.rotation);
			part.Value.localScale = source.scale;
		}
		foreach (MeshRenderer renderer in layer.renderers)
			renderer.enabled = health.Amplifier("invisibility") < 0;
		CompanionColor(layer.renderers, color, health);
	}

	/// <summary>
	/// Computes the shake roll as a fast oscillation inside a half-sine envelope, which is zero at
	/// both ends. For shake 0.9 and offset 0, progress is 0.5, giving 1 * sin(5.5π) * 0.15π =
	/// -0.15π. A negative offset delays that bone's shake.
	/// </summary>
	static float WolfRoll(float shake, float offset)
	{
		float progress = Mathf.Clamp01((shake + offset) / 1.8f);
		return Mathf.Sin(progress * Mathf.PI) * Mathf.Sin(progress * Mathf.PI * 11f) * 0.15f * Mathf.PI;
	}

	void WolfPose(MinecraftEntityWorld.Actor actor, float alpha, float walk, float amount)
	{
		// Babies use half-size offsets for every sitting position below.
		float frame = actor.IsBaby ? 0.5f : 1f;
		float limb = walk * 0.6662f;
		bool angry = actor.petAngryTicks > 0;
		// An angry wolf's tail stops wagging sideways; otherwise it swings with the walk cycle
		// scaled by speed.
		SourcePoseAngle("tail", 1, angry ? 0f : Mathf.Cos(limb) * 1.4f * amount);
		if (actor.petSitting)
		{
			SourcePoseOffset("body", new Vector3(0f, 4f, -2f) * frame);
			SourcePoseAngle("body", 0, actor.IsBaby ? -0.7853982f : 0.7853982f);
			SourcePoseOffset("tail", new Vector3(0f, 9f, -2f) * frame);
			foreach (string hind in CompanionHind)
			{
				SourcePoseOffset(hind, new Vector3(0f, 6.7f, -5f) * frame);
				SourcePoseAngle(hind, 0, 4.712389f);
			}
			foreach (string front in CompanionFront)
			{
				SourcePoseOffset(front, new Vector3(front == "right_front_leg" ? 0.01f : -0.01f, 1f, 0f) * frame);
				SourcePoseAngle(front, 0, 5.811947f);
			}
			if (!actor.IsBaby)
			{
				SourcePoseOffset("upper_body", new Vector3(0f, 2f, 0f));
				SourcePoseAngle("upper_body", 0, 1.2566371f);
				SourcePoseAngle("upper_body", 1, 0f);
			}
		}
		else
		{
			float tailCycle = Mathf.Cos(limb) * 1.4f * amount;
			float frontCycle = Mathf.Cos(limb + Mathf.PI) * 1.4f * amount;
			// Diagonal legs move together: the right hind and left front share one phase, and the
			// other pair runs half a cycle behind.
			SourcePoseAngle("right_hind_leg", 0, tailCycle);
			SourcePoseAngle("left_front_leg", 0, tailCycle);
			SourcePoseAngle("left_hind_leg", 0, frontCycle);
			SourcePoseAngle("right_front_leg", 0, frontCycle);
		}
		float shake = Mathf.Lerp(actor.wolfShakeOld, actor.wolfShake, alpha);
		float beg = Mathf.Lerp(actor.wolfBegOld, actor.wolfBeg, alpha) * 0.15f * Mathf.PI;
		SourcePoseAngle("body", 2, WolfRoll(shake, -0.16f));
		// Adults have separate real_head and real_tail bones; babies roll their head and tail
		// bones directly.
		SourcePoseAngle(actor.IsBaby ? "head" : "real_head", 2, beg + WolfRoll(shake, 0f));
		SourcePoseAngle(actor.IsBaby ? "tail" : "real_tail", 2, WolfRoll(shake, -0.2f));
		SourcePoseAngle("upper_body", 2, WolfRoll(shake, -0.08f));
		// A tamed wolf's tail drops as health falls: full health gives 0.55π and zero health gives
		// 0.15π.
		SourcePoseAngle("tail", 0, angry ? 1.5393804f :
			actor.petTamed ? (0.55f - (actor.health.MaxHealth - actor.health.Health) / actor.health.MaxHealth * 0.4f) * Mathf.PI : 0.62831855f);
		// A wet wolf darkens to 0.75 at rest and brightens toward 1 while shaking.
		float wet = actor.wolfWet ? Mathf.Min(0.75f + shake / 2f * 0.25f, 1f) : 1f;
		CompanionColor(companionBase, new Color(wet, wet, wet), actor.health);
	}

	/// <summary>
	/// Poses a cat or ocelot, whether crouching, sprinting, walking or sitting. It requires the
	/// source model to have body, tail1 and tail2 bones, because those are indexed directly.
	/// </summary>
	void FelinePose(MinecraftEntityWorld.Actor actor, float walk, float amount)
	{
		float frame = actor.IsBaby ? 0.5f : 1f;
		if (actor.catCrouching)
		{
			SourcePoseOffset("body", Vector3.up * frame);
			SourcePoseOffset("head", Vector3.up * (2f * frame));
			SourcePoseOffset("tail1", Vector3.up * frame);
			SourcePoseOffset("tail2", new Vector3(0f, -4f, 2f) * frame);
			SourcePoseAngle("tail1", 0, Mathf.PI / 2f);
			SourcePoseAngle("tail2", 0, Mathf.PI / 2f);
		}
		else if (actor.catSprinting)
		{
			// While sprinting, tail2 takes tail1's height before its forward offset is applied, so
			// the tail lies flat and straight.
			sourceBones["tail2"].position.y = sourceBones["tail1"].position.y;
			SourcePoseOffset("tail2", Vector3.forward * (2f * frame));
			SourcePoseAngle("tail1", 0, Mathf.PI / 2f);
			SourcePoseAngle("tail2", 0, Mathf.PI / 2f);
		}
		if (!actor.petSitting)
		{
			if (!actor.IsBaby) SourcePoseAngle("body", 0, Mathf.PI / 2f);
			float cycle = walk * 0.6662f;
			SourcePoseAngle("left_hind_leg", 0, Mathf.Cos(cycle) * amount);
			// When sprinting, the right hind leg trails the left by 0.3 rad instead of half a
			// cycle, and the front legs are paired the same way.
			SourcePoseAngle("right_hind_leg", 0, Mathf.Cos(cycle + (actor.catSprinting ? 0.3f : Mathf.PI)) * amount);
			SourcePoseAngle("left_front_leg", 0, Mathf.Cos(cycle + Mathf.PI + (actor.catSprinting ? 0.3f : 0f)) * amount);
			SourcePoseAngle("right_front_leg", 0, Mathf.Cos(cycle + (actor.catSprinting ? Mathf.PI : 0f)) * amount);
			// The tail tip's swing amplitude depends on the gait: smallest when sprinting, then
			// crouching, largest otherwise.
			SourcePoseAngle("tail2", 0, 1.7278761f + (actor.catSprinting ? 0.31415927f : actor.catCrouching ? 0.47123894f : 0.7853982f) * Mathf.Cos(walk) * amount);
		}
		else if (actor.IsBaby)
		{
			// A sitting baby's body and tail rotations are changed in place, adding to the posed
			// rotation rather than setting it.
			sourceBones["body"].rotation.x -= 0.43633232f;
			SourcePoseOffset("body", new Vector3(0f, 1.25f, 0f));
			SourcePoseOffset("head", new Vector3(0f, 0f, 0.75f));
			sourceBones["tail1"].rotation.x += 0.5454154f;
			SourcePoseOffset("tail1", new Vector3(0f, 4f, -0.9f));
			SourcePoseOffset("left_hind_leg", new Vector3(0f, 0f, -0.9f));
			SourcePoseOffset("right_hind_leg", new Vector3(0f, 0f, -0.9f));
		}
		else
		{
			SourcePoseAngle("body", 0, Mathf.PI / 4f);
			SourcePoseOffset("body", new Vector3(0f, -4f, 5f));
			SourcePoseOffset("head", new Vector3(0f, -3.3f, 1f));
			SourcePoseOffset("tail1", new Vector3(0f, 8f, -2f));
			SourcePoseOffset("tail2", new Vector3(0f, 2f, -0.8f));
			SourcePoseAngle("tail1", 0, 1.7278761f);
			SourcePoseAngle("tail2", 0, 2.670354f);
			foreach (string front in CompanionFront)
			{
				SourcePoseAngle(front, 0, -0.15707964f);
				SourcePoseOffset(front, new Vector3(0f, 2f, -2f));
			}
			foreach (string hind in CompanionHind)
			{
				SourcePoseAngle(hind, 0, -Mathf.PI / 2f);
				SourcePoseOffset(hind, new Vector3(0f, 3f, -4f));
			}
		}
	}

	/// <summary>
	/// Poses wolves, cats, ocelots, rabbits, hoglins and zoglins, and returns for any other
	/// species. Source posing must run between BeginSourcePose and CommitSourcePose, and overlays
	/// are synced after the commit so they copy the final pose.
	/// </summary>
	public void AnimateCompanion(MinecraftEntityWorld.Actor actor, float age)
	{
		string id = actor.definition.id.Substring(10);
		bool hog = id == "hoglin" || id == "zoglin";
		if (id != "wolf" && id != "cat" && id != "ocelot" && id != "rabbit" && !hog) return;
		float partial = Mathf.Clamp01(age - (actor.age - 1));
		// The walk position is rewound by the unfinished part of the tick. Babies cycle three
		// times faster.
		float walk = (actor.walk - actor.walkSpeed * (1f - partial)) * (actor.IsBaby ? 3f : 1f);
		// The swing amount is capped at 1, so fast movement never over-swings the limbs.
		float amount = Mathf.Min(Mathf.Lerp(actor.walkSpeedOld, actor.walkSpeed, partial), 1f);
		string suffix = actor.IsBaby ? "_baby" : "";
		string source = id + suffix;
		BeginSourcePose(source);
		SetupCompanion(actor);
		string texture = source;
		// Wolf textures combine variant, defaulting to pale, and mood: tamed wins over angry,
		// which wins over wild.
		if (id == "wolf")
			texture = "wolf_" + (actor.petVariant ?? "pale") + "_" +
				(actor.petTamed ? "tame" : actor.petAngryTicks > 0 ? "angry" : "wild") + suffix;
		else if (id == "cat")
			texture = "cat_" + (actor.petVariant ?? "black") + suffix;
		else if (id == "rabbit")
			texture = "rabbit_" + (actor.health.CustomName == "Toast" ? "toast" : actor.rabbitVariant == 99 ? "caerbannog" : RabbitTextures[
				Mathf.Clamp(actor.rabbitVariant, 0, 5)]) + suffix;
		// Base materials are swapped only when the texture name changes; companionTexture
		// remembers the last one.
		if (texture != companionTexture)
		{
			companionTexture = texture;
			foreach (MeshRenderer renderer in companionBase) renderer.sharedMaterial = MinecraftEntityModels.Material(texture);
		}
		// A rabbit's head is left to the idle animation while one is running.
		if (id != "rabbit" || actor.rabbitIdleStart < 0)
		{
			SourcePoseAngle("head", 1, -Mathf.LerpAngle(actor.headYawOld, actor.headYaw, partial) * Mathf.Deg2Rad);
			if (!hog) SourcePoseAngle("head", 0, 0f);
		}
		if (id == "wolf") WolfPose(actor, partial, walk, amount);
		else if (id == "cat" || id == "ocelot") FelinePose(actor, walk, amount);
		else if (id == "rabbit")
		{
			if (actor.rabbitHopStart >= 0)
				ApplySourceAnimation(source + "/hop", (age - actor.rabbitHopStart) / 20f, 1f);
			if (actor.rabbitIdleStart >= 0)
				ApplySourceAnimation(source + "/idle_head_tilt", (age - actor.rabbitIdleStart) / 20f, 1f);
		}
		else
		{
			SourcePoseAngle("right_ear", 2, -40f * Mathf.Deg2Rad - amount * Mathf.Sin(walk));
			SourcePoseAngle("left_ear", 2, 40f * Mathf.Deg2Rad + amount * Mathf.Sin(walk));
			// This gives 0 at 0 attack ticks, 1 at 5 and 0 again at 10, so the head pitch goes
			// from 50° to -20° and back over a swing.
			float headPitch = 1f - Mathf.Abs(10 - 2 * actor.hoglinAttackTicks) / 10f;
			SourcePoseAngle("head", 0, Mathf.Lerp(50f * Mathf.Deg2Rad, -20f * Mathf.Deg2Rad, headPitch));
			if (actor.IsBaby) SourcePoseOffset("head", Vector3.up * (headPitch * 2.5f));
			float limb = Mathf.Cos(walk) * 1.2f * amount;
			float mirroredLimb = Mathf.Cos(walk + Mathf.PI) * 1.2f * amount;
			SourcePoseAngle("right_front_leg", 0, limb);
			SourcePoseAngle("left_hind_leg", 0, limb);
			SourcePoseAngle("left_front_leg", 0, mirroredLimb);
			SourcePoseAngle("right_hind_leg", 0, mirroredLimb);
		}
		CommitSourcePose();
		// The collar index is clamped to the 16 dye entries, and the collar shows only on tamed
		// pets.
		Color collar = MinecraftBanner.DyeColor(MinecraftCompanionData.Dyes[
			Mathf.Clamp(actor.petCollar, 0, 15)]);
		SyncCompanionOverlay(companionCollar, actor.petTamed, collar, actor.health);

		// Armor shows only on adults wearing a non-empty armor item, which also guards the armor
		// fields read below.
		bool wolfArmored = actor.wolfArmor != null && !actor.wolfArmor.IsEmpty && !actor.IsBaby;
		SyncCompanionOverlay(wolfArmorLayer, wolfArmored, Color.white, actor.health);
		// The packed RGB value is split into bytes, so 0xFF8000 becomes (1, 0.502, 0).
		int wolfArmorColor = MinecraftItemTintTextures.DyedColor(actor.wolfArmor, 0xFFFFFF);
		bool wolfDyed = wolfArmored && actor.wolfArmor.components != null &&
			actor.wolfArmor.components.ContainsKey("minecraft:dyed_color");
		SyncCompanionOverlay(wolfDyeLayer, wolfDyed, new Color(
			(wolfArmorColor >> 16 & 0xFF) / 255f,
			(wolfArmorColor >> 8 & 0xFF) / 255f,
			(wolfArmorColor & 0xFF) / 255f), actor.health);
		// Remaining durability is the fraction undamaged. Damage 40 of 64 gives 0.375, which falls
		// in the medium band; 0.95 and above means no cracks.
		float wolfDurability = wolfArmored && actor.wolfArmor.MaxDamage > 0
			? 1f - actor.wolfArmor.damage / (float)actor.wolfArmor.MaxDamage : 1f;
		string wolfCracks = wolfDurability < 0.32f ? "high" : wolfDurability < 0.69f ? "medium" :
			wolfDurability < 0.95f ? "low" : null;
		// Crack materials are reassigned only on a change to a non-null level. The stored level
		// still becomes null when cracks vanish, so the next non-null level reassigns materials.
		if (wolfCracks != wolfCracksTexture && wolfCracks != null && wolfCracksLayer != null)
			foreach (MeshRenderer renderer in wolfCracksLayer.renderers)
				renderer.sharedMaterial = MinecraftEntityModels.Material("wolf_armor_crackiness_" + wolfCracks);
		wolfCracksTexture = wolfCracks;
		SyncCompanionOverlay(wolfCracksLayer, wolfArmored && wolfCracks != null,
			Color.white, actor.health);
	}

	/// <summary>
	/// Poses elemental mobs and returns for any other definition. Cube mobs get a
	/// squash-and-stretch body scale, while blazes, snow golems and wither skeletons are posed bone
	/// by bone.
	/// </summary>
	public void AnimateElementalMob(MinecraftEntityWorld.Actor actor, float age)
	{
		if (!MinecraftEntityWorld.IsElementalMob(actor.definition.id)) return;
		float t = Mathf.Clamp01(age - (actor.age - 1));
		float yaw = -Mathf.LerpAngle(actor.headYawOld, actor.headYaw, t) * Mathf.Deg2Rad;
		if (MinecraftEntityWorld.IsCubeMob(actor.definition.id))
		{
			float squish = Mathf.Lerp(actor.CubeSquishOld, actor.CubeSquish, t);
			// With size 2 and squish 1, w = 1 / (1 / 2 + 1) = 0.667. That gives x and z scale
			// 1.333 and y scale 3, so the cube stretches tall and narrow; negative squish flattens
			// it.
			float w = 1f / (squish / (actor.CubeSize * 0.5f + 1f) + 1f);
			float height = actor.CubeSize;
			transform.localScale = new Vector3(w * height, height / w, w * height) *
				(Kind == "slime" ? 0.999f : 1f);
			transform.localPosition = Kind == "slime" ? Vector3.up * 0.000999f * 2.5f :
				Vector3.zero;
			foreach (Bone bone in bones)
			{
				// Bones are reset to their rest transform each frame, so the magma offset below
				// never accumulates.
				bone.transform.localRotation = bone.rotation;
				bone.transform.localPosition = bone.position;
				int cube;
				// Bones named cube followed by a number are lifted by (4 - n) * squish * 1.7 / 16,
				// which is zero for cube4. Only positive squish lifts them.
				if (Kind == "magma_cube" && bone.name.StartsWith("cube", StringComparison.Ordinal) &&
					int.TryParse(bone.name.Substring(4), out cube))
					bone.transform.localPosition += Vector3.up * (4 - cube) *
						Mathf.Max(0f, squish) * 1.7f / 16f;
			}
			return;
		}

		foreach (Bone bone in bones)
		{
			bone.transform.localPosition = bone.position;
			if (Kind == "blaze")
			{
				bone.transform.localRotation = bone.rotation;
				int part;
				if (bone.name.StartsWith("part", StringComparison.Ordinal) && int.TryParse(
					bone.name.Substring(4), out part))
				{
					// Four rods per layer: parts 0-3 form layer 0, 4-7 layer 1, and so on. Each
					// layer has its own spin speed, radius and height, and the rods in a layer sit
					// 90° apart.
					int layer = part / 4;
					float roll = layer == 0 ? age * Mathf.PI * -0.1f : layer == 1 ?
						Mathf.PI * 0.25f + age * Mathf.PI * 0.03f : 0.47123894f + age * Mathf.PI * -0.05f;
					float angle = roll + (part % 4) * Mathf.PI * 0.5f;
					float distance = layer == 0 ? 9f : layer == 1 ? 7f : 5f;
					float height = layer == 0 ? -2f + MinecraftPhysics.Cos((part * 2 + age) * 0.25f) :
						layer == 1 ? 2f + MinecraftPhysics.Cos((part * 2 + age) * 0.25f) :
						11f + MinecraftPhysics.Cos((part * 1.5f + age) * 0.5f);
					// The orbit is computed in model units and divided by 16 to get the bone's
					// local position.
					bone.transform.localPosition = new Vector3(
						MinecraftPhysics.Cos(angle) * distance, -height,
						-MinecraftPhysics.Sin(angle) * distance) / 16f;
				}
				else if (bone.name == "head")
					bone.transform.localRotation = JavaSpecialRotation(new Vector3(0f, yaw, 0f));
			}
			else if (Kind == "snow_golem")
			{
				Vector3 euler = Vector3.zero;
				// The head takes the full yaw and the upper body a quarter of it, and the arms
				// orbit with that quarter.
				if (bone.name == "head") euler.y = yaw;
				else if (bone.name == "upper_body") euler.y = yaw * 0.25f;
				else if (bone.name == "left_arm" || bone.name == "right_arm")
				{
					bool left = bone.name == "left_arm";
					float offset = yaw * 0.25f;
					// The arms sit on opposite sides 5/16 from the center. The right arm is turned
					// an extra π and rolled the opposite way.
					euler.y = offset + (left ? 0f : Mathf.PI);
					euler.z = left ? 1 : -1;
					bone.transform.localPosition = new Vector3(
						(left ? 1 : -1) * MinecraftPhysics.Cos(offset) * 5f / 16f,
						bone.position.y,
						(left ? 1 : -1) * MinecraftPhysics.Sin(offset) * 5f / 16f);
				}
				bone.transform.localRotation = JavaSpecialRotation(euler);
			}
			else if (Kind == "wither_skeleton")
			{
				float limbPosition = actor.walk - actor.walkSpeed * (1f - t);
				float limbAmount = Mathf.Min(1f, Mathf.Lerp(actor.walkSpeedOld, actor.walkSpeed, t));
				bool left = bone.name.StartsWith("left", StringComparison.Ordinal);
				// Left limbs run half a cycle from right limbs, so each leg pair alternates.
				float phase = left ? Mathf.PI : 0f;
				Vector3 euler = Vector3.zero;
				if (bone.name.Contains("leg"))
					euler.x = MinecraftPhysics.Cos(limbPosition * 0.6662f + phase) * 1.4f * limbAmount;
				else if (bone.name == "head") euler.y = yaw;
				else if (bone.name == "right_arm" || bone.name == "left_arm")
				{
					// Arms rise into the attack pose whenever there is any target, even without a
					// swing in progress.
					bool attacking = actor.HasPlayerTarget || actor.TargetEntity != null;
					if (attacking)
					{
						// A swing lasts 6 ticks: 6 remaining gives 0 and 3 remaining gives 0.5,
						// the peak of the sine.
						float liveAttack = actor.ElementalSwingTicks > 0 ?
							Mathf.Clamp01((6 - actor.ElementalSwingTicks + t) / 6f) : 0f;
						float attack = MinecraftPhysics.Sin(liveAttack * Mathf.PI);
						float swingEase = MinecraftPhysics.Sin((1f - (1f - liveAttack) *
							(1f - liveAttack)) * Mathf.PI);
						euler.x = -Mathf.PI / 2f - attack * 1.2f + swingEase * 0.4f;
						euler.y = (left ? 1 : -1) * (0.1f - attack * 0.6f);
						euler.x += (left ? -1 : 1) * MinecraftPhysics.Sin(age * 0.067f) * 0.05f;
						euler.z = (left ? -1 : 1) * (MinecraftPhysics.Cos(age * 0.09f) * 0.05f + 0.05f);
					}
					else
					{
						// Without a target the arms swing against the legs on the same side, since
						// the leg formula is negated here.
						euler.x = -MinecraftPhysics.Cos(limbPosition * 0.6662f + phase) * 1.4f * limbAmount;
					}
				}
				bone.transform.localRotation = JavaSpecialRotation(euler);
			}
		}
		// Held props are updated after the bones are posed.
		if (Kind == "snow_golem") UpdateSnowPumpkin(actor);
		else if (Kind == "wither_skeleton") UpdateWitherSword(actor);
	}
}
