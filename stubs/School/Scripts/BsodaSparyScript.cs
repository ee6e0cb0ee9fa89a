// Stand-in for the school game's script BsodaSparyScript: the BSODA spray, which flies forward and pushes what it touches.
using System.Collections.Generic;
using UnityEngine;

public class BsodaSparyScript : MonoBehaviour
{
    static readonly List<BsodaSparyScript> sprays = new List<BsodaSparyScript>();
    public float speed = 30f;
    public float lifeSpan = 5f;
    public Vector3 size = new Vector3(2f, 4f, 2f);

    void OnEnable() { sprays.Add(this); }
    void OnDisable() { sprays.Remove(this); }

    void Update()
    {
        transform.position += transform.forward * speed * Time.deltaTime;
        lifeSpan -= Time.deltaTime;
        if (lifeSpan <= 0f) Destroy(gameObject);
    }

    // The push that a live spray gives a body of the block mode that it overlaps.
    public static bool TryGetMinecraftPush(Bounds body, out Vector3 force)
    {
        foreach (BsodaSparyScript spray in sprays)
        {
            if (spray != null && new Bounds(spray.transform.position, spray.size).Intersects(body))
            {
                force = spray.transform.forward * spray.speed;
                return true;
            }
        }
        force = Vector3.zero;
        return false;
    }
}
