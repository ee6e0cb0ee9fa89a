/*
 * Runs water mobs (fish, squid, guardians) each tick: breathing, swim targets, schooling, fleeing,
 * pufferfish inflation, squid thrusts, guardian beams, loot, and filling and emptying mob buckets.
 * TickAquaticMob dispatches to TickFish, TickSquid or TickGuardian, which choose a direction and
 * velocity and hand it to SwimMove. SwimMove resolves it against collision shapes. SwimDestination
 * keeps a cached random target on each Actor that SwimMove clears whenever a move is clipped.
 * TryBucketFish writes a mob's health, variant and age into a bucket's entity data, and
 * TryUseAquaticItem reads it back onto the summoned mob.
 */
using System;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

/// <summary>Concrete aquatic APIs—volumetric swim attributes, fluid query, mob-safe AABB,
/// target persistence/navigation desires, goal selector behaviors and animation state.</summary>
public sealed partial class MinecraftEntityWorld
{
    /// <summary>
    /// Chooses the model and scale from the species and its variant state, and only rebuilds the
    /// visual when the model name changes. The collider and body dimensions are recalculated on
    /// every call, because pufferfish and salmon change size without changing species.
    /// </summary>
    private void RefreshAquaticModel(Actor a)
    {
        // Drops the first ten characters of the id, so "minecraft:salmon" becomes "salmon"; this
        // stem is also the default model name.
        string fstem = a.definition.id.Substring(10), model = fstem;
        float scale = 1f;
        // salmonType 0 gives salmon_small at half scale, 2 gives salmon_large at 1.5, and any
        // other value gives the medium salmon at 1. Pufferfish map puffState 0/1/other to
        // 0.5/0.7/1.
        if (fstem == "salmon") { model = a.salmonType == 0 ? "salmon_small" : a.salmonType == 2 ? "salmon_large" : "salmon"; scale = a.salmonType == 0 ? .5f : a.salmonType == 2 ? 1.5f : 1f; }
        else if (fstem == "pufferfish") { model = a.puffState == 0 ? "pufferfish_small" : a.puffState == 1 ? "pufferfish_medium" : "pufferfish_big"; scale = a.puffState == 0 ? .5f : a.puffState == 1 ? .7f : 1f; }
        else if (fstem == "tropical_fish") model = (a.fishVariant & 0xff) == 0 ? "tropical_fish_small" : "tropical_fish_large";
        a.aquaticScale = scale;
        if (a.aquaticModel != model)
        {
            // Deactivating before Destroy hides the old pose at once, since Destroy only takes
            // effect at the end of the frame.
            if (a.adultPose != null) { a.adultPose.gameObject.SetActive(false); Destroy(a.adultPose.gameObject); }
            a.adultPose = MinecraftEntityModels.Create(a.VisualRoot, model, motor.unitsPerBlock);
            a.aquaticModel = model;
            // A baby with its own baby pose keeps showing that pose, and the new adult pose stays
            // hidden until it grows up.
            a.pose = a.IsBaby && a.babyPose != null ? a.babyPose : a.adultPose;
            a.adultPose.gameObject.SetActive(!a.IsBaby || a.babyPose == null);
            // New renderers must be registered with the health component, or its visual effects
            // would not reach the rebuilt model.
            foreach (var renderer in a.adultPose.GetComponentsInChildren<Renderer>(true))
                a.health.RegisterVisualRenderer(renderer);
        }
        var box = a.body.GetComponent<BoxCollider>();
        // Baby width comes from BabyDimensions and is scaled like the model, so a small salmon
        // gets half the width.
        float width = (a.IsBaby ? BabyDimensions(a.definition.id).x : a.definition.width) * scale;
        box.size = new Vector3(width, a.Height, width) * motor.unitsPerBlock;
        // The box is centred at half height so its bottom sits at the feet.
        box.center = Vector3.up * a.Height * motor.unitsPerBlock * .5f;
        a.motionReady = false;
        a.health.RefreshBodyDimensions();
    }
    /// <summary>
    /// Looks at the single block cell holding the point and reports whether its fluid kind is
    /// water.
    /// </summary>
    private bool WaterAt(Vector3 point) => GetComponent<MinecraftFluids>().At(MinecraftBlockWorld.WorldCell(point)).kind == "minecraft:water";
    /// <summary>Destination candidate must be wholly inside water and free of solid collision.</summary>
    private bool WaterDestination(Actor a, Vector3 position)
    {
        // Tests water at the mob's mid-height above the candidate feet, not at the feet
        // themselves.
        if (!WaterAt(position + Vector3.up * a.Height * motor.unitsPerBlock * .5f)) return false;
        // Half the scaled body width, in blocks, which is the unit used by the DBox collision
        // query.
        float radius = (a.IsBaby ? BabyDimensions(a.definition.id).x : a.definition.width) * a.aquaticScale * .5f;
        var feetBlocks = motor.ToBlocks(position);
        // Shrinking by 1e-5 blocks stops shapes that only touch a face from counting as a
        // collision.
        var box = new DBox(feetBlocks - new DVec(radius, 0, radius), feetBlocks + new DVec(radius, a.Height, radius)).Deflate(1e-5);
        shapes.Clear(); motor.World.GetShapes(box, shapes);
        return !shapes.Any(shape => box.Intersects(shape));
    }
    /// <summary>
    /// Returns a cached swim target in world units, or the current feet position when no target
    /// could be found, so that callers then get a zero direction.
    /// </summary>
    private Vector3 SwimDestination(Actor a)
    {
        var feet = a.health.FeetPosition; float one = motor.unitsPerBlock;
        // Picks a new target when the countdown runs out, or when the valid target is within half
        // a block (sqrMagnitude under 0.25 block²) or no longer a clear water spot.
        if (--a.waterGoalTicks <= 0 || (a.waterDestinationValid && ((a.waterDestination - feet).sqrMagnitude < one*one*.25f || !WaterDestination(a, a.waterDestination))))
        {
            // Elder guardians keep a target for 400 ticks, other guardians for 80, and all other
            // mobs for 40.
            a.waterGoalTicks = IsGuardian(a.definition.id) ? a.definition.id == "minecraft:elder_guardian" ? 400 : 80 : 40;
            a.waterDestinationValid = false;
            // Up to eight random tries inside ±5 blocks horizontally and ±3 vertically. Each try
            // needs a clear water spot and a solid-free line from mid-body to it.
            for (int attempt=0; attempt<8; attempt++)
            {
                var candidate = feet + new Vector3(UnityEngine.Random.Range(-5f,5f),UnityEngine.Random.Range(-3f,3f),UnityEngine.Random.Range(-5f,5f))*one;
                if (!WaterDestination(a, candidate)) continue;
                var delta = candidate - feet; RaycastHit hit;
                if (MinecraftLargeFireball.RaycastSolid(motor, new Ray(feet + Vector3.up * a.Height * one * .5f, delta.normalized), delta.magnitude, out hit)) continue;
                a.waterDestination = candidate; a.waterDestinationValid = true; break;
            }
            // When all eight tries fail, the search runs again after 10 ticks instead of waiting a
            // full period.
            if (!a.waterDestinationValid) a.waterGoalTicks = 10;
        }
        return a.waterDestinationValid ? a.waterDestination : feet;
    }
    /// <summary>
    /// Returns false for non-aquatic ids so the caller can run other behaviour. Every aquatic mob
    /// is handled here and returns true, including ones that are mounted.
    /// </summary>
    private bool TickAquaticMob(Actor a)
    {
        if (!IsAquatic(a.definition.id)) return false;
        // Saves last tick's animation values before this tick changes them.
        a.waterPosePhaseOld = a.waterPosePhase; a.squidTentacleOld=a.squidTentacle; a.squidPitchOld=a.squidPitch; a.squidRollOld=a.squidRoll; a.guardianTailOld=a.guardianTail; a.guardianSpikesOld=a.guardianSpikes;
        if (a.glowDarkTicks>0)a.glowDarkTicks--;
        if (a.health.IsMounted)
        {
            a.Goal="riding";
            return true;
        }
        // Wetness is sampled over the whole body bounds, and FluidDepth is set to the full height
        // whenever the mob is wet.
        bool wet = SampleMobFluid(a.health.BodyBounds).kind == "water";
        a.FluidKind = wet ? "water" : null; a.FluidDepth = wet ? a.Height : 0;
        // Air refills to 300 in water, and always for guardians. Out of water it falls by one per
        // tick; on reaching -20 it resets to 0 and deals 2 drowning damage. That is 320 ticks
        // before the first hit, then one hit every 20 ticks.
        if (wet || IsGuardian(a.definition.id)) a.waterAir = 300; else if (--a.waterAir <= -20) { a.waterAir = 0; a.health.DamageByType(2, null, "minecraft:drown", true); }
        if (IsGuardian(a.definition.id)) TickGuardian(a, wet); else if (IsSquid(a.definition.id)) TickSquid(a, wet); else TickFish(a, wet);
        return true;
    }
    private void TickFish(Actor a, bool wet)
    {
        // Inflation runs before movement, so a model change made here is already in place for this
        // tick's move.
        if (a.definition.id == "minecraft:pufferfish") TickPuffer(a);
        a.Goal = wet ? "swim" : "flop";
        var feet = a.health.FeetPosition; Vector3 direction = Vector3.zero; float speed = 1f;
        if (wet)
        {
            var destination = SwimDestination(a); float scale=motor.unitsPerBlock;
            if (a.definition.id != "minecraft:pufferfish")
            {
                // Lets go of a leader that is gone, unavailable or more than 11 blocks away.
                if (a.fishLeader != null && (a.fishLeader.health == null || !a.fishLeader.health.IsAvailable || (a.fishLeader.health.FeetPosition - feet).sqrMagnitude > 11*11*scale*scale)) a.fishLeader = null;
                // Every 200–399 ticks a fish without a leader looks for one. The candidate must be
                // the same species, available, leaderless itself, within 8 blocks (64 block²) and
                // earlier in the actors list, and must have fewer than 4 followers for salmon or 7
                // otherwise. The index rule means a fish can never pick a later fish, so two fish
                // cannot lead each other.
                if (--a.waterSchoolTicks <= 0)
                {
                    a.waterSchoolTicks=200+UnityEngine.Random.Range(0,200);
                    if (a.fishLeader == null) a.fishLeader = actors.FirstOrDefault(other => other != a && other.definition.id == a.definition.id && other.health.IsAvailable && other.fishLeader == null && (other.health.FeetPosition - feet).sqrMagnitude < 64*scale*scale && actors.Count(f=>f.fishLeader == other) < (a.definition.id == "minecraft:salmon" ? 4 : 7) && actors.IndexOf(other) < actors.IndexOf(a));
                }
                if (a.fishLeader != null) { destination=a.fishLeader.health.FeetPosition; a.Goal="follow_school"; }
            }
            // A player in survival-style play within 8 blocks makes the fish head 5 blocks
            // straight away at 1.6× speed, but only if that spot passes WaterDestination.
            if (!manager.isCreative && !manager.isSpectator && !stats.IsDead && (transform.position-feet).sqrMagnitude < 64*scale*scale)
            {
                Vector3 away=feet+(feet-transform.position).normalized*5*scale; if (WaterDestination(a,away)) { destination=away; speed=1.6f; a.Goal="avoid_player"; }
            }
            // Panic runs after player avoidance, so damage within the last 40 ticks overrides it,
            // at 1.25× speed away from the damage source.
            if (a.health.LastDamageAge < 40 && a.health.LastDamageSourcePosition.HasValue)
            {
                Vector3 away=feet+(feet-a.health.LastDamageSourcePosition.Value).normalized*5*scale; if (WaterDestination(a,away)) { destination=away; speed=1.25f; a.Goal="panic"; }
            }
            Vector3 toward=destination-feet; if (toward.sqrMagnitude>.01f) direction=toward.normalized;
            // Speed eases 12.5% of the way toward its target each tick. For example, from 0 toward
            // a speed of 1 it reaches 0.125 after one tick and about 0.23 after two.
            a.swimSpeed = Mathf.Lerp(a.swimSpeed, direction.sqrMagnitude>0 ? a.definition.speed*speed : 0, .125f);
            if (WaterAt(feet + Vector3.up*SimpleMobEyeHeight(a)*scale)) a.vertical += .005f;
            a.vertical += a.swimSpeed*direction.y*.1f; a.vx+=direction.x*a.swimSpeed*.01f; a.vz+=direction.z*a.swimSpeed*.01f;
            SwimMove(a); a.vx*=.9f; a.vz*=.9f; a.vertical=a.vertical*.9f-.005f;
        }
        else
        {
            // On land a grounded fish hops 0.4 upward with a random sideways nudge of up to ±0.05,
            // and plays the flop sound once per hop.
            if (a.grounded) { a.vertical=.4f; a.vx += (UnityEngine.Random.value*2-1)*.05f; a.vz += (UnityEngine.Random.value*2-1)*.05f; a.grounded=false; Sound(a,"flop"); }
            Move(a, Vector3.zero, 0, false);
        }
        if (direction.sqrMagnitude>0) AquaticFace(a, direction, 90);
        // The pose phase advances 1.5 per tick on land against 1 in water, so flopping animates
        // faster.
        a.waterPosePhase += wet ? 1 : 1.5f;
    }
    private void SwimMove(Actor a)
    {
        // Does nothing while external physics owns the body or no block world is loaded.
        if (a.health.PhysicsOwnsMotion || motor.World == null) return;
        PrepareMotion(a);
        var envelope = new DVec(a.vx, a.vertical, a.vz);
        PowderSnowMotion(a, ref envelope);
        // Gathers collision shapes over the current box stretched along this tick's motion, so any
        // obstacle the move could reach is included.
        shapes.Clear(); motor.World.GetEntityShapes(a.motionBox.Expand(envelope), shapes, a.health, a.fallDistance);
        var actual = MinecraftPhysics.Resolve(a.motionBox, envelope, shapes);
        // The mob only counts as grounded when it was moving down and the downward move was cut
        // short.
        a.grounded = envelope.y < 0 && actual.y != envelope.y;
        if (actual.x != envelope.x) a.vx = 0;
        if (actual.y != envelope.y) a.vertical = 0;
        if (actual.z != envelope.z) a.vz = 0;
        // Any clipped axis clears the swim target, so SwimDestination picks a new one on its next
        // call instead of pushing into a wall.
        if ((actual-envelope).LengthSquared>1e-8) a.waterDestinationValid=false;
        a.motionPosition += actual; a.motionBox = a.motionBox.Move(actual);
        a.health.transform.position = a.lastMotionPosition = motor.ToWorld(a.motionPosition);
        // Fall distance is reset on every swim move, so fall damage never builds up from swimming.
        a.fallDistance = 0;
    }
    private void AquaticFace(Actor a, Vector3 direction, float degrees = 90)
    {
        // Vertical motion is dropped, so turning only changes yaw, by at most the given number of
        // degrees per call.
        direction.y=0;
        if (direction.sqrMagnitude>1e-8f) a.health.transform.rotation=Quaternion.RotateTowards(a.health.transform.rotation,Quaternion.LookRotation(direction),degrees);
        a.body.rotation=Quaternion.identity; a.headYaw=0;
    }
    /// <summary>
    /// Other aquatic mobs, nautiluses, turtles, dolphins, tadpoles and sulfur cubes neither scare a
    /// pufferfish nor get stung by it.
    /// </summary>
    private static bool PufferIgnores(string id) => IsAquatic(id)||IsNautilus(id)||id=="minecraft:turtle"||id=="minecraft:dolphin"||id=="minecraft:tadpole"||id=="minecraft:sulfur_cube";
    private void TickPuffer(Actor a)
    {
        // The scare zone is the body bounds grown by 4 blocks.
        float scale=motor.unitsPerBlock; var scare=a.health.BodyBounds; scare.Expand(4*scale);
        bool threat=(!manager.isCreative&&!manager.isSpectator&&!stats.IsDead&&scare.Intersects(PlayerBounds()))||MinecraftNpcHealth.All.Any(n=>n!=null&&n!=a.health&&n.IsAvailable&&!PufferIgnores(n.EntityId)&&scare.Intersects(n.BodyBounds));
        int old=a.puffState;
        // Under threat, puffState goes 0→1 on the first tick and 1→2 once inflateTicks passes 40.
        // Without a threat, deflateTicks keeps counting from when the threat began: after more
        // than 60 ticks the fish shrinks 2→1, and after more than 100 it shrinks 1→0.
        if(threat){if(a.inflateTicks==0){a.inflateTicks=1;a.deflateTicks=0;}if(a.puffState==0)a.puffState=1;else if(a.inflateTicks>40)a.puffState=2;a.inflateTicks++;}
        else{a.inflateTicks=0;if(a.puffState==2&&a.deflateTicks>60)a.puffState=1;else if(a.puffState==1&&a.deflateTicks>100)a.puffState=0;a.deflateTicks++;}
        // A state change plays blow_up or blow_out and rebuilds the model and collider at the new
        // scale.
        if(old!=a.puffState){Sound(a,a.puffState>old?"blow_up":"blow_out");RefreshAquaticModel(a);}
        if(a.puffState==0)return;
        var outer=a.health.BodyBounds;
        // Touching the player deals 1+puffState damage. If the attack is accepted it also gives
        // poison for 60×puffState ticks, so 120 ticks at full inflation.
        if(!manager.isCreative&&!manager.isSpectator&&!stats.IsDead&&outer.Intersects(PlayerBounds())&&combat.ReceiveNpcAttack(a.health,1+a.puffState)){GetComponent<MinecraftPlayerEffects>().Give("poison",60*a.puffState,0,false,false,null);Sound(a,"sting");}
        // Other mobs are stung within 0.6 blocks of the body, a wider reach than the player check
        // above.
        outer.Expand(.6f*scale);
        foreach(var other in MinecraftNpcHealth.All)
            if(other!=null&&other!=a.health&&other.IsAvailable&&!PufferIgnores(other.EntityId)&&outer.Intersects(other.BodyBounds)&&other.DamageByType(1+a.puffState,a.health.FeetPosition,"minecraft:mob_attack",false,a.health)){other.GiveEffect("poison",60*a.puffState,0,false);Sound(a,"sting");}
    }
    /// <summary>
    /// Squids move in pulses. waterPosePhase runs from 0 to 2π; the first half animates the
    /// tentacles and thrusts near its end, and the second half glides under drag.
    /// </summary>
    private void TickSquid(Actor a, bool wet)
    {
        a.Goal=wet?"squid_swim":"stranded";
        a.waterPosePhase+=a.squidPhaseSpeed;
        if(a.waterPosePhase>Mathf.PI*2)
        {
            // The old phase wraps too, so blending between old and new does not sweep back across
            // the whole cycle.
            a.waterPosePhase-=Mathf.PI*2;a.waterPosePhaseOld=a.waterPosePhase;
            // One wrap in ten picks a new speed, 0.2/(1+r) for r in [0,1), which falls in (0.1,
            // 0.2].
            if(UnityEngine.Random.Range(0,10)==0)a.squidPhaseSpeed=.2f/(UnityEngine.Random.value+1);
        }
        if(wet)
        {
            var destination=SwimDestination(a);var toward=(destination-a.health.FeetPosition);
            // A fresh heading of length 0.2 toward the target is taken on a 1-in-50 tick, or
            // whenever the stored heading is nearly zero.
            if(UnityEngine.Random.Range(0,50)==0||a.squidDirection.sqrMagnitude<1e-5f)a.squidDirection=toward.normalized*.2f;
            if(a.health.LastDamageAge<40&&a.health.LastDamageSourcePosition.HasValue)
            {
                // The flee vector is in blocks and applies within 10 blocks. Its length is
                // d×(3−max(0,d−5)/5)/20: at d=4 that gives 0.6, and at d=10 it gives 1.0.
                var away=(a.health.FeetPosition-a.health.LastDamageSourcePosition.Value)/motor.unitsPerBlock;
                if(away.sqrMagnitude<100){a.squidDirection=away*(3-Mathf.Max(0,away.magnitude-5)/5)/20;a.Goal="flee";}
            }
            if(a.waterPosePhase<Mathf.PI)
            {
                float phase=a.waterPosePhase/Mathf.PI;
                a.squidTentacle=Mathf.Sin(phase*phase*Mathf.PI)*Mathf.PI*.25f;
                // Velocity is set directly, not added, only in the last quarter of the first
                // half-cycle (phase above 0.75).
                if(phase>.75f){a.vx=a.squidDirection.x;a.vertical=a.squidDirection.y;a.vz=a.squidDirection.z;}
            }
            else{a.squidTentacle=0;a.vx*=.9f;a.vertical*=.9f;a.vz*=.9f;}
            var direction=new Vector3(a.vx,a.vertical,a.vz);AquaticFace(a,direction,18);
            // The pitch target is 0° when moving straight up and −90° when moving level,
            // approached 10% per tick.
            a.squidPitch=Mathf.Lerp(a.squidPitch,-Mathf.Atan2(new Vector2(direction.x,direction.z).magnitude,direction.y)*Mathf.Rad2Deg,.1f);
            a.squidRoll+=Mathf.PI*1.5f;
            SwimMove(a);
        }
        else
        {
            a.squidTentacle=Mathf.Abs(Mathf.Sin(a.waterPosePhase))*Mathf.PI*.25f;
            // A stranded squid slowly tips toward −90° and keeps flexing its tentacles with the
            // phase.
            a.squidPitch=Mathf.Lerp(a.squidPitch,-90,.02f);
            Move(a, Vector3.zero, 0, false);
        }
        // Glow squids emit one glow particle every third tick of age.
        if(a.definition.id=="minecraft:glow_squid"&&a.age%3==0)MinecraftVisualEffects.SourceParticle("glow",a.health.HitBounds.center,Vector3.zero,0,null,1,null,false,false);
    }
    /// <summary>
    /// A player target is valid whenever the player is in survival-style play and alive. A mob
    /// target must still exist and be available.
    /// </summary>
    private bool GuardianTargetValid(Actor a)=>a.HasPlayerTarget?!manager.isCreative&&!manager.isSpectator&&!stats.IsDead:a.mobTarget!=null&&a.mobTarget.health!=null&&a.mobTarget.health.IsAvailable;
    /// <summary>
    /// With no target, the aim falls back to the guardian's own hit centre.
    /// </summary>
    private Vector3 GuardianTarget(Actor a)=>a.HasPlayerTarget?PlayerBounds().center:(a.mobTarget==null?a.health.HitBounds.center:a.mobTarget.health.HitBounds.center);
    private void TickGuardian(Actor a, bool wet)
    {
        bool elder=a.definition.id=="minecraft:elder_guardian";float scale=motor.unitsPerBlock;
        // Every 1200 ticks, shifted per mob by elderEffectOffset, an elder within 50 blocks curses
        // the player. The curse is skipped when the player already has fatigue at amplifier above
        // 2, at amplifier 2 with infinite duration (−1), or at amplifier 2 with at least 1200
        // ticks left. Otherwise it gives 6000 ticks at amplifier 2 with a sound and the
        // apparition.
        if(elder&&(a.age+a.elderEffectOffset)%1200==0&&!manager.isCreative&&!manager.isSpectator&&!stats.IsDead&&((transform.position-a.health.FeetPosition).sqrMagnitude<2500*scale*scale)){var effects=GetComponent<MinecraftPlayerEffects>();var old=effects.Entries.FirstOrDefault(e=>e.id=="mining_fatigue");if(old==null||old.amplifier<2||(old.amplifier==2&&old.duration!=-1&&old.duration<1200)){effects.Give("mining_fatigue",6000,2,false,false,null);MinecraftAudio.PlayAt("entity.elder_guardian.curse",transform.position);MinecraftElderGuardianApparition.Spawn(manager);}}
        bool target=GuardianTargetValid(a);var aim=GuardianTarget(a);
        // The target is dropped when it is out of sight. A normal guardian also drops it within 3
        // blocks; elders keep theirs at close range.
        if(target&&(!Visible(a,aim)||(!elder&&(aim-a.health.HitBounds.center).sqrMagnitude<=9*scale*scale))){a.HasPlayerTarget=false;a.mobTarget=null;target=false;}
        // Every 10th tick without a target, the guardian first tries the player between 3 and 16
        // blocks away and in sight. Failing that, it takes the nearest visible squid or axolotl in
        // the same band.
        if(!target&&a.age%10==0)
        {
            float sq=(transform.position-a.health.FeetPosition).sqrMagnitude/(scale*scale);
            if(!manager.isCreative&&!manager.isSpectator&&!stats.IsDead&&sq>9&&sq<16*16&&Visible(a,PlayerBounds().center)){a.HasPlayerTarget=true;}
            else a.mobTarget = actors.Where(other => (IsSquid(other.definition.id) || other.definition.id == "minecraft:axolotl")&&other.health.IsAvailable&&(other.health.FeetPosition-a.health.FeetPosition).sqrMagnitude>9*scale*scale&&(other.health.FeetPosition-a.health.FeetPosition).sqrMagnitude<256*scale*scale&&Visible(a,other.health.HitBounds.center)).OrderBy(other=>(other.health.FeetPosition-a.health.FeetPosition).sqrMagnitude).FirstOrDefault();
            // The beam counter starts at −10, so the attack sound plays about ten ticks after a
            // target is found.
            target=GuardianTargetValid(a);a.guardianBeamTicks=-10;aim=GuardianTarget(a);
        }
        Vector3 direction=Vector3.zero;
        if(target)
        {
            a.Goal="guardian_beam";AquaticFace(a,aim-a.health.HitBounds.center,90);
            if(++a.guardianBeamTicks==0)MinecraftAudio.PlayAt(elder?"entity.elder_guardian.attack":"entity.guardian.attack",a.health.FeetPosition);
            // Counting from −10, the shot lands about 70 ticks after acquisition for elders and 90
            // ticks for other guardians.
            if(a.guardianBeamTicks>=(elder?60:80))
            {
                // Magic damage is 1, plus 2 on Hard and 2 for an elder, so an elder on Hard deals
                // 5. A separate hit for the definition's damage follows it.
                float damage=1+(stats.difficulty==MinecraftPlayerStats.Difficulty.Hard?2:0)+(elder?2:0);
                if(a.HasPlayerTarget){AquaticDamagePlayer(a.health,damage,"minecraft:indirect_magic");combat.ReceiveNpcAttack(a.health,a.definition.damage);}
                else{a.mobTarget.health.DamageByType(damage,a.health.FeetPosition,"minecraft:indirect_magic",false,a.health);a.mobTarget.health.DamageByType(a.definition.damage,a.health.FeetPosition,"minecraft:mob_attack",false,a.health);}
                // After each shot the guardian clears its target and swim goal, so it must
                // reacquire before firing again.
                a.HasPlayerTarget=false;a.mobTarget=null;a.guardianBeamTicks=-10;a.waterDestinationValid=false;
            }
        }
        else{a.guardianBeamTicks=-10;a.Goal="guardian_swim";direction=(SwimDestination(a)-a.health.FeetPosition).normalized;AquaticFace(a,direction,90);}
        if(wet)
        {
            a.swimSpeed=Mathf.Lerp(a.swimSpeed,direction.sqrMagnitude>0?a.definition.speed:0,.125f);
            a.vx+=direction.x*a.swimSpeed*.1f;a.vz+=direction.z*a.swimSpeed*.1f;a.vertical+=direction.y*a.swimSpeed*.1f;
            // While travelling, a sideways sway along the guardian's right vector and a small
            // vertical bob are added. Both are driven by age plus its offset, so guardians near
            // each other do not sway in step.
            if(direction.sqrMagnitude>0){float side=Mathf.Sin((a.age+a.elderEffectOffset)*.5f)*.05f;var right=a.health.transform.right*side;a.vx+=right.x;a.vz+=right.z;a.vertical+=Mathf.Sin((a.age+a.elderEffectOffset)*.75f)*.025f*.5f;}
            // The downward drift applies only when the guardian has no target and no direction.
            SwimMove(a);a.vx*=.9f;a.vz*=.9f;a.vertical=a.vertical*.9f+(target||direction.sqrMagnitude>0?0:-.005f);
        }
        else
        {
            // A stranded guardian hops 0.5 upward with up to ±0.4 sideways, a stronger jump than a
            // fish's.
            if(a.grounded){a.vertical=.5f;a.vx+=UnityEngine.Random.Range(-.4f,.4f);a.vz+=UnityEngine.Random.Range(-.4f,.4f);a.grounded=false;Sound(a,"flop");}
            Move(a,Vector3.zero,0,false);
        }
        a.guardianTail+=wet?(direction.sqrMagnitude>0?.5f:.1f):2;
        // Spikes extend toward 1 when idle in water, retract toward 0 while swimming, and twitch
        // randomly on land.
        a.guardianSpikes=Mathf.Lerp(a.guardianSpikes,wet?(direction.sqrMagnitude>0?0:1):UnityEngine.Random.value,.06f);
        if(a.age%160==0&&UnityEngine.Random.value<.5f)Sound(a,"ambient");
    }

