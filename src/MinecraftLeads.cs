/*
 * Keeps leads that tie a child (a mob or boat) to a holder (the player, another mob, a boat or a
 * fence knot). It turns player input into tying, moving, untying and shearing leads, then
 * simulates and draws each one. TryUse, TryInteractNpc and TryAttack change the links dictionary
 * only through Attach and Detach, which also create and prune knot objects. Tick is public and
 * must be driven each simulation step: it snaps overstretched leads, applies spring pulls and
 * steers school mobs along NavMesh paths. LateUpdate rebuilds every lead's ribbon mesh from
 * interpolated render positions. Distances are compared in blocks, converted from world units
 * through motor.unitsPerBlock.
 */
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;
using System.Linq;
using System.Collections.Generic;

// Lead networks. Every knot owns its own world position; mobs, boats and fence knots
// may form the same tree. A lead snaps only when the child-to-holder distance
// exceeds its snap distance.
[DefaultExecutionOrder(450)]
public sealed class MinecraftLeads : MonoBehaviour
{
    /// <summary>
    /// Sibling components on this GameObject, looked up again by Resolve on each EnterMode.
    /// </summary>
    MinecraftIntegrationManager manager; MinecraftPlayerController motor; MinecraftInventory inventory;
    MinecraftEntityWorld entities; MinecraftBoats boats; MinecraftBlockWorld world;
    GameObject root; Material material; bool active;
    /// <summary>
    /// Keyed by the child's End.Key, so a child has at most one holder while a holder may hold many
    /// leads.
    /// </summary>
    readonly Dictionary<object,Link> links=new Dictionary<object,Link>();
    readonly Dictionary<Vector3Int,Knot> knots=new Dictionary<Vector3Int,Knot>();
    /// <summary>
    /// Snapshot of links for Tick, because Detach removes entries while the loop runs.
    /// </summary>
    readonly List<Link> pending=new List<Link>();
    /// <summary>
    /// Scratch list for RemoveEmptyKnots, since knots cannot be removed while it is being
    /// enumerated.
    /// </summary>
    readonly List<Knot> staleKnots=new List<Knot>();
    static MinecraftLeads Current => MinecraftIntegrationManager.Instance?.GetComponent<MinecraftLeads>();
    void Awake() { Resolve(); }
    void Resolve()
    {
        manager=GetComponent<MinecraftIntegrationManager>();motor=GetComponent<MinecraftPlayerController>();
        inventory=GetComponent<MinecraftInventory>();entities=GetComponent<MinecraftEntityWorld>();boats=GetComponent<MinecraftBoats>();world=GetComponent<MinecraftBlockWorld>();
    }

