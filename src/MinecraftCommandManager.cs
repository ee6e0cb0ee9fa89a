/*
 * Holds a result record for command emitters and a component that lets command code find and
 * control entities spawned at runtime. Register attaches or reuses the component on a GameObject,
 * stores the given callbacks, and adds it once to a static list that OnDestroy removes it from.
 * Teleport and kill run their callbacks when present, or else move or destroy the object directly.
 * Damage reports false when no callback was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Summary returned by a command emitter.</summary>
public struct MinecraftCommandResult
{
    public bool success;
    public string message;
    public int value;
    public int cursor;

    /// <summary>
    /// When omitted, value defaults to 1 and cursor to -1.
    /// </summary>
    public MinecraftCommandResult(bool success, string message, int value = 1, int cursor = -1)
    {
        this.success = success;
        this.message = message;
        this.value = value;
        this.cursor = cursor;
    }
}

/// <summary>Identity/control hooks for dynamic entities spawned by Minecraft commands.</summary>
public sealed class MinecraftCommandEntity : MonoBehaviour
{
    public string EntityId;
    public string DisplayName;
    public float HeightBlocks;
    private Func<Vector3> feet;
    private Action<Vector3> teleport;
    private Action kill;
    private Func<float, string, Vector3?, bool, bool> damage;
    /// <summary>
    /// Shared by every instance, so All lists each registered entity that has not been destroyed.
    /// </summary>
    private static readonly List<MinecraftCommandEntity> all = new List<MinecraftCommandEntity>();
    public static IReadOnlyList<MinecraftCommandEntity> All => all;

    public bool IsAvailable => gameObject.activeInHierarchy &&
        MinecraftIntegrationManager.Instance != null &&
        MinecraftIntegrationManager.Instance.isMinecraftMode;
    /// <summary>
    /// With no feet callback, the transform position is used instead.
    /// </summary>
    public Vector3 FeetPosition => feet != null ? feet() : transform.position;

    public static MinecraftCommandEntity Register(GameObject go, string id, string name, float heightBlocks,
        Func<Vector3> feet, Action<Vector3> teleport, Action kill,
        Func<float, string, Vector3?, bool, bool> damage = null)
    {
        var entity = go.GetComponent<MinecraftCommandEntity>();
        if (entity == null) entity = go.AddComponent<MinecraftCommandEntity>();
        entity.EntityId = id;
        entity.DisplayName = name;
        entity.HeightBlocks = heightBlocks;
        entity.feet = feet;
        entity.teleport = teleport;
        entity.kill = kill;
        entity.damage = damage;
        // Registering the same object again replaces its callbacks without adding a second entry.
        if (!all.Contains(entity)) all.Add(entity);
        return entity;
    }

    public void TeleportFeet(Vector3 position)
    {
        if (teleport != null) teleport(position);
        else transform.position = position;
    }

    public void Kill()
    {
        if (kill != null) kill();
        else { gameObject.SetActive(false); Destroy(gameObject); }
    }

    public bool Damage(float amount, string type, Vector3? source, bool creativeSource = false)
    {
        // Without a damage callback, nothing is applied and the result is false.
        return damage != null && damage(amount, type, source, creativeSource);
    }

    private void OnDestroy() { all.Remove(this); }
}
