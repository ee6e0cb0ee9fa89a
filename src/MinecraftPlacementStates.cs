/*
 * Builds the block-state dictionary for a block about to be placed, using the player's forward
 * vector, the look vector, the clicked face, the hit point and the blocks around the target cell.
 * Resolve is the entry point: it starts from the catalog's default state and then sets properties
 * according to the block class. Attached blocks try candidate directions nearest-first through
 * FindSupport and Support, and Resolve returns null when nothing can hold them. ResolveBlockId is
 * a separate step that swaps a floor variant id for its wall variant when the click was on a side
 * face.
 */
using System.Collections.Generic;
using SchoolMinecraft;
using UnityEngine;
public static class MinecraftPlacementStates {
 public static string Opposite(string direction){return direction=="up"?"down":direction=="down"?"up":MinecraftPairedBlocks.Opposite(direction);}
 public static Vector3Int Direction(string direction){return direction=="up"?Vector3Int.up:direction=="down"?Vector3Int.down:MinecraftPairedBlocks.Direction(direction);}
 /// <summary>
 /// Any value other than up, down, east or west falls through to "z", including null and unknown
 /// strings.
 /// </summary>
 public static string Axis(string direction){return direction=="up"||direction=="down"?"y":direction=="east"||direction=="west"?"x":"z";}
 /// <summary>
 /// Only the horizontal cycle is meaningful here; up, down and unknown values all return "north".
 /// </summary>
 public static string Clockwise(string direction){return direction=="north"?"east":direction=="east"?"south":direction=="south"?"west":"north";}
 /// <summary>
 /// Picks the dominant axis of the vector. The y axis wins only when it is strictly largest, so
 /// (1,1,0) gives "east", and a zero vector gives "north".
 /// </summary>
 public static string Face(Vector3 direction){float x=Mathf.Abs(direction.x),y=Mathf.Abs(direction.y),z=Mathf.Abs(direction.z);
  return y>x&&y>z?direction.y>0?"up":"down":x>z?direction.x>0?"east":"west":direction.z>0?"south":"north";}
 /// <summary>
 /// Yaw in degrees, where a forward vector along +z gives 0 and (-1,0,0) gives atan2(1,0) = 90.
 /// </summary>
 public static float JavaYaw(Vector3 forward){return Mathf.Atan2(-forward.x,forward.z)*Mathf.Rad2Deg;}
 /// <summary>
 /// Rounds to one of 16 steps of 22.5 degrees, and the mask wraps negative values. For example, -90
 /// becomes -4 + 0.5, which floors to -4, and -4 &amp; 15 = 12.
 /// </summary>
 public static int RotationSegment(float degrees){return Mathf.FloorToInt(degrees*16/360+.5f)&15;}
 /// <summary>
 /// Ids the catalog does not know, or clicks on a mostly vertical normal (|y| &gt; 0.5), keep the
 /// normalized floor id.
 /// </summary>
 public static string ResolveBlockId(string id,Vector3 normal){id=MinecraftItemRegistry.NormalizeId(id);var d=MinecraftBlockCatalog.Get(id);if(d==null||Mathf.Abs(normal.y)>.5f)return id;
  string wall=id;switch(d.blockClass){
   case "StandingSignBlock":wall=id.Replace("_sign","_wall_sign");break;
   case "CeilingHangingSignBlock":wall=id.Replace("_hanging_sign","_wall_hanging_sign");break;
   case "BannerBlock":wall=id.Replace("_banner","_wall_banner");break;
   case "TorchBlock":case "RedstoneTorchBlock":wall=id.Replace("torch","wall_torch");break;
   // Ids ending in _skull swap that suffix; every other id in these classes swaps _head instead.
   case "SkullBlock":case "PlayerHeadBlock":case "WitherSkullBlock":wall=id.EndsWith("_skull")?id.Replace("_skull","_wall_skull"):id.Replace("_head","_wall_head");break;
   case "BaseCoralFanBlock":case "CoralFanBlock":wall=id.Replace("_fan","_wall_fan");break;
  }
  // The wall id is used only if the catalog has it; otherwise the original id is returned.
  return MinecraftBlockCatalog.Get(wall)==null?id:wall;}
 /// <summary>
 /// Orders all six directions from most to least aligned with the look vector. The opposites are
 /// appended in reverse, so the least aligned direction comes last.
 /// </summary>
 public static string[] NearestLookingDirections(Vector3 look,string clickedFace=null){
  string horizontal=look.x>0?"east":"west",vertical=look.y>0?"up":"down",depth=look.z>0?"south":"north";
  float x=Mathf.Abs(look.x),y=Mathf.Abs(look.y),z=Mathf.Abs(look.z);
  // Example: for look (0.2,-0.9,0.4), x > z fails and y > z holds, which gives down, south, east;
  // the full list is then down, south, east, west, north, up.
  string a,b,c;if(x>z){if(y>x){a=vertical;b=horizontal;c=depth;}else if(z>y){a=horizontal;b=depth;c=vertical;}else{a=horizontal;b=vertical;c=depth;}}
  else if(y>z){a=vertical;b=depth;c=horizontal;}else if(x>y){a=depth;b=horizontal;c=vertical;}else{a=depth;b=vertical;c=horizontal;}
  var values=new List<string>{a,b,c,Opposite(c),Opposite(b),Opposite(a)};
  // The direction pointing into the clicked block moves to the front. Clicking a top face ("up")
  // therefore tries "down" first.
  if(clickedFace!=null){string started=Opposite(clickedFace);values.Remove(started);values.Insert(0,started);}
  return values.ToArray();}
 /// <summary>
 /// Returns the fallback for a null block or a missing key.
 /// </summary>
 static string Value(MinecraftPlacedBlock block,string key,string fallback){string value;return block!=null&&block.state.TryGetValue(key,out value)?value:fallback;}
 static bool Support(MinecraftBlockWorld world,Vector3Int cell,string toward){
  // With no world, every direction counts as supported.
  if(world==null)return true;Vector3Int expose=Direction(toward);
  // neededFace is the centre of the neighbour's face that touches this cell, in unit-cube
  // coordinates. For east, (0.5,0.5,0.5) - (0.5,0,0) = (0,0.5,0.5), the neighbour's west face.
  var neighbour=world.BlockAt(cell+expose);if(neighbour!=null){Vector3 neededFace=Vector3.one/2-(Vector3)expose/2;
   foreach(var box in MinecraftBlockCatalog.GetCollisionBoxes(neighbour.blockId,neighbour.state))
    if(neededFace.x>=box.min.x-.001f&&neededFace.x<=box.max.x+.001f&&neededFace.y>=box.min.y-.001f&&neededFace.y<=box.max.y+.001f&&neededFace.z>=box.min.z-.001f&&neededFace.z<=box.max.z+.001f)return true;
   // A catalog neighbour whose collision boxes all miss that point, or that has no boxes, gives no
   // support.
   return false;}
  // With no catalog block there, this casts from the cell offset by 1.25 per axis over a distance
  // of 1.29, just past the boundary. Any non-trigger collider counts unless it belongs to an NPC,
  // the player or a body proxy.
  foreach(var hit in Physics.RaycastAll(MinecraftBlockWorld.CellOrigin(cell)+Vector3.one*2.5f/2,(Vector3)expose,1.29f,~0,QueryTriggerInteraction.Ignore))if(hit.collider!=null&&hit.collider.GetComponentInParent<MinecraftNpcHealth>()==null&&hit.collider.GetComponentInParent<PlayerScript>()==null&&hit.collider.GetComponentInParent<MinecraftBodyProxy>()==null)return true;return false;}
 /// <summary>
 /// Returns the first candidate, in the given order, that passes the filter and has support, or
 /// null if none does.
 /// </summary>
 static string FindSupport(MinecraftBlockWorld world,Vector3Int cell,string[] nearest,System.Func<string,bool> allowed){//nearest-first support search.
  for(int i=0;i<nearest.Length;i++)if(allowed(nearest[i])&&Support(world,cell,nearest[i]))return nearest[i];return null;}
 /// <summary>
 /// Reads vertical_direction, falling back to tip_direction and then to "up".
 /// </summary>
 static bool SpikeWithDirection(MinecraftPlacedBlock block,string direction){return block!=null&&MinecraftBlockCatalog.HasTag(block.blockId,"speleothems")&&Value(block,"vertical_direction",Value(block,"tip_direction","up"))==direction;}
 /// <summary>
 /// The cell behind the tip holds either a same-id spike pointing the same way, or a block that
 /// supports from the opposite side.
 /// </summary>
 static bool SpikeSupport(MinecraftBlockWorld world,Vector3Int cell,string id,string direction){var source=world!=null?world.BlockAt(cell-Direction(direction)):null;return source!=null&&source.blockId==id&&SpikeWithDirection(source,direction)||Support(world,cell,Opposite(direction));}
 public static string SpeleothemThickness(string id,string tipDirection,string frontId,string frontDirection,string frontThickness,string backId,string backDirection,bool merge){
  // The front block is the one on the tip side. A same-id spike there pointing back at this one
  // means the tips meet; the result is tip_merge if merging is requested or the front is already
  // merged.
  bool front=MinecraftBlockCatalog.HasTag(frontId??"minecraft:air","speleothems");if(front&&frontDirection==Opposite(tipDirection)&&frontId==id)return merge||frontThickness=="tip_merge"?"tip_merge":"tip";
  // If the front is not a spike, or points another way, this block is a plain tip.
  if(!front||frontDirection!=tipDirection)return "tip";
  // Sitting behind a tip turns this block into the frustum.
  if(frontThickness=="tip"||frontThickness=="tip_merge")return "frustum";
  // Otherwise the block is middle if a same-direction spike continues behind it, and base if it
  // does not.
  bool back=MinecraftBlockCatalog.HasTag(backId??"minecraft:air","speleothems");return back&&backDirection==tipDirection?"middle":"base";}
 /// <summary>
 /// A null return means the block cannot be placed because no support was found. Blocks the catalog
 /// does not know get only the default state.
 /// </summary>
 public static Dictionary<string,string> Resolve(string id,Vector3 playerForward,Vector3 lookDirection,Vector3 hitPoint,Vector3 hitNormal,Vector3Int cell,MinecraftBlockWorld world){var definition=MinecraftBlockCatalog.Get(id);var state=MinecraftBlockCatalog.State(id,null);if(definition==null)return state;
  string cls=definition.blockClass,facing=MinecraftPairedBlocks.Facing(playerForward),face=Face(hitNormal);
  // top is true for underside clicks, or for side clicks whose hit point lies in the upper half of
  // the cell. For cell.y = 3 and a hit at y = 8.5, 8.5 / 2.5 - 3 = 0.4, which gives bottom.
  string lookAxis=NearestLookingDirections(lookDirection)[0];bool top=face=="down"||face!="up"&&hitPoint.y/2.5f-cell.y>.5f;
  string[] nearestLooking=NearestLookingDirections(lookDirection,face);
  // Sneaking disables tip merging, forces hanging signs to attached and is passed on to chest
  // placement.
  var controller=world!=null?world.GetComponent<MinecraftPlayerController>():null;bool blocked=controller!=null&&controller.isSneaking;
  // The paired-block component decides when it exists. Without it, trapdoors placed on a side face
  // take that face as facing, and top or bottom clicks use the reverse of the player's facing.
  if(MinecraftPairedBlocks.IsPaired(id)||MinecraftPairedBlocks.IsInteractive(id)){var paired=world!=null?world.GetComponent<MinecraftPairedBlocks>():null;if(paired!=null)return paired.PlacementState(cell,id,playerForward,hitPoint,hitNormal);state["facing"]=facing;if(MinecraftPairedBlocks.IsTrapdoor(id)){state["facing"]=Axis(face)!="y"?face:Opposite(facing);state["half"]=top?"top":"bottom";}return state;}
  if(OppositeHorizontal.Contains(cls))state["facing"]=Opposite(facing);
  MinecraftContainers.ResolveChestPlacement(world,id,state,cell,face,blocked);
  if(WallAttached.Contains(cls)){
   // Only horizontal supports are searched. Cocoa faces its support, while the other wall blocks
   // face away from it.
   string wall=FindSupport(world,cell,nearestLooking,d=>Axis(d)!="y");if(wall==null)return null;
   state["facing"]=cls=="CocoaBlock"?wall:Opposite(wall);}
  switch(cls){case "RotatedPillarBlock":case "HayBlock":case "ChainBlock":case "InfestedRotatedPillarBlock":case "CreakingHeartBlock":state["axis"]=Axis(face);break;
  case "AmethystClusterBlock":case "LightningRodBlock":case "ShulkerBoxBlock":state["facing"]=face;break;
  // An end rod clicked onto a same-id rod with the same facing is flipped so that the two point
  // toward each other.
  case "EndRodBlock":var previous=world!=null?world.BlockAt(cell-Direction(face)):null;state["facing"]=previous!=null&&previous.blockId==id&&Value(previous,"facing","up")==face?Opposite(face):face;break;
  // lookAxis is the single most aligned look direction. These blocks face back at the player,
  // while the observer faces away.
  case "BarrelBlock":case "CommandBlock":case "DispenserBlock":case "DropperBlock":case "PistonBaseBlock":state["facing"]=Opposite(lookAxis);break;
  case "ObserverBlock":state["facing"]=lookAxis;break;case "CalibratedSculkSensorBlock":case "CampfireBlock":state["facing"]=facing;break;case "DecoratedPotBlock":state["horizontal_facing"]=facing;break;case "AnvilBlock":state["facing"]=Clockwise(facing);break;
  case "StairBlock":state["facing"]=facing;state["half"]=top?"top":"bottom";state["shape"]="straight";break;
  // Placing into a cell that already holds the same slab makes a double slab.
  case "SlabBlock":var selected=world!=null?world.BlockAt(cell):null;state["type"]=selected!=null&&selected.blockId==id?"double":top?"top":"bottom";break;
  // Top and bottom clicks point the hopper down; side clicks point it into the clicked block.
  case "HopperBlock":state["facing"]=Axis(face)=="y"?"down":Opposite(face);break;
  // Example: looking horizontally north gives a front of south and the orientation "south_up".
  case "CrafterBlock":var crafterFront=Opposite(lookAxis);state["orientation"]=crafterFront+"_"+(crafterFront=="down"?Opposite(facing):crafterFront=="up"?facing:"up");break;
  case "JigsawBlock":state["orientation"]=face+"_"+(Axis(face)=="y"?Opposite(facing):"up");break;
  // The first supported direction in look order decides between ceiling, floor and wall.
  case "ButtonBlock":case "LeverBlock":case "GrindstoneBlock":string support=FindSupport(world,cell,nearestLooking,d=>true);if(support==null)return null;state["face"]=support=="up"?"ceiling":support=="down"?"floor":"wall";state["facing"]=Axis(support)=="y"?facing:Opposite(support);break;
  // Only vertical supports are tried; finding "up" first makes the lantern hang.
  case "LanternBlock":string above=FindSupport(world,cell,nearestLooking,d=>Axis(d)=="y");if(above==null)return null;state["hanging"]=above=="up"?"true":"false";break;
  // Adding 180 turns the front toward the player. For a forward vector along +z, 0 + 180 gives
  // segment 8. Banners additionally need support below.
  case "BannerBlock":if(!Support(world,cell,"down")){return null;}state["rotation"]=RotationSegment(JavaYaw(playerForward)+180).ToString();break;
  case "StandingSignBlock":state["rotation"]=RotationSegment(JavaYaw(playerForward)+180).ToString();break;
  case "SkullBlock":case "PlayerHeadBlock":case "WitherSkullBlock":state["rotation"]=RotationSegment(JavaYaw(playerForward)).ToString();break;
  // The sign is attached, meaning free-rotating, when the player is sneaking or nothing supports
  // it from above.
  case "CeilingHangingSignBlock":bool attached=blocked||!Support(world,cell,"up");var above2=world!=null?world.BlockAt(cell+Vector3Int.up):null;
   // A hanging sign above that lines up with the player's facing clears attached. It lines up when
   // its facing shares the axis, or its rotation is 0 or 8 for z and 4 or 12 for x.
   if(!blocked&&above2!=null&&above2.blockId.Contains("hanging_sign")){string parent=Value(above2,"facing",null);if(parent!=null&&Axis(parent)==Axis(facing))attached=false;else if(int.TryParse(Value(above2,"rotation","-1"),out int turn)&&((turn==0||turn==8)&&Axis(facing)=="z"||(turn==4||turn==12)&&Axis(facing)=="x"))attached=false;}
   // Unattached signs snap their rotation to the facing direction instead of the raw forward
   // vector.
   state["attached"]=attached?"true":"false";state["rotation"]=RotationSegment(JavaYaw(attached?playerForward:(Vector3)Direction(facing))+180).ToString();break;
  // The first horizontal candidate off the clicked face's axis wins, provided either of its two
  // sideways neighbours gives support.
  case "WallHangingSignBlock":string sideways=null;foreach(var candidate in nearestLooking)if(Axis(candidate)!="y"&&Axis(candidate)!=Axis(face)){string parent=Clockwise(candidate);if(Support(world,cell,parent)||Support(world,cell,Opposite(parent))){sideways=candidate;break;}}if(sideways==null)return null;state["facing"]=Opposite(sideways);break;
  // A world delegates to the decorations logic; the remaining code only runs without a world.
  case "BellBlock":if(world!=null)return MinecraftDecorations.ResolveBellPlacement(world,cell,hitNormal,facing);state["facing"]=Axis(face)=="y"?facing:Opposite(face);state["attachment"]=face=="up"?"floor":face=="down"?"ceiling":Support(world,cell,face)&&Support(world,cell,Opposite(face))?"double_wall":"single_wall";if(!Support(world,cell,Opposite(face)))state["attachment"]=Support(world,cell,"down")?"floor":"ceiling";break;
  // Standing on a big dripleaf or stem copies its facing, which defaults to north.
  case "BigDripleafBlock":var leafBelow=world!=null?world.BlockAt(cell+Vector3Int.down):null;state["facing"]=leafBelow!=null&&(leafBelow.blockId=="minecraft:big_dripleaf"||leafBelow.blockId=="minecraft:big_dripleaf_stem")?Value(leafBelow,"facing","north"):Opposite(facing);break;
  case "RailBlock":case "PoweredRailBlock":case "DetectorRailBlock":state["shape"]=Axis(facing)=="x"?"east_west":"north_south";break;
  // Looking down first tries an upward tip, then the reverse; the method returns null if neither
  // direction has support.
  case "PointedDripstoneBlock":case "SulfurSpikeBlock":string direction=lookDirection.y<0?"up":"down";if(!SpikeSupport(world,cell,id,direction)){direction=Opposite(direction);if(!SpikeSupport(world,cell,id,direction))return null;}
   var tipBlock=world!=null?world.BlockAt(cell+Direction(direction)):null;var backBlock=world!=null?world.BlockAt(cell-Direction(direction)):null;
   // Thickness is read from the block ahead of the tip and the one behind it, and merging is
   // allowed unless the player is sneaking.
   state["tip_direction"]=state["vertical_direction"]=direction;state["thickness"]=SpeleothemThickness(id,direction,tipBlock!=null?tipBlock.blockId:null,Value(tipBlock,"vertical_direction",Value(tipBlock,"tip_direction",null)),Value(tipBlock,"thickness",null),backBlock!=null?backBlock.blockId:null,Value(backBlock,"vertical_direction",Value(backBlock,"tip_direction",null)),!blocked);break;
  case "VineBlock":case "MultifaceBlock":case "GlowLichenBlock":case "SculkVeinBlock":
   // Sets the boolean side property for the first supported direction; vines may not use down.
   string toward=FindSupport(world,cell,nearestLooking,d=>cls!="VineBlock"||d!="down");if(toward==null)return null;state[toward]="true";break;}
  // Waterlogged is always reset to false. Mob heads are powered only when a redstone component
  // reports a signal above 0, and a missing component yields "false".
  if(state.ContainsKey("waterlogged"))state["waterlogged"]="false";if(MinecraftMobHeads.Supports(id))state["powered"]=world!=null&&world.GetComponent<MinecraftRedstoneWorld>()?.GetSignal(cell)>0?"true":"false";
  return state;}
 /// <summary>
 /// Block classes whose front is turned to face the player.
 /// </summary>
 static readonly HashSet<string> OppositeHorizontal=new HashSet<string>{"BeehiveBlock","FurnaceBlock","BlastFurnaceBlock","SmokerBlock","CarvedPumpkinBlock","ChiseledBookShelfBlock","CopperGolemStatueBlock","DriedGhastBlock","EndPortalFrameBlock","EnderChestBlock","GlazedTerracottaBlock","LecternBlock","LoomBlock","ComparatorBlock","RepeaterBlock","ShelfBlock","SmallDripleafBlock","StonecutterBlock","VaultBlock","FlowerBedBlock","LeafLitterBlock","ChestBlock","TrappedChestBlock","CopperChestBlock"};
 /// <summary>
 /// Block classes that need a horizontal neighbour to hang on.
 /// </summary>
 static readonly HashSet<string> WallAttached=new HashSet<string>{"LadderBlock","BaseCoralWallFanBlock","CoralWallFanBlock","TripWireHookBlock","WallBannerBlock","WallSignBlock","WallSkullBlock","PiglinWallSkullBlock","PlayerWallHeadBlock","WitherWallSkullBlock","WallTorchBlock","RedstoneWallTorchBlock","ShelfMushroomBlock","CocoaBlock"};
}
