/*
 * Builds tinted item textures and GUI icons for potions, tipped arrows, leather items, wolf armor
 * and shields from a JSON catalog of layered models, effect colors and pattern textures. Load
 * fills the lookup tables once, and Texture or ShieldTexture then decodes the source PNG layers,
 * colors each one and alpha-composites them into a new texture. Results are cached in shared
 * dictionaries under a key made of the model and the item's appearance components, so stacks that
 * look the same share one texture. PrepareIcon preloads the same layer assets, and Icon picks the
 * shield or tinted path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Actual Mojmap blank model textures tinted by real tintSources. Potion
/// components, dyed_color and the 26.3 authored shield colors are read by the
/// corresponding tintSource path instead of synthesizing a generic pile.
/// </summary>
public static class MinecraftItemTintTextures
{
    public const int DefaultPotionColor=0x385DC6;
    public const int DefaultLeatherColor=0xA06540;

    /// <summary>
    /// A layer's tint is "potion" or "dye" to take its color from the stack, falling back to color;
    /// any other value uses color unchanged.
    /// </summary>
    [Serializable] sealed class Layer { public string texture; public string tint; public int color; }
    [Serializable] sealed class Model { public string id; public Layer[] layers; }
    [Serializable] sealed class Effect { public string id; public int color; }
    [Serializable] sealed class Pattern { public string id; public string texture; }
    [Serializable] sealed class Catalog { public Model[] models; public Effect[] effects; public Pattern[] patterns; }

    /// <summary>
    /// Lookup tables from the catalog, keyed by id; a repeated id keeps the last entry.
    /// </summary>
    static readonly Dictionary<string,Model> models=new Dictionary<string,Model>();
    static readonly Dictionary<string,int> effects=new Dictionary<string,int>();
    static readonly Dictionary<string,string> patterns=new Dictionary<string,string>();
    /// <summary>
    /// Decoded source layer PNGs, keyed by layer texture name.
    /// </summary>
    static readonly Dictionary<string,Texture2D> originals=new Dictionary<string,Texture2D>();
    /// <summary>
    /// Finished composites, keyed by model key plus AppearanceKey.
    /// </summary>
    static readonly Dictionary<string,Texture2D> composites=new Dictionary<string,Texture2D>();
    /// <summary>
    /// One shield material per composite texture, released by ResetIconSession.
    /// </summary>
    static readonly Dictionary<Texture2D,Material> shieldMaterials=new Dictionary<Texture2D,Material>();
    static bool loaded;

    /// <summary>
    /// Runs before the first scene loads, so materials held over from an earlier play session are
    /// destroyed; the texture caches are left as they are.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetIconSession()
    {
        foreach(Material material in shieldMaterials.Values)
            if(material!=null)UnityEngine.Object.Destroy(material);
        shieldMaterials.Clear();
    }

    public static int EffectCount { get { Load(); return effects.Count; } }
    public static int PatternCount { get { Load(); return patterns.Count; } }
    public static int ModelCount { get { Load(); return models.Count; } }

    static void Load()
    {
        // loaded is set only after every entry is read, so a failed load is retried on the next
        // call.
        if(loaded)return;
        TextAsset asset=Resources.Load<TextAsset>("MinecraftItemTints/catalog");
        if(asset==null)throw new InvalidOperationException("Source item tint catalog is missing");
        Catalog catalog=JsonUtility.FromJson<Catalog>(asset.text);
        foreach(Model model in catalog.models)models[model.id]=model;
        foreach(Effect effect in catalog.effects)effects[effect.id]=effect.color;
        foreach(Pattern pattern in catalog.patterns)patterns[pattern.id]=pattern.texture;
        loaded=true;
    }

    static string Value(MinecraftItemStack stack,string key)
    {
        string value;
        // Returns null when the stack, its component map or the key is missing.
        return stack==null||stack.components==null||!stack.components.TryGetValue(key,out value)?null:value;
    }

    /// <summary>
    /// Builds the appearance part of a cache key from only the components that change this item's
    /// look, and returns "" for other items. Each value is length-prefixed, so "16711680" for
    /// dyed_color gives "|minecraft:dyed_color=8:16711680", and a value that itself holds '|' or
    /// '=' cannot run into the next entry.
    /// </summary>
    public static string AppearanceKey(MinecraftItemStack stack)
    {
        if(stack==null||stack.IsEmpty)return"";
        string[] keys=stack.id=="minecraft:shield"?new[]{"minecraft:base_color","minecraft:banner_patterns"}:IsPotion(stack.id)?new[]{"minecraft:potion_contents"}:(stack.id.StartsWith("minecraft:leather_",StringComparison.Ordinal)||stack.id=="minecraft:wolf_armor"?new[]{"minecraft:dyed_color"}:null);
        if(keys==null)return"";
        StringBuilder key=new StringBuilder();
        foreach(string name in keys){string value=Value(stack,name);if(value!=null)key.Append('|').Append(name).Append('=').Append(value.Length).Append(':').Append(value);}
        return key.ToString();
    }
    static bool IsPotion(string id){return id=="minecraft:potion"||id=="minecraft:splash_potion"||id=="minecraft:lingering_potion"||id=="minecraft:tipped_arrow";}
    /// <summary>
    /// Parses an SNBT integer after stripping trailing type suffixes, so "5b" gives 5; text that
    /// still does not parse gives fallback.
    /// </summary>
    static int Number(string text,int fallback)
    {
        return text==null||!int.TryParse(text.Trim().TrimEnd('b','B','s','S','l','L'),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out int value)?fallback:value;
    }
    /// <summary>
    /// Accepts either an integer, masked to 24 bits, or a list of exactly three floats scaled by
    /// 255 and floored. For "[1.0,0.5,0.0]" the channels are 255, 127 and 0, giving 0xFF7F00; a
    /// component of 2.0 gives 510, which &amp;255 wraps to 254.
    /// </summary>
    public static bool TryRgbColor(string raw,out int color)
    {
        color=0;
        if(string.IsNullOrWhiteSpace(raw))return false;
        raw=raw.Trim();
        if(int.TryParse(raw.TrimEnd('b','B','s','S','l','L'),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out color)){color&=0xFFFFFF;return true;}
        if(raw.Length<2||raw[0]!='['||raw[raw.Length-1]!=']')return false;
        List<string> components=MinecraftCommandReader.SplitTopLevel(raw.Substring(1,raw.Length-2),',');
        int count=0;
        foreach(string text in components)
        {
            // A fourth component or any unparsable one rejects the whole list.
            if(count>=3||!float.TryParse(text.Trim().TrimEnd('f','F','d','D'),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out float component))return false;
            double floored=Math.Floor(component*255f);
            // Clamps the floored value into int range before the cast, and NaN becomes 0.
            int channel=double.IsNaN(floored)?0:floored>=int.MaxValue?int.MaxValue:floored<=int.MinValue?int.MinValue:(int)floored;
            color|=(channel&255)<<(16-count*8);count++;
        }
        return count==3;
    }
    /// <summary>
    /// A missing or unreadable dyed_color gives the fallback, cut to 24 bits.
    /// </summary>
    public static int DyedColor(MinecraftItemStack stack,int fallback=0xA06540)
    {
        int color;
        return TryRgbColor(Value(stack,"minecraft:dyed_color"),out color)?color:(fallback&0xFFFFFF);
    }
    public static Color ColorOf(int rgb)
    {
        // The byte casts keep only the low eight bits of each shifted channel, and alpha is always
        // opaque.
        return new Color32((byte)(rgb>>16),(byte)(rgb>>8),(byte)rgb,255);
    }
    /// <summary>
    /// custom_color wins outright. Otherwise the result is the average of every known effect color
    /// from the named potion and from custom_effects, each weighted by amplifier+1. For 0xFF0000 at
    /// amplifier 0 and 0x0000FF at amplifier 1 the sums are red 255, blue 510, weight 3, giving
    /// 0x5500AA; integer division truncates.
    /// </summary>
    public static int PotionColor(MinecraftItemStack stack,int fallback=0x385DC6)
    {
        Load();
        string contents=Value(stack,"minecraft:potion_contents");
        if(string.IsNullOrWhiteSpace(contents))return fallback&0xFFFFFF;
        Dictionary<string,string> parsed=MinecraftItemUse.PotionContents(contents);
        string custom;
        if(parsed.TryGetValue("custom_color",out custom))return Number(custom,fallback)&0xFFFFFF;
        int red=0,green=0,blue=0,weight=0;
        string potion,effects;
        if(parsed.TryGetValue("potion",out potion))
        {
            MinecraftItemUse.Potion definition=MinecraftItemUse.FindPotion(MinecraftCommandDispatcher.SnbtString(potion,false));
            if(definition!=null)foreach(MinecraftItemUse.PotionEffect effect in definition.effects)Accumulate(effect.id,effect.amplifier,ref red,ref green,ref blue,ref weight);
        }
        if(parsed.TryGetValue("custom_effects",out effects))
        {
            effects=effects.Trim();
            if(effects.Length>=2&&effects[0]=='['&&effects[effects.Length-1]==']')
                foreach(string text in MinecraftCommandReader.SplitTopLevel(effects.Substring(1,effects.Length-2),','))
                    if(!string.IsNullOrWhiteSpace(text))
                    {
                        Dictionary<string,string> effect=MinecraftCommandDispatcher.ComponentMap(text);
                        string id;
                        // Effects whose show_particles is false are left out of the color; an
                        // effect without an id is skipped.
                        if(effect.TryGetValue("id",out id)&&(!effect.TryGetValue("show_particles",out string shown)||(shown!="false"&&shown!="0b"&&shown!="0")))
                            Accumulate(MinecraftCommandDispatcher.SnbtString(id,false),Mathf.Clamp(effect.TryGetValue("amplifier",out string amp)?Number(amp,0):0,0,255),ref red,ref green,ref blue,ref weight);
                    }
        }
        // If no effect id was found in the catalog, weight stays 0 and the fallback is used
        // instead of dividing by zero.
        return weight!=0?(red/weight<<16|green/weight<<8|blue/weight):(fallback&0xFFFFFF);
    }
    static void Accumulate(string id,int amplifier,ref int red,ref int green,ref int blue,ref int weight)
    {
        int color;
        // Effect ids missing from the catalog add nothing, so they do not pull the average toward
        // black.
        if(!effects.TryGetValue(MinecraftItemRegistry.NormalizeId(id),out color))return;
        int strength=amplifier+1;
        red+=strength*(color>>16&255);green+=strength*(color>>8&255);blue+=strength*(color&255);weight+=strength;
    }
    static Texture2D Original(string name)
    {
        Texture2D existing;
        // A cached texture that Unity has since destroyed compares equal to null and is decoded
        // again.
        if(originals.TryGetValue(name,out existing)&&existing!=null)return existing;
        TextAsset png=MinecraftGuiAssets.Load<TextAsset>("MinecraftItemTints/Textures/"+name);
        if(png==null)throw new InvalidOperationException("Missing source item layer "+name);
        // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's dimensions.
        Texture2D texture=new Texture2D(2,2,TextureFormat.RGBA32,false){name="26.3 item layer "+name,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.HideAndDontSave};
        texture.LoadImage(png.bytes);
        originals[name]=texture;
        return texture;
    }
    static Texture2D Result(string key,int width,int height,Color[] pixels)
    {
        Texture2D texture=new Texture2D(width,height,TextureFormat.RGBA32,false){name="26.3 item "+key,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.HideAndDontSave};
        // Every composite is stored under its key here, so callers only need to check composites
        // before building.
        texture.SetPixels(pixels);texture.Apply(false,false);composites[key]=texture;return texture;
    }
    /// <summary>
    /// Source-over alpha compositing of the tinted source onto destination, on straight (not
    /// premultiplied) colors. A half-transparent red pixel over opaque blue gives alpha 1 and color
    /// (0.5, 0, 0.5).
    /// </summary>
    static void Overlay(Color[] destination,Color[] source,Color tint)
    {
        if(source.Length!=destination.Length)throw new InvalidOperationException("Source item layer size mismatch");
        for(int i=0;i<source.Length;i++)
        {
            Color over=source[i]*tint,under=destination[i];
            float alpha=over.a+under.a*(1-over.a);
            destination[i]=alpha<=0?Color.clear:new Color((over.r*over.a+under.r*under.a*(1-over.a))/alpha,(over.g*over.a+under.g*under.a*(1-over.a))/alpha,(over.b*over.a+under.b*under.a*(1-over.a))/alpha,alpha);
        }
    }
    /// <summary>
    /// modelId, when given, chooses the catalog model in place of the one named after the item.
    /// Returns null for items this class does not tint or models absent from the catalog.
    /// </summary>
    public static Texture2D Texture(MinecraftItemStack stack,string modelId=null)
    {
        if(stack==null||stack.IsEmpty)return null;
        bool wolfArmor=stack.id=="minecraft:wolf_armor";
        if(!IsPotion(stack.id)&&!stack.id.StartsWith("minecraft:leather_",StringComparison.Ordinal)&&!wolfArmor)return null;
        Load();
        // Wolf armor switches to its _dyed model only when a dyed_color component is present.
        string modelKey=wolfArmor?("item/wolf_armor"+(Value(stack,"minecraft:dyed_color")!=null?"_dyed":"")):(string.IsNullOrEmpty(modelId)?"item/"+stack.id.Replace("minecraft:",""):modelId.Replace("minecraft:",""));Model model;
        if(!models.TryGetValue(modelKey,out model))return null;
        string key=modelKey+AppearanceKey(stack);
        Texture2D composite;
        if(composites.TryGetValue(key,out composite)&&composite!=null)return composite;
        // The first layer sets the output size; Overlay throws if a later layer differs.
        Texture2D first=Original(model.layers[0].texture);
        // New Color entries are fully transparent, so the first layer is drawn onto a clear
        // canvas.
        Color[] pixels=new Color[first.width*first.height];
        foreach(Layer layer in model.layers)
        {
            int color=layer.tint=="potion"?PotionColor(stack,layer.color):(layer.tint=="dye"?DyedColor(stack,layer.color):layer.color);
            Overlay(pixels,Original(layer.texture).GetPixels(),ColorOf(color));
        }
        return Result(key,first.width,first.height,pixels);
    }
    static bool ShieldLayers(MinecraftItemStack stack,out string baseColor,out List<MinecraftBanner.Layer> layers)
    {
        string raw=Value(stack,"minecraft:banner_patterns");
        layers=raw==null?new List<MinecraftBanner.Layer>():MinecraftBanner.ParsePatterns(raw);
        string authoredBase=Value(stack,"minecraft:base_color");
        baseColor=authoredBase!=null?MinecraftBanner.ParseColor(authoredBase):"white";
        // Returns false for a shield with neither authored base color nor patterns, so the stock
        // shield texture can be used.
        return authoredBase!=null||layers.Count>0;
    }
    /// <summary>
    /// Stacks other than a shield get the stock texture. A plain shield caches that stock texture
    /// under "shield", and a decorated one is drawn as the shield base, then the dyed base, then up
    /// to 16 pattern layers in order.
    /// </summary>
    public static Texture2D ShieldTexture(MinecraftItemStack stack)
    {
        if(stack==null||stack.id!="minecraft:shield")return MinecraftSpecialItemModels.ShieldTexture;
        string key="shield"+AppearanceKey(stack);
        Texture2D existing;
        if(composites.TryGetValue(key,out existing)&&existing!=null)return existing;
        string baseColor;List<MinecraftBanner.Layer> layers;
        if(!ShieldLayers(stack,out baseColor,out layers))return composites[key]=MinecraftSpecialItemModels.ShieldTexture;
        // Load is needed here because the patterns table maps each pattern id to its layer
        // texture.
        Load();
        Texture2D shield=Original("entity_shield_shield_base");
        Color[] pixels=shield.GetPixels();
        Overlay(pixels,Original("entity_shield_base").GetPixels(),MinecraftBanner.DyeColor(baseColor));
        for(int i=0;i<Math.Min(16,layers.Count);i++)
            Overlay(pixels,Original(patterns[layers[i].pattern]).GetPixels(),MinecraftBanner.DyeColor(layers[i].color));
        return Result(key,shield.width,shield.height,pixels);
    }
    public static bool HasIcon(MinecraftItemStack stack)
    {
        // Lists the same items that Texture and ShieldTexture handle, so it should change along
        // with them.
        return stack!=null&&(stack.id=="minecraft:shield"||IsPotion(stack.id)||stack.id.StartsWith("minecraft:leather_",StringComparison.Ordinal)||stack.id=="minecraft:wolf_armor");
    }
    /// <summary>
    /// Returns true when every source layer this stack needs is ready, and true at once for items
    /// without a tinted icon. The &amp;= keeps calling Prepare for every layer even after one
    /// reports not ready.
    /// </summary>
    public static bool PrepareIcon(MinecraftItemStack stack)
    {
        if(!HasIcon(stack))return true;
        Load();
        bool ready=true;
        if(stack.id=="minecraft:shield")
        {
            string baseColor;List<MinecraftBanner.Layer> layers;
            // An undecorated shield uses the stock shield icon, so only that has to be ready.
            if(!ShieldLayers(stack,out baseColor,out layers))return MinecraftSpecialItemModels.PrepareShieldIcon();
            ready&=MinecraftGuiAssets.Prepare<TextAsset>("MinecraftItemTints/Textures/entity_shield_shield_base");
            ready&=MinecraftGuiAssets.Prepare<TextAsset>("MinecraftItemTints/Textures/entity_shield_base");
            for(int i=0;i<Math.Min(16,layers.Count);i++)ready&=MinecraftGuiAssets.Prepare<TextAsset>("MinecraftItemTints/Textures/"+patterns[layers[i].pattern]);
        }
        else
        {
            string key="item/"+stack.id.Replace("minecraft:","")+(stack.id=="minecraft:wolf_armor"&&Value(stack,"minecraft:dyed_color")!=null?"_dyed":"");
            Model model;
            if(models.TryGetValue(key,out model))foreach(Layer layer in model.layers)ready&=MinecraftGuiAssets.Prepare<TextAsset>("MinecraftItemTints/Textures/"+layer.texture);
        }
        return ready;
    }
    public static Texture Icon(MinecraftItemStack stack,int pixels=0)
    {
        if(stack==null||stack.IsEmpty)return null;
        return stack.id=="minecraft:shield"?ShieldIcon(stack,pixels):Texture(stack);
    }
    public static Texture ShieldIcon(MinecraftItemStack stack,int pixels=0)
    {
        // The "|" after "shield" keeps rendered icon keys apart from the composite keys that
        // ShieldTexture uses.
        string key="shield|"+AppearanceKey(stack);Texture cached;
        if(MinecraftGuiIconRenderer.TryGet(key,out cached,pixels))return cached;
        Texture2D texture=ShieldTexture(stack);if(texture==null)return null;
        Material material;
        // Materials are kept per texture, so every shield with the same look shares one.
        if(!shieldMaterials.TryGetValue(texture,out material)){material=new Material(Resources.Load<Shader>("MinecraftGuiShield")){mainTexture=texture,hideFlags=HideFlags.HideAndDontSave};shieldMaterials[texture]=material;}
        // The mesh is first shifted by half a unit to center it, then scaled to 0.65, tilted about
        // the x, y and z axes, and moved by (2,3,0)/16.
        Matrix4x4 matrix=Matrix4x4.TRS(new Vector3(2,3,0)/16,
            Quaternion.AngleAxis(15,Vector3.right)*Quaternion.AngleAxis(-25,Vector3.up)*Quaternion.AngleAxis(-5,Vector3.forward),
            Vector3.one*.65f)*Matrix4x4.Translate(-Vector3.one/2);
        return MinecraftGuiIconRenderer.Render(key,MinecraftSpecialItemModels.ShieldGuiMesh,new[]{material},matrix,true,pixels);
    }
}
