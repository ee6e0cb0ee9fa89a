/*
 * Tracks sculk blocks and resolves vibrations into block state changes, sounds and warden
 * warnings, alongside a small helper that normalises ceiling tile UV specs. The integration
 * manager's singleton forwards each vibration to Emit, which passes it to Receive. Receive records
 * at most one candidate per listener per tick via Select. Tick later promotes that candidate to a
 * travelling vibration, delivers it to Activate or Shriek on arrival, and steps each block's phase
 * when its `until` tick passes. The listener index follows world.Changed, and loops run over a
 * snapshot list that is rebuilt only after the index changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SchoolMinecraft;
using UnityEngine;

public static class MinecraftSchoolTileVariants
{
    static readonly bool[] lamp={false,true,true,false,false,true,true,false,
        false,true,true,false,false,false,false,false};
    /// <summary>
    /// Leaves the stack untouched unless the material is the unscaled, unoffset 128×128 "Ceiling"
    /// texture and the spec is four invariant-culture floats spanning exactly one quarter on each
    /// axis. The spec is then either rewritten in canonical form or removed.
    /// </summary>
    public static void NormalizeCeiling(MinecraftItemStack stack,Material material)
    {
        string spec;
        if(stack.components==null || !stack.components.TryGetValue("school:tile_uv",out spec) || material==null)return;
        Texture texture=material.mainTexture;
        if(texture==null || texture.name!="Ceiling" || texture.width!=128 || texture.height!=128)return;
        if((material.mainTextureScale-Vector2.one).sqrMagnitude>1e-8f || material.mainTextureOffset.sqrMagnitude>1e-8f)return;
        string[] parts=spec.Split(',');
        if(parts.Length!=4)return;
        float[] v=new float[4];
        for(int i=0;i<4;i++)if(!float.TryParse(parts[i],NumberStyles.Float,CultureInfo.InvariantCulture,out v[i]))return;
        if(Mathf.Abs(v[2]-v[0]-.25f)>1e-5f || Mathf.Abs(v[3]-v[1]-.25f)>1e-5f)return;

        // The quarter offsets become grid indices; for example, 0.75 gives 3. Anything not within
        // 1e-4 of a whole step leaves the spec as it is.
        float left=v[0]*4f;
        float bottom=v[1]*4f;
        if(Mathf.Abs(left-Mathf.Round(left))>1e-4f
           || Mathf.Abs(bottom-Mathf.Round(bottom))>1e-4f)return;
        // Wraps negative or oversized indices into 0..3; for example, -1 becomes (-1%4+4)%4 = 3.
        int x=(Mathf.RoundToInt(left)%4+4)%4;
        int y=(Mathf.RoundToInt(bottom)%4+4)%4;
        // The table is stored row-major with y=3 as the first row, hence 3-y. Tiles whose table
        // entry is false lose the component entirely.
        if(!lamp[(3-y)*4+x]){stack.components.Remove("school:tile_uv");return;}

        // Rewritten with round-trip formatting, so equivalent inputs such as 1.0000001 and 1 end
        // up as the same string.
        stack.components["school:tile_uv"]=string.Join(",",new[]{
            (x/4f).ToString("R",CultureInfo.InvariantCulture),
            (y/4f).ToString("R",CultureInfo.InvariantCulture),
            ((x+1)/4f).ToString("R",CultureInfo.InvariantCulture),
            ((y+1)/4f).ToString("R",CultureInfo.InvariantCulture)});
    }
}

public sealed class MinecraftSculk : MonoBehaviour
{
    /// <summary>
    /// One vibration as seen by a single listener. Distance is in cells, not world units. Emitted
    /// and arrival are values of the tick counter.
    /// </summary>
    sealed class Vibration
    {
        public int frequency;
        public Vector3 position;
        public bool player;
        public float distance;
        public int emitted;
        public int arrival;
    }
    /// <summary>
    /// Per-block state. Selected is the best candidate gathered during the current tick, and
    /// travelling is the one on its way. Until is the tick on which the current phase ends, where 0
    /// means no pending change. WarningLevel records the warden warning raised by the last shriek.
    /// </summary>
    sealed class Listener
    {
        public MinecraftPlacedBlock block;
        public Vibration selected;
        public Vibration travelling;
        public int until;
        public int lastFrequency;
        public int warningLevel;
    }
    /// <summary>
    /// Keyed by cell. Only the four listener block ids are ever stored.
    /// </summary>
    readonly Dictionary<Vector3Int,Listener> listeners=new Dictionary<Vector3Int,Listener>();
    /// <summary>
    /// Loops iterate this copy instead of the dictionary, so Changed can replace entries while a
    /// loop is running without breaking enumeration.
    /// </summary>
    readonly List<Listener> snapshot=new List<Listener>();
    /// <summary>
    /// Starts at an impossible cell so the first grounded step always counts as a new cell.
    /// </summary>
    Vector3Int lastStepCell=new Vector3Int(int.MinValue,0,0);
    readonly List<SchoolMinecraft.DBox> wardenSpawnShapes=new List<SchoolMinecraft.DBox>();
    MinecraftIntegrationManager manager;
    MinecraftBlockWorld world;
    MinecraftSculkGrowth growth;
    int ticks;
    bool active;
    bool indexDirty;
    /// <summary>
    /// World units per cell. Dividing a world distance by this gives a distance in cells.
    /// </summary>
    const float Size=2.5f;
    int wardenWarning,wardenWarningCooldown,wardenWarningAge;
    static readonly Vector3Int[] directions={Vector3Int.down,Vector3Int.up,
        Vector3Int.back,Vector3Int.forward,Vector3Int.left,Vector3Int.right};
    static Vector3 Center(Vector3Int cell){
        return MinecraftBlockWorld.CellOrigin(cell)+Vector3.one*Size*.5f;
    }
    static string State(MinecraftPlacedBlock b,string key,string fallback="false"){
        string v;return b!=null&&b.state.TryGetValue(key,out v)?v:fallback;
    }
    public static bool IsSensor(string id){
        return id=="minecraft:sculk_sensor"||id=="minecraft:calibrated_sculk_sensor";
    }
    static bool IsListener(string id){
        return IsSensor(id)||id=="minecraft:sculk_shrieker"||id=="minecraft:sculk_catalyst";
    }
    void Awake(){
        manager=GetComponent<MinecraftIntegrationManager>();
        world=GetComponent<MinecraftBlockWorld>();
        growth=new MinecraftSculkGrowth(world);
        world.Changed+=Changed;
    }
    void OnDestroy(){if(world!=null)world.Changed-=Changed;}
    /// <summary>
    /// A new Listener is created only when the cell gains a listener block or a different block
    /// instance. Any pending vibration or timer on the old entry is dropped.
    /// </summary>
    void Changed(Vector3Int cell){
        MinecraftPlacedBlock block=world.BlockAt(cell);
        if(block!=null && IsListener(block.blockId)){
            Listener existing;
            if(!listeners.TryGetValue(cell,out existing) || existing.block!=block){
                listeners[cell]=new Listener{block=block};
                indexDirty=true;
            }
        }else if(listeners.Remove(cell))indexDirty=true;
    }
    public void OnCellChanged(Vector3Int cell){Changed(cell);}
    /// <summary>
    /// Registers every block already placed, because Changed only sees edits made while the
    /// component is listening.
    /// </summary>
    public void EnterMode(){
        active=true;
        foreach(MinecraftPlacedBlock block in world.PlacedBlocks)Changed(block.cell);
        indexDirty=true;
    }
    public void ExitMode(){active=false;}
    void RefreshSnapshot(){
        if(!indexDirty)return;
        snapshot.Clear();snapshot.AddRange(listeners.Values);
        indexDirty=false;
    }
    /// Emits a vanilla frequency from an already-resolved world position.
    public static void Emit(int frequency,Vector3 position,bool player=false,bool sneaking=false,
        MinecraftNpcHealth source=null,bool projectile=false){
        MinecraftIntegrationManager m=MinecraftIntegrationManager.Instance;
        if(m==null||!m.isMinecraftMode||m.WorldPaused||(player&&m.isSpectator))return;
        MinecraftSculk sculk=m.GetComponent<MinecraftSculk>();
        if(sculk!=null)sculk.Receive(frequency,position,player,sneaking);
        MinecraftEntityWorld entities=m.GetComponent<MinecraftEntityWorld>();
        if(entities!=null)entities.NotifyWardenVibration(frequency,position,player,sneaking,source,projectile);
    }
    /// <summary>
    /// Rejects frequencies outside 1..15. Sneaking suppresses frequencies 1 to 3.
    /// </summary>
    void Receive(int frequency,Vector3 position,bool player,bool sneaking){
        if(!active||frequency<1||frequency>15)return;
        if(sneaking&&(frequency==1||frequency==2||frequency==3))return;
        RefreshSnapshot();
        foreach(Listener listener in snapshot){
            MinecraftPlacedBlock block=listener.block;
            if(block==null||!IsSensor(block.blockId)||State(block,"sculk_sensor_phase","inactive")!="inactive")continue;
            // Skips sensors that already have a vibration travelling. Also skips frequencies 12
            // and 13 when they originate in the sensor's own cell.
            if(listener.travelling!=null||(frequency==12||frequency==13)
               &&MinecraftBlockWorld.WorldCell(position)==block.cell)continue;
            // Range is measured in cells: 16 for calibrated sensors and 8 for plain ones.
            int range=block.blockId=="minecraft:calibrated_sculk_sensor"?16:8;
            float distance=Vector3.Distance(position,Center(block.cell))/Size;
            if(distance>range)continue;
            if(range==16){
                // A calibrated sensor reads redstone from the side opposite its facing. A non-zero
                // input that differs from the frequency filters the vibration out.
                Vector3Int facing=-MinecraftRedstoneWorld.Direction(State(block,"facing","north"));
                int signal=GetComponent<MinecraftRedstoneWorld>()?.GetDirectionalSignal(block.cell+facing,-facing)??0;
                if(signal!=0&&signal!=frequency)continue;
            }
            if(Occluded(position,Center(block.cell)))continue;
            Select(listener,frequency,position,player,distance);
        }
    }
    /// <summary>
    /// Within one tick the closest vibration wins, and an equal distance is replaced only by a
    /// higher frequency. A selection made in an earlier tick is kept unchanged until Tick promotes
    /// it.
    /// </summary>
    void Select(Listener listener,int frequency,Vector3 position,bool player,float distance){
        Vibration existing=listener.selected;
        if(existing!=null&&(existing.emitted<ticks||existing.distance<distance
           ||Mathf.Approximately(existing.distance,distance)&&existing.frequency>=frequency))return;
        listener.selected=new Vibration{frequency=frequency,position=position,
            player=player,distance=distance,emitted=ticks};
    }
    /// <summary>
    /// Both ends are snapped to cell centres. The path counts as blocked only when all six slightly
    /// shifted rays hit an occluding block, so a single clear ray lets the vibration through.
    /// </summary>
    bool Occluded(Vector3 from,Vector3 to){
        from=Center(MinecraftBlockWorld.WorldCell(from));
        to=Center(MinecraftBlockWorld.WorldCell(to));
        foreach(Vector3Int offset in directions){
            if(!WoolRay(from+(Vector3)offset*.000025f,to))return false;
        }
        return true;
    }
    /// <summary>
    /// Walks the cells along the segment one boundary crossing at a time, in cell space. Both the
    /// start and end cells are checked. After 128 steps it gives up and reports the path clear.
    /// </summary>
    bool WoolRay(Vector3 from,Vector3 to){
        Vector3 s=from/Size,e=to/Size,d=e-s;
        Vector3Int c=Vector3Int.FloorToInt(s),end=Vector3Int.FloorToInt(e);
        int sx=d.x>0?1:d.x<0?-1:0,sy=d.y>0?1:d.y<0?-1:0,sz=d.z>0?1:d.z<0?-1:0;
        float tx=sx==0?float.PositiveInfinity:((sx>0?c.x+1:c.x)-s.x)/d.x;
        float ty=sy==0?float.PositiveInfinity:((sy>0?c.y+1:c.y)-s.y)/d.y;
        float tz=sz==0?float.PositiveInfinity:((sz>0?c.z+1:c.z)-s.z)/d.z;
        float dx=sx==0?float.PositiveInfinity:Mathf.Abs(1/d.x);
        float dy=sy==0?float.PositiveInfinity:Mathf.Abs(1/d.y);
        float dz=sz==0?float.PositiveInfinity:Mathf.Abs(1/d.z);
        for(int i=0;i<128;i++){
            MinecraftPlacedBlock block=world.BlockAt(c);
            if(block!=null && MinecraftBlockCatalog.HasTag(block.blockId,"occludes_vibration_signals"))return true;
            if(c==end)break;
            // Steps along whichever axis reaches its next cell boundary soonest. Ties go to x
            // first, then y.
            if(tx<=ty&&tx<=tz){c.x+=sx;tx+=dx;}
            else if(ty<=tz){c.y+=sy;ty+=dy;}
            else {c.z+=sz;tz+=dz;}
        }
        return false;
    }
    /// <summary>
    /// Builds a modified copy of the state and applies it through the world. It never edits b.state
    /// in place.
    /// </summary>
    void Set(MinecraftPlacedBlock b,string key,string value,string second=null,string other=null){
        var state=new Dictionary<string,string>(b.state);
        state[key]=value;
        if(second!=null)state[second]=other;
        world.UpdatePlacedState(b,state,true);
    }
    /// <summary>
    /// Only reports a value while the sensor is in the active phase, and only for sensors present
    /// in the index.
    /// </summary>
    public int ComparatorOutput(MinecraftPlacedBlock block){
        Listener listener;
        return block!=null&&IsSensor(block.blockId)&&State(block,"sculk_sensor_phase")=="active"
            &&listeners.TryGetValue(block.cell,out listener)?listener.lastFrequency:0;
    }
    public void Tick(){
        if(!active||!manager.isMinecraftMode||manager.WorldPaused)return;
        // The tick counter advances before listeners are processed. This makes vibrations selected
        // since the last Tick satisfy emitted<ticks and get promoted below.
        ticks++;TickWardenWarning();RefreshSnapshot();
        foreach(Listener listener in snapshot){
            MinecraftPlacedBlock block=listener.block;
            if(block==null)continue;
            if(listener.selected!=null&&listener.selected.emitted<ticks&&listener.travelling==null){
                Vibration v=listener.selected;listener.selected=null;listener.travelling=v;
                // Travel time is floor(distance)-1 ticks, with a minimum of 0; for example, a
                // distance of 5.7 cells arrives 4 ticks later.
                v.arrival=ticks+Mathf.Max(0,Mathf.FloorToInt(v.distance)-1);
                MinecraftVisualEffects.Vibration(v.position,Center(block.cell),Mathf.Max(1,v.arrival-ticks));
            }
            if(listener.travelling!=null&&ticks>=listener.travelling.arrival){
                Vibration arrived=listener.travelling;listener.travelling=null;
                // Shriekers react only to vibrations flagged as coming from the player. Catalysts
                // ignore arrivals.
                if(IsSensor(block.blockId))Activate(listener,arrived);
                else if(block.blockId=="minecraft:sculk_shrieker"&&arrived.player)Shriek(listener);
            }
            if(listener.until>0&&ticks>=listener.until){
                listener.until=0;
                if(IsSensor(block.blockId)){
                    if(State(block,"sculk_sensor_phase")=="active"){
                        // Sensors run active, then a 10-tick cooldown with power cleared, then
                        // inactive again.
                        Set(block,"sculk_sensor_phase","cooldown","power","0");
                        listener.until=ticks+10;
                    }else {
                        Set(block,"sculk_sensor_phase","inactive");
                        if(State(block,"waterlogged")!="true")MinecraftAudio.PlayAt(
                            "block.sculk_sensor.clicking_stop",Center(block.cell),1,UnityEngine.Random.Range(.8f,1));
                    }
                }
                else if(block.blockId=="minecraft:sculk_shrieker"){
                    Set(block,"shrieking","false");
                    // The warden response happens when the shriek ends, not when it starts.
                    RespondToShriek(listener);
                }else if(block.blockId=="minecraft:sculk_catalyst")
                    Set(block,"bloom","false");
            }
        }
        MinecraftPlayerController controller=manager.minecraftController;
        SchoolMinecraft.MinecraftPhysics physics=controller!=null?controller.Simulation:null;
        if(physics!=null && physics.onGround && !manager.isSpectator && !GetComponent<MinecraftPlayerStats>().IsDead){
            Vector3Int underFeet=MinecraftBlockWorld.WorldCell(transform.position-Vector3.up*.01f);
            Listener daylightSensor;
            // Shriek returns early while the block is already shrieking, so standing on a shrieker
            // does not restart it every tick.
            if(listeners.TryGetValue(underFeet,out daylightSensor)
               && daylightSensor.block.blockId=="minecraft:sculk_shrieker")
                Shriek(daylightSensor);
            // A step vibration of frequency 1 at distance 0 fires only on entering a new cell
            // without crouching. lastStepCell is updated only while grounded, so a jump that lands
            // back on the same cell does not count as a step.
            if(underFeet!=lastStepCell && physics.pose!=SchoolMinecraft.PlayerPose.Crouching
                && listeners.TryGetValue(underFeet,out Listener listener)
                && IsSensor(listener.block.blockId)
                && State(listener.block,"sculk_sensor_phase","inactive")=="inactive")
                Select(listener,1,transform.position,true,0);
            lastStepCell=underFeet;
        }
        growth.Tick();
    }
    /// <summary>
    /// Power falls with cell distance: max(1, 15 - floor(15/range*distance)). For example, a plain
    /// sensor 4 cells away gives 15 - floor(7.5) = 8, and distance 0 gives 15. The active phase
    /// lasts 30 ticks for plain sensors and 10 for calibrated ones.
    /// </summary>
    void Activate(Listener listener,Vibration vibration){
        MinecraftPlacedBlock block=listener.block;
        if(State(block,"sculk_sensor_phase","inactive")!="inactive")return;
        int range=block.blockId=="minecraft:calibrated_sculk_sensor"?16:8;
        listener.lastFrequency=vibration.frequency;
        float distance=((Vector3)(MinecraftBlockWorld.WorldCell(vibration.position)-block.cell)).magnitude;
        int power=Mathf.Max(1,15-Mathf.FloorToInt(15f/range*distance));
        Set(block,"sculk_sensor_phase","active","power",power.ToString());
        listener.until=ticks+(range==16?10:30);
        if(State(block,"waterlogged")!="true")MinecraftAudio.PlayAt(
            "block.sculk_sensor.clicking",Center(block.cell),1,UnityEngine.Random.Range(.8f,1));
        // Player-caused activations relay to idle shriekers within 8 cells using frequency 0. This
        // bypasses Receive's range check because Select is called directly.
        if(vibration.player)foreach(Listener other in snapshot){
            if(other.block==null||other.block.blockId!="minecraft:sculk_shrieker"
               ||State(other.block,"shrieking")=="true"||other.travelling!=null)continue;
            float other_distance=Vector3.Distance(Center(block.cell),Center(other.block.cell))/Size;
            if(other_distance<=8&&!Occluded(Center(block.cell),Center(other.block.cell)))
                Select(other,0,Center(block.cell),true,other_distance);
        }
        // Each adjacent resonator re-emits the same frequency from its own centre. Receive only
        // selects, so nothing here recurses into Activate within the same tick.
        foreach(Vector3Int direction in directions){
            MinecraftPlacedBlock resonator=world.BlockAt(block.cell+direction);
            if(resonator==null||!MinecraftBlockCatalog.HasTag(resonator.blockId,"vibration_resonators"))continue;
            Receive(vibration.frequency,Center(resonator.cell),vibration.player,false);
            MinecraftAudio.PlayAt("block.amethyst_block.resonate",Center(resonator.cell));
        }
    }
    /// <summary>
    /// When summoning is allowed, the shriek happens only if WarnWarden raises the warning level.
    /// When summoning is not allowed, the shriek always happens, with warningLevel left at 0.
    /// </summary>
    void Shriek(Listener listener){
        MinecraftPlacedBlock b=listener.block;
        if(b==null||State(b,"shrieking")=="true"||manager.isSpectator)return;
        listener.warningLevel=0;
        if(CanSummonWarden(b)&&!WarnWarden(listener))return;
        Set(b,"shrieking","true");
        listener.until=ticks+90;
        if(State(b,"waterlogged")!="true")MinecraftAudio.PlayAt("block.sculk_shrieker.shriek",Center(b.cell),2);
    }
    /// <summary>
    /// Picks the catalyst nearest the dead NPC within 20 world units (8 cells), with ties going to
    /// the later listener. Charge is added half a cell above the NPC's feet, and the catalyst
    /// blooms for 8 ticks.
    /// </summary>
    public bool TryConsumeExperience(MinecraftNpcHealth npc)
    {
        if(!active||npc==null||!npc.IsDead||npc.ExperienceConsumed)return false;
        RefreshSnapshot();Listener best=null;float distance=20;
        foreach(Listener listener in snapshot)
        {
            MinecraftPlacedBlock block=listener.block;
            if(block==null||block.blockId!="minecraft:sculk_catalyst")continue;
            float d=Vector3.Distance(npc.FeetPosition,Center(block.cell));
            if(d<=distance){best=listener;distance=d;}
        }
        if(best==null)return false;
        npc.ExperienceConsumed=true;
        if(npc.experienceReward>0)growth.AddCharge(best.block.cell,
            MinecraftBlockWorld.WorldCell(npc.FeetPosition+Vector3.up*.5f*Size),npc.experienceReward);
        Set(best.block,"bloom","true");best.until=ticks+8;
        MinecraftAudio.PlayAt("block.sculk_catalyst.bloom",Center(best.block.cell),2,UnityEngine.Random.Range(.6f,1));
        return true;
    }
    bool CanSummonWarden(MinecraftPlacedBlock b){
        return State(b,"can_summon")=="true"&&GetComponent<MinecraftPlayerStats>().difficulty!=MinecraftPlayerStats.Difficulty.Peaceful
            &&MinecraftCommandRules.GetBool("spawn_wardens");
    }
    /// <summary>
    /// The global warning level drops by one after each 12000 ticks with no new warning, because
    /// WarnWarden resets the age.
    /// </summary>
    void TickWardenWarning(){
        if(wardenWarningCooldown>0)wardenWarningCooldown--;
        if(++wardenWarningAge>=12000){wardenWarning=Mathf.Max(0,wardenWarning-1);wardenWarningAge=0;}
    }
    /// <summary>
    /// Fails while the 200-tick cooldown runs, or if an available warden is within 24 cells on
    /// every axis. On success the level rises by one, capped at 4, and is stored on the shrieker.
    /// </summary>
    bool WarnWarden(Listener listener){
        if(wardenWarningCooldown>0)return false;
        Vector3 source=Center(listener.block.cell);
        foreach(MinecraftNpcHealth n in MinecraftNpcHealth.All){
            if(n==null||!n.IsAvailable||n.EntityId!="minecraft:warden")continue;
            Vector3 d=(n.FeetPosition-source)/Size;
            if(Mathf.Abs(d.x)<=24&&Mathf.Abs(d.y)<=24&&Mathf.Abs(d.z)<=24)return false;
        }
        wardenWarning=Mathf.Min(4,wardenWarning+1);wardenWarningCooldown=200;
        wardenWarningAge=0;listener.warningLevel=wardenWarning;
        return true;
    }
    void RespondToShriek(Listener listener){
        MinecraftPlacedBlock b=listener.block;
        if(b==null||listener.warningLevel<=0||!CanSummonWarden(b))return;
        Vector3 source=Center(b.cell);
        // Only level 4 attempts a spawn. Lower levels, or a failed spawn, play a warden sound at a
        // random point up to 10 cells away on each axis.
        if(!(listener.warningLevel>=4&&TrySpawnWarden(b.cell))){
            string voice=listener.warningLevel==1?"nearby_close":listener.warningLevel==2?"nearby_closer"
                :listener.warningLevel==3?"nearby_closest":"listening_angry";
            MinecraftAudio.PlayAt("entity.warden."+voice,
                source+new Vector3(UnityEngine.Random.Range(-10,11),UnityEngine.Random.Range(-10,11),UnityEngine.Random.Range(-10,11))*Size,5);
        }
        // Darkness is applied only in modes other than creative, spectator and adventure, and only
        // within 100 world units of the shrieker (sqrMagnitude ≤ 10000).
        if(!manager.isCreative&&!manager.isSpectator&&!manager.isAdventure
           &&(transform.position-source).sqrMagnitude<=10000)
            GetComponent<MinecraftPlayerEffects>()?.Give("darkness",260,0,false,false);
    }
    /// <summary>
    /// Makes up to 20 attempts, each casting down from 7 cells above a random column within 5 cells
    /// horizontally.
    /// </summary>
    bool TrySpawnWarden(Vector3Int origin){
        MinecraftEntityWorld entities=GetComponent<MinecraftEntityWorld>();
        MinecraftPlayerController controller=manager.minecraftController;
        if(entities==null||controller?.World==null)return false;
        for(int attempt=0;attempt<20;attempt++){
            RaycastHit[] hits=Physics.RaycastAll(new Vector3(
                origin.x+UnityEngine.Random.Range(-5,6)+.5f,origin.y+7,
                origin.z+UnityEngine.Random.Range(-5,6)+.5f)*Size,
                Vector3.down,32.5f,~0,QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no particular order, so they are sorted to try the
            // highest surface in the column first.
            Array.Sort(hits,(a,b)=>a.distance.CompareTo(b.distance));
            foreach(RaycastHit hit in hits){
                // Accepts only roughly upward-facing surfaces that belong neither to the player
                // nor to any NPC.
                if(hit.normal.y<.7f||controller.IsSelf(hit.collider)
                    ||(hit.collider.GetComponentInParent<MinecraftNpcHealth>())!=null)continue;
                Vector3 top=hit.point+Vector3.up*.001f;
                var feet=controller.ToBlocks(top);
                // Requires a clear 0.9 × 2.9 × 0.9 box, in block coordinates, standing on the hit
                // point.
                var box=new SchoolMinecraft.DBox(feet-new SchoolMinecraft.DVec(.45,0,.45),
                    feet+new SchoolMinecraft.DVec(.45,2.9,.45));
                wardenSpawnShapes.Clear();controller.World.GetShapes(box,wardenSpawnShapes);
                bool occupied=false;
                foreach(var shape in wardenSpawnShapes)if(box.Intersects(shape)){occupied=true;break;}
                if(!occupied){
                    // A command failure ends the attempt immediately, so RespondToShriek falls
                    // back to playing the angry sound.
                    try{entities.WardenShriekerSpawn(top);return true;}
                    catch(MinecraftCommandException){return false;}
                }
            }
        }
        return false;
    }
}
