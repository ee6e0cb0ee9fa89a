/*
 * Handles riding animals such as horses, camels, striders and nautili, covering gear, mounting
 * players and NPCs, where seats sit and where riders are put down. Each Actor keeps an ordered
 * animalPassengers list, and a passenger's position in that list picks its seat. riddenAnimal
 * links the player to its mount. TryUseRideable applies a held item through SetAnimalEquipment, or
 * falls through to MountAnimal. TickAnimalPassengers drops passengers that are no longer valid and
 * repositions the rest each tick. DismountAnimalPassenger teleports the player to a spot chosen by
 * SafeLlamaDismount, or queues an NPC in happyDetachedNpcs or restores it.
 */
using System;
using System.Linq;
using UnityEngine;

public sealed partial class MinecraftEntityWorld
{
	public int AnimalJumpCooldown
	{
		get
		{
			if (!IsRidingAnimal) return 0;
			// Not riding gives 0; nautili report nautilusDash, and every other mount reports
			// camelDashTicks.
			return IsNautilus(riddenAnimal.definition.id) ? riddenAnimal.nautilusDash : riddenAnimal.camelDashTicks;
		}
	}

	public float AnimalJumpScale
	{
		get
		{
			if (!IsRidingAnimal) return 0;
			if (!IsNautilus(riddenAnimal.definition.id)) return riddenAnimal.mountJumpScale;
			// Below 10 the scale rises 0.1 per tick after the first (5 gives 0.4); from 10 it
			// decays from 1.0 toward 0.8 (10 and 11 give 1.0, 12 gives 0.9, 14 gives 0.85).
			return riddenAnimal.nautilusJump >= 10
				? .8f + 2f / Mathf.Max(1, riddenAnimal.nautilusJump - 10) * .1f
				: Mathf.Max(0, riddenAnimal.nautilusJump - 1) * .1f;
		}
	}

	public void SetAnimalRiderInput(SchoolMinecraft.MinecraftInput input) { animalRiderInput = input; }

	public static bool IsEquine(string id)
	{
		return id == "minecraft:horse" || id == "minecraft:donkey" || id == "minecraft:mule" ||
		       id == "minecraft:skeleton_horse" || id == "minecraft:zombie_horse";
	}

	public static bool IsCamel(string id)
	{
		return id == "minecraft:camel" || id == "minecraft:camel_husk";
	}

	public static bool IsRideableAnimal(string id)
	{
		return IsEquine(id) || IsCamel(id) || id == "minecraft:strider" ||
		       id == "minecraft:nautilus" || id == "minecraft:zombie_nautilus";
	}

	public static bool IsChestedAnimal(string id) { return id == "minecraft:donkey" || id == "minecraft:mule"; }

	public static bool AnimalHasArmorSlot(string id)
	{
		return id == "minecraft:horse" || id == "minecraft:zombie_horse" ||
		       id == "minecraft:nautilus" || id == "minecraft:zombie_nautilus";
	}

	public static bool AnimalArmorFits(Actor a, MinecraftItemStack item)
	{
		// A null or empty item counts as fitting, so clearing armor always passes this check.
		if (item == null || item.IsEmpty) return true;
		if (!AnimalHasArmorSlot(a.definition.id)) return false;
		// Nautilus ids need an id ending in _nautilus_armor, while other armored mounts need
		// _horse_armor, compared ordinally.
		return a.definition.id.Contains("nautilus")
			? item.id.EndsWith("_nautilus_armor", StringComparison.Ordinal)
			: item.id.EndsWith("_horse_armor", StringComparison.Ordinal);
	}

