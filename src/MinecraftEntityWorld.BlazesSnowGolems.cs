/*
 * Runs per-tick behaviour, loot and setup for a group of mobs in the entity world: splitting cube
 * mobs, blaze hovering and fireball bursts, wither skeleton and snow golem combat, snow trails,
 * snow golem building and shearing, ender dragon crystal links, endermites and mount stats. The
 * tick methods follow one pattern: pick a target with SelectElementalTarget, read feet and goal
 * positions in world units, set a goal label, work out a direction, then call Move and
 * FaceSimpleMob. Distances are divided by motor.unitsPerBlock to get blocks. Timers and counters
 * live on each Actor and change once per call, so they assume one call per tick. Paths that create
 * mobs stop once 256 live actors exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour {
    /// <summary>
    /// Acts at most once per actor because of cubeSplit, and only for a dead cube mob larger than
    /// size 1 outside Peaceful. It spawns 2 to 4 children, since the upper bound of Random.Range is
    /// exclusive, each at half the size by integer division. A size 4 parent gives size 2 children,
    /// and a size 3 parent gives size 1.
    /// </summary>
    public void SplitCubeOnRemoval(Actor a) {
        if (a == null || a.cubeSplit || !IsCubeMob(a.definition.id) || !a.health.IsDead || a.CubeSize <= 1 || stats.difficulty == MinecraftPlayerStats.Difficulty.Peaceful) return;
        // The flag is set before any child is summoned, so a second call during the same removal
        // returns at the guard.
        a.cubeSplit = true;
        float size = a.definition.width * 0.5f;
        int count = UnityEngine.Random.Range(2, 5), child = a.CubeSize / 2;
        for (int i = 0; i < count; i++) {
            // The count is taken again on every pass, so children made earlier in this loop count
            // toward the 256 cap.
            if (actors.Count(n => n.health != null && !n.health.IsDead) >= 256) break;
            // i%2 puts the child at -0.5 or +0.5 of size on x, and i/2 does the same on z, so four
            // children form a 2x2 grid half a block up. With a width of 2 blocks, size is 1 and
            // child 0 sits at (-0.5, 0.5, -0.5) blocks from the feet.
            Vector3 position = a.health.FeetPosition + new Vector3((i % 2 - 0.5f) * size, 0.5f, (i / 2 - 0.5f) * size) * motor.unitsPerBlock;
            var created = Summon(a.definition.id, position, false, "temperate");
            if (created == null) continue;
            // If the actor lookup fails, the child still exists but keeps its default size and
            // rotation.
            var child_actor = FindActor(created.GetComponent<MinecraftNpcHealth>());
            if (child_actor != null) {
                SetCubeSize(child_actor, child, true);
                created.transform.rotation = Quaternion.Euler(0, UnityEngine.Random.value * 360, 0);
                ResetInterpolation(child_actor);
            }
        }
    }

    /// <summary>
    /// Looks for targets within 48 blocks. While airborne and falling, vertical speed is cut to 60%
    /// each tick, which makes the blaze hover.
    /// </summary>
    void TickBlaze(Actor a) {
        SelectElementalTarget(a, 48, true);
        bool target=a.HasPlayerTarget||a.mobTarget!=null;float scale=motor.unitsPerBlock;Vector3 feet=a.health.FeetPosition,goal=a.HasPlayerTarget?transform.position:a.mobTarget!=null?a.mobTarget.health.FeetPosition:feet;float eye=a.HasPlayerTarget?motor.EyeHeight:a.mobTarget!=null?SimpleMobEyeHeight(a.mobTarget):0;
        if(!a.grounded&&a.vertical<0)a.vertical*=0.6f;
        // The hover offset is rolled again every 100 ticks, so the blaze changes how high it stays
        // above its target.
        if(--a.blazeHeightTimer<=0){a.blazeHeightTimer=100;a.blazeHeightOffset=0.5f+Triangle()*6.891f;}
        // When the target's eye is above the blaze's head plus the offset, vertical speed eases
        // toward 0.3 by 30% per tick: 0, then 0.09, then 0.153.
        if(target&&goal.y+eye*scale>feet.y+1.53f*scale+a.blazeHeightOffset*scale)a.vertical+=(0.3f-a.vertical)*0.3f;
        Vector3 direction=Vector3.zero;
        if(target){
            // range is the squared distance in blocks, so range<4 means within 2 blocks and
            // range<2304 means within 48. blazeLastSeen counts the ticks since the target was last
            // visible.
            SetGoal(a,"blaze_attack");float range=(goal-feet).sqrMagnitude/(scale*scale);a.blazeAttackTime--;bool sight=Visible(a,goal+Vector3.up*eye*scale);a.blazeLastSeen=sight?0:a.blazeLastSeen+1;
            // At close range it melees every 20 ticks, but only while it can see the target.
            if(range<4){if(sight){if(a.blazeAttackTime<=0){a.blazeAttackTime=20;ElementalMelee(a);}direction=Direction(a,goal);}}
            else if(range<2304&&sight){
                // blazeStep cycles through the burst. Step 1 charges and waits 60 ticks. Steps 2
                // to 4 each fire one fireball 6 ticks apart. Step 5 resets to 0, uncharges and
                // waits 100 ticks. Spread is sqrt(distance in blocks)*0.5, so a target 16 blocks
                // away gives range 256 and power 2. The aim is shifted by the difference between
                // the two mid-heights.
                if(a.blazeAttackTime<=0){a.blazeStep++;if(a.blazeStep==1){a.blazeAttackTime=60;a.BlazeCharged=true;}else if(a.blazeStep<=4)a.blazeAttackTime=6;else{a.blazeAttackTime=100;a.blazeStep=0;a.BlazeCharged=false;}if(a.blazeStep>1){float power=Mathf.Sqrt(Mathf.Sqrt(range))*0.5f,height=a.HasPlayerTarget?(float)motor.Simulation.Height:a.mobTarget.Height;Vector3 offset=(goal-feet)/scale;offset.y+=height*0.5f-a.Height*0.5f;offset.x+=Triangle()*2.297f*power;offset.z+=Triangle()*2.297f*power;SpawnSmallFireball(feet+Vector3.up*(a.Height*0.5f+0.5f)*scale,offset.normalized,a.health);MinecraftAudio.PlayAt("entity.blaze.shoot",feet,1,1+Triangle()*0.2f);}}
            }else if(a.blazeLastSeen<5)direction=Direction(a,goal);
        }else{
            // Without a target, the burst state is cleared and the blaze wanders. The goal label
            // depends on whether wandering gave any movement.
            a.BlazeCharged=false;a.blazeLastSeen=a.blazeStep=0;direction=PassiveGoals(a,a.age%2==0,Vector3.Distance(feet,transform.position)/scale,out _,out _);SetGoal(a,direction.sqrMagnitude>0?"blaze_stroll":"blaze_idle");
        }
        // Faces the target when there is one, otherwise the direction of movement.
        Move(a,direction,a.definition.speed*EffectSpeed(a));FaceSimpleMob(a,target?goal-feet:direction);
        for(int i=0;i<2;i++)MinecraftVisualEffects.SourceParticle("large_smoke",a.health.FeetPosition+new Vector3((UnityEngine.Random.value-.5f)*a.definition.width,UnityEngine.Random.value*a.Height,(UnityEngine.Random.value-.5f)*a.definition.width)*scale,Vector3.zero);
        // Each tick has a 1 in 24 chance of the burn sound, with random volume and pitch.
        if(UnityEngine.Random.Range(0,24)==0)MinecraftAudio.PlayAt("entity.blaze.burn",a.health.FeetPosition+Vector3.one*0.5f*scale,1+UnityEngine.Random.value,0.3f+UnityEngine.Random.value*0.7f);
        // The ambient sound gets a 50% chance on every tick whose age is a multiple of 160.
        if(a.age%160==0&&UnityEngine.Random.value<0.5f)Sound(a,"ambient");
    }
    /// <summary>
    /// Targets within 16 blocks and attacks only by melee.
    /// </summary>
    void TickWitherSkeleton(Actor a) {
        SelectElementalTarget(a, 16, true);
        bool target=a.HasPlayerTarget||a.mobTarget!=null;float scale=motor.unitsPerBlock;Vector3 feet=a.health.FeetPosition,goal=a.HasPlayerTarget?transform.position:a.mobTarget!=null?a.mobTarget.health.FeetPosition:feet;Vector3 direction;
        if(target){
            // sqrt(2.04)-0.6 is about 0.828. Bounds.Expand adds to the full size, so the hitbox
            // grows about 0.828 blocks on each horizontal side, with height unchanged.
            SetGoal(a,"wither_melee");direction=Direction(a,goal);Bounds area=a.health.BodyBounds;area.Expand(new Vector3((Mathf.Sqrt(2.04f)-0.6f)*2,0,(Mathf.Sqrt(2.04f)-0.6f)*2)*scale);
            // 20-tick cooldown between hits while the target intersects the expanded hitbox.
            if(a.attackCooldown==0&&area.Intersects(a.HasPlayerTarget?PlayerBounds():a.mobTarget.health.BodyBounds)&&Visible(a,goal+Vector3.up*(a.HasPlayerTarget?motor.EyeHeight:SimpleMobEyeHeight(a.mobTarget))*scale)){ElementalMelee(a);a.attackCooldown=20;}
        }else direction=PassiveGoals(a,a.age%2==0,Vector3.Distance(feet,transform.position)/scale,out _,out _);
        Vector3 motion=Move(a,direction,a.definition.speed*EffectSpeed(a));FaceSimpleMob(a,target?goal-feet:direction);
        // Each block of horizontal motion adds 0.6, so a grounded step sound plays about every
        // 1.67 blocks. The %= keeps the remainder for the next step.
        a.stepDistance+=new Vector2(motion.x,motion.z).magnitude/scale*0.6f;
        if(a.grounded&&a.stepDistance>=1){a.stepDistance%=1;MinecraftAudio.PlayAt("entity.wither_skeleton.step",a.health.FeetPosition,0.15f,1);}
        if(a.age%160==0&&UnityEngine.Random.value<0.5f)Sound(a,"ambient");
    }
    /// <summary>
    /// Called after a successful hit from ElementalMelee. A null victim means the player was hit.
    /// Other mob types return without effect.
    /// </summary>
    public void AfterElementalMelee(Actor a, MinecraftNpcHealth victim = null) {
        if (a == null || a.definition.id != "minecraft:wither_skeleton") return;
        // Applies wither for ten seconds after either a successful player or mob attack.
        if (victim == null) GetComponent<MinecraftPlayerEffects>().Give("wither", 200, 0, false);
        else if (!victim.IsDead) victim.GiveEffect("wither", 200, 0, false);
    }

    /// <summary>
    /// Sets a 6-tick swing. Damage is the base plus 3*(strength amplifier+1) minus 4*(weakness
    /// amplifier+1), clamped at 0. With base 5, strength amplifier 0 and weakness amplifier -1,
    /// this gives 5+3-0=8.
    /// </summary>
    void ElementalMelee(Actor a) {
        a.ElementalSwingTicks = 6;
        float damage=Mathf.Max(0,a.definition.damage+3*(a.health.Amplifier("strength")+1)-4*(a.health.Amplifier("weakness")+1));
        var victim=a.mobTarget?.health;
        // A player target takes damage through combat.ReceiveNpcAttack, and a mob through
        // DamageByType. The after-hit effect runs only when that call returns true.
        if(a.HasPlayerTarget?combat.ReceiveNpcAttack(a.health,damage):victim!=null&&victim.DamageByType(damage,a.health.FeetPosition,"minecraft:mob_attack",false,a.health))AfterElementalMelee(a,a.HasPlayerTarget?null:victim);
    }
    /// <summary>
    /// Its target search only sets mobTarget, so the player is never attacked here.
    /// </summary>
    void TickSnowGolem(Actor a) {
        SelectElementalTarget(a, 16, false, true);float scale=motor.unitsPerBlock;Vector3 feet=a.health.FeetPosition,direction=Vector3.zero;float speed=1;
        if(a.mobTarget!=null){
            SetGoal(a,"snowball_attack");var target=a.mobTarget;Vector3 aim=target.health.FeetPosition;float range=Vector3.Distance(feet,aim)/scale;bool see=Visible(a,target.health.BodyBounds.center);a.snowSeeTicks=see?a.snowSeeTicks+1:0;
            // Stands still once within 10 blocks after seeing the target for 5 ticks in a row.
            // Otherwise it closes in at 1.25 speed.
            direction=range<=10&&a.snowSeeTicks>=5?Vector3.zero:Direction(a,aim);speed=1.25f;
            // While idle, snowAttackTime is -1. The first tick with a target takes it to -2, which
            // resets it to 20, so the first throw comes 20 ticks after targeting. If the target is
            // out of sight when the timer reaches 0, the next tick goes negative and restarts the
            // 20-tick wait. The height aim adds 0.2 of the horizontal distance to lob the
            // snowball.
            if(--a.snowAttackTime==0){if(see){Vector3 origin=feet+Vector3.up*1.6f*scale,delta=aim-feet;float horizontal=new Vector2(delta.x,delta.z).magnitude;delta.y=aim.y+SimpleMobEyeHeight(target)*scale-1.1f*scale+horizontal*0.2f-origin.y;combat.LaunchMobPotion(a.health,new MinecraftItemStack("minecraft:snowball"),new Ray(origin,delta.normalized),1.6f,12);MinecraftAudio.PlayAt("entity.snow_golem.shoot",feet,1,0.4f/(UnityEngine.Random.value*0.4f+0.8f));a.snowAttackTime=20;}}else if(a.snowAttackTime<0)a.snowAttackTime=20;
            FaceSimpleMob(a,aim-feet);
        }else{a.snowAttackTime=-1;a.snowSeeTicks=0;direction=PassiveGoals(a,a.age%2==0,Vector3.Distance(feet,transform.position)/scale,out speed,out _);FaceSimpleMob(a,direction);}
        Move(a,direction,a.definition.speed*speed*EffectSpeed(a));
        // The trail depends on the mob_griefing rule.
        if(MinecraftCommandRules.GetBool("mob_griefing"))LaySnowTrail(a);
        if(a.age%160==0&&UnityEngine.Random.value<0.5f)Sound(a,"ambient");
    }
    /// <summary>
    /// Tests four points 0.25 blocks around the feet. With foot x at 10.1, these floor to cells 9
    /// and 10. The HashSet drops points that land in the same cell.
    /// </summary>
    void LaySnowTrail(Actor a) {
        var blocks=GetComponent<MinecraftBlockWorld>();var foot=motor.ToBlocks(a.health.FeetPosition);var cells=new HashSet<Vector3Int>();
        for(int i=0;i<4;i++){
            // Skips cells that are already visited, occupied or rejected by GolemPatternAir.
            var cell=new Vector3Int((int)Math.Floor(foot.x+(i%2*2-1)*0.25),(int)Math.Floor(foot.y),(int)Math.Floor(foot.z+(i/2%2*2-1)*0.25));if(!cells.Add(cell)||blocks.BlockAt(cell)!=null||!GolemPatternAir(cell,blocks))continue;
            var support=blocks.BlockAt(cell+Vector3Int.down);
            if(support!=null&&MinecraftBlockCatalog.HasTag(support.blockId,"cannot_support_snow_layer"))continue;
            // A support with the override tag, or a snow block with 8 layers, counts as full
            // without a raycast.
            bool full=support!=null&&(MinecraftBlockCatalog.HasTag(support.blockId,"support_override_snow_layer")||support.blockId=="minecraft:snow"&&MinecraftBlockConnections.Value(support.state,"layers","")=="8");
            // A missing support, or one without those tags, falls back to the surface raycast.
            if(!full){
                full=true;
                // Samples four corner points just above the cell floor and requires every downward ray to hit a solid surface.
                foreach(var p in new[]{new Vector3(.001f,.002f,.001f),new Vector3(.999f,.002f,.001f),new Vector3(.001f,.002f,.999f),new Vector3(.999f,.002f,.999f)}){Vector3 origin=MinecraftBlockWorld.CellOrigin(cell)+p*motor.unitsPerBlock;if(!MinecraftLargeFireball.RaycastSolid(motor,new Ray(origin,Vector3.down),0.004f*motor.unitsPerBlock,out _)){full=false;break;}}
            }
            // Places a single layer. A sculk vibration is sent only if the placement succeeded.
            if(full&&blocks.PlaceFromFalling(cell,"minecraft:snow",new Dictionary<string,string>{["layers"]="1"}))MinecraftSculk.Emit(13,MinecraftBlockWorld.CellOrigin(cell),false,false,a.health,false);
        }
    }

    /// <summary>
    /// Returns false unless this is a snow golem with its pumpkin and shears are in the slot, so
    /// the caller can try other interactions. On success the pumpkin is removed, a carved pumpkin
    /// drops 1.7 blocks up if mob_drops is on, and the shears take damage outside creative.
    /// </summary>
    bool TryUseElementalMob(Actor a, int slot) {
        if(a.definition.id!="minecraft:snow_golem"||!a.SnowGolemPumpkin)return false;var item=inventory.GetSlot(slot);if(item==null||item.id!="minecraft:shears")return false;a.SnowGolemPumpkin=false;
        MinecraftAudio.PlayAt("entity.snow_golem.shear",a.health.FeetPosition);MinecraftSculk.Emit(6,a.health.FeetPosition,true,false,a.health,false);if(MinecraftCommandRules.GetBool("mob_drops"))MinecraftDroppedItem.SpawnAt(inventory,new MinecraftItemStack("minecraft:carved_pumpkin"),a.health.FeetPosition+Vector3.up*1.7f*motor.unitsPerBlock,10);
        if(!manager.isCreative)inventory.DamageSlot(slot);motor.TriggerSwing();return true;
    }
    bool DropElementalLoot(Actor a) {
        // Looting counts only if a player hit the mob recently. f() is floor(random*looting+0.5),
        // so it is always 0 at looting 0 and ranges from 0 to looting otherwise.
        string id=a.definition.id;if(!IsElementalMob(id))return false;int looting=!a.health.RecentlyHitByPlayer?0:inventory.Held?.GetEnchantment("looting")??0;Func<int>f=()=>Mathf.FloorToInt(UnityEngine.Random.value*looting+0.5f);
        // Slime balls come only from size-1 slimes, while magma cream needs size 2 or more.
        // Range(-2,2) yields -2 to 1, so the base count is positive only on 1.
        if(id=="minecraft:slime"&&a.CubeSize==1)Drop(a,"slime_ball",UnityEngine.Random.Range(0,3)+f());else if(id=="minecraft:magma_cube"&&a.CubeSize>=2)Drop(a,"magma_cream",UnityEngine.Random.Range(-2,2)+f());
        else if(id=="minecraft:blaze"&&a.health.RecentlyHitByPlayer)Drop(a,"blaze_rod",UnityEngine.Random.Range(0,2)+f());
        else if(id=="minecraft:snow_golem")Drop(a,"snowball",UnityEngine.Random.Range(0,16));
        else if(id=="minecraft:wither_skeleton"){
            // The coal base roll gives -1 to 1.
            Drop(a,"coal",UnityEngine.Random.Range(-1,2)+f());
            Drop(a,"bone",UnityEngine.Random.Range(0,3)+f());
            // Skull and sword drops need a recent player hit; looting adds 0.01 per level to each chance.
            if(a.health.RecentlyHitByPlayer&&UnityEngine.Random.value<0.025f+.01f*looting)Drop(a,"wither_skeleton_skull",1);
            // Durability falls back to 131. Damage is max minus a value from 0 to a random bound
            // up to max-3, so with 131 the damage lands between 4 and 131 and most swords drop
            // heavily worn.
            if(a.health.RecentlyHitByPlayer&&UnityEngine.Random.value<0.085f+.01f*looting){var sword=new MinecraftItemStack("minecraft:stone_sword");int max=sword.Definition?.maxDamage?? 131;sword.damage=max-UnityEngine.Random.Range(0,1+UnityEngine.Random.Range(0,Math.Max(max-3,1)));MinecraftDroppedItem.SpawnAt(inventory,sword,a.health.FeetPosition+Vector3.up*.5f*motor.unitsPerBlock,10);}
        }
        return true;
    }

    public bool OnSnowGolemHeadPlaced(MinecraftPlacedBlock head) {
        // Iron golem consumes its four-block pattern and skips snow-golem construction through the buildingGolem guard.
        if(buildingSnowGolem || buildingGolem || !active || head == null || head.blockId != "minecraft:carved_pumpkin" && head.blockId != "minecraft:jack_o_lantern") return false;
        // The live-actor cap is checked before any blocks are touched.
        if (actors.Count(a => a.health != null && !a.health.IsDead) >= 256) return false;
        var blocks = GetComponent<MinecraftBlockWorld>();
        // Checks all six directions, so the column can be built sideways or upside down. The first
        // direction whose two cells are snow blocks wins, and the golem spawns at the far end.
        foreach (var d in new[]{Vector3Int.up,Vector3Int.down,Vector3Int.right,Vector3Int.left,Vector3Int.forward,Vector3Int.back}) {
            MinecraftPlacedBlock lower = blocks.BlockAt(head.cell - d), upper = blocks.BlockAt(head.cell - d * 2);
            if (lower == null || upper == null || lower.blockId != "minecraft:snow_block" || upper.blockId != "minecraft:snow_block") continue;
            // Set before any removal so nested calls return false while the pattern changes.
            buildingSnowGolem = true;
            var parts = new[]{head,lower,upper};
            var cells = parts.Select(b=>b.cell).ToArray();
            var ids = parts.Select(b=>b.blockId).ToArray();
            // Cells, ids and copied states are saved first, so the catch block can rebuild each
            // removed block.
            var states = parts.Select(b=>new Dictionary<string,string>(b.state)).ToArray();
            var removed = new List<int>();
            GameObject golem = null;
            try {
                golem = Summon("minecraft:snow_golem", MinecraftBlockWorld.CellOrigin(upper.cell)+new Vector3(0.5f,0.05f,0.5f)*motor.unitsPerBlock, false, "temperate");
                if (golem == null) throw new InvalidOperationException("Snow golem could not be created");
                for (int i=0;i<parts.Length;i++) {
                    // A failed removal throws. Rollback then removes the golem and puts back only
                    // the blocks recorded in removed.
                    if (!blocks.RemoveForPriming(parts[i], false, true)) throw new InvalidOperationException("Snow golem pattern changed during construction");
                    removed.Add(i);
                }
                foreach (var b in parts) {
                    GetComponent<MinecraftTerrainParticles>()?.Emit(new MinecraftBlockWorld.Target{itemId=b.blockId,placed=b,
                        bounds=new Bounds(MinecraftBlockWorld.CellOrigin(b.cell)+Vector3.one*motor.unitsPerBlock/2,Vector3.one*motor.unitsPerBlock)}, true);
                    MinecraftAudio.PlayBlock(b.blockId,"break",b.transform.position);
                }
            } catch (Exception ex) {
                if(golem != null)Remove(golem.GetComponent<MinecraftNpcHealth>());
                foreach (int index in removed)blocks.PlaceFromFalling(cells[index],ids[index],states[index]);
                Debug.LogError("Snow golem construction restored: "+ex);
            } finally {
                buildingSnowGolem = false;
            }
            // Returns true once a pattern matched, including after a rollback.
            return true;
        }
        return false;
    }
    /// <summary>
    /// While a linked crystal exists, the dragon heals 1 every 10 ticks. A removed crystal clears
    /// the link.
    /// </summary>
    void TickDragonCrystals(Actor a) {
        if (a.nearestCrystal != null) {
            if (a.nearestCrystal.removed) a.nearestCrystal=null;
            else if(a.age%10==0)a.health.Heal(1);
        }
        // On a one-in-ten chance per tick, search a sixteen-block box inflated by 64 blocks on every axis.
        if(UnityEngine.Random.Range(0,10)==0){
            float scale = motor.unitsPerBlock;
            var search = new Bounds(a.health.FeetPosition+Vector3.up*4*scale,new Vector3(16,8,16)*scale);
            // Expand adds 64 blocks to each full dimension, so the 16 by 8 by 16 box becomes 80 by
            // 72 by 80. If no crystal is found, the link becomes null.
            search.Expand(64*scale);
            a.nearestCrystal = GetComponent<MinecraftEndCrystals>()?.Nearest(a.health.FeetPosition,search);
        }
    }

    /// <summary>
    /// partial blends between ticks. The beam is created on first use and hidden while there is no
    /// live link.
    /// </summary>
    void RenderDragonCrystal(Actor a, float partial) {
        if (a.definition.id != "minecraft:ender_dragon") return;
        if (a.health.IsDead || a.nearestCrystal==null || a.nearestCrystal.removed) {
            if(a.crystalBeam!=null)a.crystalBeam.SetActive(false);
            return;
        }
        if (a.crystalBeam==null)a.crystalBeam=new MinecraftCrystalBeam(a.health.transform);
        float scale=motor.unitsPerBlock;var crystal=a.nearestCrystal;
        Vector3 origin=a.health.transform.position+Vector3.up*2*scale;
        Vector3 target=crystal.Position+Vector3.up*(2+MinecraftEndCrystals.Bob(crystal.time+partial))*scale;
        a.crystalBeam.Present(origin,target,a.age-1+partial,scale);
    }

    /// <summary>
    /// Every available dragon linked to this crystal takes 10 explosion damage. The finally block
    /// clears dragonCrystalDamage and the link even if the damage call throws.
    /// </summary>
    public void EndCrystalDestroyed(MinecraftEndCrystals.Crystal crystal, MinecraftNpcHealth attacker, bool player) {
        foreach(var a in actors)if(a.definition.id=="minecraft:ender_dragon"&&a.health!=null&&a.health.IsAvailable){
            if(a.nearestCrystal==crystal){
                a.dragonCrystalDamage=true;
                try{a.health.DamageByType(10,crystal.Position,"minecraft:explosion",player,attacker);}
                finally{a.dragonCrystalDamage=false;a.nearestCrystal=null;}
                if(a.crystalBeam!=null)a.crystalBeam.SetActive(false);
            }
            // A player within 64 blocks of the destroyed crystal redirects a circling dragon above the player.
            if(a.DragonPhase == 0 && BossPlayerAvailable
               && (transform.position-crystal.Position).sqrMagnitude<4096*motor.unitsPerBlock*motor.unitsPerBlock){
                SetDragonPhase(a,1);
                a.dragonDestination=transform.position+Vector3.up*8*motor.unitsPerBlock;
            }
        }
    }

    /// <summary>
    /// Creates an Endermite at the original teleported player's feet and orientation while mobs are enabled
    /// and the difficulty is not peaceful.
    /// </summary>
    public GameObject SpawnPearlEndermite(Vector3 originalPlayerFeet, Quaternion originalPlayerRotation) {
        // Returns null when mobs are off, in Peaceful, or when Summon throws a
        // MinecraftCommandException.
        if(!active||stats.difficulty==MinecraftPlayerStats.Difficulty.Peaceful||!MinecraftCommandRules.GetBool("spawn_mobs"))return null;
        try{
            var created=Summon("minecraft:endermite",originalPlayerFeet,false,"temperate");created.transform.rotation=originalPlayerRotation;
            var endermite=FindActor(created.GetComponent<MinecraftNpcHealth>());endermite.health.arthropod=true;ResetInterpolation(endermite);return created;
        }catch(MinecraftCommandException){return null;}
    }

    /// <summary>
    /// Returns true only when the endermite was removed, so the caller can stop processing it.
    /// </summary>
    bool TickEndermite(Actor a) {
        if (a.definition.id != "minecraft:endermite") return false;
        a.health.arthropod=true;
        // Because of short-circuiting, the lifetime counter advances only for non-persistent
        // endermites. These are removed after 2400 ticks.
        if(!a.EndermitePersistent&&!a.health.PersistenceRequired&&++a.endermiteLife>=2400){Remove(a.health);return true;}
        // Two portal particles per tick at random points within the body bounds.
        var box=a.health.BodyBounds;float blockScale=motor.unitsPerBlock;
        for(int i=0;i<2;i++){
            Vector3 origin=new Vector3(box.center.x+(UnityEngine.Random.value-.5f)*box.size.x,box.min.y+UnityEngine.Random.value*box.size.y,box.center.z+(UnityEngine.Random.value-.5f)*box.size.z);
            MinecraftVisualEffects.SourceParticle("portal",origin,new Vector3((UnityEngine.Random.value-.5f)*2,-UnityEngine.Random.value,(UnityEngine.Random.value-.5f)*2)*blockScale);
        }
        return false;
    }

    public static bool IsFertileMount(string id) => id == "minecraft:horse" || id == "minecraft:donkey" || id == "minecraft:camel" || id == "minecraft:strider";
    static bool UndeadHorse(string id) => id == "minecraft:skeleton_horse" || id == "minecraft:zombie_horse";
    /// <summary>
    /// Builds 15 empty storage slots. initialize only controls whether the horse variant and
    /// markings are rolled.
    /// </summary>
    void InitializeRideable(Actor a, bool initialize) {
        if (!IsRideableAnimal(a.definition.id)) return;
        a.mountStorage = Enumerable.Range(0, 15).Select(_ => new MinecraftItemStack()).ToArray();
        a.mountSpeed = a.definition.speed;
        // Non-horse entities keep jump strength at its base 0.7.
        a.mountJumpStrength = 0.7f;
        string mount = a.definition.id;
        if (IsEquine(mount)) {
            // Health is 15 plus 0 to 7 plus 0 to 8, which gives 15 to 30. Jump is 0.4 plus three
            // rolls times 0.2, which gives 0.4 to 1.0.
            float health = 15 + UnityEngine.Random.Range(0, 8) + UnityEngine.Random.Range(0, 9);
            a.mountJumpStrength = 0.4f + (UnityEngine.Random.value + UnityEngine.Random.value + UnityEngine.Random.value) * 0.2f;
            if (mount == "minecraft:horse") {
                // Horse speed is between 0.1125 and 0.3375.
                a.mountSpeed = (0.45f + (UnityEngine.Random.value + UnityEngine.Random.value + UnityEngine.Random.value) * 0.3f) * 0.25f;
                if (initialize) { a.mountVariant = UnityEngine.Random.Range(0, 7); a.horseMarkings = UnityEngine.Random.Range(0, 5); }
            }
            // Chested animals overwrite the rolled speed and jump.
            if (IsChestedAnimal(mount)) { a.mountSpeed = 0.175f; a.mountJumpStrength = 0.5f; }
            if (mount == "minecraft:skeleton_horse") { health = 15; a.mountSpeed = 0.2f; }
            if (mount == "minecraft:zombie_horse") {
                health = 25;
                // Zombie horse speed is 9 to 12 divided by 42.16, about 0.213 to 0.285. Jump is
                // 0.5 to 0.7.
                a.mountSpeed = (9 + UnityEngine.Random.value + UnityEngine.Random.value + UnityEngine.Random.value) / 42.16f;
                a.mountJumpStrength = 0.5f + (UnityEngine.Random.value + UnityEngine.Random.value + UnityEngine.Random.value) / 15f;
            }
            a.health.SetMaxHealth(health);
            // Healing after raising the maximum makes the mount spawn at full health.
            a.health.Heal(health);
        }
        if (IsCamel(mount)) {
            // Camel jump strength is one constant value.
            a.mountTamed = true;a.mountJumpStrength = 0.42f;
            // The camel's pose and idle timers start at fixed values, with the idle end between 80
            // and 119 ticks.
            a.camelLastPoseTick = -53; a.camelPoseDelay = 400; a.camelIdleUntil = UnityEngine.Random.Range(80, 120);
        }
        if (mount == "minecraft:strider") a.mountTamed = true;
    }
}
