/*
 * Manages summoned mobs: it creates them, runs their per-tick update, moves them through block
 * physics, checks their line of sight, plays their sounds and drops their loot. Summon either
 * hands special ids to other services or builds an Actor and adds it to the shared actors list.
 * SimulateTick walks that list once per tick and calls Move, sound and loot helpers for each
 * actor. Remove undoes the links an actor holds and takes it out of the list. Move works on the
 * actor's block-space motionBox and velocity fields, then copies the result to the Unity
 * transform.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
public sealed partial class MinecraftEntityWorld:MonoBehaviour{
 /// <summary>
 /// Summons one entity at a position in world units. The position is divided by unitsPerBlock and
 /// then range-checked: x and z must lie in [-3e7, 3e7) blocks and y in [-2e7, 2e7). NaN and
 /// infinity are rejected. For example, with 2 units per block, feet.x = 10 is checked as 5 blocks.
 /// Paintings, TNT, projectiles, boats and minecarts return here, before the mob cap and the
 /// difficulty check.
 /// </summary>
 public GameObject Summon(string id,Vector3 feet,bool initialize=true,string chickenVariant="temperate"){Resolve();id=ResolveEntityId(id);if(!active||!manager.isMinecraftMode)throw new MinecraftCommandException("Entities can only be summoned in Minecraft mode",-1);if(!IsSupported(id))throw new MinecraftCommandException("Entity type '"+id+"' is not implemented in this school",-1);float units=motor.unitsPerBlock;Vector3 blocks=feet/units;    if(float.IsNaN(blocks.x)||float.IsNaN(blocks.y)||float.IsNaN(blocks.z)||float.IsInfinity(blocks.x)||float.IsInfinity(blocks.y)||float.IsInfinity(blocks.z)||blocks.x<-3e7f||blocks.x>=3e7f||blocks.z<-3e7f||blocks.z>=3e7f||blocks.y<-2e7f||blocks.y>=2e7f)throw new MinecraftCommandException(MinecraftCommandLanguage.Text("commands.summon.invalidPosition"),-1);if(id=="minecraft:painting")return GetComponent<MinecraftPaintings>().Summon(feet,"minecraft:kebab",0);if(id=="minecraft:tnt")return MinecraftExplosives.Prime(feet,80);if(id=="minecraft:fireball"){
 return SpawnFireball(feet,Vector3.zero,null,1).gameObject;}if(id=="minecraft:small_fireball"){
 return SpawnSmallFireball(feet,Vector3.zero,null).gameObject;}if(id=="minecraft:wither_skull"||id=="minecraft:dragon_fireball"){
 return SpawnBossProjectile(id,feet,Vector3.zero,null,false).gameObject;}if(id=="minecraft:egg"){
 EggProjectile m=SpawnEggProjectile(feet,new SchoolMinecraft.DVec(0,0,0),new MinecraftItemStack("minecraft:egg",1),false);return m.visual;}if(MinecraftBoats.IsBoat(id))return GetComponent<MinecraftBoats>().Spawn(id,feet).gameObject;if(id=="minecraft:minecart"){MinecraftRails rails=GetComponent<MinecraftRails>();if(rails==null)throw new MinecraftCommandException("The school's minecart service is unavailable",-1);return rails.SpawnCart(feet).gameObject;}
  // The cap counts only actors with a health component that are not dead, so dying actors do not
  // use up a slot.
  if(actors.Count(a=>a.health!=null&&!a.health.IsDead)>=256)throw new MinecraftCommandException("The school's limit of 256 active summoned mobs has been reached",-1);
  Definition d=GetDefinition(id);
  // Only mobs with a Definition are refused on Peaceful. Native clones skip this check.
  if(d!=null&&d.hostile&&stats.difficulty==MinecraftPlayerStats.Difficulty.Peaceful)throw new MinecraftCommandException(MinecraftCommandLanguage.Text("commands.summon.failed.peaceful"),-1);
  MinecraftNpcHealth nativeTemplate=null;if(d==null){
   // Without a Definition, the mob copies an existing scene actor of the same id that was not
   // spawned at runtime. Its body bounds are converted to blocks. Substring(7) drops the first
   // seven characters, which turns "school:baldi" into "baldi". The model stays null, so Sound and
   // DropLoot later do nothing for it.
   nativeTemplate=MinecraftNpcHealth.All.FirstOrDefault(n=>n!=null&&!n.IsRuntimeSpawned&&n.EntityId==id);
   if(nativeTemplate==null)throw new MinecraftCommandException("No original school actor is available for '"+id+"'",-1);
   Bounds b=nativeTemplate.BodyBounds;
   d=new Definition(id.Substring(7),nativeTemplate.DisplayName,b.size.x/units,b.size.y/units,nativeTemplate.MaxHealth,id=="school:baldi"?.28f:.22f,nativeTemplate.attackDamage,nativeTemplate.armor,nativeTemplate.experienceReward,nativeTemplate.naturallyHostile,nativeTemplate.undead){id=id,model=null};
   return SummonNative(nativeTemplate,d,feet);
  }
  // The root object sits at the feet. Its child trigger box is width × height × width blocks
  // scaled to units, and its center is raised by half the height so the box rests on the feet. For
  // example, 0.6 × 1.8 blocks at 1 unit per block gives a center 0.9 units up.
  GameObject o=new GameObject("Minecraft "+d.name);o.transform.SetParent(root.transform,false);o.transform.position=feet;
  Transform collision=new GameObject("Entity collision box").transform;collision.SetParent(o.transform,false);
  BoxCollider collider=collision.gameObject.AddComponent<BoxCollider>();collider.isTrigger=true;collider.size=new Vector3(d.width,d.height,d.width)*units;collider.center=Vector3.up*d.height*units/2;
  Transform visual=new GameObject("Interpolated entity appearance").transform;visual.SetParent(o.transform,false);
  // Only the "warm" and "cold" chicken variants change the model; any other value uses the base
  // model. The baby pose is built up front but kept hidden until SetBaby switches to it.
  MinecraftEntityPose pose=null,babyPose=null;string model=d.model;if(id=="minecraft:chicken"){if(chickenVariant=="warm"||chickenVariant=="cold")model+="_"+chickenVariant;
  }pose=MinecraftEntityModels.Create(visual,model,units);if(CanBeBaby(id)){babyPose=MinecraftEntityModels.Create(visual,model+"_baby",units);babyPose.gameObject.SetActive(false);}
  MinecraftNpcHealth health=o.AddComponent<MinecraftNpcHealth>();
  // An xp value of exactly 1 is replaced by a random 1–3, because the integer Random.Range
  // excludes its upper bound.
  health.ConfigureEntity(id,d.name,d.health,d.damage,d.armor,d.xp==1?UnityEngine.Random.Range(1,4):d.xp,d.undead,d.hostile);combat.RegisterSpawnedNpc(health);
  // eggTime starts at a random 6000–11999 and sensorTicks at a random 0–19.
  Actor a=new Actor{definition=d,health=health,pose=pose,adultPose=pose,babyPose=babyPose,body=collision,
   VisualRoot=visual,previousHealth=health.Health,wander=feet,waypoint=feet,eggTime=UnityEngine.Random.Range(6000,12000),chickenVariant=chickenVariant,sensorTicks=UnityEngine.Random.Range(0,20)};
  // The actor goes into the list before the initializers run. Some initializers take the
  // initialize flag, and the 5% baby roll for zombie-family mobs happens only when initialize is
  // true.
  actors.Add(a);InitializeGolem(a);InitializeWardenEnderman(a,false);InitializeHappyGhast(a);InitializeSimpleMob(a);InitializeBoss(a);InitializeElementalMob(a,initialize);InitializePassiveMob(a);InitializeCompanion(a);InitializeWildPassive(a);InitializeSchoolWildlife(a);InitializeRaidMob(a);InitializePhantom(a);InitializeDrowned(a);InitializePiglin(a,initialize);InitializeShulker(a);ResetInterpolation(a);if(initialize&&IsZombieFamily(id)&&UnityEngine.Random.value<.05f)SetBaby(a,true);InitializeAquaticMob(a,initialize);InitializeAmphibian(a,initialize);InitializeNautilus(a,initialize);InitializeHoglin(a,initialize);InitializeRideable(a,initialize);InitializeUtilityMob(a,initialize);
  MinecraftSculk.Emit(14,feet,false,false,null);
  return o;}
 /// <summary>
 /// Returns quietly when the health has no actor. Links to other actors (beam, shoulder pose,
 /// villager, copper target, riding, passengers) are cleared before the actor leaves the list. The
 /// object is deactivated first, so it is gone at once even though Destroy is deferred to the end
 /// of the frame.
 /// </summary>
 public void Remove(MinecraftNpcHealth health){Actor a=actors.FirstOrDefault(x=>x.health==health);if(a==null)return;a.crystalBeam?.Dispose();if(a.shoulderPose!=null)Destroy(a.shoulderPose.gameObject);RemoveVillager(a);CloseCopperTarget(a);if(a==riddenLlama)DismountLlama();RemoveAnimalPassengers(a);RemoveHappyGhastPassengers(a);combat.UnregisterSpawnedNpc(health);actors.Remove(a);if(health!=null){health.gameObject.SetActive(false);Destroy(health.gameObject);}}
 public void SimulateTick(){if(!active||manager==null||!manager.isMinecraftMode||manager.WorldPaused)return;villageTicks++;TickAnimalEggs();TickParrotShoulders();TickCreakingHearts();
  // Iterates backwards because Remove and RemoveAt shrink actors during the loop. Entries whose
  // health has been destroyed are dropped without cleanup.
  for(int i=actors.Count-1;i>=0;i--){Actor a=actors[i];if(a.health==null){actors.RemoveAt(i);continue;}
   // Death runs once per tick. Loot drops once, guarded by lootDropped, and not at all if the
   // actor exploded. The body tilts sqrt(clamp01((deathAge−1)/20·1.6))·90 degrees: deathAge 7
   // gives about 62°, and it reaches 90° from about age 14. The actor is removed once the
   // incremented age passes 20.
   if(a.health.IsDead){if(TickBossDeath(a))continue;if(!a.lootDropped){RemoveHappyGhastPassengers(a);a.lootDropped=true;if(!a.exploded)DropLoot(a);}if(a.pose!=null)a.pose.transform.localRotation=Quaternion.Euler(0,0,Mathf.Sqrt(Mathf.Clamp01((a.deathAge-1)/20f*1.6f))*90);if(++a.deathAge>20){SplitCubeOnRemoval(a);OnUtilityMobDeath(a);Remove(a.health);}continue;}
   // On Peaceful, hostile actors whose NativeClone is null are purged every tick.
   if(a.NativeClone==null&&a.definition.hostile&&stats.difficulty==MinecraftPlayerStats.Difficulty.Peaceful){Remove(a.health);continue;}
   BeginRenderTick(a);TickActor(a);ApplyBsodaPush(a);EndRenderTick(a);}
  // Shared systems such as arrows, eggs and fireballs tick after all actors have moved.
  TickSnifferEggs();TickAnimalPassengers();TickShulkerShots();TickEvokerFangs();TickHappyGhastPassengers();TickArrows();TickEggs();TickFireballs();TickBossProjectiles();TickSmallFireballs();TickSchoolNaturalSpawns();}
 /// <summary>
 /// Bounds.Expand grows the total size, so each horizontal side grows by sqrt(2.04) − 0.6 ≈ 0.83
 /// blocks. Height does not grow.
 /// </summary>
 bool WithinMeleeRange(Actor a){float units=motor.unitsPerBlock;Bounds bounds=a.health.BodyBounds;float vertical=(Mathf.Sqrt(2.04f)-.6f)*units;bounds.Expand(new Vector3(vertical*2,0,vertical*2));return bounds.Intersects(PlayerBounds());}
 /// <summary>
 /// The player box is 0.6 blocks wide. Its height comes from the simulation, or 1.8 blocks if there
 /// is none, and it is centered half that height above the transform.
 /// </summary>
 Bounds PlayerBounds(){float units=motor.unitsPerBlock;float eye=motor.Simulation!=null?(float)motor.Simulation.Height:1.8f;return new Bounds(transform.position+Vector3.up*eye*units/2,new Vector3(.6f,eye,.6f)*units);}
 /// <summary>
 /// Returns zero and does nothing while there is no world or while physics owns the body. Frost
 /// lowers speed in proportion to the mob's own speed: with a definition speed of 0.25 and a
 /// penalty of 0.05, speed is multiplied by 0.8. fluidNonLinearAir is captured before gravity
 /// changes vertical.
 /// </summary>
 Vector3 Move(Actor a,Vector3 direction,float speed,bool strafing=false){if(motor.World==null||a.health.PhysicsOwnsMotion)return Vector3.zero;TryLeashFollow(a,ref direction,ref speed);if(a.definition.speed>0)speed*=Mathf.Max(0,1-(a.health.FrostSpeedPenalty/a.definition.speed));float units=motor.unitsPerBlock;PrepareMotion(a);SchoolMinecraft.DBox rawBox=a.motionBox;Bounds motionVisualBox=new Bounds(motor.ToWorld((rawBox.min+rawBox.max)*.5),motor.ToWorld(rawBox.max-rawBox.min));MobFluid motionFluid=SampleMobFluid(motionVisualBox);BeginMobFluid(a,motionFluid);bool fluidNonLinearAir=a.vertical<=0;
  if(a.definition.id=="minecraft:chicken"&&!a.grounded&&a.vertical<0)a.vertical*=.6f;
  // Step height in blocks: creaking 1.0625; tall or heavy mobs, llamas and equines 1.0; camels
  // 1.5; everything else 0.6.
  double stepUp=a.definition.id=="minecraft:creaking"?1.0625:(a.definition.id=="minecraft:enderman"||a.definition.id=="minecraft:iron_golem"||a.definition.id=="minecraft:warden"||a.definition.id=="minecraft:ravager"||a.definition.id=="minecraft:copper_golem"||IsLlamaKind(a.definition.id)||IsEquine(a.definition.id))?1.0:IsCamel(a.definition.id)?1.5:.6;
  // Acceleration is speed on the ground and 0.02 in air or fluid. It is also scaled by min(1,
  // speed) unless the mob is strafing.
  bool groundFriction=a.grounded;float acceleration=(motionFluid.kind!=null?.02f:(groundFriction?speed:.02f))*(strafing?1:Mathf.Min(1,speed));a.vx+=direction.x*acceleration;a.vz+=direction.z*acceleration;BeforeSimpleMobMove(a);SchoolMinecraft.DVec movement=new SchoolMinecraft.DVec(a.vx,a.vertical,a.vz);PowderSnowMotion(a,ref movement);shapes.Clear();
  // The shape query box is widened by the movement and the step height so the step-up retry can
  // see obstacles. Step-up is tried only when a downward move was stopped and the horizontal move
  // was also clipped: up, then forward, then back down. It is kept only if it covers more
  // horizontal distance.
  motor.World.GetEntityShapes(rawBox.Expand(movement).Expand(new SchoolMinecraft.DVec(0,stepUp,0)),shapes,a.health,a.fallDistance);AddStriderLiquidShapes(a,rawBox,movement);SchoolMinecraft.DVec actual=SchoolMinecraft.MinecraftPhysics.Resolve(rawBox,movement,shapes);bool attemptedVertical=movement.y<0&&actual.y!=movement.y;if(attemptedVertical&&(Math.Abs(actual.x-movement.x)>.00001||Math.Abs(actual.z-movement.z)>.00001)){SchoolMinecraft.DVec up=SchoolMinecraft.MinecraftPhysics.Resolve(rawBox,new SchoolMinecraft.DVec(0,stepUp,0),shapes);SchoolMinecraft.DVec forward=SchoolMinecraft.MinecraftPhysics.Resolve(rawBox.Move(up),new SchoolMinecraft.DVec(movement.x,0,movement.z),shapes);SchoolMinecraft.DVec down=SchoolMinecraft.MinecraftPhysics.Resolve(rawBox.Move(up+forward),new SchoolMinecraft.DVec(0,-up.y,0),shapes);if(forward.x*forward.x+forward.z*forward.z>actual.x*actual.x+actual.z*actual.z)actual=up+forward+down;}
  // Velocity is zeroed on each axis the resolver shortened, so the mob does not keep pushing into
  // a wall or floor.
  if(actual.x!=movement.x)a.vx=0;if(actual.z!=movement.z)a.vz=0;if(actual.y!=movement.y)a.vertical=0;bool motionHorizontalBlocked=Math.Abs(actual.x-movement.x)>.00001||Math.Abs(actual.z-movement.z)>.00001;
  AfterSimpleMobMove(a,motionHorizontalBlocked);
  if(a.definition.id=="minecraft:rabbit")a.rabbitCollision=Math.Abs(actual.x-movement.x)>.00001||Math.Abs(actual.z-movement.z)>.00001;
  // A mob counts as grounded when its downward move was blocked. Fall damage is ceil((fall −
  // threshold − jump boost level) · factor). The threshold is 6 and the factor 0.5 for llamas,
  // equines and camels; otherwise they are 3 and 1. Goats subtract 10. For example, a horse
  // falling 10 with no jump boost takes ceil(4 · 0.5) = 2, and its rider takes ceil(10 − 3) = 7.
  if(CrossesPowderSnow(a,rawBox,actual))a.fallDistance=0;bool groundedAfterMotion=attemptedVertical;if(groundedAfterMotion){bool preservedFall=IsLlamaKind(a.definition.id)||IsEquine(a.definition.id)||IsCamel(a.definition.id);float fallDamage=Mathf.Ceil((a.fallDistance-(preservedFall?6:3)-Mathf.Max(0,a.health.Amplifier("jump_boost")+1))*(preservedFall?.5f:1))-(a.definition.id=="minecraft:goat"?10:0);if(preservedFall&&fallDamage>0&&a.fallDistance>=6f&&(riddenLlama==a||riddenAnimal==a))stats.Damage(Mathf.Max(0,Mathf.Ceil(a.fallDistance-3f-Mathf.Max(0,GetComponent<MinecraftPlayerEffects>().Amplifier("jump_boost")+1))),MinecraftPlayerStats.DamageKind.Fall);if(fallDamage>0&&!IsFallImmune(a.definition.id))a.health.DamageByType(fallDamage,null,"minecraft:fall");a.fallDistance=0;}else if(actual.y<0)a.fallDistance-=(float)actual.y;
  // While falling with slow_falling, fall distance is reset every tick, and gravity below uses
  // 0.01 instead of 0.08.
  bool jumpInefficientAir=a.vertical<=0&&a.health.Amplifier("slow_falling")>=0;if(jumpInefficientAir)a.fallDistance=0;
  a.grounded=groundedAfterMotion;
  // Fluids apply their own drag. Otherwise gravity is subtracted and vertical is multiplied by
  // 0.98, and horizontal speed is multiplied by 0.546 on the ground or 0.91 in air, so 0.2 on the
  // ground becomes about 0.109. Speeds below 0.003 snap to zero.
  if(motionFluid.kind!=null)FinishMobFluid(a,motionFluid,fluidNonLinearAir,jumpInefficientAir?.01f:.08f);else if(a.definition.id=="minecraft:goat"&&a.goatAirTicks>0){
   // Levitation moves vertical 20% of the way toward 0.05·(level+1) each tick.
   int levitation=a.health.Amplifier("levitation");if(levitation>=0)a.vertical+=(.05f*(levitation+1)-a.vertical)*.2f;else a.vertical-=jumpInefficientAir?.01f:.08f;}
  else{a.vertical=(a.vertical-(jumpInefficientAir?.01f:.08f))*.98f;a.vx*=groundFriction?.5460000038146973f:.91f;a.vz*=groundFriction?.5460000038146973f:.91f;}if(Mathf.Abs(a.vx)<.003f)a.vx=0;if(Mathf.Abs(a.vz)<.003f)a.vz=0;
  // Block-space position and box advance together. The transform is set from the accumulated block
  // position, not by adding the world-space delta that is returned.
  a.motionPosition+=actual;a.motionBox=a.motionBox.Move(actual);Vector3 result=motor.ToWorld(actual);a.health.transform.position=a.lastMotionPosition=motor.ToWorld(a.motionPosition);return result;}
 /// <summary>
 /// The ray starts at eye height above the feet: 0.13 blocks for endermites, otherwise the
 /// simple-mob eye height.
 /// </summary>
 bool Visible(Actor actor,Vector3 destination){float eyeHeight=actor.definition.id=="minecraft:endermite"?.13f:SimpleMobEyeHeight(actor);Vector3 origin=actor.health.FeetPosition+Vector3.up*eyeHeight*motor.unitsPerBlock;Vector3 delta=destination-origin;
  // A full buffer may have missed hits, so it is doubled and the cast is repeated.
  int hits;while((hits=Physics.RaycastNonAlloc(origin,delta.normalized,sightHits,delta.magnitude,-1,QueryTriggerInteraction.Ignore))==sightHits.Length)Array.Resize(ref sightHits,sightHits.Length*2);
  // Any non-trigger collider that belongs to neither the player nor an NPC blocks sight.
  for(int i=0;i<hits;i++)if(!motor.IsSelf(sightHits[i].collider)&&sightHits[i].collider.GetComponentInParent<MinecraftNpcHealth>()==null)return false;return true;}
 /// <summary>
 /// Ender dragon death reports success without playing anything, and school NPCs never use mob
 /// voices.
 /// </summary>
 void Sound(Actor a,string action){if(a.definition.model!=null)PlayVoice(a,action);}public bool PlayMobVoice(MinecraftNpcHealth health,string action){if(health!=null&&health.EntityId=="minecraft:ender_dragon"&&action=="death")return true;Actor actor=FindActor(health);return actor!=null&&!health.IsSchoolNpc&&PlayVoice(actor,action);}bool PlayVoice(Actor actor,string action){
   // The first specialized handler that returns true wins, and the generic voice below is skipped.
   if(PlayUtilityMobVoice(actor,action)||PlayWildVoice(actor,action)||PlayDrownedVoice(actor,action)||PlayRideableVoice(actor,action)||PlayNautilusVoice(actor,action)||PlaySchoolWildlifeVoice(actor,action)||PlayCompanionVoice(actor,action)||PlayElementalVoice(actor,action))return true;
   // The event is "entity.<voice>.<action>". Babies play at pitch 1.5, or 2 for zombie villagers.
   // Pitch varies by up to ±0.2, except happy ghasts, which stay fixed at 1.
   string voice=PassiveVoiceId(actor);if(voice=="cave_spider")voice="spider";if(voice=="pufferfish")voice="puffer_fish";if(actor.IsBaby){if(voice=="chicken"||voice=="pig")voice="baby_"+voice;else if(voice=="happy_ghast")voice="ghastling";}float pitch=actor.IsBaby?actor.definition.id=="minecraft:zombie_villager"?2f:1.5f:1;float volume=voice=="ghast"?5:voice=="warden"||voice=="happy_ghast"?4:1;float variance=actor.definition.id=="minecraft:happy_ghast"?1f:pitch+(UnityEngine.Random.value-UnityEngine.Random.value)*.2f;return MinecraftAudio.PlayAt("entity."+voice+"."+action,((MonoBehaviour)actor.health).transform.position,volume,variance);}
 /// <summary>
 /// Nothing drops when the mob_drops rule is off or the mob has no model. Babies drop only wild
 /// passive equipment, unless they are zombie family or zoglins. Any specialized loot handler that
 /// returns true ends the drop.
 /// </summary>
 void DropLoot(Actor a){if(!MinecraftCommandRules.GetBool("mob_drops")||a.definition.model==null)return;DropWildPassiveEquipment(a);if(a.IsBaby&&!IsZombieFamily(a.definition.id)&&a.definition.id!="minecraft:zoglin")return;DropAnimalEquipment(a);DropPassiveEquipment(a);if(DropUtilityMobLoot(a)||DropWildPassiveLoot(a)||DropAmphibianLoot(a)||DropRideableLoot(a)||DropBreezeLoot(a)||DropShulkerLoot(a)||DropPiglinLoot(a)||DropDrownedLoot(a)||DropPhantomLoot(a)||DropRaidMobLoot(a)||DropSchoolWildlifeLoot(a)||DropHoglinLoot(a)||DropAquaticLoot(a)||DropCompanionLoot(a)||DropElementalLoot(a)||DropSimpleMobLoot(a))return;
  DropWardenEndermanLoot(a);
  // The integer Random.Range excludes its upper bound: Range(0,3) yields 0–2, and iron ingots come
  // out as 3–5. Sheep drop wool in their colour only when unsheared.
  switch(a.definition.model){case "wither":Drop(a,"nether_star",1);break;case "iron_golem":Drop(a,"iron_ingot",UnityEngine.Random.Range(3,6));Drop(a,"poppy",UnityEngine.Random.Range(0,3));break;case "ghast":Drop(a,"gunpowder",UnityEngine.Random.Range(0,3));Drop(a,"ghast_tear",UnityEngine.Random.Range(0,2));break;case "zombie":Drop(a,"rotten_flesh",UnityEngine.Random.Range(0,3));break;case "skeleton":Drop(a,"bone",UnityEngine.Random.Range(0,3));Drop(a,"arrow",UnityEngine.Random.Range(0,3));break;case "creeper":Drop(a,"gunpowder",UnityEngine.Random.Range(0,3));break;case "cow":case "mooshroom":Drop(a,"leather",UnityEngine.Random.Range(0,3));Drop(a,"beef",UnityEngine.Random.Range(1,4));break;case "llama":case "trader_llama":Drop(a,"leather",UnityEngine.Random.Range(0,3));break;case "pig":Drop(a,"porkchop",UnityEngine.Random.Range(1,4));break;case "sheep":Drop(a,"mutton",UnityEngine.Random.Range(1,3));if(!a.sheared)Drop(a,a.SheepColor+"_wool",1);break;case "chicken":Drop(a,"chicken",1);Drop(a,"feather",UnityEngine.Random.Range(0,3));break;}}
 /// <summary>
 /// A count of zero drops nothing. Items appear half a block above the feet.
 /// </summary>
 void Drop(Actor a,string id,int count=1){if(count>0)MinecraftDroppedItem.SpawnAt(inventory,new MinecraftItemStack(id,count),a.health.FeetPosition+Vector3.up*motor.unitsPerBlock*.5f);}
}
