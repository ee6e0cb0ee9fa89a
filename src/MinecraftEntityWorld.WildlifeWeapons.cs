/*
 * Sorts a small set of mob ids into groups and, when such a mob is set up, gives some of them a
 * starting weapon and extra experience.
 */
using System;
using UnityEngine;

public sealed partial class MinecraftEntityWorld
{
	public static bool IsSchoolWildlife(string id)
	{
		return id == "minecraft:parched" || id == "minecraft:bat" || id == "minecraft:silverfish" ||
		       id == "minecraft:bogged" || id == "minecraft:pillager" || id == "minecraft:vindicator";
	}

	public static bool IsIllagerAlly(string id)
	{
		return id == "minecraft:pillager" || id == "minecraft:vindicator" ||
		       id == "minecraft:evoker" || id == "minecraft:illusioner";
	}

	void InitializeSchoolWildlife(Actor a)
	{
		if (a.definition.id == "minecraft:silverfish") a.health.arthropod = true;
		if (a.definition.id == "minecraft:pillager")
		{
			a.WildlifeWeapon = new MinecraftItemStack("minecraft:crossbow", 1);
			// A 1 in 300 roll gives the pillager's crossbow Piercing level 1.
			if (UnityEngine.Random.Range(0, 300) == 0) a.WildlifeWeapon.enchantments["minecraft:piercing"] = 1;
		}
		else if (a.definition.id == "minecraft:vindicator") a.WildlifeWeapon = new MinecraftItemStack("minecraft:iron_axe", 1);
		else if (a.definition.id == "minecraft:bogged" || a.definition.id == "minecraft:parched") a.WildlifeWeapon = new MinecraftItemStack("minecraft:bow", 1);
		// Only armed mobs get 1 to 3 extra experience, since Range excludes its upper bound.
		if (a.WildlifeWeapon != null) a.health.experienceReward += UnityEngine.Random.Range(1, 4);
	}
}