	public void SetAnimalEquipment(Actor a, bool saddle, MinecraftItemStack armor)
	{
		if (a == null) return;
		a.mountSaddle = saddle;
		// A null armor becomes an empty stack, so mountArmor is never null after this call.
		a.mountArmor = armor == null ? new MinecraftItemStack() : armor;
		// Substring(10) drops the 10-character "minecraft:" prefix, and the first underscore part
		// is the tier: "minecraft:diamond_horse_armor" gives "diamond".
		var tier = a.mountArmor.IsEmpty ? null : a.mountArmor.id.Substring(10).Split('_')[0];
		// An unrecognised tier or no armor gives 0 armor, and only diamond and netherite add
		// toughness.
		a.health.armor = tier == "leather" ? 3 : tier == "copper" ? 4 : tier == "iron" ? 5 :
			tier == "golden" ? 7 : tier == "diamond" ? 11 : tier == "netherite" ? 19 : 0;
		a.health.toughness = tier == "diamond" ? 2 : tier == "netherite" ? 3 : 0;
		// Nautili start at 0.3 knockback resistance and netherite adds 0.1, so a netherite
		// nautilus gets 0.4 and a netherite horse 0.1.
		a.health.knockbackResistance = (IsNautilus(a.definition.id) ? 0.3f : 0) + (tier == "netherite" ? 0.1f : 0);
		// This repeats the table for nautilus ids with leather mapped to 0, so leather gives a
		// nautilus no armor.
		if (a.definition.id.Contains("nautilus"))
			a.health.armor = tier == "copper" ? 4 : tier == "iron" ? 5 : tier == "golden" ? 7 :
				tier == "diamond" ? 11 : tier == "netherite" ? 19 : 0;
	}

	/// <summary>
	/// Only arguments that carry a value are applied, and all others leave the animal unchanged.
	/// </summary>
	public void SetMountData(Actor a, bool? tamed = null, bool? saddle = null, bool? chest = null,
		int? temper = null, int? variant = null, long? lastPoseTick = null)
	{
		// Null or non-rideable actors are ignored silently.
		if (a == null || !IsRideableAnimal(a.definition.id)) return;
		// A camel always ends up tamed whenever tamed is passed, even as false.
		if (tamed.HasValue) a.mountTamed = tamed.Value || IsCamel(a.definition.id);
		// The saddle goes through SetAnimalEquipment with the current armor, so the armor stats
		// are recomputed as well.
		if (saddle.HasValue) SetAnimalEquipment(a, saddle.Value, a.mountArmor);
		if (chest.HasValue && IsChestedAnimal(a.definition.id)) a.mountChest = chest.Value;
		// The range check runs after tamed, saddle and chest have been applied, so a bad temper
		// throws with those changes already made.
		if (temper.HasValue && (temper < 0 || temper > 100))
			throw new MinecraftCommandException("Temper must be 0 through 100");
		if (temper.HasValue) a.mountTemper = temper.Value;
		if (variant.HasValue && a.definition.id == "minecraft:horse")
		{
			// The low byte is the coat variant and the next byte is the markings, each clamped:
			// 0x0203 gives variant 3 and markings 2.
			a.mountVariant = Mathf.Clamp(variant.Value & 255, 0, 6);
			a.horseMarkings = Mathf.Clamp(variant.Value >> 8 & 255, 0, 4);
		}
		if (lastPoseTick.HasValue && IsCamel(a.definition.id))
		{
			// A negative value means sitting, and its magnitude is how many ticks ago the pose
			// changed: age 500 with -40 gives sitting and camelLastPoseTick 460.
			a.camelSitting = lastPoseTick.Value < 0;
			a.camelLastPoseTick = a.age - Math.Max(0, Math.Abs(lastPoseTick.Value));
			RefreshCamelDimensions(a);
		}
	}

