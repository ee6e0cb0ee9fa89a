/*
 * Builds and caches decorated pot meshes whose sides show pottery patterns from the
 * pot_decorations state. Build merges the neck, top and bottom into one base submesh, adds four
 * side quads as their own submeshes, rotates everything about the block center by facing, and
 * pairs the result with cached per-texture materials. Create hangs the shared mesh under a scaled
 * holder and passes the body to MinecraftDecoratedPotVisual; the other members serve icons and
 * held items.
 */
using System.Collections.Generic;
using UnityEngine;
public static class MinecraftDecoratedPotModels{
 /// <summary>
 /// Materials are keyed by texture name and geometry by facing plus decoration text; both
 /// dictionaries are static and shared by every pot.
 /// </summary>
 private static readonly Dictionary<string,Material> materials=new Dictionary<string,Material>();
 private static readonly Dictionary<string,MinecraftBlockModels.Geometry> cache=new Dictionary<string,MinecraftBlockModels.Geometry>();
 public static bool Supports(string id){return id=="minecraft:decorated_pot";}
 private static string Value(Dictionary<string,string> state,string key,string fallback){string value;return state!=null&&state.TryGetValue(key,out value)?value:fallback;}
 /// <summary>
 /// An empty side uses the plain texture. A provides_pottery_pattern value wins next; otherwise a
 /// sherd id maps by suffix, so minecraft:x_pottery_sherd becomes x_pottery_pattern.
 /// </summary>
 private static string Pattern(MinecraftItemStack side){if(side==null||side.IsEmpty)return "decorated_pot_side";string raw;if(side.components.TryGetValue("minecraft:provides_pottery_pattern",out raw))return MinecraftCommandDispatcher.SnbtString(raw,false).Replace("minecraft:","")+"_pottery_pattern";string item=side.id.Replace("minecraft:","");return item.EndsWith("_pottery_sherd",System.StringComparison.Ordinal)?item.Replace("_pottery_sherd","_pottery_pattern"):"decorated_pot_side";}
 /// <summary>
 /// A missing texture falls back to the plain side; point filtering and clamping keep pixel edges
 /// sharp.
 /// </summary>
 private static Material Material(string name){Material material;if(materials.TryGetValue(name,out material))return material;var texture=MinecraftGuiAssets.Load<Texture2D>("MinecraftContainers/Textures/decorated_pot/"+name);if(texture==null)texture=MinecraftGuiAssets.Load<Texture2D>("MinecraftContainers/Textures/decorated_pot/decorated_pot_side");if(texture!=null){texture.filterMode=FilterMode.Point;texture.wrapMode=TextureWrapMode.Clamp;}material=new Material(Resources.Load<Shader>("MinecraftBlock")){name="26.3 pot "+name,mainTexture=texture};materials[name]=material;return material;}
 /// <summary>
 /// Prepare is called before the &amp;&amp; so every texture is requested even after one reports
 /// not ready.
 /// </summary>
 public static bool PrepareIcon(Dictionary<string,string> state){bool ready=MinecraftGuiAssets.Prepare<Texture2D>("MinecraftContainers/Textures/decorated_pot/decorated_pot_base");foreach(var item in MinecraftPotDecorations.Parse(Value(state,"minecraft:pot_decorations","{}")))ready=MinecraftGuiAssets.Prepare<Texture2D>("MinecraftContainers/Textures/decorated_pot/"+Pattern(item))&&ready;return ready;}
 /// <summary>
 /// Corners are in pixels and are divided by 16 into block units; uv.xy maps to a and uv.zw to c.
 /// </summary>
 private static Mesh Quad(Vector3 a,Vector3 b,Vector3 c,Vector3 d,Vector4 uv,Color color){var mesh=new Mesh{name="26.3 pot face"};mesh.vertices=new[]{a/16F,b/16F,c/16F,d/16F};mesh.uv=new[]{new Vector2(uv.x,uv.y),new Vector2(uv.z,uv.y),new Vector2(uv.z,uv.w),new Vector2(uv.x,uv.w)};mesh.triangles=new[]{0,1,2,0,2,3};mesh.colors=new[]{color,color,color,color};mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;}
 /// <summary>
 /// Items always use north, so one cached mesh serves every held pot with the same decorations; for
 /// example, an undecorated one uses the key "north{}".
 /// </summary>
 public static MinecraftBlockModels.Geometry Build(Dictionary<string,string> state=null,bool item=false){string decorations=Value(state,"minecraft:pot_decorations","{}");string facing=item?"north":Value(state,"horizontal_facing",Value(state,"facing","north"));string key=facing+decorations;MinecraftBlockModels.Geometry cached;if(cache.TryGetValue(key,out cached))return cached;var sides=MinecraftPotDecorations.Parse(decorations);
  // The neck from the entity model builder is shifted into place and given white vertex colors
  // like the quads.
  var model=new MinecraftEntityModels.Model{id="decorated_pot",width=32,height=32};var neck=new MinecraftEntityModels.Part{name="neck",cubes=new[]{new MinecraftEntityModels.Cube{uv=new float[2],min=new[]{4F,17F,4F},size=new[]{8F,3F,8F},inflate=-.1F},new MinecraftEntityModels.Cube{uv=new[]{0F,5F},min=new[]{5F,20F,5F},size=new[]{6F,1F,6F},inflate=.2F}}};var body=MinecraftEntityModels.Build(model,neck);var vertices=body.vertices;var colors=new Color[vertices.Length];for(int i=0;i<vertices.Length;i++){vertices[i]+=new Vector3(0,23.125F/10F,1);colors[i]=Color.white;}body.vertices=vertices;body.colors=colors;body.RecalculateBounds();
  // The top and bottom quads span pixels 1 to 15 at heights 16 and 0 and sample regions of the
  // base texture.
  Color face=Color.white;var parts=new System.Collections.Generic.List<CombineInstance>{new CombineInstance{mesh=body,transform=Matrix4x4.identity},new CombineInstance{mesh=Quad(new Vector3(1,16,15),new Vector3(15,16,15),new Vector3(15,16,1),new Vector3(1,16,1),new Vector4(7F/16,19F/32,14F/16,5F/32),face),transform=Matrix4x4.identity},new CombineInstance{mesh=Quad(new Vector3(1,0,1),new Vector3(15,0,1),new Vector3(15,0,15),new Vector3(1,0,15),new Vector4(0,5F/32,7F/16,19F/32),face),transform=Matrix4x4.identity}};
  // Merging into one submesh lets the base material cover the neck, top and bottom; the rotation
  // pivots on (0.5,0.5,0.5).
  var first=new Mesh();first.CombineMeshes(parts.ToArray(),true,true);float angle=FacingAngle(facing);var rotate=Matrix4x4.Translate(Vector3.one*.5F)*Matrix4x4.Rotate(Quaternion.Euler(0,angle,0))*Matrix4x4.Translate(-Vector3.one*.5F);var side=new Vector4(1F/16,0F,15F/16,1F);var decorationMeshes=new[]{first,Quad(new Vector3(15,0,1),new Vector3(1,0,1),new Vector3(1,16,1),new Vector3(15,16,1),side,new Color(.8F,.8F,.8F)),Quad(new Vector3(1,0,1),new Vector3(1,0,15),new Vector3(1,16,15),new Vector3(1,16,1),side,new Color(.6F,.6F,.6F)),Quad(new Vector3(15,0,15),new Vector3(15,0,1),new Vector3(15,16,1),new Vector3(15,16,15),side,new Color(.6F,.6F,.6F)),Quad(new Vector3(1,0,15),new Vector3(15,0,15),new Vector3(15,16,15),new Vector3(1,16,15),side,new Color(.8F,.8F,.8F))};
  // Submesh order matches material order: base, then sides[0] to sides[3]. The source meshes are
  // destroyed because CombineMeshes copied them into combined.
  var grouped=new CombineInstance[decorationMeshes.Length];for(int i=0;i<decorationMeshes.Length;i++)grouped[i]=new CombineInstance{mesh=decorationMeshes[i],transform=rotate};var combined=new Mesh{name="26.3 decorated pot"};combined.CombineMeshes(grouped,false,true);combined.RecalculateNormals();combined.RecalculateBounds();cached=new MinecraftBlockModels.Geometry{mesh=combined,materials=new[]{Material("decorated_pot_base"),Material(Pattern(sides[0])),Material(Pattern(sides[1])),Material(Pattern(sides[2])),Material(Pattern(sides[3]))}};cache[key]=cached;for(int i=0;i<parts.Count;i++)Object.Destroy(parts[i].mesh);for(int i=0;i<decorationMeshes.Length;i++)Object.Destroy(decorationMeshes[i]);return cached;}
 public static GameObject Create(Transform parent,Dictionary<string,string> state,float units)
 {
  // Mesh and materials come shared from the cache, so sharedMesh and sharedMaterials are used; the
  // visual gets the rotation so it can wobble relative to facing.
  var holder=new GameObject("26.3 decorated pot");holder.transform.SetParent(parent,false);holder.transform.localScale=Vector3.one*units;var child=new GameObject("Pot body");child.transform.SetParent(holder.transform,false);var geometry=Build(state);child.AddComponent<MeshFilter>().sharedMesh=geometry.mesh;child.AddComponent<MeshRenderer>().sharedMaterials=geometry.materials;holder.AddComponent<MinecraftDecoratedPotVisual>().Initialize(child.transform,Rotation(state));return holder;
 }
 private static float FacingAngle(string facing){return facing=="south"?180F:(facing=="east"?270F:(facing=="west"?90F:0F));}
 public static Quaternion Rotation(Dictionary<string,string> state){return Quaternion.Euler(0,FacingAngle(Value(state,"horizontal_facing",Value(state,"facing","north"))),0);}
 public static Matrix4x4 GuiTransform{get{return Matrix4x4.Rotate(Quaternion.Euler(30,45,0))*Matrix4x4.Scale(Vector3.one*0.6F);}}
 /// <summary>
 /// Third-person holding adds a small offset, and the left and right hands turn opposite ways.
 /// </summary>
 public static Matrix4x4 HandTransform(bool left,bool firstPerson){return Matrix4x4.Translate(firstPerson?Vector3.zero:new Vector3(0F,0.125F,0.03125F))*Matrix4x4.Rotate(Quaternion.Euler(0,left?-90F:90F,0))*Matrix4x4.Scale(Vector3.one*0.375F);}
}
