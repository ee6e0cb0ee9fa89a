/*
 * Handles bees restored into a placed hive, plus the wither and ender dragon boss logic: setup,
 * damage filtering, per-tick wither AI, targeting and colliding movement. It also runs the boss
 * projectile list, builds a wither from a placed skull pattern, and lets bosses break blocks.
 * Bosses are Actor entries in the shared actors list and are driven by InitializeBoss once, then
 * TickBoss each tick and RenderBoss each frame. Projectiles live in bossProjectiles and are
 * advanced by TickBossProjectiles and drawn by RenderBossProjectiles. Distances are in blocks and
 * are scaled by motor.unitsPerBlock before being compared with world positions.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text.RegularExpressions; using UnityEngine; using Object=UnityEngine.Object; using SchoolMinecraft; using DBox=SchoolMinecraft.DBox;
using SchoolMinecraft;

public sealed partial class MinecraftEntityWorld : MonoBehaviour {
	/// <summary>
	/// The bees component is wrapped as {"occupants":...} because JsonUtility cannot parse a
	/// top-level array. Malformed JSON or a missing occupants list returns without spawning
	/// anything, but any honey level found first has already been applied.
	/// </summary>
	public void OnBeeHivePlaced(MinecraftPlacedBlock hive, MinecraftItemStack item){
		if(!IsBeeHive(hive)||item==null)return;
		// The pattern allows optional quotes around the key and the value and captures one digit
		// from 0 to 5, so honey_level:"3" yields "3". The hive's state is copied before the edit
		// and passed to UpdatePlacedState.
		string states; if(item.components.TryGetValue("minecraft:block_state", out states)){ Match m=Regex.Match(states,"honey_level[\\\"']?\\s*:\\s*[\\\"']?([0-5])"); if(m.Success){ var s=new Dictionary<string,string>(hive.state); s["honey_level"]=m.Groups[1].Value; GetComponent<MinecraftBlockWorld>().UpdatePlacedState(hive,s,true); } }
		string bees; if(!item.components.TryGetValue("minecraft:bees", out bees))return; HiveData hive_data; try{hive_data=JsonUtility.FromJson<HiveData>("{\"occupants\":"+bees+"}");}catch(System.ArgumentException){return;} if(hive_data?.occupants==null)return;
		// At most three occupants are restored, and spawning stops once actors holds 256 entries.
		// Null occupants and occupants without entity_data are skipped.
		foreach(var occ in hive_data.occupants.Take(3)) if(occ?.entity_data!=null && actors.Count<256){
			var saved=occ.entity_data;
			// A failed summon skips only this occupant.
			Actor a; try{a=FindActor(Summon("bee",hive.transform.position,false,"temperate").GetComponent<MinecraftNpcHealth>());}catch(MinecraftCommandException){continue;}
			a.growingAge=saved.Age; RefreshAge(a); a.health.SetConvertedHealth(saved.Health);
			a.health.SetCustomName(saved.CustomName,saved.CustomNameVisible); a.health.PersistenceRequired=saved.PersistenceRequired;
			// The saved hive counters are written after EnterBeeHive, so they are the values left
			// on the actor. A stored minimum of 0 or less falls back to 2400 ticks with nectar or
			// 600 without.
			a.beeNectar=saved.HasNectar; a.beeStung=saved.HasStung; EnterBeeHive(a,hive); a.beeHiveTicks=occ.ticks_in_hive; a.beeHiveMinimum=occ.min_ticks_in_hive>0?occ.min_ticks_in_hive:a.beeNectar?2400:600;
		}
	}
	public static bool IsBoss(string id) => id=="minecraft:wither" || id=="minecraft:ender_dragon";
	/// <summary>
	/// Sets full knockback resistance and adds the MinecraftBossBars component only if this object
	/// has none.
	/// </summary>
	public void InitializeBoss(Actor a) {
		if(!IsBoss(a.definition.id))return;
		a.health.knockbackResistance=1;
		if(a.definition.id=="minecraft:ender_dragon") InitializeDragon(a);
		if(GetComponent<MinecraftBossBars>()==null)gameObject.AddComponent<MinecraftBossBars>();
	}
	/// <summary>
	/// Returns false for any actor that is neither boss, leaving it unhandled here.
	/// </summary>
	public bool TickBoss(Actor a) { if(a.definition.id=="minecraft:wither"){TickWither(a);return true;} if(a.definition.id=="minecraft:ender_dragon"){TickDragon(a);return true;} return false; }
	/// <summary>
	/// RenderDragonCrystal runs for every actor passed in. The boss pose is animated at
	/// age-1+alpha, which falls between the previous tick and the current one.
	/// </summary>
	public void RenderBoss(Actor a,float alpha) { RenderDragonCrystal(a,alpha); if(IsBoss(a.definition.id) && a.pose!=null) a.pose.AnimateBoss(a,a.age-1+alpha); }
	/// <summary>
	/// 65536 is 256 squared, so a boss counts as visible within 256 blocks of this object. The
	/// distance is compared squared to avoid a square root.
	/// </summary>
	public IEnumerable<Actor> VisibleBosses=>actors.Where(a=>a.health!=null && IsBoss(a.definition.id) && a.health.gameObject.activeInHierarchy && (a.health.transform.position-transform.position).sqrMagnitude<=65536f*motor.unitsPerBlock*motor.unitsPerBlock);
	/// <summary>
	/// Returns false to cancel the hit and true to let it through; non-boss actors always pass. For
	/// the wither, an accepted hit starts a 20-tick block-break timer if none is pending and adds 3
	/// to both side heads' idle counters, which brings their random shots sooner.
	/// </summary>
	public bool FilterBossDamage(MinecraftNpcHealth health,ref float amount,string type,Vector3? source,bool player,MinecraftNpcHealth attacker=null) {
		var a=FindActor(health); if(a==null||!IsBoss(a.definition.id))return true; var damage=MinecraftDamageTypes.Get(type);
		if(a.definition.id=="minecraft:ender_dragon") return FilterDragonDamage(a,ref amount,type,source,player,attacker);
		// An unknown damage type gives a null damage entry, so neither tag check can reject it.
		if(damage?.Has("wither_immune_to")==true|| (attacker!=null&&(attacker.EntityId=="minecraft:wither"||attacker.undead))) return false;
		if(a.witherInvul>0&&damage?.Has("bypasses_invulnerability")!=true) return false;
		if(a.WitherPowered&&(type=="minecraft:arrow"||type=="minecraft:trident"||type=="minecraft:wind_charge")) return false;
		if(a.witherBreak<=0)a.witherBreak=20; a.witherIdle[0]+=3;a.witherIdle[1]+=3; return true;
	}
	public void OnBossDamaged(MinecraftNpcHealth health,string type,Vector3? source,bool player,MinecraftNpcHealth attacker=null) {
		var a=FindActor(health); if(a==null)return;
		// A survival player hit makes the player the centre head's target; otherwise a valid NPC
		// attacker becomes that target. While the dragon sits, health lost since
		// dragonHealthBefore accumulates, and more than a quarter of max health moves it to phase
		// 4. With a max of 200, that means more than 50 damage.
		if(a.definition.id=="minecraft:wither") { if(player&&!manager.isCreative&&!manager.isSpectator){a.witherPlayers[0]=true;a.witherTargets[0]=null;} else if(attacker!=null && ValidWitherNpc(attacker,a)){a.witherPlayers[0]=false;a.witherTargets[0]=attacker;}}
		else if(a.definition.id=="minecraft:ender_dragon" && a.DragonSitting) { a.dragonSittingDamage+=Mathf.Max(0,a.dragonHealthBefore-health.Health); if(a.dragonSittingDamage>health.MaxHealth*.25f)SetDragonPhase(a,4); }
	}
	/// <summary>
	/// Excludes the wither itself, unavailable NPCs, undead NPCs and other withers.
	/// </summary>
	static bool ValidWitherNpc(MinecraftNpcHealth n,Actor a)=>n!=null&&n!=a.health&&n.IsAvailable&&!n.undead&&n.EntityId!="minecraft:wither";
	bool BossPlayerAvailable=>!manager.isCreative&&!manager.isSpectator&&!stats.IsDead;
	/// <summary>
	/// A player target is this object's position, gated by BossPlayerAvailable. The range is
	/// compared squared: 40 blocks at unitsPerBlock 1 allows a squared distance of 1600.
	/// </summary>
	bool WitherTargetValid(Actor a,int head,float range) { Vector3 p; if(a.witherPlayers[head]){ if(!BossPlayerAvailable)return false; p=transform.position; } else { if(!ValidWitherNpc(a.witherTargets[head],a))return false; p=a.witherTargets[head].FeetPosition; } return (p-a.health.FeetPosition).sqrMagnitude<=range*range*motor.unitsPerBlock*motor.unitsPerBlock; }
	/// <summary>
	/// With eye set, the aim point is raised by half the player's eye height, or by 0.425 of the
	/// NPC's body height.
	/// </summary>
	Vector3 WitherTargetPoint(Actor a,int head,bool eye=false)=>a.witherPlayers[head]?transform.position+Vector3.up*(eye?motor.EyeHeight*.5f:0)*motor.unitsPerBlock:a.witherTargets[head].FeetPosition+Vector3.up*(eye?a.witherTargets[head].BodyBounds.size.y*.425f:0);
	/// <summary>
	/// Nearest mode shrinks best to each accepted distance, so later candidates must be closer.
	/// Random mode keeps the full range and uses reservoir sampling: the k-th visible match
	/// replaces the pick with chance 1/k. For example, when the player is match 1, the first NPC
	/// wins half the time.
	/// </summary>
	void SelectWitherTarget(Actor a,int head,float range,bool random) {
		a.witherPlayers[head]=false;a.witherTargets[head]=null;float best=range*range*motor.unitsPerBlock*motor.unitsPerBlock;int matches=0;
		if(BossPlayerAvailable && (transform.position-a.health.FeetPosition).sqrMagnitude<=best && BossCanSee(WitherHead(a,head),PlayerBounds().center)){a.witherPlayers[head]=true;best=random?best:(transform.position-a.health.FeetPosition).sqrMagnitude;matches++;}
		// Side heads ignore NPCs more than 8 blocks above or below the wither's feet. Every
		// candidate needs a clear line from the head to its body centre.
		foreach(var n in MinecraftNpcHealth.All) if(ValidWitherNpc(n,a)&&(n.FeetPosition-a.health.FeetPosition).sqrMagnitude<=best&&!(head>0&&Mathf.Abs(n.FeetPosition.y-a.health.FeetPosition.y)>8*motor.unitsPerBlock)&&BossCanSee(WitherHead(a,head),n.BodyBounds.center)){if(random&&UnityEngine.Random.Range(0,++matches)!=0)continue;a.witherPlayers[head]=false;a.witherTargets[head]=n;if(!random)best=(n.FeetPosition-a.health.FeetPosition).sqrMagnitude;}
	}
	/// <summary>
	/// The centre head sits 3 blocks above the feet. Side heads sit 2.2 blocks up and 1.3 blocks
	/// along the body's right axis, with head 1 on the right and head 2 on the left.
	/// </summary>
	public Vector3 WitherHead(Actor a,int index) { Vector3 p=a.health.FeetPosition+Vector3.up*(index==0?3f:2.2f)*motor.unitsPerBlock; if(index>0)p+=a.health.transform.right*(index==1?1.3f:-1.3f)*motor.unitsPerBlock; return p; }
	/// <summary>
	/// True when no solid hit lies along the segment between the two points.
	/// </summary>
	bool BossCanSee(Vector3 from,Vector3 to) { Vector3 direction=to-from;RaycastHit hit;return !MinecraftLargeFireball.RaycastSolid(motor,new Ray(from,direction.normalized),direction.magnitude,out hit); }
	void TickWither(Actor a) {
		// During the spawn phase the wither is damped, heals 10 on every tenth age tick and does
		// not move or target. When the counter reaches 0, it explodes at the centre head with
		// power 7.
		if(a.witherInvul>0) { a.Goal="wither_spawn";a.witherInvul--;a.specialVelocity*=.6f;if(a.age%10==0)a.health.Heal(10);if(a.witherInvul==0){MinecraftExplosives.Explode(WitherHead(a,0),7,a.health.gameObject,MinecraftCommandRules.GetBool("mob_griefing"));MinecraftAudio.PlayAt("entity.wither.spawn",a.health.FeetPosition,10);} }
		else {
			// The centre head keeps its target while it stays valid within 40 blocks, and
			// otherwise picks the nearest one.
			if(!WitherTargetValid(a,0,40))SelectWitherTarget(a,0,40,false); bool attack=WitherTargetValid(a,0,40);a.HasPlayerTarget=attack&&a.witherPlayers[0];a.Goal=attack?"wither_attack":"wither_fly";a.specialVelocity.y*=.6f;
			if(attack) {
				// Delta is in blocks. An unpowered wither climbs unless the target is more than 5
				// blocks below, while a powered one descends onto it. The update v=0.4v+0.3
				// settles at 0.5 blocks per tick of climb.
				Vector3 delta=(WitherTargetPoint(a,0)-a.health.FeetPosition)/motor.unitsPerBlock; if(delta.y>0||(!a.WitherPowered&&delta.y>-5)){a.specialVelocity.y=Mathf.Max(0,a.specialVelocity.y);a.specialVelocity.y+=.3f-a.specialVelocity.y*.6f;}
				// Horizontal pursuit runs only beyond 3 blocks (squared 9), using the same easing
				// toward 0.5 blocks per tick along the target direction.
				Vector3 h=new Vector3(delta.x,0,delta.z);if(h.sqrMagnitude>9){h.Normalize();a.specialVelocity.x+=h.x*.3f-a.specialVelocity.x*.6f;a.specialVelocity.z+=h.z*.3f-a.specialVelocity.z*.6f;}
				// The centre head fires within 20 blocks (squared 400) with a clear sight line, at
				// most every 40 ticks. Each shot has a 1 in 1000 chance to be dangerous.
				if(a.attackCooldown<=0&&delta.sqrMagnitude<=400&&BossCanSee(WitherHead(a,0),WitherTargetPoint(a,0,true))) { ShootWither(a,0,WitherTargetPoint(a,0,true),UnityEngine.Random.value<.001f);a.attackCooldown=40; }
			} else if(a.age%40==0)a.specialVelocity+=new Vector3(UnityEngine.Random.Range(-.12f,.12f),UnityEngine.Random.Range(-.06f,.06f),UnityEngine.Random.Range(-.12f,.12f));
			// Head 1 and head 2 use slots 0 and 1 of the witherNext and witherIdle arrays.
			for(int head=1;head<=2;head++) { int h=head-1; if(a.age>=a.witherNext[h]) {
				// The default reschedule is 10 to 19 ticks, since the integer Random.Range
				// excludes its upper bound.
				a.witherNext[h]=a.age+10+UnityEngine.Random.Range(0,10);
				// On Normal or Hard, the check passes once the idle count has reached 16 before
				// the increment. The head then fires a dangerous skull at a random point within 10
				// blocks horizontally and 5 vertically, and the count resets.
				if(stats.difficulty==MinecraftPlayerStats.Difficulty.Normal||stats.difficulty==MinecraftPlayerStats.Difficulty.Hard) if(a.witherIdle[h]++>15){ShootWither(a,head,a.health.FeetPosition+new Vector3(UnityEngine.Random.Range(-10f,10f),UnityEngine.Random.Range(-5f,5f),UnityEngine.Random.Range(-10f,10f))*motor.unitsPerBlock,true);a.witherIdle[h]=0;}
				// A shot delays this head by 40 to 59 ticks. Without a shootable target, the head
				// picks a random visible target within 20 blocks.
				if(WitherTargetValid(a,head,30)&&BossCanSee(WitherHead(a,head),WitherTargetPoint(a,head,true))) { ShootWither(a,head,WitherTargetPoint(a,head,true),false);a.witherNext[h]=a.age+40+UnityEngine.Random.Range(0,20);a.witherIdle[h]=0; } else SelectWitherTarget(a,head,20,true);
			} }
			// The decrement runs before the mob_griefing check, so the timer is used up even when
			// griefing is off. When it fires, it breaks a 3×4×3-block box centred 1.75 blocks
			// above the feet, with drops.
			if(a.witherBreak>0 && --a.witherBreak==0 && MinecraftCommandRules.GetBool("mob_griefing")) DestroyBossBlocks(new Bounds(a.health.FeetPosition+Vector3.up*1.75f*motor.unitsPerBlock,new Vector3(3,4,3)*motor.unitsPerBlock),"wither_immune",true);
			// After spawning, the wither heals 1 every 20 ticks.
			if(a.age%20==0)a.health.Heal(1);
			MoveBossColliding(a);
		}
		// The body turns only when horizontal speed squared exceeds 0.05, which keeps a near-zero
		// vector out of LookRotation.
		Vector3 velocity=new Vector3(a.specialVelocity.x,0,a.specialVelocity.z); if(velocity.sqrMagnitude>.05f)a.health.transform.rotation=Quaternion.LookRotation(velocity);a.body.rotation=Quaternion.identity;
		// Side heads turn at most 10 degrees of yaw and 40 of pitch per tick. Without a target,
		// yaw eases back toward the body's yaw and pitch is held.
		for(int head=1;head<=2;head++) { float yaw=a.health.transform.eulerAngles.y,pitch=a.WitherHeadPitch[head-1];if(WitherTargetValid(a,head,30)){Vector3 delta=WitherTargetPoint(a,head,true)-WitherHead(a,head);yaw=Mathf.Atan2(delta.x,delta.z)*Mathf.Rad2Deg;pitch=-Mathf.Atan2(delta.y,new Vector2(delta.x,delta.z).magnitude)*Mathf.Rad2Deg;}a.WitherHeadYaw[head-1]=Mathf.MoveTowardsAngle(a.WitherHeadYaw[head-1],yaw,10);a.WitherHeadPitch[head-1]=Mathf.MoveTowardsAngle(a.WitherHeadPitch[head-1],pitch,40);}
		for(int i=0;i<3;i++) { Vector3 at=WitherHead(a,i)+UnityEngine.Random.insideUnitSphere*.3f*motor.unitsPerBlock;MinecraftVisualEffects.SourceParticle("smoke",at, Vector3.zero,0,null,1,null,false,false);if(a.WitherPowered&&UnityEngine.Random.Range(0,4)==0)MinecraftVisualEffects.SourceParticle("entity_effect",at,Vector3.zero,0,new Color(.7f,.7f,.5f),1,null,false,false);if(a.witherInvul>0)MinecraftVisualEffects.SourceParticle("entity_effect",a.health.FeetPosition+new Vector3(UnityEngine.Random.Range(-1f,1),UnityEngine.Random.value*3.3f,UnityEngine.Random.Range(-1f,1))*motor.unitsPerBlock,Vector3.zero,0,new Color(.7f,.7f,.9f),1,null,false,false); }
		// After each sound the counter drops to -120, so about 120 ticks pass in silence. After
		// that, the chance rises by 1/1000 each tick.
		if(UnityEngine.Random.Range(0,1000) < a.witherAmbient++) {
			a.witherAmbient=-120; MinecraftAudio.PlayAt("entity.wither.ambient",a.health.FeetPosition,4);
		}
	}
	void ShootWither(Actor a,int head,Vector3 target,bool dangerous) { Vector3 origin=WitherHead(a,head);SpawnBossProjectile("minecraft:wither_skull",origin,(target-origin).normalized,a.health,dangerous);MinecraftAudio.PlayAt("entity.wither.shoot",origin,2); }
	/// <summary>
	/// Collision shapes are gathered from the box swept by the requested motion. Any blocked axis
	/// loses its velocity, then 0.91 drag applies and fall distance resets.
	/// </summary>
	void MoveBossColliding(Actor a) {
		if(motor.World==null)return; PrepareMotion(a); DVec requested=new DVec(a.specialVelocity.x,a.specialVelocity.y,a.specialVelocity.z); bossShapes.Clear();motor.World.GetShapes(a.motionBox.Expand(requested),bossShapes);DVec moved=MinecraftPhysics.Resolve(a.motionBox,requested,bossShapes);
		if(moved.x!=requested.x)a.specialVelocity.x=0; if(moved.y!=requested.y)a.specialVelocity.y=0;if(moved.z!=requested.z)a.specialVelocity.z=0;a.motionPosition+=moved;a.motionBox=a.motionBox.Move(moved);a.health.transform.position=a.lastMotionPosition=motor.ToWorld(a.motionPosition);a.specialVelocity*=.91f;a.fallDistance=0;
	}
	public MinecraftBossProjectile SpawnBossProjectile(string id,Vector3 feet,Vector3 direction,MinecraftNpcHealth source=null,bool dangerous=false) {
		// The projectile is parented under root and recorded in bossProjectiles for ticking,
		// rendering and clearing.
		GameObject go=new GameObject("Minecraft "+id);go.transform.SetParent(root.transform,false);var p=go.AddComponent<MinecraftBossProjectile>();p.Initialize(this,manager,id,feet,direction,source,dangerous);bossProjectiles.Add(p);return p;
	}
	/// <summary>
	/// Iterating backwards lets RemoveAt drop null or discarded entries without skipping the next
	/// one.
	/// </summary>
	public void TickBossProjectiles(){for(int i=bossProjectiles.Count-1;i>=0;i--){var p=bossProjectiles[i];if(p==null||p.Discarded)bossProjectiles.RemoveAt(i);else p.Tick();}}
	public void RenderBossProjectiles(){foreach(var p in bossProjectiles)if(p!=null&&!p.Discarded)p.Render(motor.RenderAlpha);}
	public void ClearBossProjectiles(){foreach(var p in bossProjectiles)if(p!=null)p.Discard();bossProjectiles.Clear();}
		/// <summary>
		/// The pattern is three skulls in a row, three base blocks beneath them and one below the
		/// middle, with both lower corners empty. Both horizontal axes are tried, with the placed
		/// skull at each of the three row positions. constructingWither blocks nested calls while
		/// the pattern is being removed.
		/// </summary>
		public void OnWitherHeadPlaced(MinecraftPlacedBlock head){
		if(constructingWither||!active||stats.difficulty==MinecraftPlayerStats.Difficulty.Peaceful||head==null||!IsWitherSkull(head.blockId))return;
		var world=GetComponent<MinecraftBlockWorld>();
		foreach(var axis in new[]{Vector3Int.right,Vector3Int.forward})for(int offset=-1;offset<=1;offset++){
			var middle=head.cell+axis*offset;
			var cells=new[]{middle-axis,middle,middle+axis,middle+Vector3Int.down-axis,middle+Vector3Int.down,middle+Vector3Int.down+axis,middle+Vector3Int.down*2};
			// Missing blocks are checked as air, which fails the base tag.
			if(cells.Take(3).Any(c=>!IsWitherSkull(world.BlockAt(c)?.blockId))||cells.Skip(3).Any(c=>!MinecraftBlockCatalog.HasTag(world.BlockAt(c)?.blockId??"minecraft:air","wither_summon_base_blocks")))continue;
			if(!GolemPatternAir(middle+Vector3Int.down*2-axis,world)||!GolemPatternAir(middle+Vector3Int.down*2+axis,world))continue;
			// Block ids and copies of the states are taken before removal so they can be restored.
			constructingWither=true; MinecraftPlacedBlock[] blocks=cells.Select(world.BlockAt).ToArray(); var states=blocks.Select(b=>new Dictionary<string,string>(b.state)).ToArray(); var ids=blocks.Select(b=>b.blockId).ToArray(); int removed=0; GameObject wither=null;
			// removed counts the cleared cells, so a failure puts back only those.
			try{foreach(var target in blocks){if(!world.RemoveForPriming(target,false,true))throw new InvalidOperationException("Wither pattern changed");removed++;}
				// The wither spawns at the centre of the bottom cell, 0.55 blocks up, with 220
				// ticks of spawn invulnerability. It faces across the skull row.
				wither=Summon("minecraft:wither",MinecraftBlockWorld.CellOrigin(middle+Vector3Int.down*2)+new Vector3(.5f,.55f,.5f)*motor.unitsPerBlock,false,"temperate");var boss=FindActor(wither.GetComponent<MinecraftNpcHealth>());boss.witherInvul=220;boss.health.SetBossHealth(100);wither.transform.rotation=Quaternion.LookRotation(axis==Vector3Int.right?Vector3.forward:Vector3.right);ResetInterpolation(boss);}
			catch(Exception error){if(wither!=null)Remove(wither.GetComponent<MinecraftNpcHealth>());for(int i=0;i<removed;i++)world.PlaceFromFalling(cells[i],ids[i],states[i]);Debug.LogError("Wither construction restored: "+error);}
			finally{constructingWither=false;}
			// Only the first matching pattern is handled, whether it was built or restored.
			return;
		}
	}
	static bool IsWitherSkull(string id)=>id=="minecraft:wither_skeleton_skull"||id=="minecraft:wither_skeleton_wall_skull";
	/// <summary>
	/// Negative tick counts are clamped to 0.
	/// </summary>
	public void SetWitherInvulnerable(MinecraftNpcHealth npc,int ticks){var actor=FindActor(npc);if(actor!=null&&actor.definition.id=="minecraft:wither")actor.witherInvul=Math.Max(0,ticks);}
	/// <summary>
	/// Placed blocks come from the grid, and other colliders are probed per cell. Dictionary keys
	/// remove duplicates, and the result reports whether anything broke.
	/// </summary>
	public bool DestroyBossBlocks(Bounds area,string immune,bool drops) {
		if(!MinecraftCommandRules.GetBool("mob_griefing"))return false; var world=GetComponent<MinecraftBlockWorld>();var targets=new Dictionary<string,MinecraftBlockWorld.Target>();
		Vector3Int min=MinecraftBlockWorld.WorldCell(area.min),max=MinecraftBlockWorld.WorldCell(area.max);int scanned=0;
		// The scan stops after 4096 cells. When immune is dragon_immune, blocks tagged
		// dragon_transparent are also spared.
		for(int x=min.x;x<=max.x&&scanned<4096;x++)for(int y=min.y;y<=max.y&&scanned<4096;y++)for(int z=min.z;z<=max.z&&scanned++<4096;z++){var cell=new Vector3Int(x,y,z);var placed=world.BlockAt(cell);if(placed!=null&&!MinecraftBlockCatalog.HasTag(placed.blockId,immune)&&(immune!="dragon_immune"||!MinecraftBlockCatalog.HasTag(placed.blockId,"dragon_transparent")))targets["placed:"+cell]=new MinecraftBlockWorld.Target{placed=placed,itemId=placed.blockId,bounds=new Bounds(MinecraftBlockWorld.CellOrigin(cell)+Vector3.one*motor.unitsPerBlock*.5f,Vector3.one*motor.unitsPerBlock)};}
		foreach(var hit in Physics.OverlapBox(area.center,area.extents,Quaternion.identity,~0,QueryTriggerInteraction.Ignore)){
			// Skips the player, NPCs and placed blocks, which the grid scan already covers.
			if(motor.IsSelf(hit)||hit.GetComponentInParent<MinecraftNpcHealth>()!=null||hit.GetComponentInParent<MinecraftPlacedBlock>()!=null)continue;
			Vector3 low=Vector3.Max(area.min,hit.bounds.min),high=Vector3.Min(area.max,hit.bounds.max);Vector3Int from=MinecraftBlockWorld.WorldCell(low),to=MinecraftBlockWorld.WorldCell(high);
			// Each ray starts 0.51 blocks outside a cell face and travels 1.02 blocks, crossing
			// the cell to find a collider surface inside it.
			for(int x=from.x;x<=to.x;x++)for(int y=from.y;y<=to.y;y++)for(int z=from.z;z<=to.z;z++){var origin=MinecraftBlockWorld.CellOrigin(new Vector3Int(x,y,z))+Vector3.one*motor.unitsPerBlock*.5f;foreach(var d in new[]{Vector3.up,Vector3.down,Vector3.left,Vector3.right,Vector3.forward,Vector3.back}){RaycastHit surface;if(!hit.Raycast(new Ray(origin-d*.51f*motor.unitsPerBlock,d),out surface,1.02f*motor.unitsPerBlock))continue;MinecraftBlockWorld.Target target;if(world.TryGetBlastTarget(surface,out target)&&!MinecraftBlockCatalog.HasTag(target.itemId,immune))targets[target.Key]=target;}}
		}
		// drops selects 1 rather than positive infinity as the break argument. After any break,
		// transforms are synced and the world is refreshed.
		bool any=false;foreach(var target in targets.Values)any|=world.BreakByExplosion(target,drops?1f:float.PositiveInfinity);if(any){Physics.SyncTransforms();motor.RefreshWorld();}return any;
	}
	/// <summary>
	/// Setting the same pose does nothing. Leaving slide records when the slide-back began.
	/// </summary>
	void BreezePose(Actor a,string pose) { if(a.BreezePose==pose)return; if(a.BreezePose=="slide")a.BreezeSlideBackStart=a.age; a.BreezePose=pose;a.BreezePoseStart=a.age; }
}
