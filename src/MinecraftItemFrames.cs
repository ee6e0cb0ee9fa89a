/*
 * Manages item frames: flat hanging entities attached to the face of a supporting block that can
 * hold one item, be rotated in eight steps and feed a redstone comparator. Frames are created by
 * placement or by Summon, and Update re-checks their support once per world tick. TryUse,
 * TryAttack and DamageFrame handle the player's actions, the first hit removing the item and the
 * next breaking the frame. UpdateItem rebuilds the framed item's mesh, and marks it pending and
 * retries every quarter second until its textures exist. Frame meshes and materials are static
 * caches shared by every instance.
 */
using System.Collections.Generic; using System.Linq; using UnityEngine;
public sealed class MinecraftItemFrames:MonoBehaviour{
 /// <summary>
 /// A Frame's face is the direction it points away from its support block at cell minus face, and
 /// rotation stays in 0..7. The removed flag guards against double breaks, because command
 /// callbacks can still reach a frame after it leaves the list. ownItemMaterials marks materials
 /// that ClearItem may destroy; borrowed block-geometry materials are left alone.
 /// </summary>
 public sealed class Frame{public Vector3Int cell,face;public Bounds bounds;public GameObject root;public MinecraftItemStack item=new MinecraftItemStack();public int rotation;public bool glow,invisible,fixedFrame,removed;internal GameObject visual,itemVisual;internal Mesh itemMesh;internal Material[] itemMaterials;internal bool ownItemMaterials;internal bool pendingItem;internal float nextItemRetry;}[System.Serializable]class FaceData{public float[] vertices,uv;public string texture;}[System.Serializable]class FrameModel{public FaceData[] faces;}[System.Serializable]class FixedItem{public string id,model,texture;public float[] @fixed;}[System.Serializable]class FixedItems{public FixedItem[] entries;}readonly List<Frame>frames=new List<Frame>();readonly List<SchoolMinecraft.DBox>shapes=new List<SchoolMinecraft.DBox>();static readonly Dictionary<string,FixedItem>itemTransforms=new Dictionary<string,FixedItem>();static readonly Dictionary<string,Material>frameMaterials=new Dictionary<string,Material>();static Mesh frameMesh;static bool fixedLoaded;MinecraftIntegrationManager manager;MinecraftPlayerController motor;MinecraftBlockWorld world;MinecraftInventory inventory;MinecraftCombat combat;GameObject root;long lastTick,nextSupportTick;bool dirty=true;
 /// <summary>
 /// Runs lazily on every entry point instead of in Awake, and caches sibling components once.
 /// Subscribing to world changes marks support checks dirty, so a broken support block drops its
 /// frames on the next tick.
 /// </summary>
 void Resolve(){if(manager!=null)return;manager=GetComponent<MinecraftIntegrationManager>();motor=GetComponent<MinecraftPlayerController>();world=GetComponent<MinecraftBlockWorld>();inventory=GetComponent<MinecraftInventory>();combat=GetComponent<MinecraftCombat>();if(world!=null)world.Changed+=Changed;}
 void Changed(Vector3Int cell)=>dirty=true;
 /// <summary>
 /// Picks the dominant axis of a hit normal. Any |y| above 0.5 wins outright, otherwise the larger
 /// of x and z does, so (0.3, 0.2, -0.9) gives back.
 /// </summary>
 static Vector3Int Face(Vector3 n){if(Mathf.Abs(n.y)>.5f)return n.y>0?Vector3Int.up:Vector3Int.down;return Mathf.Abs(n.x)>Mathf.Abs(n.z)?(n.x>0?Vector3Int.right:Vector3Int.left):(n.z>0?Vector3Int.forward:Vector3Int.back);}
 /// <summary>
 /// Builds world-space bounds at a fixed 2.5 units per block. The centre sits 0.46875 blocks back
 /// from the cell centre, flush against the support, and is 1/16 block thick. For cell (0,0,0)
 /// facing up the centre is (1.25, 0.078, 1.25) with size (1.875, 0.156, 1.875); a map widens 0.75
 /// to 1 block.
 /// </summary>
 static Bounds Box(Vector3Int cell,Vector3Int face,bool map=false){float d=map?1:.75f,s=2.5f;return new Bounds((cell+Vector3.one*.5f-(Vector3)face*.46875f)*s,new Vector3(face.x==0?d:.0625f,face.y==0?d:.0625f,face.z==0?d:.0625f)*s);}
 /// <summary>
 /// A frame fails if the deflated box overlaps any block shape, or another live frame or painting
 /// on the same face. The 0.001001 deflate lets frames touch neighbouring blocks without counting
 /// as overlap. Fixed frames skip every check.
 /// </summary>
 bool Survives(Vector3Int cell,Vector3Int face,Frame self=null){if(self!=null&&self.fixedFrame)return true;if(motor.World==null)return false;var b=Box(cell,face);var blocks=new SchoolMinecraft.DBox(motor.ToBlocks(b.min),motor.ToBlocks(b.max));var a=blocks.Deflate(0.001001);shapes.Clear();motor.World.GetBlockShapes(a,shapes);foreach(var s in shapes)if(a.Intersects(s))return false;
  foreach(var o in frames)if(o!=self&&!o.removed&&o.face==face&&o.bounds.Intersects(b))return false;
  var paintings=GetComponent<MinecraftPaintings>();if(paintings!=null&&paintings.IntersectsHanging(b,face))return false;
  // With no block behind, decoration support rules decide. A solid source block always holds, and
  // repeaters and comparators hold only frames facing sideways.
  var support=world.BlockAt(cell-face);if(support==null)return MinecraftDecorations.Support(world,cell,-face);if(MinecraftFluids.IsSourceSolid(support.blockId,support.state))return true;return face.y==0&&(support.blockId=="minecraft:repeater"||support.blockId=="minecraft:comparator");}
 /// <summary>
 /// Checks run at most once per world tick: at once after a block change or teleport, otherwise
 /// every 100 ticks. The list is copied because Break removes entries during the loop.
 /// </summary>
 void Update(){Resolve();if(manager==null)return;if(root!=null)root.SetActive(manager.isMinecraftMode);if(!manager.isMinecraftMode||manager.WorldPaused)return;if(lastTick!=motor.WorldTickCount){lastTick=motor.WorldTickCount;if(dirty||lastTick>=nextSupportTick){dirty=false;nextSupportTick=lastTick+100;foreach(var f in frames.ToArray())if(!Survives(f.cell,f.face,f))Break(f,false);}}foreach(var f in frames)if(f.pendingItem&&Time.unscaledTime>=f.nextItemRetry)UpdateItem(f);
  // Pick-block looks for the framed item, or the frame itself if empty, in hotbar slots 0..8. It
  // selects the first stackable match; otherwise only creative mode writes a copy into the
  // selected slot.
  if(manager.ActionInputBlocked||manager.isSpectator||!MinecraftOptions.GetKeyDown("pick"))return;var f2=Target();if(f2==null)return;var wanted=f2.item.IsEmpty?new MinecraftItemStack(f2.glow?"glow_item_frame":"item_frame",1):f2.item.Clone();wanted.count=1;for(int i=0;i<9;i++)if(!inventory.GetSlot(i).IsEmpty&&inventory.GetSlot(i).CanStackWith(wanted)){inventory.selected=i;return;}if(manager.isCreative)inventory.SetSlotFromCommand(inventory.selected,wanted);}
 /// <summary>
 /// Prefers an already targeted frame over placing a new one.
 /// </summary>
 public bool TryUse(int slot){Resolve();if(manager==null||manager.InputBlocked||manager.isSpectator||!manager.isMinecraftMode)return false;var existing=Target();var held=inventory.GetSlot(slot);
  // On an empty frame, one item from the held stack goes in (removed from inventory unless
  // creative). On a filled frame, each use rotates 45 degrees and wraps from 7 to 0.
  if(existing!=null){if(existing.fixedFrame)return false;if(existing.item.IsEmpty){if(held.IsEmpty)return false;existing.item=held.Clone();existing.item.count=1;if(!manager.isCreative)inventory.Remove(slot,1);Sound(existing,"add_item");}else{existing.rotation=(existing.rotation+1)%8;Sound(existing,"rotate_item");}UpdateItem(existing);Notify(existing);motor.TriggerSwing();return true;}
  // When the spot cannot hold a frame, it returns true without placing, so the use is still
  // consumed.
  if(held.id!="minecraft:item_frame"&&held.id!="minecraft:glow_item_frame")return false;if(manager.isAdventure)return false;var target=world.FindTarget();if(target==null)return false;var face=Face(target.normal);var cell=MinecraftBlockWorld.PlacementCell(target);if(!Survives(cell,face))return true;var frame=Create(cell,face,held.id=="minecraft:glow_item_frame");if(!manager.isCreative)inventory.Remove(slot,1);Sound(frame,"place");Notify(frame);motor.TriggerSwing();return true;}
 /// <summary>
 /// Facing indexes down, up, back, forward, left, right, and values outside 0..5 clamp. Rotation is
 /// wrapped into 0..7, so -1 becomes 7 and 9 becomes 1.
 /// </summary>
 public GameObject Summon(Vector3 position,bool glow=false,int facing=2,MinecraftItemStack item=null,int rotation=0,bool invisible=false,bool fixedFrame=false){Resolve();var faces=new[]{Vector3Int.down,Vector3Int.up,Vector3Int.back,Vector3Int.forward,Vector3Int.left,Vector3Int.right};var frame=Create(MinecraftBlockWorld.WorldCell(position),faces[Mathf.Clamp(facing,0,5)],glow);frame.item=item==null?new MinecraftItemStack():item.Clone();if(!frame.item.IsEmpty)frame.item.count=1;frame.rotation=((rotation%8)+8)%8;frame.invisible=invisible;frame.fixedFrame=fixedFrame;UpdateItem(frame);Notify(frame);return frame.root;}
 /// <summary>
 /// The frame's local +Z points into the support block. Up and down faces use back or forward as
 /// the up hint, because an up hint parallel to the look direction is undefined. Local units are
 /// blocks via unitsPerBlock.
 /// </summary>
 Frame Create(Vector3Int cell,Vector3Int face,bool glow){if(root==null)root=new GameObject("Minecraft item frames");var frame=new Frame{cell=cell,face=face,glow=glow,bounds=Box(cell,face)};frame.root=new GameObject(glow?"Glow Item Frame":"Item Frame");frame.root.transform.SetParent(root.transform,false);frame.root.transform.position=frame.bounds.center;frame.root.transform.rotation=Quaternion.LookRotation(-face,face.y>0?Vector3.back:(face.y<0?Vector3.forward:Vector3.up));frame.root.transform.localScale=Vector3.one*motor.unitsPerBlock;
  // Submesh 0 takes the birch-plank wood and submesh 1 the frame back texture, matching the split
  // in GetFrameMesh.
  frame.visual=new GameObject("Frame");frame.visual.transform.SetParent(frame.root.transform,false);frame.visual.AddComponent<MeshFilter>().sharedMesh=GetFrameMesh();frame.visual.AddComponent<MeshRenderer>().sharedMaterials=new[]{Material("birch_planks",false),Material(glow?"glow_item_frame":"item_frame",glow)};frames.Add(frame);
  // Lets commands find, teleport, kill and damage the frame. Damage only acts for positive
  // amounts, and the command's own type and source are ignored.
  MinecraftCommandEntity.Register(frame.root,glow?"minecraft:glow_item_frame":"minecraft:item_frame",glow?"Glow Item Frame":"Item Frame",.75f,()=>frame.bounds.min,to=>Teleport(frame,to),()=>Break(frame),(amount,type,source,creative)=>amount>0&&DamageFrame(frame,creative));return frame;}
 /// <summary>
 /// Keeps the face and only moves the cell, then relies on the dirty flag to break the frame next
 /// tick if the new spot has no support.
 /// </summary>
 void Teleport(Frame f,Vector3 to){f.cell=MinecraftBlockWorld.WorldCell(to);f.bounds=Box(f.cell,f.face);f.root.transform.position=f.bounds.center;dirty=true;}
 public bool IntersectsHanging(Bounds bounds,Vector3Int face)=>frames.Any(f=>!f.removed&&f.face==face&&f.bounds.Intersects(bounds));
 public bool HasAttackTarget(){Resolve();return manager!=null&&manager.isMinecraftMode&&Target()!=null;}
 /// <summary>
 /// The reach, plus 2 blocks in creative, is cut to the nearest solid block, NPC, painting or end
 /// crystal along the ray, so a frame behind any of them cannot be hit.
 /// </summary>
 Frame Target(){if(manager.minecraftCamera==null)return null;var ray=manager.minecraftCamera.GetComponent<MinecraftCamera>().InteractionRay();var range=(combat.BaseAttackRange+(manager.isCreative?2:0))*motor.unitsPerBlock;if(MinecraftLargeFireball.RaycastSolid(motor,ray,range,out var hit))range=hit.distance;foreach(var npc in MinecraftNpcHealth.All)if(npc!=null&&npc.IsAvailable&&npc.IntersectAttackRay(ray,0,out float npcDistance))range=Mathf.Min(range,npcDistance);var paintings=GetComponent<MinecraftPaintings>();if(paintings!=null&&paintings.FindProjectileTarget(ray,range,out float paintingDistance)!=null)range=paintingDistance;var crystals=GetComponent<MinecraftEndCrystals>();if(crystals!=null&&crystals.FindProjectileTarget(ray,range,out float crystalDistance)!=null)range=crystalDistance;return FindProjectileTarget(ray,range,out _);}
 public bool TryAttack(){Resolve();if(manager==null||manager.InputBlocked||manager.isSpectator||!manager.isMinecraftMode)return false;var frame=Target();if(frame==null)return false;world.SuppressMiningUntilAttackReleased();DamageFrame(frame,manager.isCreative);motor.TriggerSwing();return true;}
 /// <summary>
 /// Returns the nearest live frame within maxDistance whose root instance ID is not ignored;
 /// distance stays maxDistance on a miss. Using &lt;= means a later frame at equal distance wins.
 /// </summary>
 public Frame FindProjectileTarget(Ray ray,float maxDistance,out float distance,ISet<int> ignored=null){Resolve();distance=maxDistance;Frame hit=null;foreach(var f in frames)if(!f.removed&&(ignored==null||!ignored.Contains(f.root.GetInstanceID()))&&f.bounds.IntersectRay(ray,out float d)&&d<=distance){distance=d;hit=f;}return hit;}
 /// <summary>
 /// Returns false for fixed frames outside creative, or for mobs when mob_griefing is off. A filled
 /// frame only loses its item and resets its rotation, so breaking an item-holding frame takes two
 /// hits.
 /// </summary>
 public bool DamageFrame(Frame f,bool creative=false,bool mob=false){if(f==null||f.removed||(f.fixedFrame&&!creative)||(mob&&!MinecraftCommandRules.GetBool("mob_griefing")))return false;if(!f.item.IsEmpty){DropItem(f,creative);f.rotation=0;UpdateItem(f);Sound(f,"remove_item");Notify(f);}else Break(f,creative);return true;}
 /// <summary>
 /// The item is always cleared, but it only drops outside creative with entity_drops on, spawned
 /// 0.15 blocks out from the face.
 /// </summary>
 void DropItem(Frame f,bool creative){if(!f.item.IsEmpty&&!creative&&MinecraftCommandRules.GetBool("entity_drops"))MinecraftDroppedItem.SpawnAt(inventory,f.item.Clone(),f.bounds.center+(Vector3)f.face*(.15f*motor.unitsPerBlock),10);f.item=new MinecraftItemStack();}
 /// <summary>
 /// Breaks non-fixed frames whose centres lie within radius blocks, unless a solid block lies on
 /// the line from the blast. The ray stops 0.01 short of the centre.
 /// </summary>
 public void Explode(Vector3 position,float radius){Resolve();foreach(var frame in frames.ToArray()){var delta=frame.bounds.center-position;if(!frame.fixedFrame&&!(delta.magnitude>radius*motor.unitsPerBlock)&&!MinecraftLargeFireball.RaycastSolid(motor,new Ray(position,delta.normalized),Mathf.Max(0,delta.magnitude-.01f),out _))Break(frame);}}
 /// <summary>
 /// Marks the frame removed and takes it out of the list before anything else, so re-entrant calls
 /// return early. Both the framed item and the frame item drop under the same creative and
 /// entity_drops rules.
 /// </summary>
 void Break(Frame f,bool creative=false){if(f==null||f.removed)return;f.removed=true;frames.Remove(f);DropItem(f,creative);Sound(f,"break");Notify(f);if(!creative&&MinecraftCommandRules.GetBool("entity_drops"))MinecraftDroppedItem.SpawnAt(inventory,new MinecraftItemStack(f.glow?"glow_item_frame":"item_frame",1),f.bounds.center+(Vector3)f.face*(.15f*motor.unitsPerBlock),10);ClearItem(f);f.root.SetActive(false);Destroy(f.root);}
 static void Sound(Frame f,string sound)=>MinecraftAudio.PlayAt("entity."+(f.glow?"glow_item_frame":"item_frame")+"."+sound,f.bounds.center);
 void Notify(Frame f){GetComponent<MinecraftRedstoneWorld>()?.NotifyAnalogChanged();MinecraftSculk.Emit(14,f.bounds.center,true);}
 /// <summary>
 /// Returns -1 when no frame, or more than one frame, shares this cell and face, 0 for an empty
 /// frame, and rotation + 1 otherwise, so rotation 3 gives 4.
 /// </summary>
 public int AnalogSignal(Vector3Int cell,Vector3Int face){int result=-1;foreach(var f in frames)if(!f.removed&&f.cell==cell&&f.face==face){if(result>=0)return-1;result=f.item.IsEmpty?0:f.rotation+1;}return result;}
 void ClearItem(Frame f){if(f.itemVisual!=null)Destroy(f.itemVisual);if(f.itemMesh!=null)Destroy(f.itemMesh);if(f.ownItemMaterials&&f.itemMaterials!=null)foreach(var m in f.itemMaterials)if(m!=null)Destroy(m);f.itemVisual=null;f.itemMesh=null;f.itemMaterials=null;f.ownItemMaterials=false;}
 /// <summary>
 /// Map items enlarge the bounds even while the visual is pending. An empty item stops after
 /// clearing, and an invisible frame hides only its wooden mesh.
 /// </summary>
 void UpdateItem(Frame f){ClearItem(f);f.pendingItem=false;f.nextItemRetry=Time.unscaledTime+.25f;f.visual.SetActive(!f.invisible);bool map=f.item.components.ContainsKey("minecraft:map_id");f.bounds=Box(f.cell,f.face,map);if(f.item.IsEmpty)return;
  // The transform table loads once per process. A missing asset still sets the flag, leaving every
  // item on default transforms.
  if(!fixedLoaded){fixedLoaded=true;var fixedAsset=Resources.Load<TextAsset>("MinecraftData/framed_items26_3");if(fixedAsset!=null)foreach(var item in JsonUtility.FromJson<FixedItems>(fixedAsset.text).entries)itemTransforms[item.id]=item;}
  // Tile blocks whose custom material or texture is not yet available are retried later instead of
  // drawn without texture.
  bool blockItem=MinecraftBlockCatalog.Get(f.item.id)?.blockClass=="SchoolTile";if(blockItem&&(!MinecraftBlockCatalog.TryGetCustomMaterial(f.item.id,out var blockMaterial)||blockMaterial==null||blockMaterial.mainTexture==null)){f.pendingItem=true;return;}
  itemTransforms.TryGetValue(f.item.id,out var itemTransform);var blockGeometry=MinecraftBlockItemVisuals.Geometry(f.item);bool fixedBlockItem=blockGeometry!=null;
  if(blockItem){if(blockGeometry==null||blockGeometry.materials.Any(m=>m==null||m.mainTexture==null)){MinecraftBlockItemVisuals.Invalidate(f.item.id);f.pendingItem=true;return;}}
  // Block meshes are copied because their vertices are rewritten below. Flat items try a tinted
  // texture, then the table's texture, then the world sprite, and wait if all fail. Shields take a
  // copy of the shield mesh and their own texture.
  if(fixedBlockItem){f.itemMesh=Object.Instantiate(blockGeometry.mesh);f.itemMaterials=blockGeometry.materials;}
  else{var tintedTexture=MinecraftItemTintTextures.Texture(f.item,itemTransform?.model);var texture=tintedTexture??(itemTransform!=null&&itemTransform.texture!=null?Resources.Load<Texture2D>("MinecraftItems/"+itemTransform.texture):null)??MinecraftItemRegistry.WorldSprite(f.item) as Texture2D;if(texture==null){f.pendingItem=true;return;}
   f.itemMesh=f.item.Definition!=null&&f.item.Definition.shield?Object.Instantiate(MinecraftSpecialItemModels.ShieldMesh):MinecraftHeldItemView.BuildMesh(texture);
   if(f.item.Definition!=null&&f.item.Definition.shield)texture=MinecraftItemTintTextures.ShieldTexture(f.item);
   f.itemMaterials=new[]{new Material(Resources.Load<Shader>("MinecraftHeldItem")){mainTexture=texture}};f.ownItemMaterials=true;}
  // The nine values are X, Y and Z rotation in degrees, then translation and scale. Missing or
  // malformed entries default to half scale for block items and a 180-degree Y turn for flat ones.
  var matrix=Matrix4x4.identity;var fixedTrs=itemTransform?.@fixed;if(fixedTrs==null||fixedTrs.Length!=9)fixedTrs=fixedBlockItem?new[]{0f,0f,0f,0,0,0,.5f,.5f,.5f}:new[]{0f,180f,0f,0,0,0,1f,1f,1f};if(fixedTrs!=null&&fixedTrs.Length==9)matrix=Matrix4x4.TRS(new Vector3(fixedTrs[3],fixedTrs[4],fixedTrs[5]),Quaternion.AngleAxis(fixedTrs[0],Vector3.right)*Quaternion.AngleAxis(fixedTrs[1],Vector3.up)*Quaternion.AngleAxis(fixedTrs[2],Vector3.forward),new Vector3(fixedTrs[6],fixedTrs[7],fixedTrs[8]));
  // The trailing translate applies first, centring a 0..1 block mesh on the origin before the
  // transform. The result is then baked into the vertices.
  if(fixedBlockItem)matrix*=Matrix4x4.Translate(-Vector3.one*.5f);var vertices=f.itemMesh.vertices;for(int i=0;i<vertices.Length;i++)vertices[i]=matrix.MultiplyPoint3x4(vertices[i]);f.itemMesh.vertices=vertices;f.itemMesh.RecalculateBounds();f.itemMesh.RecalculateNormals();if(fixedBlockItem)MinecraftBlockModels.ConvertSourceItemToWorld(f.itemMesh);
  // Each rotation step is 45 degrees about the frame normal, so step 3 turns 135 degrees. Without
  // the wooden frame the item sits 0.5/16 block deeper.
  f.itemVisual=new GameObject("Framed "+f.item.DisplayName);f.itemVisual.transform.SetParent(f.root.transform,false);f.itemVisual.transform.localPosition=new Vector3(0,0,f.invisible?.5f/16:-.03325f);f.itemVisual.transform.localRotation=Quaternion.AngleAxis(f.rotation*45,Vector3.forward);f.itemVisual.transform.localScale=Vector3.one*.5f;f.itemVisual.AddComponent<MeshFilter>().sharedMesh=f.itemMesh;f.itemVisual.AddComponent<MeshRenderer>().sharedMaterials=f.itemMaterials;}
 /// <summary>
 /// Materials are cached per texture and glow pair, with point filtering and clamping for pixel-art
 /// textures. The null test rebuilds entries whose Unity material was destroyed.
 /// </summary>
 static Material Material(string texture,bool glow){string key=texture+"/"+glow;if(frameMaterials.TryGetValue(key,out var material)&&material!=null)return material;var png=Resources.Load<TextAsset>("MinecraftFrames/"+texture).bytes;var image=new Texture2D(2,2,TextureFormat.RGBA32,false){filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp,name="26.3 "+texture};ImageConversion.LoadImage(image,png);material=new Material(Resources.Load<Shader>(glow?"MinecraftHeldItem":"MinecraftBlock")){name="26.3 frame "+key,mainTexture=image};frameMaterials[key]=material;return material;}
 /// <summary>
 /// Each model face holds four corners and a pixel-space rectangle (x1, y1, x2, y2). The rectangle
 /// is divided by 16 and flipped vertically for Unity UVs, and then split into two triangles on the
 /// wood or back submesh.
 /// </summary>
 static Mesh GetFrameMesh(){if(frameMesh!=null)return frameMesh;var json=Resources.Load<TextAsset>("MinecraftFrames/model");var model=JsonUtility.FromJson<FrameModel>(json.text);var v=new List<Vector3>();var uv=new List<Vector2>();var wood=new List<int>();var map=new List<int>();foreach(var face in model.faces){int start=v.Count;for(int i=0;i<4;i++)v.Add(new Vector3(face.vertices[i*3],face.vertices[i*3+1],face.vertices[i*3+2]));uv.AddRange(new[]{new Vector2(face.uv[0]/16,1-face.uv[1]/16),new Vector2(face.uv[0]/16,1-face.uv[3]/16),new Vector2(face.uv[2]/16,1-face.uv[3]/16),new Vector2(face.uv[2]/16,1-face.uv[1]/16)});(face.texture=="wood"?wood:map).AddRange(new[]{start,start+1,start+2,start,start+2,start+3});}
  frameMesh=new Mesh{name="26.3 item frame"};frameMesh.SetVertices(v);frameMesh.SetUVs(0,uv);frameMesh.subMeshCount=2;frameMesh.SetTriangles(wood,0);frameMesh.SetTriangles(map,1);frameMesh.colors=Enumerable.Repeat(Color.white,v.Count).ToArray();frameMesh.RecalculateNormals();frameMesh.RecalculateBounds();return frameMesh;}
 /// <summary>
 /// Unsubscribes from block changes and releases item meshes and owned materials, which are not
 /// children of the frame objects.
 /// </summary>
 void OnDestroy(){if(world!=null)world.Changed-=Changed;foreach(var frame in frames)ClearItem(frame);if(root!=null)Destroy(root);}
}
