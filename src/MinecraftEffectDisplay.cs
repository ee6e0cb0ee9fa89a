/*
 * Draws active potion-style effects as IMGUI icons on the HUD and as labeled boxes beside an
 * inventory menu. A catalog of names, categories, colors, level suffixes and an infinite-duration
 * label is loaded once from a resource, and icon textures are cached by id. Both draw methods
 * first fill a shared static list with the non-zero-duration effects ordered by Compare, then lay
 * them out in GUI-scaled coordinates and restore GUI state in a finally block. DrawInventory
 * returns a tooltip string for a truncated entry under the mouse, or null.
 */
using System.Collections.Generic;
using UnityEngine;

using System;

public static class MinecraftEffectDisplay
{
    [Serializable]
    sealed class Definition
    {
        public string id,name,category;
        public int color;
    }
    [Serializable]
    sealed class Catalog
    {
        public Definition[] effects;
        public string infinite;
        public string[] levels;
    }

    static readonly Dictionary<string,Definition> definitions = new Dictionary<string,Definition>();
    static readonly Dictionary<string,Texture2D> textures = new Dictionary<string,Texture2D>();
    static readonly List<MinecraftPlayerEffects.Effect> sorted = new List<MinecraftPlayerEffects.Effect>();
    static Catalog catalog;

