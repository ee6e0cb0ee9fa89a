/*
 * Two small components: a marker that links a boat object to its owning collection and data
 * record, and a proxy that forwards trigger events from extra colliders to the player controller.
 */
using UnityEngine;

public sealed class MinecraftBoat : MonoBehaviour
{
    public MinecraftBoats Owner; public MinecraftBoats.Boat Data;
}

/// <summary>Thin colliders routed to the main player controller through SendMessage.</summary>
public class MinecraftBodyProxy : MonoBehaviour
{
    public MinecraftPlayerController owner;
    public Vector3 lastSyncedPosition;

    /// <summary>
    /// Events are forwarded only while an owner is set and active. DontRequireReceiver stops a
    /// missing handler from raising an error.
    /// </summary>
    private void OnTriggerEnter(Collider other) { if (owner != null && owner.isActive) owner.gameObject.SendMessage("OnTriggerEnter", other, SendMessageOptions.DontRequireReceiver); }
    private void OnTriggerStay(Collider other) { if (owner != null && owner.isActive) owner.gameObject.SendMessage("OnTriggerStay", other, SendMessageOptions.DontRequireReceiver); }
    private void OnTriggerExit(Collider other) { if (owner != null && owner.isActive) owner.gameObject.SendMessage("OnTriggerExit", other, SendMessageOptions.DontRequireReceiver); }
}
