/*
 * Handles companion mobs: wolves, cats, rabbits and ocelots, of which only wolves and cats are
 * pets. It sets their variants when they spawn and applies command data with range checks. Player
 * interactions follow a fixed priority of taming, healing, collar, armor, breeding and sitting.
 * Wolf armor soaks up incoming damage and cracks or breaks as its durability runs out.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.AI;
using SchoolMinecraft;

public sealed partial class MinecraftEntityWorld : MonoBehaviour{
    public static bool IsCompanion(string id){return id=="minecraft:wolf"||id=="minecraft:cat"||id=="minecraft:rabbit"||id=="minecraft:ocelot";}
    static bool IsPet(string id){return id=="minecraft:wolf"||id=="minecraft:cat";}
    void InitializeCompanion(Actor a){if(!IsCompanion(a.definition.id))return;
    // Substring(10) strips the "minecraft:" prefix. Wolves default to "pale"; cats to "black"
    // unless variant data exists.
    string kind=a.definition.id.Substring(10);a.petVariant=kind=="wolf"?"pale":kind=="cat"?"black":null;
    if(kind=="cat"){string[] variants=MinecraftCompanionData.Variants(kind);if(variants.Length!=0)a.petVariant=variants[UnityEngine.Random.Range(0,variants.Length)];}
    if(IsPet(a.definition.id)){string[] voices=MinecraftCompanionData.Voices(kind);a.petSoundVariant=voices.Length!=0?voices[UnityEngine.Random.Range(0,voices.Length)]:"classic";}
    if(kind=="rabbit"){a.rabbitVariant=RandomSchoolRabbit();a.rabbitIdleDelay=UnityEngine.Random.Range(180,220);}}
    /// <summary>
    /// Gives 0 with 50% chance, 5 with 40% and 2 with 10%.
    /// </summary>
    static int RandomSchoolRabbit(){int roll=UnityEngine.Random.Range(0,100);return roll<50?0:roll<90?5:2;}
    /// <summary>
    /// Null arguments leave their fields unchanged. Out-of-range collar or rabbit values throw a
    /// command exception before anything is assigned.
    /// </summary>
    public void SetCompanionData(Actor a,string variant=null,string soundVariant=null,bool? tamed=null,bool? sitting=null,int? collar=null,int? rabbitType=null,bool? trusting=null){
    if(a==null||!IsCompanion(a.definition.id))return;string kind=a.definition.id.Substring(10);
    if(IsPet(a.definition.id)){if(variant!=null)a.petVariant=MinecraftCompanionData.Validate(kind,variant,false);
    if(soundVariant!=null)a.petSoundVariant=MinecraftCompanionData.Validate(kind,soundVariant,true);if(tamed.HasValue)TameCompanion(a,tamed.Value);
    // An ordered sit only takes effect at once when the pet is grounded.
    if(sitting.HasValue){a.petOrderedSit=sitting.Value;a.petSitting=sitting.Value&&a.grounded;ClearCompanionTarget(a);}
    if(collar.HasValue){if(collar<0||collar>15)throw new MinecraftCommandException("CollarColor must be 0 through 15",-1);a.petCollar=collar.Value;}}
    if(kind=="rabbit"&&rabbitType.HasValue){
    if((rabbitType<0||rabbitType>5)&&rabbitType!=99)throw new MinecraftCommandException("RabbitType must be 0 through 5 or 99",-1);
    // Type 99 gives armor 8 and attack 8; other types give armor 0 and attack 3.
    a.rabbitVariant=rabbitType.Value;a.health.armor=a.rabbitVariant==99?8:0;a.health.attackDamage=a.rabbitVariant==99?8:3;ClearCompanionTarget(a);}
    if(kind=="ocelot"&&trusting.HasValue)a.ocelotTrusting=trusting.Value;}
    /// <summary>
    /// Full healing happens only when tame status actually changes. A wolf's max health is 40 when
    /// tame and 8 when wild.
    /// </summary>
    void TameCompanion(Actor a,bool tame){bool heal=a.petTamed!=tame;a.petTamed=tame;if(a.definition.id=="minecraft:wolf"){
    a.health.SetMaxHealth(tame?40:8);if(tame&&heal)a.health.Heal(40);}a.petAngryTicks=0;ClearCompanionTarget(a);}
    static void ClearCompanionTarget(Actor a){a.mobTarget=null;a.HasPlayerTarget=false;a.pathAge=0;a.petFollowing=false;}
    void TamingParticles(Actor a,bool success){if(success){AnimalHearts(a,7);return;}
    float unit=motor.unitsPerBlock;for(int i=0;i<7;i++)MinecraftVisualEffects.SourceParticle("smoke",a.health.FeetPosition+new Vector3((UnityEngine.Random.value-.5f)*a.definition.width,
    UnityEngine.Random.value*a.Height+.5f,(UnityEngine.Random.value-.5f)*a.definition.width)*unit,
    new Vector3(Triangle(),Triangle(),Triangle())*.02f*unit,0);}
    /// <summary>
    /// Creative mode consumes nothing. Rabbit stew returns a bowl into the emptied slot, or else
    /// into the inventory, dropping it if the inventory is full.
    /// </summary>
    void ConsumeCompanionFood(int slot){string id=inventory.GetSlot(slot).id;if(!manager.isCreative){inventory.Remove(slot,1);
    if(id=="minecraft:rabbit_stew"){MinecraftItemStack bowl=new MinecraftItemStack("bowl",1);if(inventory.GetSlot(slot).IsEmpty)inventory.SetSlot(slot,bowl);
    else if(inventory.Add(bowl)>0)MinecraftDroppedItem.SpawnAt(inventory,bowl,transform.position,10);}}motor.TriggerSwing();}
    bool TryUseCompanion(Actor a,int slot){if(!IsCompanion(a.definition.id))return false;MinecraftItemStack held=inventory.GetSlot(slot);
    // Checks run in priority order, and the first match uses the interaction.
    string kind=a.definition.id;bool food=!held.IsEmpty&&MinecraftCompanionData.IsFood(kind,held.id);
    if(kind=="minecraft:ocelot"){
    // Feeding a tempted ocelot up close runs the trust roll.
    if(!a.ocelotTrusting&&food&&a.tempting&&(a.health.FeetPosition-transform.position).sqrMagnitude<9*motor.unitsPerBlock*motor.unitsPerBlock){
    ConsumeCompanionFood(slot);bool success=UnityEngine.Random.Range(0,3)==0;if(success)a.ocelotTrusting=true;TamingParticles(a,success);return true;}
    return false;}
    if(!IsPet(kind))return false;
    if(!a.petTamed){
    // Wolves need a bone and must not be angry; cats need their food. Each attempt uses the item
    // and succeeds 1 time in 3, and success makes the pet sit.
    if((kind=="minecraft:wolf"&&(held.IsEmpty||held.id!="minecraft:bone"||a.petAngryTicks>0))||
    (kind=="minecraft:cat"&&!food))return false;ConsumeCompanionFood(slot);bool success=UnityEngine.Random.Range(0,3)==0;
    if(success){TameCompanion(a,true);a.petOrderedSit=true;}TamingParticles(a,success);
    if(kind=="minecraft:cat")PlayCompanionVoice(a,"eat");return true;}
    // Healing is the item's nutrition (at least 1), doubled for wolves.
    if(food&&a.health.Health<a.health.MaxHealth){float nutrition=held.Definition!=null?held.Definition.nutrition:1;
    a.health.Heal((kind=="minecraft:wolf"?2:1)*Mathf.Max(1,nutrition));ConsumeCompanionFood(slot);
    if(!PlayCompanionVoice(a,"eat"))MinecraftAudio.PlayAt("entity.generic.eat",a.health.FeetPosition);return true;}
    if(!held.IsEmpty&&held.id.EndsWith("_dye",StringComparison.Ordinal)){
    // A dye always counts as used here, but is only taken when it changes the collar color.
    int color=MinecraftCompanionData.Dye(held.id);if(color>=0&&color!=a.petCollar){a.petCollar=color;ConsumeCompanionFood(slot);}return true;}
    if(kind=="minecraft:wolf"&&!held.IsEmpty){
    if(held.id=="minecraft:wolf_armor"&&!a.IsBaby&&(a.wolfArmor==null||a.wolfArmor.IsEmpty)){
    a.wolfArmor=held.Clone();a.wolfArmor.count=1;ConsumeCompanionFood(slot);
    MinecraftAudio.PlayAt("item.wolf_armor.equip",a.health.FeetPosition);return true;}
    if(a.wolfArmor!=null&&!a.wolfArmor.IsEmpty&&held.id=="minecraft:shears"){
    // A binding curse blocks removal outside creative mode but still uses the interaction.
    if(a.wolfArmor.GetEnchantment("binding_curse")>0&&!manager.isCreative)return true;
    MinecraftDroppedItem.SpawnAt(inventory,a.wolfArmor,a.health.FeetPosition+Vector3.up*.5f*motor.unitsPerBlock,10);a.wolfArmor=null;
    if(!manager.isCreative)inventory.DamageSlot(slot,1);
    MinecraftAudio.PlayAt("item.wolf_armor.unequip",a.health.FeetPosition);motor.TriggerSwing();return true;}
    // Repair needs a sitting wolf and an armadillo scute.
    if(a.petSitting&&a.wolfArmor!=null&&!a.wolfArmor.IsEmpty&&a.wolfArmor.damage>0&&held.id=="minecraft:armadillo_scute"){
    // Repair removes one eighth of max durability; for example, with max 64, damage falls by 8.
    a.wolfArmor.damage=Math.Max(0,a.wolfArmor.damage-(int)(a.wolfArmor.MaxDamage*.125f));inventory.Remove(slot,1);
    MinecraftAudio.PlayAt("item.wolf_armor.repair",a.health.FeetPosition);motor.TriggerSwing();return true;}}
    if(food){
    bool changed=false;
    if(a.growingAge==0&&a.animalLoveTicks<=0){BeginAnimalLove(a);changed=true;}
    else if(a.growingAge<0){FeedBabyAge(a,(int)(-a.growingAge/20*.1f));changed=true;}
    if(changed){ConsumeCompanionFood(slot);return true;}}
    // These items return false so another interaction can handle them.
    if(!held.IsEmpty&&(held.id.EndsWith("_spawn_egg",StringComparison.Ordinal)||held.id=="minecraft:lead"||held.id=="minecraft:name_tag"))return false;
    a.petOrderedSit=!a.petOrderedSit;a.petSitting=a.petOrderedSit&&a.grounded;
    ClearCompanionTarget(a);a.vx=a.vz=0;motor.TriggerSwing();return true;}
    // Wolf armor absorbs the damage unless its type bypasses wolf armor.
    public float AbsorbCompanionDamage(MinecraftNpcHealth npc,float damage,string damageType){
    // wolfArmorAbsorbed is reset on every call, so it only reflects this hit.
    Actor a=FindActor(npc);if(a!=null)a.wolfArmorAbsorbed=false;
    if(a==null||a.definition.id!="minecraft:wolf"||a.wolfArmor==null||a.wolfArmor.IsEmpty||damage<=0||
    (MinecraftDamageTypes.Get(damageType)?.Has("bypasses_wolf_armor")??false))return damage;
    a.wolfArmorAbsorbed=true;
    // Armor wear is the damage rounded up. Fully absorbed damage returns 0.
    int before=a.wolfArmor.damage;if(!a.wolfArmor.Unbreakable)a.wolfArmor.damage+=Mathf.CeilToInt(damage);
    if(a.wolfArmor.damage>=a.wolfArmor.MaxDamage&&a.wolfArmor.MaxDamage>0){a.wolfArmor=null;
    MinecraftAudio.PlayAt("item.wolf_armor.break",npc.FeetPosition);}
    else if(WolfArmorCrack(before,a.wolfArmor.MaxDamage)!=WolfArmorCrack(a.wolfArmor.damage,a.wolfArmor.MaxDamage))MinecraftAudio.PlayAt("item.wolf_armor.crack",npc.FeetPosition);
    return 0;}
    /// <summary>
    /// Example: damage 20 of 64 leaves 0.6875 durability, which is crack level 2.
    /// </summary>
    static int WolfArmorCrack(int damage,int max){float durability=1-(float)damage/Math.Max(1,max);
    return durability<.32f?3:durability<.69f?2:durability<.95f?1:0;}
}
