/*
 * Runs the per-tick behaviour of amphibious and semi-aquatic mobs, the feeding and breeding cycle
 * for animals, and the setup of fish, squid and guardians, all inside one partial of the world
 * component. TickAmphibian returns false for other mobs so its caller can try other handlers. For
 * amphibians it updates fluid, breath and moisture counters, then picks a target from breeding,
 * player temptation, hunting or dolphin goals, and applies either swimming or ground movement.
 * Breeding goes from TryFeedAnimal to BeginAnimalLove, which sets animalLoveTicks; TickAnimalLove
 * then counts it down, and AnimalBreedGoal pairs partners and spawns the baby.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Returns true whenever the actor is an amphibian, even when it converts or only plays dead,
    /// so the caller must not run any other movement for it that tick.
    /// </summary>
    bool TickAmphibian(Actor a)
    {
        if (!IsAmphibian(a.definition.id)) return false;
        // Wetness is sampled over the whole body bounds and the result is copied onto the actor,
        // with depth set to its full height when wet.
        string id=a.definition.id; float scale=motor.unitsPerBlock; bool wet=SampleMobFluid(a.health.BodyBounds).kind=="water";
        a.FluidKind=wet?"water":null; a.FluidDepth=wet?a.Height:0f; if(a.huntPause>0)a.huntPause--;
        if(id=="minecraft:tadpole")
        {
            // tadpoleAge rises once per tick, so an unlocked tadpole turns into a frog after 24000
            // ticks. The frog is marked persistent, and the method returns true even when the
            // conversion yields null.
            if(!a.ageLocked&&++a.tadpoleAge>=24000){Actor frog=ConvertSimpleMob(a,"minecraft:frog",false);if(frog!=null){frog.health.PersistenceRequired=true;MinecraftAudio.PlayAt("entity.tadpole.grow_up",frog.health.FeetPosition);}return true;}
            // Air resets to 300 in water and counts down on land. Damage fires at -20 and resets
            // the counter to 0, so the first drowning hit comes after 320 dry ticks and later ones
            // every 20 ticks.
            if(wet)a.waterAir=300;else if(--a.waterAir<=-20){a.waterAir=0;a.health.DamageByType(2f,null,"minecraft:drown",true);}
        }
        if(id=="minecraft:axolotl")
        {
            // The same pattern applies with 6000 ticks of moisture, so the first dry-out hit comes
            // after 6020 ticks out of water.
            if(wet)a.amphibianMoisture=6000;else if(--a.amphibianMoisture<=-20){a.amphibianMoisture=0;a.health.DamageByType(2f,null,"minecraft:dry_out",true);}
            // While playing dead, the axolotl only drifts: horizontal speed decays by 10% per tick
            // and it sinks slowly, and every later goal is skipped.
            if(a.playDeadTicks>0){a.playDeadTicks--;a.Goal="play_dead";a.vx*=0.9f;a.vz*=0.9f;a.vertical=a.vertical*0.9f-0.005f;SwimMove(a);return true;}
        }
        if(id=="minecraft:dolphin")
        {
            // The dolphin's moisture is not reset after damage, so once it reaches zero on land it
            // takes 1 damage every tick until it is wet again.
            if(wet)a.amphibianMoisture=2400;else if(--a.amphibianMoisture<=0)a.health.DamageByType(1f,null,"minecraft:dry_out",true);
            // Air is measured at eye height: it drains while the eyes are under water and refills
            // to 4800 once they clear the surface.
            if(WaterAt(a.health.FeetPosition+Vector3.up*SimpleMobEyeHeight(a)*scale)){if(--a.amphibianAir<=-20){a.amphibianAir=0;a.health.DamageByType(2f,null,"minecraft:drown",true);}}
            else a.amphibianAir=4800;
        }
        if(id=="minecraft:turtle")
        {
            // turtleWasBaby holds the previous tick's state, so the scute drops only on the single
            // tick the turtle stops being a baby.
            if(a.turtleWasBaby&&!a.IsBaby&&MinecraftCommandRules.GetBool("mob_drops"))Drop(a,"turtle_scute",1);a.turtleWasBaby=a.IsBaby;
        }
        if(a.health.IsMounted){a.Goal="riding";return true;}
        if(id=="minecraft:frog"){TickFrog(a,wet);return true;}
        // This is the default target: a swim destination in water, or the stored wander point on
        // land. Axolotls move at 0.5 in water and 0.15 on land.
        Vector3 pos=a.health.FeetPosition; Vector3 target=wet?SwimDestination(a):a.wander; float speed=a.definition.id=="minecraft:axolotl"?(wet?.5f:.15f):1f; a.Goal=wet?"swim":"wander";
        // On land, once within half a block of the wander point and only on every 40th tick, the
        // mob picks the nearest water within 8 blocks, or a random spot within 5 if none is found.
        if(!wet&&(a.wander-pos).sqrMagnitude<.25f*scale*scale&&a.age%40==0){a.wander=FindNearbyWater(a,8)??RandomDestination(a,5);target=a.wander;}
        // Goals are tried in priority order: breeding, then temptation by held food within 10
        // blocks, then the axolotl hunt or dolphin goals. A tempted mob stops once within 2.5
        // blocks, because its target becomes its own position.
        if(a.animalLoveTicks>0&&AnimalBreedGoal(a,out Vector3 breedDirection)&&a.animalPartner!=null){target=a.animalPartner.health.FeetPosition;speed=a.definition.id=="minecraft:axolotl"?.2f:1f;}
        else if(!manager.isSpectator&&HoldsAmphibianFood(a)&&(base.transform.position-pos).sqrMagnitude<100f*scale*scale){target=base.transform.position;speed=a.definition.id=="minecraft:axolotl"?.5f:1.1f;a.Goal="tempt";if((target-pos).sqrMagnitude<6.25f*scale*scale)target=pos;}
        else if(id=="minecraft:axolotl"&&wet)AxolotlHunt(a,ref target,ref speed);
        else if(id=="minecraft:dolphin")DolphinGoals(a,wet,ref target,ref speed);
        // Egg laying runs after the other goals, so a pregnant turtle's target can override them.
        if(id=="minecraft:turtle"&&a.pregnant)TurtleLay(a,ref target);
        Vector3 dir=target-pos;
        if(wet)
        {
            // Directions under 0.1 world units in length count as zero, which avoids jitter when
            // the mob sits on its target.
            AquaticFace(a,dir);dir=dir.sqrMagnitude>.01f?dir.normalized:Vector3.zero;float desired=a.definition.speed*speed;
            // Turtles ease swimSpeed an eighth of the way toward the desired speed each tick. For
            // example, an axolotl hunting at 0.6 with definition speed 1 gets an acceleration of
            // 0.1*0.6*0.6 = 0.036.
            a.swimSpeed=id=="minecraft:turtle"?Mathf.Lerp(a.swimSpeed,desired,.125f):desired;float acceleration=id=="minecraft:axolotl"?.1f*a.swimSpeed*Mathf.Min(1,desired):id=="minecraft:dolphin"?.02f*a.swimSpeed*Mathf.Min(1,desired):id=="minecraft:tadpole"?.01f*Mathf.Min(1,desired):.1f*a.swimSpeed;
            a.vx+=dir.x*acceleration;a.vertical+=dir.y*acceleration;a.vz+=dir.z*acceleration;if(id=="minecraft:turtle")a.vertical+=.005f;SwimMove(a);
            // Damping comes after SwimMove, so this tick's push moves the mob at full strength
            // first. A mob with no direction sinks slightly.
            a.vx*=.9f;a.vertical*=.9f;a.vz*=.9f;if(dir.sqrMagnitude==0)a.vertical-=.005f;
        }
        else
        {
            // A grounded tadpole or dolphin flops: it hops upward with a random sideways kick and
            // is marked airborne, so it hops again only after landing.
            if((id=="minecraft:tadpole"||id=="minecraft:dolphin")&&a.grounded){a.vertical=id=="minecraft:dolphin"?.5f:.4f;a.vx+=UnityEngine.Random.Range(-.2f,.2f);a.vz+=UnityEngine.Random.Range(-.2f,.2f);a.grounded=false;Sound(a,"flop");}
            dir=Direction(a,target);AquaticFace(a,dir);
            // On land, axolotls move at half speed and dolphins and tadpoles at a tenth. A
            // grounded turtle halves its current speed, with a floor of 0.06, before easing toward
            // the desired speed.
            float desired=a.definition.speed*speed*(id=="minecraft:axolotl"?.5f:id=="minecraft:dolphin"||id=="minecraft:tadpole"?.1f:1f);if(id=="minecraft:turtle"){a.swimSpeed=Mathf.Lerp(a.grounded?Mathf.Max(a.swimSpeed/2f,.06f):a.swimSpeed,desired,.125f);desired=a.swimSpeed;}
            Move(a,dir,desired);
        }
        // Every 160 ticks there is a 50% chance of an idle sound. Axolotls choose a water or air
        // variant.
        if(a.age%160==0&&UnityEngine.Random.value<.5f)Sound(a,id=="minecraft:axolotl"?(wet?"idle_water":"idle_air"):"ambient");
        return true;
    }
    /// <summary>
    /// Food counts in either the main hand or the offhand.
    /// </summary>
    bool HoldsAmphibianFood(Actor a)=>AmphibianFood(a.definition.id,inventory.Held.id)||AmphibianFood(a.definition.id,inventory.Offhand.id);
    /// <summary>
    /// Returns true for amphibians and nautiluses so the caller skips its generic loot, but only
    /// dolphins and turtles drop anything. The integer Range excludes its upper bound, so this
    /// gives 0–1 cod or 0–2 seagrass.
    /// </summary>
    bool DropAmphibianLoot(Actor a)
    {
        if(!IsAmphibian(a.definition.id)&&!IsNautilus(a.definition.id))return false;
        if(a.definition.id=="minecraft:dolphin")Drop(a,a.health.IsBurning?"cooked_cod":"cod",UnityEngine.Random.Range(0,2));
        else if(a.definition.id=="minecraft:turtle")Drop(a,"seagrass",UnityEngine.Random.Range(0,3));
        return true;
    }
    /// <summary>
    /// Searches square rings of growing size d around the feet cell, within two cells up or down,
    /// testing only each ring's border. The first water cell found is returned at its
    /// bottom-centre, so closer rings win, and null is returned if no water lies within radius.
    /// </summary>
    Vector3? FindNearbyWater(Actor a,int radius)
    {
        Vector3Int cell=MinecraftBlockWorld.WorldCell(a.health.FeetPosition);MinecraftFluids f=GetComponent<MinecraftFluids>();
        for(int d=1;d<=radius;d++)for(int y=-2;y<=2;y++)for(int x=-d;x<=d;x++)for(int z=-d;z<=d;z++)
            if((Math.Abs(x)==d||Math.Abs(z)==d)&&f.At(cell+new Vector3Int(x,y,z)).kind=="minecraft:water")return MinecraftBlockWorld.CellOrigin(cell+new Vector3Int(x,y,z))+new Vector3(.5f,0,.5f)*motor.unitsPerBlock;
        return null;
    }
    void AxolotlHunt(Actor a,ref Vector3 destination,ref float speed)
    {
        // A target is dropped once it is unavailable or its centre leaves water. A new search runs
        // only every 10th tick.
        float scale=motor.unitsPerBlock;if(a.waterEnemy!=null&&(!a.waterEnemy.IsAvailable||!WaterAt(a.waterEnemy.HitBounds.center)))a.waterEnemy=null;
        // Guardians and drowned are always valid targets. Fish, squid and tadpoles are only valid
        // while huntPause is zero. Candidates must be in water, within 8 blocks and visible, and
        // the nearest one is chosen.
        if(a.waterEnemy==null&&a.age%10==0)a.waterEnemy=MinecraftNpcHealth.All.Where(n=>n!=null&&n!=a.health&&n.IsAvailable&&(IsGuardian(n.EntityId)||n.EntityId=="minecraft:drowned"||a.huntPause==0&&(IsFish(n.EntityId)||IsSquid(n.EntityId)||n.EntityId=="minecraft:tadpole"))&&WaterAt(n.HitBounds.center)&&(n.FeetPosition-a.health.FeetPosition).sqrMagnitude<64f*scale*scale&&Visible(a,n.HitBounds.center)).OrderBy(n=>(n.FeetPosition-a.health.FeetPosition).sqrMagnitude).FirstOrDefault();
        if(a.waterEnemy==null)return;destination=a.waterEnemy.FeetPosition;speed=.6f;a.Goal="axolotl_hunt";
        // Within 1.5 blocks, with the cooldown clear and a line of sight, the axolotl deals 2
        // damage and waits 20 ticks. A kill sets huntPause to 2400, which TickAmphibian counts
        // down, so prey hunting pauses for that long.
        if(a.attackCooldown==0&&(destination-a.health.FeetPosition).sqrMagnitude<2.25f*scale*scale&&Visible(a,a.waterEnemy.HitBounds.center)){a.attackCooldown=20;a.waterEnemy.DamageByType(2f,a.health.FeetPosition,"minecraft:mob_attack",false,a.health);Sound(a,"attack");if(a.waterEnemy.IsDead){a.huntPause=2400;a.waterEnemy=null;}}
    }
    void DolphinGoals(Actor a,bool wet,ref Vector3 destination,ref float speed)
    {
        // Retaliation against the player lasts only while huntPause is above zero, and it is
        // dropped in creative or spectator mode or when the player is dead.
        float scale=motor.unitsPerBlock;if(a.waterEnemy!=null&&!a.waterEnemy.IsAvailable)a.waterEnemy=null;if(a.huntPause==0||manager.isCreative||manager.isSpectator||stats.IsDead)a.waterEnemyPlayer=false;
        if(a.waterEnemyPlayer||a.waterEnemy!=null)
        {
            destination=a.waterEnemyPlayer?base.transform.position:a.waterEnemy.FeetPosition;speed=1.2f;a.Goal="dolphin_retaliate";
            // An attack needs a range under 2 blocks and a line of sight to a point just above the
            // target. It deals 3 damage, through the combat component for the player or as direct
            // damage for an entity.
            if(a.attackCooldown==0&&(destination-a.health.FeetPosition).sqrMagnitude<4f*scale*scale&&Visible(a,destination+Vector3.up*.3f*scale)){a.attackCooldown=20;if(a.waterEnemyPlayer)combat.ReceiveNpcAttack(a.health,3);else a.waterEnemy.DamageByType(3f,a.health.FeetPosition,"minecraft:mob_attack",false,a.health);Sound(a,"attack");}
            return;
        }
        if(!wet)return;
        // When air is under 140, the dolphin looks up to 8 cells above it in a 3x3 column for a
        // cell with no fluid. Because y is the outer loop, the lowest open cell wins.
        if(a.amphibianAir<140){
            a.Goal="breathe";Vector3Int raw=MinecraftBlockWorld.WorldCell(a.health.FeetPosition);MinecraftFluids fluids=GetComponent<MinecraftFluids>();
            for(int y=0;y<8;y++)for(int dx=-1;dx<=1;dx++)for(int dz=-1;dz<=1;dz++){Vector3Int cell=raw+new Vector3Int(dx,y,dz);if(fluids.At(cell).kind==null){destination=MinecraftBlockWorld.CellOrigin(cell)+new Vector3(.5f,0,.5f)*scale;return;}}
        }
        // The dolphin follows a swimming player within 10 blocks, refreshes the dolphins_grace
        // effect every 20 ticks, and holds position once within 2.5 blocks.
        if(!manager.isSpectator&&!stats.IsDead&&WaterAt(base.transform.position)&&(base.transform.position-a.health.FeetPosition).sqrMagnitude<100f*scale*scale){destination=base.transform.position;speed=4f;a.Goal="swim_with_player";if(a.age%20==0)GetComponent<MinecraftPlayerEffects>().Give("dolphins_grace",100);if((destination-a.health.FeetPosition).sqrMagnitude<6.25f*scale*scale)destination=a.health.FeetPosition;return;}
        Actor guardian=actors.FirstOrDefault(n=>IsGuardian(n.definition.id)&&n.health.IsAvailable&&(n.health.FeetPosition-a.health.FeetPosition).sqrMagnitude<64f*scale*scale);
        // Guardians within 8 blocks make the dolphin head 8 blocks directly away from them.
        if(guardian!=null){destination=a.health.FeetPosition+(a.health.FeetPosition-guardian.health.FeetPosition).normalized*8f*scale;a.Goal="avoid_guardian";return;}
        if(a.dolphinToy!=null&&!a.dolphinToy.IsEmpty)
        {
            // A held toy is kept until dolphinPlayTime runs out. It is then thrown forward with a
            // 40-tick pickup delay, and the dolphin rests for a random 0–99 ticks.
            if(--a.dolphinPlayTime<=0){MinecraftDroppedItem.SpawnAt(inventory,a.dolphinToy,a.health.HitBounds.center,40).SetVelocity(motor.ToBlocks(a.health.transform.forward*.3f*scale+Vector3.up*.1f*scale));a.dolphinToy=null;a.dolphinPlayTime=UnityEngine.Random.Range(0,100);}return;
        }
        if(a.dolphinPlayTime>0){a.dolphinPlayTime--;return;}
        // Only items already pickable, lying in water and within 8 blocks are considered, and the
        // nearest is chosen.
        MinecraftDroppedItem item=MinecraftDroppedItem.All.Where(d=>d!=null&&d.PickupDelayTicks<=0&&WaterAt(d.BodyBounds.center)&&(d.transform.position-a.health.FeetPosition).sqrMagnitude<64f*scale*scale).OrderBy(d=>(d.transform.position-a.health.FeetPosition).sqrMagnitude).FirstOrDefault();
        if(item!=null)
        {
            destination=item.transform.position;a.Goal="play_with_item";
            // Within one block, the dolphin takes the whole stack and plays with it for 60 ticks.
            if((destination-a.health.FeetPosition).sqrMagnitude<scale*scale){a.dolphinToy=item.Take(item.stack.count);a.dolphinPlayTime=60;}
        }
    }

    public static bool IsBreedingAnimal(string id)=>id=="minecraft:sniffer"||id=="minecraft:axolotl"||id=="minecraft:frog"||id=="minecraft:turtle"||id=="minecraft:nautilus"||IsFertileMount(id)||IsWildBreedingAnimal(id)||IsCompanion(id)||id=="minecraft:hoglin"||id=="minecraft:cow"||id=="minecraft:pig"||id=="minecraft:sheep"||id=="minecraft:chicken"||id=="minecraft:mooshroom"||id=="minecraft:goat"||id=="minecraft:llama"||id=="minecraft:trader_llama";
    static bool IsLlamaKind(string id)=>id=="minecraft:llama"||id=="minecraft:trader_llama";
    /// <summary>Canonical Java Animal.setInLove path.</summary>
    public void BeginAnimalLove(Actor a)
    {
        // Only live adults with growingAge exactly zero can enter love. Babies are negative and
        // parents on cooldown are positive.
        if(a==null||a.health==null||!a.health.IsAvailable||a.growingAge!=0||!IsBreedingAnimal(a.definition.id))return;
        // Love lasts 600 ticks and opens with seven hearts.
        a.animalLoveTicks=600;AnimalHearts(a,7);
    }
    void AnimalHearts(Actor a,int count)
    {
        float scale=motor.unitsPerBlock;
        // Hearts spread across the body width and from half a block up to half a block above the
        // height, in block units scaled to world units.
        for(int i=0;i<count;i++)MinecraftVisualEffects.SourceParticle("heart",a.health.FeetPosition+new Vector3((UnityEngine.Random.value-.5f)*a.definition.width,UnityEngine.Random.value*a.Height+.5f,(UnityEngine.Random.value-.5f)*a.definition.width)*scale,Vector3.zero);
    }
    /// <summary>Adds Java's whole-second feeding credit and particle window to baby animals.</summary>
    public void FeedBabyAge(Actor a,int seconds)
    {
        if(a==null||a.growingAge>=0||a.ageLocked)return;
        // growingAge is negative for babies. Each second adds 20 ticks, capped at zero, so with
        // -24000 and 120 seconds the new age is -21600.
        int previous=a.growingAge;SetAge(a,Math.Min(0,previous+Math.Max(0,seconds)*20));
        // Growth memory deliberately counts every tick that passes through zero into the next
        // period, so a large feed can start the following breeding cooldown immediately.
        a.animalForcedAge+=a.growingAge-previous;
        // Growth particles restart at 40 ticks only when none are running.
        if(a.animalGrowthParticles==0)a.animalGrowthParticles=40;
        // Reaching adulthood sets the age to the forced total carried through zero.
        if(a.growingAge==0)SetAge(a,a.animalForcedAge);
    }
    bool TryFeedAnimal(Actor a,int slot)
    {
        // Llamas and pets return false here, so other feeding paths can handle them.
        if(a==null||!IsBreedingAnimal(a.definition.id)||IsLlamaKind(a.definition.id)||IsPet(a.definition.id))return false;
        MinecraftItemStack stack=inventory.GetSlot(slot);
        // A carrot on a stick is rejected even where it would count as tempting food.
        if(stack.IsEmpty||stack.id=="minecraft:carrot_on_a_stick"||!IsTemptingFood(a.definition.id,stack.id))return false;
        bool fed=false;
        if(a.growingAge==0&&a.animalLoveTicks<=0){BeginAnimalLove(a);fed=true;}
        else if(a.growingAge<0){FeedBabyAge(a,(int)(-a.growingAge/20*.1f));fed=true;}
        if(fed)
        {
            if(a.definition.id=="minecraft:sniffer")MinecraftAudio.PlayAt("entity.sniffer.eat",a.health.FeetPosition,1,UnityEngine.Random.Range(.8f,1.2f));
            if(!manager.isCreative)inventory.Remove(slot,1);motor.TriggerSwing();
        }
        // Valid food returns true even when nothing was fed, for example during love or cooldown.
        // In that case no item is used and no swing is shown.
        return true;
    }
    void TickAnimalLove(Actor a)
    {
        if(!IsBreedingAnimal(a.definition.id))return;
        // Love is cancelled whenever the animal is not at age zero.
        if(a.growingAge!=0)a.animalLoveTicks=0;
        // The counter is decremented before the modulo check, so a heart appears every 10 ticks of
        // love.
        if(a.animalLoveTicks>0&&--a.animalLoveTicks%10==0)AnimalHearts(a,1);
        if(a.animalGrowthParticles>0)
        {
            // Over the 40-tick window a particle appears on every fourth tick, ten in all.
            if(a.animalGrowthParticles%4==0)MinecraftVisualEffects.SourceParticle("happy_villager",a.health.FeetPosition+Vector3.up*(a.Height+.5f)*motor.unitsPerBlock,Vector3.zero);
            a.animalGrowthParticles--;
        }
    }
    bool CanMate(Actor a, Actor other)
    {
        // Shared rules: the partner must be live, in love, adult and not panicking. Each kind then
        // adds its own rules below.
        if(other==null||other==a||other.health==null||!other.health.IsAvailable||other.animalLoveTicks<=0||other.growingAge!=0||other.panicking)return false;
        if(IsRideableAnimal(a.definition.id))return MountCanMate(a,other);
        // Llamas must both be tamed, unmounted, not the ridden llama and at full health.
        if(IsLlamaKind(a.definition.id))return IsLlamaKind(other.definition.id)&&a.llamaTamed&&other.llamaTamed&&!a.health.IsMounted&&!other.health.IsMounted&&riddenLlama!=a&&riddenLlama!=other&&a.health.Health>=a.health.MaxHealth&&other.health.Health>=other.health.MaxHealth;
        // Pets need the same kind and both tamed. For wolves only the partner's sitting state is
        // checked.
        if(IsPet(a.definition.id))return other.definition.id==a.definition.id&&a.petTamed&&other.petTamed&&(a.definition.id!="minecraft:wolf"||!other.petSitting);
        return other.definition.id==a.definition.id;
    }
    /// <summary>Canonical Animal.BreedGoal for ordinary animals and the rideable-mob adaptor.</summary>
    public bool AnimalBreedGoal(Actor a, out Vector3 desired)
    {
        desired=Vector3.zero; float scale=motor.unitsPerBlock;
        // Any loss of eligibility clears the partner and the breed timer.
        if(a.animalLoveTicks<=0||a.growingAge!=0||a.panicking){a.animalPartner=null;a.animalBreedTicks=0;return false;}
        if(!CanMate(a,a.animalPartner)){a.animalPartner=null;a.animalBreedTicks=0;}
        if(a.animalPartner==null)
        {
            float nearest=64f*scale*scale;
            // Picks the nearest valid mate strictly within 8 blocks.
            foreach(Actor other in actors)if(CanMate(a,other)&&(a.health.FeetPosition-other.health.FeetPosition).sqrMagnitude<nearest)
            {nearest=(a.health.FeetPosition-other.health.FeetPosition).sqrMagnitude;a.animalPartner=other;}
        }
        Actor partner=a.animalPartner;if(partner==null)return false;
        SetGoal(a,"breed");desired=Direction(a,partner.health.FeetPosition);
        // The animal approaches for 60 ticks before trying. Out of 3 blocks' reach, the timer
        // resets and it tries again 60 ticks later.
        if(++a.animalBreedTicks<60)return true;
        a.animalBreedTicks=0;if((a.health.FeetPosition-partner.health.FeetPosition).sqrMagnitude>=9f*scale*scale)return true;
        // Java stops the goal at its global cap and leaves both parents in love; the litter is retried later.
        if(actors.Count(n=>n.health!=null&&!n.health.IsDead)>=256)return true;
        // Amphibians and sniffers use their own breeding and skip the generic baby below.
        if(TryAmphibianBreeding(a,partner)||TrySnifferBreeding(a,partner))return true;
        // Two different equine kinds produce a mule, and anything else produces the first parent's
        // kind.
        string kind=IsEquine(a.definition.id)&&IsEquine(partner.definition.id)&&a.definition.id!=partner.definition.id?"minecraft:mule":a.definition.id;
        GameObject baby=Summon(kind,a.health.FeetPosition,false,a.chickenVariant);Actor child=FindActor(baby.GetComponent<MinecraftNpcHealth>());
        SetBaby(child,true);
        // A lamb's wool mixes both parents' dye colours.
        if(a.definition.id=="minecraft:sheep")child.SheepColor=MinecraftCompanionData.Dyes[MinecraftCompanionData.MixedCollar(MinecraftCompanionData.Dye(a.SheepColor),MinecraftCompanionData.Dye(partner.SheepColor))];
        // Every family hook runs for each child, and each one handles only its own kinds.
        OnPassiveOffspring(a,partner,child);OnCompanionOffspring(a,partner,child);OnMountOffspring(a,partner,child);OnWildPassiveOffspring(a,partner,child);OnAmphibianOffspring(a,partner,child);
        // Both parents get a 6000-tick cooldown and lose their love and partner, so neither pairs
        // again until age zero.
        SetAge(a,6000);SetAge(partner,6000);a.animalLoveTicks=partner.animalLoveTicks=0;a.animalPartner=partner.animalPartner=null;
        // The integer Range excludes 8, so 1–7 experience is spawned.
        AnimalHearts(a,7);if(MinecraftCommandRules.GetBool("mob_drops"))combat.SpawnExperience(a.health.FeetPosition,UnityEngine.Random.Range(1,8));
        return true;
    }

    public static bool IsFish(string id)=>id=="minecraft:cod"||id=="minecraft:salmon"||id=="minecraft:tropical_fish"||id=="minecraft:pufferfish";
    public static bool IsSquid(string id)=>id=="minecraft:squid"||id=="minecraft:glow_squid";
    public static bool IsGuardian(string id)=>id=="minecraft:guardian"||id=="minecraft:elder_guardian";
    public static bool IsAquatic(string id)=>IsFish(id)||IsSquid(id)||IsGuardian(id);
    /// <summary>
    /// With initialize false, random variants already set are kept, and only runtime values and the
    /// model are refreshed.
    /// </summary>
    void InitializeAquaticMob(Actor a,bool initialize)
    {
        if(!IsAquatic(a.definition.id))return;
        a.health.aquatic=true;
        if(initialize&&IsSquid(a.definition.id)&&UnityEngine.Random.value<.05f)SetBaby(a,true);
        // Random.value lies in [0,1], so the squid phase speed falls between 0.1 and 0.2.
        a.squidPhaseSpeed=.2f/(UnityEngine.Random.value+1);a.elderEffectOffset=UnityEngine.Random.Range(0,1200);
        if(a.definition.id=="minecraft:salmon"&&initialize)a.salmonType=UnityEngine.Random.Range(0,3);
        // 90% of tropical fish take a common preset. The rest pack random fields into bytes at
        // shifts 0, 8, 16 and 24, with ranges 0–1, 0–5, 0–15 and 0–15.
        if(a.definition.id=="minecraft:tropical_fish"&&initialize)a.fishVariant=UnityEngine.Random.value<.9f?commonFishVariants[UnityEngine.Random.Range(0,commonFishVariants.Length)]:UnityEngine.Random.Range(0,2)|UnityEngine.Random.Range(0,6)<<8|UnityEngine.Random.Range(0,16)<<16|UnityEngine.Random.Range(0,16)<<24;
        RefreshAquaticModel(a);
    }
    public void SetAquaticData(Actor a,int? variant=null,int? salmon=null,int? puff=null,bool? bucket=null)
    {
        if(a==null||!IsAquatic(a.definition.id)&&!IsBucketAnimal(a.definition.id))return;
        // Only the values passed in change. Salmon type and puff state are clamped to 0–2, and
        // bucket animals that are not aquatic skip the model refresh.
        if(variant!=null)a.fishVariant=variant.Value;if(salmon!=null)a.salmonType=Mathf.Clamp(salmon.Value,0,2);if(puff!=null)a.puffState=Mathf.Clamp(puff.Value,0,2);if(bucket!=null)a.fromBucket=bucket.Value;
        if(IsAquatic(a.definition.id))RefreshAquaticModel(a);
    }
}