    /// <summary>
    /// Sets active and shows the shared parent object of every lead and knot visual, creating it on
    /// first use.
    /// </summary>
    public void EnterMode() { Resolve(); active=true; if(root==null)root=new GameObject("Minecraft leads");root.SetActive(true); }
    /// <summary>
    /// Leads are kept and only hidden, and mobs are freed from leash motion, so re-entering shows
    /// the same leads again.
    /// </summary>
    public void ExitMode() { active=false; foreach(Link held in links.Values)if(held.child.npc!=null)held.child.npc.ReleaseLeashMotion(); if(root!=null)root.SetActive(false); }
    public static bool IsLeashed(MinecraftNpcHealth npc) => npc!=null&&Current!=null&&Current.links.ContainsKey(npc);
    public static MinecraftNpcHealth HolderNpc(MinecraftNpcHealth npc) => npc!=null&&Current!=null&&Current.links.TryGetValue(npc,out Link link)?link.holder.npc:null;
    /// <summary>
    /// Gives null for an npc that is not leashed, otherwise the holder's feet position, which for
    /// the player is this transform.
    /// </summary>
    public static Vector3? HolderPosition(MinecraftNpcHealth npc) => npc!=null&&Current!=null&&Current.links.TryGetValue(npc,out Link link)?Current.Feet(link.holder):default(Vector3?);
    public bool AttachNpc(MinecraftNpcHealth child,MinecraftNpcHealth holder,bool playerHolder=false)
    {
        // With playerHolder the holder argument is ignored; a mob can never hold itself.
        if(child==null||!child.IsAvailable||!playerHolder&&(holder==null||!holder.IsAvailable)||child==holder)return false;
        var childEnd=new End{npc=child};var holderEnd=playerHolder?new End{player=true}:new End{npc=holder};return Attach(childEnd,holderEnd);
    }
    /// <summary>
    /// The player end needs a living, non-spectator player; a boat must still be in boats.Boats; a
    /// knot must still sit on a fence block, so breaking the fence makes Tick drop its leads.
    /// </summary>
    bool Available(End end) { return end!=null&&(end.player?!manager.isSpectator&&!GetComponent<MinecraftPlayerStats>().IsDead:end.npc!=null?end.npc.IsAvailable:end.boat!=null?end.boat.gameObject!=null&&System.Linq.Enumerable.Contains(boats.Boats,end.boat):end.knot!=null&&end.knot.root!=null&&IsFence(end.knot.cell)); }
    /// <summary>
    /// Sizes in blocks: a mob's body bounds, 1.375 for a boat, 0.375 for a knot and 0.6 for the
    /// player.
    /// </summary>
    float Width(End end) { return !end.player?end.npc!=null?end.npc.BodyBounds.size.x/motor.unitsPerBlock:end.boat!=null?1.375f:0.375f:0.6f; }
    float Height(End end) { return !end.player?end.npc!=null?end.npc.BodyBounds.size.y/motor.unitsPerBlock:end.boat!=null?0.5625f:0.5f:(float)motor.Simulation.Height; }
    /// <summary>
    /// A knot's feet are the middle of its cell, 0.375 blocks up.
    /// </summary>
    Vector3 Feet(End end) { return end.player?transform.position:end.npc!=null?end.npc.FeetPosition:end.boat!=null?motor.ToWorld(end.boat.position):MinecraftBlockWorld.CellOrigin(end.knot.cell)+new Vector3(.5f,.375f,.5f)*motor.unitsPerBlock; }
    Vector3 Center(End end) { return Feet(end) + Vector3.up * Height(end) * motor.unitsPerBlock * .5f; }
    float Yaw(End end) { return end.player?transform.eulerAngles.y:end.npc!=null?end.npc.transform.eulerAngles.y:end.boat!=null?end.boat.yaw:0f; }
    /// <summary>
    /// The player and knots are never turned by lead swing.
    /// </summary>
    void Rotate(End end,float degrees)
    {
        if(end.npc!=null)end.npc.transform.rotation=Quaternion.Euler(0f,degrees,0f);
        else if(end.boat!=null)end.boat.yaw=degrees;
    }
    /// <summary>
    /// Simulation velocity as a Vector3; a knot has none and yields zero.
    /// </summary>
    Vector3 Velocity(End end) { SchoolMinecraft.DVec z=end.player?motor.Simulation.velocity:end.npc!=null?entities.LeashVelocity(end.npc):end.boat!=null?end.boat.velocity:default(SchoolMinecraft.DVec);return new Vector3((float)z.x,(float)z.y,(float)z.z); }
    bool Happy(End end) { return end.npc!=null&&end.npc.EntityId=="minecraft:happy_ghast"; }
    /// <summary>
    /// Both limits follow the child only: a happy ghast child stretches to 10 blocks and snaps past
    /// 16, other children at 6 and 12.
    /// </summary>
    float ElasticDistance(End end) { return Happy(end)?10f:6f; }
    float SnapDistance(End end) { return Happy(end)?16f:12f; }
    bool CanAttach(End child,End holder)
    {
        if(!Available(child)||!Available(holder))return false;
        // The player end has a null Key, so two player ends always count as equal here.
        if(child.Key==holder.Key)return false;
        // Compares squared lengths in world units: with 2 units per block, a 12-block limit is 24
        // units, so centres up to 576 squared units apart pass.
        float limit=SnapDistance(child)*motor.unitsPerBlock;return (Center(child)-Center(holder)).sqrMagnitude<=limit*limit;
    }
    bool IsFence(Vector3Int cell) { MinecraftPlacedBlock p=world.BlockAt(cell);return p!=null&&MinecraftBlockCatalog.HasTag(p.blockId,"fences"); }
    /// <summary>
    /// Walks the chain of holders above the new holder. It refuses when the child turns up in that
    /// chain or a key repeats, so leads always form trees.
    /// </summary>
    bool Attach(End child,End holder)
    {
        if(!CanAttach(child,holder))return false;
        End answer=holder;
        var seen=new HashSet<object>();
        // The walk stops at the player, whose Key is null, or at an end that is not itself
        // leashed.
        while(answer.Key!=null&&links.TryGetValue(answer.Key,out var heldLink))
        {
            if(answer.Key==child.Key||!seen.Add(answer.Key))return false;answer=heldLink.holder;
        }
        if(answer.Key==child.Key)return false;
        // A leashed mob is dismounted first so the lead can move it.
        if(child.npc!=null&&child.npc.IsMounted)entities.DismountForLeash(child.npc);
        // Re-tying an already leashed child only swaps its holder and resets swing, keeping its
        // mesh; the old knot is pruned if it held nothing else.
        if(links.TryGetValue(child.Key,out Link old)){old.holder=holder;old.elastic=false;old.angularMomentum=0;RemoveEmptyKnots();return true;}
        if(root==null)EnterMode();
        var link=new Link{child=child,holder=holder,lastChild=Feet(child),lastHolder=Feet(holder)};
        // Each new lead gets its own dynamic mesh under root, while all leads share one material
        // loaded from the MinecraftLeash shader.
        link.visual=new GameObject("26.3 lead");link.visual.transform.SetParent(root.transform,false);link.mesh=new Mesh{name="26.3 lead ribbon"};link.mesh.MarkDynamic();
        link.visual.AddComponent<MeshFilter>().sharedMesh=link.mesh;if(material==null)material=new Material(Resources.Load<Shader>("MinecraftLeash"));link.visual.AddComponent<MeshRenderer>().sharedMaterial=material;
        links[child.Key]=link;return true;
    }
    /// <summary>
    /// Returns quietly for a lead already removed, so calling it twice is harmless.
    /// </summary>
    void Detach(Link link,bool drop,bool sound=false)
    {
        if(!links.Remove(link.child.Key))return;
        // The lead item drops at the child; a child with neither mob nor boat uses the last feet
        // position Tick recorded.
        Vector3 dropPoint=link.child.npc!=null?link.child.npc.FeetPosition:link.child.boat!=null?motor.ToWorld(link.child.boat.position):link.lastChild;
        if(drop)MinecraftDroppedItem.SpawnAt(inventory,new MinecraftItemStack("minecraft:lead"),dropPoint);
        if(link.child.npc!=null)link.child.npc.ReleaseLeashMotion();
        if(link.visual!=null)Destroy(link.visual);if(link.mesh!=null)Destroy(link.mesh);
        if(sound)MinecraftAudio.PlayAt("item.lead.untied",dropPoint);
        RemoveEmptyKnots();
    }
    void RemoveEmptyKnots()
    {
        staleKnots.Clear();
        foreach(Knot knot in knots.Values)
            if(!links.Values.Any(l=>l.holder.knot==knot))staleKnots.Add(knot);
        // A knot is removed as soon as no lead names it as holder, taking its model with it.
        foreach(Knot knot in staleKnots){knots.Remove(knot.cell);if(knot.root!=null)Destroy(knot.root);}staleKnots.Clear();
    }
    /// <summary>
    /// One knot per fence cell, reused by every lead tied there.
    /// </summary>
    Knot GetKnot(Vector3Int cell)
    {
        if(knots.TryGetValue(cell,out Knot knot))return knot;
        knot=new Knot{cell=cell,root=new GameObject("Minecraft lead knot")};knot.root.transform.SetParent(root.transform,false);
        knot.root.transform.position=MinecraftBlockWorld.CellOrigin(cell)+new Vector3(.5f,.375f,.5f)*motor.unitsPerBlock;
        // The knot model's first child is moved to the knot origin.
        var pose=MinecraftEntityModels.Create(knot.root.transform,"leash_knot",motor.unitsPerBlock);if(pose.transform.childCount>0)pose.transform.GetChild(0).localPosition=Vector3.zero;
        knots[cell]=knot;return knot;
    }
    /// <summary>
    /// Moves every player-held lead within a 16-block cube of the new holder onto it and reports
    /// whether any lead moved. It works on a copy of the links.
    /// </summary>
    bool TransferPlayerLeads(End holder)
    {
        bool transferred=false;
        foreach(Link link in links.Values.ToArray())
            if(link.holder.player&&link.child.Key!=holder.Key&&WithinScan(link.child,holder)&&CanAttach(link.child,holder)&&Attach(link.child,holder))transferred=true;
        return transferred;
    }
    /// <summary>
    /// The test is per axis, a cube rather than a sphere.
    /// </summary>
    bool WithinScan(End a,End b) { Vector3 delta=(Center(a)-Center(b))/motor.unitsPerBlock;return Mathf.Abs(delta.x)<=16&&Mathf.Abs(delta.y)<=16&&Mathf.Abs(delta.z)<=16; }

