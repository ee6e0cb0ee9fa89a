/*
 * Lazily indexes stonecutter recipes by ingredient id on the first ForInput call, using a JSON
 * catalog from Resources. Each recipe is listed under every ingredient it names. Stacks that are
 * null, empty or unknown get one shared empty list; a missing asset leaves the index empty for the
 * rest of the session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class MinecraftStonecutterData
{
    [Serializable] public sealed class Recipe
    {
        public string id, result;
        public string[] ingredients;
        public int count;
        public MinecraftItemStack Output => new MinecraftItemStack(result, count);
    }

    [Serializable] sealed class Catalog { public Recipe[] recipes; }

    static Dictionary<string, List<Recipe>> inputs;
    static readonly List<Recipe> empty = new();

    public static IReadOnlyList<Recipe> ForInput(MinecraftItemStack stack)
    {
        if (inputs == null)
        {
            inputs = new();
            var asset = Resources.Load<TextAsset>("MinecraftData/stonecutting26_3");
            if (asset != null)
                foreach (var recipe in JsonUtility.FromJson<Catalog>(asset.text).recipes)
                    foreach (var ingredient in recipe.ingredients)
                    {
                        if (!inputs.TryGetValue(ingredient, out var list)) inputs[ingredient] = list = new();
                        list.Add(recipe);
                    }
        }
        // The returned lists are the index's own lists, exposed as read-only.
        return stack != null && !stack.IsEmpty && inputs.TryGetValue(stack.id, out var recipes) ? recipes : empty;
    }
}
