/*
 * Serializable shapes for a beehive's stored bees. HiveData holds an array of occupants, and each
 * HiveOccupant pairs one bee's saved fields with its ticks spent in the hive and a minimum tick
 * count.
 */
using UnityEngine;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    [System.Serializable]
    private sealed class HiveBeeEntity
    {
        public string id = "minecraft:bee";
        public float Health = 10;
        public string CustomName;
        public int Age;
        public bool HasNectar;
        public bool HasStung;
        public bool PersistenceRequired;
        public bool CustomNameVisible;
    }

    [System.Serializable]
    private sealed class HiveOccupant
    {
        public HiveBeeEntity entity_data;
        public int ticks_in_hive;
        public int min_ticks_in_hive;
    }

    [System.Serializable]
    private sealed class HiveData
    {
        public HiveOccupant[] occupants;
    }
}
