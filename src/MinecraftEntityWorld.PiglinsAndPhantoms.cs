/*
 * Runs per-tick behaviour, setup, loot and anger spreading for phantom and piglin-family actors,
 * keeping all state in fields on the shared Actor. TickPhantom and TickPiglin return false when
 * the definition id is not theirs and true once they have claimed the actor, so a caller can offer
 * an actor to several handlers in turn. Phantoms circle a waypoint set by NextPhantomCircle and
 * periodically swoop at the player. They steer by easing specialVelocity toward a target and
 * moving through MoveGhast, then compare the real displacement with it to detect a collision.
 * Piglins choose each tick between fleeing, admiring, attacking with crossbow, spear or melee, and
 * idling, with anger started by OnPiglinDamaged, AngerPiglinsAtPlayer or SelectPiglinTarget and
 * counted down in TickPiglin.
 */
using UnityEngine;
using UnityEngine.AI;
using TMPro;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    bool TickPhantom(Actor a)
    {
        // Mounted phantoms still return true, so no other handler takes them, but they get no AI
        // this tick.
        if (a.definition.id != "minecraft:phantom") return false; if (a.health.IsMounted) return true;
        // legal is false in creative or spectator mode or while the player is dead, and the next
        // line then drops any target and swoop.
        float unit = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition; bool legal = !manager.isCreative && !manager.isSpectator && !stats.IsDead;
        if (!legal) { a.HasPlayerTarget = false; a.phantomSwooping = false; }
        // The scan counter only runs while there is no target, and each expiry restarts it at 60.
        // The player must be within 16 blocks on x and z and within 64 overall, so the 64 check
        // only matters for large height gaps, e.g. d = (10, 70, 10) blocks fails it.
        if (!a.HasPlayerTarget && --a.phantomScan <= 0) { a.phantomScan = 60; Vector3 d = transform.position - feet;
            // Setting sweep to 10 makes the first swoop start 10 ticks after the player is
            // spotted.
            if (legal && Mathf.Abs(d.x)<=16*unit && Mathf.Abs(d.z)<=16*unit && d.sqrMagnitude <= 64*64*unit*unit && Visible(a, PlayerBounds().center)) { a.HasPlayerTarget=true; a.phantomSweep=10; a.phantomSwooping=false; PhantomAnchorOverPlayer(a); NextPhantomCircle(a); } }
        // The integer Random.Range excludes its upper bound, so the next sweep delay is 8 to 11
        // seconds, i.e. 160 to 220 ticks.
        if (a.HasPlayerTarget && !a.phantomSwooping && --a.phantomSweep <= 0) { a.phantomSwooping=true; PhantomAnchorOverPlayer(a); a.phantomSweep=UnityEngine.Random.Range(8,12)*20; MinecraftAudio.PlayAt("entity.phantom.swoop", feet, 10, .95f+UnityEngine.Random.value*.1f, null); }
        if (a.phantomSwooping)
        {
            // phantomCats holds the next age to check, so cats are looked for once every 20 ticks.
            // Any available cat within 32 blocks of the body hisses, and if one is found the swoop
            // is called off and circling resumes.
            if (a.age >= a.phantomCats) { a.phantomCats = a.age+20; bool scare=false; Bounds sb=a.health.BodyBounds; sb.Expand(32*unit); foreach(Actor o in actors) if(o.definition.id=="minecraft:cat" && o.health && o.health.IsAvailable && sb.Intersects(o.health.BodyBounds)){scare=true;MinecraftAudio.PlayAt("entity.cat.hiss", o.health.FeetPosition,1,1,null);} if(scare){a.HasPlayerTarget=false;a.phantomSwooping=false;a.phantomScan=60;NextPhantomCircle(a);} }
            // A swoop aims straight at the player's centre. A bite needs the body, grown by 0.4
            // blocks, to overlap the player, and deals 6 plus PhantomSize. A collision or being
            // hurt also ends it, and every ending drops the target and rescans 60 ticks later.
            if (a.phantomSwooping) { a.phantomWanted = PlayerBounds().center; Bounds b = a.health.BodyBounds; b.Expand(.4f*unit); if (b.Intersects(PlayerBounds())) { combat.ReceiveNpcAttack(a.health, 6+a.PhantomSize); MinecraftAudio.PlayAt("entity.phantom.bite", feet,1,1,null); a.phantomSwooping=false; } else if (a.phantomCollision || a.health.HurtTicks>0) a.phantomSwooping=false; if(!a.phantomSwooping){a.HasPlayerTarget=false;a.phantomScan=60;NextPhantomCircle(a);} }
        }
        // Circling adjustments are rolled only on even ages, and any of them asks
        // NextPhantomCircle for a new waypoint.
        if(!a.phantomSwooping && a.age%2==0)
        {
            bool reset=false;
            // The new height offset lies in [-4, 5).
            if(UnityEngine.Random.Range(0,175)==0){a.phantomHeight=-4+UnityEngine.Random.value*9;reset=true;}
            // The radius grows by one per roll and wraps past 15, e.g. 15 becomes 16, which is
            // replaced by 5 and the circling direction flips.
            if(UnityEngine.Random.Range(0,125)==0){float ph=a.phantomRadius+1; a.phantomRadius=ph;if(ph>15){a.phantomRadius=5;a.phantomClockwise*=-1;}reset=true;}
            if(UnityEngine.Random.Range(0,225)==0){a.phantomAngle=UnityEngine.Random.value*Mathf.PI*2;reset=true;}
            // Coming within 2 blocks of the waypoint counts as arriving.
            if((a.phantomWanted-feet).sqrMagnitude<4*unit*unit) reset=true;
            // Heading down with solid ground within one block forces a height offset of at least
            // 1. The next line does the mirror check above the head and forces at most -1.
            if(a.phantomWanted.y<feet.y && MinecraftLargeFireball.RaycastSolid(motor,new Ray(feet,Vector3.down),unit,out _)){a.phantomHeight=Mathf.Max(1,a.phantomHeight);reset=true;}
            if(a.phantomWanted.y>feet.y && MinecraftLargeFireball.RaycastSolid(motor,new Ray(feet+Vector3.up*a.Height*unit,Vector3.up),unit,out _)){a.phantomHeight=Mathf.Min(-1,a.phantomHeight);reset=true;}
            if(reset) NextPhantomCircle(a);
        }
        // After a collision on the previous tick, the phantom turns around and drops to a slow
        // speed before steering again.
        if(a.phantomCollision)
        {
            a.health.transform.Rotate(0,180,0);
            a.phantomMoveSpeed=.1f;
        }
        // diff is measured in blocks, and d2 is its horizontal length.
        Vector3 diff=(a.phantomWanted-feet)/unit, hor=new Vector2(diff.x,diff.z); float d2=hor.magnitude;
        // With the waypoint straight above or below, d2 is near zero and the divisions below would
        // blow up, so steering is skipped and only the old velocity is used.
        if(d2>1e-5f)
        {
            // Steep targets shrink the horizontal part. With dy = 2 and d2 = 10, c = 1 - 1.4/10 =
            // 0.86, so the horizontal distance becomes 8.6.
            float c=1-Mathf.Abs(diff.y*.7f)/d2;
            diff.x*=c;diff.z*=c;d2=new Vector2(diff.x,diff.z).magnitude;
            float mag=diff.magnitude;
            float currentYaw=a.health.transform.eulerAngles.y;
            float wanted=Mathf.Atan2(diff.x,diff.z)*Mathf.Rad2Deg;
            // Yaw turns at most 4 degrees per tick toward the wanted heading.
            float targetYaw=Mathf.MoveTowardsAngle(currentYaw,wanted,4);
            a.health.transform.rotation=Quaternion.Euler(0,targetYaw,0);
            // When this tick's turn is under 3 degrees, speed climbs toward 1.8 with a step of
            // 0.005 × 1.8 / speed, e.g. 0.045 at speed 0.2 but 0.005 near 1.8. A sharper turn
            // brakes toward 0.2 by 0.025.
            a.phantomMoveSpeed=Mathf.Abs(Mathf.DeltaAngle(currentYaw,targetYaw))<3
                ?Mathf.MoveTowards(a.phantomMoveSpeed,1.8f,.005f*(1.8f/a.phantomMoveSpeed))
                :Mathf.MoveTowards(a.phantomMoveSpeed,.2f,.025f);
            a.PhantomPitch=Mathf.Atan2(diff.y,d2)*Mathf.Rad2Deg;
            // Each axis uses the already-turned yaw and pitch, scaled by that axis's share of the
            // distance, so a mostly horizontal path gets little vertical speed.
            Vector3 target=new(
                a.phantomMoveSpeed*Mathf.Sin(targetYaw*Mathf.Deg2Rad)*Mathf.Abs(diff.x/mag),
                a.phantomMoveSpeed*Mathf.Sin(a.PhantomPitch*Mathf.Deg2Rad)*Mathf.Abs(diff.y/mag),
                a.phantomMoveSpeed*Mathf.Cos(targetYaw*Mathf.Deg2Rad)*Mathf.Abs(diff.z/mag));
            // Velocity moves 20% of the way to the target each tick, which smooths out sudden
            // changes of heading.
            a.specialVelocity+=(target-a.specialVelocity)*.2f;
        }
        Vector3 before=a.health.FeetPosition,wanted_v=a.specialVelocity;
        MoveGhast(a);
        // The real displacement is converted to blocks so it can be compared with the velocity
        // taken before the move.
        Vector3 actual=(a.health.FeetPosition-before)/unit;
        // A collision is flagged whenever the horizontal move differs from the pre-move velocity
        // by more than 0.0001 on x or z. It is read on the next tick.
        a.phantomCollision=Mathf.Abs(actual.x-wanted_v.x)>.0001f||Mathf.Abs(actual.z-wanted_v.z)>.0001f;
        a.body.rotation=Quaternion.identity;
        a.Goal=a.phantomSwooping?"phantom_swoop":"phantom_circle";
        {
            // Wing phase depends only on instance id and age, so it is steady per phantom. The
            // flap sound plays when the phase goes from ≤ 0 to > 0 between seed and seed + 1.
            double seed=a.health.GetInstanceID()*3.0+a.age;
            float phase=(float)System.Math.Cos(seed*7.448451*System.Math.PI/180+System.Math.PI);
            float previous=(float)System.Math.Cos((seed+1)*7.448451*System.Math.PI/180+System.Math.PI);
            if(phase>0&&previous<=0) MinecraftAudio.PlayAt("entity.phantom.flap", feet,.95f+UnityEngine.Random.value*.05f,.95f+UnityEngine.Random.value*.05f,null);
            float facing=a.health.transform.eulerAngles.y*Mathf.Deg2Rad;
            float wingDistance=a.definition.width*a.aquaticScale*1.48f*unit;
            // The wing height factor ranges from -0.15 to 0.75 as the phase swings from -1 to 1,
            // scaled by the actor's height.
            float wingHeight=(.3f+phase*.45f)*a.Height*2.5f*unit;
            // The same offset is added and subtracted, so the two particles sit on opposite sides
            // of the feet.
            Vector3 wingOffset=new(Mathf.Cos(facing)*wingDistance,0,Mathf.Sin(facing)*wingDistance);
            MinecraftVisualEffects.SourceParticle("mycelium",feet+Vector3.up*wingHeight+wingOffset,Vector3.zero);
            MinecraftVisualEffects.SourceParticle("mycelium",feet+Vector3.up*wingHeight-wingOffset,Vector3.zero);
        }
        WildlifeAmbient(a);return true;
    }

    bool DropPhantomLoot(Actor a)
    {
        if (a.definition.id != "minecraft:phantom") return false;
        // The count is 0 or 1 plus floor(random × looting + 0.5). With looting 3 and random 0.6
        // that is floor(2.3) = 2 extra. Without a recent player hit nothing drops, but the method
        // still reports the phantom as handled.
        if (a.health.RecentlyHitByPlayer) Drop(a, "phantom_membrane", UnityEngine.Random.Range(0, 2) + Mathf.FloorToInt(UnityEngine.Random.value * inventory.Held.GetEnchantment("looting") + .5f));
        return true;
    }

    /// <summary>
    /// Brutes and zombified piglins both count as family members, which many callers rely on before
    /// narrowing by id.
    /// </summary>
    public static bool IsPiglinFamily(string id) => id == "minecraft:piglin" || id == "minecraft:piglin_brute" || id == "minecraft:zombified_piglin";

    /// <summary>
    /// initialize only gates the 20% baby roll, so calling this again cannot turn an existing
    /// piglin into a baby. Brutes and zombified always get a weapon. An adult plain piglin takes a
    /// crossbow half the time, otherwise a spear with 1 in 10 odds or else a sword. Each of the
    /// four gold pieces is rolled separately at 10%. Plain babies stay unarmed and gain no bonus
    /// experience.
    /// </summary>
    void InitializePiglin(Actor a, bool initialize)
    {
        if (!IsPiglinFamily(a.definition.id)) return;
        string id = a.definition.id;
        if (id == "minecraft:piglin" && initialize && UnityEngine.Random.value < .2f) SetBaby(a, true);
        if (id == "minecraft:piglin_brute") a.WildlifeWeapon = new MinecraftItemStack("golden_axe", 1);
        else if (id == "minecraft:zombified_piglin") a.WildlifeWeapon = new MinecraftItemStack(UnityEngine.Random.Range(0, 20) == 0 ? "golden_spear" : "golden_sword", 1);
        else if (!a.IsBaby)
        {
            a.WildlifeWeapon = new MinecraftItemStack(UnityEngine.Random.value < .5f ? "crossbow" : (UnityEngine.Random.Range(0, 10) == 0 ? "golden_spear" : "golden_sword"), 1);
            string[] pieces = { "golden_helmet", "golden_chestplate", "golden_leggings", "golden_boots" };
            foreach (string piece in pieces) if (UnityEngine.Random.value < .1f)
                {
                    MinecraftItemStack stack=new(piece, 1);
                    a.piglinArmor.Add(stack);
                    // Armour without a definition adds nothing rather than failing.
                    a.health.armor+=stack.Definition?.armor??0;
                }
        }
        // The integer range includes 600 to 2400 ticks. SelectPiglinTarget counts this down before
        // hoglins become eligible prey.
        a.piglinHuntTicks = UnityEngine.Random.Range(600, 2401);
        if (a.WildlifeWeapon != null) a.health.experienceReward += UnityEngine.Random.Range(1, 4);
    }

    bool PlayerWearsGold()
    {
        // Slots 36 to 39 are both included, and a single non-empty stack whose id starts with the
        // golden_ prefix is enough.
        for (int i = 36; i <= 39; i++)
        {
            MinecraftItemStack s = inventory.GetSlot(i);
            if (s != null && !s.IsEmpty && s.id.StartsWith("minecraft:golden_", System.StringComparison.Ordinal)) { return true; }
        }
        return false;
    }

    public void OnPiglinDamaged(MinecraftNpcHealth victim, bool playerSource, MinecraftNpcHealth attacker)
    {
        Actor a = FindActor(victim);
        // The event is ignored for dead or non-family victims. For non-player damage it is also
        // ignored without an available attacker, for self-damage, and for attackers that are plain
        // piglins or brutes, so those never start fights with kin.
        if ((a == null || !IsPiglinFamily(a.definition.id) || victim.IsDead || (!playerSource && (attacker == null || attacker == victim || !attacker.IsAvailable || (IsPiglinFamily(attacker.EntityId) && attacker.EntityId != "minecraft:zombified_piglin")))))
            return;
        a.PiglinAdmireTicks = 0;
        a.piglinOffhand = null;
        // A player hit also blocks gold admiring for 400 ticks, counted down in TickPiglin.
        if (playerSource) a.piglinAdmireDisabled = 400;
        SetPiglinAnger(a, playerSource, attacker);
        // Anger spreads only between members of the same kind, zombified to zombified or
        // non-zombified to non-zombified. It reaches 35 blocks for zombified and 16 otherwise on x
        // and z, and 10 vertically, measured from the victim.
        float unit = motor.unitsPerBlock; float range = a.definition.id == "minecraft:zombified_piglin" ? 35 : 16;
        foreach (Actor other in actors)
            if (other != a && other.health != null && other.health.IsAvailable
                && IsPiglinFamily(other.definition.id) && (a.definition.id == "minecraft:zombified_piglin") == (other.definition.id == "minecraft:zombified_piglin"))
            {
                Vector3 d = other.health.FeetPosition - victim.FeetPosition;
                if (Mathf.Abs(d.x) <= range * unit && Mathf.Abs(d.z) <= range * unit && Mathf.Abs(d.y) <= 10 * unit) SetPiglinAnger(other, playerSource, attacker);
            }
    }

    void SetPiglinAnger(Actor a, bool player, MinecraftNpcHealth attacker)
    {
        var zombified = a.definition.id == "minecraft:zombified_piglin";
        // Zombified anger lasts 400 to 780 ticks and the others a fixed 600. A player target and a
        // mob target are exclusive, and pathAge is reset so pathing restarts.
        a.PiglinAngerTicks = zombified ? UnityEngine.Random.Range(400, 781) : 600;
        a.HasPlayerTarget = player; a.mobTarget = player ? null : WildlifeTarget(attacker); a.pathAge = 0;
        // Non-zombified babies flee instead, for 100 ticks, away from the player or the attacking
        // mob.
        if (a.IsBaby && !zombified) { a.piglinFleeTicks = 100; a.piglinThreat = player ? transform.position : attacker.FeetPosition; }
        // Zombified piglins get an angry sound 0 to 20 ticks later and a first alert after 80 to
        // 120 ticks.
        if (zombified) { a.piglinAngerSound = UnityEngine.Random.Range(0, 21); a.piglinAlertTicks = UnityEngine.Random.Range(80, 121); }
    }

    public void AngerPiglinsAtPlayer(Vector3 position, bool requireSight = false)
    {
        // Creative and spectator players never anger piglins this way.
        if (manager.isCreative || manager.isSpectator) return;
        float unit = motor.unitsPerBlock, range = 16 * unit;
        // Only plain piglins without a current target react, within a 16-block cube around the
        // given position rather than around the player.
        foreach (Actor a in actors)
            if (a.definition.id == "minecraft:piglin" && a.health != null && a.health.IsAvailable && !RaidHasTarget(a)
                && Mathf.Abs(a.health.FeetPosition.x - position.x) <= range && Mathf.Abs(a.health.FeetPosition.y - position.y) <= range
                && Mathf.Abs(a.health.FeetPosition.z - position.z) <= range && (!requireSight || Visible(a, PlayerBounds().center)))
                SetPiglinAnger(a, true, null);
    }

    bool TickPiglin(Actor a)
    {
        if (!IsPiglinFamily(a.definition.id)) return false;
        bool zombified = a.definition.id == "minecraft:zombified_piglin";
        bool brute = a.definition.id == "minecraft:piglin_brute";
        // Non-immune non-zombified piglins convert once their counter passes 300. The tick ends
        // there because the actor is replaced.
        if (!zombified && !a.PiglinImmuneToZombification && ++a.PiglinTimeInOverworld > 300) { ConvertPiglin(a); return true; }
        if (!zombified && a.PiglinImmuneToZombification) a.PiglinTimeInOverworld = 0;
        if (a.piglinAdmireDisabled > 0) a.piglinAdmireDisabled--;
        // A zombified piglin chasing the player keeps its anger until the player target is
        // dropped, e.g. by range below.
        if (a.PiglinAngerTicks > 0 && !(zombified && a.HasPlayerTarget)) a.PiglinAngerTicks--;
        if (a.WildlifeSwingTicks > 0) a.WildlifeSwingTicks--;
        // Mounted piglins still run their counters above but do not move.
        if (a.health.IsMounted) return true;
        float unit = motor.unitsPerBlock; Vector3 feet = a.health.FeetPosition; Vector3 dir = Vector3.zero; float scale = 0.6f;

        if (zombified)
        {
            // -1 means no sound is pending. The post-decrement plays the sound on the tick the
            // value is 0 and leaves it at -1.
            if (a.piglinAngerSound >= 0 && a.piglinAngerSound-- == 0)
                MinecraftAudio.PlayAt("entity.zombified_piglin.angry", feet, 2, 1.8f * (1 + (UnityEngine.Random.value - UnityEngine.Random.value) * .2f), null);
            if (a.PiglinAngerTicks == 0) { a.HasPlayerTarget = false; a.mobTarget = null; }
            // Every 80 to 120 ticks, a zombified piglin that can see its target recruits idle
            // zombified piglins within 35 blocks horizontally and 10 vertically.
            if (RaidHasTarget(a) && --a.piglinAlertTicks <= 0)
            {
                a.piglinAlertTicks = UnityEngine.Random.Range(80, 121);
                if (Visible(a, RaidTargetEye(a)))
                    foreach (Actor other in actors)
                        if (other != a && other.definition.id == "minecraft:zombified_piglin" && other.health != null && other.health.IsAvailable && !RaidHasTarget(other))
                        {
                            Vector3 d = other.health.FeetPosition - feet;
                            if (Mathf.Abs(d.x) <= 35 * unit && Mathf.Abs(d.z) <= 35 * unit && Mathf.Abs(d.y) <= 10 * unit)
                                SetPiglinAnger(other, a.HasPlayerTarget, a.mobTarget?.health);
                        }
            }
        }

        // The player target is dropped beyond 35 blocks for zombified, 12 for brutes and 16 for
        // plain piglins.
        if (a.HasPlayerTarget && (manager.isCreative || manager.isSpectator || stats.IsDead || Vector3.Distance(feet, transform.position) > (zombified ? 35 : brute ? 12 : 16) * unit)) a.HasPlayerTarget = false;
        if (a.mobTarget != null && (a.mobTarget.health == null || !a.mobTarget.health.IsAvailable)) a.mobTarget = null;
        // Once a second, plain piglins flee from the first visible zombified piglin or zoglin
        // within 6 blocks, for 100 to 140 ticks.
        if (!zombified && !brute && a.age % 20 == 0)
            foreach (Actor other in actors)
                if (other != a && other.health != null && other.health.IsAvailable && (other.definition.id == "minecraft:zombified_piglin" || other.definition.id == "minecraft:zoglin")
                    && (other.health.FeetPosition - feet).sqrMagnitude < 36 * unit * unit && Visible(a, other.health.BodyBounds.center))
                { a.piglinThreat = other.health.FeetPosition; a.piglinFleeTicks = UnityEngine.Random.Range(100, 141); break; }

        if (a.piglinFleeTicks > 0)
        {
            // Fleeing heads to a point 12 blocks away from the threat and clears both targets, so
            // fleeing overrides combat.
            a.piglinFleeTicks--; dir = Direction(a, feet + (feet - a.piglinThreat).normalized * 12 * unit); scale = 1; a.Goal = "piglin_avoid"; a.HasPlayerTarget = false; a.mobTarget = null;
        }
        else if (a.PiglinAdmireTicks > 0)
        {
            // Bartering happens only when an adult finishes admiring a gold ingot. The offhand
            // item is cleared either way.
            if (--a.PiglinAdmireTicks == 0) { if (!a.IsBaby && a.piglinOffhand?.id == "minecraft:gold_ingot") PiglinBarter(a); a.piglinOffhand = null; }
            a.Goal = "piglin_admire";
        }
        else
        {
            if (!zombified && !a.IsBaby && a.age % 20 == 0 && !RaidHasTarget(a)) SelectPiglinTarget(a, brute);
            if (RaidHasTarget(a))
            {
                Vector3 target = RaidTargetFeet(a); bool seen = Visible(a, RaidTargetEye(a)); float distance = Vector3.Distance(feet, target) / unit; scale = 1;
                if (a.WildlifeWeapon?.id == "minecraft:crossbow")
                {
                    // A crossbow user backs away at 0.75 speed when closer than 5 blocks with
                    // sight, and closes in beyond 8 or without sight. Between 5 and 8 it stands
                    // still, and it shoots only with sight within 8.
                    if (distance < 5 && seen) { dir = (feet - target).normalized; scale = .75f; }
                    else if (distance > 8 || !seen) dir = Direction(a, target);
                    if (seen && distance <= 8) TickPiglinCrossbow(a, target);
                    a.Goal = "piglin_crossbow";
                }
                else if (a.WildlifeWeapon?.Definition?.spear == true)
                {
                    dir = TickPiglinSpear(a, target, seen); a.Goal = a.PiglinSpearState == 2 ? "piglin_spear_retreat" : a.PiglinSpearState == 1 ? "piglin_spear_charge" : "piglin_spear_approach";
                }
                else
                {
                    dir = Direction(a, target);
                    // Melee reach is the body grown 1.2 blocks on x and z only.
                    Bounds arm = a.health.BodyBounds; arm.Expand(new Vector3(1.2f, 0, 1.2f) * unit);
                    if (a.attackCooldown <= 0 && seen && arm.Intersects(a.HasPlayerTarget ? PlayerBounds() : a.mobTarget.health.BodyBounds))
                    {
                        // Weapon damage adds attackDamage minus 1, never below zero, and no weapon
                        // counts as 1, adding nothing. A base of 5 with a weapon of 4 gives 8.
                        float damage = a.definition.damage + Mathf.Max(0f, (a.WildlifeWeapon?.Definition?.attackDamage ?? 1) - 1);
                        a.attackCooldown = 20; a.WildlifeSwingTicks = 6;
                        if (a.HasPlayerTarget) combat.ReceiveNpcAttack(a.health, damage);
                        else a.mobTarget.health.DamageByType(damage, feet, "minecraft:mob_attack", false, a.health);
                    }
                    a.Goal = "piglin_melee";
                }
            }
            else
            {
                // Losing the target cancels any spear run and a crossbow charge in progress.
                a.PiglinSpearTicks = a.PiglinSpearState = 0; a.piglinSpearReposition = false;
                if (a.CrossbowState == 1) { a.CrossbowState = 0; a.CrossbowUseTicks = 0; }
                if (!zombified && !brute && a.piglinAdmireDisabled == 0 && a.age % 10 == 0) FindPiglinGold(a, ref dir);
                if (dir.sqrMagnitude == 0)
                {
                    // A new wander point is picked every 120 ticks, and movement stops once within
                    // one block of it.
                    if (a.age % 120 == 0) a.wander = RandomDestination(a, 10);
                    if ((a.wander - feet).sqrMagnitude > unit * unit) dir = Direction(a, a.wander);
                }
                a.Goal = "piglin_idle";
            }
        }
        // For example, a plain adult moves at 0.35 × 0.6 = 0.21 while idle and a baby at 1.5 times
        // that. Angry zombified adults use 0.28 and other zombified 0.23.
        float speed=(zombified ? (!a.IsBaby && a.PiglinAngerTicks>0 ? .28f:.23f):.35f)*(a.IsBaby?1.5f:1f)*scale*EffectSpeed(a);
        Move(a,dir,speed,false);FaceSimpleMob(a,dir);
        WildlifeAmbient(a);return true;
    }

    void SelectPiglinTarget(Actor a, bool brute)
    {
        // SelectPiglinTarget is called every 20 ticks, which matches the 20-tick step in the hunt
        // countdown below.
        float unit = motor.unitsPerBlock, range = brute ? 12 : 16;
        bool threatVisible = !manager.isCreative && !manager.isSpectator && !stats.IsDead
            && (transform.position - a.health.FeetPosition).sqrMagnitude <= range * range * unit * unit && Visible(a, PlayerBounds().center);
        // The player is targeted when seen in range by a brute, by an angry piglin, or when the
        // player wears no gold.
        if (threatVisible && (brute || a.PiglinAngerTicks > 0 || !PlayerWearsGold())) { a.HasPlayerTarget = true; return; }
        // Starting best at the squared range means a mob must lie inside range to be chosen, and
        // the nearest one wins.
        float best = range * range * unit * unit;
        foreach (Actor other in actors)
            if (other != a && other.health != null && other.health.IsAvailable && Visible(a, other.health.BodyBounds.center)
                && (other.definition.id == "minecraft:wither_skeleton" || other.definition.id == "minecraft:wither" || (other.definition.id == "minecraft:hoglin" && !brute && !other.IsBaby && a.piglinHuntTicks <= 0)))
            {
                float d = (other.health.FeetPosition - a.health.FeetPosition).sqrMagnitude;
                if (d < best) { best = d; a.mobTarget = other; }
            }
        a.piglinHuntTicks -= 20;
        // Choosing a hoglin resets the hunt countdown, so hunts are spaced 600 to 2400 ticks
        // apart.
        if (a.mobTarget?.definition.id == "minecraft:hoglin") a.piglinHuntTicks = UnityEngine.Random.Range(600, 2401);
    }

    /// <summary>
    /// Spear state 0 approaches, 1 charges and 2 retreats. The method returns the movement
    /// direction for this tick, and zero means stand still.
    /// </summary>
    Vector3 TickPiglinSpear(Actor a, Vector3 target, bool visible)
    {
        float unit=motor.unitsPerBlock,distance=Vector3.Distance(a.health.FeetPosition,target)/unit;
        float[] p=a.WildlifeWeapon.Definition.spearParameters;
        // A spear without at least nine parameters is used like a plain melee chase.
        if(p==null||p.Length<9)return Direction(a,target);
        if(a.PiglinSpearState==0)
        {
            // The charge starts only within 10 blocks, with the use sound.
            if(distance>10)return Direction(a,target);
            a.PiglinSpearState=1;a.PiglinSpearTicks=0;a.piglinSpearContact=0;
            a.piglinSpearReposition=false;
            MinecraftAudio.PlayAt("item.spear.use",a.health.FeetPosition,1,1,null);
        }
        if(a.PiglinSpearState==2)
        {
            // Retreat ends after 100 ticks or within one block of the retreat point, and the cycle
            // returns to approach.
            if(++a.PiglinSpearTicks>=100||(a.piglinSpearAway-a.health.FeetPosition).sqrMagnitude<unit*unit)
            {a.PiglinSpearState=a.PiglinSpearTicks=0;return Vector3.zero;}
            return Direction(a,a.piglinSpearAway);
        }
        a.PiglinSpearTicks++;
        // The charge lasts (p[2] + p[7]) × 20 ticks and then switches to retreat. The retreat
        // distances passed in shrink as the target gets farther away.
        if(a.PiglinSpearTicks>=(int)((p[2]+p[7])*20))
        {
            a.PiglinSpearState=2;a.PiglinSpearTicks=0;
            a.piglinSpearAway=PiglinSpearRetreat(a,target,Mathf.Max(0,9-distance),Mathf.Max(1,11-distance));
            return Direction(a,a.piglinSpearAway);
        }
        if(a.piglinSpearContact>0)a.piglinSpearContact--;
        // Hits become possible after p[2] × 20 ticks, and each hit blocks further hits for 10
        // ticks.
        if(visible&&a.PiglinSpearTicks>=(int)(p[2]*20)&&a.piglinSpearContact==0)
        {
            Vector3 source=a.health.FeetPosition+Vector3.up*SimpleMobEyeHeight(a)*unit;
            Vector3 direction=(RaidTargetEye(a)-source).normalized;
            Ray ray=new(source,direction);Bounds bounds=a.HasPlayerTarget?PlayerBounds():a.mobTarget.health.HitBounds;
            bounds.Expand(.25f*unit);
            // The target box is grown by 0.25 blocks. A hit must land 2 to 4.5 blocks along the
            // eye ray with no solid block before it.
            if(bounds.IntersectRay(ray,out float hitDistance)&&hitDistance>=2*unit&&hitDistance<=4.5f*unit
               &&!MinecraftLargeFireball.RaycastSolid(motor,ray,hitDistance,out _))
            {
                a.piglinSpearContact=10;
                int windup=a.PiglinSpearTicks-(int)(p[2]*20);
                // Velocities are multiplied by 20, from per tick to per second. closing subtracts
                // the target's own speed along the ray and is never negative.
                float approach=Vector3.Dot(direction,new Vector3(a.vx,a.vertical,a.vz)*20);
                Vector3 targetVelocity=a.HasPlayerTarget?motor.ToWorld(motor.Simulation.lastMovement)/unit
                    : (a.mobTarget.renderCurrent-a.mobTarget.renderPrevious)/unit;
                float closing=Mathf.Max(0,approach-Vector3.Dot(direction,targetVelocity*20));
                // Each effect needs the windup to be inside its own window and enough speed. For
                // example, p[7] = 1 allows a lunge only in the first 20 ticks after hits become
                // possible, and only with closing ≥ 0.2 × p[8].
                bool lunge=windup<=p[7]*20&&closing>=p[8]*0.2f,push=windup<=p[5]*20&&approach>=p[6]*0.2f,dismount=windup<=p[3]*20&&approach>=p[4]*0.2f;
                // Damage grows with closing speed. With closing 5 and p[1] 0.5, floor(2.5) adds 2
                // to the base.
                float damage=a.definition.damage+Mathf.Floor(closing*p[1]);
                if(a.HasPlayerTarget)
                {
                    if(lunge){MinecraftDeathMessageContext.Record("minecraft:mob_attack",a.health.DisplayName,null,a.WildlifeWeapon);stats.DamageByType(damage,"minecraft:mob_attack",a.health.FeetPosition,true);}
                    if(push)motor.Simulation.Knockback(.4,-direction.x,-direction.z);
                    if(dismount){GetComponent<MinecraftBoats>()?.Dismount();DismountAnimal();DismountLlama();DismountHappyGhast();GetComponent<MinecraftRails>()?.Dismount();}
                }
                else
                {
                    if(lunge)a.mobTarget.health.DamageByType(damage,a.health.FeetPosition,"minecraft:mob_attack",false,a.health);
                    if(push)a.mobTarget.health.Knockback(.4,direction);
                    if(dismount){DismountAnimalNpc(a.mobTarget.health);DismountHappyGhastNpc(a.mobTarget.health);GetComponent<MinecraftBoats>()?.DismountNpc(a.mobTarget.health);}
                }
                if(lunge||push||dismount)MinecraftAudio.PlayAt("item.spear.hit",a.health.FeetPosition,1,1,null);
            }
        }
        if(a.piglinSpearReposition)
        {
            if((a.piglinSpearAway-a.health.FeetPosition).sqrMagnitude<unit*unit)a.piglinSpearReposition=false;
            else return Direction(a,a.piglinSpearAway);
        }
        // A target under 2 blocks away triggers a short reposition, 4 to 6 blocks back, before
        // pressing in again.
        if(distance<2)
        {
            a.piglinSpearAway=PiglinSpearRetreat(a,target,Mathf.Max(0,6-distance),Mathf.Max(1,7-distance));
            a.piglinSpearReposition=true;
            return Direction(a,a.piglinSpearAway);
        }
        return Direction(a,target);
    }
}