	/// <summary>
	/// Sneaking on a tamed mount opens its inventory first. Otherwise the held item is tried in
	/// this order: saddle, shear armor, shear saddle, equip armor, add chest, and anger an untamed
	/// equine. If none applies, the player tries to mount. Returns true when the click was
	/// consumed.
	/// </summary>
	public bool TryUseRideable(Actor a, int slot)
	{
		if (a == null || !IsRideableAnimal(a.definition.id) || a.IsBaby) return false;
		var item = inventory.GetSlot(slot);
		var sneaking = motor.isSneaking;
		// Shears are excluded so that a sneaking player holding shears still reaches the shearing
		// branches below.
		if (a.mountTamed && sneaking && a.definition.id != "minecraft:strider" &&
		    item.id != "minecraft:shears") { OpenAnimalInventory(a); return true; }
		if (!item.IsEmpty)
		{
			// Striders take a saddle without being tamed.
			if (item.id == "minecraft:saddle" && !a.mountSaddle &&
			    (a.mountTamed || a.definition.id == "minecraft:strider"))
			{
				SetAnimalEquipment(a, true, a.mountArmor);
				if (!manager.isCreative) inventory.Remove(slot);
				// Equines share the horse sound, while other mounts use their id without the
				// prefix, for example "entity.camel.saddle".
				MinecraftAudio.PlayAt("entity." + (IsEquine(a.definition.id) ? "horse" :
					a.definition.id.Substring(10)) + ".saddle", a.health.FeetPosition);
				motor.TriggerSwing();
				return true;
			}
			// Armor is sheared before the saddle, so one use removes only the armor. Binding curse
			// blocks this outside creative mode.
			if (item.id == "minecraft:shears" && !a.mountRidden && !a.mountArmor.IsEmpty &&
			    (manager.isCreative || a.mountArmor.GetEnchantment("binding_curse") == 0))
			{
				// The removed stack is kept before it is replaced, so the item dropped is the
				// armor that was on the animal.
				var taken = a.mountArmor;
				SetAnimalEquipment(a, a.mountSaddle, new MinecraftItemStack());
				MinecraftDroppedItem.SpawnAt(inventory, taken, a.health.FeetPosition);
				if (!manager.isCreative) inventory.DamageSlot(slot);
				MinecraftAudio.PlayAt(a.definition.id.Contains("nautilus")
					? "item.armor.unequip_nautilus" : "item.horse_armor.unequip", a.health.FeetPosition);
				motor.TriggerSwing();
				return true;
			}
			if (item.id == "minecraft:shears" && !a.mountRidden && a.mountSaddle)
			{
				SetAnimalEquipment(a, false, a.mountArmor);
				MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack("saddle", 1), a.health.FeetPosition);
				if (!manager.isCreative) inventory.DamageSlot(slot);
				MinecraftAudio.PlayAt("item.saddle.unequip", a.health.FeetPosition);
				motor.TriggerSwing();
				return true;
			}
			if (a.mountTamed && a.mountArmor.IsEmpty && AnimalArmorFits(a, item))
			{
				// A one-count clone goes on the animal, which keeps the held stack's count out of
				// mountArmor.
				var one = item.Clone(); one.count = 1;
				SetAnimalEquipment(a, a.mountSaddle, one);
				if (!manager.isCreative) inventory.Remove(slot);
				MinecraftAudio.PlayAt(a.definition.id.Contains("nautilus")
					? "item.armor.equip_nautilus" : "entity.horse.armor", a.health.FeetPosition);
				motor.TriggerSwing();
				return true;
			}
			if (a.mountTamed && IsChestedAnimal(a.definition.id) && !a.mountChest && item.id == "minecraft:chest")
			{
				a.mountChest = true;
				if (!manager.isCreative) inventory.Remove(slot);
				MinecraftAudio.PlayAt("entity." + a.definition.id.Substring(10) + ".chest", a.health.FeetPosition);
				motor.TriggerSwing();
				return true;
			}
			// On an untamed equine, any held item that matched no branch above makes it angry and
			// consumes the click.
			if (!a.mountTamed && IsEquine(a.definition.id))
			{
				MountAngry(a);
				return true;
			}
		}
		// && binds tighter than ||, so mounting is refused while sneaking, on an untamed skeleton
		// horse or nautilus, or on an unsaddled strider.
		if (sneaking || a.definition.id == "minecraft:skeleton_horse" && !a.mountTamed ||
		    a.definition.id.Contains("nautilus") && !a.mountTamed ||
		    a.definition.id == "minecraft:strider" && !a.mountSaddle) return false;
		return MountAnimal(a.health);
	}

	public void OpenAnimalInventory(Actor a)
	{
		// The menu component is added to this object the first time it is needed and reused after
		// that.
		if (a == null || a.IsBaby || !a.mountTamed || a.definition.id == "minecraft:strider") return;
		var menu = GetComponent<MinecraftPassiveMobMenu>();
		if (menu == null) menu = gameObject.AddComponent<MinecraftPassiveMobMenu>();
		menu.Open(a);
	}

	public bool OpenRidingAnimalInventory()
	{
		if (!IsRidingAnimal || !riddenAnimal.mountTamed || riddenAnimal.definition.id == "minecraft:strider")
			return false;
		OpenAnimalInventory(riddenAnimal);
		return true;
	}

	/// <summary>
	/// Camels carry two riders, and every other mount carries one.
	/// </summary>
	int AnimalCapacity(Actor a) { return IsCamel(a.definition.id) ? 2 : 1; }

	/// <summary>
	/// Every other kind of ride is left first, so the player is on at most one mount. The new
	/// passenger is appended, so on a camel that already carries an NPC the player takes the rear
	/// seat.
	/// </summary>
	public bool MountAnimal(MinecraftNpcHealth npc)
	{
		var a = FindActor(npc);
		if (a == null || !IsRideableAnimal(a.definition.id) || a.IsBaby || !npc.IsAvailable || npc.IsMounted ||
		    manager.isSpectator || stats.IsDead || a.animalPassengers.Count >= AnimalCapacity(a)) return false;
		GetComponent<MinecraftCushions>()?.Dismount();
		DismountAnimal();
		DismountLlama();
		DismountHappyGhast();
		GetComponent<MinecraftBoats>()?.Dismount();
		GetComponent<MinecraftRails>()?.Dismount();
		a.animalPassengers.Add(new HappyPassenger { player = true });
		riddenAnimal = a;
		a.mountRidden = true;
		a.mountLastJump = false;
		a.mountJumpTicks = 0;
		// Jump state is reset so a charge from an earlier ride does not carry over.
		a.mountJumpScale = 0;
		UpdateAnimalRiderPosition();
		return true;
	}

	public bool MountAnimalNpc(Actor a, MinecraftNpcHealth npc)
	{
		if (a == null || !IsRideableAnimal(a.definition.id) || a.IsBaby || a.health == null ||
		    !a.health.IsAvailable || npc == null || !npc.IsAvailable || npc.IsMounted ||
		    npc == a.health || npc.EntityId == "minecraft:warden" || IsBoss(npc.EntityId) ||
		    a.animalPassengers.Count >= AnimalCapacity(a)) return false;
		// This climbs the chain of carriers above a, one actor whose passengers include the
		// current NPC at a time. If npc is anywhere in that chain, mounting it on a would make a
		// loop, so it is refused.
		for (var ancestor = a; ancestor != null;
		     ancestor = actors.FirstOrDefault(v => v.animalPassengers.Any(x => x.npc == ancestor.health)))
			if (ancestor.health == npc) return false;
		// feetOffset is the distance from the NPC's pivot to its feet, so placement can put the
		// feet on the seat.
		var p = new HappyPassenger { npc = npc,
			feetOffset = npc.transform.position.y - npc.FeetPosition.y, initialFeet = npc.FeetPosition };
		npc.IsMounted = true;
		foreach (var pose in npc.GetComponentsInChildren<MinecraftEntityPose>(true)) pose.SetSeated(true);
		// This disables the NPC's own-assembly behaviours other than health, poses, billboard and
		// command entity, recording each one's enabled state in p.behaviours.
		foreach (var b in npc.GetComponentsInChildren<MonoBehaviour>(true))
			if (b != npc && !(b is Billboard) && !(b is MinecraftEntityPose) && !(b is MinecraftCommandEntity) &&
			    b.GetType().Assembly == typeof(MinecraftNpcHealth).Assembly)
			{ p.behaviours[b] = b.enabled; b.enabled = false; }
		// The agent's enabled state, path, destination and stopped flag are saved before it is
		// disabled. Destination is only read when the agent is on the navmesh.
		p.agent = npc.GetComponent<UnityEngine.AI.NavMeshAgent>();
		if (p.agent != null)
		{
			p.agentEnabled = p.agent.enabled;
			p.hadPath = p.agent.enabled && p.agent.isOnNavMesh && p.agent.hasPath;
			if (p.agent.enabled && p.agent.isOnNavMesh)
			{ p.destination = p.agent.destination; p.stopped = p.agent.isStopped; }
			p.agent.enabled = false;
		}
		a.animalPassengers.Add(p);
		a.mountRidden = true;
		PositionAnimalPassengers(a, false);
		return true;
	}

	/// <summary>
	/// With render true, feet and rotation are interpolated by motor.RenderAlpha for a smooth
	/// frame, and with false the live transform is used. Heights are in blocks and scaled by
	/// unitsPerBlock.
	/// </summary>
	Vector3 AnimalSeat(Actor a, int index, bool render)
	{
		float alpha = render ? motor.RenderAlpha : 1;
		var feet = render ? Vector3.Lerp(a.renderPrevious, a.renderCurrent, alpha) : a.health.FeetPosition;
		var rotation = render ? Quaternion.Slerp(a.rotationPrevious, a.rotationCurrent, alpha) :
			a.health.transform.rotation;
		float height = a.definition.id == "minecraft:donkey" ? 1.1125f : a.definition.id == "minecraft:mule" ? 1.2125f :
			a.definition.undead && IsEquine(a.definition.id) ? 1.31875f :
			a.definition.id == "minecraft:strider" ? a.Height + 0.24f * Mathf.Cos((a.walk - a.walkSpeed * (1 - alpha)) * 1.5f) *
				Mathf.Min(0.25f, Mathf.Lerp(a.walkSpeedOld, a.walkSpeed, alpha)) :
			a.definition.id.Contains("nautilus") ? 1.1375f : 1.44375f;
		float forward = 0;
		if (IsCamel(a.definition.id))
		{
			height = CamelSeatHeight(a, index == 0, alpha);
			// The front camel rider sits 0.5 blocks forward and the rear rider 0.7 back, at a
			// height from CamelSeatHeight.
			forward = index == 0 ? .5f : -.7f;
		}
		else if (IsEquine(a.definition.id))
		{
			// Rearing lifts the seat and moves it back: a full rear of 1 adds 0.15 up and moves it
			// 0.7 back.
			float rear = Mathf.Lerp(a.mountRearOld, a.mountRear, alpha);
			height += .15f * rear;
			forward -= .7f * rear;
		}
		// The result sits 0.6 below the seat, so a horse gives 0.84375 blocks above its feet. NPC
		// placement adds the 0.6 back.
		height -= .6f;
		return feet + (Vector3.up * height + rotation * Vector3.forward * forward) * motor.unitsPerBlock;
	}

	public void UpdateAnimalRiderPosition()
	{
		if (!IsRidingAnimal) { riddenAnimal = null; return; }
		int index = riddenAnimal.animalPassengers.FindIndex(p => p.player);
		if (index >= 0) motor.SetRidingPosition(AnimalSeat(riddenAnimal, index, true));
	}

	void PositionAnimalPassengers(Actor a, bool render)
	{
		for (int index = 0; index < a.animalPassengers.Count; index++)
		{
			var p = a.animalPassengers[index];
			if (p.player)
			{
				// The player's seat is only moved in render mode and only on the player's own
				// mount, so tick-mode calls skip it.
				if (render && riddenAnimal == a) motor.SetRidingPosition(AnimalSeat(a, index, true));
				continue;
			}
			if (p.npc == null) continue;
			var position = AnimalSeat(a, index, render) + Vector3.up * .6f * motor.unitsPerBlock;
			p.npc.transform.position = position + Vector3.up * p.feetOffset;
			var ride = FindActor(p.npc);
			// Clearing motionReady and interpolation keeps the passenger's own movement from
			// blending against this teleport.
			if (ride != null) { ride.motionReady = false; ResetInterpolation(ride); }
		}
	}

	public void TickAnimalPassengers()
	{
		// Both loops run over snapshots, because dismounting removes from the lists being walked.
		foreach (var a in actors.ToArray())
		{
			foreach (var p in a.animalPassengers.ToArray())
				if (a.health == null || !a.health.IsAvailable || (!p.player && (p.npc == null || !p.npc.IsAvailable)))
					DismountAnimalPassenger(a, p);
			a.mountRidden = a.animalPassengers.Count > 0;
			if (a.mountRidden) PositionAnimalPassengers(a, false);
		}
		// The player gets off on sneak input, death or entering spectator mode.
		if (IsRidingAnimal && (animalRiderInput.sneak || stats.IsDead || manager.isSpectator)) DismountAnimal();
	}

	public void DismountAnimal()
	{
		if (riddenAnimal == null) return;
		var a = riddenAnimal;
		// With no player passenger, only the stale riddenAnimal reference is cleared.
		var p = a.animalPassengers.FirstOrDefault(x => x.player);
		if (p != null) DismountAnimalPassenger(a, p);
		else riddenAnimal = null;
	}

	public bool DismountAnimalNpc(MinecraftNpcHealth npc)
	{
		foreach (var a in actors)
		{
			var p = a.animalPassengers.FirstOrDefault(x => x.npc == npc);
			if (p != null) { DismountAnimalPassenger(a, p); return true; }
		}
		return false;
	}

	void DismountAnimalPassenger(Actor a, HappyPassenger p)
	{
		a.animalPassengers.Remove(p);
		a.mountRidden = a.animalPassengers.Count > 0;
		if (p.player)
		{
			// The player is moved to a clear spot beside the animal, or stays at its own position
			// if none is found.
			var safe = SafeLlamaDismount(a);
			riddenAnimal = null;
			motor.Teleport(safe);
			return;
		}
		if (p.npc == null) return;
		p.npc.IsMounted = false;
		foreach (var pose in p.npc.GetComponentsInChildren<MinecraftEntityPose>(true)) pose.SetSeated(false);
		// Living NPCs that were not spawned at runtime stay flagged as mounted and are queued with
		// their feet and body box in blocks. Others are restored at once.
		if (!p.npc.IsDead && !p.npc.IsRuntimeSpawned)
		{
			p.npc.IsMounted = true;
			var bounds = p.npc.BodyBounds;
			happyDetachedNpcs.Add(new HappyDetachedNpc {
				passenger = p, feet = motor.ToBlocks(p.npc.FeetPosition),
				box = new SchoolMinecraft.DBox(motor.ToBlocks(bounds.min), motor.ToBlocks(bounds.max)) });
		}
		else RestoreHappyNpc(p);
	}

	public void RemoveAnimalPassengers(Actor a)
	{
		if (a == null) return;
		foreach (var p in a.animalPassengers.ToArray()) DismountAnimalPassenger(a, p);
	}

	/// <summary>
	/// Gear drops only when the mob_drops rule is on, but it is cleared in every case, so the same
	/// gear cannot drop twice.
	/// </summary>
	void DropAnimalEquipment(Actor a)
	{
		if (!IsRideableAnimal(a.definition.id)) return;
		RemoveAnimalPassengers(a);
		if (MinecraftCommandRules.GetBool("mob_drops"))
		{
			if (a.mountSaddle) Drop(a, "saddle", 1);
			if (a.mountChest) Drop(a, "chest", 1);
			if (!a.mountArmor.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, a.mountArmor, a.health.FeetPosition);
			if (a.mountStorage != null)
				foreach (var item in a.mountStorage)
					if (item != null && !item.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, item, a.health.FeetPosition);
		}
		a.mountSaddle = a.mountChest = false;
		a.mountArmor = new MinecraftItemStack();
		if (a.mountStorage != null)
			for (int i = 0; i < a.mountStorage.Length; i++) a.mountStorage[i] = new MinecraftItemStack();
	}

	bool AnimalPlayerControls(Actor a)
	{
		// Only a saddled mount whose front seat holds the player is steered by the player.
		return riddenAnimal == a && a.mountSaddle && a.animalPassengers.Count > 0 && a.animalPassengers[0].player;
	}
	public bool TryBoostAnimal(int slot)
	{
		if (!IsRidingAnimal || riddenAnimal.definition.id != "minecraft:strider" ||
		    inventory.GetSlot(slot).id != "minecraft:warped_fungus_on_a_stick") return false;
		var a = riddenAnimal;
		// While a boost is running, the use is consumed without costing durability.
		if (a.striderBoostDuration > 0) return true;
		a.striderBoostTicks = 0;
		// The int Range excludes its upper bound, so the boost lasts 140 to 980 ticks.
		a.striderBoostDuration = UnityEngine.Random.Range(140, 981);
		if (!manager.isCreative)
		{
			inventory.DamageSlot(slot);
			// A stick used up by damage becomes a fishing rod.
			if (inventory.GetSlot(slot).IsEmpty)
				inventory.SetSlot(slot, new MinecraftItemStack("fishing_rod", 1));
		}
		return true;
	}

	/// <summary>
	/// Eight directions around the animal's yaw are tried, sides first, then behind, front and
	/// diagonals. A candidate needs an unobstructed horizontal move and ground within the fall
	/// probe. If no direction passes, the player's current position is returned.
	/// </summary>
	Vector3 SafeLlamaDismount(Actor llama)
	{
		var fallback = transform.position;
		if (motor.Simulation == null || motor.World == null || llama?.health == null) return fallback;
		var old = motor.ToBlocks(fallback);
		// The player's box is 0.6 wide and 1.8 tall in blocks.
		var box = new SchoolMinecraft.DBox(old - new SchoolMinecraft.DVec(.3, 0, .3), old + new SchoolMinecraft.DVec(.3, 1.8, .3));
		var feet = motor.ToBlocks(llama.health.FeetPosition);
		// This is half the animal's width plus half the player's plus a 0.05 margin, so an animal
		// width of 1.4 gives 1.05.
		double width = llama.definition.width * .5 + .3 + .05;
		foreach (float relative in new[] { 90f, -90f, 180f, 0f, 135f, -135f, 45f, -45f })
		{
			var direction = Quaternion.Euler(0, llama.health.transform.eulerAngles.y + relative, 0) * Vector3.forward;
			var request = new SchoolMinecraft.DVec(feet.x + direction.x * width - old.x, 0,
				feet.z + direction.z * width - old.z);
			shapes.Clear();
			motor.World.GetShapes(box.Expand(request), shapes);
			var resolved = SchoolMinecraft.MinecraftPhysics.Resolve(box, request, shapes);
			// Any shortening of the horizontal move means the path is blocked.
			if ((resolved - request).LengthSquared > 1e-8) continue;
			var raised = box.Move(resolved);
			// The ground probe reaches at least 4 blocks down, or the animal's height plus 1 if
			// that is larger.
			var fall = new SchoolMinecraft.DVec(0, -Math.Max(4f, llama.Height + 1f), 0);
			shapes.Clear();
			motor.World.GetShapes(raised.Expand(fall), shapes);
			var down = SchoolMinecraft.MinecraftPhysics.Resolve(raised, fall, shapes);
			// If the full fall was travelled, no ground was found.
			if (down.y <= fall.y) continue;
			// The small deflation keeps faces that only touch from counting as overlaps.
			var landed = raised.Move(down).Deflate(1e-6);
			bool blocked = false;
			foreach (var shape in shapes) blocked |= landed.Intersects(shape);
			// The 1e-5 lift places the player just above the ground it landed on.
			if (!blocked) return motor.ToWorld(old + resolved + down + new SchoolMinecraft.DVec(0, 1e-5, 0));
		}
		return fallback;
	}
}
