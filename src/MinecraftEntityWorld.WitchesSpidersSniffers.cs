/*
 * Runs the per-tick behaviour of witches, spiders and sniffers, the loot for several simple mobs,
 * and the lifecycle of small fireballs, all on the shared world component. The tick methods read
 * and write state kept on each Actor, such as targets, timers, sniffer state names and spider
 * climb flags. SelectSimpleTarget feeds the witch and spider ticks, while SpiderBrightness is
 * cached per actor and shared by targeting and target loss. Fireballs live in the smallFireballs
 * list: spawned, simulated with discarded entries pruned, rendered, then cleared. Sniffer eggs are
 * registered in snifferEggTicks through a block-change listener that TrackSnifferEggs attaches
 * once.
 */
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Returns true when the id is one this method handles, and false otherwise so the caller can
    /// fall back to other loot. Looting is read from the held item only when the mob was recently
    /// hit by the player, so other kills use looting 0.
    /// </summary>
    bool DropSimpleMobLoot(Actor a)
    {
        string id = a.definition.id;
        bool drop = a.health.RecentlyHitByPlayer;
        int looting = drop && inventory.Held != null ? inventory.Held.GetEnchantment("looting") : 0;
        // Yields 0..looting extra items; with looting 0 it is always floor(0.5) = 0, and with
        // looting 2 and a random value of 0.8 it is floor(2.1) = 2.
        System.Func<int> extra = () => Mathf.FloorToInt(UnityEngine.Random.value * looting + 0.5f);
        if (id == "minecraft:witch")
        {
            // "stick" appears twice, so each roll picks it with chance 2/7 instead of 1/7.
            string[] drops = { "glowstone_dust", "sugar", "spider_eye", "glass_bottle", "gunpowder", "stick", "stick" };
            // Range(1, 4) on ints gives 1 to 3 rolls, each dropping 0..2 plus the looting extra of
            // one random entry.
            for (int count = UnityEngine.Random.Range(1, 4); count > 0; count--)
                Drop(a, drops[UnityEngine.Random.Range(0, drops.Length)], UnityEngine.Random.Range(0, 3) + extra());
            // Redstone (4..8 plus extra) does not depend on a player hit.
            Drop(a, "redstone", UnityEngine.Random.Range(4, 9) + extra());
            // A potion that is being drunk drops only on a player kill, with chance 8.5% plus 1%
            // per looting level, for example 11.5% at looting 3.
            if (drop && a.WitchDrinking && UnityEngine.Random.value < 0.085f + looting * 0.01f)
            {
                MinecraftItemStack potion = new("minecraft:potion", 1);
                potion.components["minecraft:potion_contents"] = "{potion:\"minecraft:" + a.WitchPotion + "\"}";
                // The item is spawned half a block above the feet.
                MinecraftDroppedItem.SpawnAt(inventory, potion, a.health.FeetPosition + Vector3.up * motor.unitsPerBlock * .5f, 10);
            }
            return true;
        }
        // Husks and zombie villagers share one table: rotten flesh, plus a rare item on player
        // kills at 2.5% plus 1% per looting level.
        if (id == "minecraft:husk" || id == "minecraft:zombie_villager")
        {
            Drop(a, "rotten_flesh", UnityEngine.Random.Range(0, 3) + extra());
            if (drop && UnityEngine.Random.value < 0.025f + .01f * looting)
            {
                int roll = UnityEngine.Random.Range(0, 3);
                // If no item is held, the null-conditional comparison is false, so only burning
                // yields a baked potato.
                Drop(a, roll == 0 ? "iron_ingot" : roll == 1 ? "carrot" : a.health.IsBurning || inventory.Held?.GetEnchantment("fire_aspect") > 0 ? "baked_potato" : "potato", 1);
            }
            return true;
        }
        if (IsSpider(id))
        {
            Drop(a, "string", UnityEngine.Random.Range(0, 3) + extra());
            // The base count runs from -1 to 1 before looting is added, so a kill with looting 0
            // never gets more than one eye.
            if (drop) Drop(a, "spider_eye", UnityEngine.Random.Range(-1, 2) + extra());
            return true;
        }
        if (id == "minecraft:stray")
        {
            Drop(a, "bone", UnityEngine.Random.Range(0, 3) + extra());
            Drop(a, "arrow", UnityEngine.Random.Range(0, 3) + extra());
            // Range(0, 2) gives 0 or 1, so without looting the slowness arrow drops half the time,
            // and any looting extra of 1 or more guarantees it.
            if (drop && Mathf.Min(1, UnityEngine.Random.Range(0, 2) + extra()) > 0)
            {
                MinecraftItemStack arrow = new("minecraft:tipped_arrow", 1);
                arrow.components["minecraft:potion_contents"] = "{potion:\"minecraft:slowness\"}";
                MinecraftDroppedItem.SpawnAt(inventory, arrow, a.health.FeetPosition + Vector3.up * motor.unitsPerBlock * .5f, 10);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Picks a target, drinks a defensive potion or finishes one, throws potions on a 60-tick timer
    /// while hunting, and otherwise wanders through PassiveGoals.
    /// </summary>
    void TickWitch(Actor a)
    {
        Vector3 feet = a.health.FeetPosition;
        float u = motor.unitsPerBlock;
        SelectSimpleTarget(a, 16f, false);
        bool hunting = a.HasPlayerTarget || a.mobTarget != null;
        // With no target the aim is the witch's own feet, so the distance is 0.
        Vector3 aim = a.HasPlayerTarget ? transform.position : a.mobTarget != null ? a.mobTarget.health.FeetPosition : feet;
        float distance = Vector3.Distance(feet, aim) / u;
        string potion = null;
        if (a.WitchDrinking)
        {
            // Post-decrement: with witchDrinkTicks set to 32, the check first passes on the 33rd
            // following tick, when the stored value is 0.
            if (a.witchDrinkTicks-- <= 0)
            {
                MinecraftItemUse.Potion source = MinecraftItemUse.FindPotion("minecraft:" + a.witchPotion);
                // The potion's effects are applied to the witch itself, then the stored potion is
                // cleared.
                if (source != null) foreach (MinecraftItemUse.PotionEffect effect in source.effects) a.health.GiveEffect(effect.id, effect.duration, effect.amplifier, false);
                a.witchPotion = null;
                MinecraftSculk.Emit(8, feet, false, false, a.health, false);
            }
        }
        else
        {
            // Each branch rolls its own chance in order, so earlier needs win. An Amplifier below
            // 0 means the effect is absent. Fire resistance also counts a fire-tagged damage type
            // taken within the last 40 ticks.
            if (UnityEngine.Random.value < .15f && EyeInWater(a) && a.health.Amplifier("water_breathing") < 0)
                potion = "water_breathing";
            else if (UnityEngine.Random.value < .15f && (a.health.IsBurning || a.health.LastDamageAge <= 40 && MinecraftDamageTypes.Get(a.health.LastDamageType ?? "generic")?.Has("is_fire") == true) && a.health.Amplifier("fire_resistance") < 0)
                potion = "fire_resistance";
            else if (UnityEngine.Random.value < .05f && a.health.Health < a.health.MaxHealth)
                potion = "healing";
            else if (UnityEngine.Random.value < .5f && hunting && distance > 11f && a.health.Amplifier("speed") < 0)
                potion = "swiftness";
            // Choosing a potion starts a 32-tick drink with a pitch between 0.8 and 1.2.
            if (potion != null)
            {
                a.witchPotion = potion;
                a.witchDrinkTicks = 32;
                MinecraftAudio.PlayAt("entity.witch.drink", feet, 1f, .8f + UnityEngine.Random.value * .4f);
            }
        }
        float scale = 1f;
        bool stopped = false;
        Vector3 direction;
        if (hunting)
        {
            SetGoal(a, a.WitchDrinking ? "drink_potion" : "throw_potion");
            // Line of sight is tested at the target's eye height, which is the player's or the
            // mob's.
            bool visible = Visible(a, aim + Vector3.up * (a.HasPlayerTarget ? motor.EyeHeight : SimpleMobEyeHeight(a.mobTarget)) * u);
            // Counts consecutive ticks with sight and resets to 0 on any miss.
            a.witchSeeTicks = visible ? a.witchSeeTicks + 1 : 0;
            // The witch holds position once it is within 10 blocks and has seen the target for 5
            // ticks in a row; otherwise it closes in.
            direction = distance <= 10f && a.witchSeeTicks >= 5 ? Vector3.zero : Direction(a, aim);
            // The timer is -1 when idle, so the first hunting tick makes it -2 and reloads 60.
            // When it hits 0 while the target is hidden it stays 0, becomes -1 next tick and
            // reloads 60, so a missed moment costs a full cycle.
            if (--a.witchAttackTicks == 0)
            {
                if (visible)
                {
                    if (!a.WitchDrinking)
                        ThrowWitchPotion(a, aim, distance);
                    a.witchAttackTicks = 60;
                }
            }
            else if (a.witchAttackTicks < 0)
                a.witchAttackTicks = 60;
        }
        else
        {
            // Setting -1 makes the next hunt start with a full 60-tick delay, not an instant
            // throw.
            a.witchAttackTicks = -1;
            a.witchSeeTicks = 0;
            // Even ages pass true to PassiveGoals, and its scale output replaces the default 1.
            direction = PassiveGoals(a, (a.age & 1) == 0, Vector3.Distance(feet, transform.position) / u, out scale, out stopped);
        }
        // Drinking takes 0.25 off the base speed, clamped at 0.
        float speed = Mathf.Max(0, a.definition.speed - (a.WitchDrinking ? .25f : 0));
        speed *= Mathf.Max(0, 1 + .2f * (a.health.Amplifier("speed") + 1) - .15f * (a.health.Amplifier("slowness") + 1));
        Move(a, direction, speed * scale);
        // While hunting the witch faces the target, not its movement direction.
        FaceSimpleMob(a, hunting ? aim - feet : direction);
        if (a.age % 160 == 0 && UnityEngine.Random.value < .5f)
            Sound(a, "ambient");
        // A rare burst (0.075% per tick) of 10 to 44 purple particles scattered by Gaussian
        // offsets above the head; red equals blue in 0.35..0.85.
        if (UnityEngine.Random.value < .00075f)
            for (int count = UnityEngine.Random.Range(10, 45); count > 0; count--)
            {
                Vector3 offset = new Vector3(SimpleGaussian(), SimpleGaussian(), SimpleGaussian()) * .13f * u;
                float value = UnityEngine.Random.value * .5f + .35f;
                MinecraftVisualEffects.SourceParticle("witch", a.health.FeetPosition + Vector3.up * (a.Height + .5f) * u + offset, Vector3.zero, 0, new Color(value, 0, value));
            }
    }

    /// <summary>
    /// Leads the target by its current movement, lofts the throw and picks the splash potion from
    /// range, victim health and effects already active.
    /// </summary>
    void ThrowWitchPotion(Actor a, Vector3 target, float distance)
    {
        float u = motor.unitsPerBlock;
        // Player movement comes from the motor's last simulated step; mob velocity is in blocks
        // and is scaled by u.
        Vector3 movement = a.HasPlayerTarget ? motor.ToWorld(motor.Simulation.lastMovement) : a.mobTarget != null ? new Vector3(a.mobTarget.vx, a.mobTarget.vertical, a.mobTarget.vz) * u : Vector3.zero;
        float aimHeight = a.HasPlayerTarget ? motor.EyeHeight : SimpleMobEyeHeight(a.mobTarget);
        Vector3 origin = a.health.FeetPosition + Vector3.up * (SimpleMobEyeHeight(a) - .1f) * u;
        // The vector is measured from the witch's feet to a point 1.1 blocks below the target's
        // eye height, shifted by one step of horizontal movement.
        Vector3 direction = target + new Vector3(movement.x, 0, movement.z) + Vector3.up * (aimHeight - 1.1f) * u - a.health.FeetPosition;
        float horizontal = new Vector2(direction.x, direction.z).magnitude;
        // The distance parameter is overwritten with the horizontal distance to the led aim point.
        distance = horizontal / u;
        // The upward lift grows with range: 10 blocks of horizontal distance add 2 blocks of rise.
        direction.y += horizontal * .2f;
        MinecraftPlayerEffects effects = GetComponent<MinecraftPlayerEffects>();
        MinecraftNpcHealth victim = a.mobTarget?.health;
        // With neither a player nor a mob victim this returns false, so any effect counts as
        // missing.
        System.Func<string, bool> active = id => a.HasPlayerTarget ? effects.Has(id) : victim != null && victim.Amplifier(id) >= 0;
        // With no victim the health is 0, so poison is never chosen.
        float victimHealth = a.HasPlayerTarget ? stats.health : victim != null ? victim.Health : 0;
        string id2 = "harming";
        // Harming is the default. Slowness wins at 8+ blocks, then poison on a victim with 8+
        // health, then weakness within 3 blocks at a 25% chance.
        if (distance >= 8 && !active("slowness")) id2 = "slowness";
        else if (victimHealth >= 8 && !active("poison")) id2 = "poison";
        else if (distance <= 3 && !active("weakness") && UnityEngine.Random.value < .25f) id2 = "weakness";
        MinecraftItemStack held = new("minecraft:splash_potion", 1);
        held.components["minecraft:potion_contents"] = "{potion:\"minecraft:" + id2 + "\"}";
        // The throw speed is 0.45 within 2 horizontal blocks and 0.75 beyond.
        combat.LaunchMobPotion(a.health, held, new Ray(origin, direction.normalized), horizontal / u <= 2 ? .45f : .75f, 8);
        MinecraftAudio.PlayAt("entity.witch.throw", a.health.FeetPosition, 1, .8f + UnityEngine.Random.value * .4f);
    }

    /// <summary>
    /// Keeps or acquires the player as target on scan ticks (the first tick and every even age),
    /// then lets UpdateVillagerTarget run with the same scan flag.
    /// </summary>
    void SelectSimpleTarget(Actor a, float range, bool spider)
    {
        float u = motor.unitsPerBlock;
        bool scan = a.age == 1 || a.age % 2 == 0;
        float distance = Vector3.Distance(transform.position, a.health.FeetPosition) / u;
        bool eligible = !manager.isCreative && !manager.isSpectator && !stats.IsDead && distance <= range;
        bool visible = eligible && Visible(a, transform.position + Vector3.up * motor.EyeHeight * u);
        // Leaving range, creative or spectator mode, or death drops the player target at once,
        // even on non-scan ticks.
        if (!eligible) { a.HasPlayerTarget = false; a.unseenTicks = 0; }
        else if (scan)
        {
            if (a.HasPlayerTarget)
            {
                // unseenTicks grows only on scan ticks, so 31 unseen scans (about 62 ticks) lose
                // the target.
                if (visible) a.unseenTicks = 0; else if (++a.unseenTicks > 30) a.HasPlayerTarget = false;
            }
            else if ((!spider || SpiderBrightness(a) < .5f) && UnityEngine.Random.Range(0, 5) == 0 && visible)
            { a.HasPlayerTarget = true; a.unseenTicks = 0; a.pathAge = 0; }
        }
        UpdateVillagerTarget(a, scan);
    }

    /// <summary>
    /// Targets like other simple mobs but gives up in light, leaps at mid range, melees the player,
    /// and climbs via the move hooks below.
    /// </summary>
    void TickSpider(Actor a)
    {
        SelectSimpleTarget(a, 16f, true);
        Vector3 feet = a.health.FeetPosition;
        bool hunting = a.HasPlayerTarget || a.mobTarget != null;
        Vector3 aim = a.HasPlayerTarget ? transform.position : a.mobTarget != null ? a.mobTarget.health.FeetPosition : feet;
        // In light of 0.5 or more, a hunting spider has a 1% chance per tick to drop every target
        // and end retaliation.
        if (hunting && SpiderBrightness(a) >= .5f && UnityEngine.Random.Range(0, 100) == 0)
        { a.HasPlayerTarget = false; a.mobTarget = null; a.mobRetaliating = false; hunting = false; }
        Vector3 direction = Vector3.zero;
        float scale = .8f;
        bool stopped;
        // While airborne from a leap, only the goal is set and direction stays zero; landing
        // clears the leap flag.
        if (a.spiderLeaping && !a.grounded) SetGoal(a, "leap");
        else
        {
            a.spiderLeaping = false;
            // Wandering always runs at 0.8 regardless of the scale PassiveGoals returns.
            if (!hunting) { direction = PassiveGoals(a, (a.age & 1) == 0, Vector3.Distance(feet, transform.position) / motor.unitsPerBlock, out scale, out stopped); scale = .8f; }
            else
            {
                // Squared distance in blocks, so 4..16 means 2 to 4 blocks away; a grounded spider
                // leaps there with a 1-in-3 chance per tick.
                float squared = (aim - feet).sqrMagnitude / (motor.unitsPerBlock * motor.unitsPerBlock);
                if (a.grounded && squared >= 4 && squared <= 16 && UnityEngine.Random.Range(0, 3) == 0)
                {
                    Vector3 leap = aim - feet; leap.y = 0;
                    // A target straight above or below gives no horizontal direction, so only the
                    // vertical boost is applied.
                    if (leap.sqrMagnitude > 1e-7f)
                    {
                        // Leap velocity is 0.4 toward the target plus 20% of current horizontal
                        // velocity.
                        leap = leap.normalized * .4f + new Vector3(a.vx, 0, a.vz) * .2f;
                        a.vx = leap.x; a.vz = leap.z;
                    }
                    a.vertical = .4f; a.spiderLeaping = true; SetGoal(a, "leap");
                }
                else
                {
                    scale = 1;
                    if (a.HasPlayerTarget)
                    {
                        SetGoal(a, "attack");
                        direction = Direction(a, aim);
                        // The bite needs the cooldown at zero, melee range and sight to the
                        // player's eyes.
                        if (a.attackCooldown == 0 && WithinMeleeRange(a) && Visible(a, aim + Vector3.up * motor.EyeHeight * motor.unitsPerBlock))
                        {
                            if (combat.ReceiveNpcAttack(a.health, Mathf.Max(0, a.definition.damage + 3 * (a.health.Amplifier("strength") + 1) - 4 * (a.health.Amplifier("weakness") + 1))))
                                AfterSimpleMobMelee(a);
                            // The 20-tick cooldown restarts whether or not the hit landed.
                            a.attackCooldown = 20;
                        }
                    }
                    else direction = AttackMobTarget(a, out _);
                }
            }
        }
        float speed = a.definition.speed * scale * Mathf.Max(0, 1 + .2f * (a.health.Amplifier("speed") + 1) - .15f * (a.health.Amplifier("slowness") + 1));
        Vector3 before = Move(a, direction, speed);
        FaceSimpleMob(a, hunting ? aim - feet : direction);
        // Steps accumulate 0.6 × blocks moved while grounded or climbing, keeping the remainder;
        // at 0.25 blocks per tick a step sounds every 7 ticks, each also emitting a sculk
        // vibration.
        if ((a.grounded || a.spiderClimbing) && (a.stepDistance += before.magnitude / motor.unitsPerBlock * .6f) >= 1)
        { a.stepDistance %= 1; MinecraftAudio.PlayAt("entity.spider.step", a.health.FeetPosition, .15f); MinecraftSculk.Emit(1, a.health.FeetPosition, false, false, a.health, false); }
        if (a.age % 160 == 0 && UnityEngine.Random.value < .5f) Sound(a, "ambient");
    }

    /// <summary>
    /// Light level from 0 to 1, cached per actor for 20 ticks; a negative spiderBrightnessTick
    /// forces a recompute.
    /// </summary>
    float SpiderBrightness(Actor a)
    {
        if (a.age - a.spiderBrightnessTick < 20 && a.spiderBrightnessTick >= 0) return a.spiderBrightness;
        a.spiderBrightnessTick = a.age;
        Color color = RenderSettings.ambientLight;
        // The base is the brightest ambient colour channel times ambient intensity.
        a.spiderBrightness = Mathf.Clamp01(Mathf.Max(color.r, color.g, color.b) * RenderSettings.ambientIntensity);
        MinecraftBlockWorld world = GetComponent<MinecraftBlockWorld>();
        Vector3Int origin = MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
        // Every placed block whose id ends in "torch" is checked, with light falling by 1 per
        // Manhattan block; a LightLevel of 14 at distance 4 gives 10/15 ≈ 0.67, enough to stop
        // spider targeting.
        foreach (MinecraftPlacedBlock block in world.PlacedBlocks)
        {
            if (block == null || !block.blockId.EndsWith("torch", System.StringComparison.Ordinal)) continue;
            int distance = Mathf.Abs(block.cell.x - origin.x) + Mathf.Abs(block.cell.y - origin.y) + Mathf.Abs(block.cell.z - origin.z);
            int level = MinecraftTorchVisual.LightLevel(block.blockId, block.state) - distance;
            if (level > 0) a.spiderBrightness = Mathf.Max(a.spiderBrightness, level / 15f);
        }
        return a.spiderBrightness;
    }

    /// <summary>
    /// Turns the mob about the vertical axis by at most 90 degrees per call and resets body
    /// rotation and head yaw on every call.
    /// </summary>
    void FaceSimpleMob(Actor a, Vector3 direction)
    {
        direction.y = 0;
        // Near-zero directions keep the current rotation, since LookRotation needs a non-zero
        // vector.
        if (direction.sqrMagnitude > 1e-8)
            a.health.transform.rotation = Quaternion.RotateTowards(a.health.transform.rotation, Quaternion.LookRotation(direction), 90f);
        a.body.rotation = Quaternion.identity;
        a.headYaw = 0;
    }

    /// <summary>
    /// Box–Muller standard normal sample; the 1e-7 floor keeps Log away from 0.
    /// </summary>
    static float SimpleGaussian() => Mathf.Sqrt(-2 * Mathf.Log(Mathf.Max(1e-7f, UnityEngine.Random.value))) * Mathf.Cos(2 * Mathf.PI * UnityEngine.Random.value);

    /// <summary>
    /// While a spider climbs, horizontal speed is clamped to ±0.15, descent is limited to 0.15, and
    /// fall distance is held at 0.
    /// </summary>
    void BeforeSimpleMobMove(Actor a)
    {
        if (!IsSpider(a.definition.id) || !a.spiderClimbing) return;
        a.vx = Mathf.Clamp(a.vx, -.15f, .15f); a.vz = Mathf.Clamp(a.vz, -.15f, .15f);
        a.vertical = Mathf.Max(a.vertical, -.15f); a.fallDistance = 0;
    }

    /// <summary>
    /// Climbing is set from this move's horizontal collision, so it starts one move after touching
    /// a wall; when already climbing and still colliding, the spider rises at 0.2.
    /// </summary>
    void AfterSimpleMobMove(Actor a, bool horizontalCollision)
    {
        if (!IsSpider(a.definition.id)) return;
        if (horizontalCollision && a.spiderClimbing) { a.vertical = .2f; a.fallDistance = 0; }
        a.spiderClimbing = horizontalCollision;
    }
    /// <summary>
    /// Calls Resolve before checking mode, and throws outside active Minecraft mode. The fireball
    /// is parented under root and registered in smallFireballs so the tick and render methods pick
    /// it up.
    /// </summary>
    public MinecraftSmallFireball SpawnSmallFireball(Vector3 feet, Vector3 direction, MinecraftNpcHealth owner = null)
    {
        Resolve();
        if (!active || !manager.isMinecraftMode) throw new MinecraftCommandException("Small fireballs are available only in Minecraft mode", -1);
        GameObject shot = new("Minecraft small fireball");
        shot.transform.SetParent(root.transform, false);
        MinecraftSmallFireball fireball = shot.AddComponent<MinecraftSmallFireball>();
        fireball.Initialize(manager, feet, direction, owner);
        smallFireballs.Add(fireball);
        MinecraftSculk.Emit(3, feet, false, false, owner, true);
        return fireball;
    }

    void TickSmallFireballs()
    {
        // Iterates backwards so RemoveAt does not skip the next entry.
        for (int i = smallFireballs.Count - 1; i >= 0; i--)
        {
            MinecraftSmallFireball fireball = smallFireballs[i];
            if (fireball == null || fireball.Discarded) smallFireballs.RemoveAt(i);
            else fireball.SimulateTick();
        }
    }

    void RenderSmallFireballs()
    {
        foreach (MinecraftSmallFireball fireball in smallFireballs)
            if (fireball != null && !fireball.Discarded)
                fireball.Render(motor.RenderAlpha);
    }

    void ClearSmallFireballs()
    {
        // Each live fireball is discarded before the list is emptied, so none outlives the clear.
        foreach (MinecraftSmallFireball fireball in smallFireballs)
            if (fireball != null)
                fireball.Discard();
        smallFireballs.Clear();
    }

    /// <summary>
    /// Full namespaced ids of the blocks a sniffer may dig.
    /// </summary>
    static bool SnifferDirt(string id) => id == "minecraft:dirt" || id == "minecraft:grass_block" || id == "minecraft:podzol" || id == "minecraft:coarse_dirt" || id == "minecraft:rooted_dirt" || id == "minecraft:moss_block" || id == "minecraft:pale_moss_block" || id == "minecraft:mud" || id == "minecraft:muddy_mangrove_roots";
    /// <summary>
    /// The head point is 2.25 blocks ahead of the feet along the body's facing.
    /// </summary>
    Vector3 SnifferHead(Actor a) => a.health.FeetPosition + a.health.transform.forward * (2.25f * motor.unitsPerBlock);
    /// <summary>
    /// Switches state, records start and end ages, mirrors the state into Goal, plays the matching
    /// sound, and resizes the collider. Re-entering the current state is a no-op, so timers are not
    /// restarted.
    /// </summary>
    void SnifferState(Actor a, string state, int duration = 0)
    {
        if (a.snifferState == state) return;
        a.snifferState = state; a.snifferStateStart = a.age; a.snifferStateEnd = a.age + duration; a.Goal = state;
        // Idling and searching have no sound.
        string sound = state == "scenting" ? "scenting" : state == "sniffing" ? "sniffing" : state == "digging" ? "digging" : state == "rising" ? "digging_stop" : state == "feeling_happy" ? "happy" : null;
        if (sound != null) MinecraftAudio.PlayAt("entity.sniffer." + sound, a.health.FeetPosition, 1, a.IsBaby ? 1.3f : 1f);
        BoxCollider box = a.body.GetComponent<BoxCollider>();
        // The collider is 1.75 blocks tall for adults and 0.875 for babies, 0.4 lower while
        // digging; the center is set to half that height.
        float f = (a.IsBaby ? .875f : 1.75f) - (state == "digging" ? .4f : 0);
        box.size = new Vector3(box.size.x, f * motor.unitsPerBlock, box.size.z);
        box.center = Vector3.up * f * motor.unitsPerBlock / 2;
        a.health.RefreshBodyDimensions();
        a.motionReady = false;
    }
    /// <summary>
    /// A cell is diggable if it holds a dirt-like block that is not in the actor's explored list.
    /// </summary>
    bool SnifferDiggable(Actor a, Vector3Int cell) => GetComponent<MinecraftBlockWorld>().BlockAt(cell) is { } block && block != null && SnifferDirt(block.blockId) && !a.snifferExplored.Contains(cell);
    /// <summary>
    /// Picks a target cell uniformly among candidates by reservoir sampling: the k-th match
    /// replaces the choice with chance 1/k. Candidates have air above, lie within 3 blocks
    /// vertically and 18 horizontally (324 = 18²), and are visible.
    /// </summary>
    bool FindSnifferDig(Actor a)
    {
        MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        float u = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition; int matches = 0; bool found = false;
        foreach (MinecraftPlacedBlock block in blocks.PlacedBlocks)
        {
            if (!SnifferDirt(block.blockId) || a.snifferExplored.Contains(block.cell) || blocks.BlockAt(block.cell + Vector3Int.up) != null) continue;
            Vector3 center = MinecraftBlockWorld.CellOrigin(block.cell) + new Vector3(.5f, 1, .5f) * u, delta = (center - feet) / u;
            if (Mathf.Abs(delta.y) <= 3 && delta.x * delta.x + delta.z * delta.z <= 324 && Visible(a, center + Vector3.up * .2f * u) && Random.Range(0, ++matches) == 0) { a.snifferDig = block.cell; found = true; }
        }
        return found;
    }
    /// <summary>
    /// Returns false for non-sniffers so the caller ticks them otherwise. The states form a cycle:
    /// sniffing → searching → digging → rising → feeling_happy → idling, while scenting returns to
    /// idling.
    /// </summary>
    bool TickSniffer(Actor a)
    {
        if (a.definition.id != "minecraft:sniffer") return false;
        if (a.snifferCooldown > 0) a.snifferCooldown--;
        float u = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition;
        // Food held by a player within 10 blocks (100 = 10² in squared units) counts as tempting.
        bool tempted = HoldsFood(a) && (transform.position - feet).sqrMagnitude < 100 * u * u;
        bool busy = a.health.IsBurning || a.health.LastDamageAge <= 40 || a.FluidKind != null || a.health.IsMounted || MinecraftLeads.IsLeashed(a.health) || tempted || a.animalLoveTicks > 0;
        // Any disturbance forces idling, which cancels a dig in progress.
        if (busy && a.snifferState != "idling") SnifferState(a, "idling");
        if (a.snifferState == "digging")
        {
            // n is ticks since digging began; the dug cell is the block just under a point
            // slightly above the head.
            int n = a.age - a.snifferStateStart; Vector3 head = SnifferHead(a) + Vector3.up * .2f * u; Vector3Int cell = MinecraftBlockWorld.WorldCell(head) + Vector3Int.down;
            if (!SnifferDiggable(a, cell)) { SnifferState(a, "idling"); return true; }
            // The seed drops at exactly 120 ticks if the mob_drops rule is on; the drop sound
            // plays either way.
            if (n == 120) { if (MinecraftCommandRules.GetBool("mob_drops")) MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack(Random.Range(0, 2) == 0 ? "torchflower_seeds" : "pitcher_pod", 1), head, 10); MinecraftAudio.PlayAt("entity.sniffer.drop_seed", head); }
            // Particles run from tick 35 to 119, with a block hit sound every 10 ticks.
            if (n is > 34 and < 120) { GetComponent<MinecraftTerrainParticles>()?.EmitWardenDigging(head); if (n % 10 == 0) MinecraftAudio.PlayBlock(GetComponent<MinecraftBlockWorld>().BlockAt(cell).blockId, "hit", head); }
            if (n % 10 == 0) MinecraftSculk.Emit(6, head, false, false, a.health);
            CompanionMove(a, Vector3.zero, 0, false);
            // After a dig of 160..180 ticks the sniffer waits 9600 ticks before sniffing again and
            // rises for 40 ticks.
            if (a.age >= a.snifferStateEnd) { a.snifferCooldown = 9600; a.snifferDig = cell; SnifferState(a, "rising", 40); }
            return true;
        }
        // The dug cell goes to the front of the explored list, which is capped at the 21 most
        // recent cells.
        if (a.snifferState == "rising") { CompanionMove(a, Vector3.zero, 0, false); if (a.age >= a.snifferStateEnd) { a.snifferExplored.Insert(0, a.snifferDig); if (a.snifferExplored.Count > 21) a.snifferExplored.RemoveAt(21); SnifferState(a, "feeling_happy", Random.Range(40, 101)); } return true; }
        // The sniffer stands still in these states; only a finished sniff can start a 600-tick
        // search, and only if a cell was found.
        if (a.snifferState is "sniffing" or "scenting" or "feeling_happy") { CompanionMove(a, Vector3.zero, 0, false); if (a.age >= a.snifferStateEnd) { bool found = a.snifferState == "sniffing" && FindSnifferDig(a); SnifferState(a, found ? "searching" : "idling", 600); } return true; }
        if (a.snifferState == "searching")
        {
            // The search ends after 600 ticks or once the chosen cell is no longer diggable.
            if (a.age > a.snifferStateEnd || !SnifferDiggable(a, a.snifferDig)) { SnifferState(a, "idling"); return true; }
            Vector3 center = MinecraftBlockWorld.CellOrigin(a.snifferDig) + new Vector3(.5f, 1, .5f) * u;
            if (a.age % 20 == 0) MinecraftAudio.PlayAt("entity.sniffer.searching", feet);
            Vector3Int below = MinecraftBlockWorld.WorldCell(SnifferHead(a) + Vector3.up * .2f * u) + Vector3Int.down;
            // Digging starts at whatever diggable cell lies under the head, which may not be the
            // chosen one.
            if (a.grounded && SnifferDiggable(a, below)) { SnifferState(a, "digging", Random.Range(160, 181)); CompanionMove(a, Vector3.zero, 0, false); }
            else CompanionMove(a, Direction(a, center), 1.25f);
            return true;
        }
        // Every 40..100 ticks of calm ground time: 1 in 9 scents, 1 in 9 sniffs (adults off
        // cooldown only), the rest do nothing.
        if (!busy && a.grounded && --a.snifferChoice <= 0) { a.snifferChoice = Random.Range(40, 101); int action = Random.Range(0, 9); if (action == 0) SnifferState(a, "scenting", Random.Range(40, 81)); else if (action == 1 && !a.IsBaby && a.snifferCooldown <= 0) SnifferState(a, "sniffing", Random.Range(40, 81)); }
        float speed; bool stopped;
        // PassiveGoals supplies both heading and speed; temptation overrides the speed with 1.25.
        Vector3 heading = PassiveGoals(a, (a.age & 1) == 0, (transform.position - feet).magnitude / u, out speed, out stopped);
        CompanionMove(a, heading, tempted ? 1.25f : speed, stopped);
        if (a.age % 120 == 0 && Random.Range(0, 3) == 0) MinecraftAudio.PlayAt("entity.sniffer.idle", feet);
        return true;
    }
    /// <summary>
    /// Instead of spawning a baby, drops a sniffer egg item, puts both partners on a 6000-tick age
    /// wait, clears love and partners, and grants 1..7 experience if mob drops are on.
    /// </summary>
    bool TrySnifferBreeding(Actor a, Actor partner)
    {
        if (a.definition.id != "minecraft:sniffer") return false;
        MinecraftDroppedItem.SpawnAt(inventory, new MinecraftItemStack("sniffer_egg", 1), a.health.FeetPosition, 10);
        SetAge(a, 6000); SetAge(partner, 6000); a.animalLoveTicks = partner.animalLoveTicks = 0; a.animalPartner = partner.animalPartner = null; AnimalHearts(a, 7);
        // The pitch is 0.5 ± 0.2.
        MinecraftAudio.PlayAt("entity.sniffer.egg_plop", a.health.FeetPosition, 1, (Random.value - Random.value) * .2f + .5f);
        if (MinecraftCommandRules.GetBool("mob_drops")) combat.SpawnExperience(a.health.FeetPosition, Random.Range(1, 8));
        return true;
    }
    void TrackSnifferEggs()
    {
        // The flag keeps the Changed handler from being attached more than once; all existing
        // blocks are then scanned so eggs already placed are registered.
        if (snifferEggListener) return; snifferEggListener = true; MinecraftBlockWorld blocks = GetComponent<MinecraftBlockWorld>();
        blocks.Changed += SnifferEggChanged; foreach (MinecraftPlacedBlock block in blocks.PlacedBlocks) SnifferEggChanged(block.cell);
    }
    /// <summary>
    /// Eggs on moss hatch after 4000 ticks, others after 8000, plus 0..299 random ticks.
    /// </summary>
    int SnifferHatchDelay(MinecraftPlacedBlock egg) => (GetComponent<MinecraftBlockWorld>().BlockAt(egg.cell + Vector3Int.down)?.blockId == "minecraft:moss_block" ? 4000 : 8000) + Random.Range(0, 300);
    /// <summary>
    /// Only eggs not yet tracked get a delay, so later block changes do not restart a countdown.
    /// </summary>
    void SnifferEggChanged(Vector3Int cell) { MinecraftPlacedBlock block = GetComponent<MinecraftBlockWorld>().BlockAt(cell); if (block != null && block.blockId == "minecraft:sniffer_egg" && !snifferEggTicks.ContainsKey(block)) snifferEggTicks[block] = SnifferHatchDelay(block); }
}
