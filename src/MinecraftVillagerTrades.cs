/*
 * Builds randomized villager trade offers from a JSON catalog that is loaded once from Resources.
 * Create picks the catalog group for a profession and level and draws its entries at random until
 * the group's amount is reached or the pool runs out. Build turns each drawn entry into an offer,
 * rolling enchantments, dye colors, stew effects or potions onto the result and raising the cost.
 * The catalog and the enchantment level table are shared static state that Load fills on first
 * use. MinimumXp and MaximumXp give the experience bounds of a trade level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class MinecraftVillagerTrades
{
    [Serializable] sealed class Effect { public string type; public int duration; }
    [Serializable] sealed class Entry { public string id; public MinecraftPassiveMobMenu.StackData want, wantB, give; public int maxUses, xp, enchantMin, enchantMax; public float multiplier; public string[] variants, enchantments, doubleEnchantments, potions; public Effect[] stew; public bool randomEnchant, additionalCost, dye, exploration; }
    [Serializable] sealed class Group { public string profession; public int level, amount; public bool duplicates; public Entry[] entries; }
    [Serializable] sealed class Enchantment { public string id; public int maxLevel; }
    [Serializable] sealed class Catalog { public Group[] groups; public Enchantment[] enchantments; }
    static Catalog data; static Dictionary<string,int> enchantLevels;
    /// <summary>
    /// When the asset is missing, an empty catalog is used, so Create then returns no offers.
    /// </summary>
    static void Load() { if(data!=null) return; var asset=Resources.Load<TextAsset>("MinecraftEntities/villager-trades"); data=asset?JsonUtility.FromJson<Catalog>(asset.text):new Catalog{groups=Array.Empty<Group>(),enchantments=Array.Empty<Enchantment>()}; enchantLevels=data.enchantments.ToDictionary(e=>e.id,e=>e.maxLevel); }
    static MinecraftItemStack Stack(MinecraftPassiveMobMenu.StackData s) { if(s==null) return new MinecraftItemStack(); var r=new MinecraftItemStack(s.id,s.count); foreach(var c in s.components??Array.Empty<MinecraftPassiveMobMenu.ComponentValue>()) r.components[c.key]=c.value; return r; }
    public static List<MinecraftPassiveMobMenu.Offer> Create(string profession,string variant,int level)
    {
        Load(); var group=data.groups.FirstOrDefault(g=>g.profession==profession&&g.level==level); var result=new List<MinecraftPassiveMobMenu.Offer>(); if(group==null)return result;
        // Without duplicates, each entry is removed when drawn, so it is tried at most once. With
        // duplicates, only entries for which Build returns null are removed, so a valid entry can
        // be chosen several times.
        var pool=new List<Entry>(group.entries); while(pool.Count>0&&result.Count<group.amount){int i=UnityEngine.Random.Range(0,pool.Count);var e=pool[i];if(!group.duplicates)pool.RemoveAt(i);var o=Build(e,variant);if(o!=null)result.Add(o);else if(group.duplicates)pool.RemoveAt(i);}
        return result;
    }
    static MinecraftPassiveMobMenu.Offer Build(Entry e,string variant)
    {
        // A null result tells Create to skip this entry; exploration entries never yield an offer.
        if(e.variants!=null&&e.variants.Length>0&&!e.variants.Contains("minecraft:"+variant))return null; if(e.exploration)return null;
        var result=Stack(e.give); int extra=0;
        // The level range is inclusive, so enchantMin 5 and enchantMax 19 roll 5 to 19. The offer
        // is dropped if no enchantment was applied, and the added cost equals the rolled level.
        if(e.enchantMin>0){int level=UnityEngine.Random.Range(e.enchantMin,e.enchantMax+1);foreach(var en in MinecraftEnchanting.EnchantAtLevel(result,level,UnityEngine.Random.Range(0,int.MaxValue)))result.enchantments[en.Key]=en.Value;if(result.enchantments.Count==0)return null;if(e.additionalCost)extra=level;}
        if(e.randomEnchant){
            if(e.enchantments==null||e.enchantments.Length==0)return null;
            string id=e.enchantments[UnityEngine.Random.Range(0,e.enchantments.Length)];int lv=UnityEngine.Random.Range(1,enchantLevels[id]+1);result.components["minecraft:stored_enchantments"]="{"+MinecraftContainerContents.Quote(id)+":"+lv+"}";
            // For lv 3 this is 2 + (0 to 34) + 9, so the extra cost is 11 to 45, doubled below for
            // listed ids.
            if(e.additionalCost)extra=2+UnityEngine.Random.Range(0,5+lv*10)+3*lv;
            if(e.doubleEnchantments!=null&&e.doubleEnchantments.Contains(id))extra*=2;
        }
        // Averages one to three random dyes, each extra dye added with a 0.75 chance, then scales
        // the average by the mean per-dye brightest channel over its own brightest channel. For
        // dyes (200,0,0) and (0,0,100): the average is (100,0,50), the mean brightest is 150, the
        // gain is 1.5, and the color is (150,0,75), stored as a packed RGB integer.
        if(e.dye){string[] names={"white","orange","magenta","light_blue","yellow","lime","pink","gray","light_gray","cyan","purple","blue","brown","green","red","black"};int n=1+(UnityEngine.Random.value<.75f?1:0)+(UnityEngine.Random.value<.75f?1:0);int r=0,g=0,b=0,highest=0;for(int i=0;i<n;i++){var block=names[UnityEngine.Random.Range(0,16)];var c=(Color32)MinecraftBanner.DyeColor(block);r+=c.r;g+=c.g;b+=c.b;highest+=Math.Max(c.r,Math.Max(c.g,c.b));}r/=n;g/=n;b/=n;float gain=(float)highest/n/Mathf.Max(1,Mathf.Max(r,Mathf.Max(g,b)));int color=((int)(r*gain)<<16)|((int)(g*gain)<<8)|(int)(b*gain);result.components["minecraft:dyed_color"]=color.ToString();}
        // Durations are multiplied by 20 except for saturation, which is stored as given.
        if(e.stew!=null&&e.stew.Length>0){var effect=e.stew[UnityEngine.Random.Range(0,e.stew.Length)];result.components["minecraft:suspicious_stew_effects"]="[{id:"+MinecraftContainerContents.Quote(effect.type)+",duration:"+(effect.type=="minecraft:saturation"?effect.duration:effect.duration*20)+"}]";}
        if(e.potions!=null&&e.potions.Length>0)result.components["minecraft:potion_contents"]="{potion:"+MinecraftContainerContents.Quote(e.potions[UnityEngine.Random.Range(0,e.potions.Length)])+"}";
        // The cost is capped at the item's max stack; an empty cost drops the offer.
        var cost=Stack(e.want);cost.count=Mathf.Clamp(cost.count+extra,0,cost.MaxStack);if(cost.IsEmpty)return null;
        return new MinecraftPassiveMobMenu.Offer{cost=cost,costB=Stack(e.wantB),result=result,maxUses=Math.Max(1,e.maxUses),baseCost=cost.count,xp=e.xp,priceMultiplier=e.multiplier,sourceId=e.id};
    }
    /// <summary>
    /// Levels are clamped to 1..5, so level 1 needs 0 and level 5 needs 250.
    /// </summary>
    public static int MinimumXp(int level)=>new[]{0,0,10,70,150,250}[Mathf.Clamp(level,1,5)];
    /// <summary>
    /// At level 5 the maximum equals the minimum, 250.
    /// </summary>
    public static int MaximumXp(int level)=>new[]{0,10,70,150,250,250}[Mathf.Clamp(level,1,5)];
}
