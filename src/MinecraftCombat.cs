/*
 * Runs player combat for the Minecraft mode layered over the school scene: melee swings, sweeps
 * and mace smashes, item use (shield, bow, crossbow, trident, spear, throwables), incoming NPC
 * hits, and experience orbs. Update reads the attack key each frame, while Tick is driven from
 * outside once per game tick and advances every cooldown, validates the item in use and ticks the
 * NPCs, projectiles and orbs this component owns in its lists. TryUse starts a single in-progress
 * use tracked by usingSlot and usingStack, and ReleaseUse or CancelUse ends it. Most entry points
 * return early until EnterMode sets active, and ExitMode hides owned projectiles and orbs rather
 * than destroying them. The static HandleContact routes collider contacts to the combat component
 * on the integration manager.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Text;
using UnityEngine; using UnityEngine.AI; using SchoolMinecraft;

/// <summary>High-level combat manager installed on top of the existing player/NPC colliders.</summary>
[DefaultExecutionOrder(175)]
public class MinecraftCombat : MonoBehaviour {
    /// <summary>
    /// BaseAttackKnockback has no initializer, so it is zero and adds no melee knockback unless set
    /// in the inspector.
    /// </summary>
    public float BaseAttackDamage=1f, BaseAttackSpeed=4f, BaseAttackRange=3f, BaseAttackKnockback;
    public int AttackTicks { get; private set; }
    public int UseTicks { get; private set; }
    public int ShieldCooldown { get; private set; }
    /// <summary>
    /// A usingSlot of -1 means nothing is being used; every other derived property keys off that
    /// sentinel.
    /// </summary>
    public int UsingSlot { get { return usingSlot; } }
    public string UsingKind { get { return usingKind; } }
    public bool IsUsing { get { return usingSlot >= 0; } }
    /// <summary>
    /// A raised shield only blocks from its fifth use tick onward, and never while a disable
    /// cooldown is running.
    /// </summary>
    public bool IsBlocking { get { return IsUsing && usingKind=="shield" && UseTicks>=5 && ShieldCooldown==0; } }
    public float AttackStrength { get { return MinecraftCombatRules.AttackStrength(AttackTicks, AttackSpeed, .5f); } }
    public float ArmorEffectiveness { get; private set; }
    /// <summary>
    /// Effect returns -1 when no effect is present or no effects component exists, so each
    /// (amplifier+1) term is zero then. For example, base 1 with a held attackDamage of 7 gives
    /// 1+6=7, and Strength at amplifier 0 adds 3 for 10 in total. The result is clamped at 0.
    /// </summary>
    public float AttackDamage { get { return Mathf.Max(0,BaseAttackDamage+(HeldDefinition==null?0f:HeldDefinition.attackDamage-1)+3*(Effect("strength")+1)-4*(Effect("weakness")+1)); } }
    /// <summary>
    /// The held item's attackSpeed replaces the default of 4. Haste then scales the value up and
    /// Mining Fatigue scales it down by 10% per level. For example, a held speed of 1.6 gives
    /// s=4+1.6-4=1.6, and Haste at amplifier 0 raises it to 1.76. The result is clamped to 0..1024.
    /// </summary>
    public float AttackSpeed { get { double s=BaseAttackSpeed+(HeldDefinition==null?0f:HeldDefinition.attackSpeed-4); s*=1+0.10000000149011612*(Effect("haste")+1); s*=1+(-0.10000000149011612)*(Effect("mining_fatigue")+1); return (float)Math.Max(0,Math.Min(1024,s)); } }
    public bool CanUseWeapon { get { return CanUse(inventory!=null?inventory.Held:null)||CanUse(inventory!=null?inventory.Offhand:null); } }
    MinecraftItemDefinition HeldDefinition { get { return inventory!=null&&inventory.Held!=null&&!inventory.Held.IsEmpty?inventory.Held.Definition:null; } }

    readonly List<MinecraftNpcHealth> npcs = new List<MinecraftNpcHealth>();
    readonly List<MinecraftProjectile> projectiles = new List<MinecraftProjectile>();
    readonly List<MinecraftExperienceOrb> experienceOrbs = new List<MinecraftExperienceOrb>();
    /// <summary>
    /// Records the tick of each target's last spear contact, so a held spear touches the same NPC
    /// at most once per 10 ticks.
    /// </summary>
    readonly Dictionary<MinecraftNpcHealth,int> lastSpearContact = new Dictionary<MinecraftNpcHealth,int>();
    MinecraftInventory inventory; MinecraftPlayerController motor; MinecraftPlayerStats stats;
    MinecraftIntegrationManager manager; MinecraftPlayerEffects effects; MinecraftCamera view;
    /// <summary>
    /// lastThrowTick starts at -100 so the 4-tick throw spacing never blocks the first throw.
    /// missTicks holds the lockout after a whiffed swing, and experiencePickupDelay spaces orb
    /// pickups.
    /// </summary>
    int usingSlot=-1, ticks, spinTicks, pearlCooldown, windChargeCooldown, lastThrowTick=-100, missTicks, experiencePickupDelay;
    string usingKind; string lastHeldId;
    MinecraftItemStack usingStack; bool active;

    void Awake(){Resolve();}
    /// <summary>
    /// view comes from the camera object referenced by the manager rather than from this
    /// GameObject. It stays null when the manager has no camera, and Aim then falls back to a body
    /// ray.
    /// </summary>
    void Resolve(){inventory=GetComponent<MinecraftInventory>();motor=GetComponent<MinecraftPlayerController>();stats=GetComponent<MinecraftPlayerStats>();manager=GetComponent<MinecraftIntegrationManager>();effects=GetComponent<MinecraftPlayerEffects>();if(manager!=null&&manager.minecraftCamera!=null)view=manager.minecraftCamera.GetComponent<MinecraftCamera>();}
    int Effect(string id){return effects!=null?effects.Amplifier(id):-1;}
    /// <summary>
    /// Recording the held id here stops the first Tick from treating it as a weapon switch and
    /// resetting the fresh cooldown. Projectiles and orbs that ExitMode hid are shown again.
    /// </summary>
    public void EnterMode(){Resolve();active=true;AttackTicks=0;lastHeldId=inventory!=null&&inventory.Held!=null?inventory.Held.id:null;DiscoverNpcs();foreach(var npc in npcs)if(npc!=null&&!npc.IsRuntimeSpawned)npc.EnterMode(this);foreach(var projectile in projectiles)if(projectile!=null)projectile.gameObject.SetActive(true);foreach(var orb in experienceOrbs)if(orb!=null)orb.gameObject.SetActive(true);}
    /// <summary>
    /// Hiding, not destroying, lets in-flight projectiles and orbs resume after the next EnterMode.
    /// OnDestroy is what actually destroys them.
    /// </summary>
    public void ExitMode(){CancelUse();active=false;spinTicks=0;foreach(var npc in npcs)if(npc!=null)npc.ExitMode();foreach(var projectile in projectiles)if(projectile!=null)projectile.gameObject.SetActive(false);foreach(var orb in experienceOrbs)if(orb!=null)orb.gameObject.SetActive(false);}
    void OnDestroy(){ExitMode();foreach(var projectile in projectiles)if(projectile!=null)Destroy(projectile.gameObject);foreach(var orb in experienceOrbs)if(orb!=null)Destroy(orb.gameObject);}

    void DiscoverNpcs(){
        // The tutor is registered under its own kind ahead of the type scan.
        if(manager!=null&&manager.GameController!=null&&manager.GameController.baldiTutor!=null)RegisterNpc(manager.GameController.baldiTutor,"baldi_tutor");
        // The scan is limited to known MonoBehaviour types and includes inactive instances.
        foreach(var behaviour in FindObjectsOfType<MonoBehaviour>(true)){
            // Objects without a valid scene, such as prefab assets that FindObjectsOfType can
            // return, are skipped so no health component is added to an asset.
            if(!behaviour.gameObject.scene.IsValid())continue;
            // Matching is by type name string, so a renamed NPC script silently stops being
            // registered. Any unlisted type is skipped through the continue in the default case.
            string kind=null; switch(behaviour.GetType().Name){case "BaldiScript":kind="baldi";break;case "PrincipalScript":kind="principal";break;case "PlaytimeScript":kind="playtime";break;case "BullyScript":kind="bully";break;case "FirstPrizeScript":kind="first_prize";break;case "SweepScript":kind="sweep";break;case "CraftersScript":kind="crafters";break;default:continue;}RegisterNpc(behaviour.gameObject,kind);
        }
    }
    void RegisterNpc(GameObject actor,string kind){
        // Configure runs only when the health component is newly added, so a component that
        // already exists keeps its kind and settings.
        var health=actor.GetComponent<MinecraftNpcHealth>();if(health==null){health=actor.AddComponent<MinecraftNpcHealth>();health.Configure(kind);}
        // The Contains check makes repeated discovery harmless. When combat is already active, a
        // newly found NPC joins immediately, and navigation is ensured on every call.
        if(!npcs.Contains(health)){npcs.Add(health);if(active)health.EnterMode(this);}MinecraftSchoolNpcNavigation.Ensure(health);
    }
    public void RegisterSpawnedNpc(MinecraftNpcHealth npc){if(npc==null)return;if(!npcs.Contains(npc))npcs.Add(npc);if(active)npc.EnterMode(this);MinecraftSchoolNpcNavigation.Ensure(npc);}
    /// <summary>
    /// Removing the NPC from the list also stops Tick, targeting, sweeps and smashes from touching
    /// it.
    /// </summary>
    public void UnregisterSpawnedNpc(MinecraftNpcHealth npc){if(npc==null)return;npcs.Remove(npc);npc.ExitMode();}

    void Update(){
        if(!active||manager==null||!manager.isMinecraftMode)return;
        // Releasing the attack key clears the whiff lockout, so the lockout only limits attacks
        // while the key stays held.
        if(!MinecraftOptions.GetKey("attack"))missTicks=0;
        // Any in-progress use is dropped while action input is blocked, so a blocked player cannot
        // keep a shield up or a bow drawn.
        if(manager.ActionInputBlocked){if(IsUsing)CancelUse();return;}
        bool spear=inventory.Held.IsEmpty==false&&inventory.Held.Definition.spear;
        // A spear always attacks entities. Other items attack only when the block world neither
        // handled a block hit this frame nor has a block under the crosshair, which keeps block
        // mining from also triggering a swing.
        if(MinecraftOptions.GetKeyDown("attack")&&!IsUsing&&!GetComponent<MinecraftItemUse>().IsConsuming){var blocks=GetComponent<MinecraftBlockWorld>();if(spear||blocks==null||(!blocks.HandledBlockAttackThisFrame&&blocks.FindTarget()==null))TryAttack();}
    }
    public void Tick(){
        // AttackTicks stops at 1,000,000 so the int never overflows during long idling. Switching
        // to an item with a different id restarts the attack cooldown.
        if(!active||manager==null||!manager.isMinecraftMode||manager.WorldPaused)return;ticks++;if(AttackTicks<1000000)AttackTicks++;if(ShieldCooldown>0)ShieldCooldown--;if(pearlCooldown>0)pearlCooldown--;if(windChargeCooldown>0)windChargeCooldown--;if(missTicks>0)missTicks--;if(experiencePickupDelay>0)experiencePickupDelay--;string heldId=inventory!=null&&inventory.Held!=null?inventory.Held.id:null;if(heldId!=lastHeldId){AttackTicks=0;lastHeldId=heldId;}
        // A use is cancelled when its slot no longer holds the same stack object, the stack is
        // empty, the player is dead or input is blocked. A crossbow charges after
        // 25-5×quick_charge ticks with a minimum of 1, so Quick Charge 2 needs 15 ticks. In
        // creative mode a missing ammo stack is replaced by a new arrow, and ammo is only removed
        // outside creative. CancelUse runs once charging finishes whether or not a projectile was
        // stored.
        if(IsUsing){if(inventory==null||inventory.slots[usingSlot]!=usingStack||usingStack.IsEmpty||stats.IsDead||manager.InputBlocked){CancelUse();}else{UseTicks++;motor.attributes.usingItem=true;motor.attributes.itemUseMultiplier=usingKind=="spear"?1f:.2f;if(usingKind=="crossbow"&&UseTicks>=Mathf.Max(1,25-5*usingStack.GetEnchantment("quick_charge"))){int ammo=FindAmmo();if(ammo>=0||manager.isCreative){MinecraftItemStack projectile=ammo>=0?inventory.slots[ammo]:new MinecraftItemStack("minecraft:arrow",1);usingStack.components["minecraft:charged_projectiles"]=EncodeCharged(projectile);if(ammo>=0&&!manager.isCreative)inventory.Remove(ammo,1);}CancelUse();}else if(usingKind=="spear")TickSpear();}}
        // During a riptide spin, the first NPC overlapping a 2×5×2 box centred two units above the
        // player takes 8 damage. The spin then ends, and the player's velocity is reversed and
        // scaled to 20%. The box size is not scaled by unitsPerBlock.
        if(spinTicks>0){spinTicks--;foreach(var target in npcs)if(target!=null&&target.IsAvailable&&target.BodyBounds.Intersects(new Bounds(transform.position+Vector3.up*2f,new Vector3(2f,5f,2f)))){if(target.Damage(8,transform.position,false,false,0f,false,false,true))NotifyPlayerAttack(target);spinTicks=0;if(motor.Simulation!=null)motor.Simulation.velocity*=-.2;break;}}
        foreach(var npc in npcs)if(npc!=null)npc.Tick();
        // The lists are walked backwards so RemoveAt does not skip entries. Destroyed objects
        // compare equal to null in Unity and are pruned here.
        for(int index=projectiles.Count-1;index>=0;index--)if(projectiles[index]==null)projectiles.RemoveAt(index);else projectiles[index].Tick();
        for(int index=experienceOrbs.Count-1;index>=0;index--)if(experienceOrbs[index]==null)experienceOrbs.RemoveAt(index);else experienceOrbs[index].Tick();
        // Rescanning every 20 ticks picks up NPCs that were activated or instantiated after
        // EnterMode.
        if(ticks%20==0)DiscoverNpcs();
    }
    /// <summary>
    /// Without a camera the ray starts at eye height, converted to world units, and follows the
    /// body's forward direction.
    /// </summary>
    Ray Aim(){if(view==null)Resolve();return view!=null?view.InteractionRay():new Ray(transform.position+Vector3.up*motor.EyeHeight*motor.unitsPerBlock,transform.forward);}
    /// <summary>
    /// A spear reaches 4.5 blocks, or 6.5 in creative mode, with a 2-block minimum and a
    /// 0.125-block margin. Other items reach BaseAttackRange blocks plus 2 in creative mode.
    /// Decorative and world targets are checked before NPCs.
    /// </summary>
    public bool HasAttackTarget(){if(!active||manager==null||manager.isSpectator||motor.Simulation==null)return false;bool spear=HeldDefinition!=null&&HeldDefinition.spear;float range=spear?(manager.isCreative?6.5f:4.5f):BaseAttackRange+(manager.isCreative?2:0);var paintings=GetComponent<MinecraftPaintings>();if(paintings!=null&&paintings.HasAttackTarget())return true;var frames=GetComponent<MinecraftItemFrames>();if(frames!=null&&frames.HasAttackTarget())return true;var cushions=GetComponent<MinecraftCushions>();if(cushions!=null&&cushions.HasAttackTarget())return true;var crystals=GetComponent<MinecraftEndCrystals>();if(crystals!=null&&crystals.HasAttackTarget())return true;var entities=GetComponent<MinecraftEntityWorld>();if(entities!=null&&entities.HasFireballTarget(Aim(),range,spear?2:0,spear?.125f:0))return true;return FindTargets(Aim(),range,spear?2:0,spear?.125f:0).Count>0;}
    public bool TryAttack(){
        if(!active||manager.ActionInputBlocked||manager.isSpectator||stats.IsDead||motor.Simulation==null||missTicks>0)return false;
        // Special targets are tried in a fixed order. The first one that consumes the swing resets
        // the cooldown and ends the attack, so NPC damage never stacks with them.
        var leads=GetComponent<MinecraftLeads>();if(leads!=null&&leads.TryAttack()){AttackTicks=0;return true;}var paintings=GetComponent<MinecraftPaintings>();if(paintings!=null&&paintings.TryAttack()){AttackTicks=0;return true;}var frames=GetComponent<MinecraftItemFrames>();if(frames!=null&&frames.TryAttack()){AttackTicks=0;return true;}var cushions=GetComponent<MinecraftCushions>();if(cushions!=null&&cushions.TryAttack()){AttackTicks=0;return true;}
        var crystals=GetComponent<MinecraftEndCrystals>();if(crystals!=null&&crystals.TryAttack()){AttackTicks=0;return true;}
        var rails=GetComponent<MinecraftRails>();if(rails!=null&&rails.TryAttack()){AttackTicks=0;return true;}
        var boats=GetComponent<MinecraftBoats>();if(boats!=null&&boats.TryAttack()){AttackTicks=0;return true;}
        MinecraftItemStack weapon=inventory!=null?inventory.Held:null;MinecraftItemDefinition equipped=weapon!=null&&!weapon.IsEmpty?weapon.Definition:null;
        // An item with a minimum charge does nothing while under-charged. It returns before the
        // swing animation and without resetting AttackTicks, so the charge keeps building.
        if(equipped!=null&&equipped.minAttackCharge>0&&MinecraftCombatRules.AttackStrength(AttackTicks, AttackSpeed, 1)<equipped.minAttackCharge)return false;
        // A deflected fireball counts as a full swing, so the cooldown resets and no NPC is hit.
        motor.TriggerSwing();bool spear=equipped!=null&&equipped.spear;float range=spear?(manager.isCreative?6.5f:4.5f):BaseAttackRange+(manager.isCreative?2:0);var entitiesToDeflect=GetComponent<MinecraftEntityWorld>();if(entitiesToDeflect!=null&&entitiesToDeflect.TryDeflectFireball(Aim(),range,spear?2:0,spear?.125f:0)){AttackTicks=0;MinecraftAudio.PlayAt("entity.player.attack.nodamage",transform.position);return true;}
        var targets=FindTargets(Aim(),range,spear?2:0,spear?.125f:0);
        // On a miss with a block targeted, the method returns without resetting the cooldown and
        // leaves the hit to the block world. A real whiff resets the cooldown. A survival
        // non-spear whiff also sets a 10-tick lockout, and a spear still lunges.
        if(targets.Count==0){if(!spear&&GetComponent<MinecraftBlockWorld>()?.FindTarget()!=null)return false;MinecraftAudio.PlayAt("entity.player.attack.nodamage",transform.position);AttackTicks=0;if(!spear&&!manager.isCreative)missTicks=10;if(spear)ApplyLunge();return false;}
        // Strength must be read before AttackTicks is zeroed on the next line, or every hit would
        // count as uncharged.
        float strength=AttackStrength;
        AttackTicks=0;bool strong=strength>.9f;MinecraftPhysics physics=motor.Simulation;
        // A strong sprint hit adds knockback. It also blocks both criticals and sweeps.
        bool knockbackSprint=physics.sprinting&strong;
        // The critical state is captured before sprint is cleared for a sprint knockback.
        bool critical=strong&&physics.fallDistance>0&&!physics.onGround&&!physics.environment.climbable&&physics.environment.fluid!=FluidKind.Water&&!physics.attributes.blindness&&!physics.sprinting;
        // Sword sweeps require a grounded charged swing;
        // sprinting and critical jumps are rejected.
        bool sweep=!spear&&equipped!=null&&equipped.sword&&strong&&!critical&&!knockbackSprint&&physics.onGround&&physics.lastMovement.HorizontalSquared<Math.Pow(physics.MovementSpeed*2.5,2);
        // sweepFollowUp keeps the last school NPC damaged, so discipline is reported once per
        // swing rather than once per target.
        bool any=false;MinecraftNpcHealth sweepFollowUp=null;
        // A non-spear weapon hits only the nearest target, while a spear hits every target in
        // order of distance. A mace smash needs more than 1.5 blocks of fall and no gliding.
        // ArmorEffectiveness holds -0.15 per Breach level, so Breach 2 gives -0.3, only for the
        // damage call and is then reset. Knockback is (base+Knockback level)/2, plus 0.5 for a
        // sprint hit and 0.4 for a spear. Any knockback slows the player horizontally to 60% and
        // ends sprinting. Fire Aspect ignites for 80 ticks per level.
        for(int index=0;index<targets.Count&&(spear||index==0);index++){var target=targets[index];float extra=EnchantmentBonus(weapon,target);float smash=equipped!=null&&equipped.mace&&physics.fallDistance>1.5&&!physics.gliding?MinecraftCombatRules.MaceBonus(physics.fallDistance,weapon.GetEnchantment("density")):0;float damage=MinecraftCombatRules.EnchantedDamage(AttackDamage,extra,strength,!spear&&critical,smash);ArmorEffectiveness=weapon!=null?-weapon.GetEnchantment("breach")*.15f:0;bool damaged=smash>0?target.DamageByType(damage,transform.position,"minecraft:mace_smash",true,null,ArmorEffectiveness):target.Damage(damage,transform.position,false,false,ArmorEffectiveness,false,spear,true);ArmorEffectiveness=0;if(damaged){MinecraftVisualEffects.Attack(target,critical,sweep);any=true;if(target.IsSchoolNpc)sweepFollowUp=target;double knockback=(BaseAttackKnockback+(weapon!=null?weapon.GetEnchantment("knockback"):0))/2+(knockbackSprint?.5:0);if(spear)knockback+=.4;if(knockback>0){target.Knockback(knockback,transform.forward);motor.Simulation.velocity=motor.Simulation.velocity.Multiply(.6,1,.6);physics.sprinting=false;}if(weapon!=null)target.Ignite(80*weapon.GetEnchantment("fire_aspect"));if(sweep){var followUp=Sweep(target,weapon,AttackDamage*MinecraftCombatRules.DamageScale(strength),strength);if(followUp!=null)sweepFollowUp=followUp;}if(smash>0){MinecraftWindChargeImpulse.Begin(motor,true);Smash(target,physics.fallDistance);physics.fallDistance=0;physics.velocity.y=.01f;int burst=weapon.GetEnchantment("wind_burst");if(burst>0)WindBurst(burst);}if(equipped!=null&&inventory!=null)inventory.DamageSlot(inventory.selected,Mathf.Max(0,equipped.durabilityPerAttack));stats.AddExhaustion(.1f);}
        }
        // The spear lunge applies after the hits, whether or not anything was damaged.
        if(spear)ApplyLunge();
        // Sound priority is critical, then sweep, then strong, then weak, with the no-damage sound
        // when nothing was hit.
        MinecraftAudio.PlayAt(any?critical?"entity.player.attack.crit":sweep?"entity.player.attack.sweep":strong?"entity.player.attack.strong":"entity.player.attack.weak":"entity.player.attack.nodamage",transform.position);
        if(sweepFollowUp!=null)NotifyPlayerAttack(sweepFollowUp);
        return any;
    }
    /// <summary>
    /// Only school NPCs hit in survival-style modes are reported. The discipline component is
    /// created the first time it is needed.
    /// </summary>
    public void NotifyPlayerAttack(MinecraftNpcHealth npc){if(npc==null||!npc.IsSchoolNpc||manager==null||!manager.isMinecraftMode||manager.isCreative||manager.isSpectator||manager.isAdventure)return;var discipline=GetComponent<MinecraftSchoolDiscipline>();if(discipline==null)discipline=gameObject.AddComponent<MinecraftSchoolDiscipline>();discipline.ReportHit(npc);}
    /// <summary>
    /// A lunge requires a Lunge level, no gliding, no water, and at least 7 hunger outside creative
    /// mode. The horizontal impulse is 0.458 per level, so level 2 adds 0.916 along the aim. It
    /// costs 1 durability and 4 exhaustion per level.
    /// </summary>
    void ApplyLunge(){MinecraftItemStack weapon=inventory.Held;int lunge=weapon.GetEnchantment("lunge");MinecraftPhysics physics=motor.Simulation;if(lunge<=0||weapon.IsEmpty||physics.gliding||physics.environment.fluid==FluidKind.Water||(!manager.isCreative&&stats.hunger<7))return;Vector3 direction=Aim().direction;float strength=.458f+.458f*(lunge-1);physics.velocity+=new DVec(direction.x*(double)strength,0,direction.z*(double)strength);inventory.DamageSlot(inventory.selected,1);stats.AddExhaustion(4*lunge);}
    /// <summary>
    /// Sharpness always applies. Smite, Bane of Arthropods and Impaling each add 2.5 per level only
    /// against their matching target category.
    /// </summary>
    float EnchantmentBonus(MinecraftItemStack weapon,MinecraftNpcHealth target){if(weapon==null||weapon.IsEmpty)return 0;float damage=MinecraftCombatRules.Sharpness(weapon.GetEnchantment("sharpness"));if(target.undead)damage+=weapon.GetEnchantment("smite")*2.5f;if(target.arthropod)damage+=weapon.GetEnchantment("bane_of_arthropods")*2.5f;if(target.aquatic)damage+=weapon.GetEnchantment("impaling")*2.5f;return damage;}
    MinecraftNpcHealth Sweep(MinecraftNpcHealth target,MinecraftItemStack weapon,float physical,float strength){
        MinecraftNpcHealth schoolTarget=null;
        // Minecraft's area is relative to the struck entity's hitbox, not the player.
        int levels=weapon.GetEnchantment("sweeping_edge");float primary=1+(float)levels/(levels+1)*physical;Bounds area=target.HitBounds;area.Expand(new Vector3(2,.5f,2)*motor.unitsPerBlock);
        // Bystanders must also be within 3 blocks of the player, since the squared distance is
        // compared against 9 squared blocks, and they are never the primary target.
        foreach(var other in npcs)if(other!=null&&other!=target&&other.IsAvailable&&area.Intersects(other.HitBounds)&&(other.transform.position-transform.position).sqrMagnitude<9*motor.unitsPerBlock*motor.unitsPerBlock)
            if(other.Damage((primary+EnchantmentBonus(weapon,other))*strength,transform.position,false,false,0,false,false,true)){other.Knockback(.4f,transform.forward);other.Ignite(80*weapon.GetEnchantment("fire_aspect"));if(other.IsSchoolNpc)schoolTarget=other;}
        return schoolTarget;
    }
    /// <summary>
    /// The target counts as grounded from its entity-world actor when it has no native clone.
    /// Otherwise a ray from 0.02 blocks above its feet must hit something within 0.15 blocks. A
    /// fall over 5 blocks selects the heavy ground sound.
    /// </summary>
    void Smash(MinecraftNpcHealth target,double fallDistance){
        var actor=GetComponent<MinecraftEntityWorld>()?.FindActor(target);Vector3 center=target.FeetPosition;bool hitFloor=UnityEngine.Physics.Raycast(center+Vector3.up*.02f*motor.unitsPerBlock,Vector3.down,out RaycastHit floor,.15f*motor.unitsPerBlock,~0,QueryTriggerInteraction.Ignore);bool grounded=actor!=null&&actor.NativeClone==null?actor.grounded:hitFloor;MinecraftAudio.PlayAt(grounded?(fallDistance>5?"item.mace.smash_ground_heavy":"item.mace.smash_ground"):"item.mace.smash_air",transform.position);if(hitFloor&&GetComponent<MinecraftBlockWorld>().TryGetBlastTarget(floor,out var affected))GetComponent<MinecraftTerrainParticles>()?.EmitCrumble(affected.itemId,new Bounds(center,new Vector3(1,.05f,1)*motor.unitsPerBlock),40);
        // NPCs within 3.5 blocks of the target's feet are pushed away with a horizontal strength
        // of (3.5-d)×0.7, doubled for falls over 5, times (1-knockbackResistance). For example,
        // d=1.5 after a 3-block fall with no resistance gives 1.4. The vertical push is always
        // 0.7, and an NPC standing exactly on the target is skipped because it has no direction.
        foreach(var other in npcs)if(other!=null&&other!=target&&other.IsAvailable){Vector3 delta=(other.FeetPosition-target.FeetPosition)/motor.unitsPerBlock;float distance=delta.magnitude;if(distance>3.5||delta.sqrMagnitude<=.0000001)continue;double strength=(3.5-distance)*.7f*(fallDistance>5?2:1)*(1-other.knockbackResistance);if(strength<=0)continue;delta.Normalize();other.Push(new DVec(delta.x*strength,.7f,delta.z*strength));}
    }
    /// <summary>
    /// The reach is cut to the nearest hit that is neither the player, an NPC nor a projectile, so
    /// walls stop attacks. The minimum distance is measured to the margin-grown bounds, which
    /// extend by the margin on each side, and is relaxed by that margin.
    /// </summary>
    public List<MinecraftNpcHealth> FindTargets(Ray ray,float rangeBlocks,float minimumBlocks=0,float marginBlocks=0){float blockRange=rangeBlocks*motor.unitsPerBlock;foreach(var hit in Physics.RaycastAll(ray,blockRange,~0,QueryTriggerInteraction.Ignore))if(!motor.IsSelf(hit.collider)&&hit.collider.GetComponentInParent<MinecraftNpcHealth>()==null&&hit.collider.GetComponentInParent<MinecraftProjectile>()==null)blockRange=Mathf.Min(blockRange,hit.distance);var betweenTargets=new List<KeyValuePair<float,MinecraftNpcHealth>>();foreach(var npc in npcs){if(npc==null||!npc.IsAvailable)continue;Bounds bounds=npc.HitBounds;bounds.Expand(marginBlocks*2*motor.unitsPerBlock);if(npc.IntersectAttackRay(ray,marginBlocks*motor.unitsPerBlock,out float bodyDistance)&&bodyDistance<=blockRange&&Vector3.Distance(ray.origin,bounds.ClosestPoint(ray.origin))>=Mathf.Max(0,minimumBlocks-marginBlocks)*motor.unitsPerBlock)betweenTargets.Add(new KeyValuePair<float,MinecraftNpcHealth>(bodyDistance,npc));}
        // The result is ordered nearest first, which TryAttack relies on when a non-spear weapon
        // takes only index 0.
        betweenTargets.Sort(delegate(KeyValuePair<float,MinecraftNpcHealth> a,KeyValuePair<float,MinecraftNpcHealth> b){return a.Key.CompareTo(b.Key);});var result=new List<MinecraftNpcHealth>();foreach(var target in betweenTargets)result.Add(target.Value);return result;}

    /// <summary>
    /// A stack qualifies as a usable weapon when it has a shield, bow, crossbow, trident or spear
    /// definition, or is one of the throwables.
    /// </summary>
    bool CanUse(MinecraftItemStack item){if(item==null||item.IsEmpty||item.Definition==null)return false;var definition=item.Definition;return definition.shield||definition.bow||definition.crossbow||definition.trident||definition.spear||IsThrowable(item);}
    static bool IsThrowable(MinecraftItemStack item){return item!=null&&!item.IsEmpty&&(item.id=="minecraft:ender_pearl"||item.id=="minecraft:snowball"||item.id=="minecraft:splash_potion"||item.id=="minecraft:lingering_potion"||item.id=="minecraft:experience_bottle"||item.id=="minecraft:wind_charge");}
    /// <summary>
    /// A ground firework is refused while gliding. Otherwise it needs a solid surface within the
    /// block interaction range and spawns 0.15 blocks out along the surface normal so it does not
    /// start inside the block.
    /// </summary>
    public bool TryLaunchGroundFirework(int slot){if(!active||manager.ActionInputBlocked||manager.isSpectator||motor.Simulation==null||motor.Simulation.gliding)return false;var item=inventory.GetSlot(slot);if(item==null||item.IsEmpty||item.id!="minecraft:firework_rocket")return false;Ray aim=Aim();float range=GetComponent<MinecraftBlockWorld>().EffectiveInteractionRange*motor.unitsPerBlock;if(!MinecraftLargeFireball.RaycastSolid(motor,aim,range,out RaycastHit ground))return false;projectiles.Add(MinecraftProjectile.SpawnGroundFirework(this,item,ground.point+ground.normal*.15f*motor.unitsPerBlock));if(!manager.isCreative)inventory.Remove(slot,1);motor.TriggerSwing();return true;}
    /// <summary>
    /// Slot choice is the requested slot, otherwise the held item, otherwise the offhand at slot
    /// 40. The chosen slot is re-checked, so a requested slot holding an unusable item fails.
    /// </summary>
    public bool TryUse(int requestedSlot=-1){if(!active||manager.ActionInputBlocked||manager.isSpectator||inventory==null||IsUsing)return false;int slot=requestedSlot>=0?requestedSlot:(CanUse(inventory.Held)?inventory.selected:CanUse(inventory.Offhand)?40:-1);if(slot<0||!CanUse(inventory.GetSlot(slot)))return false;var item=inventory.slots[slot];var definition=item.Definition;
        // Throws are spaced at least 4 ticks apart, with separate pearl and wind charge cooldowns.
        // Potions and experience bottles are tilted 20 degrees about the camera's right axis and
        // thrown more slowly than other items.
        if(IsThrowable(item)){if(ticks-lastThrowTick<4||(item.id=="minecraft:ender_pearl"&&pearlCooldown>0)||(item.id=="minecraft:wind_charge"&&windChargeCooldown>0))return false;Ray aim=Aim();bool potion=item.id.EndsWith("potion",StringComparison.Ordinal);bool bottle=item.id=="minecraft:experience_bottle";if(potion||bottle)aim.direction=Quaternion.AngleAxis(-20,manager.minecraftCamera.transform.right)*aim.direction;
            // Substring(10) removes the 10-character "minecraft:" prefix to build the sound id.
            // The pearl cooldown is 20 ticks and the wind charge cooldown is 10 ticks.
            projectiles.Add(MinecraftProjectile.Spawn(this,item,item.id,aim,potion?.5f:bottle?.7f:1.5f,false,false,item));MinecraftAudio.PlayAt("entity."+item.id.Substring(10)+".throw",transform.position,.5f,.4f/(UnityEngine.Random.value*.4f+.8f));if(item.id=="minecraft:ender_pearl")pearlCooldown=20;if(item.id=="minecraft:wind_charge")windChargeCooldown=10;if(!manager.isCreative)inventory.Remove(slot,1);lastThrowTick=ticks;motor.TriggerSwing();return true;}
        // A bow or crossbow without ammo is refused outside creative mode unless it is already
        // charged. A trident with one durability left is refused, and so is a Riptide trident
        // outside water.
        if(definition.shield&&ShieldCooldown>0)return false;if((definition.bow||definition.crossbow)&&!manager.isCreative&&FindAmmo()<0&&!item.components.ContainsKey("minecraft:charged_projectiles"))return false;if(definition.trident&&(item.damage>=definition.maxDamage-1||(item.GetEnchantment("riptide")>0&&motor.Simulation.environment.fluid!=FluidKind.Water)))return false;
        // A charged crossbow fires on press and never enters the use state. Only the centre bolt
        // can be picked up. Multishot adds two bolts at ±10° yaw and costs 3 durability instead of
        // 1.
        if(definition.crossbow&&item.components.TryGetValue("minecraft:charged_projectiles",out string charged)){var projectile=DecodeCharged(charged);bool multishot=item.GetEnchantment("multishot")>0;FireProjectile(item,projectile.id,3.15f,true,0,true,projectile);if(multishot){FireProjectile(item,projectile.id,3.15f,true,-10,false,projectile);FireProjectile(item,projectile.id,3.15f,true,10,false,projectile);}item.components.Remove("minecraft:charged_projectiles");inventory.DamageSlot(slot,multishot?3:1);return true;}
        // This is the same speed multiplier that Tick reapplies on every tick of use.
        usingSlot=slot;usingStack=item;UseTicks=0;usingKind=definition.shield?"shield":definition.bow?"bow":definition.crossbow?"crossbow":definition.trident?"trident":"spear";motor.attributes.usingItem=true;motor.attributes.itemUseMultiplier=usingKind=="spear"?1f:.2f;return true;}
    /// <summary>
    /// The use state is copied into locals before CancelUse clears it.
    /// </summary>
    public void ReleaseUse(){ if(!IsUsing)return;MinecraftItemStack item=usingStack;int slot=usingSlot,ticksUsed=UseTicks;string kind=usingKind;CancelUse();if(manager.ActionInputBlocked||item==null||item.IsEmpty)return;
        // A pull under 0.1 fires nothing, and only a full pull is critical, with speed pull×3.
        // Infinity saves only plain arrows, and creative mode never consumes ammo.
        if(kind=="bow"){float pull=MinecraftCombatRules.BowPower(ticksUsed);int ammo=FindAmmo();if(pull<.1f||(ammo<0&&!manager.isCreative))return;string projectile=ammo>=0?inventory.slots[ammo].id:"minecraft:arrow";bool consumes=!manager.isCreative&&!(item.GetEnchantment("infinity")>0&&projectile=="minecraft:arrow");FireProjectile(item,projectile,pull*3f,pull==1f,0,consumes,ammo>=0?inventory.slots[ammo]:null);MinecraftAudio.PlayAt("entity.arrow.shoot",transform.position,1,1/(UnityEngine.Random.value*.4f+1.2f)+pull*.5f);if(consumes)inventory.Remove(ammo,1);inventory.DamageSlot(slot,1);
        }else if(kind=="trident"&&ticksUsed>=10){int riptide=item.GetEnchantment("riptide");inventory.DamageSlot(slot,1);if(riptide>0){if(motor.Simulation.environment.fluid!=FluidKind.Water)return;Vector3 boost=Aim().direction*(1.5f+(riptide-1)*.75f);motor.Simulation.velocity+=new DVec(boost.x,boost.y,boost.z);spinTicks=20;if(motor.Simulation.onGround)motor.Simulation.Move(new DVec(0,1.2f,0),default(MinecraftInput),motor.World,0.08);MinecraftAudio.PlayAt("item.trident.riptide_"+Mathf.Clamp(riptide,1,3),transform.position);return;}MinecraftItemStack thrown=item.Clone();thrown.count=1;FireProjectile(thrown,"minecraft:trident",2.5f,false,0,!manager.isCreative);if(!manager.isCreative)inventory.Remove(slot,1);}
    }
    /// <summary>
    /// usingItem is cleared only when a use was active, so repeated calls leave motor attributes
    /// set by other code alone.
    /// </summary>
    public void CancelUse(){bool wasUsing=IsUsing;usingSlot=-1;usingStack=null;usingKind=null;UseTicks=0;if(wasUsing&&motor!=null)motor.attributes.usingItem=false;}
    /// <summary>
    /// The disable duration is converted at 20 ticks per second, so 5 seconds gives 100 ticks, and
    /// the shield is lowered.
    /// </summary>
    public bool TryBlock(float amount,Vector3 sourcePosition,float disableSeconds=0){
        // The attacker must be in front of the player's aim; this is a horizontal angular
        // test, so frontal attacks are not rejected by pitch.
        if(!IsBlocking||manager.isSpectator)return false;Vector3 toSource=sourcePosition-transform.position;toSource.y=0;Vector3 shield=Aim().direction;shield.y=0;if(toSource.sqrMagnitude>.00000001f&&Vector3.Dot(shield.normalized,toSource.normalized)<0)return false;inventory.DamageSlot(usingSlot,MinecraftCombatRules.ShieldWear(amount));MinecraftAudio.PlayAt("item.shield.block",transform.position,1,.8f+UnityEngine.Random.value*.4f);if(disableSeconds>0){ShieldCooldown=Mathf.RoundToInt(disableSeconds*20);CancelUse();}return true;
    }
    /// <summary>
    /// No damage is taken in creative mode, spectator mode or difficulty 0. The death message
    /// context is recorded before damage, so a lethal hit reports the attacking NPC.
    /// </summary>
    public bool ReceiveNpcAttack(MinecraftNpcHealth npc,float damage){if(!active||manager.isCreative||manager.isSpectator||stats.IsDead||(int)stats.difficulty==0)return false;MinecraftDeathMessageContext.Record("minecraft:mob_attack",npc.DisplayName);if(!stats.DamageByType(damage,"minecraft:mob_attack",npc.transform.position,true,(npc.EntityId=="school:baldi"||npc.EntityId=="minecraft:vindicator")?5:0))return false;
        manager.GetComponent<MinecraftEntityWorld>()?.OnCompanionOwnerHurt(npc);
        if(stats.LastDamageUsedTotem&&npc.EntityId=="school:baldi")stats.RecoverFromBaldiCatch();
        // Each Thorns item in the selected slot or in slots from 36 up rolls independently, with a
        // 15% chance per level. A success deals a random 1–5 damage to the attacker and costs the
        // item 2 durability.
        if(inventory!=null)for(int i=0;i<inventory.slots.Length;i++)if(i==inventory.selected||i>=36){int thorns=inventory.slots[i].GetEnchantment("thorns");if(thorns>0&&UnityEngine.Random.value<thorns*.15f){npc.Damage(UnityEngine.Random.Range(1f,5f),transform.position,false,false);inventory.DamageSlot(i,2);}}
        return true;
    }

    public static bool HandleContact(Collider other){
        // Contacts are ignored outside Minecraft mode or when the manager carries no combat
        // component.
        var manager=MinecraftIntegrationManager.Instance;if(manager==null||!manager.isMinecraftMode)return false;var combat=manager.GetComponent<MinecraftCombat>();var npc=other!=null?other.GetComponentInParent<MinecraftNpcHealth>():null;if(combat==null)return false;
        // A Baldi collider without a health component is registered on contact so the hit can go
        // through the NPC path.
        if(npc==null&&other!=null){var actorBaldi=other.GetComponentInParent<BaldiScript>();if(actorBaldi!=null){combat.RegisterNpc(actorBaldi.gameObject,"baldi");npc=actorBaldi.GetComponent<MinecraftNpcHealth>();}}
        if(npc==null){if(!IsBaldiCollider(other))return false;var nativeStats=manager.GetComponent<MinecraftPlayerStats>();if(!nativeStats.TryProtectNativeBaldiCatch()&&!manager.isCreative&&!manager.isSpectator){
            // A lethal amount is used, health+absorption+100, so the native Baldi catch kills
            // outright unless the stats protect against it.
            MinecraftDeathMessageContext.Record("minecraft:mob_attack","Baldi");nativeStats.DamageByType(nativeStats.health+nativeStats.absorption+100,"minecraft:mob_attack",other.transform.position,true);}return true;}
        // Returning true while doing nothing tells the caller the contact is consumed, so
        // runtime-spawned NPCs without a native clone never deal contact damage.
        if(npc.IsRuntimeSpawned&&npc.GetComponent<MinecraftNativeNpcClone>()==null)return true;
        if(manager.BaldiPlayer!=null&&manager.BaldiPlayer.gc.debugMode)return true;
        if(!npc.IsMounted)npc.TryContactAttack(combat);return true;
    }
    /// <summary>
    /// A collider counts as Baldi if it belongs to the Baldi NPC health, carries BaldiScript, or is
    /// an object named exactly "Baldi".
    /// </summary>
    public static bool IsBaldiCollider(Collider collider){if(collider==null)return false;var npc=collider.GetComponentInParent<MinecraftNpcHealth>();if(npc!=null&&npc.EntityId=="school:baldi")return true;return collider.GetComponentInParent<BaldiScript>()!=null||collider.transform.name=="Baldi";}

    public void RewardKill(MinecraftNpcHealth npc){SpawnExperience(npc.FeetPosition,npc.experienceReward);}
    /// <summary>
    /// The amount is split greedily into orbs of OrbValue size until nothing remains, so zero or
    /// negative amounts spawn no orbs.
    /// </summary>
    public void SpawnExperience(Vector3 worldPosition,int amount){if(!active)return;int remaining=amount;while(remaining>0){int value=MinecraftExperienceOrb.OrbValue(remaining);remaining-=value;experienceOrbs.Add(MinecraftExperienceOrb.Spawn(this,worldPosition,value));}}
    public bool TryCollectExperience(int value){if(!active||experiencePickupDelay>0)return false;
        // A successful pickup blocks further pickups for 2 ticks. Its value first repairs
        // inventory items, and only the remainder becomes experience points.
        experiencePickupDelay=2;int remaining=inventory!=null?MinecraftExperienceOrb.RepairWithExperience(inventory,value):value;if(remaining>0)GetComponent<MinecraftExperience>()?.AddPoints(remaining);return true;}

    /// <summary>
    /// Ammo is searched in the offhand, then the held slot, then slots 0–35 in order, and the
    /// method returns -1 when none is found.
    /// </summary>
    int FindAmmo(){if(inventory==null)return -1;if(IsArrow(inventory.Offhand))return 40;if(IsArrow(inventory.Held))return inventory.selected;for(int slot=0;slot<36;slot++)if(IsArrow(inventory.slots[slot]))return slot;return -1;}
    static bool IsArrow(MinecraftItemStack item){return item!=null&&!item.IsEmpty&&(item.id=="minecraft:arrow"||item.id=="minecraft:tipped_arrow"||item.id=="minecraft:spectral_arrow");}
    /// <summary>
    /// The component values are appended raw, without quoting, so they must already be in the
    /// format DecodeCharged's component parser accepts.
    /// </summary>
    static string EncodeCharged(MinecraftItemStack item){StringBuilder result=new StringBuilder("[{id:\"").Append(item.id).Append("\",count:1,components:{");bool first=true;foreach(var pair in item.components){if(!first)result.Append(',');first=false;result.Append('"').Append(pair.Key).Append("\":").Append(pair.Value);}return result.Append("}}]").ToString();}
    /// <summary>
    /// A value without brackets is taken as a bare item id. From a bracketed list the first entry
    /// that has an id wins, and an arrow is used when none parses.
    /// </summary>
    static MinecraftItemStack DecodeCharged(string raw){if(!raw.StartsWith("[",StringComparison.Ordinal))return new MinecraftItemStack(raw,1);foreach(string content in MinecraftCommandReader.SplitTopLevel(raw.Substring(1,raw.Length-2),',')){var map=MinecraftCommandDispatcher.ComponentMap(content);if(!map.TryGetValue("id",out string id))continue;MinecraftItemStack item=new MinecraftItemStack(MinecraftCommandReader.Unquote(id),1);if(map.TryGetValue("components",out string components))foreach(var pair in MinecraftCommandDispatcher.ComponentMap(components))item.components[pair.Key]=pair.Value;return item;}return new MinecraftItemStack("minecraft:arrow",1);}
    public void LaunchMobPotion(MinecraftNpcHealth caster,MinecraftItemStack payload,Ray aim,float speed,float uncertainty){if(caster==null||payload==null||payload.IsEmpty)return;projectiles.Add(MinecraftProjectile.Spawn(this,payload,payload.id,aim,speed,false,false,payload,true,uncertainty,caster));}
    /// <summary>
    /// Only splash or lingering potions, arrows and snowballs can be dispensed. The dispensed
    /// projectile is attributed to a new bow stack, and arrows are marked for pickup.
    /// </summary>
    public bool DispenseProjectile(MinecraftItemStack payload,Ray aim){if(payload==null||payload.IsEmpty)return false;bool potion=payload.id=="minecraft:splash_potion"||payload.id=="minecraft:lingering_potion";bool arrow=payload.id=="minecraft:arrow"||payload.id=="minecraft:tipped_arrow"||payload.id=="minecraft:spectral_arrow";if(!potion&&!arrow&&payload.id!="minecraft:snowball")return false;projectiles.Add(MinecraftProjectile.Spawn(this,new MinecraftItemStack("minecraft:bow",1),payload.id,aim,potion?1.375f:1.1f,false,arrow,payload,true,potion?3:6));return true;}
    /// <summary>
    /// Yaw turns the aim about world up for multishot spread. Projectiles are never made pickupable
    /// in creative mode.
    /// </summary>
    void FireProjectile(MinecraftItemStack weapon,string id,float speed,bool critical,float yaw,bool pickup=true,MinecraftItemStack payload=null){Ray aim=Aim();aim.direction=Quaternion.AngleAxis(yaw,Vector3.up)*aim.direction;MinecraftProjectile projectile=MinecraftProjectile.Spawn(this,weapon,id,aim,speed,critical,pickup&&!manager.isCreative,payload);projectiles.Add(projectile);}
    /// <summary>
    /// Nothing happens until UseTicks reaches parameters[2] seconds converted to ticks. approach is
    /// the player's movement along the aim in blocks per second, computed as per-tick movement ×20
    /// divided by unitsPerBlock.
    /// </summary>
    void TickSpear(){var item=usingStack.Definition;float[] parameters=item.spearParameters;if(parameters==null||parameters.Length<9||UseTicks<(int)(parameters[2]*20))return;int readySince=UseTicks-(int)(parameters[2]*20);Ray aim=Aim();float approach=Vector3.Dot(aim.direction,motor.ToWorld(motor.Simulation.lastMovement)*20/motor.unitsPerBlock);
        // relativeApproach subtracts the target's own agent velocity along the aim and never goes
        // below 0. A damaging hit must fall within the parameters[7] window and reach
        // parameters[8]. Damage is base plus floor(relativeApproach×parameters[1]) plus
        // enchantments.
        foreach(var target in FindTargets(aim,manager.isCreative?6.5f:4.5f,2,.125f)){if(lastSpearContact.TryGetValue(target,out int lastContact)&&ticks-lastContact<10)continue;lastSpearContact[target]=ticks;var targetAgent=target.GetComponent<NavMeshAgent>();float targetApproach=targetAgent!=null?Vector3.Dot(aim.direction,targetAgent.velocity/motor.unitsPerBlock):0;float relativeApproach=Mathf.Max(0,approach-targetApproach);bool charged=readySince<=parameters[7]*20&&relativeApproach>=parameters[8];bool movedIntoTarget=readySince<=parameters[5]*20&&approach>=parameters[6];bool damaged=charged&&target.Damage(BaseAttackDamage+Mathf.Floor(relativeApproach*parameters[1])+EnchantmentBonus(usingStack,target),transform.position,false,false,-usingStack.GetEnchantment("breach")*.15f,false,true,true);if(damaged){target.Ignite(80*usingStack.GetEnchantment("fire_aspect"));NotifyPlayerAttack(target);}
            // A moved-into contact always adds a fixed 0.4 knockback, and the Knockback
            // enchantment adds more on top.
            if(movedIntoTarget){target.Knockback(.4,transform.forward);double knockback=(BaseAttackKnockback+usingStack.GetEnchantment("knockback"))/2;if(knockback>0)target.Knockback(knockback,transform.forward);}
            // Durability and exhaustion are charged once per target contact that damaged or
            // pushed.
            if(damaged||movedIntoTarget){inventory.DamageSlot(usingSlot,item.durabilityPerAttack);stats.AddExhaustion(.1f);}}
    }
    /// <summary>
    /// Levels 1–3 use fixed horizontal strengths. Higher levels use 1.5+0.35×(level-1), so level 4
    /// gives 2.55, while the radius stays 3.5.
    /// </summary>
    void WindBurst(int level){float horizontal=level==1?1.2f:level==2?1.75f:level==3?2.2f:1.5f+.35f*(level-1);MinecraftProjectile.TriggerWindExplosion(this,motor,transform.position,3.5f,horizontal,false,true,"entity.wind_charge.wind_burst");}
}
