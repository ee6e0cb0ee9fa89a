/*
 * Runs per-tick behaviour for several kinds of mob, plus the fluid physics the mobs share.
 * Skeleton targeting returns a steering vector, keeps signed sight and strafe counters on the
 * Actor, and fires arrows through ShootMobTarget. Villager panic and sheep grazing return true on
 * ticks when they take over the actor's movement. SampleMobFluid measures water or lava over a
 * bounds box, BeginMobFluid applies current and lift before movement, and FinishMobFluid damps
 * velocity after it. The iron golem code tracks crack stage and retaliation from damage, handles
 * ingot repair, and each tick chooses between attacking, offering a flower, strolling and idling.
 */
using System;
using System.Linq;
using SchoolMinecraft;

public sealed partial class MinecraftEntityWorld : UnityEngine.MonoBehaviour {
    /// <summary>
    /// Returns the desired move direction toward victim and sets strafe when the mob should circle
    /// rather than approach, while running the draw-and-release bow cycle on the same tick.
    /// </summary>
    private UnityEngine.Vector3 SkeletonMobTarget(Actor a, MinecraftNpcHealth victim, out bool strafe) {
        // distanceSquared holds the feet-to-feet distance converted to blocks by dividing by
        // unitsPerBlock.
        bool seesVictim=Visible(a,victim.BodyBounds.center); float distanceSquared=UnityEngine.Vector3.Distance(a.health.FeetPosition,victim.FeetPosition)/motor.unitsPerBlock;
        // Resetting on a change of visibility makes seeTime a signed run length: a value of 30
        // followed by losing sight becomes 0 here and -1 on the next line.
        if(seesVictim!=(a.seeTime>0))a.seeTime=0;
        a.seeTime+=seesVictim?1:-1;
        // A strafeTime of -1 means not strafing. It only counts up while the victim is within 15
        // blocks and has been seen for at least 20 consecutive ticks.
        if(distanceSquared<=15f&&a.seeTime>=20)a.strafeTime+=1;else a.strafeTime=-1;
        // Reaching 20 resets strafeTime to 0, so each direction flag gets a 30% flip chance once
        // per 20 strafing ticks.
        if(a.strafeTime>=20){if(UnityEngine.Random.value<.3f)a.strafingClockwise=!a.strafingClockwise;if(UnityEngine.Random.value<.3f)a.strafingBackwards=!a.strafingBackwards;a.strafeTime=0;}
        strafe=a.strafeTime>=0;
        UnityEngine.Vector3 desired;
        if(strafe){
            // Squaring the block distance against 168.75 and 56.25 gives thresholds of about 12.99
            // and 7.5 blocks. Farther than the first, the mob moves forward; closer than the
            // second, it backs off; in between it keeps its current choice.
            if(distanceSquared*distanceSquared>168.75f)a.strafingBackwards=false;else if(distanceSquared*distanceSquared<56.25f)a.strafingBackwards=true;
            UnityEngine.Vector3 forward=victim.FeetPosition-a.health.FeetPosition;forward.y=0f;forward.Normalize();
            // side is forward turned 90 degrees in the horizontal plane. The blend uses half
            // weights on both axes, so the result has a length of about 0.707.
            UnityEngine.Vector3 side=new UnityEngine.Vector3(forward.z,0f,-forward.x);
            desired=forward*(a.strafingBackwards?-.5f:.5f)+side*(a.strafingClockwise?.5f:-.5f);
        } else desired=Direction(a,victim.FeetPosition);
        // A draw starts once attackCooldown is spent and the mob has not been out of sight for
        // more than 60 ticks. The arrow is released after 20 or more draw ticks with the victim
        // visible. The draw is dropped after more than 60 unseen ticks.
        if(a.usingBow){
            a.bowTicks+=1;
            if(!seesVictim&&a.seeTime<-60){a.usingBow=false;a.bowTicks=0;}
            else if(seesVictim&&a.bowTicks>=20){ShootMobTarget(a,victim);a.usingBow=false;a.bowTicks=0;a.attackCooldown=SchoolWildlifeBowInterval(a,stats.difficulty==MinecraftPlayerStats.Difficulty.Hard?20:40);}
        } else if(a.attackCooldown<=0&&a.seeTime>=-60){a.usingBow=true;a.bowTicks=0;}
        return desired;
    }
    private void ShootMobTarget(Actor a,MinecraftNpcHealth victim){
        // The eye point sits at 0.85 of the mob height minus 0.1 block, and the shot aims one
        // third of the way up the victim's body.
        float scale=motor.unitsPerBlock; UnityEngine.Vector3 eye=a.health.FeetPosition+UnityEngine.Vector3.up*(a.Height*.85f-.1f)*scale;
        UnityEngine.Vector3 target=victim.FeetPosition+UnityEngine.Vector3.up*victim.BodyBounds.size.y/3f;
        // The aim is lifted by 20% of the horizontal distance to arc the shot, so a target 10
        // units away is aimed 2 units higher.
        UnityEngine.Vector3 delta=target-eye; float distance=new UnityEngine.Vector2(delta.x,delta.z).magnitude; delta.y+=distance*.2f;
        // Inaccuracy drops by 4 per step of the difficulty enum's integer value; a value of 2
        // gives 6.
        float inaccuracy=14-(int)stats.difficulty*4;
        // The jitter is added after normalising, so direction is not unit length; the velocity is
        // 1.6 blocks converted to world units.
        UnityEngine.Vector3 direction=delta.normalized+new UnityEngine.Vector3(Triangle(),Triangle(),Triangle())*.0172275f*inaccuracy;
        UnityEngine.GameObject arrowObject=CreateArrow(); arrowObject.transform.SetParent(this.root.transform,false); arrowObject.transform.position=eye;
        // Damage is 2 plus 0.11 per difficulty step plus Triangle() jitter scaled by 0.57425.
        this.arrows.Add(new Arrow{visual=arrowObject,owner=a.health,position=eye,velocity=direction*1.6f*scale,damage=2+(int)stats.difficulty*.11f+Triangle()*.57425f});
        MinecraftAudio.PlayAt("entity.skeleton.shoot",eye,1f,1f/(UnityEngine.Random.value*.4f+.8f));
        MinecraftSculk.Emit(3,eye,false,false,a.health,true);
    }
    /// <summary>
    /// Applies only to villagers. It returns false with desired at zero when there is no threat and
    /// no recent damage, and otherwise steers toward a flee point.
    /// </summary>
    private bool VillagerPanic(Actor a,out UnityEngine.Vector3 desired){
        desired=UnityEngine.Vector3.zero; if(a.definition.id!="minecraft:villager")return false;
        float scale=motor.unitsPerBlock; UnityEngine.Vector3 feet=a.health.FeetPosition;
        // The threat scan runs once per 20 ticks. best starts at 15 blocks squared in world units,
        // so nothing farther away can be chosen.
        if(--a.sensorTicks<=0){a.sensorTicks=20;a.threat=null;float best=225f*scale*scale;
            foreach(Actor other in actors)if(other.health!=null&&other.health.IsAvailable){
                // Each hostile id has its own detection radius in blocks; any other id gets 0 and
                // is skipped on the next line.
                string id=other.definition.id; float range=id=="minecraft:pillager"?15f:id=="minecraft:evoker"||id=="minecraft:ravager"||id=="minecraft:illusioner"?12f:id=="minecraft:vindicator"||id=="minecraft:zoglin"?10f:id=="minecraft:drowned"||id=="minecraft:husk"||id=="minecraft:vex"||id=="minecraft:zombie"||id=="minecraft:zombie_villager"?8f:0f;
                // All comparisons use squared world-unit distances. The nearest candidate within
                // its own radius wins, tested for visibility at 0.85 of its height.
                if(range==0f)continue; float distance=(other.health.FeetPosition-feet).sqrMagnitude; if(distance>best||distance>range*range*scale*scale||!Visible(a,other.health.FeetPosition+UnityEngine.Vector3.up*other.Height*.85f*scale))continue; best=distance;a.threat=other;
            }
        }
        // A threat kept from an earlier scan is dropped between scans once it stops being
        // available.
        if(a.threat!=null&&(a.threat.health==null||!a.threat.health.IsAvailable))a.threat=null;
        // Panic lasts while LastDamageAge is 40 or less, even when no threat is in view.
        bool damaged=a.health.LastDamageAge<=40;
        if(a.threat==null&&!damaged)return false;
        System.Nullable<UnityEngine.Vector3> source=a.threat!=null?a.threat.health.FeetPosition:a.health.LastDamageSourcePosition;
        // A new flee point is chosen only on entering flee_hostile, or once the current point is
        // within half a block.
        if(a.Goal!="flee_hostile"||UnityEngine.Vector3.Distance(a.wander,feet)<scale*.5f){
            // Within 6 blocks of the source, it tries up to 10 random points at range 16 and takes
            // the first with a positive dot against away; if none qualifies, it stays where it
            // stands. Otherwise it picks a short range-2 point.
            if(source.HasValue&&UnityEngine.Vector3.Distance(feet,source.Value)<6f*scale){
                // The forward fallback keeps away nonzero when the villager stands on the source.
                UnityEngine.Vector3 away=feet-source.Value;away.y=0;if(away.sqrMagnitude<.001f)away=UnityEngine.Vector3.forward;
                a.wander=feet; for(int i=0;i<10;i++){UnityEngine.Vector3 candidate=RandomDestination(a,16);if(UnityEngine.Vector3.Dot(candidate-feet,away)>0f){a.wander=candidate;break;}}
            } else a.wander=RandomDestination(a,2);
            SetGoal(a,"flee_hostile");a.pathAge=0;
        }
        desired=Direction(a,a.wander); return true;
    }
    /// <summary>
    /// Applies only to sheep. It returns true for as long as the eat_grass goal has ticks left.
    /// </summary>
    private bool SheepEat(Actor a,bool selectorTick){
        if(a.definition.id!="minecraft:sheep")return false;
        MinecraftBlockWorld world=GetComponent<MinecraftBlockWorld>();
        UnityEngine.Vector3Int body=MinecraftBlockWorld.WorldCell(a.health.FeetPosition);
        // Food is either a plant accepted by SheepFood in the body cell or a grass block directly
        // below it.
        bool plant=SheepFood(world.BlockAt(body)?.blockId);
        bool grass=world.BlockAt(body+UnityEngine.Vector3Int.down)?.blockId=="minecraft:grass_block";
        // With food present, each selector tick has a 1 in 25 (baby) or 1 in 500 (adult) chance to
        // start a 20-tick eat goal.
        if(a.eatGoalTicks<=0&selectorTick&&UnityEngine.Random.Range(0,a.IsBaby?25:500)==0&(plant||grass)){a.eatGoalTicks=20;a.eatTicks=40;SetGoal(a,"eat_grass");}
        if(a.eatGoalTicks<=0)return false; SetGoal(a,"eat_grass");
        // eatGoalTicks drops only on selector ticks, and it drops whether or not food remains. The
        // bite happens as it passes 2, which is 18 selector ticks after a start at 20, if food is
        // still there.
        if(selectorTick&&--a.eatGoalTicks==2&(plant||grass)){
            // With mob_griefing off, the blocks stay as they are but the wool and age effects
            // below still apply.
            if(MinecraftCommandRules.GetBool("mob_griefing")){
                // A plant in the body cell is eaten in preference to the grass block beneath.
                MinecraftPlacedBlock consumed=world.BlockAt(plant?body:body+UnityEngine.Vector3Int.down);
                world.RemoveForPriming(consumed,true,true);
                if(!plant)world.PlaceFromFalling(body+UnityEngine.Vector3Int.down,"minecraft:dirt");
            }
            // Wool renderers are matched by a material name containing sheep_wool and are shown
            // only while the invisibility amplifier is negative.
            a.sheared=false; foreach(UnityEngine.MeshRenderer renderer in a.health.GetComponentsInChildren<UnityEngine.MeshRenderer>(true))if(renderer.sharedMaterial.name.Contains("sheep_wool"))renderer.enabled=a.health.Amplifier("invisibility")<0;
            // Babies gain 1200 ticks of age, capped at 0; for example -24000 becomes -22800.
            if(a.growingAge<0)SetAge(a,UnityEngine.Mathf.Min(0,a.growingAge+1200));
        }
        return true;
    }
    public static bool SheepFood(string id) => id=="minecraft:short_grass"||id=="minecraft:short_dry_grass"||id=="minecraft:tall_dry_grass"||id=="minecraft:fern";
    /// <summary>
    /// Ids listed here get the random upward push in BeginMobFluid.
    /// </summary>
    public static bool HasFloatGoal(string id) => id=="minecraft:breeze"||IsRaidMob(id)||IsCamel(id)||(IsEquine(id)&&id!="minecraft:skeleton_horse")||id=="minecraft:silverfish"||id=="minecraft:pillager"||id=="minecraft:vindicator"||id=="minecraft:cow"||id=="minecraft:pig"||id=="minecraft:sheep"||id=="minecraft:chicken"||id=="minecraft:creeper"||id=="minecraft:villager"||id=="minecraft:enderman"||id=="minecraft:warden"||id=="minecraft:witch"||IsSpider(id);
    /// <summary>
    /// The fluid around a mob: kind is "water", "lava" or null, depth in blocks above the feet.
    /// The default value means no fluid.
    /// </summary>
    private struct MobFluid{public string kind;public double depth;public SchoolMinecraft.DVec flow;}
    /// <summary>
    /// Scans every block cell the bounds overlap, shrunk by 0.001 so cells that only touch a face
    /// are skipped. It keeps the deepest coverage above the feet and a weighted flow sum separately
    /// for water and lava.
    /// </summary>
    private MobFluid SampleMobFluid(UnityEngine.Bounds bounds){
        MinecraftFluids fluids=GetComponent<MinecraftFluids>();
        // Without a MinecraftFluids component the default value is returned, meaning no fluid.
        if(fluids==null)return new MobFluid();
        SchoolMinecraft.DBox box=new SchoolMinecraft.DBox(motor.ToBlocks(bounds.min),motor.ToBlocks(bounds.max)).Deflate(.001);
        double water=0,lava=0;SchoolMinecraft.DVec waterFlow=new SchoolMinecraft.DVec(),lavaFlow=new SchoolMinecraft.DVec();
        bool seenWater=false,seenLava=false;
        for(int x=(int)Math.Floor(box.min.x);x<Math.Ceiling(box.max.x);x++)
            for(int y=(int)Math.Floor(box.min.y);y<Math.Ceiling(box.max.y);y++)
                for(int z=(int)Math.Floor(box.min.z);z<Math.Ceiling(box.max.z);z++){
                    UnityEngine.Vector3Int cell=new UnityEngine.Vector3Int(x,y,z);MinecraftFluids.Cell fluid=fluids.At(cell);if(fluid.Empty)continue;
                    // Cells whose fluid surface is below the box bottom do not count.
                    double top=y+fluids.Height(cell);if(top<box.min.y)continue;
                    double covered=Math.Max(0,top-bounds.min.y/motor.unitsPerBlock);
                    // Each cell's flow is weighted by the deepest coverage seen so far when that
                    // is under 0.4, and by 1 otherwise.
                    if(fluid.kind=="minecraft:water"){seenWater=true;water=Math.Max(water,covered);waterFlow+=fluids.FlowVector(cell)*(water<.4?water:1);}
                    else{seenLava=true;lava=Math.Max(lava,covered);lavaFlow+=fluids.FlowVector(cell)*(lava<.4?lava:1);}
                }
        // Water takes precedence over lava for kind and depth. MobCurrent rescales each flow sum
        // to a fixed length of 0.014 for water and 0.007/3 for lava.
        return new MobFluid{kind=seenWater?"water":seenLava?"lava":null,depth=seenWater?water:lava,flow=MobCurrent(waterFlow,.014)+MobCurrent(lavaFlow,.007/3)};
    }
    /// <summary>
    /// Sums shorter than about 0.00316, the square root of 1e-5, give zero.
    /// </summary>
    private static SchoolMinecraft.DVec MobCurrent(SchoolMinecraft.DVec current,double scale){double length=Math.Sqrt(current.LengthSquared);return length<Math.Sqrt(1e-5f)?default(SchoolMinecraft.DVec):current*(scale/length);}
    /// <summary>
    /// Runs before movement. It records the fluid, adds the current, resets fall distance in water
    /// or halves it in lava, and applies float lift.
    /// </summary>
    private void BeginMobFluid(Actor a,MobFluid fluid){
        a.FluidKind=fluid.kind;a.FluidDepth=(float)fluid.depth;SchoolMinecraft.DVec push=fluid.flow;
        double speed=Math.Sqrt(push.LengthSquared);
        // When horizontal speed is under 0.003 on both axes, a weak current is scaled up to
        // 0.0045; a push of 0.002 is multiplied by 2.25.
        if(Math.Abs(a.vx)<.003&&Math.Abs(a.vz)<.003&&speed>0&&speed<0.0045000000000000005)push*=0.0045000000000000005/speed;
        a.vx+=(float)push.x;a.vertical+=(float)push.y;a.vz+=(float)push.z;
        if(fluid.kind==null)return;
        if(fluid.kind=="water")a.fallDistance=0;else a.fallDistance*=.5f;
        // limit is 0 for mobs with 0.85 times Height under 0.4, and 0.4 blocks otherwise.
        // Float-goal mobs deeper than that, or in any lava, gain 0.04 upward on 80% of ticks.
        double limit=a.Height*.85f<.4?0:.4;
        if(HasFloatGoal(a.definition.id)&&(fluid.depth>limit||fluid.kind=="lava")&&UnityEngine.Random.value<.8f)a.vertical+=.04f;
    }
    /// <summary>
    /// Subtracts a sixteenth of gravity. While falling, a value within 0.003 of gravity/16 but not
    /// within 0.003 of 0.005 is set to -0.003 instead.
    /// </summary>
    private static float FluidGravity(float vertical,float gravity,bool falling){
        if(falling&&Math.Abs(vertical-.005)>=.003&&Math.Abs(vertical-gravity/16d)<.003)
            return -.003f;
        return vertical-gravity/16;
    }
    /// <summary>
    /// Runs after movement. In water, horizontal velocity keeps 0.8, or 0.96 with dolphins_grace,
    /// and vertical velocity is damped by 0.8 before FluidGravity.
    /// </summary>
    private void FinishMobFluid(Actor a,MobFluid fluid,bool falling,float gravity){
        if(fluid.kind=="water"){
            float keep=a.health.Amplifier("dolphins_grace")>=0?.96f:.8f;
            a.vx*=keep;a.vz*=keep;a.vertical=FluidGravity(a.vertical*.8f,gravity,falling);
            return;
        }
        // In lava, submerged uses the same depth limit as BeginMobFluid. Submerged mobs halve all
        // three axes; otherwise vertical velocity is treated as in water. Both cases then subtract
        // a further quarter of gravity.
        bool submerged=fluid.depth>(a.Height*.85f<.4?0:.4);
        if(submerged){a.vx*=.5f;a.vz*=.5f;a.vertical*=.5f;}
        else {a.vx*=.5f;a.vz*=.5f;a.vertical=FluidGravity(a.vertical*.8f,gravity,falling);}
        a.vertical-=gravity/4;
    }
    /// <summary>
    /// Linear search over actors; returns null for a health not owned by any actor.
    /// </summary>
    public Actor FindActor(MinecraftNpcHealth health) => this.actors.FirstOrDefault(a=>a.health==health);
    public static bool IsFlyingMob(string id) => id=="minecraft:phantom"||id=="minecraft:vex"||IsWildFlying(id)||id=="minecraft:ghast"||id=="minecraft:happy_ghast"||IsBoss(id);
    /// <summary>
    /// Amphibians, aquatic mobs, nautilus and sulfur_cube take the impulse straight into their
    /// velocity, and flying mobs take it into specialVelocity. Any other mob, or an unknown health,
    /// returns false.
    /// </summary>
    public bool AddFlyingImpulse(MinecraftNpcHealth health,SchoolMinecraft.DVec impulse) {
        Actor actor=FindActor(health);if(actor==null)return false;
        if(actor.definition.id=="minecraft:sulfur_cube"||IsAmphibian(actor.definition.id)||IsAquatic(actor.definition.id)||IsNautilus(actor.definition.id)){actor.vx+=(float)impulse.x;actor.vertical+=(float)impulse.y;actor.vz+=(float)impulse.z;return true;}
        if(!IsFlyingMob(actor.definition.id))return false;
        actor.specialVelocity+=new UnityEngine.Vector3((float)impulse.x,(float)impulse.y,(float)impulse.z);
        return true;
    }
    public static bool IsFallImmune(string id) => id=="minecraft:shulker"||id=="minecraft:bat"||IsFlyingMob(id)||id=="minecraft:cat"||id=="minecraft:ocelot"||id=="minecraft:iron_golem"||id=="minecraft:chicken"||id=="minecraft:blaze"||id=="minecraft:magma_cube"||id=="minecraft:snow_golem";
    public static bool IsFireImmune(string id) => id=="minecraft:zombified_piglin"||id=="minecraft:vex"||id=="minecraft:strider"||id=="minecraft:zoglin"||id=="minecraft:ghast"||id=="minecraft:warden"||id=="minecraft:blaze"||id=="minecraft:magma_cube"||id=="minecraft:wither_skeleton"||IsBoss(id);
    /// <summary>
    /// Maps the health fraction to crack stage 0 to 3; a fraction of 0.3 gives 2.
    /// </summary>
    private static int GolemCrack(float fraction)=>fraction<.25f?3:fraction<.5f?2:fraction<.75f?1:0;
    private void InitializeGolem(Actor a){
        if(a.definition.id=="minecraft:iron_golem")a.health.knockbackResistance=1;
    }
    /// <summary>
    /// Updates the crack stage and plays a sound when it changes. A player hit on a golem the
    /// player did not create sets anger to 400 to 780 ticks, because Random.Range excludes 40.
    /// </summary>
    public void OnGolemDamage(MinecraftNpcHealth health,System.Nullable<UnityEngine.Vector3> source,bool player,MinecraftNpcHealth attacker=null){
        Actor actor=FindActor(health);if(actor==null||actor.definition.id!="minecraft:iron_golem")return;
        int crack=GolemCrack(health.Health/health.MaxHealth);
        if(crack!=actor.golemCrack){actor.golemCrack=crack;MinecraftAudio.PlayAt("entity.iron_golem.damage",health.FeetPosition);}
        if(player&&!actor.GolemPlayerCreated){actor.golemAnger=UnityEngine.Random.Range(20,40)*20;actor.HasPlayerTarget=true;actor.golemTarget=null;return;}
        // Player hits on player-created golems leave targeting unchanged, as do hits with neither
        // an attacker nor a source.
        if(player||(attacker==null&&source==null))return;
        // Without an attacker, it takes the nearest available non-creeper within 0.1 world units
        // of the source position.
        if(attacker==null)attacker=MinecraftNpcHealth.All.Where(n=>n!=null&&n!=health&&n.IsAvailable&&n.EntityId!="minecraft:creeper"&&(n.FeetPosition-source.Value).sqrMagnitude<.01f).OrderBy(n=>(n.FeetPosition-source.Value).sqrMagnitude).FirstOrDefault();
        // A mob attacker replaces any anger toward the player.
        if(attacker!=null&&attacker!=health&&attacker.EntityId!="minecraft:creeper"){actor.golemTarget=attacker;actor.HasPlayerTarget=false;actor.golemAnger=0;}
    }
    private bool TryUseGolem(Actor a,int slot){MinecraftItemStack stack=inventory.GetSlot(slot);
        // Repair needs an iron ingot and missing health. It heals 25, recomputes the crack stage,
        // and consumes one ingot outside creative mode.
        if(a.definition.id!="minecraft:iron_golem"||stack.id!="minecraft:iron_ingot"||a.health.Health>=a.health.MaxHealth)return false;
        a.health.Heal(25);a.golemCrack=GolemCrack(a.health.Health/a.health.MaxHealth);if(!manager.isCreative)inventory.Remove(slot,1);Sound(a,"repair");motor.TriggerSwing();return true;
    }
    private bool TickGolem(Actor a){
        if(a.definition.id!="minecraft:iron_golem")return false;
        if(a.GolemAttackTicks>0)a.GolemAttackTicks--;if(a.GolemFlowerTicks>0)a.GolemFlowerTicks--;
        // Anger only counts down while the golem is not targeting the player, or the player is
        // creative, spectator or dead.
        if(a.golemAnger>0&&(!a.HasPlayerTarget||manager.isCreative||manager.isSpectator||stats.IsDead))a.golemAnger--;
        // Targeting the player also needs the player within 16 blocks, since 256 is 16 squared.
        bool playerTarget=a.golemAnger>0&&!a.GolemPlayerCreated&&!manager.isCreative&&!manager.isSpectator&&!stats.IsDead&&(transform.position-a.health.FeetPosition).sqrMagnitude<=256*motor.unitsPerBlock*motor.unitsPerBlock;a.HasPlayerTarget=playerTarget;
        float scale=motor.unitsPerBlock;UnityEngine.Vector3 feet=a.health.FeetPosition;
        // A mob target is dropped when unavailable, a creeper, or farther than 16 blocks.
        if(a.golemTarget!=null&&(!a.golemTarget.IsAvailable||a.golemTarget.EntityId=="minecraft:creeper"||UnityEngine.Vector3.Distance(feet,a.golemTarget.FeetPosition)>16*scale))a.golemTarget=null;
        // On even ages with a 1 in 3 chance, it picks the nearest hostile non-creeper within 16
        // blocks that has no NativeClone.
        if(!playerTarget&&a.golemTarget==null&&a.age%2==0&&UnityEngine.Random.Range(0,3)==0){float best=256*scale*scale;foreach(Actor candidate in actors){if(candidate==a||candidate.health==null||!candidate.health.IsAvailable||candidate.NativeClone!=null||!candidate.definition.hostile||candidate.definition.id=="minecraft:creeper")continue;float distance=(candidate.health.FeetPosition-feet).sqrMagnitude;if(distance<best){best=distance;a.golemTarget=candidate.health;}}}
        UnityEngine.Vector3 desired=UnityEngine.Vector3.zero;float speedScale=.6f;
        if(playerTarget||a.golemTarget!=null){
            SetGoal(a,"golem_attack");a.GolemFlowerTicks=0;speedScale=1;UnityEngine.Vector3 target=playerTarget?transform.position:a.golemTarget.FeetPosition;desired=Direction(a,target);
            // Bounds.Expand adds to the total size, so each horizontal side reaches out by outset,
            // about 0.828 block.
            UnityEngine.Bounds attackBounds=a.health.BodyBounds;float outset=(UnityEngine.Mathf.Sqrt(3*.68f)-.6f)*scale;attackBounds.Expand(new UnityEngine.Vector3(outset*2,0,outset*2));UnityEngine.Bounds victimBounds=playerTarget?PlayerBounds():a.golemTarget.BodyBounds;
            if(a.attackCooldown==0&&attackBounds.Intersects(victimBounds)&&Visible(a,victimBounds.center)){
                // Base damage is definition damage plus 3 per strength level minus 4 per weakness
                // level, floored at 0. A positive integer base gives half of it plus 0 to base-1,
                // so 15 gives 7.5 to 21.5.
                a.attackCooldown=20;a.GolemAttackTicks=10;float baseDamage=UnityEngine.Mathf.Max(0,a.definition.damage+3*(a.health.Amplifier("strength")+1)-4*(a.health.Amplifier("weakness")+1));float damage=(int)baseDamage>0?baseDamage/2+UnityEngine.Random.Range(0,(int)baseDamage):baseDamage;
                bool hit=playerTarget?combat.ReceiveNpcAttack(a.health,damage):a.golemTarget.DamageByType(damage,feet,"mob_attack",false,a.health);
                // A successful hit knocks the target up by 0.4, scaled by one minus its knockback
                // resistance.
                if(hit){if(playerTarget&&motor.Simulation!=null)motor.Simulation.velocity.y+=.4*System.Math.Max(0,1-motor.Simulation.attributes.knockbackResistance);else if(!playerTarget)a.golemTarget.Push(new SchoolMinecraft.DVec(0,.4*System.Math.Max(0,1-a.golemTarget.knockbackResistance),0));}
                MinecraftAudio.PlayAt("entity.iron_golem.attack",feet);
            }
        } else {
            // While offering a flower, the golem stands still and turns its head toward the
            // villager, clamped to 30 degrees.
            if(a.GolemFlowerTicks>0&&a.flowerTarget?.health!=null){
                SetGoal(a,"offer_flower");desired=UnityEngine.Vector3.zero;UnityEngine.Quaternion look=UnityEngine.Quaternion.LookRotation(a.flowerTarget.health.FeetPosition-feet);a.headYaw=UnityEngine.Mathf.Clamp(UnityEngine.Mathf.DeltaAngle(a.health.transform.eulerAngles.y,look.eulerAngles.y),-30,30);
            } else {
                // On even ages with a 1 in 8000 chance, it picks the nearest visible villager
                // within 6 blocks and within the golem's height plus 2 blocks vertically, then
                // offers for 400 ticks.
                if(a.age%2==0&&UnityEngine.Random.Range(0,8000)==0){a.flowerTarget=actors.Where(n=>n.definition.id=="minecraft:villager"&&n.health!=null&&n.health.IsAvailable&&UnityEngine.Mathf.Abs(n.health.FeetPosition.y-feet.y)<a.Height*scale+2*scale&&UnityEngine.Vector3.Distance(feet,n.health.FeetPosition)<6*scale&&Visible(a,n.health.BodyBounds.center)).OrderBy(n=>(n.health.FeetPosition-feet).sqrMagnitude).FirstOrDefault();if(a.flowerTarget!=null)a.GolemFlowerTicks=400;}
                // Coming from any other goal resets wander to the feet, so the golem starts idle.
                if(a.Goal!="golem_stroll"&&a.Goal!="golem_idle")a.wander=feet;
                // When idle at its destination, it has a 1 in 120 chance on even ages to pick a
                // new point within range 10.
                if(a.age%2==0&&(a.wander-feet).sqrMagnitude<=scale*scale*.25f&&UnityEngine.Random.Range(0,120)==0)a.wander=RandomDestination(a,10);
                // Farther than half a block from wander, it strolls. Otherwise it idles, easing
                // its head toward a player within 6 blocks, clamped to 75 degrees, at up to 30
                // degrees per call.
                if((a.wander-feet).sqrMagnitude>scale*scale*.25f){SetGoal(a,"golem_stroll");desired=Direction(a,a.wander);}
                else {SetGoal(a,"golem_idle");a.headYaw=UnityEngine.Mathf.MoveTowardsAngle(a.headYaw,!manager.isSpectator&&UnityEngine.Vector3.Distance(feet,transform.position)<6*scale?UnityEngine.Mathf.Clamp(UnityEngine.Mathf.DeltaAngle(a.health.transform.eulerAngles.y,UnityEngine.Mathf.Atan2(transform.position.x-feet.x,transform.position.z-feet.z)*UnityEngine.Mathf.Rad2Deg),-75,75):0,30);}
            }
        }
        // Speed is 0.6 of base unless attacking, plus 20% per speed level and minus 15% per
        // slowness level, floored at 0.
        float speed=a.definition.speed*speedScale*UnityEngine.Mathf.Max(0,1+.2f*(a.health.Amplifier("speed")+1)-.15f*(a.health.Amplifier("slowness")+1));
        UnityEngine.Vector3 translation=Move(a,desired,speed,false);
        if(desired.sqrMagnitude>.001f)a.health.transform.rotation=UnityEngine.Quaternion.RotateTowards(a.health.transform.rotation,UnityEngine.Quaternion.LookRotation(desired),90);
        // Step distance grows by 0.6 per horizontal block moved, and each whole unit plays a step
        // sound and emits vibration while grounded.
        a.body.rotation=UnityEngine.Quaternion.identity;a.stepDistance+=new UnityEngine.Vector2(translation.x,translation.z).magnitude/scale*.6f;if(a.grounded&&a.stepDistance>1){a.stepDistance%=1;MinecraftAudio.PlayAt("entity.iron_golem.step",feet);MinecraftSculk.Emit(1,feet,false,false,a.health,false);}
        return true;
    }
}
