/*
 * Holds one entity type's fixed attributes, all set through the constructor. There, damage, armor
 * and xp default to zero, and the hostile and undead flags default to false.
 */
using SchoolMinecraft;
using UnityEngine;
using UnityEngine.AI;

public sealed partial class MinecraftEntityWorld : MonoBehaviour
{
    public sealed class Definition
    {
        public string id;
        public string name;
        public string model;
        public float width, height, health, speed, damage, armor;
        public int xp;
        public bool hostile;
        public bool undead;

        public Definition(string id, string name, float w, float h, float hp, float speed, float damage = 0, float armor = 0, int xp = 0, bool hostile = false, bool undead = false)
        {
            // Stores the prefixed id but keeps the bare id as model: "sniffer" gives id
            // "minecraft:sniffer" and model "sniffer".
            this.id = "minecraft:" + id;
            this.name = name;
            model = id;
            width = w; height = h; health = hp; this.speed = speed;
            this.damage = damage; this.armor = armor;
            this.xp = xp; this.hostile = hostile; this.undead = undead;
        }
    }
}