    public bool TryUse(int slot)
    {
        // Input only acts while leads are active, input is not blocked and the player is not a
        // spectator.
        if(!active||manager.InputBlocked||manager.isSpectator)return false;
        var held=inventory.GetSlot(slot);string item=held==null||held.IsEmpty?"":held.id;
        Ray ray=manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        // Reach is the base attack range plus 2 blocks in creative mode.
        float reach=(GetComponent<MinecraftCombat>().BaseAttackRange+(manager.isCreative?2:0))*motor.unitsPerBlock;
        End target=Pick(ray,reach,out Knot knot,out float distance);bool sneaking=MinecraftOptions.GetKey("sneak");
        // Pick returns a null target whenever a knot is hit, so a knot that causes no change falls
        // through to the block check below.
        if(knot!=null)
        {
            var knotEnd=new End{knot=knot};bool changed;
            if(item=="minecraft:shears")changed=Shear(knotEnd,slot);
            else
            {
                changed=TransferPlayerLeads(knotEnd);
                // Clicking a knot with no lead to hand over takes its leads back to the player,
                // unless sneaking.
                if(!changed&&!sneaking)foreach(Link link in links.Values.ToArray())if(link.holder.knot==knot&&CanAttach(link.child,new End{player=true}))changed|=Attach(link.child,new End{player=true});
                if(changed){MinecraftAudio.PlayAt("item.lead.tied",Feet(knotEnd));MinecraftSculk.Emit(10,Feet(knotEnd));}
            }
            if(changed){motor.TriggerSwing();return true;}
        }
        if(target!=null&&TryInteract(target,slot,item,sneaking)){motor.TriggerSwing();return true;}
        // The fence check uses the world's interaction range rather than the entity reach.
        if(target==null&&MinecraftLargeFireball.RaycastSolid(motor,ray,world.EffectiveInteractionRange*motor.unitsPerBlock,out RaycastHit block))
        {
            MinecraftPlacedBlock placed=block.collider.GetComponentInParent<MinecraftPlacedBlock>();
            if(placed==null||!MinecraftBlockCatalog.HasTag(placed.blockId,"fences"))return false;
            // Without a player-held lead, using a fence does nothing.
            if(!links.Values.Any(l=>l.holder.player))return false;
            // GetKnot may create a new knot here; if no lead moves, the RemoveEmptyKnots call
            // below removes it again.
            var fence=new End{knot=GetKnot(placed.cell)};bool changed=TransferPlayerLeads(fence);
            if(changed){MinecraftAudio.PlayAt("item.lead.tied",Feet(fence));MinecraftSculk.Emit(10,Feet(fence));motor.TriggerSwing();return true;}
            RemoveEmptyKnots();
        }
        return false;
    }

