/*
 * Poses the blocky bone hierarchies of Minecraft-style mobs each frame by rotating and offsetting
 * bone transforms relative to the rest pose captured when each bone is added. Entry points cover
 * generic mobs (walk swing, head look, seating, swelling), sheep grazing, wing flapping,
 * amphibians and nautiluses, fish, squid and guardians. Amphibian and nautilus poses go through
 * the source-pose calls: BeginSourcePose, then keyframed clips or direct angles, then
 * CommitSourcePose. Appearance strings remember the last texture or variant key, so materials are
 * reassigned only when it changes. Aquatic and boss overlay layers are built once per instance,
 * behind ready flags.
 */
using System;
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.Rendering;
public sealed partial class MinecraftEntityPose:MonoBehaviour{
public string Kind;
/// <summary>
/// Read only by Animate, and only for zombies and skeletons, where it replaces the walk swing with
/// a fixed sitting pose.
/// </summary>
bool seated;
public void SetSeated(bool value)=>seated=value;
/// <summary>
/// Stores the bone's current local rotation and position as its rest pose; every animation later
/// multiplies or replaces from these values, so bones must be added before any pose call.
/// </summary>
public void Add(string name,Transform transform){bones.Add(new Bone{name=name,transform=transform,rotation=transform.localRotation,position=transform.localPosition});}
/// <summary>
/// Sheep grazing: remaining counts down in ticks and partial is the frame fraction. The head drops
/// by amount times 9/16 of a unit, scaled by ageScale.
/// </summary>
public void Eat(int remaining,float partial,float ageScale=1){
if(Kind!="sheep")return;
// Ramps in over the last 4 ticks, holds at 1 from 4 to 36, and ramps out above 36. For example,
// remaining 38 with partial 0.5 gives (40-38+0.5)/4 = 0.625; at 40 and above the value is zero or
// negative.
float amount=remaining<=0?0:remaining>=4&&remaining<=36?1f:remaining<4?(remaining-partial)/4f:-(remaining-40-partial)/4f;
// The pitch is PI/5 radians, with a chewing wobble of 0.07·PI times a sine while remaining is in
// (4,36]; outside that window but above zero it holds at PI/5.
float angle=remaining>4&&remaining<=36?(float)Math.PI/5+(float)Math.PI*7/100*MinecraftPhysics.Sin((remaining-4-partial)/32f*28.7f):remaining>0?(float)Math.PI/5:0;
foreach(var b in bones)if(b.name=="head"){
b.transform.localPosition=b.position-Vector3.up*amount*9/16*ageScale;
// The rotation is written only while grazing; position is reset from rest on every call.
if(remaining>0)b.transform.localRotation=b.rotation*Quaternion.Euler(angle*Mathf.Rad2Deg,0,0);
}}
/// <summary>
/// Mirrors the flap about the local z axis: the right wing gets -angle and the left gets +angle,
/// each relative to its rest rotation.
/// </summary>
public void Flap(float angle){foreach(var bone in bones)if(bone.name=="right_wing"||bone.name=="left_wing")bone.transform.localRotation=bone.rotation*Quaternion.Euler(0,0,(bone.name=="right_wing"?-1:1)*angle*Mathf.Rad2Deg);}
public void Animate(float walk,float amount,float headYaw,float headPitch,bool attacking,float swell=0){
foreach(var bone in bones){
// Quadruped legs pair diagonally: left hind and right front share phase PI and the other two are
// at 0. Other bones, such as biped legs and arms, are offset by PI when their name contains
// "left".
float phase=bone.name.EndsWith("_hind_leg",StringComparison.Ordinal)||bone.name.EndsWith("_front_leg",StringComparison.Ordinal)?bone.name=="left_hind_leg"||bone.name=="right_front_leg"?(float)Math.PI:0:bone.name.Contains("left")?(float)Math.PI:0;
// Uses a cosine at 0.6662 radians per unit of walk with a peak of 1.4·amount radians, converted to
// degrees.
float swing=MinecraftPhysics.Cos(walk*.6662f+phase)*1.4f*amount*Mathf.Rad2Deg;
if(Kind=="villager")swing*=.5f;
var rotation=Quaternion.identity;
if(bone.name.Contains("leg"))rotation=Quaternion.Euler(swing,0,0);
else if(bone.name=="left_arm"||bone.name=="right_arm")rotation=Quaternion.Euler(Kind=="zombie"?-90:Kind=="skeleton"&&attacking?-90:-swing,0,0);
else if(bone.name=="head")rotation=Quaternion.Euler(headPitch,headYaw,0);
// Seated zombies and skeletons override the leg swing with fixed splayed angles and tilt the arms
// 36 degrees further on top of the arm pose already chosen.
if(seated&&(Kind=="zombie"||Kind=="skeleton")){
if(bone.name=="right_leg")rotation=Quaternion.Euler(-81,-18,-4.5f);
else if(bone.name=="left_leg")rotation=Quaternion.Euler(-81,18,4.5f);
else if(bone.name=="right_arm"||bone.name=="left_arm")rotation*=Quaternion.Euler(-36,0,0);
}
bone.transform.localRotation=bone.rotation*rotation;
}
// The wobble is computed from the unclamped swell, before the clamp below.
float stretch=1+MinecraftPhysics.Sin(swell*100)*swell*.01f;
// Raises the clamped swell to the fourth power: 0.5 becomes 0.0625, so growth stays small until
// the end. Width and depth gain up to 40% and height 10%, and the wobble trades height against
// width.
swell=Mathf.Clamp01(swell);swell*=swell*swell*swell;
transform.localScale=new Vector3((1+swell*.4f)*stretch,(1+swell*.1f)/stretch,(1+swell*.4f)*stretch);
}
/// <summary>
/// The last texture given to all bone renderers; null at first, so the first call always assigns a
/// material.
/// </summary>
string amphibianAppearance;
public void AnimateAmphibian(MinecraftEntityWorld.Actor a,float alpha){
// Drops the first 10 characters of the namespaced id (such as "minecraft:") before the kind check.
string id=a.definition.id.Substring(10);
if(!MinecraftEntityWorld.IsAmphibian(a.definition.id)&&!MinecraftEntityWorld.IsNautilus(a.definition.id))return;
// Interpolates between ticks: age is one tick behind plus alpha, and walk steps back by the
// fraction of this tick's stride not yet reached.
float age=(a.age-1)+alpha,walk=a.walk-a.walkSpeed*(1-alpha),speed=Mathf.Lerp(a.walkSpeedOld,a.walkSpeed,alpha);bool water=a.FluidKind=="water";
string model=id+(a.IsBaby?"_baby":""),texture=model;
// Out-of-range variants are clamped, so a bad index picks the first or last texture rather than
// throwing.
if(id=="axolotl")texture="axolotl_"+new[]{"lucy","wild","gold","cyan","blue"}[Mathf.Clamp(a.amphibianVariant,0,4)]+(a.IsBaby?"_baby":"");
if(id=="frog")texture="frog_"+new[]{"temperate","warm","cold"}[Mathf.Clamp(a.amphibianVariant,0,2)];
if(id=="zombie_nautilus"&&a.nautilusVariant=="warm")model=texture="zombie_nautilus_coral";
if(amphibianAppearance!=texture){amphibianAppearance=texture;var material=MinecraftEntityModels.Material(texture,null);foreach(Bone bone in bones){var renderer=bone.transform.GetComponent<MeshRenderer>();if(renderer)renderer.sharedMaterial=material;}}
// Starts a fresh source pose and resets the root offset; the turtle branch may lift the root again
// before CommitSourcePose.
BeginSourcePose(model);transform.localPosition=Vector3.zero;transform.localRotation=Quaternion.identity;
if(id=="frog"){
// Clip times divide ticks by 20. Tongue takes priority over jumping, and jump time is clamped to
// the first 0.5 of the clip.
if(a.tongueTicks>0)ApplySourceAnimation("frog/frog_tongue",((a.tongueTicks-1)+alpha)/20f,1);
else if(!water&&!a.grounded)ApplySourceAnimation("frog/frog_jump",Mathf.Clamp((age-a.frogJumpStart)/20f,0,.5f),1);
else if(water){ApplySourceAnimation("frog/frog_idle_water",age/20f,1);if(speed>.01f)ApplySourceAnimation("frog/frog_swim",walk/10,speed);}
else ApplySourceAnimation("frog/frog_walk",walk/20,Mathf.Min(1,speed*2.5f));
}else if(id=="tadpole")SourcePoseAngle("tail",1,-(water?1:1.5f)*.25f*Mathf.Sin(.3f*age));
else if(id=="dolphin"){if(speed>.01f){float wobble=Mathf.Cos(age*.3f);SourcePoseAngle("body",0,-Mathf.Atan2(a.vertical,new Vector2(a.vx,a.vz).magnitude)-.05f-.05f*wobble);SourcePoseAngle("tail",0,-.1f*wobble);SourcePoseAngle("tail_fin",0,-.2f*wobble);}}
else if(id=="turtle"){if(!water&&a.grounded){
// While laying eggs, the front legs dig at four times the frequency and twice the amplitude.
float landSpeed=a.eggLayTicks>0?4:1;
float frontAngle=Mathf.Cos(walk*5*landSpeed)*8*speed*(a.eggLayTicks>0?2:1);
float hindAngle=Mathf.Cos(walk*5)*3*speed;
SourcePoseAngle("right_front_leg",1,-frontAngle);SourcePoseAngle("left_front_leg",1,frontAngle);
SourcePoseAngle("right_hind_leg",1,-hindAngle);SourcePoseAngle("left_hind_leg",1,hindAngle);
}else{float angle=Mathf.Cos(walk*.6662f*.6f)*.5f*speed;SourcePoseAngle("right_hind_leg",0,angle);SourcePoseAngle("left_hind_leg",0,-angle);SourcePoseAngle("right_front_leg",2,-angle);SourcePoseAngle("left_front_leg",2,angle);}
// The egg belly shows only on a pregnant adult; the root is raised by 2.5/16 while pregnant.
foreach(Bone bone in bones)if(bone.name=="egg_belly")bone.transform.gameObject.SetActive(a.pregnant&&!a.IsBaby);
if(a.pregnant)transform.localPosition=Vector3.up*2.5f/16;}
else if(id=="axolotl"){
// Babies pick a keyframed clip by state: playing dead, swimming, idle in water on or off the
// floor, walking, or idle on land. Adults are posed procedurally.
if(a.IsBaby){string baby=a.playDeadTicks>0?"baby_axolotl_play_dead":water?speed>.01f?"baby_axolotl_swim":a.grounded?"idle_floor_underwater":"idle_underwater":speed>.01f?"axolotl_walk_floor":"baby_axolotl_idle_floor";ApplySourceAnimation("axolotl_baby/"+baby,age/20f,1);}
else AdultAxolotlPose(age,water,a.grounded,speed>.01f,a.playDeadTicks>0);
}else{
// The nautilus always swims: the clip advances with both walk and age, and its weight is 0.6 at
// rest, reaching 1 at speed 0.13.
ApplySourceAnimation("nautilus/swimming",(walk+age/5f)*.1f,Mathf.Min(1,(speed+.2f)*3));
// Pitches the body opposite the climb angle, clamped to ±10 degrees.
float tilt=Mathf.Atan2(a.vertical,new Vector2(a.vx,a.vz).magnitude)*Mathf.Rad2Deg;SourcePoseAngle("body",0,Mathf.Clamp(-tilt,-10,10)*Mathf.Deg2Rad);
}
CommitSourcePose();}
/// <summary>
/// Procedural adult axolotl pose for five states, in priority order: dead, swimming, idle in water,
/// walking on land, idle on land. Values are Euler radians.
/// </summary>
void AdultAxolotlPose(float age,bool water,bool ground,bool moving,bool dead){
Vector3 body=Vector3.zero,head=Vector3.zero,tail=Vector3.zero,left=Vector3.zero,right=Vector3.zero,leftArm=Vector3.zero,rightArm=Vector3.zero;
float top=0,leftGill=0,rightGill=0;
// The left and right vectors hold the angles written to the hind-left and front-left legs; leftArm
// and rightArm drive the matching right-side legs.
if(dead){left=new Vector3(1.4137167f,1.0995574f,.7853982f);right=new Vector3(.7853982f,1.134464f*1.8f,0);body=new Vector3(-.15f,0,.35f);}else if(water&&moving){
float first=Mathf.Sin(age*.33f),second=Mathf.Cos(age*.33f);body.x=.13f*first;head.x=-body.x*1.8f;SourcePoseOffset("body",new Vector3(0,-.45f*second,0));
// The right gill is always the negation of the left gill, so the two flare symmetrically.
top=-.5f*first-.8f;leftGill=.3f*first+.9f;rightGill=-leftGill;tail.y=.3f*Mathf.Cos(age*.33f*.9f);left=new Vector3(1.8849558f,-.4f*first,1.5707964f);right=new Vector3(1.8849558f,-.2f*second-.1f,1.5707964f);
}else if(water){
float first=Mathf.Cos(age*.075f);body.x=-.15f+.075f*first;head.x=-body.x;SourcePoseOffset("body",new Vector3(0,-Mathf.Sin(age*.075f)*.15f,0));
top=.2f*first;leftGill=-.3f*first-.19f;rightGill=-leftGill;left=new Vector3(2.3561945f-first*.11f,.47123894f,1.7278761f);right=new Vector3(.7853982f-first*.2f,1.134464f*1.8f,0);tail.y=.5f*first;
}else if(moving){
float first=Mathf.Cos(age*.11f),second=(first*first-2*first)/5,third=.7f*first;
// Walking uses a cycle of 0.11 radians per tick, and head and tail sway together.
head.y=tail.y=.09f*first;top=.6f-.08f*(first*first+2*Mathf.Sin(age*.11f));leftGill=-top;rightGill=top;
left=new Vector3(.9424779f,1.5f-second,-.1f);leftArm=new Vector3(.9424779f,-1-second,0);right=new Vector3(1.0995574f,1.5707964f-third,0);rightArm=new Vector3(1.0995574f,-1.5707964f-third,0);
}else{
float a=Mathf.Sin(age*.09f),b=Mathf.Cos(age*.09f),first=a*a-2*a;head.x=-.09f*first;head.z=-.2f;tail.y=-.1f+.1f*first;
top=.6f+.05f*(b*b-3*a);leftGill=-top;rightGill=top;left=new Vector3(1.1f,1,0);right=new Vector3(.8f,2.3f,-.5f);
}
// Except when walking on land, the right-side legs mirror the left ones by keeping x and negating
// y and z; walking keeps its own offset gait.
if(!moving||water||dead){leftArm=new Vector3(left.x,-left.y,-left.z);rightArm=new Vector3(right.x,-right.y,-right.z);}
SourcePoseRotation("body",body);SourcePoseRotation("head",head);SourcePoseRotation("tail",tail);SourcePoseAngle("top_gills",0,top);SourcePoseAngle("left_gills",1,leftGill);SourcePoseAngle("right_gills",1,rightGill);
// This leg mapping is intentional: hind-left gets left, hind-right gets its mirror leftArm, and so
// on for the front pair.
SourcePoseRotation("left_hind_leg",left);SourcePoseRotation("right_hind_leg",leftArm);SourcePoseRotation("left_front_leg",right);SourcePoseRotation("right_front_leg",rightArm);
}
/// <summary>
/// These flags guard one-time renderer collection and per-frame material reassignment for aquatic
/// mobs.
/// </summary>
bool aquaticReady;string aquaticAppearance;
/// <summary>
/// Shared material cache keyed by texture, color and glow. The 0xRRGGBB color is unpacked into a
/// tint, and glow selects the emissive shader.
/// </summary>
static Material AquaticMaterial(string texture,int color=0xFFFFFF,bool glow=false){
string key=texture+color+glow;
if(aquaticMaterials.TryGetValue(key,out var material))return material;
material=new Material(Resources.Load<Shader>(glow?"MinecraftEntityEmissive":"MinecraftEntity")){mainTexture=Resources.Load<Texture2D>("MinecraftEntities/Textures/"+texture),name="26.3 "+key};
material.SetColor("_Color",new Color((color>>16&255)/255f,(color>>8&255)/255f,(color&255)/255f));
aquaticMaterials[key]=material;return material;}
void SetupAquatic(MinecraftEntityWorld.Actor a){
// Runs once per instance. Base renderers are collected before any pattern layers are added, so the
// pattern renderers are not retinted with the body material.
if(aquaticReady)return;aquaticReady=true;
foreach(var bone in bones){var renderer=bone.transform.GetComponent<MeshRenderer>();if(renderer)aquaticBase.Add(renderer);}
if(a.definition.id!="minecraft:tropical_fish")return;
var pattern=MinecraftEntityModels.Get(Kind+"_pattern");if(pattern==null)return;
// For each pattern part with cubes, adds one overlay child under the first bone of the same name
// and registers it with the actor's health visuals. Built meshes are cached per model and part.
foreach(var part in pattern.parts)foreach(var bone in bones){
if(part.name!=bone.name||part.cubes.Length==0)continue;
string key=pattern.id+"/"+part.name;
if(!aquaticPatternMeshes.TryGetValue(key,out var mesh))aquaticPatternMeshes[key]=mesh=MinecraftEntityModels.Build(pattern,part);
var layer=new GameObject("Tropical fish pattern");layer.transform.SetParent(bone.transform,false);layer.AddComponent<MeshFilter>().sharedMesh=mesh;
var renderer=layer.AddComponent<MeshRenderer>();fishPattern.Add(renderer);a.health.RegisterVisualRenderer(renderer);break;}}
public void AnimateAquaticMob(MinecraftEntityWorld.Actor a,float alpha){
SetupAquatic(a);
// The glow squid glows only while glowDarkTicks is zero.
string id=a.definition.id.Substring(10),texture=id;int color=0xFFFFFF;bool glow=id=="glow_squid"&&a.glowDarkTicks==0;
// fishVariant packs the fields: the low byte picks shape a or b, bits 8–15 give pattern 1–6 (mod
// 6), bits 16–19 the base color, and bits 24–27 the pattern color.
if(id=="tropical_fish"){texture=(a.fishVariant&255)==0?"tropical_a":"tropical_b";color=FishColors[a.fishVariant>>16&15];}
// The key covers the variant, glow and baby state, so materials change only when one of these
// changes. The baby suffix is added to the texture after the key is built.
string appearance=texture+":"+a.fishVariant+":"+glow+":"+a.IsBaby;
if(aquaticAppearance!=appearance){aquaticAppearance=appearance;
if(MinecraftEntityWorld.IsSquid(a.definition.id)&&a.IsBaby)texture+="_baby";
var material=AquaticMaterial(texture,color,glow);foreach(var renderer in aquaticBase)renderer.sharedMaterial=material;
if(id=="tropical_fish"){var patternMaterial=AquaticMaterial(((a.fishVariant&255)==0?"tropical_a_pattern_":"tropical_b_pattern_")+((a.fishVariant>>8&255)%6+1),FishColors[a.fishVariant>>24&15]);foreach(var renderer in fishPattern)renderer.sharedMaterial=patternMaterial;}}
float age=(a.age-1)+alpha;bool water=a.FluidKind=="water";
transform.localPosition=Vector3.zero;transform.localRotation=Quaternion.identity;
foreach(var bone in bones){
// Each bone is reset to rest every frame so the swings below never accumulate. Dividing radians by
// Deg2Rad converts them to degrees.
bone.transform.localPosition=bone.position;bone.transform.localRotation=bone.rotation;
if(id=="cod"&&bone.name=="tail_fin")bone.transform.localRotation=bone.rotation*Quaternion.Euler(0,(water?1:1.5f)*.45f*Mathf.Sin(.6f*age)/Mathf.Deg2Rad,0);
else if(id=="salmon"&&bone.name=="body_back")bone.transform.localRotation=bone.rotation*Quaternion.Euler(0,(water?1:1.3f)*.25f*Mathf.Sin((water?1:1.7f)*.6f*age)/Mathf.Deg2Rad,0);
else if(id=="tropical_fish"&&bone.name=="tail")bone.transform.localRotation=bone.rotation*Quaternion.Euler(0,(water?1:1.5f)*.45f*Mathf.Sin(.6f*age)/Mathf.Deg2Rad,0);
else if(id=="pufferfish"&&(bone.name=="left_fin"||bone.name=="left_blue_fin"))bone.transform.localRotation=Quaternion.Euler(0,0,-(.2f+.4f*Mathf.Sin(.2f*age))/Mathf.Deg2Rad);
else if(id=="pufferfish"&&(bone.name=="right_fin"||bone.name=="right_blue_fin"))bone.transform.localRotation=Quaternion.Euler(0,0,(.2f+.4f*Mathf.Sin(.2f*age))/Mathf.Deg2Rad);
else if(MinecraftEntityWorld.IsSquid(a.definition.id)&&bone.name.StartsWith("tentacle",StringComparison.Ordinal))bone.transform.localRotation=bone.rotation*Quaternion.Euler(Mathf.Lerp(a.squidTentacleOld,a.squidTentacle,alpha)/Mathf.Deg2Rad,0,0);
else if(MinecraftEntityWorld.IsGuardian(a.definition.id)){
float tail=Mathf.Lerp(a.guardianTailOld,a.guardianTail,alpha);
// Spike bones are named "spike" plus an index into the offset tables. As the lerped spike value
// falls to 0 they retract by 55%, with a 1% shimmer. Positions convert to Unity units by dividing
// by 16, with y and z flipped.
if(bone.name.StartsWith("spike",StringComparison.Ordinal)&&int.TryParse(bone.name.Substring(5),out int spike)){float extent=1+Mathf.Cos(age*1.5f+spike)*.01f-(1-Mathf.Lerp(a.guardianSpikesOld,a.guardianSpikes,alpha))*.55f;bone.transform.localPosition=new Vector3(GuardianSpikeX[spike]*extent,-16-GuardianSpikeY[spike]*extent,-GuardianSpikeZ[spike]*extent)/16;}
else if(bone.name.StartsWith("tail",StringComparison.Ordinal)&&int.TryParse(bone.name.Substring(4),out int segment))bone.transform.localRotation=bone.rotation*Quaternion.Euler(0,-Mathf.Sin(tail)*(segment==0?.05f:segment==1?.1f:.15f)*(float)Math.PI/Mathf.Deg2Rad,0);
}}
if(MinecraftEntityWorld.IsSquid(a.definition.id)){
// Squid tilt applies pitch about x and roll about y from lerped values.
var tilt=Quaternion.AngleAxis(-Mathf.Lerp(a.squidPitchOld,a.squidPitch,alpha),Vector3.right)*Quaternion.AngleAxis(Mathf.Lerp(a.squidRollOld,a.squidRoll,alpha),Vector3.up);
// The root is offset along the tilted down vector so the body turns about a point above it; babies
// use half the distances. Returns early so the fish pose below is skipped.
transform.localRotation=tilt;transform.localPosition=(Vector3.up*(a.IsBaby?.25f:.5f)+tilt*Vector3.down*(a.IsBaby?.6f:1.2f))*2.5f;return;}
// Fish out of water lie on their side, rotated 90 degrees about z and nudged sideways.
if(MinecraftEntityWorld.IsFish(a.definition.id)&&!water){transform.localPosition=new Vector3(.2f,.1f,0)*2.5f;transform.localRotation=Quaternion.Euler(0,0,90);}}
Material bossOverlay;bool bossReady;string bossTexture;Transform bossMeshRoot;MinecraftDragonDeathPresentation dragonDeathPresentation;
/// <summary>
/// One-time overlay setup for the wither and the ender dragon. It indexes bones by name for
/// BossRotation and BossPosition, then gives each bone with a mesh an overlay child without
/// shadows.
/// </summary>
void EnsureBossPose(){
if(bossReady)return;bossReady=true;
bossMeshRoot=transform.childCount>0?transform.GetChild(0):null;
foreach(var bone in bones){bossBones[bone.name]=bone.transform;var renderer=bone.transform.GetComponent<MeshRenderer>();if(renderer)bossBase.Add(renderer);}
string overlay=Kind=="wither"?"wither_armor":"ender_dragon_eyes";
// The wither gets a grey translucent repeating armor texture; the dragon's eyes use the emissive
// shader with blend factors One/One, i.e. additive.
bossOverlay=new Material(Resources.Load<Shader>(Kind=="wither"?"MinecraftBlockTranslucent":"MinecraftEntityEmissive")){mainTexture=Resources.Load<Texture2D>("MinecraftEntities/Textures/"+overlay),name="26.3 "+overlay};
if(Kind=="wither"){bossOverlay.color=new Color(.5f,.5f,.5f,1);bossOverlay.mainTexture.wrapMode=TextureWrapMode.Repeat;}
else{bossOverlay.SetFloat("_SrcBlend",1);bossOverlay.SetFloat("_DstBlend",1);}
var armor=Kind=="wither"?MinecraftEntityModels.Get("wither_armor"):null;
foreach(var bone in bones){
var filter=bone.transform.GetComponent<MeshFilter>();if(!filter)continue;
var mesh=filter.sharedMesh;
// For the wither, a bone matching an armor part gets a newly built mesh, which is recorded as
// owned; other bones reuse their own mesh.
if(armor!=null)foreach(var part in armor.parts)if(part.name==bone.name){mesh=MinecraftEntityModels.Build(armor,part);bossOwnedMeshes.Add(mesh);break;}
var layer=new GameObject(overlay);layer.transform.SetParent(bone.transform,false);layer.AddComponent<MeshFilter>().sharedMesh=mesh;
var renderer=layer.AddComponent<MeshRenderer>();renderer.sharedMaterial=bossOverlay;renderer.shadowCastingMode=ShadowCastingMode.Off;bossArmor.Add(renderer);}
// Passes the overlay material and owned meshes to a component added to this object.
var resources=gameObject.AddComponent<MinecraftBossPoseResources>();resources.material=bossOverlay;resources.meshes=bossOwnedMeshes;}
Transform BossBone(string name)=>bossBones.TryGetValue(name,out var bone)?bone:null;
/// <summary>
/// Converts source angles: x about Unity right, then y and z negated about up and forward, with x
/// applied first locally.
/// </summary>
void BossRotation(string name,float x,float y,float z){var bone=BossBone(name);if(bone)bone.localRotation=Quaternion.AngleAxis(-z*Mathf.Rad2Deg,Vector3.forward)*Quaternion.AngleAxis(-y*Mathf.Rad2Deg,Vector3.up)*Quaternion.AngleAxis(x*Mathf.Rad2Deg,Vector3.right);}
/// <summary>
/// Source units are sixteenths; y and z are negated for Unity's axes.
/// </summary>
void BossPosition(string name,float x,float y,float z){var bone=BossBone(name);if(bone)bone.localPosition=new Vector3(x,-y,-z)/16;}
static float DragonHeadOffset(MinecraftEntityWorld.Actor actor,int part,float bodyY,float partY){
// In phases 3 and 4 the offset shrinks with distance to the anchor: at 20 units, 20/2.5/4 = 2
// halves it, and the divisor never drops below 1.
if(actor.DragonPhase==3||actor.DragonPhase==4)return part/Mathf.Max(Vector3.Distance(actor.health.transform.position,actor.dragonAnchor)/2.5f/4f,1);
// Flying (not sitting): each part follows its height relative to the body; part 6 gets 0.
if(!actor.DragonSitting)return part!=6?partY-bodyY:0;
return part;}
/// <summary>
/// State for companion mobs: the texture and optional collar, armor, dye and crack layers, plus a
/// tint block.
/// </summary>
bool companionReady;string companionTexture;CompanionLayer companionCollar,wolfArmorLayer,wolfDyeLayer,wolfCracksLayer;string wolfCracksTexture;MaterialPropertyBlock companionTint;
Transform elementalAttachment;static Mesh snowPumpkinMesh,witherSwordMesh;static Material[] snowPumpkinMaterials;static Material witherSwordMaterial;
bool passiveReady;string passiveTexture,decorTexture;bool mushroomBrown;
/// <summary>
/// Piglin gold item and armor: the meshes and materials are static and shared; the armor poses are
/// child instances.
/// </summary>
Transform piglinGold;static Mesh piglinGoldMesh;static Material piglinGoldMaterial;MinecraftEntityPose piglinInnerArmor,piglinOuterArmor;MeshRenderer[] piglinInnerParts,piglinOuterParts;static Material piglinInnerMaterial,piglinOuterMaterial;
float fangModelUnits;string vexSkin;MaterialPropertyBlock sheepTint;Renderer[] sheepWool;
bool rideableReady;CompanionLayer rideableSaddle,rideableArmor,rideableArmorOverlay,horseMarkLayer;string rideableTexture,rideableArmorTexture,horseMarkTexture;
MinecraftEntityPose boggedClothing;Transform wildlifeWeapon;string wildlifeWeaponModel;Transform witchHeldPotion;string witchVisualPotion;bool simplePoseReady;
/// <summary>
/// Static flags and textures are shared across all instances, so loading happens once per process.
/// </summary>
static bool hatsLoaded;
static Texture2D clearVillagerTexture;
string villagerAppearance="villager";
/// <summary>
/// The model named by BeginSourcePose, which the SourcePose calls in the amphibian path act on
/// until CommitSourcePose.
/// </summary>
[NonSerialized]string sourcePoseModel;static bool sourceAnimationsLoaded,wardenAnimationsLoaded;
MaterialPropertyBlock specialProperties;System.Random renderNoise;
bool specialReady;string carriedVisualId,baseTexture;Transform carriedVisual,flowerVisual;Mesh carriedMesh,flowerMesh;
CompanionLayer utilityInner,utilityEyes;string utilityTexture,utilityHeldKey,utilityAntennaKey;Transform utilityHeld,utilityAntenna;bool utilityReady;
bool wildPoseReady;string wildPoseTexture,wildHeldKey;Transform wildHeldRoot;MeshRenderer wildHeldRenderer;Material wildItemMaterial;
/// <summary>
/// Breeze wind and eye overlays are separate pose instances, with materials shared statically.
/// </summary>
MinecraftEntityPose breezeWind,breezeEyes;static Material breezeWindMaterial,breezeEyeMaterial;MaterialPropertyBlock breezeProperties;MeshRenderer[] breezeWindRenderers;
Transform creakingEyes;static Material creakingEyesMaterial;MinecraftEntityPose drownedOverlay;bool phantomEyesReady;static Material phantomEyesMaterial;
}
