/*
 * Simulates sculk spreading from catalysts. Each AddCharge call adds charged cursors, and every
 * Tick moves each cursor across existing sculk and veins. As it moves it grows veins over nearby
 * faces, turns replaceable blocks behind veins into sculk, and sometimes places sensors or
 * shriekers as it spends charge. Cursors are grouped per catalyst position, and a group expires
 * once its catalyst block is gone or all its cursors run out of charge. Block writes in a tick go
 * through one command batch on the shared MinecraftBlockWorld, and all randomness comes from
 * UnityEngine.Random.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class MinecraftSculkGrowth
{
    const string Sculk="minecraft:sculk",Vein="minecraft:sculk_vein",Catalyst="minecraft:sculk_catalyst";
    /// <summary>
    /// Ordered in opposite pairs (down/up, north/south, west/east), so index/2 names an axis and
    /// Opposite only has to flip the low bit. FaceNames uses the same indices for block-state keys
    /// and for bits in face bitmasks.
    /// </summary>
    static readonly Vector3Int[] Directions={Vector3Int.down,Vector3Int.up,Vector3Int.back,Vector3Int.forward,Vector3Int.left,Vector3Int.right};
    static readonly string[] FaceNames={"down","up","north","south","west","east"};
    /// <summary>
    /// The 18 neighbour offsets that share a face or an edge with a cell; these are the moves a
    /// cursor can make.
    /// </summary>
    static readonly Vector3Int[] MovementOffsets=CreateOffsets();
    /// <summary>
    /// spreaders is keyed by catalyst position. expired collects keys during Tick because the
    /// dictionary can't be changed while it is being enumerated.
    /// </summary>
    readonly MinecraftBlockWorld world;readonly Dictionary<Vector3Int,Spread> spreaders=new Dictionary<Vector3Int,Spread>();readonly List<Vector3Int> expired=new List<Vector3Int>();
    /// <summary>
    /// faces stays -1 until the cursor first lands on sculk or a vein. After that it is 0 for sculk
    /// or the vein's face bitmask, used to regrow a vein that has vanished. decay lets a cursor
    /// spend one update on a block that is neither sculk nor a vein before its charge is dropped.
    /// </summary>
    sealed class Cursor{public Vector3Int position;public int charge,delay,decay=1,faces=-1;}sealed class Spread{public Vector3Int origin;public List<Cursor>cursors=new List<Cursor>();}
    public MinecraftSculkGrowth(MinecraftBlockWorld world){this.world=world??throw new ArgumentNullException(nameof(world));}
    public void Clear(){spreaders.Clear();}
    /// <summary>
    /// Splits xp into cursors of at most 1000 charge at the death position and stops once the
    /// catalyst has 32 cursors; any xp left over is discarded. Example: 2500 xp on an empty group
    /// gives cursors of 1000, 1000 and 500.
    /// </summary>
    public void AddCharge(Vector3Int catalyst,Vector3Int death,int xp){if(xp<=0)return;if(!spreaders.TryGetValue(catalyst,out var spread))spreaders[catalyst]=spread=new Spread{origin=catalyst};while(xp>0&&spread.cursors.Count<32){int charge=Math.Min(1000,xp);spread.cursors.Add(new Cursor{position=death,charge=charge});xp-=charge;}}
    /// <summary>
    /// Runs only in Minecraft mode while the world isn't paused. Cursors more than 1024 cells from
    /// their catalyst on any axis are dropped without updating. Cursors that end on the same cell
    /// merge when their combined charge stays within 1000, keeping the shorter delay. Otherwise
    /// both survive and the smaller one becomes the merge target for later arrivals. Example: 600
    /// and 300 become one cursor of 900, while 600 and 500 stay separate.
    /// </summary>
    public void Tick(){if(spreaders.Count==0)return;var integration=world.GetComponent<MinecraftIntegrationManager>();if(integration==null||!integration.isMinecraftMode||integration.WorldPaused)return;expired.Clear();world.BeginCommandBatch(false);try{foreach(var pair in spreaders){var spread=pair.Value;if(Id(spread.origin)!=Catalyst){expired.Add(pair.Key);continue;}var pending=new List<Cursor>();var byTarget=new Dictionary<Vector3Int,Cursor>();foreach(var cursor in spread.cursors){var offset=cursor.position-spread.origin;if(Mathf.Max(Mathf.Abs(offset.x),Mathf.Max(Mathf.Abs(offset.y),Mathf.Abs(offset.z)))>1024)continue;Update(cursor,spread.origin);if(cursor.charge<=0)continue;if(!byTarget.TryGetValue(cursor.position,out var existing)){byTarget[cursor.position]=cursor;pending.Add(cursor);}else if(existing.charge+cursor.charge<=1000){existing.charge+=cursor.charge;existing.delay=Math.Min(existing.delay,cursor.delay);}else{pending.Add(cursor);if(cursor.charge<existing.charge)byTarget[cursor.position]=cursor;}}spread.cursors=pending;if(pending.Count==0)expired.Add(pair.Key);}}finally{world.EndCommandBatch(true);}foreach(var key in expired)spreaders.Remove(key);}
    /// <summary>
    /// A delayed cursor only counts down. On sculk or a vein it spreads veins into its own and
    /// neighbouring cells. A cursor that has never visited sculk or a vein (faces -1) only adds
    /// faces in its own cell. One standing where a vein was (faces nonzero) regrows those faces in
    /// air or water. After growth, kind and state are re-read unless the cell is sculk.
    /// </summary>
    void Update(Cursor cursor,Vector3Int origin){if(cursor.charge<=0)return;if(cursor.delay>0){cursor.delay--;return;}string kind=Id(cursor.position);var state=State(cursor.position);bool grew;if(kind==Sculk||kind==Vein)grew=SpreadAll(cursor.position,kind,state,false);else if(cursor.faces<0)grew=SpreadAll(cursor.position,kind,state,true);else if(cursor.faces!=0)grew=(IsAir(kind)||kind=="minecraft:water")&&Regrow(cursor.position,cursor.faces);else grew=SpreadAll(cursor.position,kind,state,false);if(grew){if(kind!=Sculk){kind=Id(cursor.position);state=State(cursor.position);}Sound(cursor.position,"block.sculk.spread");}
        // On a vein, converting a substrate block costs one charge; if nothing converts, there is
        // a 1-in-10 chance the charge is halved, rounded down. Sculk spends charge through
        // UseSculkCharge, and any other block zeroes the charge once decay has run out.
        if(kind==Vein){if(ConvertSubstrate(cursor.position))cursor.charge--;else if(UnityEngine.Random.Range(0,10)==0)cursor.charge=Mathf.FloorToInt(cursor.charge*.5f);} else if(kind==Sculk) UseSculkCharge(cursor,origin); else if(cursor.decay<=0)cursor.charge=0;
        // A spent cursor, or one leaving a vein, first strips that vein's faces that now touch
        // sculk. If no sculk or vein can be reached, the cursor stays put. The delay reset to 1
        // means a cursor acts at most every other tick.
        if(cursor.charge<=0){if(kind==Vein)Discharge(cursor.position);return;}var next=Movement(cursor.position);if(next.HasValue){if(kind==Vein)Discharge(cursor.position);cursor.position=next.Value;}string nextKind=Id(cursor.position);if(nextKind==Sculk||nextKind==Vein)cursor.faces=nextKind==Sculk?0:Faces(State(cursor.position));cursor.decay=kind==Sculk||kind==Vein?1:Math.Max(0,cursor.decay-1);cursor.delay=1;
    }
    /// <summary>
    /// Acts on only 1 call in 10. Within distance 4 of the catalyst, or where growth can't be
    /// placed, it may lose charge instead: with chance 1 in 5, it loses 1 near the catalyst, or
    /// otherwise a share that grows with squared distance. Example: charge 100 at distance 14 gives
    /// 100*(10*10/400)*0.5 = 12.5, so 12 is lost, and from distance 24 half the charge goes.
    /// Farther out, a sensor (or 1 time in 11 a shrieker) is placed with chance charge/10, and 10
    /// charge is spent even when nothing is placed.
    /// </summary>
    void UseSculkCharge(Cursor cursor,Vector3Int origin){if(cursor.charge==0||UnityEngine.Random.Range(0,10)!=0)return;float distance=(cursor.position-origin).magnitude;bool dense=distance<4,allowed=CanPlaceGrowth(cursor.position);if(!dense&&allowed){if(UnityEngine.Random.Range(0,10)<cursor.charge){string place=UnityEngine.Random.Range(0,11)==0?"minecraft:sculk_shrieker":"minecraft:sculk_sensor";var position=cursor.position+Vector3Int.up;var state=MinecraftBlockCatalog.State(place);if(state.ContainsKey("can_summon"))state["can_summon"]="false";if(state.ContainsKey("waterlogged"))state["waterlogged"]=HasWater(position)?"true":"false";Put(position,place,state);Sound(position,place=="minecraft:sculk_shrieker"?"block.sculk_shrieker.place":"block.sculk_sensor.place");}cursor.charge=Math.Max(0,cursor.charge-10);return;}if(UnityEngine.Random.Range(0,5)==0){var loss=dense?1:Math.Max(1,(int)(cursor.charge*Mathf.Min(1,(distance-4)*(distance-4)/400f)*.5f));cursor.charge-=loss;}}
    /// <summary>
    /// Needs air or water directly above, and at most two sculk_growth_inhibitors blocks in a 9x3x9
    /// box reaching four cells sideways and two up; counting stops at the third.
    /// </summary>
    bool CanPlaceGrowth(Vector3Int pos){if(!IsAir(Id(pos+Vector3Int.up))&&Id(pos+Vector3Int.up)!="minecraft:water")return false;int blockers=0;for(int x=-4;x<=4;x++)for(int y=0;y<=2;y++)for(int z=-4;z<=4;z++)if(MinecraftBlockCatalog.HasTag(Id(pos+new Vector3Int(x,y,z)),"sculk_growth_inhibitors")&&++blockers>2)return false;return true;}
    /// <summary>
    /// Tries the vein's faces in random order and turns the first backing block tagged
    /// sculk_replaceable into sculk. Collision boxes are read before replacement so entities inside
    /// can be lifted out. Adjacent veins touching the new sculk are then discharged, except the
    /// opposite direction, which points back at this cursor's own vein.
    /// </summary>
    bool ConvertSubstrate(Vector3Int pos){var state=State(pos);foreach(int direction in ShuffledDirections())if(HasFace(state,direction)){var target=pos+Directions[direction];var placed=world.BlockAt(target);if(placed!=null&&MinecraftBlockCatalog.HasTag(placed.blockId,"sculk_replaceable")){var previous=MinecraftBlockCatalog.GetCollisionBoxes(placed.blockId,placed.state);if(Put(target,Sculk)){PushEntitiesUp(target,previous);Sound(target,"block.sculk.spread");SpreadAll(target,Sculk,State(target),false);int opposite=Opposite(direction);for(int i=0;i<Directions.Length;i++)if(i!=opposite&&Id(target+Directions[i])==Vein)Discharge(target+Directions[i]);return true;}}}return false;}
    /// <summary>
    /// Keeps only remembered faces that still have solid support, and returns false without writing
    /// when none remain.
    /// </summary>
    bool Regrow(Vector3Int pos,int faces){var state=MinecraftBlockCatalog.State(Vein);bool any=false;for(int i=0;i<6;i++)if((faces&(1<<i))!=0&&Attach(pos,i)){state[FaceNames[i]]="true";any=true;}if(!any)return false;state["waterlogged"]=HasWater(pos)?"true":"false";return Put(pos,Vein,state);}
    /// <summary>
    /// For each source face (for a vein, only faces it has) and each face on a different axis, it
    /// first tries adding that face in this cell. Unless samePositionOnly is set, it then tries the
    /// neighbour along the same surface, then the cell around the corner. Example: a vein on its
    /// down face trying west checks pos, then pos+left with a down face, then pos+left+down with an
    /// east face.
    /// </summary>
    bool SpreadAll(Vector3Int pos,string kind,Dictionary<string,string>state,bool samePositionOnly){bool any=false;for(int source=0;source<6;source++){if(kind==Vein&&!HasFace(state,source))continue;for(int next=0;next<6;next++)if(source/2!=next/2&&!(kind==Vein&&HasFace(state,next)))if(TrySpread(pos,pos,next))any=true;else if(!samePositionOnly&&(TrySpread(pos,pos+Directions[next],source)||TrySpread(pos,pos+Directions[next]+Directions[source],Opposite(next))))any=true;}return any;}
    /// <summary>
    /// Refuses a face whose backing cell is sculk, a catalyst or a moving piston; a lava or fire
    /// target; and any target other than air, a vein, water or a catalog-replaceable block. A
    /// corner move (Manhattan distance 2) is also refused when the cell at source minus the face
    /// direction is solid on that face. A new vein is waterlogged only in a water source block,
    /// while an existing vein keeps its value.
    /// </summary>
    bool TrySpread(Vector3Int source,Vector3Int target,int face){string targetKind=Id(target);if(Id(target+Directions[face])==Sculk||Id(target+Directions[face])==Catalyst||Id(target+Directions[face])=="minecraft:moving_piston"||(Manhattan(source-target)==2&&Solid(source-Directions[face],face))||targetKind=="minecraft:lava"||MinecraftBlockCatalog.HasTag(targetKind,"fire"))return false;var definition=MinecraftBlockCatalog.Get(targetKind);if(!IsAir(targetKind)&&targetKind!=Vein&&targetKind!="minecraft:water"&&(definition==null||!definition.replaceable))return false;var existing=State(target);if(targetKind==Vein&&HasFace(existing,face)||!Attach(target,face))return false;var state=targetKind==Vein?new Dictionary<string,string>(existing):MinecraftBlockCatalog.State(Vein);state[FaceNames[face]]="true";state["waterlogged"]=targetKind==Vein?Value(existing,"waterlogged","false"):(IsWaterSource(target)?"true":"false");return Put(target,Vein,state);}
    /// <summary>
    /// Works on a copy of the state, since State may return the shared empty dictionary. A vein
    /// left with no faces becomes water if it held water, and air otherwise.
    /// </summary>
    void Discharge(Vector3Int pos){if(Id(pos)!=Vein)return;var state=new Dictionary<string,string>(State(pos));bool changed=false;for(int i=0;i<6;i++)if(HasFace(state,i)&&Id(pos+Directions[i])==Sculk){state[FaceNames[i]]="false";changed=true;}if(Faces(state)==0)Put(pos,HasWater(pos)?"minecraft:water":"minecraft:air");else if(changed)Put(pos,Vein,state);}
    /// <summary>
    /// Shuffles a copy so the shared static array is never reordered. The scan keeps the last
    /// reachable candidate in random order but stops early at a vein backed by replaceable
    /// substrate, so such veins win.
    /// </summary>
    Vector3Int? Movement(Vector3Int from){var offsets=(Vector3Int[])MovementOffsets.Clone();Shuffle(offsets);Vector3Int? result=null;foreach(var delta in offsets){var next=from+delta;var kind=Id(next);if(kind!=Sculk&&kind!=Vein||!MovementUnobstructed(from,delta))continue;result=next;if(kind==Vein&&HasSubstrate(next))break;}return result;}
    /// <summary>
    /// Face moves always pass. An edge move passes if either of its two axis steps enters a cell
    /// that isn't solid on the face turned back toward the start. Example: delta (1,1,0) checks the
    /// cells to the right and above.
    /// </summary>
    bool MovementUnobstructed(Vector3Int from,Vector3Int delta){if(Manhattan(delta)==1)return true;for(int i=0;i<6;i++){var normal=Directions[i];if(delta.x*normal.x+delta.y*normal.y+delta.z*normal.z>0&&!Solid(from+normal,Opposite(i)))return true;}return false;}
    bool HasSubstrate(Vector3Int pos){var state=State(pos);for(int i=0;i<6;i++)if(HasFace(state,i)&&MinecraftBlockCatalog.HasTag(Id(pos+Directions[i]),"sculk_replaceable"))return true;return false;}
    /// <summary>
    /// A face attaches when the neighbouring block is solid on its side facing back toward pos.
    /// </summary>
    bool Attach(Vector3Int pos,int face){return Solid(pos+Directions[face],Opposite(face));}
    bool Solid(Vector3Int pos,int face){var placed=world.BlockAt(pos);return placed!=null&&MinecraftBlockConnections.IsFaceSolid(placed.blockId,placed.state,Directions[face]);}
    /// <summary>
    /// A missing block reads as air with a shared empty state, so callers must copy it before
    /// editing.
    /// </summary>
    string Id(Vector3Int pos)=>world.BlockAt(pos)?.blockId??"minecraft:air";static readonly Dictionary<string,string>EmptyState=new Dictionary<string,string>();Dictionary<string,string>State(Vector3Int pos)=>world.BlockAt(pos)?.state??EmptyState;
    bool HasWater(Vector3Int pos)=>Id(pos)=="minecraft:water"||Value(State(pos),"waterlogged","false")=="true";bool IsWaterSource(Vector3Int pos)=>Id(pos)=="minecraft:water"&&Value(State(pos),"level","0")=="0";
    /// <summary>
    /// Writes outside heights -64 to 319 fail. If the cell already holds the same id, only its
    /// state is updated.
    /// </summary>
    bool Put(Vector3Int pos,string id,Dictionary<string,string>state=null){if(pos.y<-64||pos.y>=320)return false;if(Id(pos)==id&&world.BlockAt(pos)!=null)return world.UpdateBlockState(pos,MinecraftBlockCatalog.State(id,state),true);return world.SetBlockFromCommand(pos,id,state,false,false);}
    static string Value(Dictionary<string,string>state,string key,string fallback)=>state.TryGetValue(key,out string value)?value:fallback;
    static bool IsAir(string id)=>id=="minecraft:air"||id=="minecraft:cave_air"||id=="minecraft:void_air";
    static bool HasFace(Dictionary<string,string>state,int face)=>Value(state,FaceNames[face],"false")=="true";
    static int Faces(Dictionary<string,string>state){int result=0;for(int i=0;i<6;i++)if(HasFace(state,i))result|=1<<i;return result;}
    static int Opposite(int direction)=>direction^1;
    static int Manhattan(Vector3Int value)=>Math.Abs(value.x)+Math.Abs(value.y)+Math.Abs(value.z);
    /// <summary>
    /// Cells are 2.5 world units across, so the sound plays at the cell centre.
    /// </summary>
    static void Sound(Vector3Int pos,string id)=>MinecraftAudio.PlayAt(id,MinecraftBlockWorld.CellOrigin(pos)+Vector3.one*2.5f*.5f);
    static int[] ShuffledDirections(){var values=new int[]{0,1,2,3,4,5};Shuffle(values);return values;}
    /// <summary>
    /// Fisher-Yates shuffle; the integer Range excludes its upper bound, so i+1 lets an element
    /// stay in place.
    /// </summary>
    static void Shuffle<T>(T[] values){for(int i=values.Length-1;i>0;i--){int other=UnityEngine.Random.Range(0,i+1);var value=values[i];values[i]=values[other];values[other]=value;}}
    static Vector3Int[] CreateOffsets(){var values=new List<Vector3Int>();for(int y=-1;y<=1;y++)for(int x=-1;x<=1;x++)for(int z=-1;z<=1;z++)if((z==0||x==0||y==0)&&(z!=0||x!=0||y!=0))values.Add(new Vector3Int(z,x,y));return values.ToArray();}
    /// <summary>
    /// Lifts the player (unless spectating) and each available NPC by how far they now sink into
    /// the new block. The player's box is 0.6 wide and the simulation height tall, in blocks scaled
    /// by 2.5.
    /// </summary>
    void PushEntitiesUp(Vector3Int cell,List<Bounds>previous){float scale=2.5f;var origin=MinecraftBlockWorld.CellOrigin(cell);var integration=world.GetComponent<MinecraftIntegrationManager>();var player=integration.minecraftController;
        if(player!=null&&player.Simulation!=null&&!integration.isSpectator){var bounds=new Bounds(player.transform.position+Vector3.up*player.Simulation.Height*scale/2,new Vector3(.6f,player.Simulation.Height,.6f)*scale);float add=AddedHeight(bounds,origin,scale,previous);if(add>0)player.Teleport(player.transform.position+Vector3.up*add);}
        foreach(var npc in MinecraftNpcHealth.All){if(npc==null||!npc.IsAvailable)continue;float add=AddedHeight(npc.BodyBounds,origin,scale,previous);if(add>0)npc.TeleportFeet(npc.FeetPosition+Vector3.up*add);}
    }
    /// <summary>
    /// Returns 0 when the body misses the block or already rests at or above its top. It also
    /// returns 0 when an earlier collision box already covered the body's footprint up to that top,
    /// or when the earlier block was a full cube. Otherwise the lift is block top minus body
    /// bottom, capped at one block; for example, feet 0.5 above the cell origin are lifted 2.0.
    /// </summary>
    static float AddedHeight(Bounds body,Vector3 origin,float scale,List<Bounds>before){var neighbour=new Bounds(origin+Vector3.one*scale/2,Vector3.one*scale);if(!body.Intersects(neighbour)||body.min.y>=neighbour.max.y-.0001f)return 0;foreach(var value in before){var previous=new Bounds(origin+value.center*scale,value.size*scale);if(previous.min.x<=body.min.x&&previous.max.x>=body.max.x&&previous.min.z<=body.min.z&&previous.max.z>=body.max.z&&previous.min.y<=body.min.y&&previous.max.y>=neighbour.max.y-.0001f)return 0;}foreach(var value in before)if(value.min==Vector3.zero&&value.max==Vector3.one)return 0;return Mathf.Clamp(neighbour.max.y-body.min.y,0,scale);}
}
