/*
 * Runs the breeze mob each tick as a pose state machine (idle, slide, inhale, jump, shoot). Each
 * tick it counts down timers, finds and drops targets, and picks or advances a pose. TryBreezeJump
 * plans a ballistic jump that the jump pose then integrates against world collision. Other members
 * filter and react to breeze damage and drop loot. ApplyBsodaPush moves any eligible mob by a
 * sampled push force through a collision step.
 */
using System;
using UnityEngine;
using UnityEngine.AI;
using SchoolMinecraft;

public sealed partial class MinecraftEntityWorld : MonoBehaviour {
    /// <summary>
    /// Returns false for non-breezes so the caller can try other behaviours; true means this method
    /// has handled the whole tick.
    /// </summary>
    bool TickBreeze(Actor a) {if(a.definition.id!="minecraft:breeze")return false;
    float unit=motor.unitsPerBlock;Vector3 feet=a.health.FeetPosition;
    if(a.breezeJumpCooldown>0)a.breezeJumpCooldown--;if(a.breezeShootCooldown>0)a.breezeShootCooldown--;
    // The whirl sound repeats after a random 1 to 80 ticks.
    if(a.breezeShootMemory>0)a.breezeShootMemory--;if(--a.breezeWhirl<=0){a.breezeWhirl=UnityEngine.Random.Range(1,81);
    MinecraftAudio.PlayAt("entity.breeze.whirl",feet,.8f+.2f*UnityEngine.Random.value,.7f+.4f*UnityEngine.Random.value);}
    // A player target is dropped in creative or spectator mode, on death, or beyond 24 blocks; a
    // mob target is dropped when unavailable or beyond 24 blocks.
    if(a.HasPlayerTarget&&(manager.isCreative||manager.isSpectator||stats.IsDead||Vector3.Distance(feet,transform.position)>24f*unit))a.HasPlayerTarget=false;
    if(a.mobTarget!=null&&(a.mobTarget.health==null||!a.mobTarget.health.IsAvailable||Vector3.Distance(feet,a.mobTarget.health.FeetPosition)>24f*unit))a.mobTarget=null;
    // Acquisition runs only every 20 ticks without a target. A visible player within 24 blocks
    // wins; otherwise the nearest visible iron golem is chosen. best starts at the squared
    // 24-block range, so farther golems are never taken.
    if(!RaidHasTarget(a)&&a.age%20==0){
    if(!manager.isCreative&&!manager.isSpectator&&!stats.IsDead&&Vector3.Distance(feet,transform.position)<24f*unit&&
        Visible(a,PlayerBounds().center))a.HasPlayerTarget=true;
    else{float best=24f*24f*unit*unit;foreach(Actor other in actors){if(other.definition.id=="minecraft:iron_golem"&&
        other.health!=null&&other.health.IsAvailable&&Visible(a,other.health.BodyBounds.center)){Vector3 d=other.health.FeetPosition-feet;
        float q=d.sqrMagnitude;if(q<best){best=q;a.mobTarget=other;}}}}}
    // Losing sight is tolerated for 100 ticks; on the 101st unseen tick both targets are cleared
    // and this tick runs untargeted.
    bool targeted=RaidHasTarget(a);if(targeted){if(Visible(a,RaidTargetEye(a)))a.unseenTicks=0;
    else if(++a.unseenTicks>100){a.HasPlayerTarget=false;a.mobTarget=null;targeted=false;}}
    MobFluid fluid=SampleMobFluid(a.health.BodyBounds);a.FluidKind=fluid.kind;a.FluidDepth=(float)fluid.depth;
    // A mounted, swimming or levitating breeze with a target keeps a 60-tick shoot window open.
    if(targeted&&(a.health.IsMounted||fluid.kind=="water"||a.health.Amplifier("levitation")>=0))a.breezeShootMemory=60;
    // Shoot starts with timer 19, so the charge fires on the tick the timer reaches 4. Its aim
    // point is raised by 30% of the target's height.
    if(a.BreezePose=="shoot"){if(--a.breezeTimer==4&&targeted){Vector3 source=feet+Vector3.up*(a.Height/2f+.3f)*unit;
    Vector3 target=RaidTargetFeet(a);target.y+=(a.HasPlayerTarget?(float)motor.Simulation.Height:a.mobTarget.Height)*.3f*unit;
    combat.LaunchMobPotion(a.health,new MinecraftItemStack("wind_charge",1),new Ray(source,(target-source).normalized),.7f,5-(int)stats.difficulty*4);
    MinecraftAudio.PlayAt("entity.breeze.shoot",feet,1.5f);}
    // Ending a shot, or losing the target, sets a 10-tick shoot cooldown and clears the shoot
    // window.
    if(a.breezeTimer<=0||!targeted){a.breezeShootCooldown=10;a.breezeShootMemory=0;BreezePose(a,"idle");}
    if(!a.health.IsMounted)Move(a,Vector3.zero,0,false);}
    else if(a.BreezePose=="inhale"){if(--a.breezeTimer<=0){a.vx=a.breezeJumpVelocity.x;a.vz=a.breezeJumpVelocity.z;
    a.vertical=a.breezeJumpVelocity.y;a.grounded=false;BreezePose(a,"jump");a.breezeTimer=200;
    MinecraftAudio.PlayAt("entity.breeze.jump",feet);}else Move(a,Vector3.zero,0,false);}
    else if(a.BreezePose=="jump"){
    // A breeze jump integrates its own velocity against the world's collision
    // shapes instead of the simplified mob motion.
    if(!a.health.PhysicsOwnsMotion){PrepareMotion(a);DVec desired=new DVec(a.vx,a.vertical,a.vz);shulkerShapes.Clear();
    motor.World.GetShapes(a.motionBox.Expand(desired),shulkerShapes);DVec actual=
        MinecraftPhysics.Resolve(a.motionBox,desired,shulkerShapes);a.grounded=desired.y<0&&actual.y!=desired.y;
    if(actual.x!=desired.x)a.vx=0;if(actual.z!=desired.z)a.vz=0;if(actual.y!=desired.y)a.vertical=0;
    a.motionPosition+=actual;a.motionBox=a.motionBox.Move(actual);a.health.transform.position=
        a.lastMotionPosition=motor.ToWorld(a.motionPosition);a.vertical-=.08f;
    // Fall damage is ceil(fallDistance - 3 - jump bonus). Example: fallDistance 5.2 with no jump
    // boost (amplifier taken as -1, so bonus 0) gives ceil(2.2) = 3.
    if(a.grounded){float fallen=Mathf.Ceil(a.fallDistance-3-Mathf.Max(0,a.health.Amplifier("jump_boost")+1));
    if(fallen>0)a.health.DamageByType(fallen,null,"minecraft:fall",false);a.fallDistance=0;}
    else if(actual.y<0)a.fallDistance-=(float)actual.y;}
    // The jump ends on landing, on water after the first tick in the pose, or when the timer runs
    // out. Because of short-circuiting, the timer only counts down on ticks when neither of the
    // first two holds.
    if(a.grounded||fluid.kind=="water"&&a.age-a.BreezePoseStart>1||--a.breezeTimer<=0){
    BreezePose(a,"idle");a.breezeJumpCooldown=a.health.HurtTicks>0?2:10;a.breezeShootMemory=100;
    MinecraftAudio.PlayAt("entity.breeze.land",a.health.FeetPosition);}
    }else if(a.BreezePose=="slide"){Vector3 actual=Move(a,Direction(a,a.breezeDestination),0.37800002f*EffectSpeed(a),false);
    // A slide ends on its timer, within one block of the destination, or when it is stuck (almost
    // no movement) after 10 ticks.
    FaceSimpleMob(a,actual);if(--a.breezeTimer<=0||(a.breezeDestination-feet).sqrMagnitude<unit*unit||
        actual.sqrMagnitude<1e-7f&&a.age-a.BreezePoseStart>10){
    BreezePose(a,"idle");if(targeted)a.breezeShootMemory=60;}}
    else{if(targeted&&a.breezeShootMemory>0&&a.breezeShootCooldown==0&&(RaidTargetFeet(a)-feet).sqrMagnitude<256*unit*unit){
        BreezePose(a,"shoot");a.breezeTimer=19;MinecraftAudio.PlayAt("entity.breeze.inhale",feet);}
    else if(targeted&&a.breezeJumpCooldown==0&&a.grounded&&TryBreezeJump(a)){
        BreezePose(a,"inhale");a.breezeTimer=10;MinecraftAudio.PlayAt("entity.breeze.charge",feet);}
    else if(!a.health.IsMounted&&a.grounded&&a.breezeJumpCooldown==0&&(targeted||a.age%60==0)){
        // Within 4 blocks the breeze backs off to about 5 blocks away. Otherwise it either goes
        // behind the target or stops 4 to 8 blocks short of it. With no target it wanders every 60
        // ticks.
        if(targeted){Vector3 target=RaidTargetFeet(a);float tooClose=Vector3.Distance(feet,target)/unit;
        if(tooClose<4)a.breezeDestination=BreezeDestination(a,feet+(feet-target).normalized*5*unit,5*unit);
        else if(UnityEngine.Random.value<.5f)a.breezeDestination=BreezeBehindTarget(a);
        else a.breezeDestination=BreezeDestination(a,feet+(target-feet).normalized*(tooClose-UnityEngine.Random.Range(4f,8f))*unit,4*unit);}
        else a.breezeDestination=RandomDestination(a,10);
        BreezePose(a,"slide");a.breezeTimer=UnityEngine.Random.Range(20,41);
        MinecraftAudio.PlayAt("entity.breeze.slide",feet);}
    if(!a.health.IsMounted)Move(a,Vector3.zero,0,false);}
    if(targeted)FaceSimpleMob(a,RaidTargetFeet(a)-a.health.FeetPosition);a.Goal="breeze_"+a.BreezePose;
    if(a.age%4==0)MinecraftVisualEffects.SourceParticle("gust",a.health.FeetPosition+Vector3.up*.1f*unit,Vector3.zero,0);
    WildlifeAmbient(a);return true;}
    /// <summary>
    /// Picks a yaw opposite the target's facing, spread by a Gaussian times 45 degrees, and then a
    /// point 4 to 8 blocks out along it.
    /// </summary>
    Vector3 BreezeBehindTarget(Actor a){float facing=(a.HasPlayerTarget?transform.eulerAngles.y:a.mobTarget.health.transform.eulerAngles.y)+180+SimpleGaussian()*45;
    Vector3 offset=new Vector3(MinecraftPhysics.Sin(facing*Mathf.Deg2Rad),0,MinecraftPhysics.Cos(facing*Mathf.Deg2Rad))*UnityEngine.Random.Range(4f,8f)*motor.unitsPerBlock;
    return BreezeDestination(a,RaidTargetFeet(a)+offset,4*motor.unitsPerBlock);}
    /// <summary>
    /// Prefers the nearest NavMesh point within radius; if that is unsafe it uses the raw point; if
    /// both are unsafe it stays at its feet.
    /// </summary>
    Vector3 BreezeDestination(Actor a,Vector3 destination,float radius){if(NavMesh.SamplePosition(destination,out NavMeshHit hit,radius,NavMesh.AllAreas)&&
        SafeDestination(a,hit.position))return hit.position;return SafeDestination(a,destination)?destination:a.health.FeetPosition;}
    // Tries five launch angles in random order and takes the first whose
    // speed stays at or below 1.4 blocks per tick.
    bool TryBreezeJump(Actor a){float unit=motor.unitsPerBlock;Vector3 feet=a.health.FeetPosition;
    // No jump when the target is within 4 blocks or the fluid is deeper than eye height.
    if(Vector3.Distance(feet,RaidTargetFeet(a))<=4*unit||SampleMobFluid(a.health.BodyBounds).depth>SimpleMobEyeHeight(a))return false;
    // No jump with a solid block within five blocks overhead.
    if(MinecraftLargeFireball.RaycastSolid(motor,new Ray(feet+Vector3.up*.01f*unit,Vector3.up),4.99f*unit,out _))return false;
    // The landing is found by casting down up to 20 blocks from 10 blocks above a behind-target
    // point. It must face mostly upward and be visible at its surface or 4 blocks above.
    Vector3 above=BreezeBehindTarget(a)+Vector3.up*10*unit;if(!MinecraftLargeFireball.RaycastSolid(motor,new Ray(above,Vector3.down),20*unit,out RaycastHit hit)||hit.normal.y<.5f)return false;
    Vector3 landing=hit.point;if(!Visible(a,landing+Vector3.up*.1f*unit)&&!Visible(a,landing+Vector3.up*4*unit))return false;
    // The horizontal gap is shortened by half a block so the breeze lands a little short of the
    // hit point.
    Vector3 delta=(landing-feet)/unit;Vector3 flat=new Vector3(delta.x,0,delta.z).normalized*.5f;delta-=flat;
    double a2=delta.x*delta.x+delta.z*delta.z,run=Math.Sqrt(a2),yaw=Math.Atan2(delta.z,delta.x);
    // Fisher-Yates shuffle of the candidate angles.
    int[] angles={40,55,60,75,80};for(int i=angles.Length-1;i>0;i--){int swap=UnityEngine.Random.Range(0,i+1);int value=angles[i];angles[i]=angles[swap];angles[swap]=value;}
    // v² = g·run² / (run·sin2θ − 2·dy·cos²θ) with g = 0.08. Example: run 8, dy 0, θ 40° gives 5.12
    // / 7.88 ≈ 0.65, a speed of about 0.81, so that angle is accepted.
    foreach(int degree in angles){double theta=degree*Math.PI/180,cos=Math.Cos(theta),v2=a2*.08/(run*Math.Sin(2*theta)-2*delta.y*cos*cos);
    if(v2<0||double.IsNaN(v2)||double.IsInfinity(v2))continue;double speed=Math.Sqrt(v2);if(speed>1.4)continue;
    Vector3 velocity=new Vector3((float)(speed*cos*Math.Cos(yaw)),(float)(speed*Math.Sin(theta)),(float)(speed*cos*Math.Sin(yaw)))*.95f;
    // The result is scaled by 0.95. Jump boost adds 0.1 per level along the launch's vertical
    // share; with no effect the amplifier term is 0.
    velocity.y+=velocity.normalized.y*.1f*(a.health.Amplifier("jump_boost")+1);a.breezeJumpVelocity=velocity;a.breezeDestination=landing;return true;}
    return false;}
    /// <summary>
    /// Returning false blocks the damage. Breezes ignore hits from other breezes and arrow, trident
    /// and thrown damage; all other entities pass.
    /// </summary>
    public bool FilterBreezeDamage(MinecraftNpcHealth health,string type,MinecraftNpcHealth attacker){
    if(health.EntityId!="minecraft:breeze")return true;if(attacker!=null&&attacker.EntityId=="minecraft:breeze")return false;
    return type!="minecraft:arrow"&&type!="minecraft:trident"&&type!="minecraft:thrown";}
    public void OnBreezeDamaged(MinecraftNpcHealth health,bool player,MinecraftNpcHealth attacker){
    // Only player hits or iron golem hits make the breeze retarget. The 2-tick jump cooldown lets
    // it react almost at once.
    Actor a=FindActor(health);if(a==null||a.definition.id!="minecraft:breeze"||health.IsDead||(!player&&(attacker==null||attacker.EntityId!="minecraft:iron_golem")))return;
    a.HasPlayerTarget=player;a.mobTarget=player?null:WildlifeTarget(attacker);a.breezeJumpCooldown=2;a.unseenTicks=0;}
    bool DropBreezeLoot(Actor a){if(a.definition.id!="minecraft:breeze")return false;
    // Drops 1 or 2 rods plus floor(random × looting + 0.5), only when a player hit it recently. It
    // returns true for every breeze so other loot is skipped.
    if(a.health.RecentlyHitByPlayer)Drop(a,"breeze_rod",UnityEngine.Random.Range(1,3)+Mathf.FloorToInt(UnityEngine.Random.value*inventory.Held.GetEnchantment("looting")+.5f));return true;}

