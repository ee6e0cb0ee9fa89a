/*
 * Simulates minecarts on rails in a block world and keeps the powered state of powered, detector
 * and activator rails in step with redstone. Block changes reach NotifyChanged, which indexes the
 * non-plain rails and marks nearby cells dirty. Tick then re-places or drops dirty rails, sets
 * power on powered and activator rails, moves every cart along track or freely, resolves pushes,
 * updates detector rails and places the rider. LateUpdate draws each cart between its last two
 * tick positions. EnterMode must run before carts can spawn, and Tick does nothing while the mode
 * is inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

/// <summary>
/// The order value of 100 makes Unity run this component's callbacks after components with a lower
/// order.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class MinecraftRails : MonoBehaviour, MinecraftRailState.IWorld {
/// <summary>
/// Positions and velocities are in block units, and position is the cart's feet. previousPosition
/// holds the position from the start of the last tick, for interpolation. damage falls by one each
/// tick, and hurtTicks drives the hit wobble.
/// </summary>
public sealed class Cart { public GameObject gameObject; public Transform model, body; public DVec position, previousPosition, velocity; public bool grounded; public float damage; public int hurtTicks; public float yaw, pitch; }

	/// <summary>
	/// Compass names for grid steps: north is -z, south is +z, west is -x and east is +x.
	/// </summary>
	static readonly Vector3Int N = Vector3Int.back, S = Vector3Int.forward, W = Vector3Int.left, E = Vector3Int.right, U = Vector3Int.up;
	/// <summary>
	/// Cells to re-check on the next Tick. Being a set, a cell marked several times is processed
	/// once.
	/// </summary>
	readonly HashSet<Vector3Int> dirty = new HashSet<Vector3Int>();
	/// <summary>
	/// Tick number at which a powered detector rail may next be re-checked, so power lasts at least
	/// 20 ticks after a cart is seen.
	/// </summary>
	readonly Dictionary<Vector3Int,int> detectorChecks = new Dictionary<Vector3Int,int>();
	bool railIndexChanged;
	/// <summary>
	/// Holds only powered, detector and activator rails. Plain rails never need per-tick power
	/// work.
	/// </summary>
	readonly Dictionary<Vector3Int,MinecraftPlacedBlock> activeRails = new Dictionary<Vector3Int,MinecraftPlacedBlock>();
	/// <summary>
	/// Array copy of activeRails, rebuilt in Tick only when railIndexChanged is set.
	/// </summary>
	MinecraftPlacedBlock[] railSnapshot = new MinecraftPlacedBlock[0];
	/// <summary>
	/// Scratch list shared by every collision query. Each user clears it first.
	/// </summary>
	readonly List<DBox> shapes = new List<DBox>();
	MinecraftIntegrationManager manager; MinecraftBlockWorld world; MinecraftPlayerController motor; MinecraftInventory inventory; MinecraftCombat combat; MinecraftRedstoneWorld redstone;
	/// <summary>
	/// At most one cart is ridden at a time, by the local player.
	/// </summary>
	readonly List<Cart> carts = new List<Cart>(); GameObject root; Cart rider;
	public IReadOnlyList<Cart> Carts => carts; public bool IsRiding => active && rider != null; public Cart RiddenCart => rider;
	bool active, subscribed; int ticks;

	public static bool IsRail(string id) => id=="minecraft:rail" || id=="minecraft:powered_rail" || id=="minecraft:detector_rail" || id=="minecraft:activator_rail";
	/// <summary>
	/// Falls back to north_south when the block is null or has no shape state.
	/// </summary>
	public static string Shape(MinecraftPlacedBlock block) => block != null && block.state.TryGetValue("shape", out var s) ? s : "north_south";
	static bool Powered(MinecraftPlacedBlock block) => block != null && block.state.TryGetValue("powered", out var s) && s == "true";
	void Awake() { Resolve(); }
	void Resolve()
	{
		manager = GetComponent<MinecraftIntegrationManager>();
		world = GetComponent<MinecraftBlockWorld>();
		motor = GetComponent<MinecraftPlayerController>();
		inventory = GetComponent<MinecraftInventory>();
		combat = GetComponent<MinecraftCombat>();
		redstone = GetComponent<MinecraftRedstoneWorld>();
		// The subscribed flag stops a second subscription, since Resolve runs from both Awake and
		// EnterMode.
		if (world != null && !subscribed) { world.Changed += NotifyChanged; subscribed=true; }
	}
	public void EnterMode()
	{
		Resolve(); active = true;
		if (root == null) root = new GameObject("Minecraft minecarts");
		root.SetActive(true); activeRails.Clear(); railIndexChanged = true;
		// Rebuilds the index from scratch. This also marks every rail's neighbourhood dirty, so
		// each rail is re-placed on the first Tick.
		foreach (MinecraftPlacedBlock b in world.PlacedBlocks) if (IsRail(b.blockId)) NotifyChanged(b.cell);
	}
	public void ExitMode()
	{
		active=false;
		if (root != null) root.SetActive(false);
	}
	void OnDestroy()
	{
		if (world != null && subscribed) world.Changed -= NotifyChanged;
		if (root != null) Destroy(root);
	}
	/// <summary>
	/// Index membership is checked by object reference, so a new block object at the same cell also
	/// counts as a change. A removed rail also loses its detector timer. The loop marks 15 cells
	/// dirty: the cell and its four side neighbours on the layers below, at and above it.
	/// </summary>
	public void NotifyChanged(Vector3Int cell)
	{
		MinecraftPlacedBlock block = world.BlockAt(cell);
		if (block != null && IsRail(block.blockId) && block.blockId!="minecraft:rail")
		{
			if (!activeRails.TryGetValue(cell, out MinecraftPlacedBlock old) || old != block) { activeRails[cell]=block; railIndexChanged=true; }
		}
		else if (activeRails.Remove(cell)) { railIndexChanged=true; detectorChecks.Remove(cell); }
		for (int y=-1; y<=1; y++) foreach (Vector3Int offset in new[]{Vector3Int.zero,N,S,W,E}) dirty.Add(cell + offset + U*y);
	}
	/// <summary>
	/// Full rebuild used when the whole world reports a change without a cell.
	/// </summary>
	public void NotifyChanged()
	{
		activeRails.Clear(); railIndexChanged=true;
		foreach (MinecraftPlacedBlock b in world.PlacedBlocks) if (IsRail(b.blockId)) NotifyChanged(b.cell);
	}
	public MinecraftRailState GetRail(Vector3Int position)
	{
		MinecraftPlacedBlock block = world.BlockAt(position);
		// The boolean passed in is true for every rail type except the plain rail.
		return block != null && IsRail(block.blockId) ? new MinecraftRailState(this, position, block.blockId!="minecraft:rail", Shape(block)) : null;
	}
	public void SetShape(Vector3Int position, string shape)
	{
		MinecraftPlacedBlock block = world.BlockAt(position);
		// Returns before any state update when the shape already matches, so an unchanged shape
		// issues no block update.
		if (block == null || !IsRail(block.blockId) || Shape(block) == shape) return;
		// Edits a copy of the state, then writes it back through the world rather than changing
		// block.state in place.
		Dictionary<string,string> state = new Dictionary<string,string>(block.state); state["shape"] = shape;
		world.UpdateBlockState(position, state, true);
	}

	void SetPowered(MinecraftPlacedBlock block, bool powered)
	{
		if (Powered(block) == powered) return;
		Dictionary<string,string> state = new Dictionary<string,string>(block.state);
		state["powered"] = powered ? "true" : "false";
		world.UpdateBlockState(block.cell, state, true);
	}

	public void Tick()
	{
		// The whole simulation, carts included, is frozen while paused or outside the mode.
		if (!active || !manager.isMinecraftMode || manager.WorldPaused) return;
		ticks++;
		// Orders the cells by y, then x, then z, and clears the set. Cells marked dirty during
		// this pass therefore wait for the next tick.
		var queue = dirty.OrderBy(p => p.y).ThenBy(p => p.x).ThenBy(p => p.z).ToArray(); dirty.Clear();
		foreach (Vector3Int cell in queue)
		{
			var block = world.BlockAt(cell);
			if (block == null || !IsRail(block.blockId)) continue;
			// A rail moved by a piston is requeued rather than judged mid-move.
			if (GetComponent<MinecraftPistons>()?.IsMoving(block) == true) { dirty.Add(cell); continue; }
			if (!Supported(block)) { DropRail(block); continue; }
			GetRail(cell).Place(redstone != null && redstone.GetSignal(cell) > 0, true, Shape(block));
		}
		// After this point, rails added during this tick are picked up through the snapshot only
		// on the next tick.
		if (railIndexChanged) { railSnapshot=activeRails.Values.ToArray(); railIndexChanged=false; }
		foreach (var rail in railSnapshot)
		{
			// Skips snapshot entries whose cell now holds a different block object.
			if (rail == null || world.BlockAt(rail.cell) != rail) continue;
			if (rail.blockId=="minecraft:powered_rail" || rail.blockId=="minecraft:activator_rail")
				SetPowered(rail, (redstone != null && redstone.GetSignal(rail.cell) > 0) || FindPower(rail, true, 0) || FindPower(rail, false, 0));
		}
		// Iterates backwards because TickCart can remove the current cart.
		for (int i=carts.Count-1;i>=0;i--) TickCart(carts[i]);
		PushEntities();
		// Detectors run after the carts move, so they see this tick's positions.
		foreach (var rail in railSnapshot)
		{
			if (rail == null || world.BlockAt(rail.cell) != rail || rail.blockId != "minecraft:detector_rail") continue;
			bool occupied = DetectorOccupied(rail.cell);
			// Example: a cart arrives at tick 100, so the rail powers and is due at 120. If the
			// cart leaves at 105, the rail stays powered until the check at tick 120 finds it
			// empty.
			if (occupied && !Powered(rail)) { SetPowered(rail, true); detectorChecks[rail.cell]=ticks+20; }
			else if (Powered(rail))
			{
				if (!detectorChecks.TryGetValue(rail.cell,out int due) || due <= ticks)
				{
					SetPowered(rail, occupied);
					if (occupied) detectorChecks[rail.cell]=ticks+20; else detectorChecks.Remove(rail.cell);
				}
			}
		}
		UpdateRiderPosition();
	}
	/// <summary>
	/// A rail needs a floor under it. A sloped rail also needs a floor one level up on its rising
	/// side, which means the block beside it at rail level.
	/// </summary>
	bool Supported(MinecraftPlacedBlock rail)
	{
		if (!SupportBelow(rail.cell)) return false;
		string shape=Shape(rail);
		if (shape=="ascending_east") return SupportBelow(rail.cell+E+U);
		if (shape=="ascending_west") return SupportBelow(rail.cell+W+U);
		if (shape=="ascending_north") return SupportBelow(rail.cell+N+U);
		if (shape=="ascending_south") return SupportBelow(rail.cell+S+U);
		return true;
	}
	/// <summary>
	/// With a block below, only a collision box that reaches the block top and covers the middle
	/// square from .125 to .875 on x and z counts. A block without such a box fails here, with no
	/// fallback. With no block below, any other world shape whose top lies within .003 of the floor
	/// under that square counts.
	/// </summary>
	bool SupportBelow(Vector3Int cell)
	{
		MinecraftPlacedBlock below=world.BlockAt(cell-U);
		if (below != null)
		{
			foreach (Bounds b in MinecraftBlockCatalog.GetCollisionBoxes(below.blockId, below.state))
				if (b.max.y >= .999f && b.min.x <= .125f && b.max.x >= .875f && b.min.z <= .125f && b.max.z >= .875f) return true;
			return false;
		}
		DBox region=new DBox(new DVec(cell.x+.125,cell.y-.002,cell.z+.125),new DVec(cell.x+.875,cell.y+.002,cell.z+.875));
		shapes.Clear(); motor.World.GetShapes(region, shapes);
		return shapes.Any(b=>b.max.y<=cell.y+.003 && b.Intersects(region));
	}
	void DropRail(MinecraftPlacedBlock block)
	{
		string id=block.blockId;
		// The drop origin is taken before removal, while the block object is still in place.
		Vector3 origin=block.transform.position+Vector3.one*2.5f/2f;
		world.RemoveForPriming(block,true,true);
		if (MinecraftCommandRules.GetBool("block_drops")) MinecraftDroppedItem.SpawnAt(inventory,new MinecraftItemStack(id,1),origin,10);
	}

	/// <summary>
	/// Follows the rail one step per call and gives up after 8 steps. forward means south on
	/// north_south and west on east_west. On a slope, the step toward the high end also rises one
	/// level and skips the check of the cell below.
	/// </summary>
	bool FindPower(MinecraftPlacedBlock rail,bool forward,int depth)
	{
		if (depth>=8) return false;
		Vector3Int cell=rail.cell; string shape=Shape(rail); bool sloped=true; string axis;
		switch(shape)
		{
			case "north_south": cell=cell+(forward?S:N); axis="north_south"; break;
			case "east_west": cell=cell+(forward?W:E); axis="east_west"; break;
			// Example for ascending_east: forward checks cell+W and then cell+W-U. Backward checks
			// only cell+E+U.
			case "ascending_east": cell=cell+(forward?W:E+U); if(!forward) sloped=false; axis="east_west"; break;
			case "ascending_west": cell=cell+(forward?W+U:E); if(forward) sloped=false; axis="east_west"; break;
			case "ascending_north": cell=cell+(forward?S:N+U); if(!forward) sloped=false; axis="north_south"; break;
			case "ascending_south": cell=cell+(forward?S+U:N); if(forward) sloped=false; axis="north_south"; break;
			default: axis=shape; break;
		}
		// Curved shapes leave cell unchanged and use the shape name as the axis.
		return SameRailPower(rail.blockId,cell,forward,depth,axis) || (sloped && SameRailPower(rail.blockId,cell-U,forward,depth,axis));
	}
	/// <summary>
	/// A neighbour passes power only if it is the same rail type, is already marked powered and is
	/// not aligned across the axis. It must also have a direct signal itself or find one further
	/// along.
	/// </summary>
	bool SameRailPower(string id,Vector3Int cell,bool forward,int depth,string axis)
	{
		MinecraftPlacedBlock rail=world.BlockAt(cell);
		if (rail==null || rail.blockId!=id || !Powered(rail)) return false;
		string shape=Shape(rail);
		if ((axis=="east_west" && (shape=="north_south" || shape=="ascending_north" || shape=="ascending_south")) ||
			(axis=="north_south" && (shape=="east_west" || shape=="ascending_east" || shape=="ascending_west"))) return false;
		return (redstone != null && redstone.GetSignal(cell)>0) || FindPower(rail,forward,depth+1);
	}
	bool DetectorOccupied(Vector3Int cell)
	{
		// Box inset 0.2 from the cell sides and 0.8 tall. Any overlap with a cart's bounds counts
		// as occupied.
		DBox box=new DBox(new DVec(cell.x+.2,cell.y,cell.z+.2), new DVec(cell.x+.8,cell.y+.8,cell.z+.8));
		return carts.Any(c=>CartBounds(c.position).Intersects(box));
	}

	public Cart SpawnCart(Vector3 worldPosition)
	{
		// root exists only after EnterMode, so spawning is refused while inactive.
		if (!active) throw new MinecraftCommandException("Minecarts are available only in Minecraft mode");
		Cart cart=new Cart{position=motor.ToBlocks(worldPosition),previousPosition=motor.ToBlocks(worldPosition)};
		GameObject go=new GameObject("Minecraft minecart"); go.transform.SetParent(root.transform,false); cart.gameObject=go;
		cart.model=MinecraftEntityModels.Create(go.transform,"minecart",motor.unitsPerBlock).transform;
		Transform box=new GameObject("Cart collision box").transform; box.SetParent(go.transform,false); cart.body=box;
		// A trigger box of .98 by .7 by .98 blocks, matching CartBounds, with its centre raised by
		// half its height.
		BoxCollider bc=box.gameObject.AddComponent<BoxCollider>(); bc.isTrigger=true; bc.size=new Vector3(.98f,.7f,.98f)*motor.unitsPerBlock; bc.center=Vector3.up*.35f*motor.unitsPerBlock;
		var tag=go.AddComponent<MinecraftMinecart>(); tag.Owner=this; tag.Data=cart;
		carts.Add(cart); ApplyTransform(cart);
		// Exposes the cart to the command entity system through delegates for position, teleport,
		// removal and damage.
		MinecraftCommandEntity.Register(go,"minecraft:minecart","Minecart",.7f,()=>motor.ToWorld(cart.position),p=>TeleportCart(cart,p),()=>RemoveCart(cart,false),(amount,type,source,creative)=>DamageCart(cart,amount,creative));
		return cart;
	}
	public void RemoveCart(Cart cart,bool drop)
	{
		if (cart==null || !carts.Contains(cart)) return;
		// Dismounts the rider first, so the player is not left bound to a destroyed cart.
		if (rider==cart) Dismount(); carts.Remove(cart); cart.gameObject.SetActive(false);
		// The if covers only SpawnAt. Destroy runs on every removal.
		if (drop && MinecraftCommandRules.GetBool("entity_drops")) MinecraftDroppedItem.SpawnAt(inventory,new MinecraftItemStack("minecraft:minecart",1),motor.ToWorld(cart.position),10); Destroy(cart.gameObject);
	}
	public void TeleportCart(Cart cart,Vector3 position)
	{
		// Setting previousPosition as well stops interpolation from sweeping across the jump.
		cart.position=cart.previousPosition=motor.ToBlocks(position); cart.velocity.y=0; cart.grounded=true; ApplyTransform(cart);
	}
	public bool DamageCart(Cart cart,float amount,bool creative=false)
	{
		if (cart==null || !carts.Contains(cart) || amount<=0) return false;
		// Each hit adds ten times its amount, and TickCart removes one point per tick. Example: a
		// hit of 3 gives 30, one tick later 29, and a second hit of 3 gives 59, which is over 40
		// and breaks the cart with a drop.
		cart.damage+=amount*10; cart.hurtTicks=10;
		if (creative || cart.damage>40) RemoveCart(cart,!creative);
		return true;
	}
	public void ClearCarts()
	{ foreach(Cart c in carts.ToArray()) RemoveCart(c,false); detectorChecks.Clear(); }

	void ApplyTransform(Cart cart)
	{
		cart.gameObject.transform.position=motor.ToWorld(cart.position);
		RenderCart(cart,cart.position);
	}

	void RenderCart(Cart cart,DVec renderPosition)
	{
		// Off track, the model faces cart.yaw plus 90 degrees and stays level.
		DVec position=renderPosition; float yaw=cart.yaw+90f; cart.pitch=0;
		DVec? sample=TrackPosition(renderPosition);
		if (sample.HasValue)
		{
			// Samples the track 0.3 blocks behind and ahead along the rail. A missing sample falls
			// back to the centre sample.
			DVec backward=TrackOffset(renderPosition,-.3f)??sample.Value, forward=TrackOffset(renderPosition,.3f)??sample.Value;
			DVec delta=backward-forward; double horizontal=Math.Sqrt(delta.x*delta.x+delta.y*delta.y+delta.z*delta.z);
			if (horizontal>0)
			{
				yaw=-(float)(Math.Atan2(delta.z,delta.x)*Mathf.Rad2Deg);
				cart.pitch=(float)(Math.Atan(delta.y/horizontal)*73);
			}
			// Height is the mean of the two offset samples, which smooths the seam where a slope
			// meets flat track.
			position=new DVec(sample.Value.x,(backward.y+forward.y)/2,sample.Value.z);
		}
		// Only the child model is offset. The cart object itself stays at the tick position.
		cart.model.localPosition=motor.ToWorld(position-cart.position);
		// The wobble decays as hurtTicks counts down and grows with accumulated damage.
		float wobble=cart.hurtTicks>0?Mathf.Sin(cart.hurtTicks)*cart.hurtTicks*cart.damage/10:0;
		cart.model.localRotation=Quaternion.AngleAxis(yaw,Vector3.up)*Quaternion.AngleAxis(cart.pitch,Vector3.forward)*Quaternion.AngleAxis(wobble,Vector3.right);
	}

	/// <summary>
	/// Cart bounds: .98 wide and deep, .7 tall, starting at the feet.
	/// </summary>
	static DBox CartBounds(DVec feet)=>new DBox(feet+new DVec(-.49f,0,-.49f),feet+new DVec(.49f,.7f,.49f));
	MinecraftPlacedBlock RailAt(DVec position)
	{
		// The cell below is checked first. Example: position (3.4, 5.0, 7.9) checks cell (3,4,7),
		// then (3,5,7).
		Vector3Int cell=new Vector3Int((int)Math.Floor(position.x),(int)Math.Floor(position.y),(int)Math.Floor(position.z));
		MinecraftPlacedBlock below=world.BlockAt(cell-U);
		if (below != null && IsRail(below.blockId)) return below;
		MinecraftPlacedBlock rail=world.BlockAt(cell);
		return rail != null && IsRail(rail.blockId) ? rail : null;
	}
	bool InWater(Cart cart)
	{
		// Samples 0.2 blocks above the feet against every active water volume.
		Vector3 p=motor.ToWorld(cart.position+new DVec(0,.2,0));
		return MinecraftEnvironmentVolume.Active.Any(v=>v!=null && v.kind==MinecraftEnvironmentVolume.Kind.Water && v.Volume.bounds.Contains(p));
	}
	void TickCart(Cart cart)
	{
		if (cart.hurtTicks>0) cart.hurtTicks--; if (cart.damage>0) cart.damage--;
		// Gravity builds up in velocity.y: .04 per tick in air and .005 in water.
		bool water=InWater(cart); cart.velocity.y-=water?.005:.04;
		DVec before=cart.position; cart.previousPosition=before; MinecraftPlacedBlock rail=RailAt(cart.position);
		if (rail != null)
		{
			AlongTrack(cart,rail,water);
			if (rail.blockId=="minecraft:activator_rail" && Powered(rail))
			{ if (rider==cart) Dismount(); if (cart.hurtTicks==0) {cart.hurtTicks=10; cart.damage=50;} }
		}
		else
		{
			// Free movement limits horizontal speed to .4, or .2 in water. Speed is halved while
			// grounded, and 5% drag applies while airborne.
			double max=water?.2:.4; cart.velocity.x=Clamp(cart.velocity.x,-max,max); cart.velocity.z=Clamp(cart.velocity.z,-max,max);
			if (cart.grounded) cart.velocity*=.5; MoveCart(cart,cart.velocity); if (!cart.grounded) cart.velocity*=.95f;
		}
		// Yaw changes only when horizontal travel exceeds about .03 blocks, so a cart at rest
		// keeps its facing.
		DVec traveled=cart.position-before; if (traveled.HorizontalSquared>.001) cart.yaw=(float)(Math.Atan2(traveled.x,traveled.z)*Mathf.Rad2Deg);
		// Carts that fall below y -128 are removed with no drop.
		if (cart.position.y<-128) RemoveCart(cart,false); else ApplyTransform(cart);
	}
	/// <summary>
	/// Moves a cart one tick along a rail. It adds slope pull, turns velocity onto the rail axis,
	/// snaps to the rail line and moves with collision. Then it fixes height and grade, redirects
	/// when crossing a cell edge, and applies powered-rail boost.
	/// </summary>
	void AlongTrack(Cart cart,MinecraftPlacedBlock rail,bool water)
	{
		Vector3Int cell=rail.cell; string shape=Shape(rail);
		DVec? old=TrackPosition(cart.position); double y=cell.y; bool powered=rail.blockId=="minecraft:powered_rail" && Powered(rail);
		bool shouldSlow=rail.blockId=="minecraft:powered_rail" && !powered;
		double boost = 0.0078125 * (water ? .2 : 1);
		switch (shape)
		{
		// Pulls 1/128 block per tick toward the low end, so a slope rising east pushes west. The
		// pull is one fifth of that in water. y becomes the raised level for sloped shapes.
		case "ascending_east": cart.velocity.x-=boost; y++; break;
		case "ascending_west": cart.velocity.x+=boost; y++; break;
		case "ascending_north": cart.velocity.z+=boost; y++; break;
		case "ascending_south": cart.velocity.z-=boost; y++; break;
		}
		MinecraftRailState.Exits(shape,out var first,out var second);
		double dx=second.x-first.x,dz=second.z-first.z,length=Math.Sqrt(dx*dx+dz*dz);
		// Velocity keeps its speed, capped at 2, but is turned to lie along the rail. The
		// direction flips when the cart moves against first-to-second order.
		if (cart.velocity.x*dx+cart.velocity.z*dz<0) { dx=-dx; dz=-dz; }
		double force=Math.Min(2,Math.Sqrt(cart.velocity.HorizontalSquared));
		cart.velocity.x=force*dx/length; cart.velocity.z=force*dz/length;
		if (rider == cart && !manager.InputBlocked)
		{
			Vector3 input=new Vector3(
				(MinecraftOptions.GetKey("right")?1:0)-(MinecraftOptions.GetKey("left")?1:0),
				0,
				(MinecraftOptions.GetKey("forward")?1:0)-(MinecraftOptions.GetKey("back")?1:0));
			Vector3 push=transform.rotation*Vector3.ClampMagnitude(input,1);
			// Rider input can only start a nearly stopped cart, with speed under 0.1. It adds .001
			// along the input turned by this object's rotation and cancels unpowered-rail braking.
			if (push.sqrMagnitude>0 && cart.velocity.HorizontalSquared<.01)
			{ cart.velocity.x+=push.x*.001; cart.velocity.z+=push.z*.001; shouldSlow=false; }
		}
		if (shouldSlow)
		{
			// An unpowered powered rail stops carts slower than .03 and halves faster ones.
			if (cart.velocity.HorizontalSquared<.0009) cart.velocity=new DVec();
			else cart.velocity=cart.velocity.Multiply(.5,0,.5);
		}
		double originX=cell.x+.5+first.x*.5, originZ=cell.z+.5+first.z*.5, exitX=cell.x+.5+second.x*.5, exitZ=cell.z+.5+second.z*.5;
		dx=exitX-originX; dz=exitZ-originZ;
		// seam is the cart's fraction along the rail line. For a curve with exits (0,0,-1) and
		// (1,0,0), the offsets from origin are .5 and .5, so the projection is doubled. A cart at
		// (cx+.7, cz+.2) gets seam .4 and snaps to (cx+.7, cz+.2), which is already on the line.
		double seam=dx==0?cart.position.z-cell.z:dz==0?cart.position.x-cell.x:((cart.position.x-originX)*dx+(cart.position.z-originZ)*dz)*2;
		cart.position=new DVec(originX+dx*seam,y,originZ+dz*seam);
		// A ridden cart moves at 75% of its velocity, capped at .4 per tick, or .2 in water.
		double ride=rider==cart?.75:1,cap=water?.2:.4;
		MoveCart(cart,new DVec(Clamp(ride*cart.velocity.x,-cap,cap),0,Clamp(ride*cart.velocity.z,-cap,cap)));
		int endX=(int)Math.Floor(cart.position.x),endZ=(int)Math.Floor(cart.position.z);
		// Entering the cell of an exit that changes level adds that level change.
		if (first.y!=0 && endX-cell.x==first.x && endZ-cell.z==first.z) cart.position.y+=first.y;
		else if (second.y!=0 && endX-cell.x==second.x && endZ-cell.z==second.z) cart.position.y+=second.y;
		// Friction keeps 99.7% of speed when ridden and 96% otherwise, with a further 5% loss in
		// water.
		cart.velocity=cart.velocity.Multiply(rider==cart?.997:.96,0,rider==cart?.997:.96); if (water) cart.velocity*=.95f;
		DVec? sampled=TrackPosition(cart.position);
		if (sampled.HasValue && old.HasValue)
		{
			// Going downhill adds 5% of the height drop to speed, and climbing subtracts it. The
			// cart is then set to the sampled track height.
			double grade=(old.Value.y-sampled.Value.y)*.05,speed=Math.Sqrt(cart.velocity.HorizontalSquared);
			if (speed>0) cart.velocity=cart.velocity.Multiply((speed+grade)/speed,1,(speed+grade)/speed);
			cart.position=new DVec(cart.position.x,sampled.Value.y,cart.position.z);
		}
		if (endX!=cell.x || endZ!=cell.z)
		{
			// After crossing into another cell, velocity points straight along the cell step at
			// the same speed. Example: moving to cell x+1 gives (speed, 0, 0).
			force=Math.Sqrt(cart.velocity.HorizontalSquared); cart.velocity.x=force*(endX-cell.x); cart.velocity.z=force*(endZ-cell.z);
		}
		if (powered)
		{
			force=Math.Sqrt(cart.velocity.HorizontalSquared);
			// A moving cart gains .06 per tick in its direction. A stopped cart on straight track
			// is kicked at .02 away from a conductor block at one end.
			if (force>.01) { cart.velocity.x+=cart.velocity.x/force*.06; cart.velocity.z+=cart.velocity.z/force*.06; }
			else if (shape=="east_west" && Conductor(cell+W)) cart.velocity.x=.02;
			else if (shape=="east_west" && Conductor(cell+E)) cart.velocity.x=-.02;
			else if (shape=="north_south" && Conductor(cell+N)) cart.velocity.z=.02;
			else if (shape=="north_south" && Conductor(cell+S)) cart.velocity.z=-.02;
		}
	}
	bool Conductor(Vector3Int cell)=>MinecraftRedstoneWorld.Conductor(world.BlockAt(cell));
	public DVec? TrackPosition(DVec position)
	{
		// Returns null when there is no rail at or under the position.
		MinecraftPlacedBlock block=RailAt(position);if(block==null)return null;Vector3Int c=block.cell;MinecraftRailState.Exits(Shape(block),out Vector3Int a,out Vector3Int b);
		double startX=c.x+.5+a.x*.5,startY=c.y+.0625+a.y*.5,startZ=c.z+.5+a.z*.5,endX=c.x+.5+b.x*.5,endY=c.y+.0625+b.y*.5,endZ=c.z+.5+b.z*.5;
		double dx=endX-startX,dy=(endY-startY)*2,dz=endZ-startZ,seam=dx==0?position.z-c.z:dz==0?position.x-c.x:((position.x-startX)*dx+(position.z-startZ)*dz)*2;
		// Track height starts .0625 above the cell floor, and the slope terms lift it along sloped
		// shapes.
		return new DVec(startX+dx*seam,startY+dy*seam+(dy<0?1:dy>0?.5:0),startZ+dz*seam);
	}
	/// <summary>
	/// Moves the position offset blocks along the rail direction, with negative values going
	/// backward. It sets y to the rail's level, or one above for slopes, and adds an exit's level
	/// change when the point crosses into that exit's cell, so RailAt finds the next rail.
	/// </summary>
	public DVec? TrackOffset(DVec position,double offset)
	{
		MinecraftPlacedBlock block=RailAt(position);if(block==null)return null;Vector3Int c=block.cell;string shape=Shape(block);MinecraftRailState.Exits(shape,out Vector3Int a,out Vector3Int b);
		double dx=b.x-a.x,dz=b.z-a.z,length=Math.Sqrt(dx*dx+dz*dz);position.x+=dx/length*offset;position.z+=dz/length*offset;position.y=c.y+(shape.StartsWith("ascending_")?1:0);
		int seamX=(int)Math.Floor(position.x)-c.x,seamZ=(int)Math.Floor(position.z)-c.z;
		if (a.y!=0 && seamX==a.x && seamZ==a.z) position.y+=a.y; else if (b.y!=0 && seamX==b.x && seamZ==b.z) position.y+=b.y;
		return TrackPosition(position);
	}
	void MoveCart(Cart cart,DVec delta)
	{
		// Collects shapes across the whole swept box, then resolves the move against them.
		DBox box=CartBounds(cart.position); shapes.Clear(); motor.World.GetShapes(box.Expand(delta),shapes);
		DVec resolved=MinecraftPhysics.Resolve(box,delta,shapes); cart.position+=resolved;
		// grounded is set only when a downward move was cut short.
		cart.grounded=delta.y<0 && resolved.y!=delta.y;
		// Zeroes each velocity component whose movement was clipped.
		if (resolved.x!=delta.x) cart.velocity.x=0; if (resolved.z!=delta.z) cart.velocity.z=0; if (resolved.y!=delta.y) cart.velocity.y=0;
	}
	void PushEntities()
	{
		for (int i=0;i<carts.Count;i++)
		{
			Cart a=carts[i]; DBox abox=CartBounds(a.position);
			// Widens the cart box by .2 on each side, so contact starts slightly before overlap.
			abox.min.x-=.2f; abox.min.z-=.2f; abox.max.x+=.2f; abox.max.z+=.2f;
			if (rider!=a && !manager.isSpectator && motor.Simulation!=null && abox.Intersects(motor.Simulation.Bounds))
			{ DVec f=PushForce(a.position,motor.Simulation.position); a.velocity-=f; motor.Simulation.velocity+=f*.25; }
			foreach (MinecraftNpcHealth npc in MinecraftNpcHealth.All)
			{
				if (npc == null || !npc.IsAvailable) continue;
				Bounds bounds=npc.BodyBounds;
				if (abox.Intersects(new DBox(motor.ToBlocks(bounds.min),motor.ToBlocks(bounds.max)))) { DVec f=PushForce(a.position,motor.ToBlocks(npc.FeetPosition)); a.velocity-=f; npc.Push(f*.25); }
			}
			for (int j=i+1;j<carts.Count;j++)
			{
				Cart b=carts[j];
				if (!abox.Intersects(CartBounds(b.position))) continue;
				DVec push=PushForce(a.position,b.position), axis=b.position-a.position, root=new DVec(axis.x,0,axis.z);
				double length=Math.Sqrt(root.HorizontalSquared); if (length<.0001) continue;
				Vector3 forward=Quaternion.Euler(0,a.yaw,0)*Vector3.forward;
				// Carts collide only when the other cart lies within about 37 degrees of this
				// cart's facing line, ahead or behind.
				if (Math.Abs((root.x*forward.x+root.z*forward.z)/length)<.8f) continue;
				DVec average=(a.velocity+b.velocity)*.5;
				// Each cart keeps 20% of its horizontal velocity, shares the pair's average and is
				// pushed apart. Example: velocities .3 and 0 on x give about .21 and .15 before
				// the push.
				a.velocity=a.velocity.Multiply(.2,1,.2)+new DVec(average.x-push.x,0,average.z-push.z);
				b.velocity=b.velocity.Multiply(.2,1,.2)+new DVec(average.x+push.x,0,average.z+push.z);
			}
		}
	}
	static DVec PushForce(DVec cart,DVec other)
	{
		DVec delta=other-cart; double length=Math.Sqrt(delta.HorizontalSquared);
		if (length<.01) return new DVec();
		// Example: at distance .5 the factor is .1, giving a push of .05. At distance 2 it is
		// .0125, giving .025. Pairs closer than .01 get no push.
		double f=Math.Min(1,1/length)*.1f*.5/length;
		return new DVec(delta.x*f,0,delta.z*f);
	}
	public bool Mount(Cart cart)
	{
		if (!active || manager.isSpectator || rider != null || !carts.Contains(cart)) return false;
		// Leaves any other mount before boarding.
		GetComponent<MinecraftCushions>()?.Dismount(); GetComponent<MinecraftBoats>()?.Dismount(); GetComponent<MinecraftEntityWorld>()?.DismountHappyGhast(); GetComponent<MinecraftEntityWorld>()?.DismountLlama(); GetComponent<MinecraftEntityWorld>()?.DismountAnimal();
		rider=cart; UpdateRiderPosition(); return true;
	}
	public void Dismount()
	{
		// rider is cleared before the exit search, so IsRiding is already false.
		if (rider==null) return; DVec origin=rider.position; rider=null;
		// Tries the four sides, then the four diagonals. Each spot is .9 blocks out and one up,
		// and a 1.8-tall box may drop up to 3 blocks. The first spot that lands within that drop
		// and ends without overlap is used.
		foreach (Vector3Int normal in new[]{E,W,S,N,E+S,W+S,E+N,W+N})
		{
			DVec feet=origin+new DVec(normal.x*.9,1,normal.z*.9); DBox box=MinecraftPhysics.BoxAt(feet,1.8);
			DVec delta=new DVec(0,-3,0); shapes.Clear(); motor.World.GetShapes(box.Expand(delta),shapes);
			DVec resolved=MinecraftPhysics.Resolve(box,delta,shapes); DBox destination=box.Move(resolved);
			if (resolved.y>-3 && !shapes.Any(s=>s.Intersects(destination.Deflate(.000001)))) { motor.SetRidingPosition(motor.ToWorld(feet+resolved)); return; }
		}
		// If no side spot fits, the player is placed .7 above the cart.
		motor.SetRidingPosition(motor.ToWorld(origin+new DVec(0,.7,0)));
	}
	public void UpdateRiderPosition()
	{
		if (!IsRiding || !manager.isMinecraftMode) return;
		if (manager.isSpectator || GetComponent<MinecraftPlayerStats>().IsDead) { Dismount(); return; }
		// Sits the player .4125 below the cart's feet position.
		motor.SetRidingPosition(motor.ToWorld(rider.position+new DVec(0,-.4125,0)));
	}
	void Update() { if (IsRiding && !manager.InputBlocked && MinecraftOptions.GetKeyDown("sneak")) Dismount(); }
	/// <summary>
	/// Draws each cart at RenderAlpha between its previous and current tick positions.
	/// </summary>
	void LateUpdate() { if(active && !manager.WorldPaused) { float a=motor.RenderAlpha; foreach(Cart c in carts) RenderCart(c,c.previousPosition+(c.position-c.previousPosition)*a); } }
	Cart RayCart(Ray ray,float range)
	{
		// Cart triggers are ignored here, so the nearest solid hit, not counting the player,
		// limits how far a cart can be picked.
		float best=range*motor.unitsPerBlock;foreach(RaycastHit h in Physics.RaycastAll(ray,best,-1,QueryTriggerInteraction.Ignore)){if(!motor.IsSelf(h.collider))best=Mathf.Min(best,h.distance);}
		// The chosen cart is the nearest one whose bounds the ray enters within that limit.
		Cart selected=null;foreach(Cart cart in carts){DBox b=CartBounds(cart.position);Bounds box=new Bounds((motor.ToWorld(b.min)+motor.ToWorld(b.max))*.5f,motor.ToWorld(b.max-b.min));if(box.IntersectRay(ray,out float d)&&d<=best){best=d;selected=cart;}}
		return selected;
	}
	public bool TryUse(int slot)
	{
		if(!active||manager.InputBlocked||manager.isSpectator)return false;
		Ray ray=manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();Cart cart=RayCart(ray,combat.BaseAttackRange+(manager.isCreative?2:0));
		// Sneaking skips mounting, so a cart can be placed while looking at another cart.
		if(cart!=null&&!MinecraftOptions.GetKey("sneak"))return Mount(cart);
		if(slot<0||slot>=inventory.slots.Length||inventory.slots[slot].id!="minecraft:minecart")return false;
		float range=world.EffectiveInteractionRange*motor.unitsPerBlock;
		// Walks hits in distance order, including triggers. The player and carts are skipped. The
		// first rail hit places a cart, other triggers are passed through, and any other solid hit
		// ends the search.
		foreach(RaycastHit h in Physics.RaycastAll(ray,range,-1,QueryTriggerInteraction.Collide).OrderBy(h=>h.distance))
		{
			if(motor.IsSelf(h.collider)||h.collider.GetComponentInParent<MinecraftMinecart>()!=null)continue;
			MinecraftPlacedBlock block=h.collider.GetComponentInParent<MinecraftPlacedBlock>();
			// The cart spawns at the rail centre, .0625 above the floor and half a block higher on
			// slopes. One minecart is taken from the slot outside creative mode.
			if(block!=null&&IsRail(block.blockId)){SpawnCart(MinecraftBlockWorld.CellOrigin(block.cell)+new Vector3(.5f,.0625f+(Shape(block).StartsWith("ascending_")?.5f:0),.5f)*motor.unitsPerBlock);if(!manager.isCreative)inventory.Remove(slot,1);motor.TriggerSwing();return true;}
			if(h.collider.isTrigger)continue;
			return false;
		}
		return false;
	}
	public bool TryAttack()
	{
		if(!active||manager.InputBlocked||manager.isSpectator)return false;
		Cart cart=RayCart(manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay(),combat.BaseAttackRange+(manager.isCreative?2:0));
		// Damage scales with attack strength as .2 + .8 times strength squared. Example: strength
		// .5 gives 40% of base damage.
		if(cart==null)return false;float strength=combat.AttackStrength;DamageCart(cart,combat.AttackDamage*(.2f+.8f*strength*strength),manager.isCreative);motor.TriggerSwing();return true;
	}
	/// <summary>
	/// Uses the same target test as TryAttack, without acting on the result.
	/// </summary>
	public bool HasAttackTarget()=>active&&manager!=null&&!manager.InputBlocked&&!manager.isSpectator&&RayCart(manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay(),combat.BaseAttackRange+(manager.isCreative?2:0))!=null;
	static double Clamp(double value,double min,double max)=>Math.Max(min,Math.Min(max,value));
}
