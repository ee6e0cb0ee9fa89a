/*
 * Animates piston extension and retraction on a grid of placed blocks, and pushes or drags players
 * and NPCs along. ApplyPower builds a movement plan through the nested Resolver and moves the
 * blocks logically at once. It then rewinds their transforms, so that Tick can slide them into
 * place over two ticks. Each running piston's Operation lives in a dictionary keyed by instance
 * ID; while a piston is in motion, ApplyPower only records the requested power. Tick applies any
 * pending change after the operation ends, and OnRemoved cuts operations short when a piston or
 * its head is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;
public sealed class MinecraftPistons:MonoBehaviour
{
 /// <summary>
 /// One push-reaction record per block id: reaction is matched against IMMOVEABLE, POPPED, PUSH and
 /// PUSH_PULL, and blockEntity marks blocks that are never moved.
 /// </summary>
 [Serializable] public sealed class PushProperty{public string id,reaction;public bool blockEntity;}
 [Serializable] private sealed class File{public PushProperty[] blocks;}
 /// <summary>
 /// Filled lazily by Property; if the resource is missing it stays empty, and every lookup falls
 /// back to the default.
 /// </summary>
 private static Dictionary<string,PushProperty> properties;
 /// <summary>
 /// Ids missing from the table get a new PUSH_PULL record, so unknown blocks are treated as fully
 /// movable unless other catalog checks refuse them.
 /// </summary>
 public static PushProperty Property(string id){if(properties==null){properties=new Dictionary<string,PushProperty>();TextAsset asset=Resources.Load<TextAsset>("MinecraftData/pistons26_3");if(asset!=null)foreach(var item in JsonUtility.FromJson<File>(asset.text).blocks)properties[item.id]=item;}PushProperty value;return properties.TryGetValue(id,out value)?value:new PushProperty{id=id,reaction="PUSH_PULL"};}
 private MinecraftBlockWorld world;private MinecraftIntegrationManager manager;private MinecraftPlayerController motor;private bool active;
 public int MovingCount=>operations.Values.Sum(o=>o.moving.Count);
 private sealed class Motion{public MinecraftPlacedBlock block;public Vector3 from,to;}
 /// <summary>
 /// age counts Tick calls since start. drop is set when power is cut during the first tick of an
 /// extension, and it turns into an entry in dropping.
 /// </summary>
 private sealed class Operation{public MinecraftPlacedBlock piston;public bool extending,desiredPower,drop;public int age;public Vector3Int direction;public readonly List<Motion> moving=new List<Motion>();}
 private readonly Dictionary<int,Operation> operations=new Dictionary<int,Operation>();
 /// <summary>
 /// Pistons whose next sticky retraction must leave the front block in place; ApplyPower consumes
 /// the entry.
 /// </summary>
 private readonly HashSet<int> dropping=new HashSet<int>();
 /// <summary>
 /// Keeps the piston body and its head consistent when either one is removed: both halves are
 /// removed, and any animation still running is finished instantly.
 /// </summary>
 public void OnRemoved(MinecraftPlacedBlock removed,bool creative)
 {
  if(removed==null)return;Resolve();
  bool head=removed.blockId=="minecraft:piston_head";
  if(!head&&removed.blockId!="minecraft:piston"&&removed.blockId!="minecraft:sticky_piston")return;
  Vector3Int facing=MinecraftBlockConnections.Facing(Get(removed,"facing","north"));
  var target=world.BlockAt(removed.cell+(head?-facing:facing));
  // The partner only counts when it faces the same way, and, for a removed head, when it is an
  // extended piston directly behind it.
  bool pair=target!=null&&Get(target,"facing","north")==Get(removed,"facing","north")&&(head?(target.blockId=="minecraft:piston"||target.blockId=="minecraft:sticky_piston")&&Get(target,"extended","false")=="true":target.blockId=="minecraft:piston_head");
  // Blocks still in motion are snapped to their destination transform so they don't stay halfway.
  // The two removed halves are skipped, since they are about to disappear.
  foreach(var found in operations.ToArray())if(found.Value.piston==removed||(pair&&found.Value.piston==target)){foreach(var motion in found.Value.moving)if(motion.block!=null&&motion.block!=removed&&motion.block!=target){motion.block.transform.position=motion.to;world.RefreshPlacedCollision(motion.block);}operations.Remove(found.Key);dropping.Remove(found.Key);}
  if(!pair)return;
  // Breaking the head drops the piston body's items at the centre of its cell (2.5 world units per
  // block), unless in creative mode or block drops are off.
  if(head&&!creative&&MinecraftCommandRules.GetBool("block_drops"))foreach(var drop in MinecraftBlockCatalog.GetDrops(target.blockId,new MinecraftItemStack(),target.state))MinecraftDroppedItem.SpawnAt(GetComponent<MinecraftInventory>(),drop,target.transform.position+Vector3.one*2.5f/2f,10);
  world.RemoveForPriming(target,true,false);
 }
 private void Awake(){Resolve();}private void Resolve(){if(world==null)world=GetComponent<MinecraftBlockWorld>();if(manager==null)manager=GetComponent<MinecraftIntegrationManager>();if(motor==null)motor=GetComponent<MinecraftPlayerController>();}
 public void EnterMode(){Resolve();active=true;}
 public void ExitMode(){active=false;}
 private static string Get(MinecraftPlacedBlock b,string key,string fallback="")=>MinecraftBlockConnections.Value(b.state,key,fallback);
 private static bool Sticky(MinecraftPlacedBlock b)=>b!=null&&(b.blockId=="minecraft:slime_block"||b.blockId=="minecraft:honey_block");
 private static bool CanStick(MinecraftPlacedBlock a,MinecraftPlacedBlock b){return a!=null&&b!=null&&!(a.blockId=="minecraft:slime_block"&&b.blockId=="minecraft:honey_block")&&!(a.blockId=="minecraft:honey_block"&&b.blockId=="minecraft:slime_block")&&(Sticky(a)||Sticky(b));}
 public bool IsMoving(MinecraftPlacedBlock block){if(block==null||operations.Count==0)return false;foreach(var operation in operations.Values){if(operation.piston==block)return true;foreach(var motion in operation.moving)if(motion.block==block)return true;}return false;}
 /// <summary>
 /// A null block means an empty cell and counts as pushable. connection is the direction from which
 /// the block would be reached: PUSH blocks move only when that matches the movement, so sticky
 /// blocks cannot drag them sideways or backwards.
 /// </summary>
 public static bool IsPushable(MinecraftPlacedBlock block,Vector3Int movement,bool allowPopped,Vector3Int connection)
 {
  if(block==null)return true;string id=block.blockId;var definition=MinecraftBlockCatalog.Get(id);if(definition==null)return false;
  // An extended piston is immovable; a retracted one moves even though it is not in the property
  // table.
  if(id=="minecraft:piston"||id=="minecraft:sticky_piston")return Get(block,"extended","false")!="true";
  // Negative hardness marks unbreakable blocks. POPPED blocks are pushable only where the caller
  // accepts them being destroyed instead.
  if(definition.hardness<0)return false;var match=Property(id);if(match.reaction=="IMMOVEABLE")return false;if(match.reaction=="POPPED")return allowPopped;if(match.reaction=="PUSH"&&movement!=connection)return false;return !match.blockEntity;
 }
 public sealed class Plan{public readonly List<MinecraftPlacedBlock> push=new List<MinecraftPlacedBlock>(),destroy=new List<MinecraftPlacedBlock>();public Vector3Int direction;}
 /// <summary>
 /// Succeeds only if the Resolver finds at most 12 movable blocks and every destination is
 /// physically free. plan.direction is the facing when extending and its opposite when pulling.
 /// </summary>
 public bool ResolvePlan(MinecraftPlacedBlock piston,bool extending,out Plan plan)
 {
  Resolve();plan=new Plan();if(piston==null)return false;var facing=MinecraftBlockConnections.Facing(Get(piston,"facing","north"));plan.direction=extending?facing:-facing;var resolver=new Resolver(this,piston,extending,facing,plan);return resolver.Resolve()&&NativeDestinationsClear(piston,plan,extending,facing);
 }
 private bool NativeDestinationsClear(MinecraftPlacedBlock piston,Plan plan,bool extending,Vector3Int facing)
 {
  // Colliders of blocks that are about to move, of the piston itself and of its own head (when
  // retracting) will vacate their space, so they don't count as obstacles.
  var excluded=new HashSet<MinecraftPlacedBlock>(plan.push.Concat(plan.destroy));excluded.Add(piston);var currentHead=world.BlockAt(piston.cell+facing);if(!extending&&currentHead!=null&&currentHead.blockId=="minecraft:piston_head")excluded.Add(currentHead);
  foreach(var block in plan.push)if(!DestinationClear(block.cell+plan.direction,MinecraftBlockCatalog.GetCollisionBoxes(block.blockId,block.state),excluded))return false;
  // Extending also needs the head's cell free, checked as a full unit cube.
  if(extending){var cell=piston.cell+facing;var shapes=new List<Bounds>{new Bounds(Vector3.one*.5f,Vector3.one)};return DestinationClear(cell,shapes,excluded);}
  return true;
 }
 private bool DestinationClear(Vector3Int cell,List<Bounds> shapes,HashSet<MinecraftPlacedBlock> ignored)
 {
  // Shapes are in block units and scaled by 2.5 to world space; the half-extents shrink slightly
  // so that touching neighbours don't register. The player and NPCs are ignored here, because
  // PushEntities moves them. Any collider that is not one of the ignored blocks blocks the move.
  foreach(var shape in shapes){var center=MinecraftBlockWorld.CellOrigin(cell)+shape.center*2.5f;var size=Vector3.Max(shape.extents*2.5f-Vector3.one*.0025f,.0001f*Vector3.one);foreach(var hit in Physics.OverlapBox(center,size,Quaternion.identity,~0,QueryTriggerInteraction.Ignore)){if(motor.IsSelf(hit)||hit.GetComponentInParent<MinecraftNpcHealth>()!=null)continue;var block=hit.GetComponentInParent<MinecraftPlacedBlock>();if(block==null||!ignored.Contains(block))return false;}}
  return true;
 }
 public bool ApplyPower(MinecraftPlacedBlock piston,bool powered)
 {
  // Returns true only when a new movement actually starts.
  Resolve();if(!active||!manager.isMinecraftMode||piston==null||(piston.blockId!="minecraft:piston"&&piston.blockId!="minecraft:sticky_piston"))return false;int id=piston.GetInstanceID();Operation operation;
  // A piston in motion just remembers the latest request. Unpowering within the first tick of an
  // extension (age 0 or 1) sets drop, so the retraction that follows leaves the pulled block
  // behind.
  if(operations.TryGetValue(id,out operation)){operation.desiredPower=powered;if(!powered&&operation.extending&&operation.age<2)operation.drop=true;return false;}
  bool extended=Get(piston,"extended","false")=="true";if(extended==powered)return false;var facing=MinecraftBlockConnections.Facing(Get(piston,"facing","north"));Plan plan;
  if(powered){if(!ResolvePlan(piston,true,out plan))return false;}else
  {
   plan=new Plan{direction=-facing};
   // dropping.Remove both tests and clears the flag, so a drop skips the pull only once.
   if(piston.blockId=="minecraft:sticky_piston"&&!dropping.Remove(id))
   {
    var second=world.BlockAt(piston.cell+facing*2);
    // A pull is attempted only for PUSH_PULL blocks or pistons two cells ahead. If planning fails,
    // the piston still retracts, with an empty plan.
    if(second!=null&&(Property(second.blockId).reaction=="PUSH_PULL"||second.blockId=="minecraft:piston"||second.blockId=="minecraft:sticky_piston")&&ResolvePlan(piston,false,out Plan sticky))plan=sticky;
   }
   // The head is removed first so that the retraction plan's destinations are not occupied by it.
   var headCell=piston.cell+facing;var head=world.BlockAt(headCell);if(head!=null&&head.blockId=="minecraft:piston_head")world.RemoveForPriming(head,false,false);
  }
  operation=new Operation{piston=piston,extending=powered,desiredPower=powered,direction=plan.direction};
  foreach(var block in plan.destroy)Pop(block);
  // Blocks farthest along the movement move first, so each destination is already vacated. For
  // example, pushing east from x=5 and x=6 moves 6→7 before 5→6. from is the old transform
  // position and to is the new one.
  foreach(var block in plan.push.OrderByDescending(b=>Dot(b.cell,plan.direction)).ToArray()){var before=block.transform.position;var destination=block.cell+plan.direction;if(!world.MovePlacedBlock(block,destination))throw new InvalidOperationException("Resolved piston destination unexpectedly became occupied");operation.moving.Add(new Motion{block=block,from=before,to=block.transform.position});}
  var pistonState=new Dictionary<string,string>(piston.state);pistonState["extended"]=powered?"true":"false";world.UpdatePlacedState(piston,pistonState,true);
  if(powered)
  {
   var pushState=new Dictionary<string,string>{{"facing",Get(piston,"facing","north")},{"type",piston.blockId=="minecraft:sticky_piston"?"sticky":"normal"},{"short","false"}};
   // The new head animates out from the piston body's own origin.
   var headCell=piston.cell+facing;if(world.PlaceFromFalling(headCell,"minecraft:piston_head",pushState)){var head=world.BlockAt(headCell);operation.moving.Add(new Motion{block=head,from=MinecraftBlockWorld.CellOrigin(piston.cell),to=head.transform.position});}
  }
  // Every moved block is put back at its old position to be slid forward by Tick; fluid visuals
  // are hidden during the move.
  foreach(var motion in operation.moving)if(motion.block!=null){motion.block.transform.position=motion.from;foreach(var fluid in motion.block.GetComponentsInChildren<MinecraftFluidVisual>())fluid.gameObject.SetActive(false);}
  // SyncTransforms makes the rewound transforms visible to physics before collisions are
  // refreshed.
  operations.Add(id,operation);Physics.SyncTransforms();foreach(var motion in operation.moving)world.RefreshPlacedCollision(motion.block);
  MinecraftAudio.PlayAt(powered?"block.piston.extend":"block.piston.contract",piston.transform.position,.5f,.6f+UnityEngine.Random.value*(powered?.25f:.15f));
  return true;
 }
 private void Pop(MinecraftPlacedBlock block)
 {
  if(block==null)return;
  Vector3 position=block.transform.position+Vector3.one*1.25f;
  var pairs=GetComponent<MinecraftPairedBlocks>();
  if(pairs!=null&&pairs.RemovePair(block,new MinecraftItemStack(),MinecraftCommandRules.GetBool("block_drops"),false,out List<MinecraftItemStack> drops))
  {
   foreach(var drop in drops)MinecraftDroppedItem.SpawnAt(GetComponent<MinecraftInventory>(),drop,position,10);
   return;
  }
  if(MinecraftCommandRules.GetBool("block_drops"))foreach(var drop in MinecraftBlockCatalog.GetDrops(block.blockId,new MinecraftItemStack(),block.state))MinecraftDroppedItem.SpawnAt(GetComponent<MinecraftInventory>(),drop,position,10);
  world.RemoveForPriming(block,true,true);
 }
 public void Tick()
 {
  // Only runs while the mode is active and the world is not paused; progress does not advance
  // while paused.
  if(!active||!manager.isMinecraftMode||manager.WorldPaused||operations.Count==0)return;
  foreach(var found in operations.ToArray())
  {
   // age 1 gives progress 0.5 and age 2 gives 1, so each movement takes exactly two ticks.
   var operation=found.Value;float progress=Mathf.Min(1,++operation.age*.5f);
   foreach(var motion in operation.moving)
   {
    if(motion.block==null)continue;var next=Vector3.Lerp(motion.from,motion.to,progress);var delta=next-motion.block.transform.position;
    CarryOnHoney(motion.block,delta,operation.direction);PushEntities(motion.block,delta,operation.direction);
    motion.block.transform.position=next;world.RefreshPlacedCollision(motion.block);
   }
   // The operation finishes on its second tick, after blocks reach their final position.
   if(operation.age<2)continue;
   // Removal comes before the re-apply below, so ApplyPower sees no running operation and can
   // start a new one.
   operations.Remove(found.Key);if(operation.drop)dropping.Add(found.Key);
   foreach(var motion in operation.moving)if(motion.block!=null&&Get(motion.block,"waterlogged")=="true"){var waterlogged=new Dictionary<string,string>(motion.block.state);waterlogged["waterlogged"]="false";world.UpdatePlacedState(motion.block,waterlogged,true);}
   // Power changes that arrived mid-motion are applied now; with drop set, a sticky retraction
   // consumes the dropping entry.
   if(operation.piston!=null&&operation.desiredPower!=operation.extending)ApplyPower(operation.piston,operation.desiredPower);
  }
  Physics.SyncTransforms();
 }
 private void CarryOnHoney(MinecraftPlacedBlock block,Vector3 delta,Vector3Int direction)
 {
  if(block.blockId!="minecraft:honey_block"||direction.y!=0)return;
  // The carry zone spans the block's footprint, from 15/16 of a block up to 1.5 blocks above its
  // base. Vertical motion is left to PushEntities.
  float scale=2.5f;Vector3 top=block.transform.position+Vector3.up*(15f/16f*scale),far=block.transform.position+new Vector3(1,1.500001f,1)*scale;
  if(motor.Simulation!=null&&motor.Simulation.onGround&&!manager.isSpectator)
  {
   Vector3 feet=motor.ToWorld(motor.Simulation.position);
   if(feet.x>=top.x&&feet.x<=far.x&&feet.z>=top.z&&feet.z<=far.z&&feet.y>=top.y-.001f&&feet.y<far.y)
    motor.ApplyPistonPush(motor.ToBlocks(delta));
  }
  foreach(var body in MinecraftNpcHealth.All.ToArray())
  {
   if(body==null||!body.IsAvailable||body.PhysicsOwnsMotion)continue;
   Vector3 feet=body.FeetPosition;
   // NPCs are carried only when their feet are within 0.025 world units of the honey top; the
   // player only needs to be grounded inside the zone.
   if(feet.x>=top.x&&feet.x<=far.x&&feet.z>=top.z&&feet.z<=far.z&&Mathf.Abs(feet.y-top.y)<.01f*scale)
    body.PushByPiston(delta);
  }
 }
 private void PushEntities(MinecraftPlacedBlock block,Vector3 delta,Vector3Int direction)
 {
  // Steps with negligible movement (squared length below 1e-8) push nothing.
  if(delta.sqrMagnitude<.00000001f)return;
  foreach(var shape in MinecraftBlockCatalog.GetCollisionBoxes(block.blockId,block.state))
  {
   Bounds before=new Bounds(block.transform.position+shape.center*2.5f,shape.size*2.5f),after=new Bounds(before.center+delta,before.size),sweep=before;sweep.Encapsulate(after);
   if(motor.Simulation!=null&&!manager.isSpectator)
   {
    var feet=this.motor.Simulation.Bounds;Bounds motor=new Bounds(this.motor.ToWorld((feet.min+feet.max)*.5),this.motor.ToWorld(feet.max-feet.min));
    // The player's simulation bounds are converted to world space, and the push is converted back
    // to block units.
    float distance=PushDistance(sweep,after,motor,direction,delta.magnitude);if(distance>0)this.motor.ApplyPistonPush(this.motor.ToBlocks((Vector3)direction*distance));
    // Slime sets the player's velocity on the movement axis to the direction's sign, in addition
    // to displacing them.
    if(distance>0&&block.blockId=="minecraft:slime_block"){int axis=direction.x!=0?0:(direction.y!=0?1:2);this.motor.Simulation.velocity.Set(axis,direction[axis]);}
   }
   foreach(var body in MinecraftNpcHealth.All.ToArray())
    if(body!=null&&body.IsAvailable){float distance=PushDistance(sweep,after,body.BodyBounds,direction,delta.magnitude);if(distance>0)body.PushByPiston((Vector3)direction*distance);}
  }
 }
 /// <summary>
 /// Returns zero unless the swept box overlaps the entity beyond a tiny tolerance. Otherwise it
 /// returns how far the moved box intrudes along the movement axis, capped at this step's length,
 /// plus a 0.025 margin. For example, moving +x with moved.max.x=3.0, entity.min.x=2.8 and a 1.25
 /// step gives 0.2+0.025=0.225.
 /// </summary>
 private static float PushDistance(Bounds sweep,Bounds moved,Bounds entity,Vector3Int direction,float maximum)
 {
  if(sweep.min.x>=entity.max.x-.000001f||sweep.max.x<=entity.min.x+.000001f||sweep.min.y>=entity.max.y-.000001f||sweep.max.y<=entity.min.y+.000001f||sweep.min.z>=entity.max.z-.000001f||sweep.max.z<=entity.min.z+.000001f)return 0;
  int axis=direction.x!=0?0:(direction.y!=0?1:2);float amount=direction[axis]>0?moved.max[axis]-entity.min[axis]:entity.max[axis]-moved.min[axis];return amount>0?Mathf.Min(amount,maximum)+.01f*2.5f:0;
 }
 private static int Dot(Vector3Int a,Vector3Int b)=>a.x*b.x+a.y*b.y+a.z*b.z;
 private sealed class Resolver
 {
  private readonly MinecraftPistons owner;private readonly MinecraftPlacedBlock piston;private readonly bool extending;private readonly Vector3Int facing;private readonly Plan plan;
  public Resolver(MinecraftPistons owner,MinecraftPlacedBlock piston,bool extending,Vector3Int facing,Plan plan){this.owner=owner;this.piston=piston;this.extending=extending;this.facing=facing;this.plan=plan;}
  /// <summary>
  /// When retracting, the piston's own head hides as empty, so it neither blocks nor joins the
  /// plan.
  /// </summary>
  private MinecraftPlacedBlock At(Vector3Int cell)
  {var block=owner.world.BlockAt(cell);return !extending&&cell==piston.cell+facing&&block!=null&&block.blockId=="minecraft:piston_head"?null:block;}
  public bool Resolve()
  {
   // Extending starts at the cell right in front; pulling starts two cells out, past the head.
   var frontier=piston.cell+facing*(extending?1:2);var block=At(frontier);
   if(!Pushable(block,false,facing))
   {if(extending&&block!=null&&Property(block.blockId).reaction=="POPPED"){plan.destroy.Add(block);return true;}return false;}
   if(!AddLine(frontier,plan.direction))return false;
   // The loop reads Count each pass, so blocks added by Branch are themselves checked for sticky
   // neighbours.
   for(int i=0;i<plan.push.Count;i++)if(Sticky(plan.push[i])&&!Branch(plan.push[i]))return false;
   return true;
  }
  private bool Pushable(MinecraftPlacedBlock b,bool allow,Vector3Int connection) => !owner.IsMoving(b)&&IsPushable(b,plan.direction,allow,connection);
  private bool AddLine(Vector3Int start,Vector3Int connection)
  {
   // Empty, refused, already-planned cells and the piston itself add nothing, but they are not
   // failures; this is how sideways PUSH blocks are left behind.
   var block=At(start);if(block==null||!Pushable(block,false,connection)||block==piston||plan.push.Contains(block))return true;
   // behind starts at 1 for the start block, and the total planned must stay at or below 12.
   int behind=1;if(behind+plan.push.Count>12)return false;
   // Walks against the movement while blocks stick together, collecting the chain that is dragged
   // along behind the start block.
   while(Sticky(block)){var previous=block;block=At(start-plan.direction*behind);if(block==null||!CanStick(previous,block)||!Pushable(block,false,-plan.direction)||block==piston)break;if(++behind+plan.push.Count>12)return false;}
   // Adds the chain from its far end towards start, so the list keeps trailing blocks first.
   int added=0;for(int cell=behind-1;cell>=0;cell--){plan.push.Add(At(start-plan.direction*cell));added++;}
   int ahead=1;while(true)
   {
    var current=At(start+plan.direction*ahead);int colliding=current!=null?plan.push.IndexOf(current):-1;
    // When the line runs into a block already planned, the entries added in this call are moved
    // ahead of that block and the ones after it. Sticky branches are then checked again for the
    // reordered prefix.
    if(colliding>=0){int retained=plan.push.Count-added;var pull=plan.push.Take(colliding).ToList();var keep=plan.push.Skip(retained).ToList();var push=plan.push.Skip(colliding).Take(retained-colliding).ToList();plan.push.Clear();plan.push.AddRange(pull);plan.push.AddRange(keep);plan.push.AddRange(push);for(int i=0;i<=colliding+added;i++)if(Sticky(plan.push[i])&&!Branch(plan.push[i]))return false;return true;}
    // Unlike the start block, anything unmovable ahead blocks the whole plan, and so does meeting
    // the piston itself.
    if(current==null)return true;if(!Pushable(current,true,plan.direction)||current==piston)return false;
    // A POPPED block ends the line; it is queued for destruction rather than moved.
    if(Property(current.blockId).reaction=="POPPED"){if(!plan.destroy.Contains(current))plan.destroy.Add(current);return true;}
    if(plan.push.Count>=12)return false;
    plan.push.Add(current);added++;ahead++;
   }
  }
  private bool Branch(MinecraftPlacedBlock block)
  {
   // Only the four faces perpendicular to the movement are followed; blocks in line with it are
   // already covered by AddLine. Slime and honey never stick to each other.
   foreach(var dir in new[]{Vector3Int.up,Vector3Int.down,Vector3Int.left,Vector3Int.right,new Vector3Int(0,0,-1),new Vector3Int(0,0,1)})
    if(Dot(dir,plan.direction)==0&&CanStick(At(block.cell+dir),block)&&!AddLine(block.cell+dir,dir))return false;
   return true;
  }
 }
}
