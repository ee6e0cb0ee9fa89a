/*
 * Simulates turtle eggs, turtle nesting, frogs and the elemental mobs (slimes, magma cubes,
 * blazes, snow golems, wither skeletons) for the entity world, one call per tick. Amphibian
 * breeding marks frogs and turtles pregnant instead of spawning a baby. A pregnant turtle then
 * walks to nearby sand and places eggs, and a pregnant frog places frogspawn in water. Turtle eggs
 * lose one egg per trample until the last one removes the block. TickElementalMob dispatches by
 * mob id. Cube mobs use SelectElementalTarget and the Definition rebuilt by SetCubeSize for their
 * size, speed and contact damage, while damage to a blaze or wither skeleton sets retaliation
 * targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Returns false for anything that is not a turtle egg, and for a block holding at most one
    /// egg, so the caller must remove that last egg itself. Otherwise it submits a copy of the
    /// state with one egg fewer (3 becomes 2) and returns the block world's result.
    /// </summary>
    public bool BreakOneTurtleEgg(MinecraftPlacedBlock egg){
        if(egg==null||egg.blockId!="minecraft:turtle_egg")return false;
        // A missing or non-numeric eggs value fails TryParse, leaves count at 0, and is treated
        // like a single egg.
        int.TryParse(MinecraftBlockConnections.Value(egg.state,"eggs",""),out int count);
        if(count<=1)return false;
        var next=new Dictionary<string,string>(egg.state);next["eggs"]=(count-1).ToString();
        return GetComponent<MinecraftBlockWorld>().UpdatePlacedState(egg,next,true);
    }
    /// <summary>
    /// Tests the player first and then each NPC, and stops at the first trample that succeeds.
    /// Returns true only when an egg was broken.
    /// </summary>
    bool TrampleTurtleEgg(MinecraftPlacedBlock egg){
        float scale=motor.unitsPerBlock;Bounds bounds=MinecraftBlockWorld.SelectionBounds(egg);
        bool broke=false;
        // Spectators, sneaking players and airborne players never break eggs. The chance is 1 in 3
        // on a tick with landing fall distance, and 1 in 100 otherwise.
        if(!manager.isSpectator&&!motor.isSneaking&&motor.Simulation!=null&&motor.Simulation.onGround&&FeetOnEgg(transform.position,bounds,scale))
            broke=UnityEngine.Random.Range(0,motor.Simulation.landingFallDistanceThisTick>0f?3:100)==0;
        // Mobs trample only while the mob_griefing rule is on. Turtles, bats and mounted NPCs are
        // ignored.
        if(!broke&&MinecraftCommandRules.GetBool("mob_griefing"))foreach(MinecraftNpcHealth n in MinecraftNpcHealth.All){
            if(n==null||!n.IsAvailable||n.EntityId=="minecraft:turtle"||n.EntityId=="minecraft:bat"||n.IsMounted)continue;
            // NPCs without an Actor skip the grounded check and always fall back to the 1 in 100
            // chance.
            Actor a=FindActor(n);if(a!=null&&!a.grounded)continue;
            if(!FeetOnEgg(n.FeetPosition,bounds,scale))continue;
            // A mob that was not grounded in its previous egg check counts as landing, which gives
            // it the 1 in 3 chance, but zombie-family mobs never count as landing.
            bool heavy=a!=null&&!a.eggWasGrounded&&!IsZombieFamily(a.definition.id);
            if(UnityEngine.Random.Range(0,heavy?3:100)==0){broke=true;break;}
        }
        if(!broke)return false;
        MinecraftAudio.PlayAt("block.turtle_egg.break",egg.transform.position,0.7f,0.9f+UnityEngine.Random.value*0.2f);
        MinecraftSculk.Emit(12,egg.transform.position);
        GetComponent<MinecraftTerrainParticles>()?.Emit(new(){placed=egg,bounds=bounds,itemId=egg.blockId,point=bounds.center,normal=Vector3.up},true);
        // A false result here covers both a single egg and a rejected state update. In either case
        // the block is removed and dropped from animalEggs.
        if(!BreakOneTurtleEgg(egg)){GetComponent<MinecraftBlockWorld>().RemoveForPriming(egg,false,true);animalEggs.Remove(egg);}
        return true;
    }
    /// <summary>
    /// Feet must lie within 0.16 blocks of the egg's top face and inside its horizontal footprint.
    /// With a scale of 1, feet at 10.5 over a top at 10.4 differ by 0.1 and count.
    /// </summary>
    static bool FeetOnEgg(Vector3 feet,Bounds bounds,float scale)=>Mathf.Abs(feet.y-bounds.max.y)<0.16f*scale&&feet.x>=bounds.min.x&&feet.x<=bounds.max.x&&feet.z>=bounds.min.z&&feet.z<=bounds.max.z;
    /// <summary>
    /// Gives the tick within a 24000-tick day. For example, tick 30000 maps to 6000.
    /// </summary>
    long TimeOfDayForEggs()=>motor.WorldTickCount%24000;
    /// <summary>
    /// Handles only frogs and turtles. It marks the first parent pregnant, gives both parents a
    /// 6000-tick growing age and clears their love and partner, then drops 1 to 7 experience when
    /// mob_drops is on.
    /// </summary>
    bool TryAmphibianBreeding(Actor a,Actor partner){
        if(a.definition.id!="minecraft:frog"&&a.definition.id!="minecraft:turtle")return false;
        a.pregnant=true;a.growingAge=partner.growingAge=6000;a.animalLoveTicks=partner.animalLoveTicks=0;a.animalPartner=partner.animalPartner=null;AnimalHearts(a,7);
        if(MinecraftCommandRules.GetBool("mob_drops"))combat.SpawnExperience(a.health.FeetPosition,UnityEngine.Random.Range(1,8));
        return true;
    }
    void OnAmphibianOffspring(Actor a,Actor other,Actor baby){
        // An axolotl baby gets variant 4 with a 1 in 1200 chance, and otherwise copies a randomly
        // chosen parent's variant.
        if(a.definition.id=="minecraft:axolotl"){baby.amphibianVariant=UnityEngine.Random.Range(0,1200)==0?4:UnityEngine.Random.value<.5f?a.amphibianVariant:other.amphibianVariant;baby.health.PersistenceRequired=true;}
        if(a.definition.id=="minecraft:nautilus")baby.mountTamed=a.mountTamed;
    }
    /// <summary>
    /// A turtle more than 9 blocks from home (81 squared) returns home before it tries to lay.
    /// </summary>
    void TurtleLay(Actor a,ref Vector3 destination){
        float scale=motor.unitsPerBlock;MinecraftBlockWorld blocks=GetComponent<MinecraftBlockWorld>();
        if((a.health.FeetPosition-a.turtleHome).sqrMagnitude>81f*scale*scale){destination=a.turtleHome;a.Goal="return_home";return;}
        Vector3Int start=MinecraftBlockWorld.WorldCell(a.health.FeetPosition);Vector3Int? target=null;float best=float.PositiveInfinity;
        // Rescans every 20 ticks, or every 5 while no nest cell is remembered. The scan covers a
        // 17×4×17 box for sand or red sand with air above and keeps the air cell nearest the feet.
        if(a.age%20==0||a.turtleEggCell==null&&a.age%5==0)for(int x=-8;x<=8;x++)for(int y=-2;y<=1;y++)for(int z=-8;z<=8;z++){Vector3Int cell=start+new Vector3Int(x,y,z);string id=blocks.BlockAt(cell)?.blockId;if(id!="minecraft:sand"&&id!="minecraft:red_sand"||blocks.BlockAt(cell+Vector3Int.up)!=null)continue;float d=(MinecraftBlockWorld.CellOrigin(cell+Vector3Int.up)-a.health.FeetPosition).sqrMagnitude;if(d<best){best=d;target=cell+Vector3Int.up;}}
        // A fresh result replaces the remembered cell, and a scan that finds nothing or does not
        // run falls back to it.
        if(target!=null)a.turtleEggCell=target;else target=a.turtleEggCell;
        if(target==null||blocks.BlockAt(target.Value)!=null)return;
        destination=MinecraftBlockWorld.CellOrigin(target.Value)+new Vector3(.5f,0,.5f)*scale;a.Goal="lay_eggs";
        // While swimming or farther than 2 blocks away, the turtle keeps walking and its laying
        // counter restarts.
        if(a.FluidKind=="water"||(destination-a.health.FeetPosition).sqrMagnitude>4f*scale*scale){a.eggLayTicks=0;return;}
        destination=a.health.FeetPosition;
        // The turtle stands still, and eggs are attempted after more than 200 consecutive ticks
        // beside the cell.
        if(++a.eggLayTicks<=200)return;
        // Places 1 to 4 eggs. If placement fails, the counter stays above 200, so the next tick
        // tries again.
        if(!blocks.PlaceFromFalling(target.Value,"minecraft:turtle_egg",new(){{"eggs",UnityEngine.Random.Range(1,5).ToString()},{"hatch","0"}}))return;
        a.pregnant=false;a.eggLayTicks=0;a.animalLoveTicks=600;Sound(a,"lay_egg");
    }
    void TickFrog(Actor a,bool wet){
        float scale=motor.unitsPerBlock;Vector3 feet=a.health.FeetPosition;
        // A target that has become unavailable is cleared before any tongue logic reads it.
        if(a.tongueCooldown>0)a.tongueCooldown--;if(a.hopDelay>0)a.hopDelay--;if(a.tongueTarget!=null&&!a.tongueTarget.IsAvailable)a.tongueTarget=null;
        // The tongue runs for ticks 1 to 10 and keeps the frog in place. Damage lands on tick 7.
        if(a.tongueTicks>0){a.tongueTicks++;a.Goal="tongue";
            // A killed magma cube drops a froglight chosen by the frog's variant (1 pearlescent, 2
            // verdant, any other ochre), and any other victim drops a slime ball. The victim is
            // flagged as looted with its experience consumed, then removed.
            if(a.tongueTicks==7&&a.tongueTarget!=null){var victim=a.tongueTarget;bool cube=victim.EntityId=="minecraft:magma_cube";var v=FindActor(victim);victim.DamageByType(10f,feet,"minecraft:mob_attack",false,a.health);Sound(a,"eat");if(victim.IsDead&&v!=null){v.lootDropped=true;victim.ExperienceConsumed=true;if(MinecraftCommandRules.GetBool("mob_drops"))Drop(a,cube?(a.amphibianVariant==1?"pearlescent_froglight":a.amphibianVariant==2?"verdant_froglight":"ochre_froglight"):"slime_ball");Remove(victim);}a.tongueTarget=null;}
            // After tick 10 the tongue resets and a 20-tick cooldown starts.
            if(a.tongueTicks>10){a.tongueTicks=0;a.tongueCooldown=20;}Move(a,Vector3.zero,0,false);return;}
        // Every 10 ticks, an idle frog targets the nearest visible size-1 slime or magma cube
        // within 10 blocks.
        if(a.tongueTarget==null&&a.age%10==0&&a.tongueCooldown==0){var slime=actors.Where(n=>IsCubeMob(n.definition.id)&&n.CubeSize==1&&n.health.IsAvailable&&(n.health.FeetPosition-feet).sqrMagnitude<100f*scale*scale&&Visible(a,n.health.HitBounds.center)).OrderBy(n=>(n.health.FeetPosition-feet).sqrMagnitude).FirstOrDefault();a.tongueTarget=slime?.health;}
        Vector3 destination=wet?SwimDestination(a):a.wander;float speed=.5f;a.Goal=wet?"frog_swim":"frog_walk";
        // Goals are checked in order: tongue prey, water for spawn, breeding partner, a player
        // holding food, then wandering. The tongue fires within 1.75 blocks (3.0625 is 1.75
        // squared) and pushes the prey 0.75 blocks toward the frog.
        if(a.tongueTarget!=null){destination=a.tongueTarget.FeetPosition;speed=2f;if((destination-feet).sqrMagnitude<3.0625f*scale*scale&&Visible(a,a.tongueTarget.HitBounds.center)){a.tongueTicks=1;a.tongueTarget.Push(motor.ToBlocks((feet-destination).normalized*.75f*scale));Sound(a,"tongue");return;}}
        else if(a.pregnant){if(a.age-a.waterSearchTick>=40){a.pregnancyWater=FindNearbyWater(a,8);a.waterSearchTick=a.age;}if(a.pregnancyWater.HasValue){destination=a.pregnancyWater.Value;if((destination-feet).sqrMagnitude<4f*scale*scale){Vector3Int cell=MinecraftBlockWorld.WorldCell(a.pregnancyWater.Value)+Vector3Int.up;if(GetComponent<MinecraftBlockWorld>().PlaceFromFalling(cell,"minecraft:frogspawn")){a.pregnant=false;Sound(a,"lay_spawn");}}}}
        else if(a.animalLoveTicks>0&&AnimalBreedGoal(a,out _)&&a.animalPartner!=null){destination=a.animalPartner.health.FeetPosition;speed=1f;}
        else{if(!manager.isSpectator&&HoldsAmphibianFood(a)&&(transform.position-feet).sqrMagnitude<100f*scale*scale){destination=transform.position;speed=1.25f;if((destination-feet).sqrMagnitude<4f*scale*scale)destination=feet;}
            else if(!wet&&a.age%40==0){if((a.wander-feet).sqrMagnitude<scale*scale)a.wander=RandomDestination(a,6);destination=a.wander;}}
        var delta=destination-feet;AquaticFace(a,delta,90f);
        // In water, each axis gains 0.02×speed toward the goal, and the velocity is then damped by
        // 0.9 per tick.
        if(wet){delta=delta.sqrMagnitude>.01f?delta.normalized:Vector3.zero;a.vx+=delta.x*.02f*speed;a.vertical+=delta.y*.02f*speed;a.vz+=delta.z*.02f*speed;SwimMove(a);a.vx*=.9f;a.vertical*=.9f;a.vz*=.9f;}
        else{delta=Direction(a,destination);if(a.grounded&&a.hopDelay==0&&delta.sqrMagnitude>0&&a.age%20==0){a.vertical=.55f;a.vx=delta.x*.6f;a.vz=delta.z*.6f;a.grounded=false;a.hopDelay=UnityEngine.Random.Range(100,141);a.frogJumpStart=a.age;Sound(a,"long_jump");}Move(a,delta,.15f*speed,false);}
        // Half of every 160th tick plays an ambient sound.
        if(a.age%160==0&&UnityEngine.Random.value<.5f)Sound(a,"ambient");
    }
    public static bool IsCubeMob(string id)=>id=="minecraft:slime"||id=="minecraft:magma_cube";
    public static bool IsElementalMob(string id)=>IsCubeMob(id)||id=="minecraft:blaze"||id=="minecraft:wither_skeleton"||id=="minecraft:snow_golem";
    /// <summary>
    /// Freshly initialized cubes get size 1, 2 or 4. Regional difficulty 3 gives a chance of
    /// (3-2)/2 = 0.5, so an exponent below 2 is bumped with probability 0.25. Any other path uses
    /// size 1.
    /// </summary>
    void InitializeElementalMob(Actor a,bool initialize){if(IsCubeMob(a.definition.id)){int size=1;if(initialize){int exponent=UnityEngine.Random.Range(0,3);float chance=Mathf.Clamp01((SchoolRegionalDifficulty()-2f)/2f);if(exponent<2&&UnityEngine.Random.value<.5f*chance)exponent++;size=1<<exponent;}SetCubeSize(a,size,true);a.cubeYaw=a.health.transform.eulerAngles.y;}}
    /// <summary>
    /// Clamps size to 1 through 127 and rebuilds the Definition from the id without its
    /// ten-character minecraft: prefix, with width and height 0.52×size. Size 4 gives a width of
    /// 2.08 blocks, 16 maximum health and 4 experience. Collider, combat stats and body dimensions
    /// are refreshed from it.
    /// </summary>
    public void SetCubeSize(Actor a,int size,bool fullHealth=true){if(a==null||!IsCubeMob(a.definition.id))return;size=Mathf.Clamp(size,1,127);var d=a.definition;a.CubeSize=size;a.definition=new Definition(d.id.Substring(10),d.name,.52f*size,.52f*size,size*size,.2f+.1f*size,size+(d.id=="minecraft:magma_cube"?2:0),d.id=="minecraft:magma_cube"?size*3:0,size,true,false){model=d.model};var col=a.body.GetComponent<BoxCollider>();float side=a.definition.width*motor.unitsPerBlock;col.size=Vector3.one*side;col.center=Vector3.up*side/2;a.health.SetMaxHealth(size*size);if(fullHealth)a.health.Heal(size*size);a.health.attackDamage=a.definition.damage;a.health.armor=a.definition.armor;a.health.experienceReward=size;a.health.RefreshBodyDimensions();a.motionReady=false;}
    public void SetSnowGolemPumpkin(Actor a,bool value){if(a!=null&&a.definition.id=="minecraft:snow_golem")a.SnowGolemPumpkin=value;}
    bool TickElementalMob(Actor a){
        // Returns true when the mob is elemental, which tells the caller the tick was handled
        // here.
        if(!IsElementalMob(a.definition.id))return false;if(a.ElementalSwingTicks>0)a.ElementalSwingTicks--;
        // Blazes and snow golems take 1 drowning damage on each tick they spend in water.
        if((a.definition.id=="minecraft:blaze"||a.definition.id=="minecraft:snow_golem")&&SampleMobFluid(a.health.BodyBounds).kind=="water")a.health.DamageByType(1f,null,"minecraft:drown");
        if(a.health.IsDead||a.health.IsMounted)return true;
        // Any elemental that is neither a cube, a blaze nor a snow golem must be a wither
        // skeleton.
        if(IsCubeMob(a.definition.id))TickCubeMob(a);else if(a.definition.id=="minecraft:blaze")TickBlaze(a);else if(a.definition.id=="minecraft:snow_golem")TickSnowGolem(a);else TickWitherSkeleton(a);return true;
    }
    void SelectElementalTarget(Actor a,float range,bool players,bool hostileMobs=false){
        // Vision checks run on the first tick and on every even age.
        float scale=motor.unitsPerBlock;bool visionTick=a.age==1||a.age%2==0;
        bool playerEligible=players&&!manager.isCreative&&!manager.isSpectator&&!stats.IsDead&&Vector3.Distance(a.health.FeetPosition,transform.position)<=range*scale;
        // A slime or magma cube ignores a player more than 4 blocks above or below it.
        if(MinecraftEntityWorld.IsCubeMob(a.definition.id)&&Mathf.Abs(transform.position.y-a.health.FeetPosition.y)>4f*scale)playerEligible=false;
        if(!playerEligible)a.HasPlayerTarget=false;
        if(a.mobTarget!=null&&(a.mobTarget.health==null||!a.mobTarget.health.IsAvailable||Vector3.Distance(a.health.FeetPosition,a.mobTarget.health.FeetPosition)>range*scale)){
            a.mobTarget=null;a.mobRetaliating=false;}
        // A live retaliation target overrides the player.
        if(a.mobRetaliating&&a.mobTarget!=null){a.HasPlayerTarget=false;return;}
        // A player target unseen for more than 30 vision checks is dropped.
        if(a.HasPlayerTarget){if(visionTick){if(Visible(a,transform.position+Vector3.up*motor.EyeHeight*scale))a.unseenTicks=0;else if(++a.unseenTicks>30)a.HasPlayerTarget=false;}
            if(a.HasPlayerTarget){a.mobTarget=null;return;}}
        // New targets are sought on only about 1 in 5 vision ticks.
        if(!visionTick||UnityEngine.Random.Range(0,5)!=0)return;
        if(playerEligible&&Visible(a,transform.position+Vector3.up*motor.EyeHeight*scale)){a.HasPlayerTarget=true;a.mobTarget=null;a.pathAge=0;a.unseenTicks=0;return;}
        // Blazes never pick a mob target on their own; they get one only through retaliation.
        if(a.mobTarget!=null||a.definition.id=="minecraft:blaze")return;
        float best=range*range*scale*scale;Bounds box=a.health.BodyBounds;box.Expand(new Vector3(range*2,8,range*2)*scale);
        // With hostileMobs set, hostile non-school NPCs are candidates; otherwise only iron golems
        // are. The nearest visible candidate within range wins.
        foreach(var other in actors){if(other==a||other.health==null||!other.health.IsAvailable||!box.Intersects(other.health.BodyBounds)||(hostileMobs?!other.definition.hostile||other.health.IsSchoolNpc:other.definition.id!="minecraft:iron_golem")||!Visible(a,other.health.BodyBounds.center))continue;float d2=(a.health.FeetPosition-other.health.FeetPosition).sqrMagnitude;if(d2<best){best=d2;a.mobTarget=other;a.pathAge=0;}}
    }
    public void OnElementalDamaged(MinecraftNpcHealth victim,Vector3? source,bool player,MinecraftNpcHealth attacker=null){
        var actor=FindActor(victim);if(actor==null||actor.health.IsDead||(actor.definition.id!="minecraft:blaze"&&actor.definition.id!="minecraft:wither_skeleton"))return;
        // With no attacker given, the attacker is taken to be any other NPC whose feet lie within
        // 0.1 blocks of the damage source.
        if(attacker==null&&!player&&source!=null)attacker=MinecraftNpcHealth.All.FirstOrDefault(other=>other!=null&&other!=victim&&other.IsAvailable&&(other.FeetPosition-source.Value).sqrMagnitude<.01f);
        if(!player&&(attacker==null||attacker==victim||!attacker.IsAvailable))return;
        var attackerActor=attacker!=null?FindActor(attacker):null;
        // An attacker without an Actor is wrapped in a temporary Actor sized from its bounds, so
        // that it can serve as a retaliation target.
        if(attackerActor==null&&attacker!=null){var bounds=attacker.BodyBounds;attackerActor=new Actor{health=attacker,definition=new Definition("native_target",attacker.DisplayName,bounds.size.x/motor.unitsPerBlock,bounds.size.y/motor.unitsPerBlock,attacker.MaxHealth,0,0,0,0,false,false){id=attacker.EntityId}};}
        SetRetaliationTarget(actor,attackerActor,player);
        if(actor.definition.id!="minecraft:blaze")return;
        // A hurt blaze recruits idle blazes within 48 blocks horizontally and 10 blocks
        // vertically.
        foreach(var ally in actors){if(ally==actor||ally.definition.id!="minecraft:blaze"||ally.health==null||!ally.health.IsAvailable||ally.HasPlayerTarget||ally.mobTarget!=null)continue;
            Vector3 delta=ally.health.FeetPosition-actor.health.FeetPosition;
            if(Mathf.Abs(delta.x)<=48f*motor.unitsPerBlock&&Mathf.Abs(delta.z)<=48f*motor.unitsPerBlock&&Mathf.Abs(delta.y)<=10f*motor.unitsPerBlock)SetRetaliationTarget(ally,attackerActor,player);}
    }
    void TickCubeMob(Actor a){
        // The squish eases halfway toward its target on each tick.
        bool magma=a.definition.id=="minecraft:magma_cube";a.CubeSquishOld=a.CubeSquish;a.CubeSquish+=(a.cubeSquishTarget-a.CubeSquish)*.5f;
        SelectElementalTarget(a,16f,true);bool chasingCube=a.HasPlayerTarget||a.mobTarget!=null;float scale=motor.unitsPerBlock;Vector3 feet=a.health.FeetPosition;
        Vector3 target=a.HasPlayerTarget?transform.position:a.mobTarget!=null?a.mobTarget.health.FeetPosition:feet;MobFluid fluid=SampleMobFluid(a.health.BodyBounds);bool floating=fluid.kind!=null;bool damaging=chasingCube&&(magma||a.CubeSize>1);
        if(chasingCube){Vector3 delta=target-feet;a.cubeYaw=Mathf.MoveTowardsAngle(a.cubeYaw,Mathf.Atan2(delta.x,delta.z)*Mathf.Rad2Deg,10);}
        else if(a.grounded||floating||a.health.Amplifier("levitation")>=0){if(--a.cubeRandomDirection<=0){a.cubeRandomDirection=UnityEngine.Random.Range(40,100);a.cubeYaw=UnityEngine.Random.Range(0,360);}}
        a.health.transform.rotation=Quaternion.RotateTowards(a.health.transform.rotation,Quaternion.Euler(0,a.cubeYaw,0),90);a.body.rotation=Quaternion.identity;
        float speed=a.definition.speed*(floating?1.2f:1);Vector3 direction=a.health.transform.forward;
        // The jump delay is 10 to 29 ticks, multiplied by 4 for magma and divided by 3 while
        // attacking. For example, 20 becomes 80 and then 26. Between jumps a grounded cube does
        // not move.
        if(a.grounded){if(a.cubeJumpDelay--<=0){a.cubeJumpDelay=UnityEngine.Random.Range(10,30)*(magma?4:1);if(damaging)a.cubeJumpDelay/=3;a.vertical=.42f+(magma?a.CubeSize*.1f:0)+Mathf.Max(0,a.health.Amplifier("jump_boost")+1)*.1f;PlayCubeSound(a,"jump",.4f*a.CubeSize,((UnityEngine.Random.value-UnityEngine.Random.value)*.2f+1)*(a.CubeSize<=1?1.4f:.8f));}else{direction=Vector3.zero;speed=0;}}
        // Floating cubes rise on 80% of ticks. In lava a magma cube's vertical speed is set
        // outright rather than added to.
        if(floating&&UnityEngine.Random.value<.8f){if(magma&&fluid.kind=="lava")a.vertical=.22f+a.CubeSize*.05f;else a.vertical+=.04f;}
        SetGoal(a,chasingCube?"cube_attack":"cube_jump");Move(a,direction,speed*EffectSpeed(a),false);
        // On landing, ceil(width×32) particles scatter around the feet, and the squish target
        // becomes -0.5.
        if(a.grounded&&!a.cubeWasGrounded){float width=a.definition.width;for(int i=0,count=Mathf.CeilToInt(width*32);i<count;i++){float angle=UnityEngine.Random.value*Mathf.PI*2,radius=(UnityEngine.Random.value*.5f+.5f)*width;Vector3 p=a.health.FeetPosition+new Vector3(Mathf.Sin(angle)*radius,0,Mathf.Cos(angle)*radius)*scale;if(magma)MinecraftVisualEffects.SourceParticle("flame",p,Vector3.zero);else MinecraftVisualEffects.SourceParticle("item_slime",p,Vector3.zero);}
            PlayCubeSound(a,"squish",.4f*a.CubeSize,((UnityEngine.Random.value-UnityEngine.Random.value)*.2f+1)/.8f);a.cubeSquishTarget=-.5f;
        }else if(!a.grounded&&a.cubeWasGrounded)a.cubeSquishTarget=1;
        // Size-1 slimes deal no contact damage; size-1 magma cubes still do.
        a.cubeWasGrounded=a.grounded;a.cubeSquishTarget*=magma?.9f:.6f;if(!magma&&a.CubeSize<=1)return;
        // Each strength level adds 3 damage and each weakness level removes 4, and the result
        // never drops below 0. Base 4 with strength amplifier 0 gives 7.
        float damage=Mathf.Max(0,a.definition.damage+3*(a.health.Amplifier("strength")+1)-4*(a.health.Amplifier("weakness")+1));
        // The player is hit only on body overlap with line of sight and outside creative or
        // spectator mode.
        if(!manager.isCreative&&!manager.isSpectator&&!stats.IsDead&&a.health.BodyBounds.Intersects(PlayerBounds())&&Visible(a,transform.position+Vector3.up*motor.EyeHeight*scale)&&combat.ReceiveNpcAttack(a.health,damage))MinecraftAudio.PlayAt("entity.slime.attack",feet,1,1+Triangle()*.2f);
        foreach(var other in actors)if(other.health!=null&&other.health.IsAvailable&&other.definition.id=="minecraft:iron_golem"&&a.health.BodyBounds.Intersects(other.health.BodyBounds)&&Visible(a,other.health.BodyBounds.center)&&other.health.DamageByType(damage,feet,"minecraft:mob_attack",false,a.health))MinecraftAudio.PlayAt("entity.slime.attack",feet,1,1+Triangle()*.2f);
    }
    /// <summary>
    /// Amplifier 0 of speed gives 1.2, and of slowness gives 0.85. The result is floored at 0.
    /// </summary>
    static float EffectSpeed(Actor a)=>Mathf.Max(0,1+.2f*(a.health.Amplifier("speed")+1)-.15f*(a.health.Amplifier("slowness")+1));
    /// <summary>
    /// Builds names such as entity.slime.squish_small. Small magma cube jumps keep the plain name.
    /// </summary>
    static string CubeEvent(Actor a,string action){bool magma=a.definition.id=="minecraft:magma_cube",small=a.CubeSize<=1;return"entity."+(magma?"magma_cube":"slime")+"."+action+(small&&(!magma||action!="jump")?"_small":"");}
    bool PlayCubeSound(Actor a,string action,float volume,float pitch)=>MinecraftAudio.PlayAt(CubeEvent(a,action),a.health.FeetPosition,volume,pitch);
    /// <summary>
    /// Cube mobs report ambient as handled without playing any sound.
    /// </summary>
    public bool PlayElementalVoice(Actor a,string action){if(!IsCubeMob(a.definition.id))return false;if(action=="ambient")return true;return PlayCubeSound(a,action,.4f*a.CubeSize,1+Triangle()*.2f);}
}
