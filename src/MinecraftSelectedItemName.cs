/*
 * Shows the held item's name near the bottom of the screen for 40 simulation ticks after the
 * selection changes, fading over the last ten. LateUpdate turns elapsed ticks into TickSelection
 * calls, and OnGUI draws the stored name in the rarity colour of the stack last shown.
 */
using UnityEngine;

public sealed class MinecraftSelectedItemName:MonoBehaviour
{
    MinecraftIntegrationManager manager;MinecraftInventory inventory;bool wasActive;MinecraftItemStack shown=new MinecraftItemStack();int lastTick=-1;
    public string CurrentName{get;private set;}="";public int RemainingTicks{get;private set;}
    /// <summary>
    /// Fully opaque until fewer than 10 ticks remain; at 5 ticks alpha is 128/255.
    /// </summary>
    public float Alpha=>Mathf.Min(255f,RemainingTicks*256f/10f)/255f;
    public void TickSelection(MinecraftItemStack selected){string name=selected!=null&&!selected.IsEmpty?selected.DisplayName:"";
        // A new id or display name restarts the 40-tick timer, and an empty hand clears it.
        if(selected==null||selected.IsEmpty)RemainingTicks=0;else if(shown.IsEmpty||shown.id!=selected.id||CurrentName!=name)RemainingTicks=40;else if(RemainingTicks>0)RemainingTicks--;
        shown=selected!=null?selected.Clone():new MinecraftItemStack();CurrentName=name;}
    void LateUpdate(){if(manager==null)manager=GetComponent<MinecraftIntegrationManager>();if(inventory==null)inventory=GetComponent<MinecraftInventory>();
        if(manager==null||inventory==null||!manager.isMinecraftMode){wasActive=false;RemainingTicks=0;return;}if(manager.WorldPaused)return;int ticks=manager.minecraftController.Simulation!=null?manager.minecraftController.Simulation.ticks:0;
        // Setting lastTick one behind runs one tick on the first active frame. Catch-up is capped
        // at 100 ticks, and a change of held item between ticks is shown at once.
        if(!wasActive){wasActive=true;shown=new MinecraftItemStack();lastTick=ticks-1;}int elapsed=Mathf.Clamp(ticks-lastTick,0,100);lastTick=ticks;if(elapsed==0&&shown.id!=inventory.Held.id){TickSelection(inventory.Held);return;}for(int tick=0;tick<elapsed;tick++)TickSelection(inventory.Held);}
    void OnGUI(){if(manager==null||!manager.isMinecraftMode||manager.isSpectator||RemainingTicks<=0||shown.IsEmpty||inventory.IsOpen||manager.WorldPaused||GetComponent<MinecraftPlayerStats>().IsDead)return;float scale=MinecraftDeathScreen.GuiScale(Screen.width,Screen.height),y=Screen.height-(manager.isCreative?45:59)*scale;string text=(shown.components.ContainsKey("minecraft:custom_name")?"§o":"")+CurrentName;var color=MinecraftCreativeCatalog.RarityColor(shown);color.a=Alpha;MinecraftGuiFont.Draw(text,(Screen.width-MinecraftGuiFont.Width(text,scale))/2f,y,scale,color,true);}
}