    /// <summary>
    /// Entry point when another component has already chosen the mob, using the same held item and
    /// sneak state as TryUse.
    /// </summary>
    public bool TryInteractNpc(MinecraftNpcHealth npc,int slot)
    {
        var held=inventory.GetSlot(slot);
        return npc!=null&&TryInteract(new End{npc=npc},slot,held==null||held.IsEmpty?"":held.id,MinecraftOptions.GetKey("sneak"));
    }

    /// <summary>
    /// Checked in order: sneaking hands the player's leads to the target, shears cut, a player-held
    /// target is untied, and only then is a new lead tied.
    /// </summary>
    bool TryInteract(End target,int slot,string item,bool secondary)
    {
        bool baby=target.npc!=null&&entities.FindActor(target.npc)?.IsBaby==true;
        // A baby mob cannot take over the player's leads.
        if(secondary&&!baby&&TransferPlayerLeads(target))
        {
            MinecraftAudio.PlayAt("item.lead.tied",Feet(target));MinecraftSculk.Emit(4,Feet(target));return true;
        }
        if(item=="minecraft:shears"&&Shear(target,slot))return true;
        if(links.TryGetValue(target.Key,out Link link)&&link.holder.player)
        {
            // Untying by hand gives the lead back as a drop except in creative mode.
            Detach(link,!manager.isCreative,true);MinecraftSculk.Emit(6,Feet(target));
            return true;
        }
        if(item!="minecraft:lead"||!CanAttach(target,new End{player=true}))return false;
        // A target held by something else is cut loose first, dropping that lead, before the
        // player ties it.
        if(link!=null)Detach(link,true);if(!Attach(target,new End{player=true}))return false;
        inventory.Remove(slot,1);MinecraftAudio.PlayAt("item.lead.tied",Feet(target));
        return true;
    }
    bool Shear(End target,int slot)
    {
        // Cuts every lead touching the target, whether it is the child or the holder.
        Link[] held=links.Values.Where(l=>l.child.Key==target.Key||l.holder.Key==target.Key).ToArray();
        if(held.Length==0)return false;
        foreach(Link link in held)Detach(link,true);
        if(!manager.isCreative)inventory.DamageSlot(slot);
        MinecraftAudio.PlayAt("item.shears.snip",Feet(target));
        MinecraftSculk.Emit(6,Feet(target));
        return true;
    }
    End Pick(Ray ray,float reach,out Knot knot,out float distance)
    {
        knot=null;distance=reach;End result=null;
        // A solid block shortens the search, so mobs, boats and knots behind it cannot be picked.
        if(MinecraftLargeFireball.RaycastSolid(motor,ray,reach,out RaycastHit block))distance=block.distance;
        foreach(MinecraftNpcHealth npc in MinecraftNpcHealth.All)
            if(npc!=null&&npc.IsAvailable&&npc.IntersectAttackRay(ray,0f,out float d)&&d<=distance){result=new End{npc=npc};distance=d;}
        foreach(MinecraftBoats.Boat boat in boats.Boats)
        {
            if(boat.gameObject==null)continue;
            var box=MinecraftBoats.BoundsAt(boat.position);
            // The boat box is built in simulation space and converted to world space for both its
            // centre and its size.
            var hit=new Bounds(motor.ToWorld((box.min+box.max)*.5),motor.ToWorld(box.max-box.min));
            if(hit.IntersectRay(ray,out float d)&&d<=distance){result=new End{boat=boat};distance=d;}
        }
        foreach(Knot known in knots.Values)
        {
            Vector3 center=Feet(new End{knot=known})+Vector3.up*.25f*motor.unitsPerBlock;
            var hit=new Bounds(center,new Vector3(.375f,.5f,.375f)*motor.unitsPerBlock);
            // The 1e-3 margin lets a knot win a near tie; a knot hit clears any mob or boat
            // result.
            if(hit.IntersectRay(ray,out float d)&&d<=distance+1e-3f){result=null;knot=known;distance=d;}
        }
        return result;
    }
    Knot TargetKnot()
    {
        if(!active||knots.Count==0||manager.InputBlocked||manager.isSpectator)return null;
        Ray ray=manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        Pick(ray,(GetComponent<MinecraftCombat>().BaseAttackRange+(manager.isCreative?2:0))*motor.unitsPerBlock,out Knot knot,out _);
        return knot;
    }
    /// <summary>
    /// True only when the crosshair is on a knot within reach, so an attack can untie it.
    /// </summary>
    public bool HasAttackTarget()=>TargetKnot()!=null;
    public bool TryAttack()
    {
        Knot knot=TargetKnot();if(knot==null)return false;Vector3 drop=Feet(new End{knot=knot});
        // Hitting a knot unties every lead it holds, dropping items outside creative mode; the
        // last Detach also removes the knot.
        foreach(Link link in links.Values.Where(l=>l.holder.knot==knot).ToArray())Detach(link,!manager.isCreative);
        MinecraftAudio.PlayAt("item.lead.untied",drop);motor.TriggerSwing();return true;
    }
    public bool FollowTarget(MinecraftNpcHealth npc,out Vector3 destination,out bool elastic)
    {
        destination=npc!=null?npc.FeetPosition:Vector3.zero;elastic=false;
        if(npc==null||!links.TryGetValue(npc,out Link link)||!Available(link.holder))return false;
        elastic=link.elastic;Vector3 delta=Feet(link.holder)-npc.FeetPosition;float distance=delta.magnitude;
        // The destination stops 2 blocks short of the holder: a holder 5 blocks away gives a point
        // 3 blocks along; within 2 blocks it is the mob's own feet.
        destination=npc.FeetPosition+delta.normalized*Mathf.Max(distance-2*motor.unitsPerBlock,0);
        return true;
    }

