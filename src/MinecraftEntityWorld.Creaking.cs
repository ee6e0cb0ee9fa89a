/*
 * Runs the creaking mob and its creaking heart block. It also holds the entity world's mode
 * switching, id lookup and teardown. TickCreaking drives one creaking actor: it claims or loses
 * its heart, plays out teardown, freezes under the player's gaze, and chases, attacks or wanders.
 * TickCreakingHearts walks every heart in creakingHearts: it updates redstone output and hurt
 * effects, moves the block between uprooted and dormant, and spawns or removes the protector. Both
 * paths end a protector through BeginCreakingTeardown and then FinishCreakingTeardown.
 * SpreadCreakingResin grows resin outward from pale oak logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed partial class MinecraftEntityWorld:MonoBehaviour
{
	/// <summary>
	/// Returns false only for non-creaking actors, so the caller can try other handlers; every
	/// creaking tick returns true. Steps run in order: home check, teardown, freeze decision, then
	/// movement.
	/// </summary>
	bool TickCreaking(MinecraftEntityWorld.Actor actor)
	{
		if(actor.definition.id!="minecraft:creaking")
			return false;
		float unit=motor.unitsPerBlock;
		Vector3 feet=actor.health.FeetPosition;
		if(actor.CreakingHome.HasValue&&!actor.CreakingTearingDown)
		{
			Vector3Int homeCell=actor.CreakingHome.Value;
			MinecraftPlacedBlock block=GetComponent<MinecraftBlockWorld>().BlockAt(homeCell);
			// A missing or replaced heart starts teardown, and the teardown branch below then runs
			// in this same tick.
			if(block==null||block.blockId!="minecraft:creaking_heart")
				BeginCreakingTeardown(actor);
			else
			{
				CreakingHeart heart;
				if(!creakingHearts.TryGetValue(homeCell,out heart))
					creakingHearts[homeCell]=heart=new CreakingHeart();
				// The first living actor to reach a heart becomes its protector. Any other
				// creaking homed on the same cell is killed, so the heart keeps one protector.
				if(heart.protector==null||heart.protector.health==null)
					heart.protector=actor;
				else if(heart.protector!=actor)
				{
					actor.health.Kill();
					return true;
				}
				actor.health.Extinguish();
			}
		}
		if(actor.CreakingTearingDown)
		{
			int age=actor.age-actor.CreakingDeathStart;
			if(age>actor.creakingFlicker)
			{
				// Random.Range's upper bound is exclusive, hence the +1. While the eyes are lit,
				// the next toggle comes 2–8 ticks later. While they are dark it comes after age/4
				// to age/2 ticks, so dark spells lengthen: at age 20 that is 5–10 ticks. After 45
				// ticks the actor is removed.
				actor.creakingFlicker=age+UnityEngine.Random.Range(actor.CreakingEyes?2:age/4,(actor.CreakingEyes?8:age/2)+1);
				actor.CreakingEyes=!actor.CreakingEyes;
			}
			if(age>45)
				FinishCreakingTeardown(actor);
			actor.Goal="creaking_tear_down";
			return true;
		}
		// 1024 is 32 squared, so the player counts as near within 32 blocks, but only outside
		// creative and spectator and while alive.
		bool playerNear=!manager.isCreative&&!manager.isSpectator&&!stats.IsDead&&(transform.position-feet).sqrMagnitude<1024*unit*unit;
		bool canMove=true;
		if(!playerNear)
			SetCreakingActive(actor,false);
		else
		{
			MinecraftItemStack helmet=inventory.GetSlot(39);
			bool wearsPumpkin=helmet!=null&&helmet.id=="minecraft:carved_pumpkin";
			// A pumpkin helmet (slot 39) lets an active creaking move while watched. An inactive
			// creaking still checks gaze, and being looked at within 12 blocks (144 = 12²) wakes
			// it and freezes it at once.
			if(!actor.CreakingActive||!wearsPumpkin)
				if(PlayerLooksAtCreaking(actor))
				{
					if(actor.CreakingActive)
						canMove=false;
					else if((transform.position-feet).sqrMagnitude<144*unit*unit)
					{
						SetCreakingActive(actor,true);
						canMove=false;
					}
				}
		}
		// The sound and the sculk emission fire only when the frozen state changes, not on every
		// frozen tick.
		if(canMove!=actor.CreakingCanMove)
		{
			actor.CreakingCanMove=canMove;
			MinecraftAudio.PlayAt(canMove?"entity.creaking.unfreeze":"entity.creaking.freeze",feet);
			MinecraftSculk.Emit(13,feet,false,false,actor.health);
			if(!canMove)
			{
				actor.vx=actor.vz=0;
				// Clearing velocity, teleporting to its current position and clearing motionReady
				// stop it where it stands on the tick it freezes.
				actor.health.Teleport(actor.health.transform.position);
				actor.motionReady=false;
			}
		}
		// A player target needs an active creaking, a near player and line of sight to the centre
		// of the player's bounds.
		actor.HasPlayerTarget=actor.CreakingActive&&playerNear&&Visible(actor,PlayerBounds().center);
		actor.mobTarget=null;
		if(actor.health.IsMounted)
		{
			actor.Goal="riding";
			return true;
		}
		Vector3 direction=Vector3.zero;
		float speed=0;
		if(canMove)
		{
			if(actor.HasPlayerTarget)
			{
				bool inReach=WithinMeleeRange(actor);
				if(!inReach)
				{direction=Direction(actor,transform.position);speed=.4f;}
				if(inReach&&actor.attackCooldown<=0)
				{
					// Attack cooldown is 40 ticks. Damage is max(0, 3 + 3·(strength+1) −
					// 4·(weakness+1)). With both amplifiers at −1 this is 3, and a strength
					// amplifier of 0 raises it to 6.
					actor.attackCooldown=40;
					actor.CreakingAttackStart=actor.age;
					MinecraftAudio.PlayAt("entity.creaking.attack",feet);
					combat.ReceiveNpcAttack(actor.health,Mathf.Max(0,3+3*(actor.health.Amplifier("strength")+1)-4*(actor.health.Amplifier("weakness")+1)));
				}
				FaceSimpleMob(actor,transform.position-feet);
			}
			else
			{
				// Every 30–60 ticks it picks a new wander goal, standing still for that spell one
				// time in five. It only walks while the goal is more than one block away.
				if(--actor.creakingIdle<=0)
				{
					actor.creakingIdle=UnityEngine.Random.Range(30,61);
					actor.wander=UnityEngine.Random.Range(0,5)==0?feet:RandomDestination(actor,10);
				}
				if((actor.wander-feet).sqrMagnitude>unit*unit)
				{direction=Direction(actor,actor.wander);speed=.12f;}
				FaceSimpleMob(actor,direction);
			}
			// This is a leash to the heart. A step is cancelled only if it ends beyond 32 blocks
			// from the heart's centre and also farther than the creaking is now, so a straying
			// creaking can still walk back.
			if(actor.CreakingHome.HasValue&&direction.sqrMagnitude>0)
			{
				Vector3 home=MinecraftBlockWorld.CellOrigin(actor.CreakingHome.Value)+new Vector3(.5f,0,.5f)*unit;
				Vector3 next=feet+direction.normalized*unit;
				if((next-home).sqrMagnitude>1024*unit*unit&&(next-home).sqrMagnitude>(feet-home).sqrMagnitude)
				{direction=Vector3.zero;speed=0;}
			}
		}
		Move(actor,direction,speed*EffectSpeed(actor));
		actor.body.rotation=Quaternion.identity;
		actor.Goal=!canMove?"creaking_frozen":actor.HasPlayerTarget?"creaking_attack":"creaking_idle";
		// Ambient sounds play only while the creaking is inactive.
		if(!actor.CreakingActive)
			WildlifeAmbient(actor);
		return true;
	}
	/// <summary>
	/// Samples three heights on the creaking (2.3, 0.5 and 1.15 blocks above its feet). It returns
	/// true if any of them lies within 60° of the view direction (dot &gt; 0.5) with a clear ray.
	/// Pitch comes from the camera and yaw from the player transform.
	/// </summary>
	bool PlayerLooksAtCreaking(MinecraftEntityWorld.Actor actor)
	{
		Vector3 eye=transform.position+Vector3.up*(motor.EyeHeight*motor.unitsPerBlock);
		Vector3 look=Quaternion.Euler(manager.minecraftCamera.GetComponent<MinecraftCamera>().xRotation,transform.eulerAngles.y,0)*Vector3.forward;
		foreach(float yy in new[]{2.3f,.5f,1.15f})
		{
			Vector3 delta=actor.health.FeetPosition+Vector3.up*yy*motor.unitsPerBlock-eye;
			if(Vector3.Dot(look,delta.normalized)>.5f&&CreakingVisualClear(eye,delta))
				return true;
		}
		return false;
	}
	/// <summary>
	/// Grows sightHits by doubling while a cast fills it, so no hit is dropped. It skips the
	/// player's own colliders, every NPC (including the creaking itself) and see-through blocks,
	/// and any other hit blocks sight. Back-face hits are forced on and restored in finally, even
	/// when the cast throws.
	/// </summary>
	bool CreakingVisualClear(Vector3 eye,Vector3 delta)
	{
		bool backfaces=Physics.queriesHitBackfaces;
		Physics.queriesHitBackfaces=true;
		try
		{
			int count;
			while((count=Physics.RaycastNonAlloc(eye,delta.normalized,sightHits,delta.magnitude,-1,QueryTriggerInteraction.Ignore))==sightHits.Length)
				Array.Resize(ref sightHits,sightHits.Length*2);
			for(int n=0;n<count;n++)
			{
				Collider collider=sightHits[n].collider;
				if(motor.IsSelf(collider)||collider.GetComponentInParent<MinecraftNpcHealth>())
					continue;
				MinecraftPlacedBlock block=collider.GetComponentInParent<MinecraftPlacedBlock>();
				if(block!=null)
				{
					string blockClass=MinecraftBlockCatalog.Get(block.blockId)?.blockClass;
					if(blockClass=="TransparentBlock"||blockClass=="StainedGlassBlock"||blockClass=="IceBlock"||blockClass=="FrostedIceBlock"||block.blockId=="minecraft:glass"||block.blockId.EndsWith("_stained_glass",StringComparison.Ordinal))
						continue;
				}
				return false;
			}
			return true;
		}
		finally
		{
			Physics.queriesHitBackfaces=backfaces;
		}
	}
	/// <summary>
	/// Calling this twice has no extra effect. It stops movement and targeting, marks experience as
	/// consumed and starts the 45-tick clock that TickCreaking reads from CreakingDeathStart.
	/// </summary>
	void BeginCreakingTeardown(MinecraftEntityWorld.Actor actor)
	{
		if(actor.CreakingTearingDown)
			return;
		actor.CreakingTearingDown=true;
		actor.CreakingCanMove=actor.HasPlayerTarget=false;
		actor.CreakingDeathStart=actor.age;
		actor.health.Teleport(actor.health.transform.position);
		actor.vx=actor.vz=actor.vertical=0;
		actor.health.ExperienceConsumed=true;
		MinecraftAudio.PlayAt("entity.creaking.twitch",actor.health.FeetPosition);
	}
	/// <summary>
	/// Spawns crumble particles from the body bounds, plays the death sound and removes the actor.
	/// It does not clear a heart's protector field; callers that need that do it themselves.
	/// </summary>
	void FinishCreakingTeardown(MinecraftEntityWorld.Actor actor)
	{
		MinecraftTerrainParticles particles=GetComponent<MinecraftTerrainParticles>();
		particles?.EmitCrumble("minecraft:pale_oak_wood",actor.health.BodyBounds,100);
		particles?.EmitCrumble("minecraft:creaking_heart",actor.health.BodyBounds,10);
		MinecraftAudio.PlayAt("entity.creaking.death",actor.health.FeetPosition);
		Remove(actor.health);
	}
	static string CreakingState(MinecraftPlacedBlock block,string key,string fallback)
	{string value;return block.state.TryGetValue(key,out value)?value:fallback;}
	/// <summary>
	/// Edits a copy of the state, so block.state is left unchanged until UpdatePlacedState receives
	/// the new dictionary.
	/// </summary>
	static void SetCreakingState(MinecraftBlockWorld world,MinecraftPlacedBlock block,string key,string value)
	{
		Dictionary<string,string>state=new Dictionary<string,string>(block.state);
		state[key]=value;
		world.UpdatePlacedState(block,state,true);
	}
	/// <summary>
	/// Cells without a tracked heart output 0.
	/// </summary>
	public int CreakingHeartOutput(MinecraftPlacedBlock block)
	{CreakingHeart heart;return creakingHearts.TryGetValue(block.cell,out heart)?heart.analog:0;}
	void TickCreakingHearts()
	{
		if(creakingHearts.Count==0)
			return;
		MinecraftBlockWorld world=GetComponent<MinecraftBlockWorld>();
		if(world==null)
			return;
		// The keys are copied into a reused list because the loop removes entries from
		// creakingHearts.
		creakingHeartCells.Clear();
		creakingHeartCells.AddRange(creakingHearts.Keys);
		foreach(Vector3Int cell in creakingHeartCells)
		{
			CreakingHeart heart=creakingHearts[cell];
			MinecraftPlacedBlock block=world.BlockAt(cell);
			MinecraftEntityWorld.Actor protector=heart.protector;
			if(block==null||block.blockId!="minecraft:creaking_heart")
			{
				if(protector!=null&&protector.health!=null&&!protector.health.IsDead)
					BeginCreakingTeardown(protector);
				creakingHearts.Remove(cell);
				continue;
			}
			// A dead or removed protector is forgotten, so the output falls to 0 and a new
			// protector may be spawned.
			if(protector!=null&&(protector.health==null||protector.health.IsDead))
				protector=heart.protector=null;
			Vector3 origin=MinecraftBlockWorld.CellOrigin(cell)+new Vector3(.5f,0,.5f)*motor.unitsPerBlock;
			// Output is 15 − floor(min(distance, 32)/32·15). At 0 blocks it is 15, at 16 blocks 15
			// − floor(7.5) = 8, and at 32 blocks or more it is 0. Redstone is notified only when
			// the value changes.
			int analog=protector==null?0:15-Mathf.FloorToInt(Mathf.Clamp(Vector3.Distance(origin,protector.health.FeetPosition)/motor.unitsPerBlock,0,32)/32*15);
			if(analog!=heart.analog)
			{heart.analog=analog;GetComponent<MinecraftRedstoneWorld>()?.NotifyAnalogChanged();}
			// While the emitter count runs down, the target follows the protector. Above 50 it
			// draws a trail each way every tick. Every 10th count it plays a hurt sound at a lerp
			// factor of 0.2 + 0.8·(100 − emitter)/100, so at 100 the sound sits near the target
			// and at 0 it reaches the heart's centre.
			if(heart.emitter>0)
			{
				if(protector!=null)
					heart.emitterTarget=protector.health.BodyBounds.center;
				if(heart.emitter>50)
				{CreakingTrails(cell,heart,1);CreakingTrails(cell,heart,1,true);}
				if(heart.emitter%10==0)
					MinecraftAudio.PlayAt("block.creaking_heart.hurt",Vector3.Lerp(heart.emitterTarget,origin+Vector3.up*.5f*motor.unitsPerBlock,.2f+.8f*(100-heart.emitter)/100),heart.emitter/200f+.5f);
				heart.emitter--;
			}
			// The state logic below runs once every 20–24 ticks.
			if(heart.ticker-->0)
				continue;
			heart.ticker=UnityEngine.Random.Range(20,25);
			string state=CreakingState(block,"creaking_heart_state","uprooted");
			// With no protector and no matching logs the heart becomes uprooted. Otherwise an
			// uprooted heart is moved up to dormant.
			if(protector==null&&!CreakingHeartLogs(world,block))
			{if(state!="uprooted")SetCreakingState(world,block,"creaking_heart_state","uprooted");continue;}
			if(state=="uprooted")
			{SetCreakingState(world,block,"creaking_heart_state","dormant");state="dormant";}
			if(protector!=null)
			{
				Vector3 eye=transform.position+Vector3.up*(motor.EyeHeight*motor.unitsPerBlock);
				// Counts consecutive checks in which the player's eye lies inside the protector's
				// body.
				protector.creakingStuck=protector.health.BodyBounds.Contains(eye)?protector.creakingStuck+1:0;
				// && binds tighter than ||. The protector is removed if it is not awake and not
				// persistent, if it is more than 34 blocks away, or if it has been stuck for more
				// than 4 checks.
				if(state!="awake"&&!protector.health.PersistenceRequired||Vector3.Distance(origin,protector.health.FeetPosition)>34*motor.unitsPerBlock||protector.creakingStuck>4)
				{FinishCreakingTeardown(protector);heart.protector=null;}
			}
			else if(state=="awake"&&stats.difficulty!=MinecraftPlayerStats.Difficulty.Peaceful&&MinecraftCommandRules.GetBool("spawn_mobs")&&!manager.isSpectator&&(transform.position-origin).sqrMagnitude<1024*motor.unitsPerBlock*motor.unitsPerBlock)
				SpawnCreakingProtector(cell,heart);
		}
	}
	/// <summary>
	/// Both neighbours along the heart's axis (default "y") must be pale oak logs with that same
	/// axis.
	/// </summary>
	bool CreakingHeartLogs(MinecraftBlockWorld world,MinecraftPlacedBlock heart)
	{
		string axis=CreakingState(heart,"axis","y");
		Vector3Int step=axis=="x"?Vector3Int.right:axis=="z"?new Vector3Int(0,0,1):Vector3Int.up;
		foreach(int side in new[]{-1,1})
		{
			MinecraftPlacedBlock log=world.BlockAt(heart.cell+step*side);
			if(log==null||!MinecraftBlockCatalog.HasTag(log.blockId,"minecraft:pale_oak_logs")||CreakingState(log,"axis","y")!=axis)
				return false;
		}
		return true;
	}
	/// <summary>
	/// Makes up to five tries. Each picks a column within ±16 blocks, starts 8 blocks above the
	/// heart and casts 16 blocks down. The hit must be solid, not leaves, and face mostly up
	/// (normal.y ≥ 0.5).
	/// </summary>
	void SpawnCreakingProtector(Vector3Int cell,CreakingHeart heart)
	{
		float size=motor.unitsPerBlock;
		for(int i=0;i<5;i++)
		{
			Vector3 start=new Vector3(cell.x+UnityEngine.Random.Range(-16,17)+.5f,cell.y+8,cell.z+UnityEngine.Random.Range(-16,17)+.5f)*size;
			RaycastHit hit;
			if(!MinecraftLargeFireball.RaycastSolid(motor,new Ray(start,Vector3.down),16*size,out hit))
				continue;
			MinecraftPlacedBlock below=hit.collider.GetComponentInParent<MinecraftPlacedBlock>();
			if((below!=null&&MinecraftBlockCatalog.HasTag(below.blockId,"minecraft:leaves"))||hit.normal.y<.5f)
				continue;
			Vector3 point=hit.point;
			// Checks for a clear 0.9 × 2.7 block box centred on the hit, raised 0.001 so it starts
			// just above the hit surface.
			SchoolMinecraft.DVec low=motor.ToBlocks(point)+new SchoolMinecraft.DVec(-.45,.001,-.45),high=low+new SchoolMinecraft.DVec(.9,2.699,.9);
			shapes.Clear();
			motor.World.GetShapes(new SchoolMinecraft.DBox(low,high),shapes);
			bool blocked=false;
			foreach(SchoolMinecraft.DBox shape in shapes)
			if(shape.Intersects(new SchoolMinecraft.DBox(low,high)))
			{blocked=true;break;}
			if(blocked)
				continue;
			try
			{
				GameObject go=Summon("minecraft:creaking",point,true,"temperate");
				Actor actor=FindActor(go.GetComponent<MinecraftNpcHealth>());
				actor.CreakingHome=cell;
				heart.protector=actor;
				MinecraftAudio.PlayAt("entity.creaking.spawn",point);
				MinecraftAudio.PlayAt("block.creaking_heart.spawn",MinecraftBlockWorld.CellOrigin(cell));
			}
			catch(MinecraftCommandException)
			{}
			// The first spawn point that passes the checks ends the tries, even when the summon
			// throws and no protector is set.
			break;
		}
	}
	void CreakingTrails(Vector3Int cell,CreakingHeart heart,int count,bool towardCreaking=false)
	{
		// Without a live protector, the box shrinks to the last emitterTarget point.
		Bounds box=heart.protector!=null&&heart.protector.health!=null?heart.protector.health.BodyBounds:new Bounds(heart.emitterTarget,Vector3.zero);
		for(int i=0;i<count;i++)
		{
			Vector3 creaking=box.min+Vector3.Scale(box.size,new Vector3(UnityEngine.Random.value,UnityEngine.Random.value,UnityEngine.Random.value));
			Vector3 heartPoint=MinecraftBlockWorld.CellOrigin(cell)+new Vector3(UnityEngine.Random.value,UnityEngine.Random.value,UnityEngine.Random.value)*motor.unitsPerBlock;
			MinecraftVisualEffects.Trail(towardCreaking?heartPoint:creaking,towardCreaking?creaking:heartPoint,towardCreaking?0xfc7812:0x5f5f5f,UnityEngine.Random.Range(10,50));
		}
	}
	/// <summary>
	/// Runs a breadth-first walk from cell through pale oak logs to a depth of 2, visiting at most
	/// 64 cells. From each log it tries the six faces starting at a random one. The first empty
	/// neighbour gets a resin clump, or an existing clump gains the facing flag. It returns true
	/// after one placement.
	/// </summary>
	bool SpreadCreakingResin(Vector3Int cell)
	{
		MinecraftBlockWorld world=GetComponent<MinecraftBlockWorld>();
		Queue<KeyValuePair<Vector3Int,int>>queue=new Queue<KeyValuePair<Vector3Int,int>>();
		HashSet<Vector3Int>seen=new HashSet<Vector3Int>();
		queue.Enqueue(new KeyValuePair<Vector3Int,int>(cell,0));
		Vector3Int[]dirs={Vector3Int.down,Vector3Int.up,new Vector3Int(0,0,-1),new Vector3Int(0,0,1),Vector3Int.left,Vector3Int.right};
		// keys[i] names the face of the neighbouring clump that touches the source cell. A clump
		// below the source sets "up", and one at −x sets "east".
		string[]keys={"up","down","south","north","east","west"};
		while(queue.Count>0&&seen.Count<64)
		{
			KeyValuePair<Vector3Int,int>item=queue.Dequeue();
			if(!seen.Add(item.Key))
				continue;
			MinecraftPlacedBlock source=world.BlockAt(item.Key);
			bool grower=source!=null&&MinecraftBlockCatalog.HasTag(source.blockId,"minecraft:pale_oak_logs");
			int start=UnityEngine.Random.Range(0,6);
			for(int n=0;n<6;n++)
			{
				int i=(start+n)%6;
				Vector3Int next=item.Key+dirs[i];
				MinecraftPlacedBlock neighbor=world.BlockAt(next);
				if(item.Value<2&&neighbor!=null&&MinecraftBlockCatalog.HasTag(neighbor.blockId,"minecraft:pale_oak_logs"))
					queue.Enqueue(new KeyValuePair<Vector3Int,int>(next,item.Value+1));
				if(!grower)
					continue;
				if(neighbor==null)
				{
					var state=new Dictionary<string,string>{{keys[i],"true"}};
					if(world.PlaceFromFalling(next,"minecraft:resin_clump",state))
					{MinecraftAudio.PlayAt("block.resin.place",MinecraftBlockWorld.CellOrigin(next));return true;}
				}
				else if(neighbor.blockId=="minecraft:resin_clump"&&CreakingState(neighbor,keys[i],"false")!="true")
				{SetCreakingState(world,neighbor,keys[i],"true");MinecraftAudio.PlayAt("block.resin.place",MinecraftBlockWorld.CellOrigin(next));return true;}
			}
		}
		return false;
	}
	/// <summary>
	/// Lists every id that can be summoned: defined entities, school ids, a fixed set of extra
	/// entities, and boats.
	/// </summary>
	public static IEnumerable<string>SummonableIds=>Definitions.Select(d=>d.id).Concat(SchoolIds).Concat(new[]{"minecraft:painting","minecraft:item_frame","minecraft:glow_item_frame","minecraft:end_crystal","minecraft:cushion","minecraft:tnt","minecraft:minecart","minecraft:egg","minecraft:fireball","minecraft:small_fireball","minecraft:wither_skull","minecraft:dragon_fireball"}).Concat(MinecraftBoats.SupportedIds);
	public static string ResolveEntityId(string id)
	{
		string normalized=MinecraftItemRegistry.NormalizeId(id);
		// A bare id with no namespace that is not a known entity type, but is a school id,
		// resolves to "school:" plus the id. Everything else resolves to the normalized id.
		return id!=null&&!id.Contains(":")&&!MinecraftCommandRegistry.EntityTypes.Contains(normalized)&&SchoolIds.Contains("school:"+id)
			?"school:"+id
			:normalized;
	}
	public static bool IsSupported(string id)=>SummonableIds.Contains(ResolveEntityId(id));
	public static Definition GetDefinition(string id)=>Definitions.FirstOrDefault(d=>d.id==MinecraftItemRegistry.NormalizeId(id));
	public IReadOnlyList<MinecraftEntityWorld.Actor>Actors=>actors;
	public int ArrowCount=>arrows.Count;
	/// <summary>
	/// Caches sibling components, resumes egg and heart tracking, creates the root object on first
	/// entry, and re-registers each live actor with combat with fresh interpolation.
	/// </summary>
	public void EnterMode()
	{
		Resolve();
		TrackAnimalEggs();
		TrackSnifferEggs();
		TrackCreakingHearts();
		active=true;
		if(root==null)
			root=new GameObject("Minecraft summoned entities");
		root.SetActive(true);
		foreach(MinecraftEntityWorld.Actor actor in actors)
			if(actor.health!=null)
			{combat.RegisterSpawnedNpc(actor.health);ResetInterpolation(actor);}
	}
	public void ExitMode(){active=false;if(root!=null)root.SetActive(false);}
	public void ClearProjectiles()
	{
		ClearShulkerShots();
		ClearEvokerFangs();
		foreach(MinecraftEntityWorld.Arrow arrow in arrows)
			if(arrow.visual!=null)
			{Destroy(arrow.visual.GetComponent<MeshFilter>().sharedMesh);Destroy(arrow.visual);}
		arrows.Clear();ClearEggs();ClearFireballs();ClearBossProjectiles();ClearSmallFireballs();
	}
	void Resolve()
	{
		manager=GetComponent<MinecraftIntegrationManager>();
		motor=GetComponent<MinecraftPlayerController>();
		stats=GetComponent<MinecraftPlayerStats>();
		combat=GetComponent<MinecraftCombat>();
		inventory=GetComponent<MinecraftInventory>();
	}
	void OnDestroy()
	{
		// Iterates over a copy, so changes to actors during cleanup do not disturb the loop.
		foreach(Actor actor in actors.ToArray())
		{actor.crystalBeam?.Dispose();RemoveAnimalPassengers(actor);}
		ClearHappyGhastPassengers();
		ClearProjectiles();
		foreach(Mesh m in eggMeshes.Values)
			if(m!=null)Destroy(m);
		foreach(Material m in eggMaterials.Values)
			if(m!=null)Destroy(m);
		if(root!=null)Destroy(root);
	}
}
