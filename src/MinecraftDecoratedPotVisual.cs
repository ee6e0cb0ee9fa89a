/*
 * Plays a short wobble on a pot body when Wobble is called, pivoting on its bottom center.
 */
using UnityEngine;
public sealed class MinecraftDecoratedPotVisual:MonoBehaviour{
 private Transform model;private float elapsed=2F;private bool positive;private Quaternion facing=Quaternion.identity;
 public void Initialize(Transform body,Quaternion orientation){model=body;facing=orientation;}
 public void Wobble(bool inserted){positive=inserted;elapsed=0F;}
 /// <summary>
 /// elapsed starts past both durations, so nothing plays until Wobble is called. The rotation is
 /// conjugated by facing to stay in the pot's frame, and 57.29578 converts radians to degrees.
 /// </summary>
 private void LateUpdate(){if(model==null||(MinecraftIntegrationManager.Instance?.WorldPaused??false))return;elapsed+=Time.deltaTime;float progress=elapsed/(positive?0.35F:0.5F);Quaternion rotation=Quaternion.identity;if(progress<1F){if(positive){float px=progress*2F*Mathf.PI;rotation=Quaternion.AngleAxis(-1.5F*(Mathf.Cos(px)+0.5F)*Mathf.Sin(px/2F)*57.29578F/64F,Vector3.right)*Quaternion.AngleAxis(Mathf.Sin(px)*57.29578F/64F,Vector3.forward);}else{rotation=Quaternion.Euler(0,Mathf.Sin(-progress*3F*Mathf.PI)*(0.125F*(1F-progress))*57.29578F,0);}}rotation=facing*rotation*Quaternion.Inverse(facing);Vector3 center=new Vector3(0.5F,0,0.5F);model.localRotation=rotation;model.localPosition=center-rotation*center;}
}
