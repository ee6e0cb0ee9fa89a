/*
 * Manages end crystal entities: placing them from the hotbar onto obsidian or bedrock, animating
 * them, finding them along the interaction ray, damaging them and exploding them. Update turns
 * world tick changes into per-crystal time, and LateUpdate poses each crystal's parts from that
 * time plus the render fraction. Summon builds a crystal's object tree and registers it with
 * MinecraftCommandEntity, whose callbacks lead back into Remove and DamageCrystal. Those two mark
 * the crystal removed, drop it from the list and destroy its objects. Meshes and the material are
 * static and built once by EnsureResources, and most public methods call Resolve first to cache
 * sibling components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SchoolMinecraft;

public sealed class MinecraftEndCrystals : MonoBehaviour
{
    private MinecraftIntegrationManager manager;
    private MinecraftPlayerController motor;
    private MinecraftBlockWorld world;
    private MinecraftInventory inventory;
    private MinecraftCombat combat;
    private GameObject root;
    /// <summary>
    /// Last world tick seen. It starts at zero, so the first delta is clamped to 20.
    /// </summary>
    private long lastTick;
    private static Mesh glassMesh, cubeMesh, baseMesh;
    private static Material material;
    private readonly List<Crystal> crystals = new List<Crystal>();
    /// <summary>
    /// Scratch list reused by Air and cleared before each query.
    /// </summary>
    private readonly List<DBox> shapes = new List<DBox>();
    public IReadOnlyList<Crystal> All => crystals;
    public sealed class Crystal
    {
        /// <summary>
        /// Removed is set only by Remove. Bounds is a two-block cube rising from the feet position.
        /// </summary>
        public GameObject root; public Bounds bounds; public Vector3Int? beamTarget; public bool showBottom = true, invulnerable, removed;
        public int time;
        internal Transform bottom, outer, inner, cube; internal MinecraftCrystalBeam beam;
        /// <summary>
        /// Feet position. Once the root is destroyed it falls back to the bottom-face centre of the
        /// bounds.
        /// </summary>
        public Vector3 Position => root != null ? root.transform.position : bounds.center - Vector3.up * bounds.extents.y;
    }
    /// <summary>
    /// Guarded on manager alone, so if that component is missing every call looks all of them up
    /// again.
    /// </summary>
    private void Resolve()
    {
        if (manager != null) return;
        manager = GetComponent<MinecraftIntegrationManager>();
        motor = GetComponent<MinecraftPlayerController>(); world = GetComponent<MinecraftBlockWorld>();
        inventory = GetComponent<MinecraftInventory>(); combat = GetComponent<MinecraftCombat>();
    }
    void Update()
    {
        Resolve();
        if (manager == null) return;
        if (root != null) root.SetActive(manager.isMinecraftMode);
        if (!manager.isMinecraftMode || manager.WorldPaused) return;
        // Each crystal's time advances by the tick delta, clamped to 1..20. A jump from tick 100
        // to 150 adds only 20, and a backwards jump adds 1.
        long tick=motor.WorldTickCount; if(tick!=lastTick){int gameTime=(int)Math.Min(20,Math.Max(1,tick-lastTick));lastTick=tick;foreach(Crystal value in crystals)value.time+=gameTime;}
        // The pick key selects the first hotbar slot (0 to 8) holding an end crystal. Failing
        // that, creative mode puts one crystal into the selected slot.
        if (!manager.ActionInputBlocked && !manager.isSpectator && MinecraftOptions.GetKeyDown("pick") && Target() != null)
        {
            for (int i=0;i<9;i++) if (inventory.GetSlot(i).id == "minecraft:end_crystal") { inventory.selected=i; return; }
            if (manager.isCreative) inventory.SetSlotFromCommand(inventory.selected,new MinecraftItemStack("end_crystal",1));
        }
    }
    void LateUpdate()
    {
        if (manager == null || !manager.isMinecraftMode) return;
        // A zero fraction while paused keeps the pose steady between ticks.
        float alpha=manager.WorldPaused?0:motor.RenderAlpha;
        foreach (var crystal in crystals)
        {
            // The spin is 3 degrees per tick, so an age of 10.5 gives 31.5 degrees.
            float age=crystal.time+alpha, angle=age*3f;
            Quaternion tilt=Quaternion.AngleAxis(60f,new Vector3(1,0,1).normalized);
            crystal.bottom.gameObject.SetActive(crystal.showBottom);
            // Outer applies spin after tilt and inner applies tilt after spin, and inner is a
            // child of outer, so the two layers tumble differently.
            crystal.outer.localPosition=Vector3.up*(1.5f+Bob(age)*.5f); crystal.outer.localRotation=Quaternion.AngleAxis(angle,Vector3.up)*tilt;
            crystal.inner.localRotation=tilt*Quaternion.AngleAxis(angle,Vector3.up); crystal.cube.localRotation=crystal.inner.localRotation;
            if (crystal.beamTarget.HasValue)
            {
                if (crystal.beam==null) crystal.beam=new MinecraftCrystalBeam(crystal.root.transform);
                // The beam end sits half a block in on each axis from the target cell's origin,
                // raised two blocks. The other end follows the crystal's bob. Present receives the
                // target point as its start.
                Vector3 target=MinecraftBlockWorld.CellOrigin(crystal.beamTarget.Value)+Vector3.one*.5f*motor.unitsPerBlock+Vector3.up*(2*motor.unitsPerBlock);
                crystal.beam.Present(target,crystal.Position+Vector3.up*(2+Bob(age))*motor.unitsPerBlock,age,motor.unitsPerBlock);
            }
            else crystal.beam?.SetActive(false);
        }
    }
    /// <summary>
    /// The sine is mapped to 0..1, so s*s+s spans 0..2 and the result spans -1.4..-0.6. The period
    /// is 2π/0.2, about 31.4 ticks, and at s=0.5 the result is -1.1.
    /// </summary>
    public static float Bob(float age) { float sine=Mathf.Sin(age*.2f)*.5f+.5f; return (sine*sine+sine)*.4f-1.4f; }
    /// <summary>
    /// Returns false when the use is not handled here. It returns true once the held crystal is
    /// aimed at obsidian or bedrock, even if placement is then blocked.
    /// </summary>
    public bool TryUse(int slot)
    {
        Resolve(); if (manager==null||!manager.isMinecraftMode||manager.InputBlocked||manager.isSpectator||manager.isAdventure||inventory.GetSlot(slot).id!="minecraft:end_crystal") return false;
        var target=world.FindTarget(); if(target==null||target.placed==null)return false; string id=target.placed.blockId;
        if(id!="minecraft:obsidian"&&id!="minecraft:bedrock")return false;
        // The crystal stands in the cell above the clicked block.
        var cell=target.placed.cell+Vector3Int.up; if(!Air(cell))return true;
        // A one by two by one block column resting on the cell's floor.
        float unit=motor.unitsPerBlock; var bounds=new Bounds(MinecraftBlockWorld.CellOrigin(cell)+new Vector3(.5f,1,.5f)*unit,new Vector3(1,2,1)*unit);
        if (Occupied(bounds)) return true;
        Summon(MinecraftBlockWorld.CellOrigin(cell)+new Vector3(.5f,0,.5f)*unit,false);
        // Creative mode does not use up the item.
        if (!manager.isCreative) inventory.Remove(slot,1);
        motor.TriggerSwing(); MinecraftSculk.Emit(14,bounds.center,true);
        return true;
    }
    /// <summary>
    /// A cell counts as air only with no block, no non-empty fluid and no collision shapes.
    /// </summary>
    private bool Air(Vector3Int cell)
    {
        if (world.BlockAt(cell)!=null)return false;
        var tank=GetComponent<MinecraftFluids>(); if (tank!=null&&!tank.At(cell).Empty) return false;
        // The box is inset by about 0.001 per side, so shapes that only touch the cell's faces
        // from neighbours are not counted.
        var candidate=new DBox(new DVec(cell.x+.001001,cell.y+.001001,cell.z+.001001),new DVec(cell.x+.998999,cell.y+.998999,cell.z+.998999));
        shapes.Clear(); motor.World.GetBlockShapes(candidate,shapes); return shapes.Count==0;
    }
    private bool Occupied(Bounds bounds)
    {
        if (IntersectsPlacement(bounds)) return true;
        // The player's simulation box is converted to world space by ToWorld. It is skipped in
        // spectator mode.
        if (!manager.isSpectator && motor.Simulation!=null){var e=motor.Simulation.Bounds;if(bounds.Intersects(new Bounds(motor.ToWorld((e.min+e.max)*.5),motor.ToWorld(e.max-e.min))))return true;}
        foreach(var creature in MinecraftNpcHealth.All) if(creature!=null&&creature.IsAvailable&&bounds.Intersects(creature.BodyBounds))return true;
        // Command entities are treated as a box of their height, with width capped at two blocks.
        foreach(var mob in MinecraftCommandEntity.All) if(mob!=null&&mob.IsAvailable){float height=mob.HeightBlocks*motor.unitsPerBlock;if(bounds.Intersects(new Bounds(mob.FeetPosition+Vector3.up*height*.5f,new Vector3(Mathf.Min(height,2*motor.unitsPerBlock),height,Mathf.Min(height,2*motor.unitsPerBlock)))))return true;}
        // Active dropped items count as quarter-block cubes resting on their position.
        foreach(var item in FindObjectsOfType<MinecraftDroppedItem>()) if(item.gameObject.activeInHierarchy&&bounds.Intersects(new Bounds(item.transform.position+Vector3.up*.125f*motor.unitsPerBlock,Vector3.one*.25f*motor.unitsPerBlock)))return true;
        return false;
    }
    /// <summary>
    /// Position is the feet point. A random start time keeps crystals out of phase with each other.
    /// Returns the crystal's root object.
    /// </summary>
    public GameObject Summon(Vector3 position,bool showBottom=true,Vector3Int? beamTarget=null,bool invulnerable=false)
    {
        Resolve(); EnsureResources(); if(root==null)root=new GameObject("Minecraft end crystals");
        var crystal=new Crystal{showBottom=showBottom,beamTarget=beamTarget,invulnerable=invulnerable,time=UnityEngine.Random.Range(0,100000)};
        crystal.root=new GameObject("End Crystal"); crystal.root.transform.SetParent(root.transform,false); crystal.root.transform.position=position; SetBounds(crystal);
        var model=new GameObject("26.3 crystal model").transform; model.SetParent(crystal.root.transform,false);
        // Model units are scaled to two blocks and shifted down one block to line up with the feet
        // position.
        model.localScale=Vector3.one*2*motor.unitsPerBlock; model.localPosition=Vector3.down*motor.unitsPerBlock;
        crystal.bottom=Part(model,"Base",baseMesh);
        crystal.outer=Part(model,"Outer glass",glassMesh); crystal.inner=Part(crystal.outer,"Inner glass",glassMesh);
        // Scales are relative to parents, so the cube is 0.765625 × 0.875 of the outer glass.
        crystal.inner.localScale=Vector3.one*.875f; crystal.cube=Part(crystal.inner,"Cube",cubeMesh); crystal.cube.localScale=Vector3.one*.765625f;
        crystal.bottom.gameObject.SetActive(showBottom); crystal.outer.localPosition=Vector3.up*(1.5f+Bob(crystal.time)*.5f);
        crystals.Add(crystal);
        // The callbacks read the position, teleport while keeping bounds in sync, and kill with
        // notification. Damage types marked fire are ignored. Explosion types pass the explosion
        // flag, and creative or bypass types pass invulnerability.
        MinecraftCommandEntity.Register(crystal.root,"minecraft:end_crystal","End Crystal",2f,()=>crystal.Position,to=>{crystal.root.transform.position=to;SetBounds(crystal);},()=>Remove(crystal,true),(amount,type,source,creative)=>MinecraftDamageTypes.Get(type)?.Has("is_fire")!=true&&DamageCrystal(crystal,MinecraftDamageTypes.Get(type)?.Has("is_explosion")==true,null,creative,creative||MinecraftDamageTypes.Get(type)?.Has("bypasses_invulnerability")==true));
        return crystal.root;
    }
    /// <summary>
    /// The centre is one block above the feet, giving a two-block cube from the feet upward.
    /// </summary>
    private void SetBounds(Crystal crystal){float unit=motor.unitsPerBlock;crystal.bounds=new Bounds(crystal.Position+Vector3.up*unit,Vector3.one*2*unit);}
    public bool IntersectsPlacement(Bounds bounds) => crystals.Any(c=>!c.removed&&c.bounds.Intersects(bounds));
    public bool HasAttackTarget()
    { Resolve(); return manager!=null&&manager.isMinecraftMode&&Target()!=null; }
    private Crystal Target()
    {
        if(manager.minecraftCamera==null)return null; Ray ray=manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();
        // Reach gets two extra blocks in creative, so a base range of 3 becomes 5 blocks times the
        // unit size.
        float limit=(combat.BaseAttackRange+(manager.isCreative?2:0))*motor.unitsPerBlock;
        // Solid hits, NPCs, paintings and item frames each shorten the limit, so anything nearer
        // hides a crystal behind it.
        if(MinecraftLargeFireball.RaycastSolid(motor,ray,limit,out var hit))limit=hit.distance;
        foreach(var creature in MinecraftNpcHealth.All) if(creature!=null&&creature.IsAvailable&&creature.IntersectAttackRay(ray,0,out float distance))limit=Mathf.Min(limit,distance);
        float d; var paintings=GetComponent<MinecraftPaintings>(); if(paintings!=null&&paintings.FindProjectileTarget(ray,limit,out d)!=null)limit=d;
        float distanceFrame; var frames=GetComponent<MinecraftItemFrames>(); if(frames!=null&&frames.FindProjectileTarget(ray,limit,out distanceFrame)!=null)limit=distanceFrame;
        return FindProjectileTarget(ray,limit,out float distanceCrystal);
    }
    public bool TryAttack()
    {
        Resolve();
        if(manager==null||manager.InputBlocked||manager.isSpectator||!manager.isMinecraftMode)return false;
        var crystal=Target(); if(crystal==null)return false;
        // Mining is suppressed until the button is released so the same click does not also start
        // breaking blocks.
        world.SuppressMiningUntilAttackReleased();motor.TriggerSwing(); DamageCrystal(crystal,false,null,true,manager.isCreative); return true;
    }
    public Crystal FindProjectileTarget(Ray ray,float limit,out float distance,System.Collections.Generic.ISet<int> ignored=null)
    {
        Resolve(); distance=limit; Crystal result=null;
        foreach(var crystal in crystals)
        {
            if(crystal.removed||ignored != null && ignored.Contains(crystal.root.GetInstanceID()))continue;
            // A ray starting inside the bounds hits at distance 0. Because the comparison is <=, a
            // later crystal wins a tie.
            float d=crystal.bounds.Contains(ray.origin)?0:crystal.bounds.IntersectRay(ray,out float hit)?hit:float.PositiveInfinity;
            if(d<=distance){distance=d;result=crystal;}
        }
        return result;
    }
    public bool DamageCrystal(Crystal crystal,bool explosion=false,MinecraftNpcHealth attacker=null,bool player=true,bool bypassInvulnerable=false)
    {
        // The marker carries ownership to the blast and is added before Remove. Destroy is
        // deferred to the end of the frame, so the root is still usable by Explode. Remove runs
        // without notification because EndCrystalDestroyed is called below with the real attacker.
        if(crystal==null||crystal.removed||(crystal.invulnerable&&!bypassInvulnerable)||attacker!=null&&attacker.EntityId=="minecraft:ender_dragon")return false; var marker=crystal.root.AddComponent<MinecraftCrystalExplosionSource>();marker.OwnerNpc=attacker;marker.PlayerOwned=player;var center=crystal.Position;Remove(crystal,false);
        // A crystal damaged with the explosion flag (caught in another blast) does not start its
        // own radius-6 explosion here.
        if(!explosion)MinecraftExplosives.Explode(center,6f,crystal.root,true); var entities=GetComponent<MinecraftEntityWorld>();if(entities!=null)entities.EndCrystalDestroyed(crystal,attacker,player);return true;
    }
    private void Remove(Crystal crystal,bool notify)
    {
        // The removed flag makes repeated calls do nothing.
        if(crystal==null||crystal.removed)return; crystal.removed=true; crystals.Remove(crystal); if(notify){var entities=GetComponent<MinecraftEntityWorld>();if(entities!=null)entities.EndCrystalDestroyed(crystal,null,false);} crystal.beam?.Dispose(); crystal.root.SetActive(false); Destroy(crystal.root);
    }
    /// <summary>
    /// Radius is in blocks, and distances are compared squared against the scaled radius.
    /// </summary>
    public void Explode(Vector3 center,float radius,MinecraftNpcHealth attacker=null,bool player=false)
    {
        Resolve(); float blastRadius=radius*motor.unitsPerBlock;
        // Iterates over a copy because DamageCrystal removes entries from the list.
        foreach(Crystal crystal in crystals.ToArray())
        {
            if((crystal.Position-center).sqrMagnitude<=blastRadius*blastRadius)DamageCrystal(crystal,true,attacker,player);
        }
    }
    /// <summary>
    /// Considers only live crystals whose bounds touch the search box, then picks the smallest
    /// squared distance to the position.
    /// </summary>
    public Crystal Nearest(Vector3 position,Bounds search){Crystal result=null;float best=float.PositiveInfinity;foreach(var c in crystals){if(c.removed||!c.bounds.Intersects(search))continue;float d=(c.Position-position).sqrMagnitude;if(d<best){result=c;best=d;}}return result;}
    private static Transform Part(Transform parent,string name,Mesh mesh){var go=new GameObject(name);go.transform.SetParent(parent,false);go.AddComponent<MeshFilter>().sharedMesh=mesh;go.AddComponent<MeshRenderer>().sharedMaterial=material;return go.transform;}
    private static void EnsureResources()
    {
        // Material doubles as the guard for all three meshes, since they are built in the same
        // call.
        if(material!=null)return;material=new Material(Resources.Load<Shader>("MinecraftEntity")){mainTexture=LoadTexture("end_crystal"),name="26.3 end crystal"};
        glassMesh=Cube("glass",new float[]{-4,-4,-4},new float[]{8,8,8},0,0);cubeMesh=Cube("cube",new float[]{-4,-4,-4},new float[]{8,8,8},32,0);baseMesh=Cube("base",new float[]{-6,0,-6},new float[]{12,4,12},0,16);
    }
    /// <summary>
    /// Builds one textured box on a 64×32 texture layout. It then negates y and z, a 180-degree
    /// turn about x that keeps triangle winding, and recomputes normals.
    /// </summary>
    private static Mesh Cube(string name,float[] min,float[] size,float u,float v)
    {
        var model=new MinecraftEntityModels.Model{id="end_crystal",width=64,height=32}; Mesh mesh=MinecraftEntityModels.Build(model,new MinecraftEntityModels.Part{name=name,cubes=new[]{new MinecraftEntityModels.Cube{min=min,size=size,uv=new[]{u,v}}}});
        var vertices=mesh.vertices;
        for(int i=0;i<vertices.Length;i++)vertices[i]=new Vector3(vertices[i].x,-vertices[i].y,-vertices[i].z);
        mesh.vertices=vertices;mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
    }
    /// <summary>
    /// Point filtering and repeat wrapping. The beam's scrolling v coordinates rely on wrapping.
    /// LoadImage replaces the 2×2 placeholder size.
    /// </summary>
    internal static Texture2D LoadTexture(string name)
    {var texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name="26.3 "+name};texture.filterMode=FilterMode.Point;texture.wrapMode=TextureWrapMode.Repeat;texture.LoadImage(Resources.Load<TextAsset>("MinecraftEndCrystals/"+name).bytes);return texture;}
    void OnDestroy(){foreach(var crystal in crystals)crystal.beam?.Dispose(); if(root!=null)Destroy(root);}
}

/// <summary>
/// Attached to a dying crystal so whatever handles its explosion can find the NPC or player that
/// caused it.
/// </summary>
public sealed class MinecraftCrystalExplosionSource:MonoBehaviour{public MinecraftNpcHealth OwnerNpc;public bool PlayerOwned;}

/// <summary>
/// Draws an eight-sided open tube between two points, rebuilding the vertex and uv arrays in place
/// each frame.
/// </summary>
public sealed class MinecraftCrystalBeam : IDisposable
{
    private static Material material;
    private readonly GameObject root;private readonly Mesh mesh;
    /// <summary>
    /// Eight sides with four vertices each.
    /// </summary>
    private readonly Vector3[] vertices=new Vector3[32];private readonly Vector2[] uv=new Vector2[32];private readonly Color[] colors=new Color[32];
    public MinecraftCrystalBeam(Transform parent)
    {
        if(material==null)material=new Material(Resources.Load<Shader>("MinecraftCrystalBeam")){name="26.3 crystal beam",mainTexture=MinecraftEndCrystals.LoadTexture("end_crystal_beam")};
        root=new GameObject("Crystal beam");root.transform.SetParent(parent,false);mesh=new Mesh{name="26.3 eight-sided crystal beam"};mesh.MarkDynamic();
        // Each side is a quad of two triangles. Its near-end vertices are black and its far-end
        // vertices white.
        var triangles=new int[48];for(int index=0;index<8;index++){int v=index*4,t=index*6;triangles[t]=v;triangles[t+1]=v+1;triangles[t+2]=v+2;triangles[t+3]=v;triangles[t+4]=v+2;triangles[t+5]=v+3;colors[v]=colors[v+3]=Color.black;colors[v+1]=colors[v+2]=Color.white;}
        mesh.vertices=vertices;mesh.uv=uv;mesh.colors=colors;mesh.triangles=triangles;
        root.AddComponent<MeshFilter>().sharedMesh=mesh;root.AddComponent<MeshRenderer>().sharedMaterial=material;
    }
    public void Present(Vector3 from,Vector3 to,float age,float unit)
    {
        // A near-zero length hides the beam instead of calling LookRotation on a zero vector.
        Vector3 beam=to-from;if(beam.sqrMagnitude<1e-8f){SetActive(false);return;}
        // LookRotation points local +z along the beam, so the vertices extend along forward.
        root.SetActive(true);root.transform.position=from;root.transform.rotation=Quaternion.LookRotation(beam);root.transform.localScale=Vector3.one;
        float length=beam.magnitude;float scroll=-age*.01f;
        for(int side=0;side<8;side++)
        {
            float a=side*Mathf.PI*.25f,b=(side+1)*Mathf.PI*.25f;
            // Radius is 0.75 block at the far end and 0.2 of that, 0.15 block, at the start, so
            // the tube tapers toward the first point.
            Vector3 left=new Vector3(Mathf.Sin(a),Mathf.Cos(a),0)*.75f*unit,right=new Vector3(Mathf.Sin(b),Mathf.Cos(b),0)*.75f*unit;
            int v=side*4;
            vertices[v]=left*.2f;vertices[v+1]=left+Vector3.forward*length;vertices[v+2]=right+Vector3.forward*length;vertices[v+3]=right*.2f;
            // u spans one eighth per side. v repeats once per 32 blocks of length and scrolls by
            // -0.01 per tick of age.
            uv[v]=new Vector2(side/8f,scroll);uv[v+1]=new Vector2(side/8f,length/unit/32+scroll);uv[v+2]=new Vector2((side+1)/8f,length/unit/32+scroll);uv[v+3]=new Vector2((side+1)/8f,scroll);
        }
        mesh.vertices=vertices;mesh.uv=uv;mesh.RecalculateBounds();
    }
    /// <summary>
    /// Dispose frees this beam's object and mesh but keeps the shared static material.
    /// </summary>
    public void SetActive(bool value){if(root!=null)root.SetActive(value);}public void Dispose(){if(root!=null)UnityEngine.Object.Destroy(root);if(mesh!=null)UnityEngine.Object.Destroy(mesh);}
}