    /// <summary>
    /// Handles damage events for aquatic and amphibious mobs. A kill by the player rewards nearby
    /// axolotls' owner, each species gets its own reaction, and idle guardians return thorns.
    /// </summary>
    public void OnAquaticDamaged(MinecraftNpcHealth npc, MinecraftNpcHealth attacker, bool playerSource, string damageType, float amount)
    {
        // For each axolotl within 20 blocks of the player that was fighting the mob just killed,
        // regeneration grows by 100 ticks, capped at 2400, and mining fatigue is cleared. This
        // step is skipped for infinite regeneration (negative duration) or 2399 ticks or more
        // already left.
        if (npc != null && npc.IsDead && playerSource)
        {
            var effects = GetComponent<MinecraftPlayerEffects>();
            foreach (var other in actors)
                if (other.definition.id == "minecraft:axolotl" && other.health != null && other.health.IsAvailable && other.waterEnemy == npc && (other.health.FeetPosition - transform.position).sqrMagnitude < 400 * motor.unitsPerBlock * motor.unitsPerBlock)
                {
                    var old = effects.Entries.FirstOrDefault(e => e.id == "regeneration");
                    if (old == null || (old.duration >= 0 && old.duration < 2399))
                        effects.Give("regeneration", Math.Min(2400, 100 + (old != null ? old.duration : 0)), 0, false, false, null);
                    effects.Clear("mining_fatigue");
                }
        }
        var self = FindActor(npc);
        if (self == null) return;
        if (IsAmphibian(self.definition.id)) AmphibianDamaged(self, attacker, playerSource, amount);
        if (IsNautilus(self.definition.id)) NautilusDamaged(self, attacker, playerSource);
        // The non-short-circuit | binds tighter than &&, so this is a squid that was hit by any
        // attacker or by the player.
        if (IsSquid(self.definition.id) && attacker != null | playerSource)
        {
            self.glowDarkTicks=100;Sound(self,"squirt");
            for(int i=0;i<30;i++)MinecraftVisualEffects.SourceParticle(self.definition.id=="minecraft:glow_squid"?"glow_squid_ink":"squid_ink",self.health.HitBounds.center,(UnityEngine.Random.insideUnitSphere*.15f+Vector3.down*.1f)*motor.unitsPerBlock,0,null,1,null,false,false);
        }
        // Thorns only come back while the guardian is nearly still (swimSpeed under 0.01), and
        // only for direct player or mob attacks, with or without the namespace.
        if (IsGuardian(self.definition.id) && self.swimSpeed<.01f && (damageType=="minecraft:player_attack"||damageType=="minecraft:mob_attack"||damageType=="player_attack"||damageType=="mob_attack"))
        {
            // Damage types tagged avoids_guardian_thorns escape the 2 points of thorns damage.
            if(MinecraftDamageTypes.Get(damageType)?.Has("avoids_guardian_thorns")!=true) { if (playerSource) AquaticDamagePlayer(npc,2,"minecraft:thorns"); else if (attacker != null) attacker.DamageByType(2,npc.FeetPosition,"minecraft:thorns",false,npc); }
        }
    }
    private bool AquaticDamagePlayer(MinecraftNpcHealth attacker, float damage, string type)
    {
        // Returns false, doing nothing, in creative or spectator mode or when the player is dead.
        if (manager.isCreative || manager.isSpectator || stats.IsDead) return false;
        // Recorded before the damage, so that a death from this hit can name the attacker.
        MinecraftDeathMessageContext.Record(type, attacker.DisplayName);
        bool accepted = stats.DamageByType(damage, type, attacker.FeetPosition, true, 0, false);
        if (accepted) OnCompanionOwnerHurt(attacker);
        return accepted;
    }
    private void RenderAquaticMob(Actor a, float alpha)
    {
        if (IsAquatic(a.definition.id)) a.pose.AnimateAquaticMob(a, alpha);
    }
    private bool DropAquaticLoot(Actor a)
    {
        if (!IsAquatic(a.definition.id)) return false;
        // The id without its first ten characters, e.g. "cod", used both as the drop item and to
        // test for cod and salmon.
        string id = a.definition.id.Substring(10);
        // Looting only counts when the player hit the mob recently.
        int looting = a.health.RecentlyHitByPlayer ? inventory.Held.GetEnchantment("looting") : 0;
        if (IsFish(a.definition.id))
        {
            // Cod and salmon come out cooked when the fish dies burning; one fish in twenty also
            // drops bone meal.
            Drop(a, a.health.IsBurning && (id == "cod" || id == "salmon") ? "cooked_" + id : id, 1);
            if (UnityEngine.Random.value < .05f) Drop(a, "bone_meal", 1);
        }
        else if (IsSquid(a.definition.id)) Drop(a, id == "glow_squid" ? "glow_ink_sac" : "ink_sac", UnityEngine.Random.Range(1, 4) + UnityEngine.Random.Range(0, looting + 1));
        else
        {
            // Guardians drop 0–2 shards plus 0 to looting extra.
            Drop(a, "prismarine_shard", UnityEngine.Random.Range(0, 3) + UnityEngine.Random.Range(0, looting + 1));
            // Two fifths of guardians drop a cod, two fifths a prismarine crystal, the rest neither.
            float roll = UnityEngine.Random.value;
            if (roll < .4f) Drop(a, a.health.IsBurning ? "cooked_cod" : "cod", 1); else if (roll < .8f) Drop(a, "prismarine_crystals", 1);
            // Elder guardians always add one wet sponge.
            if (id == "elder_guardian") Drop(a, "wet_sponge", 1);
        }
        return true;
    }
    /// <summary>
    /// A water bucket takes up a living fish, axolotl or tadpole into its mob bucket, which keeps
    /// its health, variant, age and name in the bucket's entity data.
    /// </summary>
    private bool TryBucketFish(Actor a, int slot)
    {
        MinecraftItemStack held = inventory.GetSlot(slot);
        // Fails without a water bucket in the slot, for species that cannot be bucketed, or for a
        // mob that is unavailable.
        if (held.id != "minecraft:water_bucket" || !IsBucketAnimal(a.definition.id) || a.health == null || !a.health.IsAvailable) return false;
        string id = a.definition.id.Substring(10);
        var bucket = new MinecraftItemStack(id + "_bucket", 1);
        // Health is written with invariant culture and an f suffix, e.g. 3.0 becomes "{Health:3f",
        // so TryUseAquaticItem can parse it back the same way on any locale.
        string data = "{Health:" + a.health.Health.ToString(System.Globalization.CultureInfo.InvariantCulture) + "f";
        if (id == "tropical_fish") data += ",Variant:" + a.fishVariant;
        if (id == "axolotl") data += ",Variant:" + a.amphibianVariant + ",Age:" + a.growingAge;
        if (id == "tadpole") data += ",Age:" + a.tadpoleAge;
        if (id == "pufferfish") data += ",PuffState:" + a.puffState;
        // salmonType indexes small/medium/large and is written back as the quoted name.
        if (id == "salmon") data += ",type:\"" + new[] { "small", "medium", "large" }[a.salmonType] + "\"";
        bucket.components["minecraft:bucket_entity_data"] = data + "}";
        // Quotes in the custom name are escaped so the stored value stays a single quoted string.
        if (!string.IsNullOrEmpty(a.health.CustomName)) bucket.components["minecraft:custom_name"] = "\"" + a.health.CustomName.Replace("\"", "\\\"") + "\"";
        // A single non-creative bucket is replaced in its slot; otherwise the filled bucket is
        // added, dropping at the player when there is no room.
        if (!manager.isCreative && held.count == 1) inventory.SetSlot(slot, bucket);
        else { if (!manager.isCreative) inventory.Remove(slot, 1); if (inventory.Add(bucket) > 0) MinecraftDroppedItem.SpawnAt(inventory, bucket, transform.position); }
        MinecraftAudio.PlayAt("item.bucket.fill_" + (id == "axolotl" || id == "tadpole" ? id : "fish"), a.health.FeetPosition);
        // The mob is removed only after the bucket has been given out.
        Remove(a.health); motor.TriggerSwing();
        return true;
    }
    /// <summary>
    /// A water bucket aimed at a bucketable mob takes it up before the bucket could pour. A mob
    /// bucket pours a water source at the aimed cell, puts its mob there and leaves an empty bucket.
    /// </summary>
    public bool TryUseAquaticItem(int slot)
    {
        // Resolve runs before the active check and the other guards.
        Resolve();
        if (!active || manager.InputBlocked || manager.isSpectator || slot < 0 || slot >= inventory.slots.Length) return false;
        MinecraftItemStack held = inventory.GetSlot(slot);
        Ray ray = manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        if (held.id == "minecraft:water_bucket")
        {
            // Creative mode reaches two blocks further when picking up a mob.
            var targets = combat.FindTargets(ray, combat.BaseAttackRange + (manager.isCreative ? 2 : 0), 0, 0);
            Actor target = targets.Count > 0 ? FindActor(targets[0]) : null;
            return target != null && TryBucketFish(target, slot);
        }
        // Adventure mode cannot empty mob buckets. Stripping the seven-character "_bucket" suffix
        // gives the mob id, e.g. "minecraft:cod_bucket" becomes "minecraft:cod".
        if (manager.isAdventure || !held.id.EndsWith("_bucket", StringComparison.Ordinal)) return false;
        string id = held.id.Substring(0, held.id.Length - 7);
        if (!IsBucketAnimal(id)) return false;
        var fluids = GetComponent<MinecraftFluids>();
        // Hits are checked nearest first, and the first hit not skipped below decides where the
        // bucket pours.
        foreach (RaycastHit hit in Physics.RaycastAll(ray, GetComponent<MinecraftBlockWorld>().EffectiveInteractionRange * motor.unitsPerBlock, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            var placed = hit.collider.GetComponentInParent<MinecraftPlacedBlock>(); Vector3 normal = MinecraftBlockWorld.FacingNormal(hit.normal, ray);
            // The bucket pours through the player, mobs and fluid to the block behind them.
            if (motor.IsSelf(hit.collider) || hit.collider.GetComponentInParent<MinecraftNpcHealth>() || (placed && MinecraftFluids.IsFluid(placed.blockId))) continue;
            // A placed block puts the water in the neighbouring cell on the hit face. Any other
            // collider uses the cell just past the hit point along the facing normal.
            Vector3Int cell = placed ? MinecraftBlockWorld.PlacementCell(new MinecraftBlockWorld.Target { placed = placed, normal = normal, point = hit.point }) : MinecraftBlockWorld.WorldCell(hit.point + normal * .01f);
            // If water cannot be placed there the use fails, and the bucket is kept.
            if (fluids == null || !fluids.PlaceSource(cell, "minecraft:water")) return false;
            Actor a;
            try { a = FindActor(Summon(id, MinecraftBlockWorld.CellOrigin(cell) + new Vector3(.5f, 0, .5f) * motor.unitsPerBlock).GetComponent<MinecraftNpcHealth>()); }
            catch (MinecraftCommandException exception) { MinecraftChatSystem.Instance?.AddMessage(exception.Message); return true; }
            if (held.components.TryGetValue("minecraft:bucket_entity_data", out string raw))
            {
                var data = MinecraftCommandDispatcher.ComponentMap(raw); int number;
                if (data.TryGetValue("Health", out string health) && float.TryParse(health.TrimEnd('f', 'F'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value)) a.health.SetConvertedHealth(value);
                // Variant feeds the axolotl's amphibian data, and the fish data for other species.
                if (data.TryGetValue("Variant", out string variant) && MinecraftCommandDispatcher.TrySnbtInt(variant, out number)) { if (id == "minecraft:axolotl") SetAmphibianData(a, number); else SetAquaticData(a, number); }
                if (data.TryGetValue("Age", out string age) && MinecraftCommandDispatcher.TrySnbtInt(age, out number)) { if (id == "minecraft:tadpole") SetAmphibianData(a, null, number); else SetAge(a, number); }
                if (data.TryGetValue("PuffState", out string puff) && MinecraftCommandDispatcher.TrySnbtInt(puff, out number)) SetAquaticData(a, null, null, number);
                // The stored size name is turned back into its index; a name not in the list gives
                // −1.
                if (data.TryGetValue("type", out string size)) SetAquaticData(a, null, Array.IndexOf(new[] { "small", "medium", "large" }, MinecraftCommandReader.Unquote(size)));
            }
            SetAquaticData(a, null, null, null, true);
            if (held.components.TryGetValue("minecraft:custom_name", out string name)) a.health.SetCustomName(MinecraftCommandDispatcher.SnbtString(name), false);
            // Outside creative mode one mob bucket is used up and an empty bucket goes into the
            // same slot if it emptied, or into the inventory otherwise.
            if (!manager.isCreative) { inventory.Remove(slot, 1); if (inventory.GetSlot(slot).IsEmpty) inventory.SetSlot(slot, new MinecraftItemStack("bucket", 1)); else inventory.Add(new MinecraftItemStack("bucket", 1)); }
            MinecraftAudio.PlayAt("item.bucket.empty_" + (id == "minecraft:axolotl" || id == "minecraft:tadpole" ? id.Substring(10) : "fish"), hit.point);
            motor.TriggerSwing();
            return true;
        }
        return false;
    }
}
