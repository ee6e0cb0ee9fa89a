/*
 * Asset holding the textures and shader that the startup overlay draws.
 */
using UnityEngine;
using UnityEngine.Serialization;

public sealed class MinecraftStartupLogos : ScriptableObject
{
    [FormerlySerializedAs("c4")] public Texture2D studio;
    public Texture2D mojang, decompile, loadingArtwork;
    public Shader loadingWordmarkShader;
}