    static void Load()
    {
        if(catalog!=null)return;
        TextAsset asset=Resources.Load<TextAsset>("MinecraftEffects/catalog");
        // With no catalog asset a fallback has no definitions and no level suffixes, so names fall
        // back to effect ids and amplifiers add nothing.
        catalog=asset==null?new Catalog{effects=Array.Empty<Definition>(),infinite="∞",levels=Array.Empty<string>()}
            :JsonUtility.FromJson<Catalog>(asset.text);
        foreach(Definition definition in catalog.effects)definitions[definition.id]=definition;
    }
    static Definition DefinitionFor(string id){Load();return definitions.TryGetValue(id,out Definition value)?value:null;}
    static Texture2D Texture(string id)
    {
        // A null cache entry is retried on each call, so a missing texture is looked up again
        // every time.
        if(!textures.TryGetValue(id,out Texture2D texture)||texture==null)
        {
            texture=Resources.Load<Texture2D>("MinecraftEffects/"+id);
            // Point filtering and clamping keep small pixel-art icons sharp and free of edge
            // bleed.
            if(texture!=null){texture.filterMode=FilterMode.Point;texture.wrapMode=TextureWrapMode.Clamp;}
            textures[id]=texture;
        }
        return texture;
    }
    static int Compare(MinecraftPlayerEffects.Effect a,MinecraftPlayerEffects.Effect b)
    {
        // False sorts before true, so non-ambient effects come first.
        int byAmbient=a.ambient.CompareTo(b.ambient);
        if(byAmbient!=0)return byAmbient;
        // Duration is only compared unless both exceed 32147 ticks or both are ambient; then the
        // catalog color decides. Otherwise finite durations come before infinite (-1) and shorter
        // before longer.
        if(!(a.duration>32147&&b.duration>32147)&&!(a.ambient&&b.ambient))
        {
            int byInfinite=(a.duration==-1).CompareTo(b.duration==-1);if(byInfinite!=0)return byInfinite;
            int byDuration=a.duration.CompareTo(b.duration);if(byDuration!=0)return byDuration;
        }
        int ac=DefinitionFor(a.id)?.color??0,bc=DefinitionFor(b.id)?.color??0;
        return ac.CompareTo(bc);
    }
    static void Sort(MinecraftPlayerEffects effects)
    {
        Load();sorted.Clear();
        // Effects with zero duration and null entries are skipped; the list is a single shared
        // buffer overwritten on each call.
        if(effects!=null)foreach(MinecraftPlayerEffects.Effect effect in effects.Entries)if(effect!=null&&effect.duration!=0)sorted.Add(effect);
        sorted.Sort(Compare);
    }
    public static string Name(MinecraftPlayerEffects.Effect effect)
    {
        string name=DefinitionFor(effect.id)?.name??effect.id;
        // Only amplifiers 1 to 9 that have a catalog entry get a suffix; amplifier 0 shows the
        // bare name.
        return effect.amplifier>=1&&effect.amplifier<=9&&effect.amplifier<catalog.levels.Length?name+" "+catalog.levels[effect.amplifier]:name;
    }
    /// <summary>
    /// Durations are in ticks at 20 per second: 1250 ticks gives 62 s, shown as "01:02"; 80000
    /// ticks gives 4000 s, shown as "01:06:40"; -1 shows the catalog infinite label.
    /// </summary>
    public static string Duration(MinecraftPlayerEffects.Effect effect){Load();if(effect.duration==-1)return catalog.infinite;int seconds=Math.Max(0,effect.duration)/20;return seconds<3600?(seconds/60).ToString("00")+":"+(seconds%60).ToString("00"):(seconds/3600).ToString("00")+":"+(seconds/60%60).ToString("00")+":"+(seconds%60).ToString("00");}
    static void Sprite(string name,Rect bounds,float alpha=1){Texture2D texture=Texture(name);if(texture==null)return;Color tint=GUI.color;GUI.color=new Color(1,1,1,alpha);GUI.DrawTexture(bounds,texture);GUI.color=tint;}
    public static void DrawHud(MinecraftPlayerEffects effects)
    {
        // Only draws during Repaint events, so layout and input events do no work.
        if(effects==null||effects.Entries.Count==0||Event.current.type!=EventType.Repaint)return;
        Sort(effects);
        Matrix4x4 oldMatrix=GUI.matrix;Color oldColor=GUI.color;int oldDepth=GUI.depth;
        try
        {
            int scale=MinecraftDeathScreen.GuiScale(Screen.width,Screen.height);
            float width=Mathf.Ceil((float)Screen.width/scale);
            GUI.matrix=Matrix4x4.Scale(Vector3.one*scale);GUI.depth=-20;GUI.color=Color.white;
            int beneficial=0,harmful=0;
            // Walking backwards places the last-sorted effects in the rightmost slots; beneficial
            // effects fill the top row at y 1, all others the row at y 27.
            for(int index=sorted.Count-1;index>=0;index--)
            {
                MinecraftPlayerEffects.Effect effect=sorted[index];if(!effect.showIcon)continue;
                bool good=DefinitionFor(effect.id)?.category=="beneficial";
                float x=width-25*(good?++beneficial:++harmful),y=good?1:27;float alpha=1;
                Sprite(effect.ambient?"hud_ambient":"hud",new Rect(x,y,24,24));
                if(!effect.ambient&&effect.duration!=-1&&effect.duration<=200)
                {int remaining=10-effect.duration/20;alpha=Mathf.Clamp01(Mathf.Clamp(effect.duration/100f,0,.5f)+Mathf.Cos(effect.duration*Mathf.PI/5)*Mathf.Clamp(remaining/40f,0,.25f));}
                Sprite(effect.id,new Rect(x+3,y+3,18,18),alpha);
            }
        }
        finally{GUI.matrix=oldMatrix;GUI.color=oldColor;GUI.depth=oldDepth;}
    }
    /// <summary>
    /// Requires at least 32 scaled units right of the menu after a 2-unit gap.
    /// </summary>
    public static bool CanShowInventory(Rect menu,float scale){return Screen.width/scale-(menu.xMax/scale+2)>=32;}
    public static string DrawInventory(MinecraftPlayerEffects effects,Rect menu,float scale)
    {
        if(effects==null||effects.Entries.Count==0||!CanShowInventory(menu,scale))return null;
        Sort(effects);if(sorted.Count==0)return null;
        Matrix4x4 oldMatrix=GUI.matrix;Color oldColor=GUI.color;string tooltip=null;
        try
        {
            GUI.matrix=Matrix4x4.Scale(Vector3.one*scale);GUI.color=Color.white;
            float x=menu.xMax/scale+2,y=menu.y/scale,available=Screen.width/scale-x;
            // Under 120 units of room boxes shrink to 32, icon only; more than five effects are
            // squeezed into 132 units, e.g. 7 effects give a stride of 22.
            float width=available>=120?available-7:32;int stride=sorted.Count>5?132/(sorted.Count-1):33;
            Vector2 mouse=Event.current.mousePosition;
            foreach(MinecraftPlayerEffects.Effect effect in sorted)
            {
                string name=Name(effect),duration=Duration(effect);float textWidth=MinecraftGuiFont.Width(name,1);
                float boxWidth=Mathf.Min(width,39+Mathf.Max(textWidth,MinecraftGuiFont.Width(duration,1)));
                float available2=boxWidth-39;
                MinecraftGuiWidgets.NineSlice(Texture(effect.ambient?"inventory_ambient":"inventory"),new Rect(x,y,boxWidth,32),4);
                Sprite(effect.id,new Rect(x+7,y+7,18,18));
                // Compact means the text is hidden or the name does not fit, and compact entries
                // get a hover tooltip.
                bool compact=available2<=0||textWidth>available2;
                if(available2>0)
                {
                    string drawn=name;
                    // Characters are dropped from the end until the name plus "..." fits.
                    if(compact)while(drawn.Length>0&&MinecraftGuiFont.Width(drawn+"...",1)>available2)drawn=drawn.Substring(0,drawn.Length-1);
                    if(compact)drawn+="...";
                    MinecraftGuiFont.Draw(drawn,x+32,y+7,1,Color.white,true);
                    MinecraftGuiFont.Draw(duration,x+32,y+16,1,new Color32(128,128,128,255),true);
                }
                if(compact&&new Rect(x,y,boxWidth,stride).Contains(mouse))tooltip=name+"\n"+duration;
                y+=stride;
            }
        }
        finally{GUI.matrix=oldMatrix;GUI.color=oldColor;}
        return tooltip;
    }
}
