/*
 * Spawns a short burst of twelve grey smoke sprites at a point, sized from a radius. Spawn creates
 * the object and calls Build, which loads the sixteen animation frames into a static array shared
 * by every instance and creates the sprites. Update then steps all sprites through the frames over
 * 0.65 seconds while drifting them upward. It destroys the object when that time runs out or
 * Minecraft mode is off, and freezes the age while the world is paused.
 */
using System.Collections.Generic;
using UnityEngine;
public sealed class MinecraftBlastVisual : MonoBehaviour
{
    static readonly Sprite[] frames=new Sprite[16];
    readonly List<SpriteRenderer> puffs=new List<SpriteRenderer>();
    float age,radius;
    Material particleMaterial;
    public static void Spawn(Vector3 center,float radius)
    {
        MinecraftBlastVisual b=new GameObject("Minecraft explosion smoke"){transform={position=center}}.AddComponent<MinecraftBlastVisual>();
        b.radius=radius;b.Build();
    }
    void Build()
    {
        // A frame missing from Resources stays null and is retried by the next Build.
        for(int i=0;i<frames.Length;i++)if(frames[i]==null)
        {
            Texture2D t=Resources.Load<Texture2D>("MinecraftParticles/explosion_"+i);
            if(t!=null)
            {
                t.filterMode=FilterMode.Point;
                t.wrapMode=TextureWrapMode.Clamp;
                // Pixels per unit equals the texture width, so each frame is one unit wide before
                // scaling.
                frames[i]=Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f),t.width);
            }
        }

        Shader shader=Resources.Load<Shader>("MinecraftExplosionParticle");
        if(shader!=null)particleMaterial=new Material(shader);

        for(int i=0;i<12;i++)
        {
            GameObject g=new GameObject("Explosion particle");
            g.transform.SetParent(transform,false);
            g.transform.localPosition=Random.insideUnitSphere*radius*.25f;
            SpriteRenderer r=g.AddComponent<SpriteRenderer>();
            r.sprite=frames[0];
            if(particleMaterial!=null)r.sharedMaterial=particleMaterial;
            float gray=.4f+Random.value*.6f;r.color=new Color(gray,gray,gray,1);
            puffs.Add(r);
        }
    }
    void Update()
    {
        var m=MinecraftIntegrationManager.Instance;
        if(m==null||!m.isMinecraftMode){Destroy(gameObject);return;}
        if(m.WorldPaused)return;
        age+=Time.deltaTime;
        if(age>.65f){Destroy(gameObject);return;}
        foreach(var r in puffs)
        {
            // Example: age 0.3 gives 0.3/0.65*16 ≈ 7.38, so frame 7 is shown.
            r.sprite=frames[Mathf.Clamp((int)(age/.65f*16),0,15)];
            r.transform.localPosition+=Vector3.up*Time.deltaTime;
            r.transform.localScale=Vector3.one*radius*.5f;
            if(m.minecraftCamera!=null)r.transform.rotation=m.minecraftCamera.transform.rotation;
        }
    }

    void OnDestroy()
    {
        // Each instance creates its own material, so it is released here.
        if(particleMaterial!=null)Destroy(particleMaterial);
    }
}
