/*
 * Runs the per-tick behaviour of piglins, rabbits, skeletons in powder snow and the
 * evoker/vex/ravager raid mobs, all as members of the entity world that share its actor list,
 * player motor, inventory and block world. Tick methods choose a goal and desired direction, then
 * hand off to shared movement helpers such as CompanionMove or the raid-specific tick methods.
 * Piglin gold flows in one direction: picked up or handed over into the offhand, admired for a
 * countdown, then exchanged through the weighted barter table. Conversions replace an actor
 * through ConvertSimpleMob and copy over the gear that should survive.
 */
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour {
	/// <summary>
	/// Makes up to 10 tries at a point min to max blocks from the actor, within ±90° of the
	/// direction pointing away from the target. Each point is snapped to the navmesh within 2
	/// blocks and must pass SafeDestination. If every try fails, the actor's own feet position is
	/// returned, so the caller stays put.
	/// </summary>
	Vector3 PiglinSpearRetreat(Actor a, Vector3 target, float min, float max) {
		Vector3 away = (a.health.FeetPosition - target).normalized;
		for (int i = 0; i < 10; i++) { NavMeshHit hit; if (NavMesh.SamplePosition(a.health.FeetPosition + Quaternion.Euler(0, Random.Range(-90f, 90f), 0) * away * Random.Range(min, max) * motor.unitsPerBlock, out hit, 2 * motor.unitsPerBlock, NavMesh.AllAreas) && SafeDestination(a, hit.position)) return hit.position; }
		return a.health.FeetPosition;
	}
	/// <summary>
	/// A four-state machine advanced once per call: 0 starts charging, 1 counts charge ticks, 2
	/// waits out a random delay, and any other value fires and resets to 0.
	/// </summary>
	void TickPiglinCrossbow(Actor a, Vector3 target) {
		if (a.CrossbowState == 0) {
			a.CrossbowState = 1;
			a.CrossbowUseTicks = 0;
			// Quick Charge shortens the charge by 5 ticks per level, with a floor of 1. For
			// example, level 3 gives 25 - 15 = 10 ticks.
			a.CrossbowChargeDuration = Mathf.Max(1, 25 - 5 * a.WildlifeWeapon.GetEnchantment("quick_charge"));
		}
		else if (a.CrossbowState == 1) {
			a.CrossbowUseTicks++;
			// These sounds play only if the charge lasts long enough to reach ticks 5 and 13. A
			// 10-tick Quick Charge III load never plays the middle sound.
			if (a.CrossbowUseTicks == 5) MinecraftAudio.PlayAt("item.crossbow.loading_start", a.health.FeetPosition, .5f, 1, null);
			if (a.CrossbowUseTicks == 13) MinecraftAudio.PlayAt("item.crossbow.loading_middle", a.health.FeetPosition, .5f, 1, null);
			// Random.Range with integers excludes the maximum, so the pause before firing is 20 to
			// 39 ticks.
			if (a.CrossbowUseTicks >= a.CrossbowChargeDuration) { a.CrossbowState = 2; a.crossbowAttackDelay = Random.Range(20, 40); MinecraftAudio.PlayAt("item.crossbow.loading_end", a.health.FeetPosition, 1, 1, null); }
		}
		else if (a.CrossbowState == 2) { if (--a.crossbowAttackDelay <= 0) a.CrossbowState = 3; }
		else { ShootPillager(a, target); a.CrossbowState = 0; a.CrossbowUseTicks = 0; }
	}
	/// <summary>
	/// Only scans when mob griefing is enabled. The initial best value is 9 blocks squared, so only
	/// visible, pickable gold ingots within 9 blocks are considered.
	/// </summary>
	void FindPiglinGold(Actor a, ref Vector3 desired) {
		if (!MinecraftCommandRules.GetBool("mob_griefing")) return;
		MinecraftDroppedItem nearest = null; float best = 81 * motor.unitsPerBlock * motor.unitsPerBlock;
		foreach (MinecraftDroppedItem item in MinecraftDroppedItem.All) if (item != null && item.PickupDelayTicks <= 0 && item.stack != null && !item.stack.IsEmpty && item.stack.id == "minecraft:gold_ingot") {
			float distSq = (item.transform.position - a.health.FeetPosition).sqrMagnitude;
			if (distSq < best && Visible(a, item.transform.position)) { best = distSq; nearest = item; }
		}
		if (nearest == null) return;
		// Within about 1.41 blocks (2 squared blocks), one ingot is taken into the offhand and the
		// admire countdown starts. Otherwise the piglin just steers toward the ingot.
		if (best <= 2 * motor.unitsPerBlock * motor.unitsPerBlock) { a.piglinOffhand = nearest.Take(1); if (!a.piglinOffhand.IsEmpty) a.PiglinAdmireTicks = 119; }
		else desired = Direction(a, nearest.transform.position);
	}
	bool TryUsePiglin(Actor a, int slot) {
		// Handing gold over is refused for non-piglins, babies, a piglin already admiring or on
		// admire cooldown, and any held item other than a gold ingot.
		if (a.definition.id != "minecraft:piglin" || a.IsBaby || a.PiglinAdmireTicks > 0 || a.piglinAdmireDisabled > 0 || inventory.GetSlot(slot)?.id != "minecraft:gold_ingot") return false;
		a.piglinOffhand = new MinecraftItemStack("gold_ingot", 1);
		a.PiglinAdmireTicks = 119;
		// Creative players keep their ingot, but the piglin still receives one.
		if (!manager.isCreative) inventory.Remove(slot, 1);
		motor.TriggerSwing();
		return true;
	}
	/// <summary>
	/// Barter table read from MinecraftEntities/piglin-bartering with JsonUtility.
	/// </summary>
	[System.Serializable]
	private sealed class PiglinBarterCatalog {
		/// <summary>
		/// Entries are read in file order. That order fixes which entry each roll lands on.
		/// </summary>
		public PiglinBarterEntry[] entries;
	}
	[System.Serializable]
	private sealed class PiglinBarterEntry {
		/// <summary>
		/// Potion and enchantment are optional. When non-empty, they add potion contents or a
		/// random enchantment level to the dropped stack.
		/// </summary>
		public string id, potion, enchantment;
		/// <summary>
		/// Weight is relative to the sum of all weights. Minimum and maximum bound the stack count
		/// inclusively.
		/// </summary>
		public int weight, minimum, maximum;
	}
	void PiglinBarter(Actor a) {
		// The table is loaded once and cached. If the resource is missing, nothing is cached and
		// the load is retried on the next barter.
		if (piglinBarters == null) {
			TextAsset data = Resources.Load<TextAsset>("MinecraftEntities/piglin-bartering");
			if (data == null) return;
			piglinBarters = JsonUtility.FromJson<PiglinBarterCatalog>(data.text);
		}
		int total = 0;
		foreach (PiglinBarterEntry entry in piglinBarters.entries) total += entry.weight;
		// The weighted pick subtracts each weight until the roll goes negative. With weights 5 and
		// 3 and a roll of 6, the first entry leaves 1, the second leaves -2, and the second entry
		// is chosen. A total weight of 0 drops nothing.
		int roll = Random.Range(0, total);
		foreach (PiglinBarterEntry entry in piglinBarters.entries) {
			roll -= entry.weight;
			if (roll >= 0) continue;
			MinecraftItemStack stack = new MinecraftItemStack(entry.id, Random.Range(entry.minimum, entry.maximum + 1));
			if (!string.IsNullOrEmpty(entry.potion)) stack.components["minecraft:potion_contents"] = "{potion:\"" + entry.potion + "\"}";
			if (!string.IsNullOrEmpty(entry.enchantment)) {
				if (stack.id == "minecraft:book") stack.id = "minecraft:enchanted_book";
				// Enchantment level is 1 to 3. A plain book is turned into an enchanted book
				// first.
				stack.enchantments[entry.enchantment] = Random.Range(1, 4);
			}
			Vector3 origin = a.health.FeetPosition + Vector3.up * SimpleMobEyeHeight(a) * motor.unitsPerBlock;
			// Items are thrown toward the player only when the player is visible and not a
			// spectator. Otherwise they go toward the actor's wander point, raised one block.
			Vector3 target = manager.isSpectator || !Visible(a, PlayerBounds().center) ? a.wander + Vector3.up * motor.unitsPerBlock : transform.position + Vector3.up * motor.unitsPerBlock;
			MinecraftDroppedItem dropped = MinecraftDroppedItem.SpawnAt(inventory, stack, origin, 10);
			// Horizontal throw speed is 0.3 toward the target, with an extra 0.1 upward. The
			// return ensures only one entry is dropped per barter.
			Vector3 velocity = (target - origin).normalized * .3f; if (dropped != null) dropped.SetVelocity(new DVec(velocity.x, velocity.y + .1f, velocity.z)); return;
		}
	}
	void ConvertPiglin(Actor a) {
		// The offhand item is dropped before conversion so it is not lost with the replaced actor.
		if (a.piglinOffhand != null && !a.piglinOffhand.IsEmpty) { MinecraftDroppedItem.SpawnAt(inventory, a.piglinOffhand, a.health.FeetPosition, 10); a.piglinOffhand = null; }
		Actor converted = ConvertSimpleMob(a, "minecraft:zombified_piglin", false);
		if (converted == null) return;
		converted.WildlifeWeapon = a.WildlifeWeapon?.Clone();
		// Armor is rebuilt from a base of 2 plus each copied piece's armor value. This keeps the
		// converted mob's protection matched to the gear it inherits.
		converted.piglinArmor.Clear(); converted.health.armor = 2;
		foreach (MinecraftItemStack armor in a.piglinArmor) { converted.piglinArmor.Add(armor.Clone()); converted.health.armor += armor.Definition?.armor ?? 0; }
		converted.health.GiveEffect("nausea", 200, 0, false);
		MinecraftAudio.PlayAt(a.definition.id == "minecraft:piglin_brute" ? "entity.piglin_brute.converted_to_zombified" : "entity.piglin.converted_to_zombified", converted.health.FeetPosition, 1, 1, null);
	}
	bool DropPiglinLoot(Actor a) {
		if (!IsPiglinFamily(a.definition.id)) return false;
		// Looting only counts when a player recently hit the mob.
		int looting = a.health.RecentlyHitByPlayer ? inventory.Held.GetEnchantment("looting") : 0;
		// The looting bonus is floor(random * looting + 0.5), so Looting II adds 0 to 2 items. A
		// gold ingot needs a recent player hit and a 2.5% chance plus 1% per level.
		if (a.definition.id == "minecraft:zombified_piglin") { Drop(a, "rotten_flesh", Random.Range(0, 2) + Mathf.FloorToInt(Random.value * looting + .5f)); Drop(a, "gold_nugget", Random.Range(0, 2) + Mathf.FloorToInt(Random.value * looting + .5f)); if (a.health.RecentlyHitByPlayer && Random.value < .025f + .01f * looting) Drop(a, "gold_ingot", 1); }
		List<MinecraftItemStack> equipment = new List<MinecraftItemStack>(a.piglinArmor); if (a.WildlifeWeapon != null) equipment.Add(a.WildlifeWeapon);
		// Each armor piece and the weapon drops with an 8.5% chance plus 1% per looting level. It
		// comes with a random damage value below its max durability.
		foreach (MinecraftItemStack item in equipment) if (a.health.RecentlyHitByPlayer && Random.value < .085f + .01f * looting) { MinecraftItemStack drop = item.Clone(); drop.damage = Random.Range(0, Mathf.Max(1, drop.MaxDamage)); MinecraftDroppedItem.SpawnAt(inventory, drop, a.health.FeetPosition, 10); }
		// The offhand item drops whenever present, whether or not a player hit the mob.
		if (a.piglinOffhand != null) MinecraftDroppedItem.SpawnAt(inventory, a.piglinOffhand, a.health.FeetPosition, 10);
		return true;
	}
	void PowderSnowMotion(Actor actor, ref DVec movement) {
		// Has no effect unless the actor's feet are inside powder snow.
		if (!actor.health.SnowFeetInside) return;
		if (actor.health.CanWalkOnPowderSnow && !actor.CommandNoAI) {
			MinecraftPlacedBlock above = GetComponent<MinecraftBlockWorld>().BlockAt(MinecraftBlockWorld.WorldCell(actor.health.FeetPosition) + Vector3Int.up);
			// Walkers on powder snow are lifted only when the cell above has no solid collision.
			// The upward speed is at least 0.42 on the ground or 0.2 in the air.
			if (above == null || above.blockId == "minecraft:powder_snow" || MinecraftBlockCatalog.GetCollisionBoxes(above.blockId, above.state).Count == 0) movement.y = System.Math.Max(movement.y, actor.grounded ? .42 : .2);
		}
		// Horizontal movement is damped to 90% and vertical is scaled by 1.5. The actor's own
		// velocity fields are then cleared, so only this adjusted vector moves it.
		movement = movement.Multiply(.9, 1.5, .9);
		actor.vx = actor.vz = actor.vertical = 0; actor.specialVelocity = Vector3.zero;
	}
	bool TickPowderSnowConversion(Actor actor) {
		if (actor.definition.id != "minecraft:skeleton") return false;
		// Leaving powder snow resets both counters, so affliction starts over on the next entry.
		if (!actor.health.InPowderSnow) { actor.powderAfflictionTicks = -1; actor.powderConversionTicks = -1; return false; }
		// Skeletons in powder snow: seven seconds of affliction, a fifteen-second frozen countdown, then conversion to a stray.
		if (actor.powderConversionTicks >= 0) { if (--actor.powderConversionTicks < 0) { Actor stray = ConvertSimpleMob(actor, "minecraft:stray", false); if (stray != null) MinecraftAudio.PlayAt("entity.skeleton.converted_to_stray", stray.health.FeetPosition, 1, 1, null); return stray != null; } }
		else if (++actor.powderAfflictionTicks >= 140) actor.powderConversionTicks = 300;
		// Returns true only on the tick a stray is actually created.
		return false;
	}
	bool CrossesPowderSnow(Actor actor, DBox box, DVec movement) {
		if (actor.health.InPowderSnow) return true;
		// Tests the segment that starts at the bottom centre of the box and follows this tick's
		// movement.
		DVec bottom = new DVec((box.min.x + box.max.x) * .5, box.min.y, (box.min.z + box.max.z) * .5);
		return GetComponent<MinecraftBlockWorld>().PowderSnowOnSegment(bottom, movement);
	}
	bool TickRabbit(Actor a) {
		// Variant 99 is treated as the killer rabbit.
		float scale = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition; float distance = Vector3.Distance(feet, transform.position) / scale; bool killer = a.rabbitVariant == 99;
		// A hop lasts rabbitJumpDuration ticks. When it ends, the hop counters reset, which lets
		// the idle timer run again.
		if (a.rabbitJumpTicks < a.rabbitJumpDuration) a.rabbitJumpTicks++; else if (a.rabbitJumpDuration > 0) { a.rabbitJumpTicks = a.rabbitJumpDuration = 0; a.rabbitHopStart = -1; }
		if (a.rabbitJumpDelay > 0) a.rabbitJumpDelay--;
		// The carrot cooldown drains by a random 0 to 2 per tick.
		if (a.rabbitCarrotTicks > 0) a.rabbitCarrotTicks = System.Math.Max(0, a.rabbitCarrotTicks - Random.Range(0, 3));
		Vector3 desired = Vector3.zero; float speed = .6f; bool evading = false;
		// Goals are tried in priority order: panic, breeding, tempt, killer attack, then flee,
		// garden or wander. Killer rabbits never panic. Panic needs damage within the last 40
		// ticks whose type has the panic_causes tag.
		if (a.health.LastDamageAge <= 40 && (MinecraftDamageTypes.Get(a.health.LastDamageType ?? "generic")?.Has("panic_causes") ?? false) && !killer) {
				if (!a.panicking) { a.panicking = true; a.wander = PanicDestination(a); }
			// Panic ends once the rabbit is within half a block of its panic destination (0.25
			// squared).
			SetGoal(a, "panic"); desired = Direction(a, a.wander); speed = 2.2f; if ((feet - a.wander).sqrMagnitude < .25f * scale * scale) a.panicking = false;
		}
		else if (AnimalBreedGoal(a, out desired)) speed = .8f;
		else if (!manager.isSpectator && !stats.IsDead && distance < 10 && HoldsFood(a)) {
			// Food-holding rabbits are tempted but do not approach when already within 2.5 blocks.
			SetGoal(a, "tempt"); evading = true; speed = 1; desired = distance < 2.5f ? Vector3.zero : Direction(a, transform.position);
		}
		else if (killer) {
			if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable)) a.mobTarget = null;
			a.HasPlayerTarget = !manager.isCreative && !manager.isSpectator && !stats.IsDead && distance < 16 && Visible(a, transform.position + Vector3.up * motor.EyeHeight * scale);
			// With no player target, a killer rabbit picks the first visible, available wolf
			// within 16 blocks (256 squared).
			if (!a.HasPlayerTarget && a.mobTarget == null) a.mobTarget = actors.FirstOrDefault(n => n.definition.id == "minecraft:wolf" && n.health != null && n.health.IsAvailable && (n.health.FeetPosition - feet).sqrMagnitude < 256 * scale * scale && Visible(a, n.health.BodyBounds.center));
			if (a.HasPlayerTarget || a.mobTarget != null) {
				SetGoal(a, "attack"); speed = 1.4f; Vector3 targetFeet = a.HasPlayerTarget ? transform.position : a.mobTarget.health.FeetPosition; desired = Direction(a, targetFeet);
				// Each hit deals 8 damage and then waits a 20-tick cooldown.
				if ((a.HasPlayerTarget ? WithinMeleeRange(a) : WithinCompanionMelee(a, a.mobTarget.health)) && a.attackCooldown == 0 && Visible(a, a.HasPlayerTarget ? transform.position + Vector3.up * motor.EyeHeight * scale : a.mobTarget.health.BodyBounds.center)) { if (a.HasPlayerTarget) combat.ReceiveNpcAttack(a.health, 8); else a.mobTarget.health.DamageByType(8, feet, "mob_attack", false, a.health, 0); a.attackCooldown = 20; MinecraftAudio.PlayAt("entity.rabbit.attack", feet, 1, 1, null); }
			}
			else desired = CompanionWander(a, a.age % 2 == 0, out evading);
		}
		else {
			Vector3? threat = null; float bestThreat = float.MaxValue;
			// The visible player counts as a threat within 8 blocks. Wolves count within 10 blocks
			// and hostile mobs within 4. Because bestThreat starts at the player's distance, the
			// nearest threat is the one avoided.
			if (!manager.isCreative && !manager.isSpectator && !stats.IsDead && distance < 8 && Visible(a, transform.position + Vector3.up * motor.EyeHeight * scale)) { threat = transform.position; bestThreat = distance; }
			foreach (Actor n in actors) if (n.health != null && n.health.IsAvailable && n != a) {
				float maximum = n.definition.id == "minecraft:wolf" ? 10 : n.definition.hostile ? 4 : 0; if (maximum == 0) continue;
				float nd = Vector3.Distance(n.health.FeetPosition, feet) / scale; if (nd >= maximum || nd >= bestThreat || !Visible(a, n.health.BodyBounds.center)) continue;
				bestThreat = nd; threat = n.health.FeetPosition;
			}
			if (threat.HasValue) { desired = CompanionAvoid(a, threat.Value); speed = 2.2f; }
			else if (RabbitGarden(a, out desired)) speed = .7f;
			else desired = CompanionWander(a, a.age % 2 == 0, out evading);
		}
		// On landing, the next hop waits 10 ticks, or only 3 when fleeing or panicking at speed
		// 2.2.
		if (a.grounded && !a.rabbitWasGrounded) a.rabbitJumpDelay = speed < 2.2f ? 10 : 3;
		bool moving = desired.sqrMagnitude > .0001f;
		if (a.grounded && moving && a.rabbitJumpDelay == 0) {
			// Slow hops rise 0.2 and faster ones 0.3. The rise becomes 0.5 when blocked or when
			// the waypoint is more than half a block up.
			float height = speed <= .6f ? .2f : .3f; if (a.rabbitCollision || a.waypoint.y > feet.y + .5f * scale) height = .5f;
			// Jump Boost adds 0.1 per level. An amplifier of 1 adds 0.2.
			a.vertical = height + .1f * Mathf.Max(0, a.health.Amplifier("jump_boost") + 1);
			// A nearly stationary rabbit gets a small push toward its goal so the hop carries it
			// forward.
			if (a.vx * a.vx + a.vz * a.vz < .01f) { a.vx += desired.x * .1f; a.vz += desired.z * .1f; }
			a.rabbitJumpDuration = 15; a.rabbitJumpTicks = 0; a.rabbitHopStart = a.age; a.rabbitIdleStart = -1;
			MinecraftAudio.PlayAt("entity.rabbit.jump", feet, .4f, ((Random.value - Random.value) * .2f + 1) * .8f, null);
		}
		else if (a.grounded) { desired = Vector3.zero; a.vx = a.vz = 0; }
		a.rabbitWasGrounded = a.grounded;
		if (a.FluidKind != null) {
			a.vertical += .04f; speed = 1.5f;
		}
		CompanionMove(a, desired, speed, evading);
		// When not hopping and not leashed, an idle animation starts every 180 to 219 ticks and
		// lasts 100 ticks.
		if (a.rabbitHopStart < 0 && !MinecraftLeads.IsLeashed(a.health) && --a.rabbitIdleDelay <= 0) { a.rabbitIdleDelay = Random.Range(180, 220); a.rabbitIdleStart = a.age; }
		if (a.rabbitIdleStart >= 0 && a.age - a.rabbitIdleStart > 100) a.rabbitIdleStart = -1;
		TickCompanionAmbient(a, "ambient"); return true;
	}
	bool RabbitGarden(Actor a, out Vector3 desired) {
		desired = Vector3.zero;
		// Requires mob griefing and no carrot cooldown.
		if (!MinecraftCommandRules.GetBool("mob_griefing") || a.rabbitCarrotTicks > 0) return false;
		MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>(); float scale = motor.unitsPerBlock;
		if (a.rabbitGardenDelay > 0) a.rabbitGardenDelay--;
		MinecraftPlacedBlock current = blocks.BlockAt(MinecraftBlockWorld.WorldCell(a.wander));
		// The current carrot target is kept while the goal is raid_garden and the wander cell
		// still holds carrots. Otherwise a new search runs, at most once every 200 to 399 ticks.
		if (a.Goal != "raid_garden" || current == null || current.blockId != "minecraft:carrots") {
			if (a.rabbitGardenDelay > 0) return false;
			a.rabbitGardenDelay = Random.Range(200, 400);
			float best = 16 * 16 * scale * scale; current = null;
			// Only fully grown carrots (age 7) resting on a block tagged supports_crops are
			// eligible. The nearest one within 16 blocks is chosen.
			foreach (MinecraftPlacedBlock candidate in blocks.PlacedBlocks) if (candidate != null && candidate.blockId == "minecraft:carrots" && MinecraftBlockConnections.Value(candidate.state, "age", "") == "7") {
				MinecraftPlacedBlock support = blocks.BlockAt(candidate.cell + Vector3Int.down);
				if (support == null || !MinecraftBlockCatalog.HasTag(support.blockId, "supports_crops")) continue;
				float distance = (candidate.transform.position - a.health.FeetPosition).sqrMagnitude;
				if (distance < best) { best = distance; current = candidate; }
			}
			if (current == null) return false;
			a.wander = MinecraftBlockWorld.CellOrigin(current.cell) + new Vector3(.5f, 0, .5f) * scale;
		}
		SetGoal(a, "raid_garden"); desired = Direction(a, a.wander);
		// Within one block, each bite lowers the crop age by one, for example 7 to 6, and emits a
		// vibration. A crop already at age 0 is removed instead.
		if ((a.wander - a.health.FeetPosition).sqrMagnitude < scale * scale) {
			int age; int.TryParse(MinecraftBlockConnections.Value(current.state, "age", ""), out age);
			if (age <= 0) blocks.RemoveForPriming(current, false, true);
			else { Dictionary<string, string> state = new Dictionary<string, string>(current.state); state["age"] = (age - 1).ToString(); blocks.UpdatePlacedState(current, state, true); MinecraftSculk.Emit(11, a.wander, false, false, a.health, false); }
			// After eating, the rabbit waits 40 carrot ticks and 10 garden ticks before trying
			// again.
			a.rabbitCarrotTicks = 40; a.rabbitGardenDelay = 10; SetGoal(a, "idle");
		}
		return true;
	}
	/// <summary>
	/// Only evoker, vex and ravager are handled by the raid tick.
	/// </summary>
	public static bool IsRaidMob(string id) { return id == "minecraft:evoker" || id == "minecraft:vex" || id == "minecraft:ravager"; }
	void InitializeRaidMob(Actor a) {
		if (a.definition.id == "minecraft:vex") a.WildlifeWeapon = new MinecraftItemStack("minecraft:iron_sword", 1);
		if (a.definition.id == "minecraft:ravager") a.health.knockbackResistance = .75f;
		if (a.definition.id == "minecraft:sheep") {
			int r = Random.Range(0, 100);
			// r below 5 gives black, 5 to 9 gray, 10 to 14 light gray, and 15 to 17 brown. The
			// remaining 82% is pink with a 1-in-500 chance, otherwise white.
			a.SheepColor = r < 5 ? "black" : r < 10 ? "gray" : r < 15 ? "light_gray" : r < 18 ? "brown" : Random.Range(0, 500) == 0 ? "pink" : "white";
		}
	}
	bool TickRaidMob(Actor a) {
		if (!IsRaidMob(a.definition.id)) return false;
		// Mounted raid mobs only set their goal to riding and skip targeting and movement.
		if (a.health.IsMounted) { a.Goal = "riding"; return true; }
		a.body.rotation = Quaternion.identity;
		if (a.definition.id == "minecraft:vex") TickVex(a);
		else {
			// Targets are refreshed before the evoker or ravager tick reads them.
			SelectRaidTarget(a);
			if (a.definition.id == "minecraft:evoker") TickEvoker(a); else TickRavager(a);
		}
		WildlifeAmbient(a); return true;
	}
	void SelectRaidTarget(Actor a) {
		float scale = motor.unitsPerBlock;
		// Evokers use a 12-block range and ravagers 32.
		float range = a.definition.id == "minecraft:evoker" ? 12 : 32;
		// Visibility checks and new searches run on tick 1 and on even ticks.
		bool search = a.age == 1 || a.age % 2 == 0;
		bool currentPlayer = !manager.isCreative && !manager.isSpectator && !stats.IsDead && Vector3.Distance(transform.position, a.health.FeetPosition) <= range * scale;
		if (!currentPlayer) a.HasPlayerTarget = false;
		if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable || Vector3.Distance(a.mobTarget.health.FeetPosition, a.health.FeetPosition) > range * scale)) a.mobTarget = null;
		if (a.HasPlayerTarget || a.mobTarget != null) {
			// The unseen counter rises only on search ticks. Ending a chase therefore takes 150
			// checks for evokers or retaliating mobs and 30 otherwise, which is roughly twice as
			// many ticks.
			if (search) { if (Visible(a, a.HasPlayerTarget ? PlayerBounds().center : a.mobTarget.health.BodyBounds.center)) a.unseenTicks = 0; else if (++a.unseenTicks > (a.definition.id == "minecraft:evoker" || a.wildlifeRetaliating ? 150 : 30)) { a.HasPlayerTarget = false; a.mobTarget = null; a.wildlifeRetaliating = false; } }
			if (a.HasPlayerTarget || a.mobTarget != null) return;
		}
		// A new target is sought on one in five search ticks.
		if (!search || Random.Range(0, 5) != 0) return;
		// A visible player in range is preferred over any mob target.
		if (currentPlayer && Visible(a, PlayerBounds().center)) { a.HasPlayerTarget = true; a.unseenTicks = 0; a.pathAge = 0; return; }
		float best = range * range * scale * scale;
		foreach (Actor n in actors) if (n != a && n.health != null && n.health.IsAvailable) {
			bool villager = n.definition.id == "minecraft:villager" || n.definition.id == "minecraft:wandering_trader";
			if (!villager && n.definition.id != "minecraft:iron_golem") continue;
			// Ravagers skip baby villagers, and only evokers may target mobs they cannot see.
			if (a.definition.id == "minecraft:ravager" && villager && n.IsBaby) continue;
			if (a.definition.id != "minecraft:evoker" && !Visible(a, n.health.BodyBounds.center)) continue;
			float d = (n.health.FeetPosition - a.health.FeetPosition).sqrMagnitude;
			// Candidates more than 4 blocks above or below are ignored. Otherwise the nearest
			// villager, wandering trader or iron golem wins.
			if (Mathf.Abs(n.health.FeetPosition.y - a.health.FeetPosition.y) > 4 * scale || d >= best) continue;
			best = d; a.mobTarget = n; a.unseenTicks = 0; a.pathAge = 0;
		}
	}
	bool RaidHasTarget(Actor a) { return a.HasPlayerTarget || a.mobTarget != null && a.mobTarget.health != null && a.mobTarget.health.IsAvailable; }
	Vector3 RaidTargetFeet(Actor a) { return a.HasPlayerTarget ? transform.position : a.mobTarget == null ? a.health.FeetPosition : a.mobTarget.health.FeetPosition; }
	/// <summary>
	/// For a mob target, aims at the body centre raised by 70% of its half-height.
	/// </summary>
	Vector3 RaidTargetEye(Actor a) { return a.HasPlayerTarget ? transform.position + Vector3.up * motor.EyeHeight * motor.unitsPerBlock : a.mobTarget == null ? a.health.FeetPosition : a.mobTarget.health.BodyBounds.center + Vector3.up * a.mobTarget.health.BodyBounds.extents.y * .7f; }
	public void OnRaidMobDamaged(MinecraftNpcHealth victim, bool playerSource, MinecraftNpcHealth attacker) {
		Actor actor = FindActor(victim); if (actor == null || !IsRaidMob(actor.definition.id) || victim.IsDead) return;
		// Hits from itself, unavailable attackers, illager allies, witches or ravagers do not
		// provoke retaliation.
		if (!playerSource && (attacker == null || attacker == victim || !attacker.IsAvailable || IsIllagerAlly(attacker.EntityId) || attacker.EntityId == "minecraft:witch" || attacker.EntityId == "minecraft:ravager")) return;
		Actor attackerActor = playerSource ? null : WildlifeTarget(attacker);
		actor.HasPlayerTarget = playerSource; actor.mobTarget = attackerActor; actor.wildlifeRetaliating = true; actor.pathAge = 0; actor.unseenTicks = 0;
		// The alert spreads to same-type mobs that have no target of their own. They must lie
		// within the same horizontal range box and 10 blocks vertically.
		foreach (Actor n in actors) if (n != actor && n.definition.id == actor.definition.id && n.health != null && n.health.IsAvailable && !RaidHasTarget(n)) {
			Vector3 delta = n.health.FeetPosition - actor.health.FeetPosition; float range = (actor.definition.id == "minecraft:evoker" ? 12 : 32) * motor.unitsPerBlock;
			if (Mathf.Abs(delta.x) <= range && Mathf.Abs(delta.z) <= range && Mathf.Abs(delta.y) <= 10 * motor.unitsPerBlock) { n.HasPlayerTarget = playerSource; n.mobTarget = attackerActor; n.wildlifeRetaliating = true; n.pathAge = 0; n.unseenTicks = 0; }
		}
	}
	void StartEvokerSpell(Actor a, int spell) {
		// Spell 1 lasts 100 ticks, spell 2 lasts 40, and any other value lasts 60. Warm-up is 40
		// ticks for spell 3 and 20 otherwise.
		a.EvokerSpell = spell; a.evokerWarmup = spell == 3 ? 40 : 20; a.EvokerSpellTicks = spell == 1 ? 100 : spell == 2 ? 40 : 60;
		// Each spell sets its own cooldown: summon 340 ticks, fangs 100, and the remaining spell
		// 140.
		if (spell == 1) a.evokerNextSummon = a.age + 340; else if (spell == 2) a.evokerNextFangs = a.age + 100; else a.evokerNextWololo = a.age + 140;
		MinecraftAudio.PlayAt(spell == 2 ? "entity.evoker.prepare_attack" : spell == 1 ? "entity.evoker.prepare_summon" : "entity.evoker.prepare_wololo", a.health.FeetPosition, 1, 1, null); SetGoal(a, "evoker_cast_spell");
	}
}
