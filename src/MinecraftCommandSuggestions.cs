/*
 * Computes tab-completion suggestions for a slash command as it is being typed, given the text and
 * the cursor position. Get tokenizes the text before the cursor, works out which argument the
 * cursor is in and the partial text typed so far, then picks candidates for that command. The fill
 * command, bracketed target selectors and execute subcommands are handled by FillSuggestions,
 * Selector and ExecuteChoices, and text after "execute ... run" is completed by calling Get again
 * on that tail. Every path sets the start/end range the suggestion replaces and filters candidates
 * through Match, and the permission level limits which commands and selector arguments are
 * offered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class MinecraftCommandSuggestions {
    /// <summary>
    /// Selector shorthands offered wherever an argument expects a target.
    /// </summary>
    static readonly string[] Targets = { "@s","@p","@a","@e","@n","@r" };
    /// <summary>
    /// Returns an empty list, with start and end both at the cursor, when the input is not a slash
    /// command, cannot be tokenized, or names a command the source may not use; operatorSource
    /// forces permission level 2.
    /// </summary>
    public static MinecraftCommandSuggestionList Get(string input, int cursor, bool operatorSource = false){
        // Clamps the cursor into the input, so later Substring calls cannot go out of range.
        cursor=Math.Max(0,Math.Min(input.Length,cursor));
        var r=new MinecraftCommandSuggestionList{start=cursor,end=cursor};
        if(!input.StartsWith("/"))return r;
        int perm=operatorSource?2:MinecraftSessionOptions.PlayerPermissionLevel;
        string before=input.Substring(0,cursor);
        List<MinecraftCommandToken> tokens;
        try{
            tokens=MinecraftCommandReader.Tokenize(before,true);
        }catch(MinecraftCommandException){return r;}
        // A trailing space only starts a new argument if the last token ended before the cursor; a
        // space inside a token that is still open, such as a quoted one, leaves the cursor in that
        // token.
        bool spaceBefore=before.Length>0&&char.IsWhiteSpace(before[before.Length-1]) && (tokens.Count==0 || tokens[tokens.Count-1].end<cursor);
        // Argument 0 is the command name. After "/give @s " with two tokens the cursor is in
        // argument 2 with an empty prefix; with no trailing space it stays in the last token,
        // argument 1.
        int arg=spaceBefore?tokens.Count:Math.Max(0,tokens.Count-1);
        string prefix=spaceBefore||tokens.Count==0?"":tokens[tokens.Count-1].text;
        r.start=spaceBefore||tokens.Count==0?cursor:tokens[tokens.Count-1].start;
        r.end=cursor;
        // Arguments past the command name are offered only when the command itself is allowed at
        // this permission level.
        if(arg>0&&tokens.Count>0&&!MinecraftCommandDispatcher.CanUseCommand(tokens[0].text,perm))return r;
        // Once "run" is followed by a token or by a space, the rest of the line is completed as
        // its own command: a slash is added in front and the cursor is moved by one to allow for
        // it. The nested start and end are then moved by offset-1, so a position p in the nested
        // text maps back to p+offset-1 in the original input.
        if(tokens.Count>1&&tokens[0].text=="execute"){int runIndex=tokens.FindIndex(t=>t.text=="run"); if(runIndex>0&&(runIndex<tokens.Count-1||spaceBefore)){int offset=tokens[runIndex].end;while(offset<cursor&&char.IsWhiteSpace(input[offset]))offset++; var nested=Get("/"+input.Substring(offset,cursor-offset),cursor-offset+1,operatorSource); nested.start+=offset-1; nested.end+=offset-1; return nested;}}
        IEnumerable<string> candidates=new string[0];
        if(arg==0){
            candidates=MinecraftCommandDispatcher.Usage.Keys.Where(command=>MinecraftCommandDispatcher.CanUseCommand(command,perm));
            // Replacement starts after the leading slash, so a chosen command name keeps the
            // slash.
            r.start=1;
        }else{
            string command=tokens[0].text;
            // Leaves r.usage at its default when the command has no usage entry.
            MinecraftCommandDispatcher.Usage.TryGetValue(command,out r.usage);
            // A selector that already has an opening bracket switches to argument-name and value
            // completion, and only at permission level 2 or above.
            if(prefix.StartsWith("@")&&prefix.Contains("[")){
                if(perm<2)return r;
                return Selector(input,cursor,prefix,r);
            }
            switch(command){
                case "gamemode": candidates=arg==1?new[]{"survival","creative","adventure","spectator"}:Targets;break;
                case "execute": candidates=ExecuteChoices(tokens,arg);break;
                case "summon": if(arg==1) candidates=MinecraftEntityWorld.SummonableIds; else candidates=arg<=4?new[]{"~","^"}:new[]{"{}"};break;
                case "ride": candidates=arg==2?new[]{"mount","dismount"}:Targets;break;
                case "fill": return FillSuggestions(tokens, arg, prefix, r);
                case "give": candidates=arg==1?Targets:arg==2?MinecraftItemRegistry.All.Select(x=>x.id):new[]{"1"};break;
                case "clear": candidates=arg==1?Targets:arg==2?MinecraftItemRegistry.All.Select(x=>x.id):new[]{"0","1"};break;
                case "effect": candidates=arg==1?new[]{"give","clear"}:arg==2?Targets:arg==3?MinecraftPlayerEffects.EffectIds:arg==4?new[]{"30","infinite"}:arg==5?new[]{"0"}:new[]{"true","false"};break;
                case "enchant": candidates=arg==1?Targets:arg==2?MinecraftCommandRegistry.Enchantments.Select(x=>x.id):new[]{"1"};break;
                // A fourth argument after "base" takes get/set/reset, and anything else takes
                // modifier actions; arguments 5 and 6 get no candidates.
                case "attribute": if(arg==1)candidates=Targets;else if(arg==2)candidates=MinecraftCommandAttributes.Ids.Select(x=>"minecraft:"+x);else if(arg==3)candidates=new[]{"get","base","modifier"};else if(arg==4)candidates=tokens[3].text=="base"?new[]{"get","set","reset"}:new[]{"add","remove","value"};else if(arg==7)candidates=new[]{"add_value","add_multiplied_base","add_multiplied_total"};break;
                case "damage": candidates=arg==1?Targets:arg==2?new[]{"1"}:arg==3?MinecraftCommandRegistry.DamageTypes:arg==4?new[]{"at","by"}:Targets;break;
                case "kill": candidates=Targets;break;
                case "tp": case "teleport": candidates=arg==1?Targets.Concat(new[]{"~","^"}):new[]{"~","^","facing"}.Concat(Targets);break;
                // The third argument of add and set is an amount, but for query it is the unit.
                case "experience": case "xp": candidates=arg==1?new[]{"add","set","query"}:arg==2?Targets:(arg==3&&tokens[1].text!="query"?new[]{"1"}:new[]{"points","levels"});break;
                case "difficulty": candidates=new[]{"peaceful","easy","normal","hard"};break;
                // Integer rules suggest their current value; all other rules suggest true and
                // false.
                case "gamerule": candidates=arg==1?MinecraftCommandRules.Keys:(MinecraftCommandRules.IsInteger(tokens[1].text)?new[]{MinecraftCommandRules.GetInt(tokens[1].text).ToString(CultureInfo.InvariantCulture)}:new[]{"true","false"});break;
                case "tag": candidates=arg==1?Targets:arg==2?new[]{"add","remove","list"}:new string[0];break;
                case "item": if(arg==1)candidates=new[]{"replace","fill","override"};else if(arg==2)candidates=new[]{"entity"};else if(arg==3)candidates=Targets;else if(arg==4)candidates=new[]{"weapon.mainhand","weapon.offhand","armor.head","armor.chest","armor.legs","armor.feet","hotbar.*","inventory.*"}.Concat(Enumerable.Range(0,9).Select(i=>"hotbar."+i)).Concat(Enumerable.Range(0,27).Select(i=>"inventory."+i));else if(arg==5)candidates=new[]{"with","from"};else if(arg==6)candidates=tokens[5].text=="with"?MinecraftItemRegistry.All.Select(x=>x.id):new[]{"entity"};break;
                case "help": candidates=MinecraftCommandDispatcher.Usage.Keys.Where(commandName=>MinecraftCommandDispatcher.CanUseCommand(commandName,perm));break;
                // Below level 2, the only recipient offered is the local player's name, or
                // "Player" when no chat system instance exists.
                case "tell": case "w": case "msg": case "tellraw": if(arg==1)candidates=perm>=2?Targets:new[]{MinecraftChatSystem.Instance!=null?MinecraftChatSystem.Instance.playerName:"Player"};break;
            }
            // Inside an item's component brackets, completion covers the text after the last '['
            // or ','. With no '=' typed yet it offers component keys. For the instrument key it
            // offers quoted instrument ids, skips a closing quote already sitting at the cursor by
            // widening end, and clears prefix because the ids were already filtered by the text
            // inside the quotes.
            if((command=="give"&&arg==2)||(command=="item"&&arg==6)){if(prefix.Contains("[")){int segment=prefix.LastIndexOf('['),comma=prefix.LastIndexOf(','),start=Math.Max(segment,comma)+1,equals=prefix.Substring(start).IndexOf('=');string part=prefix.Substring(start);if(equals<0){r.start+=start;prefix=part;candidates=new[]{"minecraft:damage=","minecraft:max_damage=","minecraft:repair_cost=","minecraft:max_stack_size=","minecraft:enchantments=","minecraft:stored_enchantments=","minecraft:dyed_color=","minecraft:suspicious_stew_effects=","minecraft:unbreakable=","minecraft:custom_name=","minecraft:potion_contents=","minecraft:potion_duration_scale=","minecraft:fireworks=","minecraft:banner_patterns=","minecraft:base_color=","minecraft:debug_stick_state=","minecraft:instrument=","minecraft:painting/variant=","minecraft:bucket_entity_data=","minecraft:sulfur_cube_content=","minecraft:axolotl/variant=","minecraft:salmon/size="};}else{string key=part.Substring(0,equals).Trim();if(key=="instrument"||key=="minecraft:instrument"){int valueStart=start+equals+1;while(valueStart<prefix.Length&&char.IsWhiteSpace(prefix[valueStart]))valueStart++;r.start+=valueStart;prefix=prefix.Substring(valueStart);char quote=prefix.Length>0&&(prefix[0]=='"'||prefix[0]=='\'')?prefix[0]:'\0';string instrumentPrefix=quote!='\0'?prefix.Substring(1).TrimEnd(quote):prefix;if(quote!='\0'&&r.end<input.Length&&input[r.end]==quote)r.end++;candidates=MinecraftInstruments.Ids.Where(id=>Match(instrumentPrefix,id)).Select(id=>"\""+id+"\"");prefix="";}}}}
        }
        // Filters by the typed prefix, removes duplicates, sorts in ordinal order and keeps at
        // most 100.
        foreach(string c in candidates.Where(s=>Match(prefix,s)).Distinct().OrderBy(s=>s,StringComparer.Ordinal).Take(100))r.values.Add(c);
        return r;
    }
    /// <summary>
    /// Arguments 1 to 6 are coordinates, 7 is the block, 8 is the mode, and after "replace"
    /// argument 9 is a filter block and 10 a further mode.
    /// </summary>
    static MinecraftCommandSuggestionList FillSuggestions(List<MinecraftCommandToken> tokens,int arg,string prefix,MinecraftCommandSuggestionList result){
        IEnumerable<string> candidates=Array.Empty<string>();
        bool blockId=arg==7;
        bool filterState=arg==9&&tokens.Count>8&&tokens[8].text=="replace";
        if(arg>=1&&arg<=6)candidates=new[]{"~","^"};
        else if(arg==8)candidates=new[]{"replace","destroy","keep","hollow","outline","strict"};
        else if(arg==10&&tokens.Count>8&&tokens[8].text=="replace")candidates=new[]{"destroy","hollow","outline","strict"};
        else if(blockId||filterState){
            int bracket=prefix.IndexOf('[');
            if(bracket<0){
                candidates=MinecraftBlockCatalog.All.Select(b=>b.id);
                // Block tags, written with '#', are offered only in the filter slot.
                if(filterState)candidates=candidates.Concat(MinecraftBlockCatalog.TagIds.Select(id=>"#"+id));
                // Once the typed id resolves to a block that has state properties, or to a known
                // tag, the same text plus "[" is offered so a block state can be started; text
                // that fails to resolve adds nothing.
                string blockPrefix=prefix.StartsWith("#")?prefix.Substring(1):prefix;if(blockPrefix.Length>0){try{string id=MinecraftCommandReader.NormalizeId(blockPrefix);if(prefix.StartsWith("#")?MinecraftBlockCatalog.TagIds.Contains(id):MinecraftDebugStick.Properties(id).Length>0)candidates=candidates.Concat(new[]{prefix+"["});}catch(MinecraftCommandException){}}
            }else if(!prefix.Contains("]")){
                // Everything after ']' has no candidates, so once the state is closed the list
                // stays empty.
                string body=prefix.Substring(0,bracket),state;
                bool block=body.StartsWith("#");
                try{
                    string bodyPrefix=block?body.Substring(1):body;
                    state=MinecraftCommandReader.NormalizeId(bodyPrefix);
                }catch(MinecraftCommandException){return result;}
                // For a tag, the properties are collected from every block carrying that tag.
                MinecraftDebugStick.Property[] properties=block
                    ?MinecraftBlockCatalog.All.Where(b=>MinecraftBlockCatalog.HasTag(b.id,state)).SelectMany(b=>MinecraftDebugStick.Properties(b.id)).ToArray()
                    :MinecraftDebugStick.Properties(state);
                // The property being typed starts after the last '[' or ',', ignoring leading
                // spaces.
                int itemStart=Math.Max(bracket,prefix.LastIndexOf(','))+1;
                while(itemStart<prefix.Length&&char.IsWhiteSpace(prefix[itemStart]))itemStart++;
                string item=prefix.Substring(itemStart);
                int equals=item.IndexOf('=');
                string entry=prefix.Substring(bracket+1,itemStart-bracket-1);
                // Keys already written in this state are collected so that they are not suggested
                // again.
                var used=new HashSet<string>(MinecraftCommandReader.SplitTopLevel(entry,',').Where(part=>part.Contains("="))
                    .Select(part=>MinecraftCommandReader.Unquote(part.Substring(0,part.IndexOf('=')).Trim())));
                if(equals<0){
                    result.start+=itemStart;prefix=item;
                    candidates=properties.Where(p=>!used.Contains(p.name)).Select(p=>p.name+"=");
                    // An empty slot may also close the state with "]".
                    if(item.Length==0)candidates=candidates.Concat(new[]{"]"});
                }else{
                    string key=MinecraftCommandReader.Unquote(item.Substring(0,equals).Trim());
                    int valueStart=itemStart+equals+1;
                    while(valueStart<prefix.Length&&char.IsWhiteSpace(prefix[valueStart]))valueStart++;
                    result.start+=valueStart;prefix=prefix.Substring(valueStart);
                    var values=properties.Where(p=>p.name==key).SelectMany(p=>p.values).Distinct().ToArray();
                    candidates=values;
                    // When the typed value exactly matches an allowed value, closing with "]" is
                    // offered, and "," as well if another unused property remains.
                    if(values.Contains(prefix))candidates=candidates.Concat(new[]{prefix+"]"})
                        .Concat(properties.Any(p=>p.name!=key&&!used.Contains(p.name))?new[]{prefix+","}:Array.Empty<string>());
                }
            }
        }
        // Besides Match, a short tag such as "#logs" is accepted for "#minecraft:logs"; 11 is the
        // length of "#minecraft:".
        result.values.AddRange(candidates.Where(s=>Match(prefix,s)||(prefix.StartsWith("#")&&!prefix.Contains(":")&&s.StartsWith("#minecraft:")&&s.Substring(11).StartsWith(prefix.Substring(1),StringComparison.OrdinalIgnoreCase)))
            .Distinct().OrderBy(s=>s,StringComparer.Ordinal).Take(100));
        return result;
    }
    /// <summary>
    /// Steps through the execute subcommands before the cursor and uses up each one's fixed number
    /// of arguments. remaining counts the tokens between the current subcommand and the cursor's
    /// argument. With "execute positioned ~" and the cursor in argument 3, remaining is 1, less
    /// than 3, so coordinate markers are returned.
    /// </summary>
    static IEnumerable<string> ExecuteChoices(List<MinecraftCommandToken> tokens,int argument){
        string[] exact={"as","at","positioned","rotated","facing","anchored","align","if","unless","run"};
        int i=1;
        while(i<argument){
            string subcommand=tokens[i++].text;int remaining=argument-i;
            if(subcommand=="as"||subcommand=="at"){if(remaining==0)return Targets;i++;continue;}
            if(subcommand=="positioned"||subcommand=="rotated"){
                if(remaining==0)return subcommand=="positioned"?new[]{"as","~","^"}:new[]{"as","~","0"};
                if(tokens[i].text=="as"){if(remaining==1)return Targets;i+=2;continue;}
                int need=subcommand=="positioned"?3:2;
                if(remaining<need)return subcommand=="positioned"?new[]{"~","^"}:new[]{"~","0"};
                i+=need;continue;
            }
            if(subcommand=="facing"){if(remaining==0)return new[]{"entity","~","^"};if(tokens[i].text=="entity"){if(remaining==1)return Targets;if(remaining==2)return new[]{"eyes","feet"};i+=3;}else{if(remaining<3)return new[]{"~","^"};i+=3;}continue;}
            if(subcommand=="anchored"){if(remaining==0)return new[]{"eyes","feet"};i++;continue;}
            if(subcommand=="align"){if(remaining==0)return new[]{"x","y","z","xy","xz","yz","xyz"};i++;continue;}
            if(subcommand=="if"||subcommand=="unless"){if(remaining==0)return new[]{"entity"};if(remaining==1)return Targets;i+=2;continue;}
            // An unknown subcommand ends the walk with no suggestions.
            return Array.Empty<string>();
        }
        // The walk ended exactly on a subcommand boundary, so the next subcommand keyword is
        // suggested.
        return exact;
    }
    /// <summary>
    /// Matches case-insensitively on the start. A prefix with no colon may also match the part
    /// after the colon of a "minecraft:" or "school:" id, so "sto" matches "minecraft:stone".
    /// </summary>
    static bool Match(string prefix,string value){
        if(value.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) return true;
        if(prefix.Contains(":")) return false;
        int index=value.IndexOf(':');
        return index>=0 && (value.StartsWith("minecraft:",StringComparison.Ordinal)||value.StartsWith("school:",StringComparison.Ordinal))&&value.Substring(index+1).StartsWith(prefix,StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// token is the whole selector text, and result.start already points at its first character, so
    /// offsets inside the token are added to it.
    /// </summary>
    static MinecraftCommandSuggestionList Selector(string input,int cursor,string token,MinecraftCommandSuggestionList result){
        int open=token.IndexOf('['), comma=token.LastIndexOf(','), start=Math.Max(open,comma)+1; string part=token.Substring(start); int equals=part.IndexOf('='); result.start+=start; string prefix=part;
        IEnumerable<string> candidates;
        if(equals<0)candidates=new[]{"type=","name=","distance=","limit=","sort=","tag=","gamemode=","level=","x=","y=","z=","dx=","dy=","dz=","x_rotation=","y_rotation="};
        else{string name=part.Substring(0,equals);prefix=part.Substring(equals+1);result.start+=equals+1;
            // Entity names with spaces are quoted so that they stay one token.
            candidates=name=="type"?new[]{"minecraft:player","minecraft:villager","minecraft:iron_golem"}.Concat(MinecraftEntityWorld.SummonableIds).Concat(MinecraftNpcHealth.All.Where(n=>n!=null).Select(n=>n.TypeId)):
                name=="sort"?new[]{"nearest","furthest","random","arbitrary"}:name=="gamemode"?new[]{"survival","creative","adventure","spectator"}:name=="name"?MinecraftNpcHealth.All.Where(n=>n!=null).Select(n=>n.DisplayName.Contains(" ")?"\""+n.DisplayName+"\"":n.DisplayName):Enumerable.Empty<string>();}
        // This list has no 100-entry cap.
        result.values.AddRange(candidates.Where(s=>Match(prefix,s)).Distinct().OrderBy(s=>s,StringComparer.Ordinal)); return result;
    }
}
/// <summary>
/// Each component instance gets a fresh random GUID string as Uuid when it is created, and Team
/// starts empty.
/// </summary>
public sealed class MinecraftEntityCommandTags : MonoBehaviour { public readonly HashSet<string> Tags=new HashSet<string>(); public string Uuid=Guid.NewGuid().ToString(), Team=""; }
