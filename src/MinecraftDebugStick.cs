/*
 * Lets a debug stick select and cycle block-state properties on a targeted block. Interact reads
 * the block's editable properties from a lazily loaded JSON resource and the per-block selection
 * from the stack's debug_stick_state component. It then either rewrites that component with the
 * next property or writes the next value through MinecraftBlockWorld. Each outcome sets a message
 * that Update counts down and OnGUI fades out.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public sealed class MinecraftDebugStick:MonoBehaviour{
 [System.Serializable]public sealed class Property{public string name;public string[] values;}
 [System.Serializable]private sealed class Block{public string id;public Property[] properties;}[System.Serializable]private sealed class Catalog{public Block[] blocks;}
 /// <summary>
 /// loaded is set before the resource is read, so a missing asset leaves the map empty and is not
 /// retried.
 /// </summary>
 private static readonly Dictionary<string,Property[]> properties=new Dictionary<string,Property[]>();private static bool loaded;
 private string message;private float remaining;public string LastMessage{get{return message;}}
 public static Property[] Properties(string id){if(!loaded){loaded=true;var asset=Resources.Load<TextAsset>("MinecraftData/debug-stick-properties");if(asset!=null){var catalog=JsonUtility.FromJson<Catalog>(asset.text);foreach(var block in catalog.blocks)properties[block.id]=block.properties;}}Property[] values;return properties.TryGetValue(MinecraftItemRegistry.NormalizeId(id),out values)?values:new Property[0];}
 /// <summary>
 /// Throws with -1 at the first key that is not a known block or whose value names none of that
 /// block's properties.
 /// </summary>
 public static void ValidateComponent(string raw){foreach(var item in ReadState(raw)){if(MinecraftBlockCatalog.Get(item.Key)==null)throw new MinecraftCommandException("Unknown block '"+item.Key+"'",-1);if(!Properties(item.Key).Any(p=>p.name==item.Value))throw new MinecraftCommandException("No property on "+item.Key+" with name: "+item.Value,-1);}}
 /// <summary>
 /// Normalized keys make two spellings of one block collapse into one entry, the later one winning.
 /// </summary>
 private static Dictionary<string,string> ReadState(string raw){var result=new Dictionary<string,string>();foreach(var entry in MinecraftCommandDispatcher.ComponentMap(raw))result[MinecraftItemRegistry.NormalizeId(entry.Key)]=MinecraftCommandDispatcher.SnbtString(entry.Value,false);return result;}
 /// <summary>
 /// Ordinal sorting makes equal selections encode to the same text.
 /// </summary>
 private static string Encode(Dictionary<string,string> values){return "{"+string.Join(",",values.OrderBy(p=>p.Key,System.StringComparer.Ordinal).Select(p=>"\""+p.Key+"\":\""+p.Value+"\"").ToArray())+"}";}
 /// <summary>
 /// Adding count-1 steps back one place with wraparound. With count 3: 0 backward gives 2, 2
 /// forward gives 0, and -1 gives 0 forward or 2 backward.
 /// </summary>
 public static int RelativeIndex(int count,int current,bool backward){return current<0?(backward?count-1:0):(current+(backward?count-1:1))%count;}
 private void Message(string value){message=value;remaining=3F;}
 /// <summary>
 /// False means the stick did not act; index is -1 when this block has no selection yet.
 /// </summary>
 public bool Interact(MinecraftBlockWorld.Target target,MinecraftItemStack stack,bool cycle,bool backward){var manager=GetComponent<MinecraftIntegrationManager>();if(target==null||target.missing||stack==null||stack.IsEmpty||stack.id!="minecraft:debug_stick"||!manager.isMinecraftMode||!MinecraftSessionOptions.CanUseGameMasterBlocks(manager)||manager.isSpectator)return false;string block=target.placed!=null?target.placed.blockId:target.itemId;var defined=Properties(block);if(defined.Length==0){Message(block+" has no properties");return false;}var selected=new Dictionary<string,string>();string raw;if(stack.components.TryGetValue("minecraft:debug_stick_state",out raw))selected=ReadState(raw);string name;selected.TryGetValue(block,out name);int index=System.Array.FindIndex(defined,p=>p.name==name);var state=target.placed.state;
 // An absent state value counts as the first entry, and a value not in the list steps to the
 // first, or to the last going backward; the state is copied before updating.
 if(cycle){var property=defined[index<0?0:index];string current;string value=state.TryGetValue(property.name,out current)?current:property.values[0];var next=property.values[RelativeIndex(property.values.Length,System.Array.IndexOf(property.values,value),backward)];var updated=new Dictionary<string,string>(state);updated[property.name]=next;GetComponent<MinecraftBlockWorld>().UpdatePlacedState(target.placed,updated,false);Message("\""+property.name+"\" to "+next);}
 else{var property=defined[RelativeIndex(defined.Length,index,backward)];selected[block]=property.name;stack.components["minecraft:debug_stick_state"]=Encode(selected);string current;Message("selected \""+property.name+"\" ("+(state.TryGetValue(property.name,out current)?current:property.values[0])+")");}
 return true;}
 private void Update(){var manager=GetComponent<MinecraftIntegrationManager>();if(manager!=null&&manager.isMinecraftMode&&!manager.WorldPaused)remaining=Mathf.Max(0F,remaining-Time.deltaTime);}
 /// <summary>
 /// Alpha follows the remaining time, so the text fades over the final second; the GUI matrix is
 /// restored after drawing.
 /// </summary>
 private void OnGUI(){var manager=GetComponent<MinecraftIntegrationManager>();if(remaining<=0F||manager==null||!manager.isMinecraftMode||manager.WorldPaused||GetComponent<MinecraftPlayerStats>().IsDead)return;int scale=MinecraftDeathScreen.GuiScale(Screen.width,Screen.height);float width=Screen.width/(float)scale,height=Screen.height/(float)scale;var old=GUI.matrix;GUI.matrix=Matrix4x4.Scale(new Vector3(scale,scale,1));MinecraftGuiFont.Draw(message,width/2F-MinecraftGuiFont.Width(message,1F)/2F,height-72F,1F,new Color(1F,1F,1F,Mathf.Min(1F,remaining)),true);GUI.matrix=old;}
}
