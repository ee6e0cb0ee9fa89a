/*
 * Shows a translucent elder guardian model that sweeps past the camera for 30 world ticks and then
 * destroys itself. Spawn builds the model on a new object, lowers its first child, gives every
 * renderer its own emissive material without shadows and records the spawn tick. LateUpdate moves
 * the object onto the camera each frame, tilts and fades the model with progress, hides it while
 * the world is paused and frees the material on destroy.
 */
using UnityEngine;

public sealed class MinecraftElderGuardianApparition : MonoBehaviour
{
    MinecraftIntegrationManager manager;MinecraftPlayerController motor;Transform appearance;
    Material material;int born;
    public static void Spawn(MinecraftIntegrationManager owner)
    {
        if(owner==null||owner.minecraftCamera==null)return;
        GameObject child=new GameObject("26.3 elder guardian apparition");
        MinecraftElderGuardianApparition script=child.AddComponent<MinecraftElderGuardianApparition>();
        script.manager=owner;script.motor=owner.GetComponent<MinecraftPlayerController>();script.born=script.motor.WorldTickCount;
        MinecraftEntityPose pose=MinecraftEntityModels.Create(script.transform,"elder_guardian",script.motor.unitsPerBlock);
        script.appearance=pose.transform;
        MinecraftEntityModels.Model model=MinecraftEntityModels.Get("elder_guardian");
        // The model's first child is moved down by 1.5 blocks times the model scale.
        if(pose.transform.childCount>0)pose.transform.GetChild(0).localPosition-=Vector3.up*1.5f*script.motor.unitsPerBlock*model.scale;
        script.material=new Material(Resources.Load<Shader>("MinecraftEntityEmissive")){mainTexture=Resources.Load<Texture2D>("MinecraftEntities/Textures/elder_guardian"),name="26.3 elder guardian apparition"};
        foreach(MeshRenderer renderer in pose.GetComponentsInChildren<MeshRenderer>()){renderer.sharedMaterial=script.material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;}
    }
    void LateUpdate()
    {
        if(manager==null||!manager.isMinecraftMode||manager.minecraftCamera==null){Destroy(gameObject);return;}
        // Adding the render alpha interpolates between ticks, so the motion is smooth between
        // world ticks.
        float tick=motor.WorldTickCount-born+motor.RenderAlpha;
        if(tick>=30f){Destroy(gameObject);return;}
        appearance.gameObject.SetActive(!manager.WorldPaused);if(manager.WorldPaused)return;
        float progress=Mathf.Clamp01(tick/30f);
        float scale=0.42553192f;
        Transform camera=manager.minecraftCamera.transform;transform.SetPositionAndRotation(camera.position,camera.rotation);
        // The pitch runs from 60° down to -90°; the 180° yaw turns the model toward the camera.
        Quaternion tilt=Quaternion.AngleAxis(180,Vector3.up)*Quaternion.AngleAxis(60f-150f*progress,Vector3.right);
        appearance.localRotation=tilt;appearance.localScale=Vector3.one*scale;
        // Rotating the -3.5 Z offset by the tilt keeps the model in front of the camera along its
        // sweep.
        appearance.localPosition=tilt*new Vector3(0,0.56f,-3.5f)*(scale*motor.unitsPerBlock);
        // Alpha rises from 0.05 to 0.55 at half the lifetime (tick 15) and falls back.
        material.color=new Color(1,1,1,0.05f+0.5f*Mathf.Sin(progress*Mathf.PI));
    }
    /// <summary>
    /// The material was created in Spawn, so it is destroyed here with the object.
    /// </summary>
    void OnDestroy(){if(material!=null)Destroy(material);}
}