    public void Tick()
    {
        // Does nothing while inactive or the world is paused.
        if(!active||manager.WorldPaused)return;entities.TickLeashPassengers();
        pending.Clear();pending.AddRange(links.Values);
        foreach(Link link in pending)
        {
            // Skips leads removed earlier in this same pass.
            if(!links.ContainsKey(link.child.Key))continue;
            // A lead whose end vanished drops its item only when the entity_drops rule is on.
            if(!Available(link.child)||!Available(link.holder)){Detach(link,MinecraftCommandRules.GetBool("entity_drops"));continue;}
            link.lastChild=Feet(link.child);link.lastHolder=Feet(link.holder);float distance=Vector3.Distance(Center(link.child),Center(link.holder))/motor.unitsPerBlock;
            // Past the snap distance the lead breaks and always drops.
            if(distance>SnapDistance(link.child)){MinecraftAudio.PlayAt("item.lead.break",Feet(link.holder));Detach(link,true);continue;}
            // A boat held by a happy ghast is pulled by four strands.
            bool boat=link.child.boat!=null&&Happy(link.holder);link.elastic=false;
            // Pulling starts before the elastic limit by both widths: a 0.9-wide child held by the
            // player (0.6) starts at 6-0.9-0.6 = 4.5 blocks.
            if(distance>ElasticDistance(link.child)-Width(link.child)-Width(link.holder))link.elastic=Pull(link,boat);
            // School mobs that are not being pulled walk toward the holder themselves.
            if(!link.elastic&&link.child.npc!=null&&link.child.npc.IsSchoolNpc)FollowNative(link);
            // Swing from the last pull turns the child's yaw each tick.
            float oldSwing=Yaw(link.child)-link.angularMomentum;Rotate(link.child,oldSwing);
            bool grounded=link.child.boat!=null?link.child.boat.grounded:link.child.npc!=null&&entities.LeashGrounded(link.child.npc);
            bool inFluid=GetComponent<MinecraftFluids>().At(MinecraftBlockWorld.WorldCell(Feet(link.child))).kind!=null;
            // Samples just below the feet to find the block being stood on.
            MinecraftPlacedBlock under=world.BlockAt(MinecraftBlockWorld.WorldCell(Feet(link.child)-Vector3.up*.001f*motor.unitsPerBlock));
            float friction=under==null?.6f:MinecraftBlockCatalog.Get(under.blockId)?.friction??.6f;
            // Swing decays by the block's friction times 0.91 on the ground (0.546 with the 0.6
            // default), by 0.8 in fluid and by 0.91 in the air.
            link.angularMomentum*=grounded?friction*.91f:inFluid?.8f:.91f;
        }
        pending.Clear();
    }
    void FollowNative(Link link)
    {
        MinecraftNpcHealth mob=link.child.npc;Vector3 delta=(Feet(link.holder)-mob.FeetPosition)/motor.unitsPerBlock;
        // Within 2 blocks of the holder the mob is let go to move on its own.
        if(delta.magnitude<=2){mob.ReleaseLeashMotion();return;}
        Vector3 goal=mob.FeetPosition+delta.normalized*(delta.magnitude-2)*motor.unitsPerBlock;
        // The path is recomputed every 10 ticks, or sooner when the goal moves more than a block.
        if(--link.pathAge<=0||(goal-link.pathGoal).sqrMagnitude>motor.unitsPerBlock*motor.unitsPerBlock)
        {
            // Starting at corner 1 skips the path's first corner, which is the mob's own sampled
            // position.
            link.pathAge=10;link.pathGoal=goal;link.pathCorners=null;link.pathCorner=1;
            // Both ends must lie within 2 blocks of the NavMesh, or the path stays null and the
            // mob heads straight at the goal.
            if(NavMesh.SamplePosition(mob.FeetPosition,out NavMeshHit current,motor.unitsPerBlock*2,NavMesh.AllAreas)&&
               NavMesh.SamplePosition(goal,out NavMeshHit target,motor.unitsPerBlock*2,NavMesh.AllAreas)&&
               NavMesh.CalculatePath(current.position,target.position,NavMesh.AllAreas,link.path))
                link.pathCorners=link.path.corners;
        }
        if(link.pathCorners!=null&&link.pathCorners.Length>1)
        {
            // Corners closer than half a block (0.25 squared) are passed, but the last corner is
            // always kept.
            while(link.pathCorner<link.pathCorners.Length-1&&
                  (link.pathCorners[link.pathCorner]-mob.FeetPosition).sqrMagnitude<.25f*motor.unitsPerBlock*motor.unitsPerBlock)
                link.pathCorner++;
            delta=link.pathCorners[Mathf.Min(link.pathCorner,link.pathCorners.Length-1)]-mob.FeetPosition;
        }
        // Only direction matters, so the block-scaled and world-scaled deltas mix safely; the push
        // is horizontal with length 0.0625.
        delta.y=0;Vector3 push=delta.normalized*.0625f;
        mob.ApplyLeashPull(new SchoolMinecraft.DVec(push.x,0,push.z));
    }
    bool Pull(Link link,bool quad)
    {
        // Each strand joins a child attachment point to the matching holder point, with distances
        // in blocks.
        Vector3 push=Vector3.zero;float torque=0;int strands=quad?4:1;int pulling=0;float limit=ElasticDistance(link.child);
        Vector3 velocity=Velocity(link.child);
        for(int i=0;i<strands;i++)
        {
            Vector3 a=PhysicsOffset(link.child,i,quad,true),b=PhysicsOffset(link.holder,i,quad,false);
            Vector3 delta=(Feet(link.holder)-Feet(link.child))/motor.unitsPerBlock+b-a;float distance=delta.magnitude;
            // A strand shorter than the elastic distance adds no force.
            if(distance<limit)continue;
            // The torque is the vertical part of the child offset crossed with the spring force,
            // which produces the yaw swing.
            Vector3 spring=delta.normalized*(distance-limit);torque+=a.z*spring.x-a.x*spring.z;
            // A child already moving along the pull gets only 30% of the spring force.
            if(Vector3.Dot(velocity,spring)>=0)spring*=.3f;push+=spring;pulling++;
        }
        if(pulling==0)return false;
        // Four-strand pulls are averaged so they match one strand's strength.
        if(quad){push*=.25f;torque*=.25f;}
        link.angularMomentum+=torque*10f;
        // Vertical pull is weakened to 20%, and 11% of the velocity gap to the holder is added so
        // the child follows its motion.
        push=Vector3.Scale(push,new Vector3(.8f,.2f,.8f))+(Velocity(link.holder)-velocity)*.11f;
        var impulse=new SchoolMinecraft.DVec(push.x,push.y,push.z);
        if(link.child.npc!=null)entities.ApplyLeashImpulse(link.child.npc,impulse);
        else if(link.child.boat!=null)link.child.boat.velocity+=impulse;
        return true;
    }
    /// <summary>
    /// Offsets in blocks: quad corners 0 to 3 are front-left, back-left, back-right and front-right
    /// at mid-height; a single strand pulls the child at its front and the holder at its centre.
    /// </summary>
    Vector3 PhysicsOffset(End end,int index,bool quad,bool child)
    {
        Vector3 v=quad?new Vector3(index<2?-.5f:.5f,.5f,index==0||index==3?.5f:-.5f):new Vector3(0,.5f,child?.5f:0f);
        v=Vector3.Scale(v,new Vector3(Width(end),Height(end),Width(end)));
        return Quaternion.Euler(0,Yaw(end),0)*v;
    }
    /// <summary>
    /// Uses interpolated render positions so the ribbon follows what is drawn; knots fall back to
    /// their fixed feet.
    /// </summary>
    Vector3 RenderFeet(End end) { return end.player?transform.position:end.npc!=null?entities.LeashRenderFeet(end.npc,motor.RenderAlpha):end.boat!=null?end.boat.gameObject.transform.position:Feet(end); }
    float RenderYaw(End end) { return end.player?Yaw(end):end.npc!=null?entities.LeashRenderYaw(end.npc):end.boat!=null?end.boat.gameObject.transform.eulerAngles.y:Yaw(end); }
    Vector3 RenderPoint(End end,bool child,int index,bool quad)
    {
        float w=Width(end),h=Height(end);Vector3 local;
        // Quad strands meet the boat's corners at 0.64 width out and the ghast's underside at 0.47
        // width.
        if(quad){float r=child?.382f:.46875f,out_=child?.64f:.4375f,y=child?.88f:.03125f,z=child?0:-.03125f;local=new Vector3(index<2?-r*w:r*w,y*h,((index==0||index==3?out_:-out_)+z)*w);}
        else if(end.player)
        {
            // The player's lead hangs one block below full height, slightly off to the side, and
            // moves back while sneaking.
            local=new Vector3(-.22f,h-1f,motor.isSneaking?-.2f:.07f);
            // While swimming or gliding the hand point is tilted by the camera pitch.
            if(motor.isSwimming)local=Quaternion.Euler(manager.minecraftCamera.GetComponent<MinecraftCamera>().xRotation,0,0)*new Vector3(-.22f,.2f,-.15f);
            else if(motor.isGliding)local=Quaternion.Euler(manager.minecraftCamera.GetComponent<MinecraftCamera>().xRotation,0,0)*new Vector3(-.22f,-.11f,.85f);
        }
        else if(end.knot!=null)local=new Vector3(0,.2f,0);
        else if(end.boat!=null)local=child?new Vector3(0,.88f*h,.64f*w):new Vector3(0,.595f*h,0);
        else if(child&&Happy(end))local=Vector3.zero;
        else
        {
            float eye=entities.LeashEyeHeight(end.npc);string id=end.npc.EntityId;
            // Villagers and wandering traders hold a lead just ahead of the chest; some species
            // tie it lower than eye height.
            if((!child&&(id=="minecraft:villager"||id=="minecraft:wandering_trader")))local=new Vector3(0,h-1f,.2f);
            else if(child&&(id=="minecraft:llama"||id=="minecraft:trader_llama"))local=new Vector3(0,eye*.75f,w*.5f);
            else if(child&&id=="minecraft:pig")local=new Vector3(0,eye*.6f,w*.4f);
            else if(child&&id=="minecraft:snow_golem")local=new Vector3(0,eye*.75f,w*.4f);
            else if(child&&id=="minecraft:iron_golem")local=new Vector3(0,eye*.875f,w*.4f);
            else local=child?new Vector3(0,eye,w*.4f):new Vector3(0,eye*.7f,0);
        }
        // Local offsets are in blocks, turned by the render yaw and scaled to world units.
        return RenderFeet(end)+Quaternion.Euler(0,RenderYaw(end),0)*local*motor.unitsPerBlock;
    }
    void LateUpdate()
    {
        if(!active||manager==null||!manager.isMinecraftMode)return;
        foreach(Link link in links.Values)
        {
            // Leads with a missing end are skipped here and removed by Tick.
            if(!Available(link.child)||!Available(link.holder))continue;
            bool quad=link.child.boat!=null&&Happy(link.holder);int strips=quad?4:1;
            // Each strip fills its own block of 100 vertices; quad strands are drawn straight,
            // single leads sag.
            for(int s=0;s<strips;s++)Ribbon(link,RenderPoint(link.child,true,s,quad),RenderPoint(link.holder,false,s,quad),s*100,!quad);
            link.mesh.Clear();link.mesh.SetVertices(link.vertices,0,strips*100);link.mesh.SetColors(link.colors,0,strips*100);
            if(link.strips!=strips)link.strips=strips;
            // Bounds are recomputed because the vertices move every frame.
            link.mesh.SetTriangles(Indices[strips],0);link.mesh.RecalculateBounds();
        }
    }
    /// <summary>
    /// 24 segments give 25 steps, 50 vertices per tube, 100 per strand and 400 for four strands,
    /// matching Link.vertices.
    /// </summary>
    const int Segments=24;
    static readonly Dictionary<int,int[]> Indices=new Dictionary<int,int[]>{ {1,MakeIndices(1)}, {4,MakeIndices(4)} };
    static int[] MakeIndices(int strands)
    {
        var result=new List<int>();
        for(int strand=0;strand<strands;strand++)for(int tube=0;tube<2;tube++)for(int segment=0;segment<Segments;segment++)
        {
            int i=strand*100+tube*50+segment*2;
            // Two triangles join each vertex pair to the next: 144 indices per tube and 1152 for
            // four strands.
            int[] add={i,i+1,i+2,i+1,i+3,i+2};result.AddRange(add);
        }
        return result.ToArray();
    }
    void Ribbon(Link link,Vector3 start,Vector3 end,int first,bool slack)
    {
        Vector3 delta=end-start;float width=.05f*motor.unitsPerBlock;float length=Mathf.Sqrt(delta.x*delta.x+delta.z*delta.z);
        // A horizontal vector at right angles to the lead, half the 0.05-block width long; a
        // purely vertical lead gets no sideways spread.
        float scaleX=length>1e-6f?width/2f/length:0;float px=delta.z*scaleX,pz=delta.x*scaleX;
        for(int tube=0;tube<2;tube++)for(int step=0;step<=Segments;step++)
        {
            // Tube 1 walks from end to start, so the shared index pattern winds its triangles the
            // other way; its raised vertex is opposite tube 0's, so the two strips cross.
            int unswapped=tube==0?step:Segments-step;float t=unswapped/(float)Segments;float droop=slack?
                (delta.y>0?delta.y*t*t:delta.y-delta.y*(1-t)*(1-t)):delta.y*t;
            Vector3 center=start+new Vector3(delta.x*t,droop,delta.z*t);int i=first+tube*50+step*2;
            link.vertices[i]=center+new Vector3(-px,tube==0?width:0,pz);
            link.vertices[i+1]=center+new Vector3(px,tube==0?0:width,-pz);
            // Alternate steps are darkened to 70%, giving a striped brown rope.
            Color shadow=new Color(.5f,.4f,.3f)*((unswapped%2)==(tube==0?0:1)?.7f:1);shadow.a=1;
            link.colors[i]=link.colors[i+1]=shadow;
        }
    }
    public void Clear()
    {
        // Nothing drops, and the passengers tracked by the entity world are cleared too.
        foreach(Link link in links.Values.ToArray())Detach(link,false);RemoveEmptyKnots();
        if(entities!=null)entities.ClearLeashPassengers();
    }
    void OnDestroy() { Clear();if(root!=null)Destroy(root);if(material!=null)Destroy(material); }

    sealed class End
    {
        public MinecraftNpcHealth npc;public MinecraftBoats.Boat boat;public Knot knot;public bool player;
        /// <summary>
        /// The object cast compares references only. The player end has no npc, boat or knot, so
        /// its Key is null.
        /// </summary>
        public object Key=>(object)npc!=null?(object)npc:boat!=null?(object)boat:knot;
    }
    sealed class Knot { public Vector3Int cell;public GameObject root; }
    sealed class Link
    {
        public End child,holder;
        public float angularMomentum;public bool elastic;
        public GameObject visual;
        public Mesh mesh;public int strips;public Vector3 lastChild,lastHolder;
        /// <summary>
        /// One NavMeshPath per lead is reused on every recompute.
        /// </summary>
        public readonly NavMeshPath path=new NavMeshPath();public Vector3[] pathCorners;
        public Vector3 pathGoal;public int pathAge,pathCorner;
        /// <summary>
        /// Sized for the largest case, four strips of 100 vertices.
        /// </summary>
        public readonly Vector3[] vertices=new Vector3[400];public readonly Color[] colors=new Color[400];
    }
}
