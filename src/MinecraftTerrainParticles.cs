/*
 * Simulates block-debris particles in block units and draws them as camera-facing quads, with one
 * dynamic mesh per source material. Emit and EmitWardenDigging go through EmitInternal, and
 * EmitCrumble spawns directly; each resolves a material, finds or creates its Batch and pushes
 * fragments through Add, which keeps at most 512 alive. Tick steps every fragment with gravity,
 * collision against the world's shapes and drag, keeping the previous position. LateUpdate then
 * rebuilds each batch's mesh, interpolating between previous and current positions by the motor's
 * render alpha and converting back to scene space.
 */
using System.Collections.Generic;
using UnityEngine;
using SchoolMinecraft;

public sealed class MinecraftTerrainParticles:MonoBehaviour{
/// <summary>
/// Shared by all batches in spawn order, so index 0 is always the oldest fragment. At 512 fragments
/// a batch holds at most 2048 vertices.
/// </summary>
readonly List<Fragment> fragments=new List<Fragment>(512);
/// <summary>
/// Keyed by the material the particles are sampled from, not by the copied material that renders
/// them.
/// </summary>
readonly Dictionary<Material,Batch> batches=new Dictionary<Material,Batch>();
/// <summary>
/// Scratch list reused by Tick for world collision shapes.
/// </summary>
readonly List<DBox> shapes=new List<DBox>();
/// <summary>
/// Grown by EmitWardenDigging when a raycast fills it; it is never shrunk.
/// </summary>
RaycastHit[] digHits=new RaycastHit[16];
MinecraftIntegrationManager manager;MinecraftPlayerController motor;
/// <summary>
/// Position, previous and velocity are in block units (scene units divided by 2.5). bodySize is the
/// collision box width and height, size is the quad half-extent before scaling back, and uv holds
/// the min corner followed by the size.
/// </summary>
sealed class Fragment{public Batch batch;public DVec position,previous,velocity;public float size;public float bodySize;public int age,life;public Vector4 uv;public Color tint;}
/// <summary>
/// The four lists are cleared and refilled every LateUpdate, then copied into mesh.
/// </summary>
sealed class Batch{public GameObject root;public Mesh mesh;public Material material;public Material source;public readonly List<Vector3> vertices=new List<Vector3>();public readonly List<Vector2> uv=new List<Vector2>();public readonly List<Color> colors=new List<Color>();public readonly List<int> indices=new List<int>();}
/// <summary>
/// Both components are read from the same GameObject; every entry point returns early while manager
/// is null.
/// </summary>
void Awake(){manager=GetComponent<MinecraftIntegrationManager>();motor=GetComponent<MinecraftPlayerController>();}
public void Emit(MinecraftBlockWorld.Target target,bool broken)=>EmitInternal(target,broken,0,Vector3.zero);
public void EmitCrumble(string id,Bounds bounds,int count=100){
if(manager==null||!manager.isMinecraftMode)return;
// The creaking heart is looked up in its awake state, so the particle texture matches that
// variant.
var particle=MinecraftBlockModels.ParticleMaterial(id,id=="minecraft:creaking_heart"?new Dictionary<string,string>{["creaking_heart_state"]="awake"}:null);
if(particle==null||particle.mainTexture==null)return;
Batch batch;
// Same find-or-create step as in EmitInternal, except the root is named for crumble debris.
if(!batches.TryGetValue(particle,out batch)){
batch=new Batch{source=particle,root=new GameObject("Minecraft crumble particles"),mesh=new Mesh{name="Crumble debris batch"}};
batch.mesh.MarkDynamic();batch.root.AddComponent<MeshFilter>().sharedMesh=batch.mesh;
// A shader under Minecraft/SourceBlock is reused as is; any other shader is swapped for the
// MinecraftBlock shader from Resources, and only the main texture is carried over.
batch.material=new Material(particle.shader.name.StartsWith("Minecraft/SourceBlock",System.StringComparison.Ordinal)?particle.shader:Resources.Load<Shader>("MinecraftBlock")){mainTexture=particle.mainTexture};
if(batch.material.HasProperty("_Cull"))batch.material.SetFloat("_Cull",2f);
batch.root.AddComponent<MeshRenderer>().sharedMaterial=batch.material;
batches[particle]=batch;
}
// The tint is dimmed to 60% with alpha forced to opaque.
Color tint=MinecraftBlockModels.ParticleTint(id)*0.6f;tint.a=1;
// ParticleCount adjusts the requested count according to the video options.
count=MinecraftVideoOptions.ParticleCount(count);
for(int i=0;i<count;i++){
// Each axis offset is up to 30% of the bounds size either way from the center; for example, bounds
// 5 units wide give up to ±1.5 scene units.
var offset=Vector3.Scale(bounds.size,new Vector3(Random.Range(-0.3f,0.3f),Random.Range(-0.3f,0.3f),Random.Range(-0.3f,0.3f)));
Add(batch,(bounds.center+offset)/2.5f,Vector3.zero,new Vector4(0,0,1,1),tint,false);
// Add appends after trimming, so the last index is the fragment just added. Its random velocity is
// discarded so the crumbs start at rest.
fragments[fragments.Count-1].velocity=new DVec();
// Integer Random.Range excludes the max, so life is 1 to 10 ticks.
fragments[fragments.Count-1].life=Random.Range(1,11);
}
}
public void EmitWardenDigging(Vector3 feet){
// ratio converts block units to scene units, so the ray starts 0.025 above the feet and reaches
// 0.625 down.
if(manager==null||!manager.isMinecraftMode)return;const float ratio=2.5f;
int count;
// A full buffer may mean hits were dropped, so it doubles and casts again until the count is below
// capacity.
while((count=Physics.RaycastNonAlloc(feet+Vector3.up*.01f*ratio,Vector3.down,digHits,.25f*ratio,~0,QueryTriggerInteraction.Ignore))==digHits.Length)
System.Array.Resize(ref digHits,digHits.Length*2);
var world=GetComponent<MinecraftBlockWorld>();
MinecraftBlockWorld.Target best=null;float bestDistance=float.PositiveInfinity;
// Keeps the nearest hit that the world accepts as a block target.
for(int i=0;i<count;i++)if(digHits[i].distance<bestDistance&&world.TryGetBlastTarget(digHits[i],out var hit)){bestDistance=digHits[i].distance;best=hit;}
// Requests a burst of 30 at the feet. EmitInternal returns after a burst, so no break or hit
// particles follow.
if(best!=null)EmitInternal(best,false,30,feet);
}
void EmitInternal(MinecraftBlockWorld.Target target,bool broken,int burstCount,Vector3 burstCenter){
// Missing targets, fluids and fire make no debris.
if(target==null||target.missing||manager==null||!manager.isMinecraftMode||MinecraftFluids.IsFluid(target.itemId)||target.itemId.EndsWith(":fire",System.StringComparison.Ordinal))return;
// The material comes from the school object, then furniture, then a door's renderer, and finally
// the block model's particle material for its id and state.
var material=target.school?.material??target.furniture?.material;
if(material==null&&target.door!=null)material=target.collider?.GetComponent<Renderer>()?.sharedMaterial;
if(material==null)material=MinecraftBlockModels.ParticleMaterial(target.itemId,target.placed?.state);
if(material==null||material.mainTexture==null)return;
Batch batch;
if(!batches.TryGetValue(material,out batch)){
batch=new Batch{source=material,root=new GameObject("Minecraft terrain particles"),mesh=new Mesh{name="Terrain debris batch"}};
batch.mesh.MarkDynamic();
batch.root.AddComponent<MeshFilter>().sharedMesh=batch.mesh;
batch.material=new Material(material.shader.name.StartsWith("Minecraft/SourceBlock",System.StringComparison.Ordinal)?material.shader:Resources.Load<Shader>("MinecraftBlock")){mainTexture=material.mainTexture};
if(batch.material.HasProperty("_Cull"))batch.material.SetFloat("_Cull",2f);
batch.root.AddComponent<MeshRenderer>().sharedMaterial=batch.material;
batches[material]=batch;
}
// crop starts as min and max corners in UV space: the school rect, or the whole texture.
Vector4 crop=target.school!=null?target.school.uvRect:new Vector4(0,0,1,1);
// A placed block's school_uv state overrides the crop with four comma-separated invariant-culture
// floats; float.TryParse writes 0 for any field that fails to parse. Any other number of parts
// leaves the crop unchanged.
if(target.placed!=null&&target.placed.state.TryGetValue("school_uv",out var customCrop)){
var p=customCrop.Split(',');
if(p.Length==4){
float.TryParse(p[0],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out crop.x);
float.TryParse(p[1],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out crop.y);
float.TryParse(p[2],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out crop.z);
float.TryParse(p[3],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out crop.w);
}
}
// Turns the max corner into a size, so "0.25,0.5,0.5,1" becomes x 0.25, y 0.5, width 0.25, height
// 0.5.
crop.z-=crop.x;crop.w-=crop.y;
Color tint=MinecraftBlockModels.ParticleTint(target.itemId,target.placed?.state)*0.6f;tint.a=1;
var box=target.bounds;const float ratio=2.5f;
// Burst mode scatters fragments within ±0.7 blocks horizontally around burstCenter, with no
// direction bias, and skips the other modes.
if(burstCount>0){
burstCount=MinecraftVideoOptions.ParticleCount(burstCount);
for(int i=0;i<burstCount;i++)Add(batch,burstCenter/ratio+new Vector3(Random.Range(-.7f,.7f),0,Random.Range(-.7f,.7f)),Vector3.zero,crop,tint,false);
return;
}
// A hit that does not break the block yields at most one smaller fragment, 0.1 blocks out from the
// surface, gated by ShouldSpawnParticle.
if(!broken){if(MinecraftVideoOptions.ShouldSpawnParticle())Add(batch,(target.point+target.normal*.1f*ratio)/ratio,Vector3.zero,crop,tint,true);return;}
// The box is split into 2 to 4 cells per axis, one per quarter block. A 2.5-unit box gives
// 2.5/2.5/0.25 = 4 cells, so up to 64 fragments; a 0.5-unit slab gives ceil(0.8) = 1, which is
// clamped to 2.
int sx=Mathf.Clamp(Mathf.CeilToInt(box.size.x/ratio/.25f),2,4),sy=Mathf.Clamp(Mathf.CeilToInt(box.size.y/ratio/.25f),2,4),sz=Mathf.Clamp(Mathf.CeilToInt(box.size.z/ratio/.25f),2,4);
for(int x=0;x<sx;x++)for(int y=0;y<sy;y++)for(int z=0;z<sz;z++){
if(!MinecraftVideoOptions.ShouldSpawnParticle())continue;
// Cell center as a 0–1 fraction; subtracting 0.5 gives a direction pointing away from the box
// center, so fragments scatter outward.
var offset=new Vector3((x+.5f)/sx,(y+.5f)/sy,(z+.5f)/sz);
Add(batch,(box.min+Vector3.Scale(box.size,offset)+target.normal*.01f)/ratio,offset-Vector3.one*.5f,crop,tint,false);
}
}
void Add(Batch batch,Vector3 position,Vector3 direction,Vector4 crop,Color tint,bool hit){
// Dropping index 0 keeps the cap at 512 by removing the oldest fragment.
if(fragments.Count>=512)fragments.RemoveAt(0);
var velocity=direction+new Vector3(Random.Range(-.4f,.4f),Random.Range(-.4f,.4f),Random.Range(-.4f,.4f));
// After normalizing, speed is (r1+r2+1)*0.06, which lies between 0.06 and 0.18 blocks per tick,
// plus 0.1 upward.
velocity=velocity.normalized*((Random.value+Random.value+1)*.15f*.4f)+Vector3.up*.1f;
// Hit fragments keep 20% of their horizontal speed and of any vertical speed beyond the 0.1 lift;
// for example, vy 0.2 becomes 0.12.
if(hit)velocity=new Vector3(velocity.x*.2f,(velocity.y-.1f)*.2f+.1f,velocity.z*.2f);
// Offsets up to 0.75 keep the quarter-size sample inside the crop.
float offsetU=Random.value*.75f,offsetV=Random.value*.75f;
var p=new DVec(position.x,position.y,position.z);
// life is 4 divided by a value between 0.1 and 1, so 4 to 40 ticks. Hit fragments are 60% of the
// normal size.
fragments.Add(new Fragment{batch=batch,position=p,previous=p,velocity=new DVec(velocity.x,velocity.y,velocity.z),
size=.1f*(Random.value*.5f+.5f)*(hit?.6f:1f),bodySize=.2f*(hit?.6f:1f),life=(int)(4/(Random.value*.9f+.1f)),
uv=new Vector4(crop.x+offsetU*crop.z,crop.y+offsetV*crop.w,crop.z*.25f,crop.w*.25f),tint=tint});
}
/// <summary>
/// Advances one tick per call, and does nothing while the world is paused or before the motor has a
/// world.
/// </summary>
public void Tick(){
if(manager==null||manager.WorldPaused||motor.World==null)return;
for(int i=fragments.Count-1;i>=0;i--){
// age is compared before it is incremented, so a fragment with life L is stepped exactly L times.
// Gravity adds 0.04 downward per tick.
var p=fragments[i];if(p.age++>=p.life){fragments.RemoveAt(i);continue;}p.previous=p.position;p.velocity.y-=.04;
double half=p.bodySize/2;
// The collision box is bodySize wide and tall, standing on position.
var box=new DBox(p.position+new DVec(-half,0,-half),p.position+new DVec(half,p.bodySize,half));
// Only shapes inside the box swept by this tick's velocity are gathered.
shapes.Clear();motor.World.GetShapes(box.Expand(p.velocity),shapes);
var resolved=MinecraftPhysics.Resolve(box,p.velocity,shapes);
// onGround is decided before clipped components are zeroed: the fragment counts as grounded when
// it was falling and was blocked vertically.
bool onGround=p.velocity.y<0&&resolved.y!=p.velocity.y;p.position+=resolved;
if(resolved.x!=p.velocity.x)p.velocity.x=0;if(resolved.y!=p.velocity.y)p.velocity.y=0;if(resolved.z!=p.velocity.z)p.velocity.z=0;
// Drag removes 2% per tick; on the ground, horizontal speed also loses 30%.
p.velocity*=.98;if(onGround){p.velocity.x*=.7;p.velocity.z*=.7;}
}
}
void LateUpdate(){
// Without Minecraft mode or its camera, all roots are hidden and no meshes are built.
var camera=manager!=null&&manager.isMinecraftMode?manager.minecraftCamera:null;
foreach(var batch in batches.Values){batch.vertices.Clear();batch.uv.Clear();batch.colors.Clear();batch.indices.Clear();batch.root.SetActive(camera!=null);}
if(camera==null)return;
// Quads span the camera's right and up axes so they face the camera.
var right=camera.transform.right;var up=camera.transform.up;
foreach(var p in fragments){
// Interpolates between the last two tick positions by RenderAlpha and converts the result to scene
// space; s scales size back up by 2.5.
var batch=p.batch;Vector3 center=motor.ToWorld(p.previous+(p.position-p.previous)*motor.RenderAlpha);float s=p.size*2.5f;int start=batch.vertices.Count;
batch.vertices.Add(center-(right+up)*s);batch.vertices.Add(center+(-right+up)*s);batch.vertices.Add(center+(right+up)*s);batch.vertices.Add(center+(right-up)*s);
// The four corners take the corners of the fragment's rect: its min corner, plus width z and
// height w.
batch.uv.Add(new Vector2(p.uv.x+p.uv.z,p.uv.y));batch.uv.Add(new Vector2(p.uv.x+p.uv.z,p.uv.y+p.uv.w));batch.uv.Add(new Vector2(p.uv.x,p.uv.y+p.uv.w));batch.uv.Add(new Vector2(p.uv.x,p.uv.y));
// Each quad is drawn as two triangles, 0-1-2 and 0-2-3.
for(int i=0;i<4;i++)batch.colors.Add(p.tint);batch.indices.Add(start);batch.indices.Add(start+1);batch.indices.Add(start+2);batch.indices.Add(start);batch.indices.Add(start+2);batch.indices.Add(start+3);
}
// Batches with no fragments this frame stay hidden.
foreach(var batch in batches.Values){batch.root.SetActive(batch.vertices.Count>0);if(batch.vertices.Count==0)continue;
// Texture scale and offset are copied from the source material every frame, so changes to it show
// on the debris.
batch.material.mainTextureScale=batch.source.mainTextureScale;batch.material.mainTextureOffset=batch.source.mainTextureOffset;
// The mesh is rebuilt from scratch, and its bounds are recalculated so culling sees the moved
// quads.
batch.mesh.Clear();batch.mesh.SetVertices(batch.vertices);batch.mesh.SetUVs(0,batch.uv);batch.mesh.SetColors(batch.colors);batch.mesh.SetTriangles(batch.indices,0);batch.mesh.RecalculateBounds();}
}
/// <summary>
/// Roots, meshes and copied materials are created here and destroyed here; source materials are
/// left alone.
/// </summary>
void OnDestroy(){foreach(var batch in batches.Values){Destroy(batch.root);Destroy(batch.mesh);Destroy(batch.material);}}
}
