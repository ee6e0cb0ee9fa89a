/*
 * Hangs wall paintings: it loads the painting variants from a JSON resource, places them from a
 * held item or a summon call, and keeps them in the `paintings` list. Each painting has a box in
 * world units that is used for placement checks, ray picking, explosions and command-entity
 * callbacks. `Update` rechecks support whenever the block world reports a change and also every
 * 100 world ticks, and it breaks any painting that has lost its support. `Break` is the single
 * removal path. It marks the painting removed, spawns any drop, and destroys the mesh and the
 * GameObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SchoolMinecraft;
using UnityEngine;

public sealed class MinecraftPaintings : MonoBehaviour
{
    /// <summary>
    /// Loads the catalog once and caches it in `variants`. A missing resource caches an empty
    /// array, so the load is not tried again.
    /// </summary>
    public static IReadOnlyList<Variant> Variants { get { if (variants == null) { var res=Resources.Load<TextAsset>("MinecraftData/paintings26_3"); variants=res!=null?JsonUtility.FromJson<Catalog>(res.text).variants:Array.Empty<Variant>(); } return variants; } }
    /// <summary>
    /// Unquotes and normalizes the id before the lookup. It returns the normalized form and throws
    /// a command error if no variant matches.
    /// </summary>
    public static string ValidateVariant(string raw) { string id=MinecraftItemRegistry.NormalizeId(MinecraftCommandReader.Unquote(raw)); if(!Variants.Any(v=>v.id==id)) throw new MinecraftCommandException("Unknown painting variant '"+id+"'"); return id; }
    /// <summary>
    /// Returns null for stacks other than paintings, for stacks without a variant component, and
    /// for unknown variants. An empty title or author drops that line. For example, title T, author
    /// A and size 2×1 give "\n§eT\n§7A\n§72×1".
    /// </summary>
    public static string Tooltip(MinecraftItemStack stack) { string raw; if(stack.id!="minecraft:painting"||!stack.components.TryGetValue("minecraft:painting/variant",out raw))return null; var v=Variants.FirstOrDefault(x=>x.id==MinecraftItemRegistry.NormalizeId(MinecraftCommandReader.Unquote(raw))); return v==null?null:(string.IsNullOrEmpty(v.title)?"":"\n§e"+v.title)+(string.IsNullOrEmpty(v.author)?"":"\n§7"+v.author)+"\n§7"+v.width+"×"+v.height; }
    private static Variant[] variants; private MinecraftIntegrationManager manager;private MinecraftPlayerController motor;private MinecraftBlockWorld world;private MinecraftInventory inventory;private MinecraftCombat combat;private GameObject root;private long lastTick;private int nextSupportTick;
    /// <summary>
    /// `cell` is the air cell in front of the wall and `face` is the outward wall normal. `bounds`
    /// is in world units. `removed` lets a second `Break` call return early.
    /// </summary>
    public sealed class Painting { public Variant variant; public Vector3Int cell, face; public Bounds bounds; public GameObject root; internal Mesh mesh;internal string customName;internal bool removed; }
    /// <summary>
    /// `dirty` starts true so the first tick runs a support check. `shapes` is a reused buffer for
    /// block collision shapes.
    /// </summary>
    readonly List<Painting> paintings=new List<Painting>(); readonly Dictionary<string,Material> materials=new Dictionary<string,Material>();readonly List<DBox> shapes=new List<DBox>();bool dirty=true;
    /// <summary>
    /// Stops doing work once a manager has been found, so the `Changed` subscription is made at
    /// that point only.
    /// </summary>
    void Resolve(){if(manager)return;manager=GetComponent<MinecraftIntegrationManager>();motor=GetComponent<MinecraftPlayerController>();world=GetComponent<MinecraftBlockWorld>();inventory=GetComponent<MinecraftInventory>();combat=GetComponent<MinecraftCombat>();if(world)world.Changed+=Changed;}
    private void Changed(Vector3Int cell) => dirty=true;
    void Update()
    {
        Resolve(); if(!manager)return;if(root)root.SetActive(manager.isMinecraftMode);if(!manager.isMinecraftMode||manager.WorldPaused)return;
        // The check runs at most once per new world tick. `ToArray` is needed because `Break`
        // removes entries from `paintings`.
        long tick=motor.WorldTickCount; if(tick!=lastTick){lastTick=tick;if(dirty||tick>=nextSupportTick){dirty=false;nextSupportTick=(int)tick+100;foreach(var p in paintings.ToArray()){if(!Survives(p.variant,p.cell,p.face,p))Break(p,false);}}}
        // The reach is the attack range plus 2 blocks in creative. Holding Ctrl in creative copies
        // the targeted variant into the stack.
        if(manager.ActionInputBlocked||manager.isSpectator)return;if(!MinecraftOptions.GetKeyDown("pick"))return;var hit=Target(combat.BaseAttackRange+(manager.isCreative?2:0));if(hit==null)return;var stack=new MinecraftItemStack("painting",1);if(manager.isCreative&&(Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl)))stack.components["minecraft:painting/variant"]="\""+hit.variant.id+"\"";
        // Selects the first of hotbar slots 0–8 that already holds a matching painting. If there
        // is none, creative mode overwrites the selected slot; in other modes nothing happens.
        for(int s=0;s<9;s++)if(inventory.GetSlot(s).CanStackWith(stack)&&!inventory.GetSlot(s).IsEmpty){inventory.selected=s;return;}if(manager.isCreative)inventory.SetSlotFromCommand(inventory.selected,stack);
    }
    /// <summary>
    /// Picks the dominant horizontal axis, and ties go to z. For example, (0.7, 0, -0.7) gives
    /// back.
    /// </summary>
    static Vector3Int Face(Vector3 normal){return Mathf.Abs(normal.x)>Mathf.Abs(normal.z)?(normal.x>0?Vector3Int.right:Vector3Int.left):(normal.z>0?Vector3Int.forward:Vector3Int.back);}
    /// <summary>
    /// Turns the face a quarter turn about y; for example, forward (0,0,1) becomes (1,0,0).
    /// </summary>
    static Vector3Int Left(Vector3Int face){return new Vector3Int(face.z,0,-face.x);}
    /// <summary>
    /// The cell centre moves 0.46875 block toward the wall, so the 0.0625-thick box touches the
    /// wall. Even sizes shift half a block sideways or upward. For example, a 2×1 painting facing
    /// forward in cell 0 has centre (1, 0.5, 0.03125) blocks and size (2, 1, 0.0625), each
    /// multiplied by 2.5.
    /// </summary>
    static Bounds Box(Variant v,Vector3Int cell,Vector3Int face){float s=2.5f;Vector3 local=cell+Vector3.one*.5f-(Vector3)face*0.46875f+(Vector3)Left(face)*(v.width%2==0?.5f:0)+Vector3.up*(v.height%2==0?.5f:0);return new Bounds(local*s,new Vector3(face.x==0?v.width:.0625f,v.height,face.z==0?v.width:.0625f)*s);}
    /// <summary>
    /// Shrinks the box slightly so that merely touching a block, painting or item frame is not a
    /// collision. Only frames on the same face count.
    /// </summary>
    bool Survives(Variant v,Vector3Int cell,Vector3Int face,Painting self=null){if(v==null||motor.World==null||face.y!=0)return false;var box=Box(v,cell,face);DBox candidate=new DBox(motor.ToBlocks(box.min),motor.ToBlocks(box.max)),test=candidate.Deflate(0.001001);shapes.Clear();motor.World.GetBlockShapes(test,shapes);foreach(var shape in shapes)if(test.Intersects(shape))return false;var inner=box;inner.Expand(-0.002002f*motor.unitsPerBlock);foreach(var other in paintings)if(other!=self&&!other.removed&&other.bounds.Intersects(inner))return false;var others=GetComponent<MinecraftItemFrames>();if(others!=null&&others.IntersectsHanging(inner,face))return false;
        // Every block the painting covers needs a wall block behind it that is solid, a repeater
        // or a comparator. If there is no block there, `MinecraftDecorations.Support` decides.
        Vector3 right=(Vector3)Left(face);float upb=motor.unitsPerBlock;for(int x=0;x<v.width;x++)for(int y=0;y<v.height;y++){Vector3Int back=MinecraftBlockWorld.WorldCell(box.center+right*(x+.5f-v.width*.5f)*upb+Vector3.up*(y+.5f-v.height*.5f)*upb+(Vector3)face*0.46875f*upb);var block=world.BlockAt(back-face);if(block!=null){if(!MinecraftFluids.IsSourceSolid(block.blockId,block.state)&&block.blockId!="minecraft:repeater"&&block.blockId!="minecraft:comparator")return false;}else if(!MinecraftDecorations.Support(world,back,-face))return false;}return true;
    }
    public bool TryUse(int slot)
    {
        // Returns false when the item use does not apply, including steep targets. A stored
        // variant is used as it is; otherwise a random variant is chosen from the placeable ones
        // that fit and have the largest area among those that fit.
        Resolve();if(!manager||!manager.isMinecraftMode||manager.InputBlocked||manager.isSpectator||manager.isAdventure||inventory.GetSlot(slot).id!="minecraft:painting")return false;var t=world.FindTarget();if(t==null||Mathf.Abs(t.normal.y)>0.5f)return false;Vector3Int face=Face(t.normal),cell=MinecraftBlockWorld.PlacementCell(t);var stack=inventory.GetSlot(slot);Variant variant=null;string raw;if(stack.components.TryGetValue("minecraft:painting/variant",out raw))variant=Variants.FirstOrDefault(v=>v.id==MinecraftItemRegistry.NormalizeId(MinecraftCommandReader.Unquote(raw)));
        else{int area=0;List<Variant> fits=new List<Variant>();foreach(var v in Variants)if(v.placeable&&v.width*v.height>=area&&Survives(v,cell,face)){if(v.width*v.height>area){area=v.width*v.height;fits.Clear();}fits.Add(v);}if(fits.Count>0)variant=fits[UnityEngine.Random.Range(0,fits.Count)];}
        // Returns true even when nothing fits, so the use is still consumed. The custom name is
        // converted before the painting stores it.
        if(variant==null||!Survives(variant,cell,face))return true;string name;Create(variant,cell,face,stack.components.TryGetValue("minecraft:custom_name",out name)?MinecraftCommandDispatcher.TextComponent(name):null);if(!manager.isCreative)inventory.Remove(slot,1);motor.TriggerSwing();MinecraftAudio.PlayAt("entity.painting.place",t.point,1,1,null);MinecraftSculk.Emit(14,t.point);return true;
    }
    /// <summary>
    /// `(facing%4+4)%4` maps negative values too; for example, -1 becomes 3, which is right. No
    /// support check runs here, so a later tick check may break the painting.
    /// </summary>
    public GameObject Summon(Vector3 position,string variant="minecraft:kebab",int facing=0,string customName=null){Resolve();Variant v=Variants.FirstOrDefault(n=>n.id==MinecraftItemRegistry.NormalizeId(variant));if(v==null)throw new MinecraftCommandException("Unknown painting variant '"+variant+"'");Vector3Int[] faces={Vector3Int.forward,Vector3Int.left,Vector3Int.back,Vector3Int.right};return Create(v,MinecraftBlockWorld.WorldCell(position),faces[(facing%4+4)%4],customName).root;}
    private Painting Create(Variant variant,Vector3Int cell,Vector3Int face,string customName)
    {
        // The mesh is built in block units and scaled by `unitsPerBlock`. Its local +z is turned
        // into the wall. Damage of any positive amount breaks the painting, with a drop unless the
        // source is creative.
        if (!root) root = new GameObject("Minecraft paintings");var p=new Painting{variant=variant,cell=cell,face=face,bounds=Box(variant,cell,face),customName=customName};p.root=new GameObject("Painting "+variant.id);p.root.transform.SetParent(root.transform,false);p.root.transform.position=p.bounds.center;p.root.transform.rotation=Quaternion.LookRotation(-(Vector3)face);p.root.transform.localScale=Vector3.one*motor.unitsPerBlock;p.mesh=BuildMesh(variant);p.root.AddComponent<MeshFilter>().sharedMesh=p.mesh;p.root.AddComponent<MeshRenderer>().sharedMaterials=new[]{Material(variant.texture),Material("back")};paintings.Add(p);MinecraftCommandEntity.Register(p.root,"minecraft:painting",customName??"Painting",variant.height,()=>p.bounds.min,to=>Teleport(p,to),()=>Break(p,false),(amount,type,source,creative)=>{if(amount<=0)return false;Break(p,creative);return true;});return p;
    }
    /// <summary>
    /// Keeps the facing and sets `dirty` so the new spot is checked on the next tick.
    /// </summary>
    private void Teleport(Painting p,Vector3 to){p.cell=MinecraftBlockWorld.WorldCell(to);p.bounds=Box(p.variant,p.cell,p.face);p.root.transform.position=p.bounds.center;dirty=true;}
    /// <summary>
    /// Creates one material per texture name; `OnDestroy` frees them.
    /// </summary>
    Material Material(string texture){Material m;if(materials.TryGetValue(texture,out m))return m;m=new Material(Resources.Load<Shader>("MinecraftHeldItem")){name="26.3 painting "+texture,mainTexture=Resources.Load<Texture2D>("MinecraftPaintings/"+texture)};materials[texture]=m;return m;}
    /// <summary>
    /// Only paintings on the same face conflict with the given box.
    /// </summary>
    public bool IntersectsHanging(Bounds bounds,Vector3Int face)=>paintings.Any(p=>!p.removed&&p.face==face&&p.bounds.Intersects(bounds));
    public bool HasAttackTarget(){Resolve();return manager!=null&&manager.isMinecraftMode&&Target(combat.BaseAttackRange+(manager.isCreative?2:0))!=null;}
    private Painting Target(float blocks){if(!manager.minecraftCamera)return null;return RayTarget(manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay(),blocks*motor.unitsPerBlock,true);}
    /// <summary>
    /// The search limit shrinks to the nearest solid block, living target, item frame or end
    /// crystal. A painting wins a tie because the comparison uses `&lt;=`.
    /// </summary>
    private Painting RayTarget(Ray ray,float range,bool checkLiving){float solid=range;if(MinecraftLargeFireball.RaycastSolid(motor,ray,range,out var hit))solid=hit.distance;if(checkLiving)foreach(var living in MinecraftNpcHealth.All)if(living!=null&&living.IsAvailable&&living.IntersectAttackRay(ray,0f,out float d))solid=Mathf.Min(solid,d);
        var frames=GetComponent<MinecraftItemFrames>();if(frames!=null&&frames.FindProjectileTarget(ray,solid,out float pr)!=null)solid=pr;var crystal=GetComponent<MinecraftEndCrystals>();if(crystal!=null&&crystal.FindProjectileTarget(ray,solid,out float c)!=null)solid=c;Painting best=null;foreach(var p in paintings)if(!p.removed&&p.bounds.IntersectRay(ray,out float dd)&&dd<=solid){solid=dd;best=p;}return best;
    }
    public bool TryAttack()
    {
        // Mining stays suppressed until the attack input is released. Creative attacks break the
        // painting without a drop.
        Resolve();if(!manager||manager.InputBlocked||manager.isSpectator||!manager.isMinecraftMode)return false;var t=Target(combat.BaseAttackRange+(manager.isCreative?2:0));if(t==null)return false;world?.SuppressMiningUntilAttackReleased();Break(t,manager.isCreative);motor.TriggerSwing();return true;
    }
    /// <summary>
    /// Paintings whose root instance ID is in `ignored` are skipped. `distance` stays `maxDistance`
    /// when there is no hit.
    /// </summary>
    public Painting FindProjectileTarget(Ray ray,float maxDistance,out float distance,ISet<int> ignored=null)
    {Resolve();distance=maxDistance;Painting best=null;foreach(var p in paintings)if(!p.removed&&(ignored==null||!ignored.Contains(p.root.GetInstanceID()))&&p.bounds.IntersectRay(ray,out var value)&&value<=distance){distance=value;best=p;}return best;}
    /// <summary>
    /// Mob damage only counts when the `mob_griefing` rule is on.
    /// </summary>
    public bool DamagePainting(Painting p,bool creative=false,bool mob=false){if(p==null||p.removed||(mob&&!MinecraftCommandRules.GetBool("mob_griefing")))return false;Break(p,creative);return true;}
    /// <summary>
    /// The radius is in blocks. The line-of-sight ray stops 0.01 short of the painting centre, and
    /// any solid block on the way shields the painting.
    /// </summary>
    public void Explode(Vector3 position,float radius){Resolve();foreach(var p in paintings.ToArray()){Vector3 delta=p.bounds.center-position;if(delta.magnitude<=radius*motor.unitsPerBlock&&!MinecraftLargeFireball.RaycastSolid(motor,new Ray(position,delta.normalized),Mathf.Max(0,delta.magnitude-.01f),out _))Break(p,false);}}
    private void Break(Painting p,bool creative)
    {
        // Both the sound and the drop depend on the `entity_drops` rule. The custom name is
        // escaped, backslashes first and then quotes, and the drop is placed 0.15 block out from
        // the wall.
        if(p==null||p.removed)return;p.removed=true;paintings.Remove(p);p.root.SetActive(false);if(MinecraftCommandRules.GetBool("entity_drops")){MinecraftAudio.PlayAt("entity.painting.break",p.bounds.center,1,1,null);if(!creative){var stack=new MinecraftItemStack("painting",1);if(p.customName!=null)stack.components["minecraft:custom_name"]="\""+p.customName.Replace("\\","\\\\").Replace("\"","\\\"")+"\"";MinecraftDroppedItem.SpawnAt(inventory,stack,p.bounds.center+(Vector3)p.face*0.15f*motor.unitsPerBlock,10);}}
        // Each painting owns its mesh, so the mesh is destroyed together with the object.
        Destroy(p.mesh);Destroy(p.root);
    }
    static Mesh BuildMesh(Variant v)
    {
        // `tris` holds the front faces for submesh 0, and `back` holds the rear and edge faces for
        // submesh 1.
        var vertices=new List<Vector3>();var uv=new List<Vector2>();var tris=new List<int>();var back=new List<int>();
        // Adds four corners with UVs taken from the rect corners, plus two triangles (a,c,b) and
        // (a,d,c).
        Action<Vector3,Vector3,Vector3,Vector3,Rect,List<int>> quad=(a,b,c,d,r,list)=>{int at=vertices.Count;vertices.AddRange(new[]{a,b,c,d});uv.AddRange(new[]{new Vector2(r.xMin,r.yMin),new Vector2(r.xMax,r.yMin),new Vector2(r.xMax,r.yMax),new Vector2(r.xMin,r.yMax)});list.AddRange(new[]{at,at+2,at+1,at,at+3,at+2});};
        // The mesh is centred on the origin with z from -1/32 to +1/32. Each front tile takes its
        // own slice of the texture; for example, tile x=1 of a 2×1 painting uses rect (0.5, 0,
        // 0.5, 1). Edge strips are added only on the outer border.
        float depth=0.03125f;for(int x=0;x<v.width;x++)for(int y=0;y<v.height;y++){float x0=x-v.width*.5f,x1=x0+1,y0=y-v.height*.5f,y1=y0+1;quad(new Vector3(x0,y0,-depth),new Vector3(x1,y0,-depth),new Vector3(x1,y1,-depth),new Vector3(x0,y1,-depth),new Rect(x/(float)v.width,y/(float)v.height,1f/v.width,1f/v.height),tris);quad(new Vector3(x1,y0,depth),new Vector3(x0,y0,depth),new Vector3(x0,y1,depth),new Vector3(x1,y1,depth),new Rect(0,0,1,1),back);if(y==v.height-1)quad(new Vector3(x0,y1,-depth),new Vector3(x1,y1,-depth),new Vector3(x1,y1,depth),new Vector3(x0,y1,depth),new Rect(0,0,1,0.0625f),back);if(y==0)quad(new Vector3(x0,y0,depth),new Vector3(x1,y0,depth),new Vector3(x1,y0,-depth),new Vector3(x0,y0,-depth),new Rect(0,0,1,0.0625f),back);if(x==0)quad(new Vector3(x0,y0,depth),new Vector3(x0,y0,-depth),new Vector3(x0,y1,-depth),new Vector3(x0,y1,depth),new Rect(0,0,0.0625f,1),back);if(x==v.width-1)quad(new Vector3(x1,y0,-depth),new Vector3(x1,y0,depth),new Vector3(x1,y1,depth),new Vector3(x1,y1,-depth),new Rect(0,0,0.0625f,1),back);}
        // The submesh order matches the material array in `Create`.
        Mesh m=new Mesh{name="26.3 painting "+v.id};m.SetVertices(vertices);m.SetUVs(0,uv);m.subMeshCount=2;m.SetTriangles(tris,0);m.SetTriangles(back,1);m.RecalculateNormals();m.RecalculateBounds();return m;
    }
    /// <summary>
    /// Unsubscribes from `Changed` and frees the meshes, materials and shared root that this
    /// component created.
    /// </summary>
    void OnDestroy(){if(world)world.Changed-=Changed;foreach(var p in paintings)if(p.mesh)Destroy(p.mesh);foreach(var m in materials.Values)if(m)Destroy(m);if(root)Destroy(root);}
    /// <summary>
    /// `Catalog` mirrors a JSON object with a `variants` array. `placeable` only affects random
    /// selection.
    /// </summary>
    [Serializable]sealed class Catalog{public Variant[] variants;}[Serializable]public sealed class Variant{public string id,texture,title,author;public int width,height;public bool placeable;}
}
