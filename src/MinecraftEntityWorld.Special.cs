/*
 * Holds special entity behaviour: building an iron golem from a head block and iron blocks,
 * snapping actor boxes onto support, placing spawn-egg and native-clone mobs, and warden and
 * enderman targeting, damage and anger. Golem building summons the golem first and then removes
 * the pattern blocks, undoing both if any removal fails. Methods that query collision share the
 * `shapes` list as scratch space and clear it before each GetShapes call. Damage runs through
 * FilterWardenEndermanDamage, which can cancel it, and then through OnWardenEndermanDamage. Warden
 * anger is kept per suspect, and TopWardenSuspect refreshes WardenAnger.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using SchoolMinecraft;
public sealed partial class MinecraftEntityWorld{ public void OnGolemHeadPlaced(MinecraftPlacedBlock head){ if(buildingGolem||!active||!head||(head.blockId!="minecraft:carved_pumpkin"&&head.blockId!="minecraft:jack_o_lantern")||actors.Count(a=>a.health&&!a.health.IsDead)>=256)return; var world=GetComponent<MinecraftBlockWorld>(); var c=head.cell; var dirs=new[]{Vector3Int.up,Vector3Int.down,Vector3Int.left,Vector3Int.right,Vector3Int.forward,Vector3Int.back}; foreach(var v in dirs)foreach(var h in dirs){if(v.x*h.x+v.y*h.y+v.z*h.z!=0)continue; var arm=new[]{c,c-v,c-v*2,c-v-h,c-v+h}; if(arm.Skip(1).Any(p=>world.BlockAt(p)?.blockId!="minecraft:iron_block"))continue; if(new[]{c-h,c+h,c-v*2-h,c-v*2+h}.Any(p=>!GolemPatternAir(p,world)))continue;
 // The pattern loop pairs each axis v with each axis h at right angles to it, so the T can face
 // any of six directions. With v=up and h=right, iron sits at c-1y, c-2y and c-1y±x, and the cells
 // beside the head and the base must be air. buildingGolem blocks re-entry while removals run, and
 // ids and states are copied first so a failed build can put the blocks back.
 buildingGolem=true; var old=arm.Select(p=>world.BlockAt(p)).ToArray(); var states=old.Select(b=>new System.Collections.Generic.Dictionary<string,string>(b.state)).ToArray(); var ids=old.Select(b=>b.blockId).ToArray(); var removed=new System.Collections.Generic.List<int>(); GameObject golem=null;
  // The golem appears at the base cell's centre, raised 0.05 block. A failed removal throws into
  // the catch, and `removed` records which indices to restore. Particles and break sounds play
  // only after every block is gone.
  try{golem=Summon("minecraft:iron_golem",MinecraftBlockWorld.CellOrigin(c-v*2)+new Vector3(.5f,.05f,.5f)*motor.unitsPerBlock,false,"temperate"); FindActor(golem.GetComponent<MinecraftNpcHealth>()).GolemPlayerCreated=true; for(int i=0;i<old.Length;i++){ if(!world.RemoveForPriming(old[i],false,true))throw new System.InvalidOperationException("The iron golem pattern changed during construction"); removed.Add(i);} foreach(var b in old){GetComponent<MinecraftTerrainParticles>()?.Emit(new MinecraftBlockWorld.Target{itemId=b.blockId,placed=b,bounds=new Bounds(MinecraftBlockWorld.CellOrigin(b.cell)+Vector3.one*motor.unitsPerBlock/2,Vector3.one*motor.unitsPerBlock)},true); MinecraftAudio.PlayBlock(b.blockId,"break",b.transform.position);}}
  catch(System.Exception e){ if(golem)Remove(golem.GetComponent<MinecraftNpcHealth>()); foreach(int i in removed)world.PlaceFromFalling(arm[i],ids[i],states[i]); Debug.LogError("Iron golem construction was restored: "+e); }
  finally{buildingGolem=false;} return;}}
 /// <summary>
 /// A cell counts as air only if no block is placed there and no collision shape meets a box inset
 /// 0.001 from each face, so shapes that only touch its faces are ignored.
 /// </summary>
 bool GolemPatternAir(Vector3Int cell,MinecraftBlockWorld world){if(world.BlockAt(cell))return false; var box=new DBox(new DVec(cell.x+.001,cell.y+.001,cell.z+.001),new DVec(cell.x+.999,cell.y+.999,cell.z+.999)); shapes.Clear(); motor.World.GetShapes(box,shapes); return !shapes.Any(s=>s.Intersects(box));}
 /// <summary>
 /// The work is skipped while the cached box is valid and the transform hasn't moved since the last
 /// sync. The box is sized from the clone's bounds or the definition width (baby size, aquatic
 /// scale, 0.7 for an airborne goat). Only surfaces whose tops lie 0 to 0.002 above the box bottom
 /// and overlap it horizontally count, so the box is only lifted. With the bottom at 64.999 and a
 /// block top at 65, it rises 0.001 and the transform is rewritten.
 /// </summary>
 void PrepareMotion(Actor a){ if(a.motionReady&&a.lastMotionPosition==(a.health as Component).transform.position)return; a.motionPosition=motor.ToBlocks((a.health as Component).transform.position); if(a.NativeClone!=null){var b=a.NativeClone.MovementBounds;a.motionBox=new DBox(motor.ToBlocks(b.min),motor.ToBlocks(b.max));}else{double width=a.IsBaby?BabyDimensions(a.definition.id).x:a.definition.width; width*=a.aquaticScale; if(a.definition.id=="minecraft:goat"&&a.goatAirTicks>0)width*=.7;a.motionBox=new DBox(a.motionPosition-new DVec(width*.5,0,width*.5),a.motionPosition+new DVec(width*.5,a.Height,width*.5));} shapes.Clear(); motor.World.GetShapes(a.motionBox.Expand(new DVec(0,-.002,0)),shapes); double support=a.motionBox.min.y; foreach(var s in shapes){var v=s; if(v.max.y>=support&&v.max.y-a.motionBox.min.y<=.002&&v.min.y<a.motionBox.min.y+.002&&a.motionBox.max.x>v.min.x+.0000001&&a.motionBox.min.x<v.max.x-.0000001&&a.motionBox.max.z>v.min.z+.0000001&&a.motionBox.min.z<v.max.z-.0000001)support=v.max.y;} var adjustment=new DVec(0,support-a.motionBox.min.y,0); a.motionPosition+=adjustment;a.motionBox=a.motionBox.Move(adjustment);(a.health as Component).transform.position=a.lastMotionPosition=motor.ToWorld(a.motionPosition);a.motionReady=true;}
 /// <summary>
 /// A hit block with no collision boxes spawns the mob inside that cell, and a solid block uses the
 /// adjacent placement cell. Feet start one block above the cell's bottom and sweep down by the
 /// amount Resolve allows, up to 2 blocks when clicking a solid top face and 1 otherwise.
 /// </summary>
 Vector3 SpawnEggFeet(Definition definition,RaycastHit hit,Ray ray){var normal=MinecraftBlockWorld.FacingNormal(hit.normal,ray);var placed=hit.collider.GetComponentInParent<MinecraftPlacedBlock>();Vector3Int cell;bool topSupport=normal.y>.5f;if(placed){bool empty=MinecraftBlockCatalog.GetCollisionBoxes(placed.blockId,placed.state).Count==0;cell=empty?placed.cell:MinecraftBlockWorld.PlacementCell(new MinecraftBlockWorld.Target{placed=placed,point=hit.point,normal=normal});topSupport=!empty&&normal.y>.5f;}else cell=MinecraftBlockWorld.WorldCell(hit.point+normal*.002f);var feet=new DVec(cell.x+.5,cell.y+1,cell.z+.5);double halfWidth=definition.width*.5;var box=new DBox(feet-new DVec(halfWidth,0,halfWidth),feet+new DVec(halfWidth,definition.height,halfWidth));var step=new DVec(0,topSupport?-2:-1,0);shapes.Clear();motor.World.GetShapes(box.Expand(step),shapes);return motor.ToWorld(feet+MinecraftPhysics.Resolve(box,step,shapes));}
 /// <summary>
 /// The definition's width and height are overwritten in blocks from the clone's body bounds, so
 /// later box maths uses the clone's real size. Wander and waypoint both start at the spawn feet.
 /// </summary>
 GameObject SummonNative(MinecraftNpcHealth template,Definition definition,Vector3 feet){var clone=MinecraftNativeNpcClone.Create(this,template,root.transform,feet);var actor=new Actor{definition=definition,health=clone.Health,NativeClone=clone,body=clone.transform,previousHealth=clone.Health.Health,wander=feet,waypoint=feet};actors.Add(actor);clone.BindActor(actor);combat.RegisterSpawnedNpc(actor.health);definition.width=actor.health.BodyBounds.size.x/motor.unitsPerBlock;definition.height=actor.health.BodyBounds.size.y/motor.unitsPerBlock;ResetInterpolation(actor);MinecraftSculk.Emit(14,feet,false,false);return clone.gameObject;}
 /// <summary>
 /// A zero move still applies support and gravity through Move, and navigation binding is retried
 /// on every call.
 /// </summary>
 internal void TickNativeGravity(Actor actor){Move(actor,Vector3.zero,0,false);actor.NativeClone.TryBindNavigation();}
 /// <summary>
 /// The box is returned only while the actor's cached motion state matches its current transform.
 /// Otherwise the result is false and callers need another source.
 /// </summary>
 internal bool TryGetMotionBox(MinecraftNpcHealth health,out DBox box){foreach(var actor in actors)if(actor.health==health&&actor.motionReady&&actor.lastMotionPosition==health.transform.position){box=actor.motionBox;return true;}box=default;return false;}
 static bool IsWarden(Actor a)=>a.definition.id=="minecraft:warden";
 static bool IsEnderman(Actor a)=>a.definition.id=="minecraft:enderman";
 /// <summary>
 /// Returns null for a missing entity and for actors that are neither wardens nor endermen.
 /// </summary>
 Actor SpecialActor(MinecraftNpcHealth entity){if(!entity)return null;foreach(var a in actors)if(a.health==entity&&(IsWarden(a)||IsEnderman(a)))return a;return null;}
 /// <summary>
 /// Runs once per actor. A warden gets full knockback resistance and a 1200-tick dig cooldown, and
 /// a triggered spawn also starts a 134-tick emerging pose with sounds.
 /// </summary>
 public void InitializeWardenEnderman(Actor a,bool triggered=false){if(a==null||a.specialInitialized||(!IsWarden(a)&&!IsEnderman(a)))return;a.specialInitialized=true;a.wander=a.health.FeetPosition;if(IsWarden(a)){a.health.knockbackResistance=1;a.wardenDigCooldown=1200;if(triggered){SetWardenPose(a,"emerging",134);WardenSound(a,"agitated",5);WardenSound(a,"emerge",5);}}}
 /// <summary>
 /// Emergence is applied here explicitly, so it happens even if Summon already initialized the
 /// actor.
 /// </summary>
 public MinecraftNpcHealth WardenShriekerSpawn(Vector3 feet){var health=Summon("minecraft:warden",feet,true,"temperate").GetComponent<MinecraftNpcHealth>();var a=SpecialActor(health);if(a!=null){InitializeWardenEnderman(a,false);SetWardenPose(a,"emerging",134);a.wardenDigCooldown=1200;WardenSound(a,"agitated",5);WardenSound(a,"emerge",5);}return health;}
 /// <summary>
 /// The previous head pitch is saved before the tick changes it. A false result means the caller's
 /// normal AI should handle the actor.
 /// </summary>
 bool TickWardenEnderman(Actor a){if(!IsWarden(a)&&!IsEnderman(a))return false;InitializeWardenEnderman(a);a.specialHeadPitchOld=a.specialHeadPitch;if(IsWarden(a))TickWarden(a);else TickEnderman(a);return true;}
 /// <summary>
 /// The player can be a target only while alive and in neither creative nor spectator mode.
 /// </summary>
 bool SpecialPlayerValid=>manager&&!manager.isCreative&&!manager.isSpectator&&stats&&!stats.IsDead;
 /// <summary>
 /// An entity target must be available and not the actor itself, and wardens never target other
 /// wardens.
 /// </summary>
 bool SpecialTargetValid(Actor a,bool player,MinecraftNpcHealth entity)=>player?SpecialPlayerValid:entity&&entity!=a.health&&entity.IsAvailable&&(!IsWarden(a)||entity.EntityId!="minecraft:warden");
 Vector3 SpecialTargetFeet(bool player,MinecraftNpcHealth entity)=>player?transform.position:entity.FeetPosition;
 /// <summary>
 /// For entities the eye is 0.7 of the half-height above the box centre, so a box 2 tall from the
 /// ground gives an eye at 1.7, 85% of its height.
 /// </summary>
 Vector3 SpecialTargetEye(bool player,MinecraftNpcHealth entity)=>player?transform.position+Vector3.up*motor.EyeHeight*motor.unitsPerBlock:entity.HitBounds.center+Vector3.up*entity.HitBounds.extents.y*.7f;
 bool HasSpecialTarget(Actor a)=>(a.specialPlayerTarget||a.specialTarget)&&SpecialTargetValid(a,a.specialPlayerTarget,a.specialTarget);
 /// <summary>
 /// Distances are in blocks and both limits are strict.
 /// </summary>
 bool WithinCylinder(Vector3 from,Vector3 to,float horizontal,float vertical){var d=(to-from)/motor.unitsPerBlock;return d.x*d.x+d.z*d.z<horizontal*horizontal&&Mathf.Abs(d.y)<vertical;}
 void ClearSpecialTarget(Actor a){a.specialTarget=null;a.specialPlayerTarget=a.HasPlayerTarget=false;a.mobTarget=null;a.pathAge=0;a.corners=null;a.unseenTicks=0;}
 /// <summary>
 /// mobTarget is resolved to the actor wrapping the entity, or stays null for the player. Path
 /// state is reset so a new route is planned.
 /// </summary>
 void SelectSpecialTarget(Actor a,bool player,MinecraftNpcHealth entity=null){a.specialPlayerTarget=player;a.specialTarget=entity;a.HasPlayerTarget=player;a.mobTarget=null;foreach(var other in actors)if(other.health==entity){a.mobTarget=other;break;}a.pathAge=0;a.corners=null;a.unseenTicks=0;}
 /// <summary>
 /// With no attacker given, it picks any available entity within 0.01 units of the source position.
 /// </summary>
 MinecraftNpcHealth SpecialDamageAttacker(Vector3? position,bool playerSource,MinecraftNpcHealth supplied){if(playerSource||supplied||!position.HasValue)return supplied;foreach(var entity in MinecraftNpcHealth.All)if(entity&&entity.IsAvailable&&(entity.transform.position-position.Value).sqrMagnitude<.0001f)return entity;return null;}
 /// <summary>
 /// A false result cancels the damage. Wardens ignore fire, and while digging or emerging they take
 /// only damage that bypasses invulnerability. An unmounted enderman hit by a projectile cancels it
 /// and tries up to 64 teleports, stopping at the first success.
 /// </summary>
 public bool FilterWardenEndermanDamage(MinecraftNpcHealth entity,string damageType,Vector3? sourcePosition,bool playerSource,MinecraftNpcHealth attacker=null){var a=SpecialActor(entity);if(a==null)return true;InitializeWardenEnderman(a);var definition=MinecraftDamageTypes.Get(damageType??"generic");if(IsWarden(a)){if(definition?.Has("is_fire")==true)return false;if(a.WardenPose=="digging"||a.WardenPose=="emerging")return definition?.Has("bypasses_invulnerability")==true;ReactToWardenDamage(a,damageType,sourcePosition,playerSource,attacker);return true;}if(definition?.Has("is_projectile")==true&&!entity.IsMounted){for(int i=0;i<64;i++)if(TeleportEnderman(a))break;return false;}return true;}
 /// <summary>
 /// Wardens react inside the filter, so nothing happens here. A valid source makes the enderman
 /// target it, with Random.Range(20,40)*20 giving 400 to 780 anger ticks. Otherwise there is a
 /// 9-in-10 chance of one teleport attempt.
 /// </summary>
 public void OnWardenEndermanDamage(MinecraftNpcHealth entity,string damageType,Vector3? sourcePosition,bool playerSource,MinecraftNpcHealth attacker=null){var a=SpecialActor(entity);if(a==null||entity.IsDead)return;attacker=SpecialDamageAttacker(sourcePosition,playerSource,attacker);bool source=playerSource?SpecialPlayerValid:SpecialTargetValid(a,false,attacker);if(IsWarden(a))return;if(source){SelectSpecialTarget(a,playerSource,attacker);a.endermanAngerTicks=Random.Range(20,40)*20;a.EndermanCreepy=true;a.endermanTargetChanged=a.age;a.endermanPendingStare=0;}else if(Random.Range(0,10)!=0)TeleportEnderman(a);}
 /// <summary>
 /// Adds 100 anger. Without a current target, it starts a fight unless the hit was a projectile
 /// from 5 blocks (25 squared) or farther.
 /// </summary>
 void ReactToWardenDamage(Actor a,string damageType,Vector3? sourcePosition,bool playerSource,MinecraftNpcHealth attacker){if(a.WardenPose=="digging"||a.WardenPose=="emerging")return;attacker=SpecialDamageAttacker(sourcePosition,playerSource,attacker);if(!SpecialTargetValid(a,playerSource,attacker))return;AddWardenAnger(a,playerSource,attacker,100,false);bool projectile=MinecraftDamageTypes.Get(damageType??"generic")?.Has("is_projectile")==true;if(HasSpecialTarget(a))return;if(!projectile||(SpecialTargetFeet(playerSource,attacker)-a.health.FeetPosition).sqrMagnitude<25f*motor.unitsPerBlock*motor.unitsPerBlock)StartWardenFight(a,playerSource,attacker);}
 /// <summary>
 /// Clean water deals indirect_magic damage, and then up to 64 teleport attempts follow. A true
 /// result means the hit was handled as an enderman hit.
 /// </summary>
 public bool HandleEndermanPotionHit(MinecraftNpcHealth entity,bool cleanWater,float waterDamage=1,Vector3? sourcePosition=null,bool playerSource=true){var a=SpecialActor(entity);if(a==null||!IsEnderman(a))return false;if(cleanWater)entity.DamageByType(waterDamage,sourcePosition,"indirect_magic",playerSource);for(int i=0;i<64;i++)if(TeleportEnderman(a))break;return true;}
 void WardenSound(Actor a,string action,float volume=4)=>MinecraftAudio.PlayAt("entity.warden."+action,a.health.FeetPosition,volume);
 /// <summary>
 /// The entity is compared only for non-player suspects, so there is at most one player entry.
 /// </summary>
 WardenSuspect WardenSuspectFor(Actor a,bool player,MinecraftNpcHealth entity){foreach(var s in a.wardenSuspects)if(s.player==player&&(player||s.entity==entity))return s;return null;}
 /// <summary>
 /// Suspects at 80 or more outrank those below, then the player outranks entities, then higher
 /// anger wins, and ties keep the earlier one. With player 60 and entity 90, the entity wins.
 /// WardenAnger becomes the current target's anger if one exists, else the highest valid anger.
 /// </summary>
 WardenSuspect TopWardenSuspect(Actor a){WardenSuspect top=null;int highest=0;foreach(var s in a.wardenSuspects){if(!SpecialTargetValid(a,s.player,s.entity))continue;highest=Mathf.Max(highest,s.anger);bool better=top==null;if(top!=null)better=s.anger>=80!=(top.anger>=80)?s.anger>=80:s.player!=top.player?s.player:s.anger>top.anger;if(better)top=s;}a.WardenAnger=HasSpecialTarget(a)?WardenSuspectFor(a,a.specialPlayerTarget,a.specialTarget)?.anger??0:highest;return top;}
 /// <summary>
 /// Anger is capped at 150 and any addition resets the dig cooldown. A player reaching 80 pulls the
 /// warden off a non-player target. The angry listening sound plays at 40 or more, and never during
 /// a roar.
 /// </summary>
 void AddWardenAnger(Actor a,bool player,MinecraftNpcHealth entity,int amount=35,bool sound=true){if(!SpecialTargetValid(a,player,entity))return;var suspect=WardenSuspectFor(a,player,entity);if(suspect==null){suspect=new WardenSuspect{player=player,entity=entity};a.wardenSuspects.Add(suspect);}suspect.anger=Mathf.Min(150,suspect.anger+amount);a.wardenDigCooldown=1200;if(player&&suspect.anger>=80&&HasSpecialTarget(a)&&!a.specialPlayerTarget)ClearSpecialTarget(a);TopWardenSuspect(a);if(sound&&a.WardenPose!="roaring")WardenSound(a,a.WardenAnger>=40?"listening_angry":"listening",10);}
 /// <summary>
 /// Ignored while the warden has a target or a suspect at 80 or more. It starts a 100-tick
 /// investigation of the position.
 /// </summary>
 void DisturbWarden(Actor a,Vector3 position){if(HasSpecialTarget(a)||TopWardenSuspect(a)?.anger>=80)return;a.wardenDigCooldown=1200;a.wardenSniffCooldown=100;a.wardenDisturbanceTicks=100;a.wardenDisturbance=position;a.pathAge=0;}
 /// <summary>
 /// The collider is 1 block tall while digging or emerging and full height otherwise. motionReady
 /// is cleared so PrepareMotion rebuilds the box.
 /// </summary>
 void SetWardenPose(Actor a,string pose,int duration=0){a.WardenPose=pose;a.WardenPoseTicks=0;a.wardenPoseDuration=duration;if(a.body){var box=a.body.GetComponent<BoxCollider>();if(box){float height=(pose=="digging"||pose=="emerging"?1:a.definition.height)*motor.unitsPerBlock;box.size=new Vector3(a.definition.width*motor.unitsPerBlock,height,a.definition.width*motor.unitsPerBlock);box.center=Vector3.up*height/2;a.health.RefreshBodyDimensions();a.motionReady=false;}}}
 /// <summary>
 /// Sets a 200-tick sonic cooldown and ends any disturbance investigation.
 /// </summary>
 void StartWardenFight(Actor a,bool player,MinecraftNpcHealth entity){SelectSpecialTarget(a,player,entity);SetWardenPose(a,"standing");a.wardenSonicCooldown=200;a.wardenDisturbanceTicks=0;}
 /// <summary>
 /// A valid player within a 24-block cube is always chosen first. Otherwise the nearest valid
 /// entity inside the cube wins, and the result is true only if one was found.
 /// </summary>
 bool NearestWardenTarget(Actor a,out bool player,out MinecraftNpcHealth entity){player=false;entity=null;var feet=a.health.FeetPosition;float unit=motor.unitsPerBlock;var delta=transform.position-feet;if(SpecialPlayerValid&&Mathf.Abs(delta.x)<=24*unit&&Mathf.Abs(delta.y)<=24*unit&&Mathf.Abs(delta.z)<=24*unit){player=true;return true;}float best=float.PositiveInfinity;foreach(var candidate in MinecraftNpcHealth.All)if(SpecialTargetValid(a,false,candidate)){delta=candidate.FeetPosition-feet;if(Mathf.Abs(delta.x)>24*unit||Mathf.Abs(delta.y)>24*unit||Mathf.Abs(delta.z)>24*unit||delta.sqrMagnitude>=best)continue;best=delta.sqrMagnitude;entity=candidate;}return entity;}
}
