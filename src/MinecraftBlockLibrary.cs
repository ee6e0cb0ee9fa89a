/*
 * Serializable data describing a block: its physical values, its default property state, and
 * multipart parts that pair property conditions with weighted model references.
 */
using System;
using UnityEngine;

[Serializable] public class MinecraftBlockProperty { public string key, value; }
[Serializable] public class MinecraftBlockCondition { public MinecraftBlockProperty[] values; }
/// <summary>
/// Weight starts at 1 when the serialized data leaves it out.
/// </summary>
[Serializable] public class MinecraftBlockModelReference { public string model; public int x, y; public bool uvlock; public int weight = 1; }
[Serializable] public class MinecraftBlockPart { public MinecraftBlockCondition[] conditions; public MinecraftBlockModelReference[] models; }

[Serializable]
public class MinecraftBlockDefinition
{
    public string id, itemId, displayName, blockClass, collisionKind, lootResource;
    public float hardness, blastResistance, friction = 0.6f, speedFactor = 1f, jumpFactor = 1f;
    public int experienceMin, experienceMax;
    public bool requiresCorrectTool, noCollision, replaceable, noOcclusion, propertiesKnown, collisionExact;
    public bool multipart;
    public MinecraftBlockProperty[] defaultState;
    public MinecraftBlockPart[] parts;
    public string[] tags;
    /// <summary>
    /// Uses ordinal comparison; a null id is not custom.
    /// </summary>
    public bool IsCustom => id != null && id.StartsWith("school:", StringComparison.Ordinal);
}
