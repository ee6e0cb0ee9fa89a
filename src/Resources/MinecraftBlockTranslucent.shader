Shader "Minecraft/SourceBlockTranslucent" {}
