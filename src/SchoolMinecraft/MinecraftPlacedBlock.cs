/*
 * Holds block data: a component tagging a rendered block with its id, grid cell and state
 * properties, and a serializable snapshot of an id and state that reports whether it is one of
 * three air ids.
 */
#nullable disable
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SchoolMinecraft
{
    /// <summary>
    /// Marks a rendered block as part of the Minecraft implementation.
    /// </summary>
    public sealed class MinecraftPlacedBlock : MonoBehaviour
    {
        public string blockId;
        public Vector3Int cell;
        public Dictionary<string, string> state = new Dictionary<string, string>();
    }

    [Serializable]
    public sealed class MinecraftCommandBlockSnapshot
    {
        /// <summary>
        /// Defaults to air, so a new snapshot reports IsAir until an id is set.
        /// </summary>
        public string id = "minecraft:air";
        public Dictionary<string, string> state = new Dictionary<string, string>();

        public bool IsAir =>
            id == "minecraft:air" ||
            id == "minecraft:cave_air" ||
            id == "minecraft:void_air";
    }
}
