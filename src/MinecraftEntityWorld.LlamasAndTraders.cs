/*
 * Drives per-tick behaviour for llamas and wandering traders, and handles the player using items
 * on passive mobs: milking, stew, shearing, feeding, chests, carpets, menus and riding. Each tick
 * method works out a desired direction and speed through a chain of priorities and then hands both
 * to PassiveMove. The riddenLlama field, the actors list, the player's inventory and the manager's
 * game-mode flags are shared by these paths. The setters clamp script-supplied mob data. The
 * phantom helpers place an anchor point and step a circling target around it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
	void TickLlama(Actor a)
	{
		// The spit cooldown counts down one per tick, and a spit can only fire once it reaches 0.
		if (a.llamaSpitCooldown > 0) a.llamaSpitCooldown--;
		Vector3 feet = a.health.FeetPosition;
		float scale = motor.unitsPerBlock;
		Vector3 desire = Vector3.zero; float speed = 1f;
		if (riddenLlama == a)
		{
			// Sneaking (unless input is blocked), death or spectator mode ends the ride, and the
			// return skips all movement for this tick.
			if ((!manager.InputBlocked && MinecraftOptions.GetKey("sneak")) || stats.IsDead || manager.isSpectator) { DismountLlama(); return; }
			if (!a.llamaTamed)
			{
				// An untamed ridden llama bucks around, picking a new point within 5 blocks once
				// it is within half a block (0.25 = 0.5²) of the old one.
				if ((a.wander - feet).sqrMagnitude < scale * scale * 0.25f) a.wander = RandomDestination(a, 5);
				desire = Direction(a, a.wander); speed = 1.2f;
				// About one tick in 50 makes a taming roll that passes when Range(0,30) < temper,
				// so temper 10 gives 10 chances in 30. Each failure adds 5 temper up to 30, and at
				// 30 the roll always passes because the range tops out at 29.
				if (UnityEngine.Random.Range(0, 50) == 0)
				{
					if (UnityEngine.Random.Range(0, 30) < a.llamaTemper)
					{
						a.llamaTamed = true;
						PassiveParticles(a.health.BodyBounds.center, "heart", 7);
					}
					else
					{
						a.llamaTemper = Math.Min(30, a.llamaTemper + 5);
						DismountLlama();
						Sound(a, "angry");
						PassiveParticles(a.health.BodyBounds.center, "smoke", 7);
					}
				}
			}
		}
		// Every 10 ticks a trader llama with no target takes the nearest visible zombie-family mob
		// within 16 blocks. The limit shrinks to each closer hit, so the closest one wins.
		if (a.definition.id == "minecraft:trader_llama" && !a.llamaEnemyPlayer && a.llamaEnemy == null && a.age % 10 == 0)
		{
			float limit = 16f * 16f * scale * scale;
			foreach (Actor n in actors) if (n != a && n.health != null && n.health.IsAvailable && IsZombieFamily(n.definition.id))
			{
				float d = (n.health.FeetPosition - feet).sqrMagnitude;
				if (d < limit && Visible(a, n.health.BodyBounds.center)) { limit = d; a.llamaEnemy = n.health; }
			}
		}
		// A player target counts only while the player is alive and in neither creative nor
		// spectator mode.
		bool hasTarget = a.llamaEnemyPlayer ? (!manager.isCreative && !manager.isSpectator && !stats.IsDead) : (a.llamaEnemy != null && a.llamaEnemy.IsAvailable);
		if (hasTarget)
		{
			Vector3 targetPoint = a.llamaEnemyPlayer ? PlayerBounds().center : a.llamaEnemy.BodyBounds.center;
			float blocks = (targetPoint - feet).magnitude / scale;
			if (blocks > 40)
			{
				a.llamaEnemy = null; a.llamaEnemyPlayer = false;
			}
			else
			{
				SetGoal(a, "spit");
				// Beyond 20 blocks the llama closes in; nearer, it stands and turns by at most 30
				// degrees per tick.
				desire = blocks > 20 ? Direction(a, targetPoint) : Vector3.zero;
				speed = 1.25f;
				Vector3 look = targetPoint - feet; look.y = 0;
				if (look.sqrMagnitude > 0.001f) a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(look), 30);
				// A spit clears the target, so the llama must acquire one again before its next
				// spit, 40 ticks later at the earliest.
				if (a.llamaSpitCooldown == 0 && Visible(a, targetPoint))
				{
					SpawnLlamaSpit(a, targetPoint);
					a.llamaSpitCooldown = 40;
					a.llamaEnemy = null; a.llamaEnemyPlayer = false;
				}
			}
		}
		else if (riddenLlama != a)
		{
			// A leashed llama never follows a caravan. The head is released if it is gone or its
			// own chain no longer leads to a leash.
			bool leashed = GetComponent<MinecraftLeads>() != null && MinecraftLeads.IsLeashed(a.health);
			if (leashed || a.caravanHead != null && (a.caravanHead.health == null || !a.caravanHead.health.IsAvailable || !CaravanLeashed(a))) a.caravanHead = null;
			if (!leashed && a.caravanHead == null && a.age % 2 == 0)
			{
				// Candidates are sorted nearest first and exclude llamas that already have a
				// follower, so each llama heads at most one follower. The first one within 9
				// blocks horizontally and 4 vertically, at least 2 blocks away (sqrMagnitude < 4),
				// and whose chain is leashed is taken.
				foreach (Actor n in actors.Where(n => n != a && IsLlamaKind(n.definition.id) && n.health != null && n.health.IsAvailable && !actors.Any(t => t.caravanHead == n)).OrderBy(n => (n.health.FeetPosition - feet).sqrMagnitude))
				{
					Vector3 delta = (n.health.FeetPosition - feet) / scale;
					if (Mathf.Abs(delta.x) > 9 || Mathf.Abs(delta.z) > 9 || Mathf.Abs(delta.y) > 4 || delta.sqrMagnitude < 4) continue;
					if (CaravanLeashed(n)) { a.caravanHead = n; a.caravanSpeed = 2.1f; break; }
				}
			}
			if (a.caravanHead != null)
			{
				Vector3 delta = a.caravanHead.health.FeetPosition - feet; float d = delta.magnitude / scale;
				// Beyond 26 blocks speed grows ×1.2 per tick while it is at most 3 (2.1 → 2.52 →
				// 3.02). After that, 40 far ticks pass before the head is dropped.
				if (d > 26)
				{
					if (a.caravanSpeed <= 3) { a.caravanSpeed *= 1.2f; a.caravanFarTicks = 40; }
					else if (--a.caravanFarTicks <= 0) a.caravanHead = null;
				}
				if (a.caravanHead != null)
				{
					// Aims at the point 2 blocks short of the head along the line between them, so
					// the follower stops 2 blocks behind.
					desire = d > 2 ? Direction(a, feet + delta.normalized * (d - 2) * scale) : Vector3.zero;
					speed = a.caravanSpeed; SetGoal(a, "caravan");
				}
			}
			if (a.caravanHead == null)
			{
				// Panic lasts 40 ticks after damage or while burning. A new flee point is chosen
				// when panic starts or when the llama is within one block of the current one.
				if (a.health.LastDamageAge <= 40 || a.health.IsBurning)
				{
					if (a.Goal != "panic" || (a.wander - feet).sqrMagnitude < scale * scale) a.wander = PanicDestination(a);
					SetGoal(a, "panic"); desire = Direction(a, a.wander); speed = a.definition.id == "minecraft:trader_llama" ? 2f : 1.2f;
				}
				else if (AnimalBreedGoal(a, out desire)) speed = 1f;
				else
				{
					// Tempting needs hay in either hand within 10 blocks (4 × 25 = 100 = 10²). The
					// llama approaches until it is 2.5 blocks away.
					if (!manager.isSpectator && (inventory.Held.id == "minecraft:hay_block" || inventory.Offhand.id == "minecraft:hay_block") && (transform.position - feet).sqrMagnitude < (4f * 25f) * scale * scale)
					{
						SetGoal(a, "tempt"); desire = Vector3.Distance(transform.position, feet) > 2.5f * scale ? Direction(a, transform.position) : Vector3.zero; speed = 1.25f;
					}
					else desire = PassiveGoals(a, a.age % 2 == 0, Vector3.Distance(transform.position, feet) / scale, out speed, out _);
				}
			}
		}
		PassiveMove(a, desire, speed);
		if (riddenLlama == a)
		{
			// Seats the rider 0.77 blocks above the feet and 0.3 blocks behind the llama's facing.
			motor.SetRidingPosition(a.health.FeetPosition + Vector3.up * .77f * scale - a.health.transform.forward * .3f * scale);
		}
	}
	public void DismountLlama()
	{
		// A llama without health just clears the riding state without teleporting the player.
		Actor a = riddenLlama; if (a?.health == null) { riddenLlama = null; return; }
		Vector3 target = SafeLlamaDismount(a); riddenLlama = null; motor.Teleport(target);
	}
	public bool OpenRidingLlamaInventory()
	{
		if (!IsRidingLlama || !riddenLlama.llamaTamed) return false;
		PassiveMenu().Open(riddenLlama);
		return true;
	}
	MinecraftPassiveMobMenu PassiveMenu()
	{
		// Reuses the menu component or adds one on first use.
		MinecraftPassiveMobMenu menu = GetComponent<MinecraftPassiveMobMenu>();
		return menu != null ? menu : gameObject.AddComponent<MinecraftPassiveMobMenu>();
	}
	void TickTrader(Actor a)
	{
		MinecraftPassiveMobMenu menu = GetComponent<MinecraftPassiveMobMenu>();
		bool trading = menu != null && menu.IsOpen && menu.Actor == a;
		// The despawn timer is frozen while the player is trading with this trader; reaching zero
		// removes it.
		if (!trading && a.traderDespawn > 0 && --a.traderDespawn == 0) { Remove(a.health); return; }
		Vector3 feet = a.health.FeetPosition; Vector3 desire = Vector3.zero; float speed = .35f;
		// Hostiles are searched within 8 blocks, squared to match sqrMagnitude.
		Actor hostile = null; float hostileDistance = 8f * 8f * motor.unitsPerBlock * motor.unitsPerBlock;
		bool lookAtPlayer = trading;
		if (!trading) foreach (Actor n in actors) if (n != a && n.health != null && n.health.IsAvailable && IsZombieFamily(n.definition.id))
		{
			float d = (n.health.FeetPosition - feet).sqrMagnitude;
			if (d < hostileDistance && Visible(a, n.health.BodyBounds.center)) { hostileDistance = d; hostile = n; }
		}
		if (trading) SetGoal(a, "trade");
		else if (hostile != null || a.health.LastDamageAge < 40)
		{
			SetGoal(a, "flee_hostile");
			// The trader flees from the nearest zombie, otherwise from the last damage source,
			// otherwise from the player.
			Vector3 enemy = hostile != null ? hostile.health.FeetPosition : a.health.LastDamageSourcePosition ?? transform.position;
			Vector3 delta = a.wander - feet;
			// A new flee point is picked when the trader is within a block of it or when it lies
			// toward the enemy (negative dot product with the away vector).
			if (delta.sqrMagnitude < motor.unitsPerBlock * motor.unitsPerBlock || Vector3.Dot(a.wander - feet, feet - enemy) < 0)
				a.wander = RandomDestination(a, 10);
			desire = Direction(a, a.wander); speed = .5f;
		}
		else desire = PassiveGoals(a, a.age % 2 == 0, Vector3.Distance(transform.position, feet) / motor.unitsPerBlock, out _, out lookAtPlayer);
		PassiveMove(a, desire, speed);
		UpdateMobHeadLook(a, lookAtPlayer ? transform.position : null, 10f);
	}
	/// <summary>
	/// Returns true when the interaction is consumed and false so the caller can fall back to other
	/// use. Checks run trader, then milking, then mooshroom, then llama.
	/// </summary>
	public bool TryUsePassiveMob(Actor a, int slot)
	{
		MinecraftItemStack held = inventory.GetSlot(slot); string type = a.definition.id;
		if (type == "minecraft:wandering_trader") { PassiveMenu().Open(a); return true; }
		if ((type == "minecraft:goat" || type == "minecraft:mooshroom") && !a.IsBaby && held.id == "minecraft:bucket")
		{
			PassiveFilledResult(slot, new MinecraftItemStack("milk_bucket"));
			MinecraftAudio.PlayAt(type == "minecraft:goat" ? "entity." + PassiveVoiceId(a) + ".milk" : "entity.cow.milk", a.health.FeetPosition); return true;
		}
		if (type == "minecraft:mooshroom" && !a.IsBaby)
		{
			if (held.id == "minecraft:bowl")
			{
				// A brown mooshroom fed a flower gives one suspicious stew carrying the stored
				// effect, which is then cleared.
				MinecraftItemStack result = new(a.mooshroomStew == null ? "mushroom_stew" : "suspicious_stew");
				if (a.mooshroomStew != null) result.components["minecraft:suspicious_stew_effects"] = a.mooshroomStew;
				PassiveFilledResult(slot, result);
				MinecraftAudio.PlayAt(a.mooshroomStew == null ? "entity.mooshroom.milk" : "entity.mooshroom.suspicious_milk", a.health.FeetPosition);
				a.mooshroomStew = null; return true;
			}
			if (held.id == "minecraft:shears")
			{
				// If summoning fails, the interaction is still consumed and the mooshroom stays.
				// Otherwise the cow inherits its rotation and health.
				GameObject cow; try { cow = Summon("minecraft:cow", a.health.FeetPosition, false, "temperate"); } catch (MinecraftCommandException) { return true; }
				Actor converted = FindActor(cow.GetComponent<MinecraftNpcHealth>());
				cow.transform.rotation = a.health.transform.rotation;
				converted.health.SetMaxHealth(a.health.MaxHealth); converted.health.SetConvertedHealth(a.health.Health);
				Drop(a, a.mooshroomBrown ? "brown_mushroom" : "red_mushroom", 5);
				if (!manager.isCreative) inventory.DamageSlot(slot, 1);
				MinecraftAudio.PlayAt("entity.mooshroom.shear", a.health.FeetPosition); Remove(a.health); return true;
			}
			if (a.mooshroomBrown && MinecraftPassiveMobMenu.FlowerStew(held.id, out string effect))
			{
				// Only one effect can be pending; a second flower only gives smoke and is not used
				// up.
				if (a.mooshroomStew == null)
				{
					a.mooshroomStew = effect;
					if (!manager.isCreative) inventory.Remove(slot);
					MinecraftVisualEffects.SourceParticle("effect", a.health.BodyBounds.center);
				}
				else PassiveParticles(a.health.BodyBounds.center, "smoke", 2);
				return true;
			}
		}
		if (!IsLlamaKind(type)) return false;
		if (held.id == "minecraft:wheat" || held.id == "minecraft:hay_block")
		{
			bool hay = held.id == "minecraft:hay_block"; bool fed = false;
			// Hay heals 10 and wheat heals 2. Babies grow, and hay on a tamed adult that is not in
			// love starts breeding. Temper rises by 6 for hay or 3 for wheat, up to 30, if
			// something else happened or the llama is untamed. The item is used only if feeding
			// happened.
			if (a.health.Health < a.health.MaxHealth) { a.health.Heal(hay ? 10 : 2); fed = true; }
			if (a.IsBaby) { FeedBabyAge(a, hay ? 90 : 10); fed = true; }
			if (hay && a.llamaTamed && a.growingAge == 0 && a.animalLoveTicks <= 0) { BeginAnimalLove(a); fed = true; }
			if (fed || !a.llamaTamed) if (a.llamaTemper < 30) { a.llamaTemper = Math.Min(30, a.llamaTemper + (hay ? 6 : 3)); fed = true; }
			if (fed) { if (!manager.isCreative) inventory.Remove(slot); Sound(a, "eat"); }
			return true;
		}
		if (a.IsBaby) return false;
		if (a.llamaTamed && held.id == "minecraft:chest" && !a.llamaChest)
		{
			a.llamaChest = true; if (!manager.isCreative) inventory.Remove(slot); Sound(a, "chest"); return true;
		}
		if (a.llamaTamed && MinecraftBlockCatalog.HasTag(held.id, "wool_carpets"))
		{
			// Any existing carpet is dropped before the new one replaces it.
			if (a.llamaCarpet != null) inventory.Drop(new MinecraftItemStack(a.llamaCarpet));
			a.llamaCarpet = held.id; if (!manager.isCreative) inventory.Remove(slot); Sound(a, "swag"); return true;
		}
		if (a.llamaTamed && MinecraftOptions.GetKey("sneak")) { PassiveMenu().Open(a); return true; }
		// An untamed llama refuses a held item. An empty hand mounts it, which starts the taming
		// ride.
		if (!held.IsEmpty && !a.llamaTamed) { Sound(a, "angry"); return true; }
		MountLlama(a.health); return true;
	}
	void PassiveFilledResult(int slot, MinecraftItemStack result)
	{
		// Creative keeps the container and adds the result only when no slot already stacks with
		// it. Survival uses one container and puts the result in the emptied slot, or else adds it
		// and drops any leftover.
		if (manager.isCreative) { if (!inventory.slots.Any(s => !s.IsEmpty && s.CanStackWith(result))) inventory.Add(result); return; }
		inventory.Remove(slot); if (inventory.GetSlot(slot).IsEmpty) inventory.SetSlot(slot, result);
		else { int left = inventory.Add(result); if (left > 0) { result.count = left; inventory.Drop(result); } }
	}
	public void SetLlamaData(Actor a, int? strength = null, int? variant = null, bool? tamed = null, bool? chest = null, int? temper = null)
	{
		// Null arguments leave fields unchanged. Strength is clamped to 1–5, variant to 0–3 and
		// temper to 0–30.
		if (a == null || !IsLlamaKind(a.definition.id)) return;
		if (strength.HasValue) a.llamaStrength = Mathf.Clamp(strength.Value, 1, 5);
		if (variant.HasValue) a.llamaVariant = Mathf.Clamp(variant.Value, 0, 3);
		if (tamed.HasValue) a.llamaTamed = tamed.Value;
		if (chest.HasValue) a.llamaChest = chest.Value;
		if (temper.HasValue) a.llamaTemper = Mathf.Clamp(temper.Value, 0, 30);
	}
	public void SetGoatData(Actor a, bool? screaming = null, bool? leftHorn = null, bool? rightHorn = null)
	{
		if (a == null || a.definition.id != "minecraft:goat") return;
		if (screaming.HasValue) a.goatScreaming = screaming.Value; if (leftHorn.HasValue) a.goatLeftHorn = leftHorn.Value; if (rightHorn.HasValue) a.goatRightHorn = rightHorn.Value;
	}
	public void SetMooshroomVariant(Actor a, string type) { if (a != null && a.definition.id == "minecraft:mooshroom") a.mooshroomBrown = type == "brown"; }
	public void SetTraderDespawn(Actor a, int ticks) { if (a != null && a.definition.id == "minecraft:wandering_trader") a.traderDespawn = Math.Max(0, ticks); }
	public void DropPassiveEquipment(Actor a)
	{
		// The passiveLootDropped flag makes repeat calls drop nothing, and a ridden llama
		// dismounts its rider first.
		if (a.passiveLootDropped) return; a.passiveLootDropped = true; if (riddenLlama == a) DismountLlama();
		if (a.llamaChest) Drop(a, "chest", 1);
		if (a.llamaCarpet != null) Drop(a, a.llamaCarpet, 1);
		if (a.llamaStorage != null) foreach (var stack in a.llamaStorage) if (!stack.IsEmpty) MinecraftDroppedItem.SpawnAt(inventory, stack, a.health.FeetPosition, 10);
	}
	void InitializePhantom(Actor a)
	{
		if (a.definition.id != "minecraft:phantom") return;
		// The anchor sits 5 blocks above the spawn point. Radius is 5–15, the height offset is −4
		// to 5, and the circling direction is random.
		a.phantomAnchor = a.health.FeetPosition + Vector3.up * 5f * motor.unitsPerBlock;
		a.phantomRadius = 5 + UnityEngine.Random.value * 10; a.phantomHeight = -4 + UnityEngine.Random.value * 9;
		a.phantomClockwise = UnityEngine.Random.value < .5f ? 1 : -1; NextPhantomCircle(a);
	}
	public void SetPhantomSize(Actor a, int size)
	{
		if (a == null || a.definition.id != "minecraft:phantom") return;
		// Size 0–64 scales the body by 1 + 0.15 per size (size 4 → 1.6) and sets damage to 6 +
		// size. The box collider is resized to match.
		a.PhantomSize = Mathf.Clamp(size, 0, 64);
		a.aquaticScale = 1 + .15f * a.PhantomSize;
		a.health.attackDamage = 6 + a.PhantomSize;
		if (a.body != null && a.body.TryGetComponent<BoxCollider>(out var collider))
		{
			collider.size = new Vector3(a.definition.width * a.aquaticScale, a.Height, a.definition.width * a.aquaticScale) * motor.unitsPerBlock;
			collider.center = Vector3.up * a.Height * motor.unitsPerBlock / 2;
		}
		a.motionReady = false;
	}
	void PhantomAnchorOverPlayer(Actor a)
	{
		float scale = motor.unitsPerBlock; Vector3 eye = transform.position + Vector3.up * .01f * scale;
		// The anchor is 20–39 blocks above the player, since Range's integer upper bound is
		// exclusive. A solid ceiling within 40 blocks lowers it to just below the ceiling, minus
		// the phantom's height, but never below eye level.
		a.phantomAnchor = transform.position + Vector3.up * UnityEngine.Random.Range(20, 40) * scale;
		if (MinecraftLargeFireball.RaycastSolid(motor, new Ray(eye, Vector3.up), 40 * scale, out RaycastHit hit)) a.phantomAnchor.y = Mathf.Max(eye.y, hit.point.y - a.Height * scale - .1f * scale);
	}
	void NextPhantomCircle(Actor a)
	{
		// Each call advances 15 degrees around the anchor, and the target sits −8 to 1 blocks
		// relative to the anchor. A 16-block downward ray from 8 blocks above finds upward-facing
		// ground below the anchor and keeps the target at least half a block above it.
		float scale = motor.unitsPerBlock; a.phantomAngle += a.phantomClockwise * 15 * Mathf.Deg2Rad;
		a.phantomWanted = a.phantomAnchor + new Vector3(a.phantomRadius * Mathf.Cos(a.phantomAngle), -4 + a.phantomHeight, a.phantomRadius * Mathf.Sin(a.phantomAngle)) * scale;
		Vector3 start = a.phantomWanted + Vector3.up * 8 * scale;
		if (MinecraftLargeFireball.RaycastSolid(motor, new Ray(start, Vector3.down), 16 * scale, out RaycastHit hit) && hit.normal.y > .5f && hit.point.y < a.phantomAnchor.y) a.phantomWanted.y = Mathf.Max(a.phantomWanted.y, hit.point.y + .5f * scale);
	}
}
