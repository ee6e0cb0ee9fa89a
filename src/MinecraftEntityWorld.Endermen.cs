/*
 * Runs special mob behaviour for this world: enderman teleporting, block carrying, rain damage and
 * loot, plus facing, head turning and footstep vibrations for special mobs, golden-dandelion age
 * locking, and amphibian setup, feeding and damage reactions. A teleport target is picked at
 * random and then checked step by step against cached floor and ceiling quads, block collision
 * shapes, fluids, listed blocks and other bodies before the actor is moved. The shared `shapes`
 * list is cleared and refilled by each collision query, so every query must finish with it before
 * the next one starts. Floor and ceiling bounds are scanned from the scene once and reused on
 * later calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SchoolMinecraft;
public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    /// <summary>
    /// Picks one candidate and returns whatever TryTeleportEnderman decides; nothing is retried on
    /// failure. With a point, `away` runs from that point (lowered 0.85 blocks) to mid-body, and
    /// the candidate lies 16 blocks along `-away`, i.e. toward the point, jittered ±4 blocks
    /// horizontally and -8..7 vertically (Random.Range with ints excludes the max). Without a point
    /// it lies anywhere in ±32 horizontally and -32..31 vertically. Offsets are in blocks and
    /// scaled by unitsPerBlock.
    /// </summary>
    bool TeleportEnderman(Actor a, Vector3? towards = null)
    {
        if (a.health==null || !a.health.IsAvailable || a.health.IsMounted || motor.World==null) return false;
        float u=motor.unitsPerBlock;
        Vector3 feet=a.health.FeetPosition, candidate;
        if (towards.HasValue)
        {
            Vector3 away=(feet+Vector3.up*a.Height*u*.5f-towards.Value-Vector3.up*.85f*u).normalized;
            candidate=feet+(new Vector3((UnityEngine.Random.value-.5f)*8,UnityEngine.Random.Range(-8,8),(UnityEngine.Random.value-.5f)*8)-away*16)*u;
        }
        else candidate=feet+new Vector3((UnityEngine.Random.value-.5f)*64,UnityEngine.Random.Range(-32,32),(UnityEngine.Random.value-.5f)*64)*u;
        return TryTeleportEnderman(a, candidate);
    }

    public bool TryTeleportEnderman(Actor a, Vector3 candidate)
    {
        if(a==null || !IsEnderman(a) || a.health==null || !a.health.IsAvailable || a.health.IsMounted || motor.World==null) return false;
        float unit=motor.unitsPerBlock;
        // The candidate must stand inside a floor/ceiling column. Its height is then pulled down
        // so a full body fits under the ceiling.
        if(!EndermanSchoolColumn(candidate,out float floorTop,out float ceilingBottom)) return false;
        candidate.y=Mathf.Min(candidate.y, ceilingBottom-a.definition.height*unit);
        // After that clamp, a candidate more than 0.003 units under the floor means the column is
        // too low for the body.
        if(candidate.y<floorTop-.003f) return false;
        DVec cb=motor.ToBlocks(candidate);
        // At or below -192 the downward search column would be empty or inverted, so such targets
        // are refused.
        if(cb.y<=-192) return false;
        DBox column=new DBox(new DVec(cb.x-.001,-192,cb.z-.001), new DVec(cb.x+.001,cb.y+.001,cb.z+.001));
        shapes.Clear(); motor.World.GetShapes(column,shapes);
        double support=double.NegativeInfinity;
        // The support is the highest collision top at or below the candidate whose footprint
        // strictly contains its x/z. Example: over a slab top at 69.5 and a block top at 69 with
        // the candidate at 70.4, the support is 69.5.
        foreach(var s in shapes){DBox b=s;if(b.max.y<=cb.y+.001&&b.max.y>support&&cb.x>b.min.x&&cb.x<b.max.x&&cb.z>b.min.z&&cb.z<b.max.z)support=b.max.y;}
        // Refused when nothing is underneath, when the support lies below the school floor, or
        // when a body standing on it would poke through the ceiling.
        if(double.IsNegativeInfinity(support)||support*unit<floorTop-.003f||support*unit+a.definition.height*unit>ceilingBottom+.001f) return false;
        candidate.y=(float)(support*unit);
        DVec c=motor.ToBlocks(candidate);
        // The 0.6-wide, 2.9-tall body box starts 0.00001 above the feet, so the surface it stands
        // on does not count as an overlap.
        DBox body=new DBox(c+new DVec(-.3,.00001,-.3),c+new DVec(.3,2.9,.3));
        shapes.Clear(); motor.World.GetShapes(body,shapes);
        foreach(var shape in shapes) if(body.Intersects(shape)) return false;
        Bounds bounds=new Bounds(candidate+Vector3.up*a.Height*unit*.5f,new Vector3(.6f,a.Height,.6f)*unit);
        if(SampleMobFluid(bounds).kind!=null) return false;
        MinecraftBlockWorld world=GetComponent<MinecraftBlockWorld>();
        var fluids=GetComponent<MinecraftFluids>();
        // The cell just under the feet is checked. Standing on a listed block or in water rejects
        // the spot.
        Vector3Int far=MinecraftBlockWorld.WorldCell(candidate-Vector3.up*.001f);
        MinecraftPlacedBlock farBlock=world.BlockAt(far);
        if((farBlock!=null && EndermanForbiddenTeleportBlock(farBlock.blockId))||(fluids!=null && fluids.At(far).kind=="minecraft:water")) return false;
        // Taking 0.001 off the max keeps a bound that ends exactly on a cell face from also
        // covering the next cell.
        Vector3Int min=MinecraftBlockWorld.WorldCell(bounds.min), max=MinecraftBlockWorld.WorldCell(bounds.max-Vector3.one*.001f);
        for(int x=min.x;x<=max.x;x++)for(int y=min.y;y<=max.y;y++)for(int z=min.z;z<=max.z;z++){
            var block=world.BlockAt(new Vector3Int(x,y,z)); if(block!=null && EndermanForbiddenTeleportBlock(block.blockId)) return false;
        }
        if(bounds.Intersects(PlayerBounds())) return false;
        // Any other available NPC whose body overlaps the new bounds blocks the teleport. The
        // actor's own body is skipped.
        foreach(var other in MinecraftNpcHealth.All) if(other!=a.health&&other!=null&&other.IsAvailable&&bounds.Intersects(other.BodyBounds)) return false;

        Vector3 from=a.health.FeetPosition;
        a.health.TeleportFeet(candidate);
        // Velocity, fall distance, fluid state and path are cleared so nothing from the old
        // position carries over. The wander target becomes the destination.
        a.motionReady=false; a.vertical=a.vx=a.vz=a.fallDistance=0; a.grounded=true; a.FluidKind=null; a.FluidDepth=0; a.pathAge=0; a.corners=null; a.wander=candidate;
        ResetInterpolation(a);
        MinecraftAudio.PlayAt("entity.enderman.teleport", from, 1, 1);
        MinecraftAudio.PlayAt("entity.enderman.teleport", candidate, 1, 1);
        var fx=GetComponent<MinecraftVisualEffects>();
        // Sixteen portal particles are spaced evenly from start to destination (i/15 runs 0..1),
        // each at a random height within the body.
        for(int i=0;i<16;i++) fx?.Emit(Vector3.Lerp(from,candidate,i/15f)+Vector3.up*UnityEngine.Random.Range(0,a.Height)*unit,"portal",2);
        MinecraftSculk.Emit(10,from,false,source:a.health);
        return true;
    }

    /// <summary>
    /// The first call scans every MeshCollider, including inactive ones, and keeps flat four-vertex
    /// quads named floor or ceiling (any case) that are not triggers and not inside placed blocks.
    /// The flag is set before the scan, so it runs once even if it finds nothing. Then each
    /// footprint sample needs a floor under it and a ceiling above that floor. The column is the
    /// highest floor and the lowest ceiling across all samples, and it passes only if the gap is at
    /// least 2.9 blocks. Example, one unit per block: floor 0 and ceiling 3 pass, ceiling 2.8
    /// fails.
    /// </summary>
    bool EndermanSchoolColumn(Vector3 candidate, out float floor, out float ceiling)
    {
        if(!endermanSchoolBoundsCaptured)
        {
            endermanSchoolBoundsCaptured=true;
            foreach(var c in UnityEngine.Object.FindObjectsOfType<MeshCollider>(true))
            {
                string name=c.name.ToLowerInvariant();
                if(name!="floor"&&name!="ceiling") continue;
                if(c.isTrigger||c.sharedMesh==null||c.sharedMesh.vertexCount!=4||c.GetComponentInParent<MinecraftPlacedBlock>()!=null) continue;
                var vertices=c.sharedMesh.vertices;
                var b=new Bounds(c.transform.TransformPoint(vertices[0]),Vector3.zero);
                for(int i=1;i<vertices.Length;i++)b.Encapsulate(c.transform.TransformPoint(vertices[i]));
                // Keeps only horizontal quads: at most 0.01 thick in y, with real extent in x and
                // z.
                if(b.size.y>.01f||b.size.x<.01f||b.size.z<.01f) continue;
                if(name=="floor") endermanSchoolFloors.Add(b);else endermanSchoolCeilings.Add(b);
            }
        }
        floor=float.NegativeInfinity; ceiling=float.PositiveInfinity;
        float half=.3f*motor.unitsPerBlock;
        foreach(var sample in EndermanInteriorSamples)
        {
            // Sample coordinates 0 and 1 map to the footprint edges at ±0.3 blocks from the
            // candidate.
            var p=candidate+new Vector3((sample.x-.5f)*2*half,0,(sample.y-.5f)*2*half);
            float f=float.NegativeInfinity,c=float.PositiveInfinity;
            foreach(var b in endermanSchoolFloors)
                if(p.x>=b.min.x-.001f && p.x<=b.max.x+.001f && p.z>=b.min.z-.001f && p.z<=b.max.z+.001f) f=Mathf.Max(f,b.center.y);
            if(float.IsNegativeInfinity(f))return false;
            foreach(var b in endermanSchoolCeilings)
                if(b.center.y>f && p.x>=b.min.x-.001f && p.x<=b.max.x+.001f && p.z>=b.min.z-.001f && p.z<=b.max.z+.001f) c=Mathf.Min(c,b.center.y);
            if(float.IsPositiveInfinity(c))return false;
            floor=Mathf.Max(floor,f); ceiling=Mathf.Min(ceiling,c);
        }
        return ceiling-floor>=2.9f*motor.unitsPerBlock;
    }

    /// <summary>
    /// A block is listed if it carries the catalog tag or matches one of the explicit ids.
    /// </summary>
    static bool EndermanForbiddenTeleportBlock(string id) => MinecraftBlockCatalog.HasTag(id,"enderman_does_not_teleport_to") || id=="minecraft:fire" || id=="minecraft:soul_fire" || id=="minecraft:powder_snow" || id=="minecraft:lava_cauldron" || id=="minecraft:magma_block" || id=="minecraft:cactus" || id=="minecraft:sweet_berry_bush" || id=="minecraft:bedrock" || id=="minecraft:pointed_dripstone" || id=="minecraft:wither_rose" || id=="minecraft:campfire" || id=="minecraft:soul_campfire";

    public void TriggerEndermanRainDamage(MinecraftNpcHealth entity)
    {
        var a = SpecialActor(entity);
        // Comparing against `age` limits rain damage to one hit per age value, however often this
        // is called.
        if (a == null || !IsEnderman(a) || a.endermanRainTick == a.age) return;
        a.endermanRainTick = a.age;
        DamageWetEnderman(a);
    }

    void DamageWetEnderman(Actor a)
    {
        var health = a.health;
        // When the drown damage call returns false, the enderman teleports to a random spot with a
        // 9-in-10 chance.
        if (!health.DamageByType(1f,null,"drown",false) && UnityEngine.Random.Range(0,10)!=0) TeleportEnderman(a);
    }

    void TakeEndermanBlock(Actor a)
    {
        var world=GetComponent<MinecraftBlockWorld>();float u=motor.unitsPerBlock;Vector3 pos=a.health.FeetPosition/u;
        // Target cell: up to two blocks either way in x and z, and zero to two blocks above the
        // feet. Only blocks tagged enderman_holdable can be taken.
        Vector3Int cell=new Vector3Int(Mathf.FloorToInt(pos.x-2+UnityEngine.Random.value*4),Mathf.FloorToInt(pos.y+UnityEngine.Random.value*3),Mathf.FloorToInt(pos.z-2+UnityEngine.Random.value*4));
        var block=world.BlockAt(cell); if(block==null || !MinecraftBlockCatalog.HasTag(block.blockId,"enderman_holdable")) return;
        Vector3 from=new Vector3(Mathf.Floor(pos.x)+.5f,cell.y+.5f,Mathf.Floor(pos.z)+.5f)*u, target=(Vector3)cell*u+Vector3.one*.5f*u;
        Vector3 delta=target-from;int hitCount;
        while((hitCount=Physics.RaycastNonAlloc(from,delta.normalized,sightHits,delta.magnitude+.001f,-1,QueryTriggerInteraction.Collide))==sightHits.Length)Array.Resize(ref sightHits,sightHits.Length*2);
        float near=float.PositiveInfinity;Collider first=null;
        for(int i=0;i<hitCount;i++)
        {
            var collider=sightHits[i].collider;
            // The nearest hit is found while ignoring the mob's own colliders and every NPC
            // collider.
            if(motor.IsSelf(collider)||collider.GetComponentInParent<MinecraftNpcHealth>()!=null||sightHits[i].distance>=near)continue;
            near=sightHits[i].distance;first=collider;
        }
        // If something nearer than the target belongs to a different placed block, the line of
        // sight is blocked. A ray with no remaining hits is accepted.
        if(first!=null && first.GetComponentInParent<MinecraftPlacedBlock>()!=block)return;
        string id=block.blockId;
        // The carried block is recorded only after removal succeeds, so a failed removal leaves
        // the enderman empty-handed.
        if(!world.RemoveForPriming(block,false,true))return;
        a.EndermanCarriedBlock=id;
        a.EndermanCarriedState=MinecraftBlockCatalog.State(id);
        MinecraftSculk.Emit(12,target,false,source:a.health);
    }

    void PlaceEndermanBlock(Actor a)
    {
        var world=GetComponent<MinecraftBlockWorld>();float u=motor.unitsPerBlock;Vector3 pos=a.health.FeetPosition/u;
        // The target cell lies within about a block horizontally and up to two blocks up, and must
        // be empty.
        Vector3Int cell=new Vector3Int(Mathf.FloorToInt(pos.x-1+UnityEngine.Random.value*2),Mathf.FloorToInt(pos.y+UnityEngine.Random.value*2),Mathf.FloorToInt(pos.z-1+UnityEngine.Random.value*2));
        if(world.BlockAt(cell)!=null)return;
        var below=world.BlockAt(cell+Vector3Int.down);
        // A placed block underneath must be a full cube and not bedrock.
        if(below!=null && (below.blockId=="minecraft:bedrock" || !EndermanFullCube(below)))return;
        // With no placed block below, every support sample 0.002 above the cell bottom must touch
        // a collision shape within 0.005 below it. A single miss cancels the placement.
        if(below==null)
        {
            Vector3 origin=MinecraftBlockWorld.CellOrigin(cell);
            foreach(var sample in EndermanSupportSamples)
            {
                Vector3 point=origin+new Vector3(sample.x,.002f,sample.y)*u;
                DVec foot=motor.ToBlocks(point), p=foot+new DVec(-.001,-.005,-.001);
                DBox support=new DBox(p,foot+new DVec(.001,0,.001));shapes.Clear();motor.World.GetShapes(support,shapes);
                bool found=false;foreach(var shape in shapes) if(support.Intersects(shape)) found=true;
                if(!found)return;
            }
        }
        Bounds placement=new Bounds(MinecraftBlockWorld.CellOrigin(cell)+Vector3.one*u*.5f,Vector3.one*u);
        if(placement.Intersects(PlayerBounds()))return;
        foreach(var other in MinecraftNpcHealth.All) if(other!=null&&other!=a.health&&other.IsAvailable&&placement.Intersects(other.BodyBounds))return;
        var boxes=MinecraftBlockCatalog.GetCollisionBoxes(a.EndermanCarriedBlock,a.EndermanCarriedState);
        if(!world.CanPlace(cell,boxes,true))return;
        // The carried block is cleared only when placement succeeds, so a failed attempt keeps it
        // for later.
        if(!world.PlaceFromFalling(cell,a.EndermanCarriedBlock,a.EndermanCarriedState))return;
        a.EndermanCarriedBlock=null;a.EndermanCarriedState=null;
        MinecraftSculk.Emit(13,placement.center,false,source:a.health);
    }

    static bool EndermanFullCube(MinecraftPlacedBlock block)
    {
        // One collision box alone must cover the whole unit cube. Several boxes that cover it only
        // together do not count.
        foreach(var b in MinecraftBlockCatalog.GetCollisionBoxes(block.blockId,block.state)) if(b.min.x<=0&&b.min.y<=0&&b.min.z<=0&&b.max.x>=1&&b.max.y>=1&&b.max.z>=1)return true;
        return false;
    }

    void MoveSpecialMob(Actor a,Vector3 desired,float speed,Vector3? look=null)
    {
        // Flattened to horizontal and capped at length 1. When physics owns the motion, both the
        // request and stored velocity are zeroed.
        desired.y=0;if(desired.sqrMagnitude>1)desired.Normalize();
        if(a.health.PhysicsOwnsMotion){desired=Vector3.zero;a.vertical=a.vx=a.vz=0;}
        // Multiplier 1 + 0.2·(speed+1) − 0.15·(slowness+1), never below 0. Example: speed
        // amplifier 1 and slowness amplifier 0 give 1 + 0.4 − 0.15 = 1.25.
        speed*=Mathf.Max(0,1+.2f*(a.health.Amplifier("speed")+1)-.15f*(a.health.Amplifier("slowness")+1));
        Vector3 motion=Move(a,desired,speed,false);
        Vector3 direction=desired;
        // The body turns toward the look point when standing still or chasing a special target,
        // otherwise along the movement. Wardens turn at most 45° per call, other mobs 90°.
        if(look.HasValue&&(desired.sqrMagnitude<1e-8f||HasSpecialTarget(a))) direction=look.Value-a.health.FeetPosition;
        direction.y=0;
        if(direction.sqrMagnitude>1e-8f) a.health.transform.rotation=Quaternion.RotateTowards(a.health.transform.rotation,Quaternion.LookRotation(direction),IsWarden(a)?45:90);
        a.body.rotation=Quaternion.identity;

        Vector3 toTarget=look.HasValue ? look.Value-a.health.FeetPosition : Vector3.zero;
        // Head yaw is measured from the body's facing, clamped to ±75°, and eased 30° per call.
        float yaw=look.HasValue ? Mathf.Clamp(Mathf.DeltaAngle(a.health.transform.eulerAngles.y,Mathf.Atan2(toTarget.x,toTarget.z)*Mathf.Rad2Deg),-75,75) : 0;
        a.headYaw=Mathf.MoveTowardsAngle(a.headYaw,yaw,30);

        // The target's eye is used when there is a special target. A look point equal to this
        // component's position is lifted by the player eye height. Without a look point, the mob's
        // own feet are used.
        Vector3 eye=HasSpecialTarget(a)?SpecialTargetEye(a.specialPlayerTarget,a.specialTarget):(look.HasValue && look.Value==(Vector3)transform.position ? transform.position+Vector3.up*motor.EyeHeight*motor.unitsPerBlock : look ?? a.health.FeetPosition);
        // The mob's own eye sits at 2.55 blocks for endermen and 85% of body height for other
        // mobs.
        Vector3 eyes=a.health.FeetPosition+Vector3.up*(IsEnderman(a)?2.55f:a.Height*.85f)*motor.unitsPerBlock;
        Vector3 toEye=eye-eyes;
        float pitch=look.HasValue?-Mathf.Atan2(toEye.y,new Vector2(toEye.x,toEye.z).magnitude)*Mathf.Rad2Deg:0;
        a.specialHeadPitch=Mathf.MoveTowardsAngle(a.specialHeadPitch,Mathf.Clamp(pitch,-90,90),30);
        if(a.grounded&&a.FluidKind==null)
        {
            // Horizontal travel in blocks, times 0.6, builds toward a step. The interval is 0.55
            // for wardens and 1 for other mobs. The modulo keeps the remainder: 1.3 with interval
            // 1 emits one step and keeps 0.3.
            a.stepDistance+=new Vector2(motion.x,motion.z).magnitude/motor.unitsPerBlock*.6f;
            float stepInterval=IsWarden(a)?.55f:1;
            if(a.stepDistance>=stepInterval)
            {
                a.stepDistance%=stepInterval;
                if(IsWarden(a)) WardenSound(a,"step",10);
                else
                {
                    var ground=GetComponent<MinecraftBlockWorld>().BlockAt(MinecraftBlockWorld.WorldCell(a.health.FeetPosition-Vector3.up*.001f));
                    // Non-warden steps emit a vibration unless the block underfoot is tagged
                    // dampens_vibrations.
                    if(ground==null || !MinecraftBlockCatalog.HasTag(ground.blockId,"dampens_vibrations")) MinecraftSculk.Emit(1,a.health.FeetPosition,false,source:a.health);
                }
            }
        }
    }

    void DropWardenEndermanLoot(Actor a)
    {
        if(IsWarden(a))Drop(a,"sculk_catalyst",1);
        else if(IsEnderman(a))
        {
            // Looting comes from the held item, and only counts when a player hit the enderman
            // recently.
            int looting=a.health.RecentlyHitByPlayer ? inventory.Held.GetEnchantment("looting") : 0;
            // Pearls: 0 or 1, plus floor(random·looting + 0.5). Example: looting 3 with random 0.4
            // gives floor(1.7) = 1 extra.
            Drop(a,"ender_pearl",UnityEngine.Random.Range(0,2)+Mathf.FloorToInt(UnityEngine.Random.value*looting+.5f));
            if(a.EndermanCarriedBlock!=null)
            {
                // The carried block's drops are rolled with a silk-touch diamond axe, so loot
                // rules that test for silk touch apply.
                var tool=new MinecraftItemStack("diamond_axe",1);tool.enchantments["minecraft:silk_touch"]=1;
                foreach(var drop in MinecraftBlockLoot.GetDrops(a.EndermanCarriedBlock,tool,a.EndermanCarriedState)) if(!drop.IsEmpty)MinecraftDroppedItem.SpawnAt(inventory,drop,a.health.FeetPosition+Vector3.up*motor.unitsPerBlock*.5f,10);
                a.EndermanCarriedBlock=null;a.EndermanCarriedState=null;
            }
        }
    }

    public static bool IsAmphibian(string id)
    {
        return id=="minecraft:axolotl" || id=="minecraft:frog" || id=="minecraft:tadpole" || id=="minecraft:turtle" || id=="minecraft:dolphin";
    }

    static bool IsBucketAnimal(string id)
    {
        return IsFish(id) || id=="minecraft:axolotl" || id=="minecraft:tadpole";
    }

    bool TryAgeLock(Actor a,int slot)
    {
        string id=a.definition.id;
        // Applies only to babies or tadpoles. Zombie babies, piglins, villagers and undead horses
        // are excluded, as is any mob still showing the lock particles. The held item must be a
        // golden dandelion.
        if((!a.IsBaby && id!="minecraft:tadpole") || a.zombieBaby || id=="minecraft:piglin" || id=="minecraft:villager" || UndeadHorse(id) || a.ageLockParticleTicks>0 || inventory.GetSlot(slot).id!="minecraft:golden_dandelion")return false;
        a.ageLocked=!a.ageLocked;
        if(id=="minecraft:tadpole")a.tadpoleAge=0;
        else a.growingAge=id=="minecraft:sniffer"?-48000:-24000;
        a.ageLockParticleTicks=40;
        // Locking makes the mob persistent. Unlocking leaves that flag as it was.
        if(a.ageLocked)a.health.PersistenceRequired=true;
        if(!manager.isCreative)inventory.Remove(slot,1);
        motor.TriggerSwing();MinecraftAudio.PlayAt("item.golden_dandelion."+(a.ageLocked?"use":"unuse"),a.health.FeetPosition);
        return true;
    }

    void TickAgeLockParticles(Actor a)
    {
        if(a.ageLockParticleTicks<=0)return;
        // A particle is emitted on every even tick, 20 over the 40-tick run. Locked mobs get
        // theirs 0.2 blocks higher.
        if(a.ageLockParticleTicks%2==0)
        {
            var b=a.health.BodyBounds;
            float width=b.size.x,height=b.size.y;
            Vector3 position=a.health.FeetPosition+new Vector3(UnityEngine.Random.Range(-width,width),height+UnityEngine.Random.Range(-.2f,.2f)*height+(a.ageLocked?.2f*motor.unitsPerBlock:0),UnityEngine.Random.Range(-width,width));
            MinecraftVisualEffects.SourceParticle(a.ageLocked?"pause_mob_growth":"reset_mob_growth",position,Vector3.zero,0,null,1,null,false,false);
        }
        a.ageLockParticleTicks--;
    }

    static bool AmphibianFood(string id,string food)
    {
        if(id=="minecraft:axolotl")return food=="minecraft:tropical_fish_bucket";
        if(id=="minecraft:frog" || id=="minecraft:tadpole")return food=="minecraft:slime_ball";
        if(id=="minecraft:turtle")return food=="minecraft:seagrass";
        return id=="minecraft:dolphin" && (food=="minecraft:cod" || food=="minecraft:salmon" || food=="minecraft:tropical_fish" || food=="minecraft:pufferfish");
    }

    void InitializeAmphibian(Actor a,bool initialize)
    {
        if(!IsAmphibian(a.definition.id))return;
        // Every amphibian except the frog is aquatic. Moisture starts at 6000 for axolotls and
        // 2400 for the rest.
        a.health.aquatic=a.definition.id!="minecraft:frog";
        a.amphibianMoisture=a.definition.id=="minecraft:axolotl"?6000:2400;
        a.turtleHome=a.health.FeetPosition;
        // Variant and dolphin baby status are rolled only on first initialization, so reloading
        // keeps stored values.
        if(initialize && a.definition.id=="minecraft:axolotl")a.amphibianVariant=UnityEngine.Random.Range(0,4);
        if(initialize && a.definition.id=="minecraft:dolphin" && UnityEngine.Random.value<.1f)SetBaby(a,true);
    }

    public void SetAmphibianData(Actor a,int? variant=null,int? tadpoleAge=null,bool? ageLocked=null,bool? pregnant=null)
    {
        // Only the arguments that were passed are applied. Null leaves a field unchanged.
        if(a==null || !IsAmphibian(a.definition.id))return;
        if(variant.HasValue)a.amphibianVariant=variant.Value;
        if(tadpoleAge.HasValue)a.tadpoleAge=tadpoleAge.Value;
        if(ageLocked.HasValue)a.ageLocked=ageLocked.Value;
        if(pregnant.HasValue)a.pregnant=pregnant.Value;
    }

    bool TryUseAmphibian(Actor a,int slot)
    {
        if(!IsAmphibian(a.definition.id))return false;
        var held=inventory.GetSlot(slot);
        if(a.definition.id=="minecraft:tadpole" && held.id=="minecraft:golden_dandelion")return TryAgeLock(a,slot);
        // From here on the method returns true even if nothing was fed, so the interaction is
        // consumed.
        if(!AmphibianFood(a.definition.id,held.id))return false;
        bool fed=false;
        if(a.definition.id=="minecraft:tadpole" && !a.ageLocked)
        {
            // A tadpole gains 10% of its remaining age to 24000, rounded down to a multiple of 20.
            // Example: age 4000 leaves 20000; 20000/20·0.1 = 100, times 20 adds 2000, giving 6000.
            a.tadpoleAge+=(int)(Math.Max(0,24000-a.tadpoleAge)/20*.1f)*20;fed=true;
        }
        else if(a.IsBaby){FeedBabyAge(a,(int)(-a.growingAge/20*.1f));fed=true;}
        else if(a.definition.id=="minecraft:dolphin"){a.dolphinPlayTime=600;fed=true;Sound(a,"eat");}
        else if(!a.pregnant && a.growingAge==0 && a.animalLoveTicks<=0){BeginAnimalLove(a);fed=true;}
        if(fed){
            bool bucketChange=held.id=="minecraft:tropical_fish_bucket";
            // Outside creative, one item is used. A tropical fish bucket comes back as a water
            // bucket, in the same slot if it emptied, otherwise added to the inventory.
            if(!manager.isCreative){inventory.Remove(slot,1);if(bucketChange){
                if(inventory.GetSlot(slot).IsEmpty)inventory.SetSlot(slot,new MinecraftItemStack("water_bucket",1));
                else inventory.Add(new MinecraftItemStack("water_bucket",1));
            }}
            MinecraftVisualEffects.SourceParticle("happy_villager",a.health.HitBounds.center,Vector3.zero,0,null,1,null,false,false);
            motor.TriggerSwing();
        }
        return true;
    }

    void AmphibianDamaged(Actor a,MinecraftNpcHealth attacker,bool player,float damage)
    {
        string id=a.definition.id;
        // An attacked axolotl in water that is alive and not already playing dead has a 1-in-3
        // chance to play dead. This needs a 0..2 roll below the damage, or health under half.
        if(id=="minecraft:axolotl" && a.FluidKind=="water" && a.playDeadTicks==0 && a.health.Health>0 && UnityEngine.Random.Range(0,3)==0 && (UnityEngine.Random.Range(0,3)<damage || a.health.Health<a.health.MaxHealth*.5f) && (attacker!=null || player)){
            a.playDeadTicks=200;a.health.GiveEffect("regeneration",200);a.waterEnemy=null;
        }
        if(id=="minecraft:dolphin" && !a.IsBaby && (attacker!=null || player)){
            // Every adult dolphin in `actors` within 16 blocks (256 is 16 squared) adopts the
            // attacker as its water enemy and pauses hunting for 400 ticks.
            foreach(var other in actors) if(other.definition.id==id && !other.IsBaby && (other.health.FeetPosition-a.health.FeetPosition).sqrMagnitude<256*motor.unitsPerBlock*motor.unitsPerBlock){other.waterEnemy=attacker;other.waterEnemyPlayer=player;other.huntPause=400;}
        }
    }
}