    // A real collision step prevents the push from moving a mob through walls.
    void ApplyBsodaPush(Actor actor){
    // Mounted, shouldered, cloned, school, dragon and creaking-stopped mobs are never pushed.
    MinecraftNpcHealth npc=actor.health;if(npc==null||!npc.IsAvailable||npc.IsMounted||actor.parrotShoulder!=0||(actor.NativeClone!=null)||
    npc.IsSchoolNpc||motor.World==null||actor.definition.id=="minecraft:ender_dragon"||CreakingStopsMotion(npc))return;
    if(!BsodaSparyScript.TryGetMinecraftPush(npc.BodyBounds,out Vector3 force))return;
    float unit=motor.unitsPerBlock;Vector3 previous=actor.renderPrevious,current=npc.transform.position;
    // Skip the push when the body moved more than four blocks since its
    // previous render position.
    if((current-previous).sqrMagnitude>16*unit*unit)return;
    // current is read again after PrepareMotion. The push target is the previous render position
    // plus force × 0.05, converted to a horizontal block delta.
    PrepareMotion(actor);current=npc.transform.position;Vector3 target=previous+force*.05f;
    DVec desired=new DVec((target.x-current.x)/unit,0,(target.z-current.z)/unit);
    bsodaPushShapes.Clear();motor.World.GetEntityShapes(actor.motionBox.Expand(desired),bsodaPushShapes,npc,actor.fallDistance);DVec actualPush=
        MinecraftPhysics.Resolve(actor.motionBox,desired,bsodaPushShapes);actor.motionPosition+=actualPush;
    actor.motionBox=actor.motionBox.Move(actualPush);actor.health.transform.position=actor.lastMotionPosition=
        motor.ToWorld(actor.motionPosition);float xVelocity=Math.Abs(actualPush.x-desired.x)>1e-7?0:force.x*.05f/unit;
    float zVelocity=Math.Abs(actualPush.z-desired.z)>1e-7?0:force.z*.05f/unit;actor.vx=xVelocity;actor.vz=zVelocity;
    actor.specialVelocity.x=xVelocity;actor.specialVelocity.z=zVelocity;
    npc.SetBsodaHorizontalMotion(new DVec(xVelocity,0,zVelocity));}
}
