/*
 * Spawns landing effects for thrown items. Portal, splash potion, lingering cloud and wind
 * particles go through MinecraftVisualEffects.SourceParticle, with offsets and velocities in block
 * units multiplied by Scale to reach scene units. Item breaks instead create a
 * MinecraftItemBreakBurst, a self-contained GameObject that simulates eight sprite fragments on a
 * fixed 0.05 s tick. It destroys itself when the fragments expire or Minecraft mode is no longer
 * active.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using SchoolMinecraft;

public static class MinecraftThrowableParticles{
static float Scale=>2.5f;
/// <summary>
/// Box–Muller standard normal sample; the 1e-7 floor keeps Log away from zero.
/// </summary>
static float Gaussian()=>Mathf.Sqrt(-2f*Mathf.Log(Mathf.Max(1e-7f,UnityEngine.Random.value)))*Mathf.Cos(6.2831855f*UnityEngine.Random.value);
public static void Portal(Vector3 point){
// Particles start up to two blocks above the point, with normally distributed horizontal velocity.
for(int i=0;i<32;i++)MinecraftVisualEffects.SourceParticle("portal",point+Vector3.up*UnityEngine.Random.value*2*Scale,
new Vector3(Gaussian(),0,Gaussian())*Scale);
}
public static void Potion(Vector3 point,MinecraftItemStack payload){
// The origin is centered horizontally on the block cell that contains the point.
Vector3 origin=MinecraftBlockWorld.CellOrigin(MinecraftBlockWorld.WorldCell(point))+new Vector3(.5f,0,.5f)*Scale;
ItemBreak(origin,new MinecraftItemStack("minecraft:splash_potion",1));
int rgb=MinecraftItemTintTextures.PotionColor(payload,3694022);Color color=MinecraftItemTintTextures.ColorOf(rgb);
bool instant=false;var potion=MinecraftItemUse.FindPotion(MinecraftProjectile.PotionId(payload));
// Any instant health or instant damage effect switches every particle to the instant variant.
if(potion!=null)foreach(var effect in potion.effects)if(effect.id.EndsWith("instant_health")||effect.id.EndsWith("instant_damage")){instant=true;break;}
for(int i=0;i<100;i++){
// A radius of up to 4 sets the horizontal speed; the start offset is a tenth of the velocity, plus
// 0.3 up.
float radius=UnityEngine.Random.value*4;float angle=UnityEngine.Random.value*Mathf.PI*2;
Vector3 velocity=new Vector3(Mathf.Cos(angle)*radius,.01f+UnityEngine.Random.value*.5f,Mathf.Sin(angle)*radius);
// Brightness varies between 75% and 100% of the potion color, with alpha kept opaque.
Color mix=color*(.75f+UnityEngine.Random.value*.25f);mix.a=1;
MinecraftVisualEffects.SourceParticle(instant?"instant_effect":"effect",origin+new Vector3(velocity.x*.1f,.3f,velocity.z*.1f)*Scale,
velocity*Scale,0,mix,radius);
}
}
public static void Cloud(Vector3 center,float radius,bool waiting,Color color){
if(waiting&&UnityEngine.Random.value<.5f)return;
// Full mode fills the whole area: radius 3 gives ceil(28.27) = 29 particles. Waiting mode spawns 2
// particles within 0.2 blocks on about half of the calls.
int count=waiting?2:Mathf.CeilToInt(Mathf.PI*radius*radius);float range=waiting?.2f:radius;
for(int i=0;i<count;i++){
// Taking the square root of the random value spreads points evenly over the disc instead of
// bunching them at the center.
float angle=UnityEngine.Random.value*Mathf.PI*2,distance=Mathf.Sqrt(UnityEngine.Random.value)*range;
Vector3 offset=new Vector3(Mathf.Cos(angle)*distance,0,Mathf.Sin(angle)*distance)*Scale;
MinecraftVisualEffects.SourceParticle("entity_effect",center+offset,Vector3.zero,0,waiting&&UnityEngine.Random.value<.5f?Color.white:color);
}
}
public static void Wind(Vector3 point){
for(int i=0;i<6;i++)MinecraftVisualEffects.SourceParticle("gust",point+UnityEngine.Random.insideUnitSphere*1.2f*Scale,Vector3.zero);
}
public static void ItemBreak(Vector3 point,MinecraftItemStack item)=>MinecraftItemBreakBurst.Create(point,item);
}

public sealed class MinecraftItemBreakBurst:MonoBehaviour{
sealed class Piece{public SpriteRenderer renderer;public Sprite sprite;public Vector3 position,old,velocity;public int age,life;}
readonly List<Piece> pieces=new List<Piece>();Material material;float accumulator;
public static void Create(Vector3 point,MinecraftItemStack item){
// Tries the tinted texture first, then the world sprite; no burst is made without a Texture2D.
Texture2D texture=MinecraftItemTintTextures.Texture(item)??MinecraftItemRegistry.WorldSprite(item) as Texture2D;
if(texture==null)return;
var root=new GameObject("Minecraft item fragments");root.transform.position=point;
var burst=root.AddComponent<MinecraftItemBreakBurst>();
burst.material=new Material(Resources.Load<Shader>("MinecraftBlockTranslucent")){mainTexture=texture};
const float scale=2.5f;
for(int i=0;i<8;i++){
float size=texture.width*.25f,height=texture.height*.25f;
// Each fragment samples a random patch a quarter of the texture's width and height. Pixels per
// unit equals the patch width, so the sprite is one unit wide before the 0.25 scale.
var sprite=Sprite.Create(texture,new Rect(UnityEngine.Random.value*(texture.width-size),UnityEngine.Random.value*(texture.height-height),size,height),new Vector2(.5f,.5f),size);
var child=new GameObject("Item fragment",typeof(SpriteRenderer));child.transform.SetParent(root.transform,false);
var renderer=child.GetComponent<SpriteRenderer>();renderer.sprite=sprite;renderer.sharedMaterial=burst.material;
child.transform.localScale=Vector3.one*.1f*scale;
// Each piece lives 8 to 17 ticks.
burst.pieces.Add(new Piece{renderer=renderer,sprite=sprite,position=point,old=point,
velocity=new Vector3(UnityEngine.Random.Range(-.15f,.15f),UnityEngine.Random.value*.2f,UnityEngine.Random.Range(-.15f,.15f))*scale,
life=UnityEngine.Random.Range(8,18)});
}
}
void Update(){
// Pieces freeze while the world is paused; leaving Minecraft mode removes the whole burst.
var manager=MinecraftIntegrationManager.Instance;if(manager==null||!manager.isMinecraftMode){Destroy(gameObject);return;}if(manager.WorldPaused)return;
accumulator+=Time.deltaTime;
// Steps run at a fixed 20 per second; the leftover time drives the interpolation below.
while(accumulator>=.05f){
accumulator-=.05f;
for(int i=pieces.Count-1;i>=0;i--){
var piece=pieces[i];if(++piece.age>=piece.life){Destroy(piece.renderer.gameObject);Destroy(piece.sprite);pieces.RemoveAt(i);continue;}
// Gravity is 0.04 blocks per tick, scaled to scene units.
piece.old=piece.position;piece.velocity.y-=.04f*2.5f;piece.position+=piece.velocity;piece.velocity*=.98f;
}
}
// The root is destroyed once every piece has expired.
if(pieces.Count==0){Destroy(gameObject);return;}
foreach(var piece in pieces){
piece.renderer.transform.position=Vector3.Lerp(piece.old,piece.position,accumulator/.05f);
// Each piece copies the camera rotation so it stays facing the camera.
if(manager.minecraftCamera!=null)piece.renderer.transform.rotation=manager.minecraftCamera.transform.rotation;
}
}
/// <summary>
/// Frees the sprites of pieces still alive and the copied material; the texture itself is not
/// destroyed.
/// </summary>
void OnDestroy(){foreach(var piece in pieces)if(piece.sprite!=null)Destroy(piece.sprite);if(material!=null)Destroy(material);}
}
